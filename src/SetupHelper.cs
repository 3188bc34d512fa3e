/*
 * Installs, checks or removes a set of files and executable patches in a game folder, chosen by
 * --mode and --id on the command line. Main parses the options and refuses to run while any of
 * three game-related processes is open. It then dispatches to Validate, Install or Uninstall with
 * one of two static GameSpec entries. Each step is gated by SHA-256: the executable must match a
 * known original or patched hash, each payload file must match its listed hash, and written files
 * are rehashed. Install records what it copied in a state directory, and Uninstall deletes only
 * files whose current hash still matches that record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

internal static class SetupHelper {
    /// <summary>
    /// One in-place byte substitution in the executable file, applied in either direction by
    /// PatchExecutable. Offset is used as a byte index into the file contents as read from disk.
    /// </summary>
    private sealed class Patch {
        internal readonly long Offset;
        internal readonly byte[] Original;
        internal readonly byte[] Patched;

        internal Patch(long offset, string original, string patched) {
            Offset = offset;
            Original = Bytes(original);
            Patched = Bytes(patched);
        }
    }

    /// <summary>
    /// Everything the helper needs per game: the executable and process names, the executable's
    /// hash before and after patching, payload files keyed by path relative to the game folder with
    /// their expected hashes, and the patches that convert one executable into the other.
    /// </summary>
    private sealed class GameSpec {
        internal readonly string Id;
        internal readonly string DisplayName;
        internal readonly string ExeName;
        internal readonly string ProcessName;
        internal readonly string OriginalExeHash;
        internal readonly string WidescreenExeHash;
        internal readonly Dictionary<string, string> PayloadFiles;
        internal readonly Patch[] Patches;

        internal GameSpec(string id, string displayName, string exeName, string processName,
                          string originalExeHash, string widescreenExeHash,
                          Dictionary<string, string> payloadFiles, Patch[] patches) {
            Id = id;
            DisplayName = displayName;
            ExeName = exeName;
            ProcessName = processName;
            OriginalExeHash = originalExeHash;
            WidescreenExeHash = widescreenExeHash;
            PayloadFiles = payloadFiles;
            Patches = patches;
        }
    }

    private static readonly GameSpec Shenmue1 = new GameSpec(
        "sm1", "Shenmue I", "Shenmue.exe", "Shenmue",
        "7ECD508CD7FE65E40B1F47A9DFB94C358F4F6CC482BE1AD01D107E2759562AB0",
        "3B1DC73D35125F0AFE8279D1044CE980F6308E4216DE8CC87890FE17EBD44EFC",
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"XINPUT1_3.dll", "EEF5B951917CCFF12E37972DAFED5A01B8C9F7BA5040B120F6CC279056F0C55B"},
            {"openvr_api.dll", "BAB8AC6EF64E68A9CA53315B0014D131088584B2EFDFA6DB511D67EC03CFCB4A"},
            {"ShenmueVR.ini", "6ED57330ACA1A98FBDB194AEB08438C0BF4C3ACFFE7D805F63CA9280FCD214DC"}
        },
        new Patch[] {
            new Patch(0x3CA5E, "89 15 1C BB BB 00", "90 90 90 90 90 90"),
            new Patch(0x3F110, "89 15 6A 94 BB 00", "90 90 90 90 90 90"),
            new Patch(0x3F1A1, "89 1D D9 93 BB 00", "90 90 90 90 90 90"),
            new Patch(0x3F217, "89 1D 63 93 BB 00", "90 90 90 90 90 90")
        });

    private static readonly GameSpec Shenmue2 = new GameSpec(
        "sm2", "Shenmue II", "Shenmue2.exe", "Shenmue2",
        "49BD545C2FA94E6C5C8208BD8BDC247927570DFBD9A87DB643EB7C3AE265BF95",
        "229DFA3BEE28B1CCEE9D41E7E58B018CEE5BE49A849B66A99295FCE6D7B8F007",
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"XINPUT1_3.dll", "CB50799D0F5A33F2E802C3237F9BAE1FBC685DC556FD00369414267396E8097C"},
            {"openvr_api.dll", "BAB8AC6EF64E68A9CA53315B0014D131088584B2EFDFA6DB511D67EC03CFCB4A"},
            {"ShenmueVR.ini", "4C8A35005C3F8BACD42BE6D15589F1E96985419FECB2273863EF1A253B47E842"},
            {"ShenmueVRHands.dll", "1AAFC440759C91B47FA02DD962E2FFAF712FD30B80227226207E802F5E47D796"},
            {"ShenmueVRHands.ini", "02D26660AB2AE2E9A06E5CEDC2D52C65DE3429F9E49FE419094727D59DC4467F"},
        },
        new Patch[] {
            new Patch(0x3DA9CC, "8B 07 48 8B 7C 24 60", "8B 07 E9 6E 2F 24 00"),
            new Patch(0x3E850F, "C7 44 24 20 20 00 00 00", "90 90 90 90 90 90 90 90"),
            new Patch(0x3E8566, "C7 44 24 20 20 00 00 00", "90 90 90 90 90 90 90 90"),
            new Patch(0x3F1382, "C7 05 DC 99 6C 00 00 00 00 00", "90 90 90 90 90 90 90 90 90 90"),
            new Patch(0x3F1450, "89 0D 12 99 6C 00", "90 90 90 90 90 90"),
            new Patch(0x420BD4, "8B 48 08 E9 94 44 FD FF CC CC CC CC", "8B 88 FF 00 00 00 E9 91 44 FD FF CC"),
            new Patch(0x61D93C, "E9 1F 00 00 00 CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC", "E9 1F 00 00 00 3D 00 00 43 44 0F 84 CE CF 04 00 48 8B 7C 24 60 E9 7D D0 DB FF"),
            new Patch(0x66A916, "41 5E 5F C3 CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC CC", "41 5E 5F C3 66 81 FE 94 01 0F 85 27 30 FB FF B8 00 80 63 44 E9 1D 30 FB FF CC")
        });

    /// <summary>
    /// Hashes of XINPUT1_3.dll builds that RemoveKnownLegacyVrPayload may delete; a file with any
    /// other hash is left in place.
    /// </summary>
    private static readonly HashSet<string> KnownVrXInputHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "B82FE7F401F3B961D6511A6B1C0B35EAB4563E405E41480423A4679D78413B91",
        "8202FB413FC02254D97102AAC8175AD09987FC66814D6AF88C4D3A41E891ED52",
        "F3E4D90260B21E3D3D5ED2B0EA9781A7244BF7A15FB36BD2A86E73542AE84D68",
        "284210E1C7FF4199244D25099B749FEF8A34AFEAF7BDE26AF0AC9392D8B31148"
    };

    /// <summary>
    /// Keys are paths relative to the game folder; each file is deleted only when its current hash
    /// equals the paired value.
    /// </summary>
    private static readonly Dictionary<string, string> KnownVrAuxiliaryHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {"d3d11.dll", "59E07763C20F694550CBAAE23BCC92126B2FC3367A1F41CBEA1C50EEE67D6D78"},
        {"ShenmueVRTransitions.asi", "7013B73E0ACD56080F3BC222F355D41BCA0D7B26E7926934D8001532C90AE6F9"},
        {"plugins\\ShenmueVRNPCFix.asi", "1585F4F3F7860DBEAD87CE961E30A59A417623DB09DFE19B22F1C330CFADD016"}
    };

    /// <summary>
    /// Stays empty until Main reads --log, so Log writes nothing for failures raised before that,
    /// such as a malformed argument list in Parse; the exit code is then the only signal.
    /// </summary>
    private static string _logPath = "";

    /// <summary>
    /// Returns 0 on success and 1 for any exception. --log, --mode, --id, --game and --state are
    /// required for every mode, and --payload only for validate and install. The process check runs
    /// before the mode is compared, so even an unknown mode fails first if a game is running.
    /// </summary>
    private static int Main(string[] args) {
        try {
            Dictionary<string, string> options = Parse(args);
            _logPath = Required(options, "log");
            string mode = Required(options, "mode");
            GameSpec spec = GetSpec(Required(options, "id"));
            string gameDir = Path.GetFullPath(Required(options, "game"));
            string stateDir = Path.GetFullPath(Required(options, "state"));
            EnsureGamesClosed();
            if (string.Equals(mode, "validate", StringComparison.OrdinalIgnoreCase)) {
                Validate(spec, gameDir, Path.GetFullPath(Required(options, "payload")));
            } else if (string.Equals(mode, "install", StringComparison.OrdinalIgnoreCase)) {
                Install(spec, gameDir, Path.GetFullPath(Required(options, "payload")), stateDir);
            } else if (string.Equals(mode, "uninstall", StringComparison.OrdinalIgnoreCase)) {
                Uninstall(spec, gameDir, stateDir);
            } else {
                throw new InvalidOperationException("Unknown helper mode: " + mode);
            }
            return 0;
        } catch (Exception ex) {
            Log("ERROR: " + ex.Message);
            return 1;
        }
    }

    private static GameSpec GetSpec(string id) {
        if (string.Equals(id, "sm1", StringComparison.OrdinalIgnoreCase)) return Shenmue1;
        if (string.Equals(id, "sm2", StringComparison.OrdinalIgnoreCase)) return Shenmue2;
        throw new ArgumentException("Unknown game id: " + id);
    }

    /// <summary>
    /// Read-only check: the executable must exist, the payload must match, and the executable must
    /// be either the original or the already patched build; nothing on disk is changed.
    /// </summary>
    private static void Validate(GameSpec spec, string gameDir, string payload) {
        string exe = Path.Combine(gameDir, spec.ExeName);
        if (!File.Exists(exe)) throw new FileNotFoundException(spec.ExeName + " was not found.", exe);
        ValidatePayload(spec, payload);
        string actual = Hash(exe);
        if (!EqualHash(actual, spec.OriginalExeHash) && !EqualHash(actual, spec.WidescreenExeHash)) {
            throw new InvalidOperationException("Unsupported " + spec.ExeName + ". Steam version 1.07 is required; no files were changed.");
        }
        Log(spec.DisplayName + ": validation passed.");
    }

    /// <summary>
    /// The checks from Validate are repeated so that no file is touched when any of them fails. VR
    /// leftovers are removed before the payload copy because RemoveKnownLegacyVrPayload deletes
    /// several names that the payload also uses, without checking their hashes; the copy then puts
    /// this helper's versions back.
    /// </summary>
    private static void Install(GameSpec spec, string gameDir, string payload, string stateDir) {
        string exe = Path.Combine(gameDir, spec.ExeName);
        if (!File.Exists(exe)) throw new FileNotFoundException(spec.ExeName + " was not found.", exe);
        ValidatePayload(spec, payload);
        string actual = Hash(exe);
        if (!EqualHash(actual, spec.OriginalExeHash) && !EqualHash(actual, spec.WidescreenExeHash)) {
            throw new InvalidOperationException("Unsupported " + spec.ExeName + ". Steam version 1.07 is required; no files were changed.");
        }
        Directory.CreateDirectory(stateDir);
        bool switchedFromVr = RemoveInstalledVrPayload(spec, gameDir);
        RemoveKnownLegacyVrPayload(gameDir);
        // An executable that already has the patched hash is left alone, so running install twice
        // does not reapply the patches, which would fail the signature check in PatchExecutable.
        if (EqualHash(actual, spec.OriginalExeHash)) {
            PatchExecutable(spec, exe, true);
            if (!EqualHash(Hash(exe), spec.WidescreenExeHash))
                throw new InvalidOperationException(spec.DisplayName + " widescreen executable patch failed verification.");
            Log(spec.DisplayName + ": widescreen patch applied and verified.");
        } else {
            Log(spec.DisplayName + ": verified widescreen executable was already installed.");
        }
        foreach (KeyValuePair<string, string> pair in spec.PayloadFiles) {
            string source = Path.Combine(payload, pair.Key);
            string destination = SafeChildPath(gameDir, pair.Key);
            AtomicCopy(source, destination);
            // The copy is rehashed at its destination, so a copy that differs from the verified
            // source is caught.
            if (!EqualHash(Hash(destination), pair.Value))
                throw new InvalidOperationException(spec.DisplayName + " installed file failed verification: " + pair.Key);
        }
        // State files are written only after every payload file has been copied and verified;
        // Uninstall relies on the Installed.<name>=<hash> lines to decide which files it may
        // delete.
        File.WriteAllText(Path.Combine(stateDir, "game-path.txt"), gameDir);
        File.WriteAllText(Path.Combine(stateDir, "game-id.txt"), spec.Id);
        using (StreamWriter writer = new StreamWriter(Path.Combine(stateDir, "state.ini"), false)) {
            writer.WriteLine("Game=" + spec.Id);
            foreach (KeyValuePair<string, string> pair in spec.PayloadFiles)
                writer.WriteLine("Installed." + pair.Key + "=" + pair.Value);
        }
        Log(switchedFromVr ? spec.DisplayName + " switched from ShenmueVR to the standalone flatscreen fix." :
            spec.DisplayName + " standalone widescreen and adaptive FPS fix installed.");
    }

    /// <summary>
    /// Returns false, touching nothing, when the VR backup state is missing or its Game entry names
    /// another id. Otherwise each Installed.&lt;path&gt; key is resolved through SafeChildPath and
    /// deleted without comparing hashes, and then the whole backup directory is deleted
    /// recursively. Example: a state with Game=sm2 and an Installed.d3d11.dll line removes
    /// gameDir\d3d11.dll for sm2 but does nothing for sm1.
    /// </summary>
    private static bool RemoveInstalledVrPayload(GameSpec spec, string gameDir) {
        string backupDir = Path.Combine(gameDir, ".ShenmueVR-installer-backup");
        string vrState = Path.Combine(backupDir, "state.ini");
        if (!File.Exists(vrState)) return false;
        Dictionary<string, string> entries = ReadState(vrState);
        string ownerValue;
        if (!entries.TryGetValue("Game", out ownerValue) ||
            !string.Equals(ownerValue, spec.Id, StringComparison.OrdinalIgnoreCase))
            return false;
        List<string> installed = new List<string>();
        foreach (KeyValuePair<string, string> pair in entries) {
            if (pair.Key.StartsWith("Installed.", StringComparison.OrdinalIgnoreCase))
                installed.Add(pair.Key.Substring("Installed.".Length));
        }
        foreach (string relative in installed) {
            string destination = SafeChildPath(gameDir, relative);
            if (File.Exists(destination)) File.Delete(destination);
        }
        Directory.Delete(backupDir, true);
        RemoveEmptyVrDirectories(gameDir);
        Log(spec.DisplayName + ": removed installer-owned ShenmueVR files without changing the other game.");
        return true;
    }

    private static void RemoveKnownLegacyVrPayload(string gameDir) {
        string xinput = Path.Combine(gameDir, "XINPUT1_3.dll");
        if (File.Exists(xinput) && KnownVrXInputHashes.Contains(Hash(xinput))) {
            File.Delete(xinput);
            Log("Removed a recognized legacy ShenmueVR XINPUT1_3.dll.");
        }
        // These four names are deleted whenever they exist, unlike XINPUT1_3.dll and the auxiliary
        // files, which need a hash match.
        foreach (string name in new String[] {"openvr_api.dll", "ShenmueVR.ini", "ShenmueVRHands.dll", "ShenmueVRHands.ini"}) {
            string path = Path.Combine(gameDir, name);
            if (File.Exists(path)) {
                File.Delete(path);
                Log("Removed legacy ShenmueVR file " + name + ".");
            }
        }
        foreach (KeyValuePair<string, string> known in KnownVrAuxiliaryHashes) {
            string path = Path.Combine(gameDir, known.Key);
            if (File.Exists(path) && EqualHash(Hash(path), known.Value)) {
                File.Delete(path);
                Log("Removed recognized ShenmueVR component " + known.Key + ".");
            }
        }
        // These folders are removed recursively together with everything inside them.
        foreach (String directoryName in new String[] {"ShenmueVRHands", "ShenmueVRInput", "VDQuestBridge"}) {
            string directory = Path.Combine(gameDir, directoryName);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        RemoveEmptyVrDirectories(gameDir);
    }

    /// <summary>
    /// A missing state.ini gives an empty record, so no payload file is deleted. A file edited
    /// after install no longer matches its recorded hash and also stays. The executable is reversed
    /// only when it currently has the patched hash and no VR backup state exists in the game
    /// folder. If the reversed file then fails to hash to the original, the exception is thrown
    /// after the payload files are already gone.
    /// </summary>
    private static void Uninstall(GameSpec spec, string gameDir, string stateDir) {
        string exe = Path.Combine(gameDir, spec.ExeName);
        string state = Path.Combine(stateDir, "state.ini");
        Dictionary<string, string> entries = File.Exists(state) ? ReadState(state) :
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> pair in spec.PayloadFiles) {
            string path = SafeChildPath(gameDir, pair.Key);
            string recordedHash;
            if (File.Exists(path) && entries.TryGetValue("Installed." + pair.Key, out recordedHash) &&
                EqualHash(Hash(path), recordedHash))
                File.Delete(path);
        }
        RemoveEmptyVrDirectories(gameDir);
        Log(spec.DisplayName + ": standalone fix files removed.");
        bool vrOwnsGame = File.Exists(Path.Combine(gameDir, ".ShenmueVR-installer-backup", "state.ini"));
        if (!vrOwnsGame && File.Exists(exe) && EqualHash(Hash(exe), spec.WidescreenExeHash)) {
            PatchExecutable(spec, exe, false);
            if (!EqualHash(Hash(exe), spec.OriginalExeHash))
                throw new InvalidOperationException(spec.DisplayName + " original executable could not be verified after uninstall.");
            Log(spec.DisplayName + ": original executable restored and verified.");
        } else if (vrOwnsGame) {
            Log(spec.DisplayName + ": ShenmueVR currently owns the game, so its widescreen executable was left intact.");
        }
    }

    /// <summary>
    /// Every payload file must exist and hash to its listed value; the first failure throws and
    /// names the file.
    /// </summary>
    private static void ValidatePayload(GameSpec spec, string payloadDir) {
        if (!Directory.Exists(payloadDir)) throw new DirectoryNotFoundException(spec.DisplayName + " payload directory was not found.");
        foreach (KeyValuePair<string, string> pair in spec.PayloadFiles) {
            string path = Path.Combine(payloadDir, pair.Key);
            if (!File.Exists(path) || !EqualHash(Hash(path), pair.Value))
                throw new InvalidOperationException(spec.DisplayName + " payload failed verification: " + pair.Key);
        }
    }

    /// <summary>
    /// install=true turns Original into Patched, and false does the reverse. All patches are
    /// checked and applied to an in-memory copy, and the file is written once at the end, so a
    /// mismatch at any offset leaves the executable untouched. Because the buffer changes as the
    /// loop runs, each patch's expected bytes are compared against the data after the earlier
    /// patches.
    /// </summary>
    private static void PatchExecutable(GameSpec spec, string path, bool install) {
        byte[] data = File.ReadAllBytes(path);
        foreach (Patch patch in spec.Patches) {
            byte[] expected = install ? patch.Original : patch.Patched;
            byte[] replacement = install ? patch.Patched : patch.Original;
            if (patch.Offset < 0 || patch.Offset + expected.Length > data.LongLength)
                throw new InvalidOperationException("Executable patch offset is outside the file.");
            for (int i = 0; i < expected.Length; i++) {
                // The checked cast throws OverflowException instead of wrapping if an offset
                // exceeds int range.
                if (data[checked((int)patch.Offset) + i] != expected[i])
                    throw new InvalidOperationException("Executable patch signature mismatch at 0x" + patch.Offset.ToString("X", CultureInfo.InvariantCulture) + ".");
            }
            Buffer.BlockCopy(replacement, 0, data, checked((int)patch.Offset), replacement.Length);
        }
        // The new bytes go to a sibling temp file that File.Replace then swaps in, so a failure
        // during the write leaves the existing executable as it was.
        string temp = path + ".flatscreen.tmp";
        File.WriteAllBytes(temp, data);
        File.Replace(temp, path, null, true);
    }

    /// <summary>
    /// Parses key=value lines. Blank lines and lines starting with # are skipped, lines with no '='
    /// or with '=' first are ignored, and a later duplicate key overwrites an earlier one. Only the
    /// first '=' splits, so "Installed.a=b=c" gives key "Installed.a" and value "b=c". Spaces
    /// around '=' stay part of the key and the value.
    /// </summary>
    private static Dictionary<string, string> ReadState(string path) {
        Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(path)) {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
            int separator = trimmed.IndexOf('=');
            if (separator > 0) entries[trimmed.Substring(0, separator)] = trimmed.Substring(separator + 1);
        }
        return entries;
    }

    /// <summary>
    /// A separator is appended to the root so that a sibling such as C:\Game2 does not pass as
    /// being under C:\Game. Example: root C:\Game with relative ..\x resolves to C:\x, which fails
    /// the prefix test and throws.
    /// </summary>
    private static string SafeChildPath(string root, string relative) {
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(root, relative));
        if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsafe recovery path: " + relative);
        return fullPath;
    }

    /// <summary>
    /// Uses a non-recursive delete and only on empty folders, so a listed folder that still holds
    /// any entry, including plugins with other content, is kept.
    /// </summary>
    private static void RemoveEmptyVrDirectories(string gameDir) {
        foreach (string directoryName in new String[] {"ShenmueVRHands", "ShenmueVRInput", "VDQuestBridge", "plugins"}) {
            string directory = Path.Combine(gameDir, directoryName);
            if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0)
                Directory.Delete(directory, false);
        }
    }

    /// <summary>
    /// The temp file sits beside the destination. File.Replace swaps it over an existing file and
    /// File.Move places a new one, so the destination is never left partly written. The directory
    /// is created first for keys that include a subfolder.
    /// </summary>
    private static void AtomicCopy(string source, string destination) {
        string directory = Path.GetDirectoryName(destination);
        if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
        string temp = destination + ".flatscreen.tmp";
        File.Copy(source, temp, true);
        if (File.Exists(destination)) File.Replace(temp, destination, null, true);
        else File.Move(temp, destination);
    }

    /// <summary>
    /// Process names are matched without extension; a match for any of the three throws before any
    /// file is read or changed.
    /// </summary>
    private static void EnsureGamesClosed() {
        if (Process.GetProcessesByName(Shenmue1.ProcessName).Length > 0 ||
            Process.GetProcessesByName(Shenmue2.ProcessName).Length > 0 ||
            Process.GetProcessesByName("SMLaunch").Length > 0)
            throw new InvalidOperationException("Close Shenmue I, Shenmue II, and SMLaunch before continuing.");
    }

    /// <summary>
    /// Opens with read and delete sharing so other readers are not blocked while hashing. Returns
    /// uppercase hex without separators: bytes 0A FF become "0A-FF" from BitConverter and then
    /// "0AFF".
    /// </summary>
    private static string Hash(string path) {
        using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    /// <summary>
    /// A null or empty value on either side counts as a mismatch, so two missing values never
    /// compare equal.
    /// </summary>
    private static bool EqualHash(string left, string right) { return !String.IsNullOrEmpty(left) && !String.IsNullOrEmpty(right) && String.Equals(left, right, StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Example: "0A FF" splits into two tokens and yields {0x0A, 0xFF}, and repeated spaces are
    /// skipped. A token that is not hex makes byte.Parse throw while the static specs are built, so
    /// the class fails to initialise.
    /// </summary>
    private static byte[] Bytes(string text) {
        string[] tokens = text.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
        byte[] result = new byte[tokens.Length];
        for (int i = 0; i < result.Length; i++) result[i] = byte.Parse(tokens[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return result;
    }

    /// <summary>
    /// Expects strict "--name value" pairs: "--mode install" stores options["mode"] = "install". A
    /// token without "--" where a name is expected, or a trailing name with no value, throws. A
    /// repeated name keeps its last value, and a value may itself start with "--".
    /// </summary>
    private static Dictionary<string, string> Parse(string[] args) {
        Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++) {
            if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length) throw new ArgumentException("Invalid helper arguments.");
            options[args[i].Substring(2)] = args[++i];
        }
        return options;
    }

    /// <summary>
    /// Whitespace-only values count as missing.
    /// </summary>
    private static string Required(Dictionary<string, string> options, string name) {
        string value;
        if (!options.TryGetValue(name, out value) || String.IsNullOrWhiteSpace(value)) throw new ArgumentException("Missing --" + name + ".");
        return value;
    }

    /// <summary>
    /// Each line gets a local-time stamp. The directory is created on every call so that the first
    /// write succeeds even when the log folder does not exist yet.
    /// </summary>
    private static void Log(string text) {
        if (String.IsNullOrEmpty(_logPath)) return;
        string path = Path.GetFullPath(_logPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.AppendAllText(path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + text + Environment.NewLine);
    }
}
