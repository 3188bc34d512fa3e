/*
 * Drives the SetupHelper assembly entirely through reflection: it loads the type by name, reaches
 * its private nested GameSpec and Patch types, invokes private static methods such as Validate,
 * Install, Uninstall and PatchExecutable, and calls the assembly entry point with command-line
 * arguments. Each test builds a fresh temporary tree with game, payload and state paths, then
 * checks files, exit codes and log text. The helper's static _logPath field is the one piece of
 * shared state. The constructor blanks it, and Call points it at this test's log before each
 * invocation. Dispose removes the whole tree afterwards.
 */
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
    /// <summary>
    /// Covers static and instance non-public members, so one constant serves for the private field,
    /// methods, nested types and their constructors.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private const string VrBackup = ".ShenmueVR-installer-backup";
    /// <summary>
    /// Passing true makes GetType throw when the type is absent, so a missing class fails during
    /// type initialisation rather than as a later null reference.
    /// </summary>
    private static readonly Type Helper = Assembly.Load("SetupHelper").GetType("SetupHelper", true);
    private static readonly FieldInfo LogPath = Helper.GetField("_logPath", Private);
    /// <summary>
    /// Byte i holds the value i, so the patch originals match by position: "04 05 06" sits at
    /// offset 4 and "14 15" (20 and 21) at offset 20.
    /// </summary>
    private static readonly byte[] Stock = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
    // The stock bytes with the two patch runs of MakeSpec in place: 90 90 90 at 4 and EB FE at 20.
    private static readonly byte[] Widescreen = Stock.Take(4).Concat(new byte[] {0x90, 0x90, 0x90}).Concat(Stock.Skip(7).Take(13))
        .Concat(new byte[] {0xEB, 0xFE}).Concat(Stock.Skip(22)).ToArray();

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("setuphelper-").FullName;
    private readonly string _log, _game, _payload, _state, _exe;

    /// <summary>
    /// The state folder is only a path and is never created here, so tests can assert whether the
    /// helper created it.
    /// </summary>
    public SetupHelperTests() {
        _log = Path.Combine(_root, "helper.log");
        _game = Directory.CreateDirectory(Path.Combine(_root, "game")).FullName;
        _payload = Directory.CreateDirectory(Path.Combine(_root, "payload")).FullName;
        _state = Path.Combine(_root, "state");
        _exe = Path.Combine(_game, "Game.exe");
        // Clears any log path left by an earlier test, so Main-driven tests start from the value
        // the helper sees before --log sets it.
        LogPath.SetValue(null, "");
    }

    public void Dispose() { Directory.Delete(_root, true); }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex; these strings serve as the expected payload and
    /// executable hashes.
    /// </summary>
    private static string Hash(byte[] data) { return Convert.ToHexString(SHA256.HashData(data)); }

    private static string HashOf(string path) { return Hash(File.ReadAllBytes(path)); }

    /// <summary>
    /// Parent folders are created first, so names with subfolders such as the VR backup state.ini
    /// can be written directly.
    /// </summary>
    private static string Write(string directory, string name, string text) {
        string path = Path.Combine(directory, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Returns an empty string when no log exists, so a failed Contains assertion reports text
    /// instead of throwing FileNotFoundException.
    /// </summary>
    private string Log() { return File.Exists(_log) ? File.ReadAllText(_log) : ""; }

    /// <summary>
    /// The args array is wrapped in an object array so it reaches Main as its single string[]
    /// parameter; the cast expects Main to return an int exit code.
    /// </summary>
    private int RunMain(params string[] args) { return (int)Helper.Assembly.EntryPoint.Invoke(null, new object[] {args}); }

    private void Call(string method, params object[] args) {
        // Set before every call because the constructor blanked the field.
        LogPath.SetValue(null, _log);
        try {
            Helper.GetMethod(method, Private).Invoke(null, args);
        } catch (TargetInvocationException ex) {
            // Reflection wraps thrown exceptions; rethrowing the inner one with its stack lets
            // Assert.Throws see the helper's own InvalidOperationException.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }

    // A spec for a made game "sm1": a stock executable of 40 bytes, two patch runs that turn it into
    // Widescreen, and two payload files with their hashes.
    private object MakeSpec(string firstOriginal = "04 05 06") {
        // Rewrites the stock executable, so each spec starts from unpatched bytes.
        File.WriteAllBytes(_exe, Stock);
        Dictionary<string, string> payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in new[] {"fix.dll", "fix.ini"}) payload[name] = HashOf(Write(_payload, name, "payload " + name));
        Type patchType = Helper.GetNestedType("Patch", Private);
        Array patches = Array.CreateInstance(patchType, 2);
        // Each Patch takes an offset, the expected original bytes and the replacement. Passing "AA
        // BB CC" here makes the first run mismatch the stock bytes.
        patches.SetValue(Activator.CreateInstance(patchType, Private, null, new object[] {4L, firstOriginal, "90 90 90"}, null), 0);
        patches.SetValue(Activator.CreateInstance(patchType, Private, null, new object[] {20L, "14 15", "EB FE"}, null), 1);
        // The hashes of Stock and Widescreen let the helper recognise both the unpatched and the
        // already-patched executable.
        return Activator.CreateInstance(Helper.GetNestedType("GameSpec", Private), Private, null, new object[] {
            "sm1", "Made game", "Game.exe", "Game",
            Hash(Stock), Hash(Widescreen), payload, patches}, null);
    }

    [Fact]
    public void ValidateRefusesUnverifiedPayloadAndChangesNothing() {
        // Files named for the sm2 game with wrong contents, so payload verification must fail.
        Write(_game, "Shenmue2.exe", "not the game");
        Write(_payload, "XINPUT1_3.dll", "not the payload");
        Assert.Equal(1, RunMain("--log", _log, "--mode", "validate", "--id", "sm2", "--game", _game, "--state", _state, "--payload", _payload));
        Assert.Contains("ERROR: Shenmue II payload failed verification: XINPUT1_3.dll", Log());
        Assert.Equal("not the game", File.ReadAllText(Path.Combine(_game, "Shenmue2.exe")));
        Assert.Equal("not the payload", File.ReadAllText(Path.Combine(_payload, "XINPUT1_3.dll")));
        Assert.Single(Directory.GetFileSystemEntries(_game));
        Assert.Single(Directory.GetFileSystemEntries(_payload));
        // A failed validation must not create the state folder.
        Assert.False(Directory.Exists(_state));
    }

    /// <summary>
    /// Each row drops or overrides one option. The last row drops --log itself, so no log file may
    /// appear even though the run fails.
    /// </summary>
    [Theory]
    [InlineData("payload", null, "ERROR: Missing --payload.")]
    [InlineData("mode", "repair", "ERROR: Unknown helper mode: repair")]
    [InlineData("id", "sm3", "ERROR: Unknown game id: sm3")]
    [InlineData("log", null, null)]
    public void MainRefusesBadArguments(string option, string value, string error) {
        Dictionary<string, string> options = new Dictionary<string, string> {
            {"log", _log}, {"mode", "validate"}, {"id", "sm1"}, {"game", _game}, {"state", _state}, {"payload", _payload}};
        if (value == null) options.Remove(option); else options[option] = value;
        // Flattens the pairs into "--key value" argument order.
        Assert.Equal(1, RunMain(options.SelectMany(pair => new[] {"--" + pair.Key, pair.Value}).ToArray()));
        if (error == null) Assert.False(File.Exists(_log));
        else Assert.Contains(error, Log());
    }

    [Fact]
    public void InstallPatchesExecutableCopiesPayloadAndWritesState() {
        object spec = MakeSpec();
        Call("Validate", spec, _game, _payload);
        Call("Install", spec, _game, _payload, _state);
        Assert.Equal(Widescreen, File.ReadAllBytes(_exe));
        Assert.Equal("payload fix.dll", File.ReadAllText(Path.Combine(_game, "fix.dll")));
        Assert.Equal("payload fix.ini", File.ReadAllText(Path.Combine(_game, "fix.ini")));
        Assert.Equal(_game, File.ReadAllText(Path.Combine(_state, "game-path.txt")));
        Assert.Equal("sm1", File.ReadAllText(Path.Combine(_state, "game-id.txt")));
        // state.ini is expected line by line: the game id, then one Installed.<name>=<hash> entry
        // per payload file.
        Assert.Equal(new[] {"Game=sm1", "Installed.fix.dll=" + HashOf(Path.Combine(_payload, "fix.dll")), "Installed.fix.ini=" + HashOf(Path.Combine(_payload, "fix.ini"))},
                     File.ReadAllLines(Path.Combine(_state, "state.ini")));

        // A second install must detect the Widescreen hash, log that it was already installed and
        // leave the bytes unchanged.
        Call("Install", spec, _game, _payload, _state);
        Assert.Contains("Made game: verified widescreen executable was already installed.", Log());
        Assert.Equal(Widescreen, File.ReadAllBytes(_exe));
    }

    [Theory]
    [InlineData("sm1", true)]
    [InlineData("sm2", false)]
    public void InstallClearsVrInstallerFilesOfItsOwnGameAndKnownLegacyFiles(string owner, bool removed) {
        object spec = MakeSpec();
        Write(_game, Path.Combine(VrBackup, "state.ini"), "Game=" + owner + "\nInstalled.vr-hook.dll=ABC\n");
        string vrFile = Write(_game, "vr-hook.dll", "vr");
        string openVr = Write(_game, "openvr_api.dll", "any contents");
        string xinput = Write(_game, "XINPUT1_3.dll", "another tool's xinput");
        string d3d11 = Write(_game, "d3d11.dll", "another mod's d3d11");
        Call("Install", spec, _game, _payload, _state);
        Assert.Equal(!removed, File.Exists(vrFile));
        Assert.Equal(!removed, Directory.Exists(Path.Combine(_game, VrBackup)));
        Assert.Equal(removed, Log().Contains("switched from ShenmueVR"));
        Assert.False(File.Exists(openVr));
        Assert.True(File.Exists(xinput));
        Assert.True(File.Exists(d3d11));
    }

    [Fact]
    public void UninstallThroughMainDeletesOnlyRecordedUnchangedFiles() {
        string xinput = Write(_game, "XINPUT1_3.dll", "xinput");
        string openVr = Write(_game, "openvr_api.dll", "openvr");
        string ini = Write(_game, "ShenmueVR.ini", "settings");
        // The hashes are recorded before the ini is edited, so its later contents no longer match.
        Write(_state, "state.ini", "Game=sm1\nInstalled.XINPUT1_3.dll=" + HashOf(xinput) + "\nInstalled.openvr_api.dll=" + HashOf(openVr) +
              "\nInstalled.ShenmueVR.ini=" + HashOf(ini) + "\n");
        File.WriteAllText(ini, "settings the user edited");
        Directory.CreateDirectory(Path.Combine(_game, "plugins"));
        string userFile = Write(_game, Path.Combine("ShenmueVRInput", "user.txt"), "mine");
        // Uninstall needs no --payload and succeeds with exit 0.
        Assert.Equal(0, RunMain("--log", _log, "--mode", "uninstall", "--id", "sm1", "--game", _game, "--state", _state));
        Assert.False(File.Exists(xinput));
        Assert.False(File.Exists(openVr));
        // Edited since it was recorded, so it is kept.
        Assert.True(File.Exists(ini));
        // The empty plugins folder is removed, while the user's file under ShenmueVRInput
        // survives.
        Assert.False(Directory.Exists(Path.Combine(_game, "plugins")));
        Assert.True(File.Exists(userFile));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UninstallRestoresStockExecutableUnlessVrInstallerOwnsGame(bool vrOwnsGame) {
        object spec = MakeSpec();
        Call("Install", spec, _game, _payload, _state);
        // A VR backup state naming sm1 makes uninstall leave the patched executable in place.
        if (vrOwnsGame) Write(_game, Path.Combine(VrBackup, "state.ini"), "Game=sm1\n");
        Call("Uninstall", spec, _game, _state);
        Assert.Equal(vrOwnsGame ? Widescreen : Stock, File.ReadAllBytes(_exe));
    }

    [Fact]
    public void PatchWithMismatchedSignatureThrowsAndLeavesExecutable() {
        object spec = MakeSpec("AA BB CC");
        InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => Call("PatchExecutable", spec, _exe, true));
        // The offset appears in hex in the message, and the file still holds the stock bytes.
        Assert.Equal("Executable patch signature mismatch at 0x4.", ex.Message);
        Assert.Equal(Stock, File.ReadAllBytes(_exe));
    }

    [Fact]
    public void InstallStopsOnFailedPayloadBeforeStateFolder() {
        object spec = MakeSpec();
        // Changing the payload after its hash was recorded makes verification fail.
        File.WriteAllText(Path.Combine(_payload, "fix.ini"), "changed");
        InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => Call("Install", spec, _game, _payload, _state));
        Assert.Equal("Made game payload failed verification: fix.ini", ex.Message);
        // Failure comes before the state folder is created or the executable is patched.
        Assert.False(Directory.Exists(_state));
        Assert.Equal(Stock, File.ReadAllBytes(_exe));
    }

    [Fact]
    public void InstallRefusesVrStateEntryOutsideGameFolder() {
        object spec = MakeSpec();
        string outside = Write(_root, "outside.txt", "keep");
        // The entry name after "Installed." climbs out of the game folder and must be refused
        // without deleting the outside file.
        Write(_game, Path.Combine(VrBackup, "state.ini"), "Game=sm1\nInstalled.../outside.txt=ABC\n");
        InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => Call("Install", spec, _game, _payload, _state));
        Assert.Equal("Unsafe recovery path: ../outside.txt", ex.Message);
        Assert.True(File.Exists(outside));
    }
}
