/*
 * Reads, validates, applies and verifies game settings by rewriting INI files, launch scripts, an
 * audio command file and JSON preference files under the game folder and the user's documents
 * folder. Each apply runs inside a transaction. The target files are first copied into a snapshot
 * folder and a manifest is saved with status applying. The edits then run, and the manifest is
 * hashed and marked committed, or the snapshots are restored if anything throws. Graphics and
 * controls follow the same path: validate input, check preflight conditions, edit files with
 * regex-based INI helpers, then re-read the files to confirm they match. A committed transaction
 * can later be rolled back only while its files are unchanged, and transactions left in applying
 * are restored when an instance is constructed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BriroVex;

/// <summary>Transactional, file-backed settings for Jacinto and the installed Multipatch.</summary>
internal sealed class SettingsEngine
{
    /// <summary>
    /// Comparison used by Same for setting values, INI values and hash digests, so "TRUE" and
    /// "True" compare equal, as do upper-case and lower-case hex.
    /// </summary>
    private const StringComparison Ci = StringComparison.OrdinalIgnoreCase;
    /// <summary>
    /// Indented output for manifests and saved preference files; the relaxed encoder keeps
    /// characters such as non-ASCII letters unescaped in the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// UTF-8 without a byte order mark, used for every text file this class writes except the ASCII
    /// audio command file.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Supplies the display rectangles used when Resolution is native or span; while it is unset or
    /// returns no screens, those two values make Resolution throw.
    /// </summary>
    internal static Func<(int Left, int Top, int Right, int Bottom, bool Primary)[]> Screens;
    /// <summary>
    /// Absolute game folder with any trailing separator removed, so it compares equal to the
    /// GameRoot stored in manifests and serves as the base for relative paths in problem reports.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Folder holding one subfolder per transaction id plus the shared apply.lock file.
    /// </summary>
    private readonly string txRoot;

    /// <summary>
    /// These paths are fixed at construction, while the file lists built from them are checked for
    /// existence again on each call.
    /// </summary>
    private readonly string configDir;
    private readonly string docsConfig;
    private readonly string filesDir;
    private readonly string graphicsPath;
    private readonly string keybindsPath;
    private readonly string binariesDir;
    private readonly string audioExecPath;

    internal SettingsEngine(string gameDir, string transactionRoot, string documentsRoot)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDir));
        txRoot = Path.GetFullPath(transactionRoot);
        configDir = Path.Combine(root, "GearGame", "Config");
        // Takes the tool files folder from GameLayout when it reports one, otherwise falls back to
        // the default location under tools.
        filesDir = GameLayout.ToolFilesDir(root) ?? Path.Combine(root, "tools", "multipatch", "_files");
        graphicsPath = Path.Combine(filesDir, "graphics.json");
        keybindsPath = Path.Combine(filesDir, "keybinds.json");
        binariesDir = Path.Combine(root, "Binaries", "Win64");
        // Per-user config folder; when its GearEngine.ini, GearCamera.ini or GearInput.ini exists,
        // that copy is treated as the one read first.
        docsConfig = Path.Combine([Path.GetFullPath(documentsRoot), "My Games", "Gears of War 3", "GearGame", "Config"]);
        // Audio command file in Binaries; a file of the same name under Binaries/Win64 is an older
        // location that applying graphics deletes.
        audioExecPath = Path.Combine(root, "Binaries", "Gears3_Audio.txt");
        // The transaction folder must exist before recovery scans it, and recovery runs here so an
        // apply interrupted by a crash is undone before this instance reads or writes any
        // settings.
        Directory.CreateDirectory(txRoot);
        RecoverIncompleteTransactions();
    }

    /// <summary>
    /// Returns the SHA-256 of the file's bytes as lowercase hex; manifests store these digests and
    /// every later comparison of them goes through Same.
    /// </summary>
    internal static string Hash(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    }

    private static bool Same(string a, string b) => string.Equals(a, b, Ci);
    /// <summary>
    /// Compares two paths after making both absolute, ignoring case only on Windows.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    /// <summary>
    /// Writes booleans in the capitalised True/False form used in the INI files and expected again
    /// on verify.
    /// </summary>
    private static string Bool(bool value) => value ? "True" : "False";

    /// <summary>
    /// Loads a file that must hold a JSON object. A missing file gives an empty object when
    /// optional and throws otherwise; unparsable JSON becomes a UserActionException asking the user
    /// to fix or restore the file, and valid JSON that is not an object, such as an array, throws
    /// InvalidDataException.
    /// </summary>
    private static JsonObject ReadJsonObject(string path, bool optional = false)
    {
        if (!File.Exists(path))
            return optional ? [] : throw new FileNotFoundException("Required file is missing: " + path, path);
        JsonNode node;
        try { node = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)); }
        catch (JsonException exception) { throw new UserActionException($"Invalid JSON at '{path}': {exception.Message} The file was edited or damaged; fix it or restore it from a backup."); }
        return node as JsonObject ?? throw new InvalidDataException("Expected a JSON object at '" + path + "'.");
    }

    /// <summary>
    /// Replaces a file's contents without leaving a half-written target: the bytes go to a uniquely
    /// named temporary file beside it, which then replaces the target, or is moved into place when
    /// no target exists yet.
    /// </summary>
    private static void WriteAtomic(string path, byte[] bytes)
    {
        var temporary = path + ".jacinto-" + Guid.NewGuid().ToString("N") + ".tmp";
        var backup = path + ".jacinto-" + Guid.NewGuid().ToString("N") + ".bak";
        var existed = File.Exists(path);
        var attributes = existed ? File.GetAttributes(path) : FileAttributes.Normal;
        try
        {
            // The read-only flag is cleared so the replacement can be written, and the original
            // attributes, read-only included, are put back once the new content is in place.
            if (existed && attributes.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.WriteAllBytes(temporary, bytes);
            if (existed)
            {
                // The old contents sit under the backup name during the swap; that backup is
                // deleted once the attributes are restored.
                File.Replace(temporary, path, backup);
                File.SetAttributes(path, attributes);
                File.Delete(backup);
            }
            else File.Move(temporary, path);
        }
        finally
        {
            // Cleanup runs whether or not the write succeeded, and deletion errors are swallowed
            // so they cannot replace the exception that is already propagating.
            if (File.Exists(temporary)) try { File.Delete(temporary); } catch { }
            if (File.Exists(backup)) try { File.Delete(backup); } catch { }
        }
    }

    /// <summary>
    /// Skips the write when the text is unchanged, so untouched files keep their bytes, timestamps
    /// and attributes.
    /// </summary>
    private static void WriteIfChanged(string path, string before, string after)
    {
        if (after != before) WriteAtomic(path, Utf8.GetBytes(after));
    }

    // ---------------- INI operations ----------------

    internal static string SetIniValue(string text, string section, string key, string value)
    {
        // Sets key=value inside [section] and returns the new text. In an existing section every
        // body line starting with key= (any case) is replaced; with none, the body is
        // right-trimmed and the pair appended, so setting y=2 in A of "[A]\r\nx=1\r\n\r\n[B]"
        // gives "[A]\r\nx=1\r\ny=2\r\n[B]". A missing section is appended at the end after a blank
        // line.
        var line = key + "=" + value;
        // Both names are regex-escaped so dots in section names such as Engine.Engine match
        // literally.
        var escSection = Regex.Escape(section);
        var escKey = Regex.Escape(key);
        // The header test ignores case and allows a CR before the line end, for CRLF files.
        if (Regex.IsMatch(text, @"^\[" + escSection + @"\]\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
        {
            // Group 1 is the header line with its newline; group 2 is the body up to the next
            // header line or the end of the text.
            var match = Regex.Match(text, @"(?ms)(^\[" + escSection + @"\]\r?\n)(.*?)(?=(?m)^\[[^\]\r\n]+\]\r?$|\z)");
            if (match.Success)
            {
                var body = match.Groups[2].Value;
                var pattern = @"(?m)^" + escKey + @"=[^\r\n]*";
                // An evaluator is used instead of a replacement string so a value containing $ is
                // inserted literally.
                var replaced = Regex.IsMatch(body, pattern, RegexOptions.IgnoreCase) ? Regex.Replace(body, pattern, _ => line) : body.TrimEnd() + "\r\n" + line + "\r\n";
                return text[..match.Index] + match.Groups[1].Value + replaced + text[(match.Index + match.Length)..];
            }
        }
        return text.TrimEnd() + "\r\n\r\n[" + section + "]\r\n" + line + "\r\n";
    }

    /// <summary>
    /// Returns the value of the first key= line in the first [section] block, or null when the
    /// section or key is absent; an empty value gives an empty string. Section and key names are
    /// matched case-sensitively here.
    /// </summary>
    internal static string GetIniValue(string text, string section, string key)
    {
        var match = Regex.Match(text, @"(?ms)^\[" + Regex.Escape(section) + @"\]\r?\n(.*?)(?=^\[[^\]\r\n]+\]\r?$|\z)");
        if (!match.Success) return null;
        var value = Regex.Match(match.Groups[1].Value, @"(?m)^" + Regex.Escape(key) + @"=([^\r\n]*)");
        return value.Success ? value.Groups[1].Value : null;
    }

    /// <summary>
    /// Rewrites every line matching the pattern to the given value; lines are only replaced, never
    /// added, so a key absent from the file stays absent. The evaluator keeps any $ in the value
    /// literal.
    /// </summary>
    private static string ReplaceLine(string text, string pattern, string value) => Regex.Replace(text, pattern, _ => value);
    /// <summary>
    /// Reads a property as text: JSON strings as they are, numbers and booleans as their JSON text
    /// (60 becomes "60", true becomes "true"), and a missing, null, object or array property as an
    /// empty string.
    /// </summary>
    private static string Str(JsonObject o, string name) => o[name] is JsonValue jsonValue ? jsonValue.TryGetValue<string>(out var value) ? value : jsonValue.ToJsonString().Trim('"') : "";
    /// <summary>
    /// Gives a value only for a real JSON boolean; the string "true" or a number gives null, which
    /// Validate rejects for the flag settings.
    /// </summary>
    private static bool? Flag(JsonObject o, string name) => o[name] is JsonValue val && val.TryGetValue<bool>(out var b) ? b : null;
    /// <summary>
    /// A missing or non-boolean flag counts as off.
    /// </summary>
    private static bool On(JsonObject o, string name) => Flag(o, name) == true;

    /// <summary>
    /// Accepts whole numbers written as JSON integers, as floating values with no fraction, or as
    /// numeric strings parsed with the invariant culture: 60, 60.0 and "60" all give 60, while
    /// 60.5, "abc" and true are refused. Booleans are ruled out before any number parsing.
    /// </summary>
    private static bool TryInt(JsonObject o, string name, out int result)
    {
        result = 0;
        if (o[name] is not JsonValue value || Flag(o, name) is not null) return false;
        if (value.TryGetValue<int>(out result)) return true;
        // The magnitude bound keeps the later cast to int within range.
        if ((value.TryGetValue<double>(out var real) || value.TryGetValue<string>(out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) && real == Math.Floor(real) && Math.Abs(real) <= int.MaxValue)
        { result = (int)real; return true; }
        return false;
    }

    /// <summary>
    /// Falls back to 0 for anything TryInt refuses, so callers that must tell 0 apart from an
    /// invalid value call IsInt first.
    /// </summary>
    private static int Num(JsonObject o, string name) => TryInt(o, name, out var result) ? result : 0;
    private static bool IsInt(JsonObject o, string name) => TryInt(o, name, out _);
    /// <summary>
    /// Returns the Disabled array as strings; non-string items become empty strings, which Validate
    /// then rejects as unknown effects, and a missing or non-array property gives an empty array.
    /// </summary>
    private static string[] Disabled(JsonObject o) => o["Disabled"] is JsonArray arr ? arr.Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : "").ToArray() : [];

    /// <summary>
    /// Turns the Resolution setting into pixels. An explicit WxH is parsed directly. span gives the
    /// bounding box of all screens, so two 1920x1080 screens at left 0 and 1920 give 3840x1080. Any
    /// other value, native included, uses the primary screen, or the first screen when none is
    /// marked primary.
    /// </summary>
    private static (int X, int Y) Resolution(JsonObject settings)
    {
        var value = Str(settings, "Resolution");
        var explicitMatch = Regex.Match(value, @"^(\d{3,5})x(\d{3,5})$", RegexOptions.IgnoreCase);
        if (explicitMatch.Success) return (int.Parse(explicitMatch.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(explicitMatch.Groups[2].Value, CultureInfo.InvariantCulture));
        var screens = Screens?.Invoke();
        if (screens is null || screens.Length == 0) throw new InvalidOperationException("The display size is not available. Choose an explicit resolution.");
        if (Same(value, "span")) return (screens.Max(s => s.Right) - screens.Min(s => s.Left), screens.Max(s => s.Bottom) - screens.Min(s => s.Top));
        var primary = screens.FirstOrDefault(s => s.Primary, screens[0]);
        return (primary.Right - primary.Left, primary.Bottom - primary.Top);
    }

    /// <summary>
    /// Throws ArgumentException at the first setting that is missing or out of range, so the apply
    /// and verify code can read every value in a known form. It expects AddAudioDefaults to have
    /// filled the audio and menu keys already.
    /// </summary>
    private static void Validate(JsonObject s)
    {
        // Explicit sizes take three to five digits per side and must then be at least 640 wide and
        // 480 high, so 800x600 passes and 600x480 fails.
        if (!Regex.IsMatch(Str(s, "Resolution"), @"^(native|span|\d{3,5}x\d{3,5})$", RegexOptions.IgnoreCase)) throw new ArgumentException("Unsupported Resolution value.");
        var explicitMatch = Regex.Match(Str(s, "Resolution"), @"^(\d+)x(\d+)$", RegexOptions.IgnoreCase);
        if (explicitMatch.Success && (int.Parse(explicitMatch.Groups[1].Value, CultureInfo.InvariantCulture) < 640 || int.Parse(explicitMatch.Groups[2].Value, CultureInfo.InvariantCulture) < 480)) throw new ArgumentException("Resolution must be at least 640x480.");
        if (!IsInt(s, "FpsLimit") || Num(s, "FpsLimit") is < 0 or > 500) throw new ArgumentException("FpsLimit must be an integer from 0 to 500 (0 means the Multipatch default).");
        if (!IsInt(s, "RefreshRate") || Num(s, "RefreshRate") is < 0 or > 1000) throw new ArgumentException("RefreshRate must be an integer from 0 to 1000.");
        // Fov goes through Num, so 0 means automatic, and a missing or non-integer value also
        // reads as 0; any other value must be from 50 to 130.
        if (Num(s, "Fov") != 0 && Num(s, "Fov") is < 50 or > 130) throw new ArgumentException("Fov must be 0 (automatic) or 50 to 130.");
        if (!new[] { "off", "fxaa", "msaa2x", "msaa4x" }.Contains(Str(s, "AntiAliasing"), StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("AntiAliasing must be off, fxaa, msaa2x or msaa4x.");
        // Anisotropy also goes through Num, so a non-integer value becomes 0 and fails.
        if (!new[] { 1, 2, 4, 8, 16 }.Contains(Num(s, "Anisotropy"))) throw new ArgumentException("Anisotropy must be 1, 2, 4, 8 or 16.");
        // These flags must be real JSON booleans; a string "true" fails here.
        foreach (var flag in new[] { "Fullscreen", "VSync", "FovAllModes", "AmbientOcclusion", "AudioFilter", "DisableRunShake" }) if (Flag(s, flag) is null) throw new ArgumentException(flag + " must be a JSON boolean.");
        foreach (var quality in new[] { "GraphicsQuality", "ShadowQuality", "TextureQuality", "FoliageQuality" })
            if (!new[] { "low", "medium", "high", "ultra" }.Contains(Str(s, quality), StringComparer.OrdinalIgnoreCase)) throw new ArgumentException(quality + " must be low, medium, high or ultra.");
        if (!Same(Str(s, "DriveType"), "ssd") && !Same(Str(s, "DriveType"), "hdd")) throw new ArgumentException("DriveType must be ssd or hdd.");
        if (s["Disabled"] is not JsonArray) throw new ArgumentException("Disabled must be a JSON array.");
        // Each entry must name a key of Effects, compared ignoring case.
        foreach (var d in Disabled(s)) if (!Effects.ContainsKey(d)) throw new ArgumentException("Unsupported disabled effect: " + d);
        if (!IsInt(s, "AudioChannels") || !new[] { 32, 64, 128 }.Contains(Num(s, "AudioChannels"))) throw new ArgumentException("AudioChannels must be 32, 64 or 128.");
        foreach (var v in new[] { "MasterVolume", "MusicVolume", "EffectsVolume", "DialogueVolume" })
            if (!IsInt(s, v) || Num(s, v) is < 0 or > 100) throw new ArgumentException(v + " must be an integer from 0 to 100.");
        if (!new[] { "big", "normal", "default" }.Contains(Str(s, "SubtitleSize"), StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("SubtitleSize must be big, normal or default.");
    }

    /// <summary>
    /// Fills only properties that are absent or null with their defaults, leaving set values alone,
    /// and returns the same object for chaining. It runs on every read of the saved settings, so
    /// files without the audio and menu options still validate.
    /// </summary>
    private static JsonObject AddAudioDefaults(JsonObject s)
    {
        s["AudioFilter"] ??= true;
        s["AudioChannels"] ??= 32;
        s["DisableRunShake"] ??= true;
        s["MasterVolume"] ??= 100;
        s["MusicVolume"] ??= 100;
        s["EffectsVolume"] ??= 100;
        s["DialogueVolume"] ??= 100;
        s["SubtitleSize"] ??= "big";
        s["HordeBeast"] ??= false;
        return s;
    }

    /// <summary>
    /// Builds the audio command file text: DisableLPF when the filter is off, then one
    /// ModifySoundClass line per sound class whose group or the master volume is below full. Each
    /// class gets ratio × group% × master%, so MasterVolume 50 and MusicVolume 80 give GameMusic
    /// 1.05 × 0.8 × 0.5 = 0.42. An empty result means no file is kept and no -exec argument is
    /// written.
    /// </summary>
    private static string AudioCommands(JsonObject s)
    {
        var commands = new StringBuilder();
        if (!On(s, "AudioFilter")) commands.Append("DisableLPF\r\n");
        // At MasterVolume 100 this is exactly 1.0, which the skip test below relies on.
        double master = Num(s, "MasterVolume") / 100.0;
        foreach (var (setting, groups) in VolumeGroups)
        {
            var volume = Num(s, setting);
            // A group at 100 with master at 100 leaves its classes at the game's own levels, so
            // nothing is written for it.
            if (volume == 100 && master == 1.0) continue;
            foreach (var (sndClass, ratio) in groups)
                commands.Append(CultureInfo.InvariantCulture, $"ModifySoundClass {sndClass} Vol={ratio * volume / 100.0 * master:0.###}\r\n");
        }
        return commands.ToString();
    }

    /// <summary>
    /// Maps GraphicsQuality to DetailMode, MaxDrawDistanceScale, SkeletalMeshLODBias and
    /// StaticMeshLODBias, in that order, for ApplyEngine and EffectiveState; high and any other
    /// value use the last row.
    /// </summary>
    private static string[] QualityRow(JsonObject s) => Str(s, "GraphicsQuality").ToLowerInvariant() switch
    {
        "low" => ["0", "0.800000", "1", "1"],
        "medium" => ["1", "1.000000", "0", "0"],
        "ultra" => ["2", "1.250000", "-1", "-1"],
        _ => ["2", "1.000000", "0", "0"],
    };

    /// <summary>
    /// Maps ShadowQuality to MinShadowResolution, MaxShadowResolution,
    /// MaxWholeSceneDominantShadowResolution, ShadowFilterQualityBias and
    /// bAllowWholeSceneDominantShadows, in that order; high uses the last row.
    /// </summary>
    private static string[] ShadowRow(JsonObject s) => Str(s, "ShadowQuality").ToLowerInvariant() switch
    {
        "low" => ["32", "512", "512", "-1", "False"],
        "medium" => ["64", "1024", "1024", "0", "True"],
        "ultra" => ["128", "2048", "2048", "1", "True"],
        _ => ["64", "1120", "1344", "0", "True"],
    };

    /// <summary>
    /// Returns the texture LOD bias implied by the saved settings, or null when graphics.json does
    /// not exist.
    /// </summary>
    internal string CurrentTextureLod() => File.Exists(graphicsPath) ? TextureLod(AddAudioDefaults(ReadJsonObject(graphicsPath))) : null;

    /// <summary>
    /// low maps to bias 2, medium to 1, and high, ultra or anything else to 0.
    /// </summary>
    private static string TextureLod(JsonObject s) => Str(s, "TextureQuality").ToLowerInvariant() switch { "low" => "2", "medium" => "1", _ => "0" };

    /// <summary>
    /// Texture streaming values per key, one column for hard disks and one for solid-state drives,
    /// picked by DriveType in ApplyEngine and checked in EffectiveState.
    /// </summary>
    private static (string Key, string Hdd, string Ssd)[] StreamingRows =>
    [
        ("MinRequestedMipsToConsider", "1", "11"), ("MinTimeToGuaranteeMinMipCount", "12", "2"),
        ("MaxTimeToGuaranteeMinMipCount", "30", "12"), ("LoadMapTimeLimit", "60.0", "20.0"),
        ("DropMipLevelsLimit", "24", "16"), ("StopIncreasingLimit", "16", "12"),
        ("StopStreamingLimit", "12", "8"),
    ];

    /// <summary>
    /// Keeps only the paths that exist now, in the given order; the order matters where the first
    /// entry is treated as the effective file.
    /// </summary>
    private static string[] Existing(params string[] paths) => paths.Where(File.Exists).ToArray();

    /// <summary>
    /// All four pawn INI names are looked for in both the game config folder and the documents
    /// config folder.
    /// </summary>
    private string[] PawnFiles() => new[] { configDir, docsConfig }
        .SelectMany(d => new[] { "GearPawn.ini", "DefaultPawn.ini", "GearPawnMP.ini", "DefaultPawnMP.ini" }.Select(n => Path.Combine(d, n))).Where(File.Exists).ToArray();

    private string[] EngineFiles() => Existing(Path.Combine(configDir, "GearEngine.ini"), Path.Combine(configDir, "DefaultEngine.ini"),
        Path.Combine(root, "Engine", "Config", "BaseEngine.ini"), Path.Combine(docsConfig, "GearEngine.ini"));

    private string[] CameraFiles() => Existing(Path.Combine(configDir, "GearCamera.ini"), Path.Combine(configDir, "DefaultCamera.ini"), Path.Combine(docsConfig, "GearCamera.ini"));

    /// <summary>
    /// Launch scripts whose argument text ApplyGraphics rewrites; each name gets its own search
    /// pattern there.
    /// </summary>
    private string[] LaunchFiles() => Existing(
        Path.Combine(root, "Gears3_Start_Game.bat"), Path.Combine(binariesDir, "StartCampaign.bat"), Path.Combine(root, "Gears3_Start_Game_Debug.bat"),
        Path.Combine(root, "Gears3_Start_Game.sh"), Path.Combine(root, "Gears3_Start_Game_Debug.sh"));

    /// <summary>
    /// The documents copy of GearInput.ini comes first, so when it exists it is the file
    /// GetControls and ApplyControls read as effective.
    /// </summary>
    private string[] ControlFiles() => Existing(Path.Combine(docsConfig, "GearInput.ini"), Path.Combine(configDir, "GearInput.ini"), Path.Combine(configDir, "DefaultInput.ini"));

    private string[] MenuFiles() => Existing(Path.Combine(configDir, "DefaultUI.ini"), Path.Combine(configDir, "GearUI.ini"), Path.Combine(docsConfig, "GearUI.ini"));

    /// <summary>
    /// Unlike the other lists, font paths are returned whether or not they exist.
    /// </summary>
    private string[] FontFiles() => new[] { SubtitleFonts.NormalFile, SubtitleFonts.BigFile }
        .Select(n => Path.Combine(root, "GearGame", "Content", "Interface", n)).ToArray();

    /// <summary>
    /// Paths a rollback or recovery may touch for a transaction of the given kind, built from the
    /// disk as it is now; any manifest entry outside this list stops the operation. Graphics
    /// includes both audio command file locations, and any other kind gets graphics.json,
    /// keybinds.json and the control files.
    /// </summary>
    private string[] AllowedTargets(string kind) => kind == "Graphics"
        ? [.. new[] { graphicsPath }, .. EngineFiles(), .. CameraFiles(), .. LaunchFiles(), .. PawnFiles(), .. MenuFiles(), .. FontFiles(), audioExecPath, Path.Combine(binariesDir, "Gears3_Audio.txt")]
        : [.. new[] { graphicsPath, keybindsPath }, .. ControlFiles()];

    // ---------------- Transactions ----------------

    private void AssertPreflight(string kind, bool writing = true)
    {
        // These checks guard both reads and writes: the game executable, a start script,
        // graphics.json, a finished installation journal, and at least one engine or input file
        // for the kind.
        if (!File.Exists(Path.Combine(binariesDir, "GearGame.exe"))) throw new UserActionException("Binaries\\Win64\\GearGame.exe is missing from the game folder. Choose the folder that has Binaries and GearGame in it.");
        if (GameLayout.StartScript(root) is null) throw new UserActionException("Gears3_Start_Game.bat is missing from the game folder. Install the Multipatch on the Home screen.");
        if (!File.Exists(graphicsPath)) throw new FileNotFoundException("Multipatch graphics.json is missing.");
        // Reads pass writing as false, so settings can still be shown while the game is open.
        if (writing && GameLayout.GameRunning()) throw new UserActionException("Close GearGame before applying settings.");
        // A journal in any state other than complete blocks both reading and writing; a missing
        // journal blocks nothing.
        var journal = Path.Combine(filesDir, "installation-state.json");
        if (File.Exists(journal))
        {
            var status = Str(ReadJsonObject(journal), "Status");
            if (!Same(status, "complete")) throw new InvalidOperationException("Multipatch journal is '" + status + "'; settings changes are blocked until installation is complete.");
        }
        if (kind == "Graphics" && EngineFiles().Length == 0) throw new FileNotFoundException("No effective engine INI files were found.");
        if (kind == "Controls" && ControlFiles().Length == 0) throw new FileNotFoundException("No supported GearInput.ini or DefaultInput.ini was found.");
    }

    /// <summary>
    /// Each transaction has its own folder named by id, with the manifest in transaction.json and
    /// the snapshots in before.
    /// </summary>
    private string ManifestPath(string id) => Path.Combine(txRoot, id, "transaction.json");
    /// <summary>
    /// Rewrites the whole manifest in place; it is called at every status change.
    /// </summary>
    private void SaveTransaction(JsonObject tx) => File.WriteAllText(ManifestPath(Str(tx, "Id")), tx.ToJsonString(Pretty), Utf8);

    /// <summary>
    /// Creates the transaction folder and manifest before any target is touched. Targets are made
    /// absolute and de-duplicated. Each existing file is copied to a numbered snapshot with its
    /// SHA-256 and attributes; a missing one is recorded with Exists false, so a rollback deletes
    /// whatever the apply creates there. The manifest is saved as applying, the status recovery
    /// looks for after a crash.
    /// </summary>
    private JsonObject NewTransaction(string kind, IEnumerable<string> targets)
    {
        var id = Guid.NewGuid().ToString("N");
        var snapshotDirectory = Path.Combine(txRoot, id, "before");
        Directory.CreateDirectory(snapshotDirectory);
        var entries = new JsonArray();
        var index = 0;
        foreach (var target in targets.Select(Path.GetFullPath).Distinct())
        {
            var exists = File.Exists(target);
            var entry = new JsonObject { ["Path"] = target, ["Exists"] = exists, ["Snapshot"] = null, ["BeforeSHA256"] = null, ["AfterSHA256"] = null, ["Attributes"] = null };
            if (exists)
            {
                // The counter advances only for existing files, so snapshots are numbered 000.bin,
                // 001.bin and so on without gaps.
                var snapshot = Path.Combine(snapshotDirectory, $"{index++:D3}.bin");
                File.Copy(target, snapshot);
                entry["Snapshot"] = snapshot;
                entry["BeforeSHA256"] = Hash(target);
                entry["Attributes"] = (int)File.GetAttributes(target);
            }
            entries.Add(entry);
        }
        var tx = new JsonObject { ["Id"] = id, ["Kind"] = kind, ["GameRoot"] = root, ["CreatedUtc"] = DateTime.UtcNow.ToString("o"), ["Status"] = "applying", ["Entries"] = entries };
        SaveTransaction(tx);
        return tx;
    }

    /// <summary>
    /// Returns every entry to its recorded before state. Each snapshot must exist and match its
    /// recorded hash or the restore throws. A target that already holds the right content only gets
    /// its attributes back; otherwise it is rewritten from the snapshot and hashed again. An entry
    /// that did not exist before is deleted if present. A throw stops at that entry, and earlier
    /// entries stay restored.
    /// </summary>
    private static void RestoreSnapshot(JsonObject tx)
    {
        foreach (var entry in tx["Entries"].AsArray().Cast<JsonObject>())
        {
            var path = Str(entry, "Path");
            if (On(entry, "Exists"))
            {
                var snapshot = Str(entry, "Snapshot");
                var expected = Str(entry, "BeforeSHA256");
                var attributes = (FileAttributes)Num(entry, "Attributes");
                if (!File.Exists(snapshot)) throw new FileNotFoundException("Rollback snapshot is missing: " + snapshot);
                if (!Same(Hash(snapshot), expected)) throw new InvalidDataException("Rollback snapshot hash mismatch: " + snapshot);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (File.Exists(path) && Same(Hash(path), expected)) File.SetAttributes(path, attributes);
                else
                {
                    // Read-only is cleared so WriteAtomic can replace the file; the recorded
                    // attributes are applied afterwards.
                    if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                    WriteAtomic(path, File.ReadAllBytes(snapshot));
                    File.SetAttributes(path, attributes);
                    if (!Same(Hash(path), expected)) throw new IOException("Rollback verification failed for '" + path + "'.");
                }
            }
            else if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>Runs a validated apply; on failure restores every snapshot before reporting the original error.</summary>
    private JsonObject Transact(string kind, IEnumerable<string> targets, Action body)
    {
        // The lock file is opened with no sharing, so if an apply or recovery in another instance
        // holds it, this open throws instead of waiting; it stays held until the method returns,
        // rollback included.
        using var mutex = new FileStream(Path.Combine(txRoot, "apply.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Snapshots are taken only after the lock is held, so they cannot interleave with another
        // apply's writes.
        var tx = NewTransaction(kind, targets);
        try
        {
            body();
            // After-hashes are recorded only for files present once the body is done; a file the
            // body deleted keeps a null AfterSHA256, which Rollback reads as deleted.
            foreach (var entry in tx["Entries"].AsArray().Cast<JsonObject>()) if (File.Exists(Str(entry, "Path"))) entry["AfterSHA256"] = Hash(Str(entry, "Path"));
            tx["Status"] = "committed";
            tx["CompletedUtc"] = DateTime.UtcNow.ToString("o");
            // The committed status is saved last, so a crash before this point leaves the manifest
            // in applying and the next construction restores the snapshots.
            SaveTransaction(tx);
            return tx;
        }
        catch (Exception first)
        {
            // When the restore itself fails, both messages and the transaction id are reported so
            // the snapshots can be found by hand; otherwise the original error is wrapped with a
            // rolled-back message.
            try
            {
                RestoreSnapshot(tx);
                tx["Status"] = "rolledback";
                tx["Failure"] = first.Message;
                SaveTransaction(tx);
            }
            catch (Exception rollback) { throw new IOException($"Apply failed ('{first.Message}') and automatic rollback also failed ('{rollback.Message}'). Transaction: {Str(tx, "Id")}", first); }
            throw new InvalidOperationException("Apply failed and was rolled back: " + first.Message, first);
        }
    }

    /// <summary>Verifies that every changed file is still exactly as the transaction wrote it, so a restore never overwrites manual edits.</summary>
    internal JsonObject Rollback(string id, string kind)
    {
        // With an id, only that transaction is considered. Without one, every manifest is read and
        // ordered newest first by its CreatedUtc text, which sorts by time because the round-trip
        // format has a fixed width. The first committed transaction for this game folder, and for
        // this kind when one is given, is undone, so repeated calls step back one apply at a time.
        foreach (var directory in !string.IsNullOrEmpty(id) ? new[] { Path.Combine(txRoot, id) } : Directory.GetDirectories(txRoot).Where(d => File.Exists(Path.Combine(d, "transaction.json"))).OrderByDescending(d => Str(ReadJsonObject(Path.Combine(d, "transaction.json")), "CreatedUtc"), StringComparer.Ordinal).ToArray())
        {
            var file = Path.Combine(directory, "transaction.json");
            // An id whose folder has no manifest is skipped, which ends in the no-transaction
            // error below.
            if (!File.Exists(file)) continue;
            var tx = ReadJsonObject(file);
            // Transactions in other states or for another game folder are skipped, not refused.
            if (Str(tx, "Status") != "committed" || !SamePath(Str(tx, "GameRoot"), root)) continue;
            if (kind != null && Str(tx, "Kind") != kind) continue;
            var allowed = AllowedTargets(Str(tx, "Kind"));
            foreach (var entry in tx["Entries"].AsArray().Cast<JsonObject>())
            {
                var path = Path.GetFullPath(Str(entry, "Path"));
                // Every check in this loop throws rather than skipping, so a single changed file
                // blocks the whole rollback before anything is restored.
                if (!allowed.Any(a => SamePath(a, path))) throw new InvalidDataException("Rollback manifest contains an out-of-scope path: " + path);
                var after = Str(entry, "AfterSHA256");
                // A file that did not exist before may be deleted only if it still matches its
                // after-hash; one that is already gone passes.
                if (On(entry, "Exists"))
                {
                    if (!File.Exists(Str(entry, "Snapshot")) || !Same(Hash(Str(entry, "Snapshot")), Str(entry, "BeforeSHA256"))) throw new InvalidDataException("Rollback refused because the snapshot for '" + path + "' is missing or corrupt.");
                    // A file that existed before must still hold exactly what the apply wrote; an
                    // empty after-hash means the apply deleted it, so it must still be absent.
                    if (after.Length > 0) { if (!File.Exists(path) || !Same(Hash(path), after)) throw new InvalidOperationException("Rollback refused because '" + path + "' changed after the transaction."); }
                    else if (File.Exists(path)) throw new InvalidOperationException("Rollback refused because '" + path + "' was recreated after the transaction removed it.");
                }
                else if (File.Exists(path) && !Same(Hash(path), after)) throw new InvalidOperationException("Rollback refused because '" + path + "' changed after the transaction.");
            }
            RestoreSnapshot(tx);
            // Marking it rolledback lets the next call without an id move on to the previous
            // committed transaction.
            tx["Status"] = "rolledback";
            tx["RolledBackUtc"] = DateTime.UtcNow.ToString("o");
            SaveTransaction(tx);
            return new JsonObject { ["Success"] = true, ["TransactionId"] = Str(tx, "Id"), ["Status"] = "Previous state restored and hashes verified." };
        }
        throw new InvalidOperationException("No committed settings transaction is available to roll back.");
    }

    private void RecoverIncompleteTransactions()
    {
        // Finds manifests still in applying for this game folder; when there are none, it returns
        // without taking the lock.
        var incomplete = Directory.GetDirectories(txRoot).Select(d => Path.Combine(d, "transaction.json")).Where(File.Exists)
            .Select(p => ReadJsonObject(p)).Where(tx => Str(tx, "Status") == "applying" && SamePath(Str(tx, "GameRoot"), root)).ToArray();
        if (incomplete.Length == 0) return;
        // Same lock file as Transact, so recovery cannot run while an apply in another instance is
        // part-way through.
        using var mutex = new FileStream(Path.Combine(txRoot, "apply.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        foreach (var tx in incomplete)
        {
            // Read again under the lock: an apply that committed since the first read is left alone.
            if (Str(ReadJsonObject(ManifestPath(Str(tx, "Id"))), "Status") != "applying") continue;
            // Scope and snapshot integrity are checked for every entry before anything is
            // restored; a failure here throws out of the constructor.
            var allowed = AllowedTargets(Str(tx, "Kind"));
            foreach (var entry in tx["Entries"].AsArray().Cast<JsonObject>())
            {
                var path = Path.GetFullPath(Str(entry, "Path"));
                if (!allowed.Any(a => SamePath(a, path))) throw new InvalidDataException("Incomplete transaction contains an out-of-scope path: " + path);
                if (On(entry, "Exists") && !(File.Exists(Str(entry, "Snapshot")) && Same(Hash(Str(entry, "Snapshot")), Str(entry, "BeforeSHA256"))))
                    throw new InvalidDataException("Cannot recover incomplete settings transaction " + Str(tx, "Id") + ": a snapshot is missing or corrupt.");
            }
            // Recovery has no after-hashes to compare with, so it restores the snapshots over
            // whatever the interrupted apply left.
            RestoreSnapshot(tx);
            tx["Status"] = "rolledback";
            tx["RecoveredUtc"] = DateTime.UtcNow.ToString("o");
            SaveTransaction(tx);
        }
    }

    // ---------------- Graphics ----------------

    internal JsonObject GetGraphics()
    {
        // The defaults added here stay in memory and are not written back.
        AssertPreflight("Graphics", false);
        var settings = AddAudioDefaults(ReadJsonObject(graphicsPath));
        Validate(settings);
        // Returns a copy of the settings with the file-by-file comparison from EffectiveState.
        return new JsonObject { ["Success"] = true, ["Graphics"] = settings.DeepClone(), ["Applied"] = EffectiveState(settings) };
    }

    internal JsonObject ApplyGraphics(JsonObject request)
    {
        // Request properties overwrite the saved ones one at a time, so a partial request changes
        // only the keys it names. A property sent as null is stored as null, and for the keys
        // AddAudioDefaults knows, that null is then replaced by the default.
        var settings = ReadJsonObject(graphicsPath);
        foreach (var property in request) settings[property.Key] = property.Value?.DeepClone();
        settings = AddAudioDefaults(settings);
        // Validation runs before preflight, so bad input is reported even while the game is open;
        // nothing is written until both pass.
        Validate(settings);
        AssertPreflight("Graphics", true);
        // File lists are captured once before the transaction, so the snapshot set and the files
        // edited in the body are the same.
        var engineFiles = EngineFiles();
        var cameraFiles = CameraFiles();
        var launchFiles = LaunchFiles();
        var pawnFiles = PawnFiles();
        var menuFiles = MenuFiles();
        var managed = MultipatchInstaller.Managed(root);
        var (primaryFont, variantFont) = SubtitleFonts.Sources(Language(settings), Str(settings, "SubtitleSize").ToLowerInvariant(), On(settings, "ForceWarfareFonts"));
        // Font files are part of the apply only when MultipatchInstaller.Managed reports a managed
        // install; FontWrites yields the targets that are snapshotted and later passed to
        // WriteFonts.
        var fontWrites = managed ? MultipatchInstaller.FontWrites(root, primaryFont, variantFont) : [];
        // Every path the body may write or delete is listed, both audio command locations
        // included, so a rollback can undo each one.
        var targets = new[] { graphicsPath }.Concat(engineFiles).Concat(cameraFiles).Concat(launchFiles).Concat(pawnFiles).Concat(menuFiles).Concat(fontWrites.Select(w => w.target)).Append(audioExecPath).Append(Path.Combine(binariesDir, "Gears3_Audio.txt"));
        var tx = Transact("Graphics", targets, () =>
        {
            MultipatchInstaller.WriteFonts(root, fontWrites);
            // SubtitleFontName is rewritten only for a managed install and never in
            // BaseEngine.ini.
            var subtitleFont = managed ? SubtitleFonts.FontName(Language(settings), Str(settings, "SubtitleSize").ToLowerInvariant(), On(settings, "ForceWarfareFonts")) : null;
            foreach (var path in engineFiles.Where(p => subtitleFont is not null && !Same(Path.GetFileName(p), "BaseEngine.ini")))
            {
                var before = File.ReadAllText(path);
                WriteIfChanged(path, before, ReplaceLine(before, @"(?m)^SubtitleFontName=[^\r\n]*", "SubtitleFontName=" + subtitleFont));
            }
            foreach (var path in menuFiles)
            {
                var original = File.ReadAllText(path);
                // Sets bIsDisabled on the Horde and Siege main menu entries, false when HordeBeast
                // is on and true when off; only entries already written in this exact form are
                // changed.
                WriteIfChanged(path, original, Regex.Replace(original, @"(\(Label=""(?:Horde|Siege)"",ImagePath=""[^""]*"",Next=MAINMENUOP_(?:Horde|Siege),bIsDisabled=)(?:true|false)\)", m => m.Groups[1].Value + (On(settings, "HordeBeast") ? "false" : "true") + ")"));
            }
            var (rx, ry) = Resolution(settings);
            double aspect = (double)rx / ry;
            // A Fov of at least 50 is used as given. Otherwise aspect 2.0 or wider gets 65 and
            // narrower screens get 80, so 3440x1440 (2.39) gives 65 and 1920x1080 (1.78) gives 80.
            var fov = Num(settings, "Fov") is >= 50 ? Num(settings, "Fov") : aspect >= 2.0 ? 65 : 80;
            foreach (var path in engineFiles)
            {
                var before = File.ReadAllText(path);
                WriteIfChanged(path, before, ApplyEngine(before, settings, rx, ry));
            }
            foreach (var path in pawnFiles)
            {
                var before = File.ReadAllText(path);
                var updated = before;
                // The dampening factor is set only in sections already present in the file: 0.0f
                // to remove the shake, or the value listed in RunShake otherwise.
                foreach (var (section, original) in RunShake)
                    if (Regex.IsMatch(updated, @"(?m)^\[" + Regex.Escape(section) + @"\]\r?$", RegexOptions.IgnoreCase))
                        updated = SetIniValue(updated, section, "RoadieRunShakyCamDampeningFactor", On(settings, "DisableRunShake") ? "0.0f" : original);
                WriteIfChanged(path, before, updated);
            }
            var audioExec = AudioCommands(settings);
            // The command file is written as ASCII; when there are no commands it is removed, and
            // the start arguments below then leave out -exec.
            if (audioExec.Length > 0) WriteAtomic(audioExecPath, Encoding.ASCII.GetBytes(audioExec));
            else if (File.Exists(audioExecPath)) File.Delete(audioExecPath);
            var legacy = Path.Combine(binariesDir, "Gears3_Audio.txt");
            if (File.Exists(legacy)) File.Delete(legacy); // superseded by Binaries/Gears3_Audio.txt
            // Icon scale steps down for wider screens: aspect above 2.0 gives 0.68, above 1.8
            // gives 0.85, anything else 1.00, so 1920x1080 (1.78) keeps 1.00.
            var weaponIconScale = aspect > 2.0 ? "0.68f" : aspect > 1.8 ? "0.85f" : "1.00f";
            var fovText = fov.ToString(CultureInfo.InvariantCulture);
            foreach (var path in cameraFiles)
            {
                var before = File.ReadAllText(path);
                var updated = ReplaceLine(before, @"(?m)^BaseFOV=[^\r\n]*", "BaseFOV=" + fovText);
                // With FovAllModes every FOVAngle line is replaced; otherwise only FOVAngle in
                // GearGame.GameplayCam_Default is set, and added there if missing.
                updated = On(settings, "FovAllModes") ? ReplaceLine(updated, @"(?m)^FOVAngle=[^\r\n]*", "FOVAngle=" + fovText)
                    : SetIniValue(updated, "GearGame.GameplayCam_Default", "FOVAngle", fovText);
                WriteIfChanged(path, before, ReplaceLine(updated, @"(?m)^WeaponIconScale=[^\r\n]*", "WeaponIconScale=" + weaponIconScale));
            }
            // For fullscreen, vsync off, 2560x1440, language INT and audio commands present this
            // gives "-FULLSCREEN -NOVSYNC -ResX=2560 -ResY=1440 -language=INT" followed by -exec=
            // and the audio file name.
            var startArgs = (On(settings, "Fullscreen") ? "-FULLSCREEN" : "-WINDOWED") + " " + (On(settings, "VSync") ? "-VSYNC" : "-NOVSYNC") + $" -ResX={rx} -ResY={ry} -language={Language(settings)}" + (audioExec.Length > 0 ? " -exec=Gears3_Audio.txt" : "");
            foreach (var path in launchFiles)
            {
                var before = File.ReadAllText(path);
                var name = Path.GetFileName(path);
                // The pattern is chosen per script. A commented rem line with the executable name
                // takes precedence. Each known file name then has its own anchor, and any other
                // script has the text inside set "ARGS=..." replaced. Each pattern covers the
                // whole argument tail after its anchor.
                var pattern = Regex.IsMatch(before, @"(?m)^rem GearGame\.exe ", RegexOptions.IgnoreCase) ? @"(?m)(?<=rem GearGame\.exe )-(?:FULLSCREEN|WINDOWED)[^\r\n]*"
                    : Same(name, "Gears3_Start_Game.bat") ? @"(?m)(?<=GearGame\.exe )-(?:FULLSCREEN|WINDOWED)[^\r\n]*"
                    : Same(name, "StartCampaign.bat") ? @"(?m)(?<=^GearGame\.exe )-(?:FULLSCREEN|WINDOWED)[^\r\n]*"
                    : Same(name, "Gears3_Start_Game.sh") ? @"(?m)(?<=^ARGS="")[^""\r\n]*(?="")"
                    : Same(name, "Gears3_Start_Game_Debug.sh") ? @"(?m)(?<=ARGS="")-(?:FULLSCREEN|WINDOWED)[^""\r\n]*(?="")|(?<=\[ -z ""\$ARGS"" \] && ARGS="")[^""\r\n]*(?="")"
                    : @"(?m)(?<=^set ""ARGS=)[^""\r\n]*(?="")";
                // A script with no recognisable argument location fails the apply, which then
                // rolls back every other file.
                if (!Regex.IsMatch(before, pattern)) throw new InvalidDataException("Could not locate the Multipatch startup arguments in '" + path + "'.");
                WriteIfChanged(path, before, Regex.Replace(before, pattern, _ => startArgs));
            }
            // graphics.json is read again and merged into, so saved keys this code does not know
            // are kept.
            var saved = ReadJsonObject(graphicsPath);
            foreach (var property in settings) saved[property.Key] = property.Value?.DeepClone();
            WriteAtomic(graphicsPath, Utf8.GetBytes(saved.ToJsonString(Pretty)));
            // Verification runs inside the transaction, so a mismatch throws and every file is
            // restored.
            if (EffectiveState(saved)["IsApplied"]?.GetValue<bool>() != true)
                throw new InvalidDataException("Post-apply verification found configuration files that do not match the saved settings.");
        });
        // The returned state is computed again from the committed graphics.json.
        return new JsonObject { ["Success"] = true, ["TransactionId"] = Str(tx, "Id"), ["Status"] = "Applied and file values verified; restart game if it was already open.", ["Applied"] = EffectiveState(ReadJsonObject(graphicsPath)) };
    }

    /// <summary>
    /// Uses INT when Language is missing or empty.
    /// </summary>
    private static string Language(JsonObject settings) => Str(settings, "Language") is { Length: > 0 } language ? language : "INT";

    /// <summary>
    /// Produces new text for one engine INI from the settings. ResX, ResY, Fullscreen, UseVsync,
    /// AspectRatioAxisConstraint and Language lines are changed only where they already exist,
    /// while each SetIniValue call adds its key, and its section if needed, when absent.
    /// </summary>
    private static string ApplyEngine(string text, JsonObject s, int rx, int ry)
    {
        var updated = ReplaceLine(text, @"(?m)^ResX=[^\r\n]*", "ResX=" + rx);
        updated = ReplaceLine(updated, @"(?m)^ResY=[^\r\n]*", "ResY=" + ry);
        double aspect = (double)rx / ry;
        // Aspect 2.0 or wider keeps the vertical FOV fixed; narrower screens keep the horizontal
        // FOV fixed.
        updated = ReplaceLine(updated, @"(?m)^AspectRatioAxisConstraint=[^\r\n]*",
            "AspectRatioAxisConstraint=" + (aspect >= 2.0 ? "AspectRatio_MaintainYFOV" : "AspectRatio_MaintainXFOV"));
        updated = ReplaceLine(updated, @"(?m)^Fullscreen=[^\r\n]*", "Fullscreen=" + Bool(On(s, "Fullscreen")));
        updated = ReplaceLine(updated, @"(?m)^UseVsync=[^\r\n]*", "UseVsync=" + Bool(On(s, "VSync")));
        // Only three-letter Language values are replaced, the same shape EffectiveState checks.
        updated = Regex.Replace(updated, @"(?m)^Language=[a-zA-Z]{3}(?=\r?$)", "Language=" + Language(s));
        updated = Regex.Replace(updated, @"(?m)^LanguageExt=[^\r\n]*", "LanguageExt=" + Language(s));
        updated = SetIniValue(updated, "SystemSettings", "OneFrameThreadLag", "True");
        var refreshText = Num(s, "RefreshRate").ToString(CultureInfo.InvariantCulture);
        updated = SetIniValue(updated, "WinDrv.WindowsClient", "MinAllowableRefreshRate", refreshText);
        updated = SetIniValue(updated, "WinDrv.WindowsClient", "MaxAllowableRefreshRate", refreshText);
        // FpsLimit 0 turns smoothing off and writes 300 as the maximum; FpsLimit 144 writes
        // bSmoothFrameRate=True and MaxSmoothedFrameRate=144 in both engine sections.
        var limited = Num(s, "FpsLimit") > 0;
        var smoothFps = limited ? Num(s, "FpsLimit").ToString(CultureInfo.InvariantCulture) : "300";
        updated = SetIniValue(updated, "Engine.Engine", "bSmoothFrameRate", Bool(limited));
        updated = SetIniValue(updated, "Engine.Engine", "MinSmoothedFrameRate", "0");
        updated = SetIniValue(updated, "Engine.Engine", "MaxSmoothedFrameRate", smoothFps);
        updated = SetIniValue(updated, "Engine.GameEngine", "bSmoothFrameRate", Bool(limited));
        updated = SetIniValue(updated, "Engine.GameEngine", "MaxSmoothedFrameRate", smoothFps);
        var detail = QualityRow(s);
        updated = SetIniValue(updated, "SystemSettings", "DetailMode", detail[0]);
        updated = SetIniValue(updated, "SystemSettings", "MaxDrawDistanceScale", detail[1]);
        updated = SetIniValue(updated, "SystemSettings", "SkeletalMeshLODBias", detail[2]);
        updated = SetIniValue(updated, "SystemSettings", "StaticMeshLODBias", detail[3]);
        updated = SetIniValue(updated, "SystemSettings", "bUseMaxQualityMode", "False");
        var shadow = ShadowRow(s);
        updated = SetIniValue(updated, "SystemSettings", "DynamicShadows", "True");
        updated = SetIniValue(updated, "SystemSettings", "LightEnvironmentShadows", "True");
        updated = SetIniValue(updated, "SystemSettings", "MinShadowResolution", shadow[0]);
        updated = SetIniValue(updated, "SystemSettings", "MaxShadowResolution", shadow[1]);
        updated = SetIniValue(updated, "SystemSettings", "MaxWholeSceneDominantShadowResolution", shadow[2]);
        updated = SetIniValue(updated, "SystemSettings", "ShadowFilterQualityBias", shadow[3]);
        updated = SetIniValue(updated, "SystemSettings", "bAllowWholeSceneDominantShadows", shadow[4]);
        var lod = TextureLod(s);
        // Replaces only the numeric LODBias inside existing TEXTUREGROUP lines for the listed
        // groups, keeping the rest of each line.
        foreach (var group in TextureGroups)
            updated = Regex.Replace(updated, @"(?m)^(TEXTUREGROUP_" + group + @"=\([^\r\n]*LODBias=)-?\d+([^\r\n]*\))", m => m.Groups[1].Value + lod + m.Groups[2].Value);
        var foliage = Str(s, "FoliageQuality").ToLowerInvariant();
        // Leaves are on at every foliage level except low; fronds only at high and ultra.
        updated = SetIniValue(updated, "SystemSettings", "SpeedTreeLeaves", Bool(foliage != "low"));
        updated = SetIniValue(updated, "SystemSettings", "SpeedTreeFronds", Bool(foliage is "high" or "ultra"));
        updated = SetIniValue(updated, "SystemSettings", "MaxAnisotropy", Num(s, "Anisotropy").ToString(CultureInfo.InvariantCulture));
        var antiAliasing = Str(s, "AntiAliasing").ToLowerInvariant();
        // Temporal AA is always written off; the MSAA flag follows the chosen mode, and fxaa or
        // off both leave one sample.
        updated = SetIniValue(updated, "SystemSettings", "bAllowTemporalAA", Bool(false));
        updated = SetIniValue(updated, "SystemSettings", "bAllowD3D9MSAA", Bool(antiAliasing.StartsWith("msaa", StringComparison.Ordinal)));
        updated = SetIniValue(updated, "SystemSettings", "MaxMultiSamples", antiAliasing switch { "msaa2x" => "2", "msaa4x" => "4", _ => "1" });
        updated = SetIniValue(updated, "SystemSettings", "AmbientOcclusion", Bool(On(s, "AmbientOcclusion")));
        var disabled = Disabled(s);
        // Every key of every effect is written: False when its effect name is in Disabled, True
        // otherwise.
        foreach (var (toggle, keys) in Effects)
            foreach (var key in keys)
                updated = SetIniValue(updated, "SystemSettings", key, Bool(!disabled.Contains(toggle, StringComparer.OrdinalIgnoreCase)));
        // hdd turns on texture-only streaming and mip fading and takes the Hdd column of
        // StreamingRows; ssd takes the Ssd column.
        var hdd = Same(Str(s, "DriveType"), "hdd");
        updated = SetIniValue(updated, "SystemSettings", "OnlyStreamInTextures", Bool(hdd));
        updated = SetIniValue(updated, "Engine.Engine", "bEnableMipLevelFading", Bool(hdd));
        foreach (var (key, hddValue, ssdValue) in StreamingRows) updated = SetIniValue(updated, "TextureStreaming", key, hdd ? hddValue : ssdValue);
        var channels = Num(s, "AudioChannels").ToString(CultureInfo.InvariantCulture);
        // The channel count goes to both audio device sections, which are created if absent.
        foreach (var section in new[] { "XAudio2.XAudio2Device", "ALAudio.ALAudioDevice" }) updated = SetIniValue(updated, section, "MaxChannels", channels);
        return updated;
    }

    // ---------------- Verify ----------------

    private JsonObject EffectiveState(JsonObject s)
    {
        // Compares the files on disk with what ApplyGraphics would write for these settings and
        // returns IsApplied, a per-file summary and a list of problems with actual and expected
        // values. For most engine keys a missing key counts only in the copy read first, while a
        // present key with another value counts in any copy.
        var problems = new JsonArray();
        var (rx, ry) = Resolution(s);
        // Same FOV rule as ApplyGraphics, so the expected value matches what was written.
        int fov = Num(s, "Fov") >= 50 ? Num(s, "Fov") : (double)rx / ry >= 2.0 ? 65 : 80;
        var expectedFov = fov.ToString(CultureInfo.InvariantCulture);
        // Records one problem, with the file path made relative to the game folder.
        void Expect(string file, string key, string actual, string expected)
        { problems.Add(new JsonObject { ["File"] = Path.GetRelativePath(root, file), ["Key"] = key, ["Actual"] = actual, ["Expected"] = expected }); }

        var files = new JsonArray();
        var rows = QualityRow(s);
        var shadow = ShadowRow(s);
        var lod = TextureLod(s);
        var hdd = Same(Str(s, "DriveType"), "hdd");
        var foliage = Str(s, "FoliageQuality").ToLowerInvariant();
        var refresh = Num(s, "RefreshRate").ToString(CultureInfo.InvariantCulture);
        var disabled = Disabled(s);
        var isApplied = true;
        var managed = MultipatchInstaller.Managed(root);
        var subtitleFont = managed ? SubtitleFonts.FontName(Language(s), Str(s, "SubtitleSize").ToLowerInvariant(), On(s, "ForceWarfareFonts")) : null;
        // The documents GearEngine.ini is the copy read first when it exists; otherwise the one in
        // the game config folder is.
        var docEngine = File.Exists(Path.Combine(docsConfig, "GearEngine.ini")) ? Path.Combine(docsConfig, "GearEngine.ini") : Path.Combine(configDir, "GearEngine.ini");
        foreach (var file in EngineFiles())
        {
            var text = File.ReadAllText(file);
            var readFirst = SamePath(file, docEngine);
            var fileOk = true;
            // A null actual means the key is missing and counts only against the first-read file;
            // any present value must equal the expected one, ignoring case.
            void Check(string key, string actual, string expected)
            { if (actual is null) { if (readFirst) { isApplied = false; fileOk = false; Expect(file, key, null, expected); } } else if (!Same(actual, expected)) { isApplied = false; fileOk = false; Expect(file, key, actual, expected); } }
            var rxMatch = Regex.Match(text, @"(?m)^ResX=(\d+)");
            var ryMatch = Regex.Match(text, @"(?m)^ResY=(\d+)");
            // Resolution is compared as one WxH string, null when either ResX or ResY is missing.
            Check("Resolution", rxMatch.Success && ryMatch.Success ? rxMatch.Groups[1].Value + "x" + ryMatch.Groups[1].Value : null, rx + "x" + ry);
            Check("Fullscreen", GetIniValue(text, "SystemSettings", "Fullscreen"), Bool(On(s, "Fullscreen")));
            Check("UseVsync", GetIniValue(text, "SystemSettings", "UseVsync"), Bool(On(s, "VSync")));
            Check("MaxSmoothedFrameRate", GetIniValue(text, "Engine.Engine", "MaxSmoothedFrameRate"), Num(s, "FpsLimit") > 0 ? Num(s, "FpsLimit").ToString(CultureInfo.InvariantCulture) : "300");
            Check("bSmoothFrameRate", GetIniValue(text, "Engine.Engine", "bSmoothFrameRate"), Bool(Num(s, "FpsLimit") > 0));
            var samples = GetIniValue(text, "SystemSettings", "MaxMultiSamples");
            var expectedSamples = Str(s, "AntiAliasing").ToLowerInvariant() switch { "msaa2x" => "2", "msaa4x" => "4", _ => "1" };
            Check("MaxMultiSamples", samples, expectedSamples);
            Check("bAllowD3D9MSAA", GetIniValue(text, "SystemSettings", "bAllowD3D9MSAA"), Bool(Str(s, "AntiAliasing").ToLowerInvariant().StartsWith("msaa", StringComparison.Ordinal)));
            Check("bAllowTemporalAA", GetIniValue(text, "SystemSettings", "bAllowTemporalAA"), Bool(false));
            Check("MaxAnisotropy", GetIniValue(text, "SystemSettings", "MaxAnisotropy"), Num(s, "Anisotropy").ToString(CultureInfo.InvariantCulture));
            Check("AmbientOcclusion", GetIniValue(text, "SystemSettings", "AmbientOcclusion"), Bool(On(s, "AmbientOcclusion")));
            Check("MinAllowableRefreshRate", GetIniValue(text, "WinDrv.WindowsClient", "MinAllowableRefreshRate"), refresh);
            Check("MaxAllowableRefreshRate", GetIniValue(text, "WinDrv.WindowsClient", "MaxAllowableRefreshRate"), refresh);
            Check("DetailMode", GetIniValue(text, "SystemSettings", "DetailMode"), rows[0]);
            Check("MaxDrawDistanceScale", GetIniValue(text, "SystemSettings", "MaxDrawDistanceScale"), rows[1]);
            Check("SkeletalMeshLODBias", GetIniValue(text, "SystemSettings", "SkeletalMeshLODBias"), rows[2]);
            Check("StaticMeshLODBias", GetIniValue(text, "SystemSettings", "StaticMeshLODBias"), rows[3]);
            Check("bUseMaxQualityMode", GetIniValue(text, "SystemSettings", "bUseMaxQualityMode"), "False");
            Check("MinShadowResolution", GetIniValue(text, "SystemSettings", "MinShadowResolution"), shadow[0]);
            Check("MaxShadowResolution", GetIniValue(text, "SystemSettings", "MaxShadowResolution"), shadow[1]);
            Check("MaxWholeSceneDominantShadowResolution", GetIniValue(text, "SystemSettings", "MaxWholeSceneDominantShadowResolution"), shadow[2]);
            Check("ShadowFilterQualityBias", GetIniValue(text, "SystemSettings", "ShadowFilterQualityBias"), shadow[3]);
            Check("bAllowWholeSceneDominantShadows", GetIniValue(text, "SystemSettings", "bAllowWholeSceneDominantShadows"), shadow[4]);
            Check("SpeedTreeLeaves", GetIniValue(text, "SystemSettings", "SpeedTreeLeaves"), Bool(foliage != "low"));
            Check("SpeedTreeFronds", GetIniValue(text, "SystemSettings", "SpeedTreeFronds"), Bool(foliage is "high" or "ultra"));
            Check("OnlyStreamInTextures", GetIniValue(text, "SystemSettings", "OnlyStreamInTextures"), Bool(hdd));
            Check("bEnableMipLevelFading", GetIniValue(text, "Engine.Engine", "bEnableMipLevelFading"), Bool(hdd));
            foreach (var (key, hddValue, ssdValue) in StreamingRows)
            {
                var actual = GetIniValue(text, "TextureStreaming", key);
                // Same missing-key rule as Check: an absent streaming key counts only in the
                // first-read file.
                if (actual is not null || readFirst)
                    if (!Same(actual, hdd ? hddValue : ssdValue)) { isApplied = false; Expect(file, key, actual, hdd ? hddValue : ssdValue); }
            }
            foreach (var (toggle, keys) in Effects)
                foreach (var key in keys)
                {
                    var actual = GetIniValue(text, "SystemSettings", key);
                    // A missing effect key passes while its effect is enabled; a disabled effect
                    // must have its key present and False.
                    if (actual is not null || disabled.Contains(toggle, StringComparer.OrdinalIgnoreCase))
                        if (!Same(actual, Bool(!disabled.Contains(toggle, StringComparer.OrdinalIgnoreCase))))
                        { isApplied = false; Expect(file, key, actual, Bool(!disabled.Contains(toggle, StringComparer.OrdinalIgnoreCase))); }
                }
            // Every TEXTUREGROUP line for the eight groups that carries an LODBias must hold the
            // expected bias, and the count checked is reported per file.
            var textureGroups = Regex.Matches(text, @"(?m)^TEXTUREGROUP_(?:World|WorldNormalMap|Character|CharacterNormalMap|Weapon|WeaponNormalMap|Vehicle|VehicleNormalMap)=\([^\r\n]*LODBias=-?\d+[^\r\n]*\)");
            foreach (Match match in textureGroups)
            {
                var actual = Regex.Match(match.Value, @"LODBias=(-?\d+)").Groups[1].Value;
                if (actual != lod) { isApplied = false; fileOk = false; Expect(file, match.Value.Split('=')[0] + " LODBias", actual, lod); }
            }
            // The file the game reads first must contain at least one texture group line with an LODBias.
            if (readFirst && textureGroups.Count == 0) { isApplied = false; fileOk = false; Expect(file, "TEXTUREGROUP LODBias", null, lod); }
            // Every three-letter Language or LanguageExt line must equal the chosen language.
            foreach (Match match in Regex.Matches(text, @"(?m)^(Language(?:Ext)?)=([a-zA-Z]{3})\r?$"))
                if (!Same(match.Groups[2].Value, Language(s))) { isApplied = false; fileOk = false; Expect(file, match.Groups[1].Value, match.Groups[2].Value, Language(s)); }
            // SubtitleFontName is compared only when present and only outside BaseEngine.ini, as
            // in the apply.
            if (subtitleFont is not null && !Same(Path.GetFileName(file), "BaseEngine.ini"))
            {
                var fontMatch = Regex.Match(text, @"(?m)^SubtitleFontName=([^\r\n]*)");
                if (fontMatch.Success && !Same(fontMatch.Groups[1].Value, subtitleFont))
                { isApplied = false; fileOk = false; Expect(file, "SubtitleFontName", fontMatch.Groups[1].Value, subtitleFont); }
            }
            files.Add(new JsonObject { ["File"] = file, ["Matches"] = fileOk, ["TextureGroupsChecked"] = textureGroups.Count });
        }
        // The documents GearCamera.ini is the copy read first when it exists, otherwise the config
        // folder copy.
        var docCamera = File.Exists(Path.Combine(docsConfig, "GearCamera.ini")) ? Path.Combine(docsConfig, "GearCamera.ini") : Path.Combine(configDir, "GearCamera.ini");
        foreach (var file in CameraFiles())
        {
            var text = File.ReadAllText(file);
            var baseMatch = Regex.Match(text, @"(?m)^BaseFOV=([^\r\n]*)");
            var angles = On(s, "FovAllModes") ? Regex.Matches(text, @"(?m)^FOVAngle=([^\r\n]*)").Select(m => m.Groups[1].Value).ToArray()
                : [GetIniValue(text, "GearGame.GameplayCam_Default", "FOVAngle")];
            // A camera file matches when BaseFOV is absent or equal, and at least one FOVAngle
            // exists with every one equal to the expected FOV. With FovAllModes off, a missing
            // gameplay-camera FOVAngle gives a null entry, which fails. Only the first-read camera
            // file affects IsApplied; the others are just listed.
            var fileOk = (!baseMatch.Success || Same(baseMatch.Groups[1].Value, expectedFov)) && angles.Length > 0 && angles.All(v => Same(v, expectedFov));
            if (!fileOk && SamePath(file, docCamera))
            { isApplied = false; Expect(file, "FOV", baseMatch.Success ? baseMatch.Groups[1].Value : angles.FirstOrDefault(), expectedFov); }
            files.Add(new JsonObject { ["File"] = file, ["ExpectedFov"] = expectedFov, ["Matches"] = fileOk });
        }
        var audioEnabled = AudioCommands(s).Length > 0;
        foreach (var file in LaunchFiles())
        {
            var contents = File.ReadAllText(file);
            // Launch arguments are checked as substrings, with -exec required exactly when audio
            // commands exist; only the language is matched ignoring case.
            var ok = contents.Contains($"-ResX={rx} -ResY={ry}", StringComparison.Ordinal) && contents.Contains(On(s, "Fullscreen") ? "-FULLSCREEN" : "-WINDOWED", StringComparison.Ordinal) && contents.Contains(On(s, "VSync") ? "-VSYNC" : "-NOVSYNC", StringComparison.Ordinal) && contents.Contains("-exec=Gears3_Audio.txt", StringComparison.Ordinal) == audioEnabled && contents.Contains("-language=" + Language(s), StringComparison.OrdinalIgnoreCase);
            if (!ok) { isApplied = false; Expect(file, "start arguments", null, $"-ResX={rx} -ResY={ry} {(On(s, "Fullscreen") ? "-FULLSCREEN" : "-WINDOWED")} {(On(s, "VSync") ? "-VSYNC" : "-NOVSYNC")} -language={Language(s)}{(audioEnabled ? " -exec=Gears3_Audio.txt" : "")}"); }
            files.Add(new JsonObject { ["File"] = file, ["LaunchArgumentsMatch"] = ok });
        }
        var channels = Num(s, "AudioChannels").ToString(CultureInfo.InvariantCulture);
        // MaxChannels is checked in every engine file, but only where the key is present.
        foreach (var file in EngineFiles())
        {
            var text = File.ReadAllText(file);
            foreach (var section in new[] { "XAudio2.XAudio2Device", "ALAudio.ALAudioDevice" })
            {
                var actual = GetIniValue(text, section, "MaxChannels");
                if (actual is not null && !Same(actual, channels)) { isApplied = false; Expect(file, "MaxChannels", actual, channels); }
            }
        }
        // The audio command file must hold exactly the current commands, or be absent when there
        // are none.
        if (!(audioEnabled ? File.Exists(audioExecPath) && File.ReadAllText(audioExecPath) == AudioCommands(s) : !File.Exists(audioExecPath)))
        { isApplied = false; Expect(audioExecPath, "audio commands", null, audioEnabled ? "the volume and filter commands" : "no file"); }
        foreach (var file in PawnFiles())
        {
            var text = File.ReadAllText(file);
            foreach (var (section, original) in RunShake)
            {
                var actual = GetIniValue(text, section, "RoadieRunShakyCamDampeningFactor");
                // Run-shake factors are checked only in sections that already have the key.
                if (actual is not null && !Same(actual, On(s, "DisableRunShake") ? "0.0f" : original))
                { isApplied = false; Expect(file, "RoadieRunShakyCamDampeningFactor", actual, On(s, "DisableRunShake") ? "0.0f" : original); }
            }
        }
        // Matches the menu rewrite: HordeBeast on expects bIsDisabled=false, off expects true.
        var beast = On(s, "HordeBeast") ? "false" : "true";
        foreach (var menu in MenuFiles())
            foreach (Match match in Regex.Matches(File.ReadAllText(menu), @"\(Label=""(Horde|Siege)"",ImagePath=""[^""]*"",Next=MAINMENUOP_(?:Horde|Siege),bIsDisabled=(true|false)\)"))
                if (!Same(match.Groups[2].Value, beast)) { isApplied = false; Expect(menu, match.Groups[1].Value + " bIsDisabled", match.Groups[2].Value, beast); }
        // For a managed install, each write FontWrites still returns for the chosen fonts counts
        // as one problem.
        if (managed)
        {
            var (primaryFont, variantFont) = SubtitleFonts.Sources(Language(s), Str(s, "SubtitleSize").ToLowerInvariant(), On(s, "ForceWarfareFonts"));
            var writes = MultipatchInstaller.FontWrites(root, primaryFont, variantFont);
            foreach (var (path, _) in writes) { isApplied = false; Expect(path, "subtitle font", null, Str(s, "SubtitleSize")); }
        }
        return new JsonObject { ["IsApplied"] = isApplied, ["Files"] = files, ["Problems"] = problems };
    }

    // ---------------- Controls ----------------

    private static bool IsGamepadKey(string key) => key.StartsWith("XboxTypeS_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("Gamepad", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matches one binding line, allowing leading whitespace and a literal . or + prefix. Group 1
    /// runs up to the key name, group 2 is the key, and group 3 is the rest from the closing quote
    /// on. Group 4 is the GBA_ command word at the start of Command. A trailing CR is consumed by
    /// the match.
    /// </summary>
    private const string KbLine = @"(?m)^([ \t]*[.+]?Bindings=\(Name="")([^""]+)("",Command=""(GBA_\w+)[^""]*""\)[^\r\n]*)\r?$";

    /// <summary>
    /// Maps each command to its non-gamepad keys in file order, so the first entry is the key that
    /// rewriting and verification look at; lines binding W and then Up to GBA_MoveForward give
    /// GBA_MoveForward → [W, Up].
    /// </summary>
    private static Dictionary<string, List<string>> BindingMap(string text)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Regex.Matches(text, KbLine))
        {
            if (IsGamepadKey(match.Groups[2].Value)) continue; // GamepadUp / GamepadAction_* / XboxTypeS_* — console sticks, D-pad, A
            if (!map.TryGetValue(match.Groups[4].Value, out var list)) map[match.Groups[4].Value] = list = [];
            list.Add(match.Groups[2].Value); // Multiple keys per action are supported
        }
        return map;
    }

    /// <summary>
    /// Rewrites the key on the first non-gamepad line of each command in wanted, leaving later
    /// lines, gamepad lines and unlisted commands unchanged.
    /// </summary>
    private static string SetBindings(string text, IReadOnlyDictionary<string, string> wanted)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return Regex.Replace(text, KbLine, m =>
        {
            if (IsGamepadKey(m.Groups[2].Value) || !seen.Add(m.Groups[4].Value)) return m.Value; // Console-only lines, and every line after the first one for an action.
            // The CR consumed by the pattern is put back so CRLF line endings survive.
            return wanted.TryGetValue(m.Groups[4].Value, out var key) ? m.Groups[1].Value + key + m.Groups[3].Value + (m.Value.EndsWith('\r') ? "\r" : "") : m.Value;
        });
    }

    /// <summary>Action commands paired with UE3 key names.</summary>
    private static readonly (string Command, string Action, string Default)[] KbActions =
    [
        ("GBA_MoveForward", "Move forward", "W"), ("GBA_MoveBackward", "Move backward", "S"),
        ("GBA_StrafeLeft", "Strafe left", "A"), ("GBA_StrafeRight", "Strafe right", "D"),
        ("GBA_MoveAction", "Cover / Roll / Sprint / Vault", "SpaceBar"), ("GBA_Crouch", "Crouch / Switch shoulder", "C"),
        ("GBA_Walk", "Walk", "LeftControl"), ("GBA_Shoot", "Fire", "LeftMouseButton"),
        ("GBA_Target", "Aim", "RightMouseButton"), ("GBA_Melee", "Melee / Execute", "F"),
        ("GBA_Reload", "Reload / Active Reload", "R"), ("GBA_Zoom", "Zoom / Scope", "T"),
        ("GBA_Pickup", "Pick up / Swap / Revive", "E"), ("GBA_POI", "Point of interest / Ping", "Q"),
        ("GBA_Taccom", "Squad commands", "H"), ("GBA_Weap1", "Weapon slot 1", "One"),
        ("GBA_Weap2", "Weapon slot 2", "Two"), ("GBA_Pistols", "Pistol", "Three"),
        ("GBA_Grenades", "Grenade", "Four"), ("GBA_PrevWeapon", "Previous weapon", "MouseScrollUp"),
        ("GBA_NextWeapon", "Next weapon", "MouseScrollDown"), ("GBA_Scoreboard", "Scoreboard", "Slash"),
    ];

    /// <summary>Keys reserved by the game or Multipatch that cannot be assigned.</summary>
    private static readonly string[] ReservedKeys = ["Escape", "F8", "F10"];

    /// <summary>Supported UE3 key names, numpad included.</summary>
    private static readonly string[] SupportedKeys = [.. Enumerable.Range('A', 26).Select(c => ((char)c).ToString()),
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", .. Enumerable.Range(1, 12).Select(i => "F" + i),
        "LeftShift", "RightShift", "LeftControl", "RightControl", "LeftAlt", "RightAlt", "SpaceBar", "Tab", "CapsLock", "Enter", "BackSpace", "Escape", "LeftMouseButton", "RightMouseButton", "MiddleMouseButton", "ThumbMouseButton", "ThumbMouseButton2", "MouseScrollUp", "MouseScrollDown", "Up", "Down", "Left", "Right",
        "Home", "End", "PageUp", "PageDown", "Insert", "Delete", "Semicolon", "Equals", "Comma", "Underscore", "Period", "Slash", "Tilde", "LeftBracket", "RightBracket", "Backslash", "Quote",
        "NumPadZero", "NumPadOne", "NumPadTwo", "NumPadThree", "NumPadFour", "NumPadFive", "NumPadSix", "NumPadSeven", "NumPadEight", "NumPadNine", "Multiply", "Add", "Subtract", "Decimal", "Divide", "NumLock"];

    /// <summary>
    /// Lists every supported action with its current key, the supported and reserved key names and
    /// the mouse sensitivity, all read from the first ControlFiles entry.
    /// </summary>
    internal JsonObject GetControls()
    {
        AssertPreflight("Controls", false);
        var files = ControlFiles();
        var text = File.ReadAllText(files[0]);
        var map = BindingMap(text);
        var keybinds = ReadJsonObject(keybindsPath, true);
        var actions = new JsonArray();
        foreach (var (command, action, fallback) in KbActions)
        {
            // The key comes from the first non-gamepad line in the file, then from keybinds.json,
            // then from the built-in default.
            var key = map.TryGetValue(command, out var keys) && keys.Count > 0 ? keys[0] : keybinds.ContainsKey(command) ? Str(keybinds, command) : fallback;
            actions.Add(new JsonObject { ["Command"] = command, ["Action"] = action, ["Key"] = key, ["Default"] = fallback });
        }
        // MouseSensitivity is null when the Engine.PlayerInput section or key is absent.
        return new JsonObject { ["Success"] = true, ["Source"] = files[0], ["MouseSensitivity"] = GetIniValue(text, "Engine.PlayerInput", "MouseSensitivity"), ["Actions"] = actions, ["SupportedKeys"] = new JsonArray([.. SupportedKeys.Select(k => (JsonNode)k)]), ["ReservedKeys"] = new JsonArray([.. ReservedKeys.Select(k => (JsonNode)k)]), ["PauseAndEscapeEditable"] = false };
    }

    /// <summary>Input files whose first key for a command differs from the saved preference.</summary>
    internal JsonArray ControlProblems()
    {
        // Read-only: each stored preference with a string value is compared with that command's
        // first non-gamepad key in every input file, and files lacking the command are skipped.
        AssertPreflight("Controls", false);
        var keybinds = ReadJsonObject(keybindsPath, true);
        var problems = new JsonArray();
        foreach (var file in ControlFiles())
        {
            var map = BindingMap(File.ReadAllText(file));
            foreach (var item in keybinds)
                if (item.Value is JsonValue { } json && json.TryGetValue<string>(out var key) && map.TryGetValue(item.Key, out var keys) && keys.Count > 0 && !Same(keys[0], key))
                    problems.Add(new JsonObject { ["File"] = Path.GetRelativePath(root, file), ["Key"] = KbActions.FirstOrDefault(a => Same(a.Command, item.Key)).Action ?? item.Key, ["Actual"] = keys[0], ["Expected"] = key });
        }
        return problems;
    }

    /// <summary>
    /// Validates the requested bindings and optional mouse sensitivity, rewrites every input file
    /// and keybinds.json in one transaction, and verifies the bindings inside it, where a failure
    /// rolls back, and again after it commits.
    /// </summary>
    internal JsonObject ApplyControls(JsonObject bindings, string mouseSensitivity)
    {
        AssertPreflight("Controls", true);
        var files = ControlFiles();
        string sensitivity = null;
        if (mouseSensitivity is not null)
        {
            // Sensitivity must parse with the invariant culture and lie within 1 to 200; it is
            // stored without trailing zeros, so "35.50" is written as 35.5.
            if (!double.TryParse(mouseSensitivity, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || double.IsNaN(value) || value < 1.0 || value > 200.0)
                throw new ArgumentException("Mouse sensitivity must be between 1 and 200 (Multipatch range).");
            sensitivity = value.ToString("0.################", CultureInfo.InvariantCulture);
        }
        var wanted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var usedKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each binding needs a known command and a supported, non-reserved key not used twice in
        // this request, so binding E to both GBA_Pickup and GBA_Melee throws a key conflict.
        // Non-string values become empty and fail the supported-key check, and Escape is supported
        // but reserved, so it is always refused.
        foreach (var (command, keyValue) in bindings)
        {
            var key = (keyValue as JsonValue)?.TryGetValue<string>(out var s) == true ? s : "";
            if (!KbActions.Any(a => Same(a.Command, command))) throw new ArgumentException("Unsupported control command: " + command);
            if (!SupportedKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Unsupported UE3 key name: " + key);
            if (ReservedKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException(key + " is reserved by the game or Multipatch and cannot be assigned.");
            if (usedKeys.TryGetValue(key, out var existing)) throw new ArgumentException($"Key conflict: {key} is assigned to both {existing} and {command}.");
            usedKeys[key] = command;
            wanted[command] = key;
        }
        // An empty request is refused.
        if (wanted.Count == 0) throw new ArgumentException("No control bindings were provided.");
        var effective = BindingMap(File.ReadAllText(files[0]));
        // Every requested command must already have a non-gamepad line in the effective file,
        // because SetBindings only rewrites lines and never adds them.
        foreach (var command in wanted.Keys) if (!effective.TryGetValue(command, out var list) || list.Count == 0) throw new InvalidDataException($"Effective input file '{files[0]}' does not contain {command}.");
        void VerifyBindings()
        {
            foreach (var file in files)
            {
                var map = BindingMap(File.ReadAllText(file));
                // Files with no line for a command are not checked for it, and key names are
                // compared with exact case.
                foreach (var item in wanted) if (map.TryGetValue(item.Key, out var keys) && keys[0] != item.Value) throw new InvalidDataException($"Post-apply verification failed for {item.Key} in '{file}'.");
            }
        }
        // keybinds.json is snapshotted along with the input files, so a rollback restores the
        // preferences too.
        var tx = Transact("Controls", new[] { keybindsPath }.Concat(files), () =>
        {
            foreach (var file in files)
            {
                var before = File.ReadAllText(file);
                var updated = SetBindings(before, wanted);
                if (sensitivity is not null) updated = SetIniValue(updated, "Engine.PlayerInput", "MouseSensitivity", sensitivity);
                WriteIfChanged(file, before, updated);
            }
            // Sensitivity is read back from each file after all writes.
            if (sensitivity is not null) foreach (var file in files)
                if (GetIniValue(File.ReadAllText(file), "Engine.PlayerInput", "MouseSensitivity") != sensitivity) throw new InvalidDataException("Mouse sensitivity verification failed.");
            var prefs = ReadJsonObject(keybindsPath, true);
            foreach (var (c, k) in wanted) prefs[c] = k;
            // Preferences equal to an action's default key are removed, so keybinds.json holds
            // only keys that differ from the defaults.
            foreach (var (command, key, fallback) in KbActions)
                if (prefs.ContainsKey(command) && Same(Str(prefs, command), fallback)) prefs.Remove(command); // back to the default
            WriteAtomic(keybindsPath, Utf8.GetBytes(prefs.ToJsonString(Pretty)));
            // Checked inside the body so a mismatch rolls back, and checked once more after the
            // commit.
            VerifyBindings();
        });
        VerifyBindings();
        return new JsonObject { ["Success"] = true, ["TransactionId"] = Str(tx, "Id"), ["Status"] = "Bindings applied and verified in effective input files." };
    }

    // ---------------- Shared tables ----------------

    /// <summary>Sound classes scaled by each volume setting, with a per-class ratio.</summary>
    private static readonly (string Key, (string SndClass, double Ratio)[] Classes)[] VolumeGroups =
    [
        ("MusicVolume", [("GameMusic", 1.05), ("Music", 1.0), ("OptionMusic", 1.0), ("Stinger", 0.97), ("UserMusic", 1.0)]),
        ("DialogueVolume", [("Dialog", 1.0), ("DialogDeafening", 1.1), ("DialogDeafeningSloMo", 1.1), ("DialogLoud", 1.1), ("DialogMedium", 1.1), ("DialogNoDSP", 1.1),
            ("DialogNoRadio", 1.1), ("DialogSoft", 1.0), ("Chatter", 1.0), ("ChatterEnemy", 1.1), ("ChatterEnemytell", 1.1), ("ChatterFriend", 1.1), ("ChatterMPEndofRound", 1.0),
            ("MovieVoice", 1.0), ("OptionVoice", 1.0), ("Voice", 1.0)]),
        ("EffectsVolume", [("Ambient", 0.9), ("Character", 0.93), ("CharacterTell", 1.0), ("Cinematic", 1.0), ("EventDeafening", 1.0), ("EventLoud", 1.0), ("EventMedium", 1.0),
            ("Item", 1.0), ("MovieEffects", 1.0), ("OptionSFX", 1.0), ("SFX", 1.0), ("SoundModeExceptions", 1.0), ("UI", 0.94), ("Vehicle", 0.93), ("Weapon", 1.0),
            ("WeaponBulletEffects", 0.92), ("WeaponPlayer", 0.94), ("WeaponShared", 0.92), ("WeaponTell", 0.95), ("WeaponTellSuper", 1.0)]),
    ];

    /// <summary>
    /// Effect names allowed in Disabled, ignoring case, each with the SystemSettings keys it
    /// switches; Validate, ApplyEngine and EffectiveState all read this table.
    /// </summary>
    private static readonly Dictionary<string, string[]> Effects = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MotionBlur"] = ["MotionBlur", "MotionBlurPause"], ["DepthOfField"] = ["DepthOfField"], ["Bloom"] = ["Bloom"],
        ["LensFlares"] = ["LensFlares"], ["LightShafts"] = ["bAllowLightShafts"], ["Distortion"] = ["Distortion", "FilteredDistortion"],
        ["RadialBlur"] = ["AllowRadialBlur"], ["Subsurface"] = ["AllowSubsurfaceScattering"], ["SeparateTranslucency"] = ["bAllowSeparateTranslucency"],
    };

    /// <summary>
    /// Pawn sections with the dampening value written back when DisableRunShake is off.
    /// </summary>
    private static readonly (string Section, string Original)[] RunShake =
    [
        ("GearGame.GearPawn", "0.6f"), ("GearGameContent.GearPawn_LocustKantusArmor", "0.45f"),
    ];

    /// <summary>
    /// Texture groups whose LODBias ApplyEngine rewrites; the pattern in EffectiveState lists the
    /// same eight names.
    /// </summary>
    private static readonly string[] TextureGroups = ["World", "WorldNormalMap", "Character", "CharacterNormalMap", "Weapon", "WeaponNormalMap", "Vehicle", "VehicleNormalMap"];
}
