using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriroVex;

// The launcher has no installer and no client: it is one self-contained
// executable, so a new version is simply replaced in place. The check goes
// against the published releases of its repository and skips whatever
// GitHub says is a draft or a pre-release.
internal static class LauncherUpdate
{
    // The launcher's own repository.
    internal const string Repository = "ObbeNor/GOW3_BriroVex";

    // Which build of this machine. RuntimeIdentifier defaults to the CPU of
    // the machine doing the compilation, so the architecture is read from
    // the running process - an arm64 machine gets its own build.
    private static string Platform =>
        (OperatingSystem.IsWindows() ? "Windows"
         : OperatingSystem.IsMacOS() ? "macOS" : "Linux")
        + (RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "_arm64" : "_x64");

    /// <summary>
    /// With no version on the assembly, 0.0 is used, so any published release counts as newer.
    /// </summary>
    internal static Version Current =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    private static HttpClient Client()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent
            .ParseAdd("GoW3BriroVex/" + Current);
        return client;
    }

    internal sealed record Release(
        Version Version, string Notes, string? AssetUrl, string? SumsUrl,
        string AssetName, string? PatchUrl = null, string? PatchSumUrl = null);

    // A release without this platform's zip reads as no release at all: the
    // launcher then keeps running instead of arguing with the updater.
    internal static Release? Parse(string json)
    {
        var node = JsonNode.Parse(json)!;
        var tag = node["tag_name"]?.GetValue<string>();
        // A tag like "v1.4.2-beta" parses as 1.4.2. A tag with only a major number, such as "v2",
        // fails Version.TryParse and yields no release.
        if (tag is null || !Version.TryParse(
                tag.TrimStart('v', 'V').Split('-')[0], out var version)
            || node["draft"]?.GetValue<bool>() == true
            || node["prerelease"]?.GetValue<bool>() == true)
            return null;
        // The asset name keeps the raw tag, including its leading "v".
        var asset = $"Gears3_Multipatch_Launcher_{tag}_{Platform}.zip";
        return new Release(version,
            node["body"]?.GetValue<string>() ?? "",
            Find(node, asset),
            Find(node, "SHA256SUMS.txt"),
            asset,
            Find(node, MultipatchInstaller.PatchsetName),
            Find(node, "multipatch.jcpatch.sha256"));
    }

    // Offline or rate-limited, a launcher that then stops is worse than one
    // that simply does not check this time.
    internal static async Task<Release?> LatestAsync()
    {
        // JACINTO_RELEASES_URL replaces the releases endpoint when set.
        var url = Environment.GetEnvironmentVariable("JACINTO_RELEASES_URL")
            ?? $"https://api.github.com/repos/{Repository}/releases/latest";
        try
        {
            using var client = Client();
            return Parse(await client.GetStringAsync(url));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                      or JsonException)
        {
            LauncherDiagnostics.Info($"Update check skipped: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Both the zip and the checksum list must exist; without a checksum no update is offered.
    /// </summary>
    internal static bool IsNewer(Release release) =>
        release.Version > Current && release.AssetUrl is not null
                                   && release.SumsUrl is not null;

    // Download, check, unpack into a folder beside this launcher's own and
    // start the incoming executable. The running binary cannot be exchanged
    // under itself, so the switch happens once it has exited: the incoming
    // launcher copies what is left from --finish-update over this folder and
    // restarts from there.
    internal static async Task DownloadAndStartAsync(
        Release release, string exeDir, Action<int> progress)
    {
        using var client = Client();
        // This client also fetches the archive and patch data, hence the longer limit.
        client.Timeout = TimeSpan.FromMinutes(20);
        // For an exeDir of /opt/Launcher this gives /opt/Launcher.update and
        // /opt/Launcher.update.zip.
        var incoming = Path.Combine(Path.GetDirectoryName(exeDir)!,
            Path.GetFileName(exeDir) + ".update");
        var zip = incoming + ".zip";

        var sums = await client.GetStringAsync(release.SumsUrl);
        // Lines in sha256sum form, "hash  name" or "hash *name", give exactly two tokens. Trim
        // drops a trailing \r. A line with any other token count is ignored.
        var expected = sums.Split('\n').Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(p => p.Length == 2 && p[1].TrimStart('*') == release.AssetName)?[0]
            ?? throw new InvalidDataException($"The release has no checksum for {release.AssetName}.");

        using (var response = await client.GetAsync(release.AssetUrl!, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var net = await response.Content.ReadAsStreamAsync();
            await using var file = File.Create(zip);
            var buffer = new byte[65536];
            long done = 0;
            int n;
            while ((n = await net.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, n));
                done += n;
                // Progress is reported only when Content-Length is known. done * 100 is computed
                // in long.
                if (total > 0) progress((int)(done * 100 / total));
            }
        }

        string actual;
        await using (var f = File.OpenRead(zip))
        {
            actual = Convert.ToHexString(await SHA256.HashDataAsync(f));
        }
        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            // The unverified archive is removed before failing, so it is never unpacked.
            File.Delete(zip);
            throw new InvalidDataException("The downloaded update failed its SHA-256 check.");
        }

        // ExtractToDirectory does not overwrite, so leftovers from an earlier attempt are removed
        // first.
        if (Directory.Exists(incoming)) Directory.Delete(incoming, true);
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, incoming);
        File.Delete(zip);

        // The package nests its files in one folder with the platform's full
        // name; the exe we start is read from where it actually landed.
        var exe = new[] { PackageExe, Path.GetFileName(Environment.ProcessPath)! }
            .Select(name => Directory.EnumerateFiles(incoming, name, SearchOption.AllDirectories)
                .FirstOrDefault()).FirstOrDefault(found => found is not null)
            ?? throw new InvalidDataException("The update holds no launcher.");
        // A package that nests everything in one subfolder, an updater
        // artifact that got its folder compressed itself, or a package that
        // carries the build folder's very name: once the archive is done the
        // executable sits directly in the update folder either way.
        var folder = Path.GetDirectoryName(exe);
        // This lifts the folder that holds the exe up to be the update folder itself. For example,
        // incoming/X_Windows_x64/GoW3Jacinto_Launcher.exe becomes
        // incoming/GoW3Jacinto_Launcher.exe. Anything beside that nested folder is discarded.
        if (folder is not null && !string.Equals(folder, incoming, StringComparison.OrdinalIgnoreCase))
        {
            var lift = incoming + ".lift";
            Directory.Move(folder, lift);
            Directory.Delete(incoming, true);
            Directory.Move(lift, incoming);
            exe = Path.Combine(incoming, Path.GetFileName(exe));
        }

        // The multipatch inside the launcher is a fallback; a release that
        // carries its own newer one is laid down over it.
        if (release.PatchUrl is not null && release.PatchSumUrl is not null)
        {
            var patch = await client.GetByteArrayAsync(release.PatchUrl);
            // The first whitespace-separated token of the .sha256 file is the expected hash.
            var expectedSum = (await client.GetStringAsync(release.PatchSumUrl))
                .Split(' ', '\n', '\r')[0];
            var actualSum = Convert.ToHexString(SHA256.HashData(patch));
            if (!actualSum.Equals(expectedSum, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded patch data failed its SHA-256 check.");
            await File.WriteAllBytesAsync(
                Path.Combine(incoming, MultipatchInstaller.PatchsetName), patch);
        }

        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe)
                | UnixFileMode.UserExecute);

        var start = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = incoming,
        };
        // ArgumentList passes each entry as one argument, so paths with spaces need no quoting.
        foreach (var argument in new[]
                 {
                     "--finish-update",
                     Environment.ProcessId.ToString(
                         System.Globalization.CultureInfo.InvariantCulture),
                     Environment.ProcessPath!,
                 })
            start.ArgumentList.Add(argument);
        System.Diagnostics.Process.Start(start)?.Dispose();
    }

    // The launcher executable this platform's release carries inside its
    // update package.
    private static string PackageExe =>
        "GoW3Jacinto_Launcher" + (OperatingSystem.IsWindows() ? ".exe" : "");

    // Exchanging the running launcher's own executable is the problem the
    // whole updater exists to solve. Once this process exits, the incoming
    // build's executable takes the running one's place in the old folder,
    // brings along whatever else the new build brought, and restarts from
    // there: the new executable stays the one thing that is running.
    private static void FinishSwap(int oldProcess, string oldLauncher)
    {
        try
        {
            try
            {
                // GetProcessById throws ArgumentException once the old process has already exited,
                // so there is nothing to wait for. Otherwise the wait is capped at 30 s and the
                // swap proceeds either way.
                using var process = System.Diagnostics.Process.GetProcessById(oldProcess);
                process.WaitForExit(30000);
            }
            catch (ArgumentException)
            {
            }

            // A directory may be passed instead of a file; the package executable inside it is
            // then the target.
            if (Directory.Exists(oldLauncher))
                oldLauncher = Path.Combine(oldLauncher, PackageExe);

            // The running executable holds its own file open, so the exchange
            // keeps the old one under another name instead of deleting it.
            var oldFolder = Path.GetDirectoryName(oldLauncher)!;
            // BaseDirectory ends with a separator; trimming it lets Cleanup's EndsWith(".update")
            // match this path and keeps GetRelativePath results free of a leading separator.
            var incomingFolder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            static string BackupName(string target) => target + ".old";
            var backup = BackupName(oldLauncher);
            if (File.Exists(oldLauncher))
            {
                // Until the old process has really let go of its file, the rename fails. Attempts
                // 0 to 19 sleep 500 ms and retry, so about 10 s in all. The 21st failure escapes
                // to the outer catch and is logged.
                for (var attempt = 0;; attempt++)
                {
                    try
                    {
                        File.Move(oldLauncher, backup, true);
                        break;
                    }
                    catch (Exception e) when ((e is IOException or UnauthorizedAccessException)
                                              && attempt < 20)
                    {
                        Thread.Sleep(500);
                    }
                }
            }

            try
            {
                // The running executable is copied, not moved, because it is in use.
                File.Copy(Environment.ProcessPath!, oldLauncher, true);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(oldLauncher,
                        File.GetUnixFileMode(Environment.ProcessPath!));
            }
            catch
            {
                // If the copy fails, the renamed original is put back so the old folder still
                // holds a runnable launcher before the error is rethrown.
                if (File.Exists(backup)) File.Move(backup, oldLauncher, true);
                throw;
            }

            foreach (var file in Directory.EnumerateFiles(incomingFolder, "*", SearchOption.AllDirectories))
            {
                // The running executable was already copied over the old one above. A file named
                // GoW3Jacinto_Launcher.json in the old folder is never overwritten.
                if (string.Equals(file, Environment.ProcessPath,
                        StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(file) == "GoW3Jacinto_Launcher.json")
                    continue;
                var target = Path.Combine(oldFolder, Path.GetRelativePath(incomingFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }

            var start = new System.Diagnostics.ProcessStartInfo(oldLauncher)
            {
                UseShellExecute = false,
                WorkingDirectory = oldFolder,
            };
            start.ArgumentList.Add("--cleanup-update");
            start.ArgumentList.Add(incomingFolder);
            System.Diagnostics.Process.Start(start)?.Dispose();
        }
        catch (Exception e)
        {
            LauncherDiagnostics.Error("Launcher update could not be finished", e);
        }
    }

    internal static bool FinishIfRequested(string[] args)
    {
        if (args.Length == 3 && args[0] == "--finish-update")
        {
            // Returning true tells the caller this process only performed the swap.
            FinishSwap(int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture), args[2]);
            return true;
        }
        if (args.Length == 2 && args[0] == "--cleanup-update")
        {
            Cleanup(args[1]);
            // Cleanup returns false so the restarted launcher goes on running normally.
            return false;
        }
        return false;
    }

    // The new build owns this folder by now, the old argument path only
    // matters until its owner exits.
    private static void Cleanup(string updateFolder)
    {
        try
        {
            // This gives the swapping process time to exit and release the update folder's files.
            Thread.Sleep(1000);
            // Only a folder ending in ".update" is removed, so an arbitrary argument cannot delete
            // some other directory.
            if (Directory.Exists(updateFolder) && updateFolder.EndsWith(".update",
                    StringComparison.OrdinalIgnoreCase))
                Directory.Delete(updateFolder, true);
            // This removes the backup FinishSwap left beside this executable.
            if (File.Exists(Environment.ProcessPath + ".old"))
                File.Delete(Environment.ProcessPath + ".old");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LauncherDiagnostics.Info($"Update leftovers kept: {e.Message}");
        }
    }

    /// <summary>
    /// This returns null when no asset carries that exact name.
    /// </summary>
    private static string? Find(JsonNode release, string wanted) =>
        release["assets"]?.AsArray()
            .FirstOrDefault(a => a?["name"]?.GetValue<string>() == wanted)?
            ["browser_download_url"]?.GetValue<string>();
}
