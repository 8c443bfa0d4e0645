/*
 * Installs, upgrades, checks, repairs and removes a patch set over a Gears of War 3 folder, and
 * switches a few installed settings in place. A patch set is a zip whose manifest.json lists
 * entries keyed by SHA-256. BuildPatchset writes that zip from a clean tree and a patched tree,
 * storing each changed file either whole or as a copy/insert delta against its clean form. Install
 * takes a per-folder mutex and checks that every strict file still has its clean hash. It then
 * backs those files up under tools\jacinto-originals, indexed by originals.json, writes each entry
 * through a verified temporary file, and records an identity file last. The safety copies are
 * shared state: Restore, Upgrade, Repair and the HUD, input and font switches use them as delta
 * bases or as the values to put back.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriroVex;

/// Installs Jacinto over a clean Gears of War 3 1.1.1: every replaced file is backed up, so a
/// failure restores everything. Installations it cannot identify are refused rather than guessed.
internal static class MultipatchInstaller
{
    /// <summary>
    /// Zip name looked for beside the binary, as an embedded resource, and under the layout folder
    /// once installed.
    /// </summary>
    internal const string PatchsetName = "multipatch.jcpatch";
    /// <summary>
    /// SHA-256 hex of the clean GearGame.exe. Restore requires the restored exe to match it, and
    /// InstallLauncherOnly refuses when the exe still matches it.
    /// </summary>
    private const string CleanExe = "BDF0B8D0424766098318846354646BBBC642EB17CB247C549B644159A40ED4F1";
    /// <summary>
    /// SHA-256 hex of the clean script at NetworkMode.ScriptPath; Restore checks it together with
    /// CleanExe.
    /// </summary>
    private const string CleanU = "37935AC5831743FB30B004FBA644295649B1C4FE7DFE507466E77F700655DA12";
    /// <summary>
    /// Infix of every temporary file written next to a target (target + TempTag + GUID), so Restore
    /// can find leftovers of an interrupted write with a "*" + TempTag + "*" search.
    /// </summary>
    internal const string TempTag = ".jacinto-tmp-";
    /// <summary>
    /// int.MaxValue bytes is 2,147,483,647, just under 2 GiB; Install refuses when the game drive
    /// has less free space than that.
    /// </summary>
    private const int MinimumFreeBytes = int.MaxValue;
    /// <summary>
    /// HUD package path in the manifest's backslash form, compared with Entry.Path ignoring case.
    /// </summary>
    private const string HudPath = @"GearGame\Content\Interface\Warfare_HUD.upk";
    /// <summary>
    /// File offset inside GearGame.exe of the bytes that UsesHudScaling, SetHudScaling and Verify
    /// read or write in place.
    /// </summary>
    private const long HudHook = 0xC150A8;
    /// <summary>
    /// Bytes the patched exe holds at HudHook when HUD scaling is on; the off state is whatever the
    /// exe's safety copy holds at that offset.
    /// </summary>
    private static readonly byte[] HudOn = Convert.FromHexString("E8D3A1B80290");

    /// <summary>
    /// One manifest row: relative path with backslashes, SHA-256 of the clean file (null when the
    /// patch adds the file), SHA-256 of the result, zip entry name of the data, and whether that
    /// data is a delta to apply against the clean file.
    /// </summary>
    internal sealed record Entry(
        string Path, string? Before, string After, string? Blob, bool Delta);
    /// <summary>
    /// Written at the start of Install, and its presence on a later Install makes Restore run
    /// first. Its presence also stops RemoveLeftoverLayout and NamedOneOneTwo.
    /// </summary>
    private static string Marker(string game) => Path.Combine(game, ".jacinto-runtime.json");

    internal static string LayoutDir(string game) => Path.Combine(game, "BriroVex");
    /// <summary>
    /// Written last by a successful install. Its existence is what Managed, Install, Uninstall and
    /// RemoveLeftoverLayout treat as an installation.
    /// </summary>
    internal static string IdentityPath(string game) => Path.Combine(LayoutDir(game), "State", "distribution-install.json");
    /// <summary>
    /// Safety copies mirror their game-relative path under this folder, with originals.json listing
    /// each path and hash.
    /// </summary>
    private static string OriginalsDir(string game) => Path.Combine(game, "tools", "jacinto-originals");
    /// <summary>
    /// The kept copy of the patch set that Verify, Repair, the input and font switches and
    /// Uninstall read.
    /// </summary>
    private static string InstalledPatchset(string game) => Path.Combine(LayoutDir(game), PatchsetName);

    /// <summary>
    /// Manifest paths use backslashes; this turns them into the running platform's separator.
    /// </summary>
    private static string Local(string relative) => relative.Replace('\\', Path.DirectorySeparatorChar);

    /// <summary>
    /// True only for a binary running from &lt;game&gt;\BriroVex\Launcher, the folder
    /// InstallLauncherFiles fills.
    /// </summary>
    private static bool InstalledCopy(string exeDir) =>
        Path.GetFileName(exeDir) == "Launcher"
        && Path.GetFileName(Path.GetDirectoryName(exeDir)) == "BriroVex";

    /// <summary>
    /// Null when the assembly carries no resource named PatchsetName.
    /// </summary>
    private static Stream? EmbeddedPatchset() =>
        typeof(MultipatchInstaller).Assembly.GetManifestResourceStream(PatchsetName);

    /// <summary>
    /// On Windows DriveInfo is given the drive root, such as C:\; elsewhere it is given the folder
    /// path itself.
    /// </summary>
    internal static long FreeBytes(string folder) => new DriveInfo(
        OperatingSystem.IsWindows() ? Path.GetPathRoot(folder)! : folder).AvailableFreeSpace;

    /// <summary>Whether this copy carries Jacinto to install, next to the binary or inside it.</summary>
    internal static bool HasPackagedPatchset(string exeDir)
    {
        // A file beside the binary counts wherever the binary runs, including an installed copy.
        if (File.Exists(Path.Combine(exeDir, PatchsetName))) return true;
        if (InstalledCopy(exeDir)) return false;
        using Stream? embedded = EmbeddedPatchset();
        // Opening the resource is only a presence test; the stream is disposed at once and nothing
        // is extracted.
        return embedded is not null;
    }

    /// <summary>Patch data for installing. Only a same-name file next to this binary is an explicit
    /// package override; the single-file package extracts its embedded copy to the temp folder, and
    /// returns that path for the caller to release.</summary>
    internal static string? FindPackagedPatchset(string exeDir, bool evenInstalled = false)
    {
        string beside = Path.Combine(exeDir, PatchsetName);
        // An explicit file beside the binary wins and is returned as is, so ReleasePatchset will
        // leave it in place.
        if (File.Exists(beside)) return beside;
        // A copy inside an installation must ignore an embedded payload, but an ordinary
        // Downloads\Launcher\BriroVex copy still falls through for normal first installation.
        if (InstalledCopy(exeDir) && !evenInstalled) return null;
        using Stream? embedded = EmbeddedPatchset();
        if (embedded is null) return null;
        // Each call extracts to a fresh GUID-named file in the temp folder, so two callers never
        // share one extracted copy.
        string temporary = Path.Combine(Path.GetTempPath(), "jacinto-" + Guid.NewGuid().ToString("N") + ".jcpatch");
        using (FileStream output = File.Create(temporary)) embedded.CopyTo(output);
        return temporary;
    }

    /// <summary>Only an extracted embedded copy owns its temporary file.</summary>
    internal static void ReleasePatchset(string path, string exeDir)
    {
        // Deletes only a path whose folder is not exeDir (compared ignoring case). A same-name
        // file beside the binary is therefore kept, while an extracted temp copy is removed.
        if (!string.Equals(Path.GetDirectoryName(path), exeDir, StringComparison.OrdinalIgnoreCase))
            File.Delete(path);
    }

    /// <summary>Whether Jacinto was installed by this launcher (settings are switched in place).</summary>
    internal static bool Managed(string game) =>
        File.Exists(InstalledPatchset(game)) && File.Exists(IdentityPath(game));

    private static bool IsText(string path)
    {
        // Decides by extension alone, lowercased first, so "GearEngine.INI" counts as text.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".ini" or ".int" or ".esm" or ".ita" or ".txt" or ".bat" or ".json";
    }

    /// <summary>
    /// Flexible files may legitimately differ from the clean game: text files carry user settings,
    /// and network modes swap the filter files. Preflight does not demand their clean hash, and
    /// BuildPatchset never stores them as deltas.
    /// </summary>
    private static bool IsFlexible(string path) =>
        IsText(path) || NetworkMode.JacintoNetFiles.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);

    private static string Resolve(string root, string relative)
    {
        string direct = Path.Combine(root, Local(relative));
        // On Windows, or when the direct path already exists, the plain combined path is used.
        // Otherwise each component is matched against its folder's listing ignoring case, so a
        // manifest path can find differently cased folders on a case-sensitive file system.
        if (OperatingSystem.IsWindows() || File.Exists(direct)) return direct;
        string current = root;
        foreach (string part in Local(relative).Split(Path.DirectorySeparatorChar))
        {
            string exact = Path.Combine(current, part);
            // The listing is searched only when the exact spelling is absent, and the first
            // case-insensitive match is taken. With no match the given spelling is kept, so the
            // result may name a missing file for the caller to check.
            if (Directory.Exists(current) && !File.Exists(exact) && !Directory.Exists(exact))
                exact = Directory.EnumerateFileSystemEntries(current).FirstOrDefault(
                    entry => string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase)) ?? exact;
            current = exact;
        }
        return current;
    }

    private static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Uppercase hex from Convert.ToHexString. Most comparisons ignore case, but Restore and
        // UpgradeAvailable compare with == and != against values this same method produced.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Never write through a OneDrive or other linked folder: the game would end up in the
    /// cloud. Anything linked blocks the installation, and nothing is moved silently.</summary>
    private static void AssertPlain(string path)
    {
        // Walks from the full path up through each parent until Path.GetDirectoryName yields null
        // above the root.
        string? current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            FileSystemInfo info = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            // A reparse point on any existing ancestor except the drive root stops the install,
            // but only on Windows. A path component that does not exist yet is passed over because
            // info.Exists is false.
            if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint) && Path.GetPathRoot(current) != current
                && OperatingSystem.IsWindows())
                throw new UserActionException(
                    $"The game folder is inside a linked or cloud folder, such as OneDrive: {current}. "
                    + @"Move the game to a normal folder, such as C:\Games. No files were changed.");
            current = Path.GetDirectoryName(current);
        }
    }

    internal static void ReplaceFile(string temporary, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Clears only the read-only flag, which an overwriting move can be refused for; other
        // attributes stay.
        if (File.Exists(target))
            File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
        // Callers write and hash the temporary file completely before this single overwriting
        // move.
        File.Move(temporary, target, true);
    }

    private static void CopyVerified(string source, string target, string expected)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temporary copy sits beside the target, so the final move stays within one folder.
        string temporary = target + TempTag + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(source, temporary);
            // Drops attributes inherited from the source, such as read-only, before hashing and
            // moving the copy.
            File.SetAttributes(temporary, FileAttributes.Normal);
            // The copy is hashed from disk, so a short or corrupted copy throws before the target
            // is touched.
            if (!Hash(temporary).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Copy failed verification: {Path.GetFileName(target)}");
            ReplaceFile(temporary, target);
        }
        finally
        {
            // On success the move has already consumed the temporary file; on any failure the
            // partial copy is removed here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static (ZipArchive zip, Entry[] entries) Open(string patchset)
    {
        // The archive is returned open because WriteEntry and BlobHash stream entries from it;
        // each caller disposes it.
        ZipArchive zip = ZipFile.OpenRead(patchset);
        // A zip without manifest.json throws here, since GetEntry returns null.
        using var reader = new StreamReader(zip.GetEntry("manifest.json")!.Open());
        // The whole manifest becomes one array kept in stored order, which BuildPatchset sorts by
        // ordinal path.
        return (zip, JsonSerializer.Deserialize<Entry[]>(reader.ReadToEnd())!);
    }

    /// <summary>Delta = copy/insert stream: copy records reference the original,
    /// insert records carry new bytes (the original is indexed by sampled 16-byte keys).</summary>
    internal static byte[] BuildDelta(byte[] before, byte[] after)
    {
        // Folds 16 bytes at the given offset into one 64-bit key. Equal keys are only candidates,
        // and CommonPrefix checks every hit against the real bytes.
        ulong Key(byte[] data, int at) =>
            BitConverter.ToUInt64(data, at) * 0x9E3779B97F4A7C15UL ^ BitConverter.ToUInt64(data, at + 8);
        // Indexes before only at multiples of 16 and keeps the first offset for a repeated key. A
        // 1,000-byte file gives 62 keys, at offsets 0 to 976.
        var index = new Dictionary<ulong, int>(before.Length / 16 + 1);
        for (int at = 0; at + 16 <= before.Length; at += 16)
            index.TryAdd(Key(before, at), at);
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        // from is the next after-byte to match, and anchor is the start of literal bytes not yet
        // written. fill is the offset of before relative to after from the last copy, so matching
        // first tries to continue on the same alignment.
        int from = 0, fill = 0, anchor = 0;
        // Number of bytes on which before at position and after at from agree; 0 when position
        // lies outside before, as a negative guess from fill can.
        int CommonPrefix(int position) =>
            position >= 0 && position < before.Length
                ? before.AsSpan(position).CommonPrefixLength(after.AsSpan(from))
                : 0;
        // Insert record: tag 1, 64-bit length, then the raw bytes. An empty run writes nothing.
        void Flush(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length == 0) return;
            writer.Write((byte)1);
            writer.Write((long)bytes.Length);
            writer.Write(bytes);
        }
        while (from < after.Length)
        {
            // First guess is the spot in before that would follow the previous copy. Example: a
            // copy from before 100 to after 90 leaves fill 10, so a try at after 120 compares
            // before at 130.
            int position = from + fill;
            int length = CommonPrefix(position);
            // A copy record costs 17 bytes, so matches under 24 bytes are not used and the index
            // is tried instead. A key is formed only while 16 bytes remain in after.
            if (length < 24)
            {
                length = 0;
                if (from + 16 <= after.Length && index.TryGetValue(Key(after, from), out int candidate))
                {
                    position = candidate;
                    length = CommonPrefix(candidate);
                }
            }
            // Without a usable match this byte joins the pending literals and the scan moves one
            // byte on. The literal run is flushed only when a copy follows or at the end.
            if (length < 24) { from++; continue; }
            // Extends the match backwards over pending literals while the preceding bytes agree,
            // stopping at anchor and at the start of before. This lets an index hit from a 16-byte
            // boundary start earlier.
            while (from > anchor && position > 0 && after[from - 1] == before[position - 1])
            { from--; position--; length++; }
            Flush(after.AsSpan(anchor, from - anchor));
            // Copy record: tag 0, 64-bit offset into before, 64-bit length.
            writer.Write((byte)0);
            writer.Write((long)position);
            writer.Write((long)length);
            // The backward extension moved from and position together, so fill records the same
            // alignment the match was found at.
            fill = position - from;
            from += length;
            anchor = from;
        }
        // Writes the literals after the last copy; an empty after yields an empty delta.
        Flush(after.AsSpan(anchor));
        writer.Flush();
        return output.ToArray();
    }

    internal static void ApplyDelta(Stream delta, string before, Stream output)
    {
        using FileStream source = File.OpenRead(before);
        using var reader = new BinaryReader(delta);
        var buffer = new byte[1 << 16];
        while (true)
        {
            int operation;
            // Running out of data exactly at a record boundary is the normal end. Running out
            // inside a record throws EndOfStreamException from ReadInt64 or from the check below.
            try { operation = reader.ReadByte(); }
            catch (EndOfStreamException) { return; }
            // Only copy records carry an offset; they reposition the original before their length
            // is read.
            if (operation == 0) source.Position = reader.ReadInt64();
            long remaining = reader.ReadInt64();
            // Insert bytes follow their length directly in the delta, so they are read from the
            // reader's underlying stream.
            Stream from = operation == 0 ? source : reader.BaseStream;
            while (remaining > 0)
            {
                // Works in 64 KiB chunks, so a record of any length needs only this buffer.
                int read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // A record that promises more bytes than its stream holds throws rather than
                // producing a short file.
                if (read <= 0) throw new EndOfStreamException("Patch data is truncated.");
                output.Write(buffer, 0, read);
                remaining -= read;
            }
        }
    }

    internal static int BuildPatchset(string clean, string patched, string output, string? fonts = null)
    {
        // Keeps the launcher layout, the safety copies, the launcher's own folder and dot files at
        // the top level out of the patch set. Under tools\multipatch only the listed files are
        // kept.
        bool Skip(string relative)
        {
            // Normalising to backslashes makes the checks and the stored paths the same on any
            // platform.
            string path = relative.Replace('/', '\\');
            if (path.StartsWith("BriroVex\\", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(@"tools\jacinto-originals\", StringComparison.OrdinalIgnoreCase)) return true;
            if (path.StartsWith(@"Gears of War 3 Jacinto Multipatch Launcher\", StringComparison.OrdinalIgnoreCase)
                || !path.Contains('\\') && path.StartsWith('.')) return true;
            if (!path.StartsWith(@"tools\multipatch\", StringComparison.OrdinalIgnoreCase)) return false;
            return !new[]
            {
                @"_files\graphics.json", @"_files\keybinds.json", @"_files\wsock32.dll",
                @"_files\steam_api64.dll", @"_files\GOW3Helper.dll", "readme.txt", "changelog.txt",
            }.Any(name => path.EndsWith("multipatch\\" + name, StringComparison.OrdinalIgnoreCase));
        }
        // Size after Deflate at the smallest-size level; it is used only to compare a delta with
        // the whole file as the zip would store them.
        long Packed(byte[] data)
        {
            using var stream = new MemoryStream();
            using (var deflate = new DeflateStream(stream, CompressionLevel.SmallestSize, true)) deflate.Write(data);
            return stream.Length;
        }
        var entries = new List<Entry>();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        using var zip = ZipFile.Open(output, ZipArchiveMode.Create);
        // Blob names carry the content hash, so identical outputs share one zip entry and a
        // repeated name writes nothing.
        var written = new HashSet<string>();
        void Blob(string name, byte[] data)
        {
            if (!written.Add(name)) return;
            using Stream stream = zip.CreateEntry(name, CompressionLevel.SmallestSize).Open();
            stream.Write(data);
        }

        // Ordinal order makes the manifest and zip come out the same for the same two trees.
        foreach (string file in Directory.EnumerateFiles(patched, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string relative = Path.GetRelativePath(patched, file);
            if (Skip(relative)) continue;
            string cleanFile = Path.Combine(clean, relative);
            bool known = File.Exists(cleanFile);
            var info = new FileInfo(file);
            // Unchanged files are left out entirely; the length test avoids hashing when the sizes
            // already differ.
            if (known && new FileInfo(cleanFile).Length == info.Length && Hash(cleanFile) == Hash(file)) continue;
            byte[] after = File.ReadAllBytes(file);
            string afterHash = Convert.ToHexString(SHA256.HashData(after));
            // Only files present in the clean tree and not flexible can become deltas; added files
            // and flexible files are stored whole.
            if (known && !IsFlexible(relative))
            {
                byte[] before = File.ReadAllBytes(cleanFile);
                byte[] delta = BuildDelta(before, after);
                // The delta is kept only when it compresses smaller than the whole file; otherwise
                // control falls through to a whole copy.
                if (Packed(delta) < Packed(after))
                {
                    string blob = "delta/" + afterHash;
                    Blob(blob, delta);
                    // Before holds the clean file's hash, which Preflight later demands on the
                    // target game.
                    entries.Add(new Entry(relative.Replace('/', '\\'),
                        Convert.ToHexString(SHA256.HashData(before)), afterHash, blob, true));
                    continue;
                }
            }
            string name = "file/" + afterHash;
            Blob(name, after);
            // A whole-file entry still records the clean hash when the clean file exists, so
            // Install backs that file up. A null Before marks a file the patch adds.
            entries.Add(new Entry(relative.Replace('/', '\\'), known ? Hash(cleanFile) : null, afterHash, name, false));
        }

        // Optional font blobs stored beside the manifest but not listed in it; FontWrites,
        // WriteFonts and Verify refer to them by these zip names.
        if (fonts is not null)
        {
            (string relative, string source)[] writes =
            {
                ("extra/WarfareFonts_normal.upk", "larger_subtitle_default/WarfareFonts.upk"),
                ("extra/WarfareFonts_cn.upk", "larger_subtitle_chinese/WarfareFonts.upk"),
                ("extra/WarfareFonts2x_cn.upk", "larger_subtitle_chinese/WarfareFonts2x.upk"),
            };
            // Deconstructed by position: blob takes the zip entry name and relative takes the file
            // path under the fonts folder.
            foreach (var (blob, relative) in writes)
                Blob(blob, File.ReadAllBytes(Path.Combine(fonts, relative)));
        }
        // manifest.json is written last, after every blob it names.
        Blob("manifest.json", JsonSerializer.SerializeToUtf8Bytes(entries));
        Console.WriteLine($"{entries.Count} entries, {entries.Count(e => e.Delta)} deltas");
        return 0;
    }

    private static void WriteEntry(ZipArchive zip, Entry entry, string game, string? beforeOverride = null)
    {
        // Resolve and AssertPlain run for each entry, so a linked folder anywhere on the path
        // stops the write.
        string target = Resolve(game, entry.Path);
        AssertPlain(target);
        // An entry already at its result hash is skipped. This makes reruns cheap and leaves
        // matching files untouched.
        if (File.Exists(target) && Hash(target).Equals(entry.After, StringComparison.OrdinalIgnoreCase))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string temporary = target + TempTag + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream output = File.Create(temporary))
            using (Stream data = zip.GetEntry(entry.Blob!)!.Open())
            {
                // A delta is applied against beforeOverride when given, usually a safety copy;
                // otherwise it is applied against the target itself, which must then still be the
                // clean file. Output goes to a separate temporary file, so the base is never read
                // and written at once.
                if (entry.Delta)
                    ApplyDelta(data, beforeOverride ?? target, output);
                else
                    data.CopyTo(output);
            }
            // Each result is hashed against After before it replaces the target. A mismatch
            // throws, and the finally block removes the partial file.
            if (!Hash(temporary).Equals(entry.After, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Patched file failed verification: {entry.Path}");
            ReplaceFile(temporary, target);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal static List<string> Preflight(string game, Entry[] entries)
    {
        var problems = new List<string>();
        // Checks only entries with a clean hash that are not flexible. Problems are collected, not
        // thrown, so Install can report their count and the first one.
        foreach (Entry entry in entries.Where(e => e.Before is not null && !IsFlexible(e.Path)))
        {
            string path = Resolve(game, entry.Path);
            if (!File.Exists(path)) problems.Add("Missing: " + entry.Path);
            else if (!Hash(path).Equals(entry.Before, StringComparison.OrdinalIgnoreCase))
                problems.Add("Not the original Jacinto 1.1.1 file: " + entry.Path);
        }
        return problems;
    }

    private static string Scenario(string game)
    {
        // tools\multipatch marks this launcher's own patch, while Gears3_Multipatch_Tool marks the
        // separate tool's layout.
        bool multipatch = Directory.Exists(Path.Combine(game, "tools", "multipatch"));
        bool mpt = Directory.Exists(Path.Combine(game, "Gears3_Multipatch_Tool"));
        // Only the tool's layout without the launcher's folder gives "existing-multipatch".
        // Neither folder plus the script present gives "clean"; anything else, both folders
        // included, is "unsupported".
        if (mpt && !multipatch) return "existing-multipatch";
        return !multipatch && !mpt && MissingGameFile(game) is null
            ? "clean"
            : "unsupported";
    }

    /// <summary>The one required top-level game file that is absent, relative to <paramref name="game"/>;
    /// null when the game is fully installed.</summary>
    internal static string? MissingGameFile(string game) =>
        File.Exists(NetworkMode.ScriptPath(game)) ? null
            : Path.GetRelativePath(game, NetworkMode.ScriptPath(game));

    private static void AssertLauncherFree(string game)
    {
        // The installed launcher has the running process's file name. When that file is the
        // running process itself there is nothing to check.
        string installed = Path.Combine(LayoutDir(game), "Launcher", Path.GetFileName(Environment.ProcessPath)!);
        if (!File.Exists(installed)
            || string.Equals(Path.GetFullPath(installed), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
            return;
        // Opening with no sharing fails while another process holds the file, which is read as a
        // launcher running from the game folder. The handle is released at once.
        try { using var _ = new FileStream(installed, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { throw new UserActionException("Close the launcher that is open from the game folder, then try again. No files were changed."); }
    }

    internal static string Install(string game, string patchset, string launcherSource, Action<string> log, bool createShortcut = true)
    {
        // A full path without a trailing separator keeps the mutex name and later relative paths
        // the same for "C:\Games\GoW3\" and "C:\Games\GoW3".
        game = Path.TrimEndingDirectorySeparator(Path.GetFullPath(game));
        AssertPlain(game);
        using Mutex ownership = new(false, "Local\\JacintoInstall-" +
            Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(game.ToLowerInvariant()))));
        // The mutex name hashes the lowercased path, so one folder typed in different case shares
        // one lock. WaitOne(0) fails at once instead of waiting.
        if (!ownership.WaitOne(0))
            throw new UserActionException("Another installation is already running for this game.");
        if (GameLayout.GameRunning()) throw new UserActionException("Close the game before installing.");
        AssertLauncherFree(game);
        // An identity file means a finished installation, so reinstalling has to go through
        // Uninstall.
        if (File.Exists(IdentityPath(game)))
            throw new UserActionException("The Brirovex is already installed here. Use Uninstall Multipatch on the Home screen first to reinstall.");
        // Reached only without an identity file, so a marker here means an install stopped
        // part-way. Restore uses the given patch set to know what to delete.
        if (File.Exists(Marker(game)))
        {
            log("A previous installation did not finish. Restoring the original files first...");
            Restore(game, patchset, log);
        }
        string scenario = Scenario(game);
        if (scenario == "unsupported")
            throw new UserActionException(
                "This game is neither a clean Jacinto 1.1.1 nor a game patched by the Gears3 Multi Patch Tool. Jacinto 1.1.2 (Horde and multiplayer) is not supported. No files were changed.");
        // An existing Multi Patch Tool layout gets only the launcher; no game file is patched.
        if (scenario == "existing-multipatch")
        {
            InstallLauncherOnly(game, launcherSource, log, createShortcut);
            return scenario;
        }

        (ZipArchive zip, Entry[] entries) = Open(patchset);
        using (zip)
        {
            log("Checking the game files...");
            // Every check up to the free-space test runs before the marker exists, so a refusal
            // here leaves the folder untouched.
            var problems = Preflight(game, entries);
            if (problems.Count > 0)
                throw new UserActionException($"{problems.Count} game file(s) cannot be patched; nothing was changed. First: {problems[0]}");
            if (FreeBytes(game) < MinimumFreeBytes)
                throw new UserActionException("At least 2 GB of free space is required on the game drive.");
            try
            {
                // The marker goes down before the first change, so a crash anywhere after it makes
                // the next Install restore first.
                File.WriteAllText(Marker(game), JsonSerializer.Serialize(new { Schema = 3, Kind = "Single", game, Started = DateTime.UtcNow.ToString("o") }));
                log("Making safety copies...");
                var keep = new List<object>();
                // Each existing file with a recorded clean hash is copied and hash-verified. A
                // file absent on disk gets neither a copy nor an index row.
                foreach (Entry entry in entries.Where(e => e.Before is not null))
                {
                    string target = Resolve(game, entry.Path);
                    if (!File.Exists(target)) continue;
                    string hash = Hash(target);
                    CopyVerified(target, Path.Combine(OriginalsDir(game), Path.GetRelativePath(game, target)), hash);
                    keep.Add(new { Path = Path.GetRelativePath(game, target), SHA256 = hash });
                }
                // The player identity ini is backed up too although it is no manifest entry;
                // Upgrade excludes it when putting originals back.
                string seraIni = PlayerIdentity.SeraIni(game);
                if (File.Exists(seraIni))
                {
                    string hash = Hash(seraIni);
                    CopyVerified(seraIni, Path.Combine(OriginalsDir(game), Path.GetRelativePath(game, seraIni)), hash);
                    keep.Add(new { Path = Path.GetRelativePath(game, seraIni), SHA256 = hash });
                }
                // Restore verifies every copy against this index before restoring any of them.
                File.WriteAllText(Path.Combine(OriginalsDir(game), "originals.json"), JsonSerializer.Serialize(keep, new JsonSerializerOptions { WriteIndented = true }));

                int done = 0;
                // Entries are written in manifest order, each one verified. Any exception jumps to
                // the recovery below.
                foreach (Entry entry in entries)
                {
                    log($"[{++done}/{entries.Length}] {FixCatalog.Describe(entry.Path)}  ({Path.GetFileName(entry.Path.Replace('\\', '/'))})");
                    WriteEntry(zip, entry, game);
                }

                log("Installing the launcher...");
                InstallLauncherFiles(game, launcherSource);
                // This kept copy is what Managed, Verify, Repair, the input and font switches and
                // Uninstall read later.
                File.Copy(patchset, InstalledPatchset(game), true);

                ApplyDisplay(game, log);
                ApplyIntro(game);
                MultipatchBridge.ApplyHdCaps(game);
                string? shortcut = createShortcut ? CreateShortcut(game) : null;
                // The identity is written last, so only a run that got this far counts as
                // installed.
                WriteIdentity(game, "full", "Steam", shortcut, null);
            }
            catch (Exception error)
            {
                LauncherDiagnostics.Error("Multipatch installation failed; restoring the original files", error);
                log("Installation failed. Restoring the original files...");
                // Restore uses the index written above. When the failure came before
                // originals.json existed, only files the patch adds are deleted and the clean-hash
                // proof is skipped.
                try { Restore(game, patchset, log); }
                catch (Exception restoreError)
                {
                    LauncherDiagnostics.Error("Automatic recovery failed", restoreError);
                    // When recovery fails too, the safety copies stay in place and the thrown
                    // message says where.
                    throw new IOException(error.Message +
                        " Recovery also failed; the safety copies were kept in tools\\jacinto-originals.", error);
                }
                // After a successful recovery the first exception propagates unchanged.
                throw;
            }
        }
        return scenario;
    }

    private static void ApplyIntro(string game)
    {
        // Does nothing when no launcher config is loaded.
        LauncherConfig? config = MultipatchBridge.Config;
        if (config is not null)
            IntroSettings.Apply([game], config.SkipIntro, () => { });
    }

    /// <summary>
    /// Safety copy of the HUD package, at the same relative path under the originals folder.
    /// </summary>
    private static string HudOriginal(string game) => Path.Combine(OriginalsDir(game), Local(HudPath));

    /// <summary>Switching input needs the HUD original among the safety copies.</summary>
    internal static bool CanSwitchInput(string game) =>
        Managed(game) && File.Exists(HudOriginal(game));

    /// <summary>
    /// Reads the whole script and lets InputProfile decide which mode it is set to.
    /// </summary>
    internal static bool UsesGamepad(string game) => InputProfile.IsGamepad(File.ReadAllBytes(NetworkMode.ScriptPath(game)));

    internal static void SetInput(string game, bool gamepad)
    {
        if (GameLayout.GameRunning()) throw new UserActionException("Close the game first.");
        string script = NetworkMode.ScriptPath(game);
        // The script is switched in memory, written to a temporary file and moved over the
        // original.
        byte[] content = File.ReadAllBytes(script);
        if (gamepad) InputProfile.ToGamepad(content); else InputProfile.ToKeyboard(content);
        string temporary = script + TempTag + Guid.NewGuid().ToString("N");
        try { File.WriteAllBytes(temporary, content); ReplaceFile(temporary, script); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // The third file is My Games\Gears of War 3\GearGame\Config\GearInput.ini under the
        // documents root.
        string shipped = Path.Combine(game, "GearGame", "Config", "GearInput.ini");
        // In each of the three files that exists, every bViewAccelEnabled line is set to TRUE for
        // gamepad and FALSE for keyboard. A file is rewritten only when its text changed.
        foreach (string ini in new[] { shipped, Path.Combine(game, "GearGame", "Config", "DefaultInput.ini"), Path.Combine(GameRunner.DocumentsRoot(MultipatchBridge.Config), "My Games", "Gears of War 3", "GearGame", "Config", "GearInput.ini") })
        {
            if (!File.Exists(ini)) continue;
            string text = File.ReadAllText(ini);
            string updated = System.Text.RegularExpressions.Regex.Replace(
                text, @"(?m)^bViewAccelEnabled=[^\r\n]*", "bViewAccelEnabled=" + (gamepad ? "TRUE" : "FALSE"));
            if (updated != text) File.WriteAllText(ini, updated);
        }
        // The HUD is first returned to the patch set's version, with the safety copy as delta
        // base, so both modes start from the same file. WriteEntry skips this step when the HUD
        // already matches.
        string hud = Resolve(game, HudPath);
        (ZipArchive zip, Entry[] entries) = Open(InstalledPatchset(game));
        using (zip)
            WriteEntry(zip, entries.First(e => e.Path.Equals(HudPath, StringComparison.OrdinalIgnoreCase)), game, HudOriginal(game));
        // Keyboard mode keeps the patched HUD as written above.
        if (!gamepad) return;
        // Gamepad mode writes the clean HUD instead, after InputProfile.CopyGuid is applied to it
        // with the patched HUD's bytes. Verify recognises this form by applying CopyGuid with the
        // clean original.
        byte[] stock = File.ReadAllBytes(HudOriginal(game));
        InputProfile.CopyGuid(File.ReadAllBytes(hud), stock);
        string copy = hud + TempTag + Guid.NewGuid().ToString("N");
        try { File.WriteAllBytes(copy, stock); ReplaceFile(copy, hud); }
        finally { if (File.Exists(copy)) File.Delete(copy); }
    }

    /// <summary>When the HUD on disk is the stock original again while the script still selects the
    /// gamepad, the gamepad setup is applied to it once more.</summary>
    internal static void ShareHudGuid(string game)
    {
        if (!CanSwitchInput(game)) return;
        // Hashes both files on every call and returns unless the HUD on disk is byte-identical to
        // its safety copy.
        if (!Hash(Resolve(game, HudPath)).Equals(Hash(HudOriginal(game)), StringComparison.OrdinalIgnoreCase)) return;
        if (UsesGamepad(game)) SetInput(game, true);
    }

    private static string ExePath(string game) => Path.Combine(game, "Binaries", "Win64", "GearGame.exe");
    private static string ExeOriginal(string game) => Path.Combine(OriginalsDir(game), "Binaries", "Win64", "GearGame.exe");

    private static byte[] ReadAt(string path, long offset, int count)
    {
        using FileStream stream = File.OpenRead(path);
        // ReadExactly throws when the file ends before count bytes, so an offset past the end
        // fails rather than returning zeros.
        stream.Position = offset;
        var bytes = new byte[count];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Switching needs the exe's safety copy, because that copy holds the bytes for the off state.
    /// </summary>
    internal static bool CanSwitchHud(string game) => Managed(game) && File.Exists(ExeOriginal(game));

    /// <summary>
    /// On means exactly HudOn at HudHook; any other bytes count as off.
    /// </summary>
    internal static bool UsesHudScaling(string game) =>
        ReadAt(ExePath(game), HudHook, HudOn.Length).AsSpan().SequenceEqual(HudOn);

    internal static void SetHudScaling(string game, bool on)
    {
        if (GameLayout.GameRunning()) throw new UserActionException("Close the game first.");
        // Off copies the original bytes at the same offset from the safety copy, so only
        // HudOn.Length bytes ever change.
        byte[] target = on ? HudOn : ReadAt(ExeOriginal(game), HudHook, HudOn.Length);
        using FileStream stream = new(ExePath(game), FileMode.Open, FileAccess.Write, FileShare.None);
        stream.Position = HudHook;
        stream.Write(target);
    }

    private static string FontPath(string game, string file) => Path.Combine(game, "GearGame", "Content", "Interface", file);

    /// <summary>The font files that differ from their chosen source: null skips a file; "patch" is
    /// the patch-set file; "original" the preserved clean original; otherwise it is a resource
    /// name inside the patch set.</summary>
    internal static (string target, string source)[] FontWrites(string game, string? normal, string? large)
    {
        var writes = new List<(string, string)>();
        // Without an installed patch set there is nothing to compare with, so no writes are
        // proposed.
        if (!File.Exists(InstalledPatchset(game))) return [];
        (ZipArchive zip, Entry[] entries) = Open(InstalledPatchset(game));
        using (zip)
        foreach ((string file, string? source) in new (string, string?)[]
        {
            (SubtitleFonts.NormalFile, normal),           // normal-size subtitles
            (SubtitleFonts.BigFile, large),
        })
        {
            if (source is null) continue;
            string target = FontPath(game, file);
            // Resolves the hash a source would produce: the manifest result for "patch", the
            // safety copy's hash for "original", otherwise the hash of the named blob. Null means
            // that source does not exist, and the file is skipped.
            static string? SourceHash(string source, string file, (ZipArchive zip, Entry[] entries, string game) state) => source switch
            {
                "patch" => state.entries.FirstOrDefault(e => Path.GetFileName(e.Path).Equals(file, StringComparison.OrdinalIgnoreCase))?.After,
                "original" => File.Exists(Path.Combine(OriginalsDir(state.game), Path.GetRelativePath(state.game, FontPath(state.game, file))))
                    ? Hash(Path.Combine(OriginalsDir(state.game), Path.GetRelativePath(state.game, FontPath(state.game, file)))) : null,
                _ => BlobHash(state.zip, source),
            };
            string? wanted = SourceHash(source, file, (zip, entries, game));
            // A file is listed only when missing or different from that hash. For example,
            // choosing "patch" for a font that already matches the manifest yields no write.
            if (wanted is not null && (!File.Exists(target) || !Hash(target).Equals(wanted, StringComparison.OrdinalIgnoreCase)))
                writes.Add((target, source));
        }
        return [.. writes];
    }

    private static string? BlobHash(ZipArchive zip, string name)
    {
        // Looks the name up in the open archive and streams the entry into SHA-256; a missing
        // entry gives null.
        ZipArchiveEntry? entry = zip.GetEntry(name);
        if (entry is null) return null;
        using Stream stream = entry.Open();
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Writes the chosen font files, each one verified.</summary>
    internal static void WriteFonts(string game, (string target, string source)[] writes)
    {
        if (writes.Length == 0) return;
        (ZipArchive zip, Entry[] entries) = Open(InstalledPatchset(game));
        using (zip)
        foreach ((string target, string source) in writes)
        {
            string relative = Path.GetRelativePath(game, target);
            // "original" copies the safety copy back, verified against a fresh hash of that copy.
            if (source == "original")
            {
                string original = Path.Combine(OriginalsDir(game), relative);
                CopyVerified(original, target, Hash(original));
            }
            else if (source == "patch")
                WriteEntry(zip, entries.First(e => e.Path.Equals(relative, StringComparison.OrdinalIgnoreCase)), game);
            else
            {
                KeepOriginal(game, relative);     // safety copy before overwriting
                // Any other source is a zip blob. The current font is first added to the safety
                // copies, then the blob is extracted, checked against a fresh hash of the same
                // blob and moved in.
                string temporary = target + TempTag + Guid.NewGuid().ToString("N");
                try
                {
                    using (FileStream output = File.Create(temporary))
                    using (Stream data = zip.GetEntry(source)!.Open()) data.CopyTo(output);
                    if (!Hash(temporary).Equals(BlobHash(zip, source), StringComparison.OrdinalIgnoreCase))
                        throw new IOException($"Font failed verification: {source}");
                    ReplaceFile(temporary, target);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
    }

    private static void KeepOriginal(string game, string relative)
    {
        string target = Path.Combine(game, relative);
        // A missing target has nothing to preserve.
        if (!File.Exists(target)) return;
        string index = Path.Combine(OriginalsDir(game), "originals.json");
        // Needs originals.json to exist already, as it does after a full install.
        JsonArray entries = JsonNode.Parse(File.ReadAllText(index))!.AsArray();
        // A path already listed keeps its first copy, so repeated font switches never replace the
        // clean original with an earlier chosen font.
        if (entries.Any(n => n!["Path"]!.GetValue<string>().Equals(relative, StringComparison.OrdinalIgnoreCase))) return;
        string hash = Hash(target);
        CopyVerified(target, Path.Combine(OriginalsDir(game), relative), hash);
        entries.Add(new JsonObject { ["Path"] = relative, ["SHA256"] = hash });
        // The index is rewritten with the new row appended.
        File.WriteAllText(index, entries.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    internal static bool UpgradeAvailable(string game, string exeDir)
    {
        // Only a full installation with a safety-copy index can be upgraded, so launcher-only
        // installs return false.
        if (!File.Exists(IdentityPath(game)) || !File.Exists(Path.Combine(OriginalsDir(game), "originals.json"))) return false;
        if (JsonNode.Parse(File.ReadAllText(IdentityPath(game)))?["Kind"]?.GetValue<string>() != "full") return false;
        // evenInstalled lets a copy running from the installed launcher folder offer its embedded
        // payload.
        string? packaged = FindPackagedPatchset(exeDir, evenInstalled: true);
        if (packaged is null) return false;
        // Any hash difference, or a missing installed patch set, counts as an upgrade. An
        // extracted temporary copy is deleted in finally.
        try { return !File.Exists(InstalledPatchset(game)) || Hash(packaged) != Hash(InstalledPatchset(game)); }
        finally { ReleasePatchset(packaged, exeDir); }
    }

    /// <summary>Replaces the patch machinery while keeping the same games tree, then reapplies the
    /// machine-owned settings through Multipatch's own writers. Original copies are never refreshed
    /// or removed; unchanged files, current settings, the desktop shortcut and HUD choice are kept.</summary>
    internal static void Upgrade(string game, string exeDir, Action<string> log)
    {
        if (GameLayout.GameRunning()) throw new UserActionException("Close the game before updating the Multipatch.");
        string source = FindPackagedPatchset(exeDir, evenInstalled: true)
            ?? throw new FileNotFoundException("The launcher package holds no patch data.");
        try
        {
            // Network mode, input mode and HUD state are read before any file changes, because the
            // rewrite below puts the patch set's own versions back.
            bool offline = NetworkMode.Read(game).Describe() == "Offline";
            bool gamepad = UsesGamepad(game);
            bool hudScaling = UsesHudScaling(game);
            string index = Path.Combine(OriginalsDir(game), "originals.json");
            // The current safety-copy index, which grows below as new originals are added.
            var old = JsonNode.Parse(File.ReadAllText(index))!.AsArray()
                .Select(n => (Path: n!["Path"]!.GetValue<string>(), Hash: n["SHA256"]!.GetValue<string>())).ToList();
            Entry[] oldEntries = [];
            if (File.Exists(InstalledPatchset(game)))
            {
                (ZipArchive previous, Entry[] previousEntries) = Open(InstalledPatchset(game));
                // Only the previous manifest is needed, so its archive is closed at once.
                previous.Dispose();
                oldEntries = previousEntries;
            }
            (ZipArchive zip, Entry[] entries) = Open(source);
            using (zip)
            {
                // Files the new patch set no longer touches are put back from their safety copies.
                // The player identity ini is left as the user has it.
                foreach ((string path, string hash) in old.Where(c => !entries.Any(e => string.Equals(
                    Path.GetRelativePath(game, Resolve(game, e.Path)), c.Path, StringComparison.OrdinalIgnoreCase))
                    && !c.Path.Equals(Path.GetRelativePath(game, PlayerIdentity.SeraIni(game)), StringComparison.OrdinalIgnoreCase)))
                    CopyVerified(Path.Combine(OriginalsDir(game), path), Path.Combine(game, path), hash);
                // Files the old patch set added and the new one does not list are deleted.
                foreach (Entry entry in oldEntries.Where(e => e.Before is null && !entries.Any(n => n.Path.Equals(e.Path, StringComparison.OrdinalIgnoreCase))))
                {
                    string path = Resolve(game, entry.Path);
                    if (File.Exists(path)) File.Delete(path);
                }
                // An upgrade must also preserve originals for files introduced after the last full install.
                foreach (Entry entry in entries.Where(e => e.Before is not null))
                {
                    // Going through Resolve and back to a relative path lets entries compare with
                    // index rows whatever the casing on disk.
                    string relative = Path.GetRelativePath(game, Resolve(game, entry.Path));
                    if (!old.Exists(c => c.Path.Equals(relative, StringComparison.OrdinalIgnoreCase))
                        && File.Exists(Path.Combine(game, relative)))
                    {
                        string hash = Hash(Path.Combine(game, relative));
                        CopyVerified(Path.Combine(game, relative), Path.Combine(OriginalsDir(game), relative), hash);
                        old.Add((relative, hash));
                    }
                }
                // The index is saved before any patched file is written, so a later failure still
                // leaves every needed original listed.
                File.WriteAllText(index, JsonSerializer.Serialize(old.Select(c => new { Path = c.Path, SHA256 = c.Hash }),
                    new JsonSerializerOptions { WriteIndented = true }));
                int done = 0;
                foreach (Entry entry in entries)
                {
                    string name = Path.GetFileName(entry.Path.Replace('\\', '/'));
                    log($"[{++done}/{entries.Length}] {FixCatalog.Describe(entry.Path)}  ({name})");
                    // An existing graphics.json or keybinds.json holds user settings and is kept;
                    // it is written only when missing.
                    if (name is "graphics.json" or "keybinds.json" && File.Exists(Resolve(game, entry.Path))) continue;
                    // Entries with a clean hash use their safety copy as delta base, since the
                    // game file may already be an older patched version.
                    string? before = entry.Before is null ? null
                        : Path.Combine(OriginalsDir(game), Path.GetRelativePath(game, Resolve(game, entry.Path)));
                    WriteEntry(zip, entry, game, before);
                }
            }
            log("Applying your settings again...");
            string toolFiles = GameLayout.ToolFilesDir(game);
            // graphics.json must exist here. Its settings are pushed through the bridge now and
            // again after the patch set is copied.
            MultipatchBridge.ApplyGraphicsThroughMultipatch(game, JsonNode.Parse(File.ReadAllText(Path.Combine(toolFiles, "graphics.json")))!.AsObject());
            string keyFile = Path.Combine(toolFiles, "keybinds.json");
            if (File.Exists(keyFile))
            {
                JsonObject? keys = JsonNode.Parse(File.ReadAllText(keyFile))?.AsObject();
                if (keys is not null && keys.Count > 0) MultipatchBridge.ApplyControlsThroughMultipatch(game, keys);
            }
            ApplyIntro(game);
            // Records whether the installation had no kept patch set; such an installation also
            // gets the launcher refresh below.
            bool wasMissing = !File.Exists(InstalledPatchset(game));
            File.Copy(source, InstalledPatchset(game), true);
            MultipatchBridge.ApplyGraphicsThroughMultipatch(game, JsonNode.Parse(File.ReadAllText(Path.Combine(toolFiles, "graphics.json")))!.AsObject());
            // The rewritten exe carries HudOn, so a saved off choice is applied again; gamepad
            // mode is likewise reapplied to the fresh script and HUD.
            if (!hudScaling) SetHudScaling(game, false);
            if (gamepad) SetInput(game, true);
            // A parked copy of a network filter is deleted once the installed file already matches
            // this patch set's version.
            foreach (string name in NetworkMode.JacintoNetFiles)
            {
                string installed = Path.Combine(game, "Binaries", "Win64", name);
                string parked = Path.Combine(NetworkMode.ParkingDir(game), name);
                if (File.Exists(installed) && File.Exists(parked)
                    && entries.Any(e => Resolve(game, e.Path) == installed && e.After.Equals(Hash(installed), StringComparison.OrdinalIgnoreCase)))
                    File.Delete(parked);
            }
            if (offline) NetworkMode.Apply(game, "Offline");
            MultipatchBridge.ApplyHdCaps(game);
            if (wasMissing)
            {
                JsonNode identity = JsonNode.Parse(File.ReadAllText(IdentityPath(game)))!;
                // Launcher files are copied only when this process is not the installed copy.
                // Files the layout no longer uses are then removed, and the identity is rewritten
                // with the old shortcut path.
                if (!InstalledCopy(exeDir)) InstallLauncherFiles(game, exeDir);
                foreach (string retired in new[] { "Uninstall.bat", "Uninstall-Jacinto.ps1", Path.Combine("Launcher", "GoW3Jacinto_Launcher.dll"), Path.Combine("Launcher", "GoW3Jacinto_Launcher.deps.json"), Path.Combine("Launcher", "GoW3Jacinto_Launcher.runtimeconfig.json") })
                    if (File.Exists(Path.Combine(LayoutDir(game), retired))) File.Delete(Path.Combine(LayoutDir(game), retired));
                if (Directory.Exists(Path.Combine(LayoutDir(game), "Patcher"))) Directory.Delete(Path.Combine(LayoutDir(game), "Patcher"), true);
                WriteIdentity(game, "full", "Steam", identity["Shortcut"]?.GetValue<string>(), null);
            }
            log("Multipatch updated.");
        }
        finally { ReleasePatchset(source, exeDir); }
    }

    /// <summary>A folder that still says 1.1.2 without any trace of the launcher or a previous installation.</summary>
    internal static bool NamedOneOneTwo(string game) =>
        System.Text.RegularExpressions.Regex.IsMatch(game, @"(?<![\d.])1[._ ]1[._ ]2(?!\d)")
        && !File.Exists(IdentityPath(game)) && !File.Exists(Marker(game));

    /// <summary>Writes the primary display's resolution through Multipatch's own writer.</summary>
    private static void ApplyDisplay(string game, Action<string> log)
    {
        // No screen provider, no primary screen or a zero-width rectangle leaves the resolution
        // alone.
        var primary = SettingsEngine.Screens?.Invoke()?.FirstOrDefault(s => s.Primary);
        if (primary is not { } screen || screen.Right <= screen.Left) return;
        var (left, top, right, bottom, _) = screen;
        // A primary screen from (0,0) to (2560,1440) gives "2560x1440".
        string resolution = $"{right - left}x{bottom - top}";
        string file = Path.Combine(game, "tools", "multipatch", "_files", "graphics.json");
        JsonObject graphics = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        // The write is skipped when the file already holds that resolution, compared ignoring
        // case.
        if (string.Equals(graphics["Resolution"]?.GetValue<string>(), resolution, StringComparison.OrdinalIgnoreCase)) return;
        log("Display: " + resolution);
        graphics["Resolution"] = resolution;
        MultipatchBridge.ApplyGraphicsThroughMultipatch(game, graphics);
    }

    private static void InstallLauncherFiles(string game, string launcherSource)
    {
        string installed = Path.Combine(LayoutDir(game), "Launcher");
        Directory.CreateDirectory(Path.Combine(LayoutDir(game), "State"));
        // An empty Assembly.Location means a single-file bundle, so only the executable and those
        // of the two side files that exist are copied. Otherwise the whole source folder is copied
        // except the patch set.
        var sourceFiles = string.IsNullOrEmpty(typeof(MultipatchInstaller).Assembly.Location)
            ? new[] { Environment.ProcessPath!, Path.Combine(launcherSource, "GoW3Jacinto_Launcher.json"), Path.Combine(launcherSource, L.ExternalFile) }.Where(File.Exists)
            : Directory.EnumerateFiles(launcherSource, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != PatchsetName);
        foreach (string source in sourceFiles)
        {
            string target = Path.Combine(installed, Path.GetRelativePath(launcherSource, source));
            // Copying a file onto itself is skipped, as happens for a launcher already running
            // from the layout folder.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, true);
            // Off Windows the Unix permission bits, the execute bit among them, are carried over.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, File.GetUnixFileMode(source));
        }
    }

    private static string? CreateShortcut(string game)
    {
        string launcher = Path.Combine(LayoutDir(game), "Launcher", Path.GetFileName(Environment.ProcessPath!));
        // JACINTO_TEST_DESKTOP overrides the desktop folder; the Create option asks for the folder
        // to be made if it is missing.
        string? desktop = Environment.GetEnvironmentVariable("JACINTO_TEST_DESKTOP")
            ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.Create);
        if (string.IsNullOrEmpty(desktop)) return null;   // no visible Desktop
        Directory.CreateDirectory(desktop);
        // A shortcut failure is logged and yields null, so the installation still completes and
        // the identity records no shortcut.
        try { return DesktopShortcut.Create(desktop, launcher, "Gears of War 3 BriroVex"); }
        catch (Exception error) { LauncherDiagnostics.Error("Desktop shortcut failed", error); return null; }
    }

    private static void WriteIdentity(string game, string kind, string originalMode, string? shortcut, string? createdGraphics)
    {
        // Schema 3 is the only schema Uninstall accepts. Kind chooses how Uninstall undoes the
        // install, and OriginalMode is the network mode to return to. CreatedGraphicsJsonSHA256
        // lets Uninstall delete a created graphics.json only while it is unchanged.
        File.WriteAllText(IdentityPath(game), JsonSerializer.Serialize(new
        {
            Schema = 3, Kind = kind, game, OriginalMode = originalMode, Shortcut = shortcut,
            CreatedGraphicsJsonSHA256 = createdGraphics, Installed = DateTime.UtcNow.ToString("o"),
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void InstallLauncherOnly(string game, string launcherSource, Action<string> log, bool createShortcut)
    {
        log("Multi Patch Tool installation found. Only the launcher will be installed.");
        string files = Path.Combine(game, "Gears3_Multipatch_Tool", "_files");
        string? script = GameLayout.StartScript(game);
        var problems = new List<string>();
        // The checks run before any write and are reported together: start script present, backups
        // not empty, exe already patched, and Campaign setting readable.
        if (script is null) problems.Add("Gears3_Start_Game is missing.");
        string backups = Path.Combine(files, "Backups");
        if (!Directory.Exists(backups) || !Directory.EnumerateFiles(backups, "*", SearchOption.AllDirectories).Any())
            problems.Add("The Multipatch backups folder is empty.");
        // An exe still hashing to CleanExe means the tool never patched this game.
        if (Hash(Path.Combine(game, "Binaries", "Win64", "GearGame.exe")) == CleanExe) problems.Add("GearGame.exe is still unpatched.");
        string? campaign = null;
        try { campaign = NetworkMode.Read(game).Describe(); }
        catch (InvalidDataException) { problems.Add("Unsupported Multipatch version (Campaign setting not found)."); }
        if (problems.Count > 0)
            throw new UserActionException("Launcher-only installation refused. No files were changed. " + string.Join(" ", problems));

        string? createdGraphics = null;
        string graphics = Path.Combine(files, "graphics.json");
        // A missing graphics.json is built from the start script's launch line. For example,
        // "GearGame.exe -WINDOWED -VSYNC -ResX=1280 -ResY=720 -language=int" gives Fullscreen
        // false, VSync true, Resolution "1280x720" and Language "INT". Without a match the native
        // fullscreen defaults stay.
        if (!File.Exists(graphics))
        {
            var launch = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(script!),
                @"GearGame\.exe -(FULLSCREEN|WINDOWED) -(NOVSYNC|VSYNC) -ResX=(\d+) -ResY=(\d+) -language=([A-Za-z]{3})");
            var settings = new JsonObject { ["PlayerName"] = "", ["Language"] = "INT", ["Resolution"] = "native", ["Fullscreen"] = true, ["VSync"] = false };
            if (launch.Success)
            {
                settings["Fullscreen"] = launch.Groups[1].Value == "FULLSCREEN";
                settings["VSync"] = launch.Groups[2].Value == "VSYNC";
                settings["Resolution"] = launch.Groups[3].Value + "x" + launch.Groups[4].Value;
                settings["Language"] = launch.Groups[5].Value.ToUpperInvariant();
            }
            try { File.WriteAllText(graphics, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
            catch (UnauthorizedAccessException)
            { throw new UserActionException(@"Windows does not let the launcher write to the game folder, as in Program Files. Move the game to a folder such as C:\Games, or start the launcher as administrator. No files were changed."); }
            // The hash of the created file lets Uninstall remove it only while it is unchanged.
            createdGraphics = Hash(graphics);
        }

        InstallLauncherFiles(game, launcherSource);
        // The Campaign description read above is stored as the mode Uninstall returns to.
        WriteIdentity(game, "launcher-only", campaign, createShortcut ? CreateShortcut(game) : null, createdGraphics);
    }

    private static void Restore(string game, string patchset, Action<string> log)
    {
        (ZipArchive zip, Entry[] entries) = Open(patchset);
        using (zip)
        {
            // A missing index means no safety copies were made yet, as when an install failed
            // before writing originals.json.
            string index = Path.Combine(OriginalsDir(game), "originals.json");
            (string Path, string SHA256)[] originals = File.Exists(index)
                ? [.. JsonNode.Parse(File.ReadAllText(index))!.AsArray().Select(n => (Path: n!["Path"]!.GetValue<string>(), SHA256: n["SHA256"]!.GetValue<string>()))]
                : [];
            // Every safety copy is verified before any game file is touched, so a damaged copy
            // stops the restore with the game unchanged.
            foreach ((string relative, string hash) in originals)
            {
                string copy = Path.Combine(OriginalsDir(game), relative);
                if (!File.Exists(copy) || Hash(copy) != hash) throw new IOException("Safety copy failed verification: " + relative);
            }
            log($"Restoring {originals.Length} original file(s)...");
            foreach (var (relative, hash) in originals)
            {
                string target = Path.Combine(game, relative);
                // Only files that differ from their safety copy are copied back.
                if (!File.Exists(target) || Hash(target) != hash) CopyVerified(Path.Combine(OriginalsDir(game), relative), target, hash);
            }
            var kept = new HashSet<string>(originals.Select(c => c.Path), StringComparer.OrdinalIgnoreCase);
            // Deletes files the patch added and, when an index exists, patched files that have no
            // safety copy.
            foreach (Entry entry in entries.Where(e => e.Before is null || File.Exists(index)
                && !kept.Contains(Path.GetRelativePath(game, Resolve(game, e.Path)))))
            {
                string path = Resolve(game, entry.Path);
                if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            }
            // Removes temporary files left by interrupted writes in every folder the patch set
            // writes to.
            foreach (Entry entry in entries)
            {
                string? directory = Path.GetDirectoryName(Resolve(game, entry.Path));
                if (directory is not null && Directory.Exists(directory))
                    foreach (string partial in Directory.EnumerateFiles(directory, "*" + TempTag + "*"))
                        File.Delete(partial);
            }
            // No safety copies means there is nothing to prove yet.
            if (originals.Length > 0)
            {
                // With the copies back, the exe and script must hash to their clean values.
                // Otherwise this throws before the originals folder is deleted, so the copies are
                // kept.
                if (Hash(Path.Combine(game, "Binaries", "Win64", "GearGame.exe")) != CleanExe || Hash(NetworkMode.ScriptPath(game)) != CleanU)
                    throw new IOException("GearGame.exe or GearGame.u is still not the original Jacinto 1.1.1 file; the safety copies were kept.");
            }
        }
        string tools = Path.Combine(game, "tools");
        // Only after that proof are the patch tools and the safety copies deleted, each checked
        // for links first.
        foreach (string directory in new[] { Path.Combine(tools, "multipatch"), OriginalsDir(game) })
            if (Directory.Exists(directory))
            {
                AssertPlain(directory);
                DeleteTree(directory);
            }
        // tools itself is removed only when nothing else is left in it.
        if (Directory.Exists(tools) && !Directory.EnumerateFileSystemEntries(tools).Any()) Directory.Delete(tools);
        // The layout folder goes only when no identity file is left, and not while this process
        // runs from it.
        if (Directory.Exists(LayoutDir(game)) && !File.Exists(IdentityPath(game))) RemoveLayoutExceptRunning(game);
        // The marker is deleted last, once everything before it has succeeded.
        if (File.Exists(Marker(game))) File.Delete(Marker(game));
        MultipatchBridge.ApplyHdCaps(game);
    }

    /// <summary>Removes the installed copy except when this very process is running it.</summary>
    private static void RemoveLayoutExceptRunning(string game)
    {
        // AppContext.BaseDirectory ends with a separator, so it is trimmed before the prefix test
        // against the layout folder.
        if (Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory).StartsWith(LayoutDir(game), StringComparison.OrdinalIgnoreCase))
            return;
        DeleteTree(LayoutDir(game));
    }

    /// <summary>Directory.Delete with read-only flags cleared first (Windows refuses otherwise).</summary>
    internal static void DeleteTree(string directory)
    {
        // Clears read-only on every file and folder below, and on the folder itself, before the
        // recursive delete.
        foreach (string item in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
            File.SetAttributes(item, File.GetAttributes(item) & ~FileAttributes.ReadOnly);
        File.SetAttributes(directory, File.GetAttributes(directory) & ~FileAttributes.ReadOnly);
        Directory.Delete(directory, true);
    }

    internal static void Uninstall(string game, Action<string> log)
    {
        game = Path.TrimEndingDirectorySeparator(Path.GetFullPath(game));
        if (GameLayout.GameRunning()) throw new UserActionException("Close the game before uninstalling.");
        // Reading the identity throws when it is missing, before anything is changed.
        JsonNode identity = JsonNode.Parse(File.ReadAllText(IdentityPath(game)))!;
        if (identity["Schema"]?.GetValue<int>() != 3)
            throw new UserActionException("This installation was made by an older package. Use its BriroVex\\Uninstall.bat.");
        // A full install is undone by Restore, using the patch set kept under the layout folder.
        if (identity["Kind"]!.GetValue<string>() == "full") Restore(game, InstalledPatchset(game), log);
        else
        {
            string? originalMode = identity["OriginalMode"]?.GetValue<string>();
            // A launcher-only install returns to its recorded network mode, with LAN mapped to
            // Steam.
            if (originalMode is "Steam" or "Offline" or "LAN")
                NetworkMode.Apply(game, originalMode == "LAN" ? "Steam" : originalMode);
            // After a LAN return, each filter file is deleted where it equals its Steam source
            // copy.
            if (originalMode == "LAN")
                foreach (string name in NetworkMode.JacintoNetFiles)
                {
                    string file = Path.Combine(game, "Binaries", "Win64", name);
                    string? source = NetworkMode.SteamSource(game, name);
                    if (File.Exists(file) && source is not null && Hash(source) == Hash(file)) File.Delete(file);
                }
            string? createdHash = identity["CreatedGraphicsJsonSHA256"]?.GetValue<string>();
            string graphics = Path.Combine(game, "Gears3_Multipatch_Tool", "_files", "graphics.json");
            // A graphics.json this launcher created is deleted only when its hash still equals the
            // recorded one.
            if (createdHash is not null && File.Exists(graphics) && Hash(graphics) == createdHash) File.Delete(graphics);
        }
        string? shortcut = identity["Shortcut"]?.GetValue<string>();
        // The shortcut, DXVK files, audio command file and launcher-made game executable are then
        // removed where they exist.
        if (!string.IsNullOrEmpty(shortcut) && File.Exists(shortcut)) File.Delete(shortcut);
        Dxvk.Remove(game);
        string audioCommands = Path.Combine(game, "Binaries", "Gears3_Audio.txt");
        if (File.Exists(audioCommands)) File.Delete(audioCommands);
        string own = GameRunner.GameExecutable(game, false);
        if (File.Exists(own)) File.Delete(own);

        // The identity goes first, so a folder left behind counts as leftover for
        // RemoveLeftoverLayout.
        File.Delete(IdentityPath(game));
        foreach (string file in Directory.EnumerateFiles(LayoutDir(game))) File.Delete(file);
        ScheduleLayoutRemoval(game);
        log("Uninstall complete.");
    }

    private static void ScheduleLayoutRemoval(string game)
    {
        string own = LayoutDir(game);
        // From outside the layout the whole tree is deleted at once.
        if (!Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory).StartsWith(own, StringComparison.OrdinalIgnoreCase))
        {
            DeleteTree(own);
            return;
        }
        // From inside it, every file that can be deleted is; files still in use stay for
        // RemoveLeftoverLayout on a later launch.
        foreach (string file in Directory.EnumerateFiles(own, "*", SearchOption.AllDirectories))
        {
            try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { /* left for the next launch to remove */ }
        }
    }

    /// <summary>After an uninstall, the still-running launcher keeps its own copy until it exits;
    /// the next launch must finish removing a folder that no longer holds an installation.</summary>
    internal static void RemoveLeftoverLayout(string game)
    {
        string layout = LayoutDir(game);
        // Returns when there is nothing to remove, when an installation or unfinished install
        // still owns the folder, or when this process runs from it.
        if (!Directory.Exists(layout) || File.Exists(IdentityPath(game)) || File.Exists(Marker(game))) return;
        if (Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory).StartsWith(layout, StringComparison.OrdinalIgnoreCase))
            return;
        // Failures are logged and left for a later launch rather than thrown.
        try
        {
            DeleteTree(layout);
            LauncherDiagnostics.Info("Removed the launcher folder an uninstall left behind: " + layout);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { LauncherDiagnostics.Info("Leftover launcher folder not removed yet: " + error.Message); }
    }

    /// <summary>Hashes every patched non-text file and returns the ones damaged on disk, using the
    /// installer's own record (no second source of truth). GearGame.u is hashed as its Steam form;
    /// text files carry the user's own settings and are skipped.</summary>
    internal static List<Entry> Verify(string game, Action<int, int>? progress = null)
    {
        (ZipArchive zip, Entry[] entries) = Open(InstalledPatchset(game));
        using (zip)
        {
            // Only non-text entries are checked, so the count passed to progress excludes text
            // files.
            Entry[] checkable = entries.Where(e => !IsText(e.Path)).ToArray();
            var damaged = new List<Entry>();
            for (int index = 0; index < checkable.Length; index++)
            {
                // progress gets a 1-based index and the total, such as (1, 40) before the first of
                // 40 files.
                progress?.Invoke(index + 1, checkable.Length);
                Entry entry = checkable[index];
                string target = Resolve(game, entry.Path);
                if (!File.Exists(target))
                {
                    // A removed packaged filter is a supported uninstall choice, not damage. A
                    // modified or unknown file still fails as damaged.
                    if (!NetworkMode.JacintoNetFiles.Contains(Path.GetFileName(target), StringComparer.OrdinalIgnoreCase)) damaged.Add(entry);
                    continue;
                }
                // The script is hashed in its Steam form, so a different network mode does not
                // count as damage.
                string actual = Path.GetFileName(target).Equals("GearGame.u", StringComparison.OrdinalIgnoreCase)
                    ? NetworkMode.HashAsSteam(target)
                    : Hash(target);
                // Second accepted hash: the clean hash for the HUD. For the large subtitle font it
                // is the extra Chinese 2x blob's hash, since WriteFonts can put that font there.
                string? alternate = entry.Path.Equals(HudPath, StringComparison.OrdinalIgnoreCase) ? entry.Before
                    : Path.GetFileName(target).Equals(SubtitleFonts.BigFile, StringComparison.OrdinalIgnoreCase)
                        ? BlobHash(zip, "extra/WarfareFonts2x_cn.upk") : null;
                // A gamepad HUD is recognised by applying CopyGuid with the clean original; when
                // the result hashes to the clean value, it counts as the clean HUD.
                if (entry.Path.Equals(HudPath, StringComparison.OrdinalIgnoreCase) && File.Exists(HudOriginal(game)))
                {
                    byte[] stock = File.ReadAllBytes(target);
                    InputProfile.CopyGuid(File.ReadAllBytes(HudOriginal(game)), stock);
                    if (Convert.ToHexString(SHA256.HashData(stock)).Equals(entry.Before, StringComparison.OrdinalIgnoreCase))
                        actual = entry.Before!;
                }
                // With HUD scaling off, HudOn is written into an in-memory copy of the exe before
                // hashing, so either setting matches the patched hash.
                if (Path.GetFileName(target).Equals("GearGame.exe", StringComparison.OrdinalIgnoreCase) && !UsesHudScaling(game))
                {
                    byte[] uncapped = File.ReadAllBytes(target);
                    HudOn.CopyTo(uncapped, HudHook);
                    actual = Convert.ToHexString(SHA256.HashData(uncapped));
                }
                // An entry is damaged only when neither the result hash nor the alternate matches.
                if (!actual.Equals(entry.After, StringComparison.OrdinalIgnoreCase)
                    && !actual.Equals(alternate, StringComparison.OrdinalIgnoreCase)) damaged.Add(entry);
            }
            return damaged;
        }
    }

    /// <summary>Restores damaged files from their own safety copies and verifies each result.</summary>
    internal static void Repair(string game, IEnumerable<Entry> damaged, Action<string> log)
    {
        if (GameLayout.GameRunning()) throw new UserActionException("Close the game before repairing.");
        // Network mode, HUD scaling and input mode are read before any rewrite and reapplied after
        // it.
        bool offline = NetworkMode.Read(game).Describe() == "Offline";
        bool hudScaling = UsesHudScaling(game);
        bool gamepad = UsesGamepad(game);
        (ZipArchive zip, _) = Open(InstalledPatchset(game));
        using (zip)
        {
            foreach (Entry entry in damaged)
            {
                log("Repairing " + Path.GetFileName(entry.Path));
                string? original = entry.Before is null ? null : Path.Combine(OriginalsDir(game), Path.GetRelativePath(game, Resolve(game, entry.Path)));
                // A delta needs its safety copy as base; a whole-file entry does not.
                if (entry.Delta && (original is null || !File.Exists(original)))
                    throw new FileNotFoundException("The safety copy needed for the repair is missing.", original);
                string target = Resolve(game, entry.Path);
                // The damaged file is deleted first, with read-only cleared, so WriteEntry always
                // writes it anew.
                if (File.Exists(target)) { File.SetAttributes(target, FileAttributes.Normal); File.Delete(target); }
                WriteEntry(zip, entry, game, original);
            }
        }
        // A repaired file is its stock packaged original again; put the chosen settings back on it.
        if (!hudScaling && CanSwitchHud(game)) SetHudScaling(game, false);
        if (gamepad && CanSwitchInput(game)) SetInput(game, true);
        if (offline) NetworkMode.Apply(game, "Offline");
    }

    internal static int? RunCommand(string[] args)
    {
        try
        {
            // Maintainer-only build step: split an extracted Multi Patch Tool into a `.jcpatch`
            // against its clean original.
            if (args.Length >= 4 && args[0] == "--build-patchset")
                return BuildPatchset(args[1], args[2], args[3], args.Length > 4 ? args[4] : null);
            // No arguments, or an unrecognised first argument, returns null: no command was
            // handled.
            if (args.Length == 0) return null;
            string exeDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            // The game folder comes from args[1] when given, otherwise from detection around the
            // binary's folder. --input and --hud read their choice from args[2].
            string game = args.Length > 1 ? args[1] : GameLayout.ResolveGameDir(exeDir)
                ?? throw new DirectoryNotFoundException("Game installation was not detected.");
            switch (args[0])
            {
                case "--install":
                    // The patch set found beside the binary or extracted is released in finally,
                    // whether Install succeeds or not.
                    string source = FindPackagedPatchset(exeDir)
                        ?? throw new FileNotFoundException("multipatch.jcpatch was not found next to the launcher.");
                    try { Console.WriteLine(Install(game, source, exeDir, Console.WriteLine)); }
                    finally { ReleasePatchset(source, exeDir); }
                    return 0;
                case "--uninstall":
                    Uninstall(game, Console.WriteLine);
                    return 0;
                case "--upgrade":
                    Upgrade(game, exeDir, Console.WriteLine);
                    return 0;
                case "--input":
                    SetInput(game, args[2] == "gamepad");
                    return 0;
                case "--hud":
                    SetHudScaling(game, args[2] == "on");
                    return 0;
                case "--verify":
                    List<Entry> found = Verify(game);
                    foreach (Entry entry in found) Console.WriteLine("Damaged: " + entry.Path);
                    Console.WriteLine($"{found.Count} damaged file(s).");
                    // Exit code 3 means damage was found; 0 means none.
                    return found.Count == 0 ? 0 : 3;
                case "--repair":
                    // Repair rewrites whatever a fresh Verify reports.
                    Repair(game, Verify(game), Console.WriteLine);
                    return 0;
            }
        }
        catch (Exception error)
        {
            // Any failure is logged and reported with exit code 2.
            LauncherDiagnostics.Error(args[0] + " failed", error);
            Console.Error.WriteLine(error.Message);
            return 2;
        }
        return null;
    }
}
