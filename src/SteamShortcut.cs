using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BriroVex;

/// <summary>
/// Adds the launcher to Steam as a non-Steam game, so it can sit in the player's library the same way
/// any other game does.
///
/// Steam keeps the non-Steam games of each Steam account in userdata/&lt;account&gt;/config/shortcuts.vdf,
/// in a small binary format. A .bak of the original file is kept beside it whenever an existing file is
/// changed, so any edit can be undone by copying it back.
///
/// Steam normally rewrites shortcuts.vdf from its own in-memory copy for as long as it runs, which would
/// silently undo an edit made while Steam is open. AddRestarting therefore closes Steam first and starts
/// it again afterwards.
///
/// An unknown format is reported and the file is left untouched rather than guessed at.
/// </summary>
internal static class SteamShortcut
{
    /// <summary>
    /// Type tags of the binary format: Map opens a nested map, Text is followed by a NUL-terminated
    /// string, Int by 4 bytes, and End closes the current map.
    /// </summary>
    private const byte Map = 0x00, Text = 0x01, Int = 0x02, End = 0x08;

    internal const string AppName = "Gears of War 3 Jacinto";
    internal const uint JacintoNetApp = 480; // Steam's public test app; not ours

    /// <summary>The Steam installation, or null when Steam is not installed.</summary>
    internal static string? SteamRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            var path = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
            return string.IsNullOrEmpty(path) || !Directory.Exists(path)
                ? null
                : path.Replace('/', Path.DirectorySeparatorChar);
        }

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The first existing folder wins, checked in this order.
        return new[] { Path.Combine(home, ".steam", "steam"), Path.Combine(home, ".local", "share", "Steam"), Path.Combine(home, "Library", "Application Support", "Steam") }
            .FirstOrDefault(Directory.Exists);
    }

    /// <summary>True when Steam itself is running and can only read shortcuts.vdf while it is starting.</summary>
    internal static bool MustRestart => GameRunner.IsSteamClientRunning() && !GameRunner.InsideWine;

    /// <summary>
    /// Adds the launcher to Steam, closing Steam first when it is running and starting it again afterwards.
    /// </summary>
    internal static int AddRestarting(string executable, string iconPath)
    {
        if (!MustRestart)
            return Add(executable, iconPath);

        Run("-shutdown");
        var deadline = DateTime.UtcNow.AddSeconds(45);
        while (GameRunner.IsSteamClientRunning())
        {
            // The timeout throws before any file is touched.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Steam did not close.");
            Thread.Sleep(500);
        }
        // Steam is started again even when Add throws.
        try { return Add(executable, iconPath); }
        finally { Run(); }
    }

    private static void Run(params string[] arguments)
    {
        // Not waited on: the process handle is disposed as soon as it starts.
        ProcessStartInfo info = OperatingSystem.IsMacOS()
            ? new ProcessStartInfo("open", new[] { "-a", "Steam", "--args" }.Concat(arguments))
            : new ProcessStartInfo(OperatingSystem.IsWindows()
                  ? Path.Combine(SteamRoot() ?? throw new DirectoryNotFoundException("Steam was not found."), "steam.exe")
                  : "steam", arguments);
        info.UseShellExecute = false;
        Process.Start(info)?.Dispose();
    }

    /// <summary>
    /// Adds the launcher to every Steam account on this installation and returns how many accounts were updated.
    /// </summary>
    internal static int Add(string executable, string iconPath = null)
    {
        string steam = SteamRoot() ?? throw new DirectoryNotFoundException("Steam was not found.");
        string userData = Path.Combine(steam, "userdata");

        // Only folders with all-digit names count as accounts, and "0" is excluded.
        string[] accounts = Directory.Exists(userData)
            ? Directory.GetDirectories(userData).Where(directory => Path.GetFileName(directory).All(char.IsDigit) && Path.GetFileName(directory) != "0").ToArray()
            : [];
        if (accounts.Length == 0)
            throw new DirectoryNotFoundException("No Steam account was found on this PC. Sign in to Steam once.");

        foreach (string account in accounts)
        {
            string configFolder = Path.Combine(account, "config");
            Directory.CreateDirectory(configFolder);
            string file = Path.Combine(configFolder, "shortcuts.vdf");
            // The backup is written only after Merge succeeds, so an unknown format throws before
            // any file is touched. A throw stops the loop, though, and accounts done earlier stay
            // updated. Each run overwrites the .bak.
            byte[] existing = File.Exists(file) ? File.ReadAllBytes(file) : null;
            byte[] updated = Merge(existing, executable, iconPath);

            if (existing != null) File.WriteAllBytes(file + ".bak", existing);

            // Write through a temporary file then rename, so Steam never reads a half-written file.
            string temporary = file + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temporary, updated);
            File.Move(temporary, file, true);
        }

        // This runs after the files are written. When Steam is still running, as can happen when
        // Add is called directly, the call returns without doing anything.
        TurnOffSteamInput(AppId("\"" + executable + "\"", AppName));
        return accounts.Length;
    }

    /// <summary>
    /// Sets Steam's per-game "Use Steam Controller configuration" to "No" for the given apps across
    /// every Steam account on this machine, where no such setting exists yet, so Steam stops remapping
    /// the pad under the launcher.
    ///
    /// Does nothing while the Steam client is running, since it would rewrite the file from its
    /// in-memory copy.
    /// </summary>
    internal static void TurnOffSteamInput(uint? shortcutApp = null)
    {
        if (GameRunner.IsSteamClientRunning())
            return;

        string steam = SteamRoot();
        if (steam == null || !Directory.Exists(Path.Combine(steam, "userdata")))
            return;

        uint[] apps = shortcutApp == null ? [JacintoNetApp] : [JacintoNetApp, shortcutApp.GetValueOrDefault()];
        // Unlike Add, account folders are not filtered by name here. Only folders that contain a
        // localconfig.vdf are used.
        foreach (string file in Directory.GetDirectories(Path.Combine(steam, "userdata"))
                     .Select(accountFolder => Path.Combine(accountFolder, "config", "localconfig.vdf"))
                     .Where(File.Exists))
        {
            string text = File.ReadAllText(file);
            string updated = WithoutSteamInput(text, apps);
            // An unchanged file gets neither a rewrite nor a .bak.
            if (updated == text)
                continue;

            File.WriteAllText(file + ".bak", text);
            string temporary = file + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, updated);
            File.Move(temporary, file, true);
        }
    }

    /// <summary>
    /// Adds "UseSteamControllerConfig" "0" to each given app in the "apps" section of a localconfig.vdf
    /// text, creating the section and the app entries when they are missing.
    /// </summary>
    internal static string WithoutSteamInput(string text, IEnumerable<uint> apps)
    {
        // Inserted lines follow the file's own line-ending style.
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        // Depth is told apart by tabs alone: "apps" and its "{" must each start with exactly one
        // tab. The match ignores case.
        const string appsHeader = "(?mi)^\t\"apps\"\r?\n\t[{]\r?\n";
        Match section = Regex.Match(text, appsHeader);
        if (!section.Success)
        {
            // When there is no "apps" section, an empty one is inserted just before the file's
            // last '}', inside the root object, and then matched again.
            int close = text.LastIndexOf('}');
            if (close < 0)
                throw new InvalidDataException("localconfig.vdf has an unknown format; it was left untouched.");
            text = text[..close] + "\t\"apps\"" + newline + "\t{" + newline + "\t}" + newline + text[close..];
            section = Regex.Match(text, appsHeader);
        }

        int start = section.Index + section.Length;
        string setting = "\t\t\t\"UseSteamControllerConfig\"\t\t\"0\"" + newline;
        foreach (uint app in apps)
        {
            // The end of the section is searched again for every app, because the inserts above
            // shift positions. It is the first line that starts with one tab and '}'.
            int end = start + Regex.Match(text[start..], "(?m)^\t[}]").Index;
            Match entry = Regex.Match(text[start..end], "(?m)^\t\t\"" + app + "\"\r?\n\t\t[{]\r?\n");
            if (!entry.Success)
            {
                // New app entries go at the top of the section, with the setting as their only
                // key.
                text = text.Insert(start, "\t\t\"" + app + "\"" + newline + "\t\t{" + newline + setting + "\t\t}" + newline);
                continue;
            }

            int body = start + entry.Index + entry.Length;
            int bodyEnd = body + Regex.Match(text[body..], "(?m)^\t\t[}]").Index;
            // Any existing value, including "1", is left as it is. Only a missing key is added.
            if (!text[body..bodyEnd].Contains("\"UseSteamControllerConfig\"", StringComparison.OrdinalIgnoreCase))
                text = text.Insert(body, setting);
        }

        return text;
    }

    /// <summary>The app id Steam gives a non-Steam game: a CRC-32 of the quoted executable and the name, with the top bit set.</summary>
    internal static uint AppId(string quotedExe, string name)
    {
        uint crc = uint.MaxValue;
        // The input is the quoted exe followed directly by the name. It has to match the Exe and
        // AppName that BuildEntry writes, or the id refers to a different shortcut.
        foreach (byte value in Encoding.UTF8.GetBytes(quotedExe + name))
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc | 0x80000000u;
    }

    /// <summary>
    /// Returns shortcuts.vdf with every earlier entry of this launcher replaced by a fresh one; other entries are kept.
    /// </summary>
    internal static byte[] Merge(byte[] existing, string executable, string iconPath)
    {
        // Merge removes any earlier entry that holds a string equal to AppName, keeps the others,
        // and renumbers all keys from 0.
        string quotedExe = "\"" + executable + "\"";
        var entries = new List<byte[]>();
        if (existing != null && existing.Length != 0)
        {
            int at = 0;
            if (existing[at++] != Map || ReadCString(existing, ref at) != "shortcuts")
                throw new InvalidDataException("shortcuts.vdf has an unknown format; it was left untouched.");

            while (existing[at] == Map)
            {
                at++;
                ReadCString(existing, ref at);
                // The slice runs from just after the key through the entry's End byte, so writing
                // a new key and then the slice rebuilds the entry.
                int start = at;
                SkipMap(existing, ref at);
                byte[] entry = existing[start..at];
                if (!Mentions(entry, AppName))
                    entries.Add(entry);
            }

            if (existing[at] != End)
                throw new InvalidDataException("shortcuts.vdf has an unknown format; it was left untouched.");
        }

        entries.Add(BuildEntry(quotedExe, iconPath));

        using var output = new MemoryStream();
        output.WriteByte(Map);
        WriteCString(output, "shortcuts");
        for (int index = 0; index < entries.Count; index++)
        {
            output.WriteByte(Map);
            WriteCString(output, index.ToString(CultureInfo.InvariantCulture));
            output.Write(entries[index]);
        }
        // One End closes "shortcuts" and the other closes the root map. A null or empty input
        // produces a file holding only the new entry.
        output.WriteByte(End);
        output.WriteByte(End);
        return output.ToArray();
    }

    private static byte[] BuildEntry(string quotedExe, string iconPath)
    {
        using var body = new MemoryStream();

        void Str(string key, string value)
        {
            body.WriteByte(Text);
            WriteCString(body, key);
            WriteCString(body, value);
        }

        void Num(string key, uint value)
        {
            body.WriteByte(Int);
            WriteCString(body, key);
            body.Write(BitConverter.GetBytes(value));
        }

        Num("appid", AppId(quotedExe, AppName));
        Str("AppName", AppName);
        Str("Exe", quotedExe);
        // StartDir is the quoted folder of the unquoted executable.
        Str("StartDir", "\"" + Path.GetDirectoryName(quotedExe.Trim('"')) + "\"");
        Str("icon", iconPath ?? "");
        Str("ShortcutPath", "");
        Str("LaunchOptions", "");
        Num("IsHidden", 0);
        Num("AllowDesktopConfig", 1);
        Num("AllowOverlay", 1);
        Num("OpenVR", 0);
        Num("Devkit", 0);
        Str("DevkitGameID", "");
        Num("DevkitOverrideAppID", 0);
        Num("LastPlayTime", 0);
        Str("FlatpakAppID", "");
        body.WriteByte(Map);
        WriteCString(body, "tags");
        body.WriteByte(End);
        body.WriteByte(End);
        return body.ToArray();
    }

    /// <summary>True when the entry contains the given name as a whole string: a value starts after its key's terminator.</summary>
    private static bool Mentions(byte[] body, string name)
        => body.AsSpan().IndexOf(Encoding.UTF8.GetBytes("\0" + name + "\0")) >= 0;

    private static string ReadCString(byte[] data, ref int at)
    {
        int end = Array.IndexOf(data, (byte)0, at);
        // A string with no terminator throws, so Merge stops before any file is written.
        if (end < 0) throw new InvalidDataException("shortcuts.vdf is truncated; it was left untouched.");
        string value = Encoding.UTF8.GetString(data, at, end - at);
        at = end + 1;
        return value;
    }

    private static void WriteCString(Stream output, string value)
    {
        output.Write(Encoding.UTF8.GetBytes(value));
        output.WriteByte(0);
    }

    /// <summary>
    /// Recurses into nested maps and leaves at just past the matching End. Any other tag throws.
    /// </summary>
    private static void SkipMap(byte[] data, ref int at)
    {
        while (true)
        {
            byte type = data[at++];
            if (type == End)
                return;

            ReadCString(data, ref at);
            switch (type)
            {
                case Text:
                    ReadCString(data, ref at);
                    break;
                case Int:
                    at += sizeof(uint);
                    break;
                case Map:
                    SkipMap(data, ref at);
                    break;
                default:
                    throw new InvalidDataException("shortcuts.vdf has an unknown format; it was left untouched.");
            }
        }
    }
}
