using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Xunit;

// Every test stays in this one class: the helper keeps its log path in a static field, so its tests
// must not run in parallel.
public sealed class SetupHelperTests : IDisposable {
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private static readonly Type Helper = Assembly.Load("SetupHelper").GetType("SetupHelper", true);
    private static readonly byte[] Stock = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
    private static readonly byte[] Widescreen = Stock.Select((b, i) => i >= 4 && i < 7 ? (byte)0x90 : i == 20 ? (byte)0xEB : i == 21 ? (byte)0xFE : b).ToArray();

    private readonly string _root = Directory.CreateTempSubdirectory("setuphelper-").FullName;
    private readonly string _log, _game, _payload, _state, _exe;

    public SetupHelperTests() {
        _log = Path.Combine(_root, "helper.log");
        _game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        _payload = Directory.CreateDirectory(Path.Combine(_root, "payload")).FullName;
        _state = Path.Combine(_root, "state");
        _exe = Path.Combine(_game, "Game.exe");
        Helper.GetField("_logPath", Private).SetValue(null, "");
    }

    public void Dispose() { Directory.Delete(_root, true); }

    private static string HashOf(string path) { return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))); }

    private static string Write(string directory, string name, string text) {
        string path = Path.Combine(directory, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    private string Log() { return File.Exists(_log) ? File.ReadAllText(_log) : ""; }

    private int RunMain(params string[] args) { return (int)Helper.Assembly.EntryPoint.Invoke(null, new object[] {args}); }

    [Fact]
    public void ValidateRefusesUnverifiedPayloadAndChangesNothing() {
        Write(_game, "Shenmue2.exe", "not the game");
        Write(_payload, "XINPUT1_3.dll", "not the payload");
        Assert.Equal(1, RunMain("--log", _log, "--mode", "validate", "--id", "sm2", "--game", _game, "--state", _state, "--payload", _payload));
        Assert.Contains("ERROR: Shenmue II payload failed verification: XINPUT1_3.dll", Log());
        Assert.Equal("not the game", File.ReadAllText(Path.Combine(_game, "Shenmue2.exe")));
        Assert.Equal("not the payload", File.ReadAllText(Path.Combine(_payload, "XINPUT1_3.dll")));
        Assert.Single(Directory.GetFileSystemEntries(_game));
        Assert.Single(Directory.GetFileSystemEntries(_payload));
        Assert.False(Directory.Exists(_state));
    }

    [Theory]
    [InlineData("payload", null, "ERROR: Missing --payload.")]
    [InlineData("mode", "repair", "ERROR: Unknown helper mode: repair")]
    [InlineData("id", "sm3", "ERROR: Unknown game id: sm3")]
    [InlineData("log", null, null)]
    public void MainRefusesBadArguments(string option, string value, string error) {
        Dictionary<string, string> options = new Dictionary<string, string> {
            {"log", _log}, {"mode", "validate"}, {"id", "sm1"}, {"game", _game}, {"state", _state}, {"payload", _payload}};
        if (value == null) options.Remove(option); else options[option] = value;
        Assert.Equal(1, RunMain(options.SelectMany(pair => new[] {"--" + pair.Key, pair.Value}).ToArray()));
        if (error == null) Assert.False(File.Exists(_log));
        else Assert.Contains(error, Log());
    }
}
