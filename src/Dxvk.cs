/*
 * Installs and removes DXVK's 64-bit Direct3D 9 library in the game's Binaries/Win64 folder.
 * InstallAsync downloads the release archive, checks its SHA-256 against a fixed value and hands
 * it to Extract. Extract writes the one library entry to a temporary file, checks that file's hash
 * too, then moves it into place. The library's hash is what marks a d3d9.dll as this launcher's
 * own, so Installed and Remove both ignore any other file of that name.
 */
using System;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace BriroVex;

/// <summary>
///     DXVK's Direct3D 9 library in the game folder, offered on Windows outside Wine.
/// </summary>
internal static class Dxvk
{
    internal const string Version = "3.1.1";
    private const string Download =
        "https://github.com/doitsujin/dxvk/releases/download/v3.1.1/dxvk-3.1.1.tar.gz";
    private const string ArchiveHash =
        "40565B4A724AADC4433FA4E010B4B23916D9B1F1BAEEE64E17186DB94F54E608";
    private const string DllHash =
        "C126316F7478EAFF1AD8087702EDA5930F2400187B9C8B3592219C34F6632780";

    private static string Dll(string gameDir) => Path.Combine(gameDir, "Binaries", "Win64", "d3d9.dll");

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// A d3d9.dll whose hash differs counts as not installed, so Remove leaves it in place.
    /// </summary>
    internal static bool Installed(string gameDir) => File.Exists(Dll(gameDir)) && Hash(Dll(gameDir)) == DllHash;
    internal static bool Offered => OperatingSystem.IsWindows() && !GameRunner.InsideWine;

    /// <summary>
    ///     Downloads and verifies DXVK, then places its 64-bit library in the game folder.
    ///     Never overwrites another file of that name.
    /// </summary>
    internal static async Task InstallAsync(string gameDir)
    {
        if (GameLayout.GameRunning())
        {
            throw new UserActionException("Close the game first.");
        }
        string target = Dll(gameDir);
        // An already matching library makes a repeat install a no-op, and any other file stops the
        // install before anything is downloaded.
        if (File.Exists(target))
        {
            if (Hash(target) == DllHash)
            {
                return;
            }
            throw new UserActionException("Another d3d9.dll is already in the game folder; it was left alone.");
        }

        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GoW3BriroVex");
        byte[] archive = await client.GetByteArrayAsync(Download);
        if (Convert.ToHexString(SHA256.HashData(archive)) != ArchiveHash)
        {
            throw new InvalidDataException("The DXVK download failed verification.");
        }
        Extract(archive, target);
    }

    internal static void Extract(byte[] archive, string target)
    {
        using var gzip = new GZipStream(new MemoryStream(archive), CompressionMode.Decompress);
        using var tar = new TarReader(gzip);
        while (tar.GetNextEntry() is { } entry)
        {
            if (entry.Name != "dxvk-3.1.1/x64/d3d9.dll" || entry.DataStream == null)
            {
                continue;
            }
            // The temporary file sits beside the target so the final move stays in one folder, and
            // it is deleted when its hash fails.
            string temporary = target + ".jacinto-tmp";
            using (var file = File.Create(temporary))
            {
                entry.DataStream.CopyTo(file);
            }
            if (Hash(temporary) != DllHash)
            {
                File.Delete(temporary);
                throw new InvalidDataException("The DXVK library failed verification.");
            }
            // File.Move without an overwrite flag throws if a d3d9.dll appeared after the check in
            // InstallAsync, so another file is still not replaced.
            File.Move(temporary, target);
            return;
        }
        // Reached when the archive ends without the expected entry.
        throw new InvalidDataException("The DXVK download holds no 64-bit library.");
    }

    internal static void Remove(string gameDir)
    {
        if (GameLayout.GameRunning())
        {
            throw new UserActionException("Close the game first.");
        }
        if (Installed(gameDir))
        {
            File.Delete(Dll(gameDir));
        }
    }
}
