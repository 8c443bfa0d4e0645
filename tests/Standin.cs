using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroVex.Tests;

/// <summary>
/// The tests' surroundings: a HOME, logs, settings transactions and documents of their own, the
/// stand-ins of stubs/ first on PATH, and stand-in games laid out by stubs/standin.py.
/// </summary>
internal static class Standin
{
    /// <summary>
    /// The process id keeps separate test runs from sharing a root.
    /// </summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "brirovex-tests-" + Environment.ProcessId);
    internal static readonly string Repo = FindRepo();
    internal static readonly string ExeDir = FileLocations.ExeDir;
    internal static string Documents => Path.Combine(Root, "docs");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        // At exit, deletion is best effort: an IOException is swallowed so a busy file does not
        // fail shutdown.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        };
        // A null value removes the variable, so the host's XDG folders, display and do-not-track
        // setting cannot reach the tests.
        var values = new Dictionary<string, string?>
        {
            ["HOME"] = Path.Combine(Root, "home"),
            ["XDG_DATA_HOME"] = null,
            ["XDG_CONFIG_HOME"] = null,
            ["XDG_DESKTOP_DIR"] = null,
            ["XDG_RUNTIME_DIR"] = Path.Combine(Root, "run"),
            ["PATH"] = Path.Combine(Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
            ["JACINTO_LOG_DIR"] = Path.Combine(Root, "logs"),
            ["JACINTO_SETTINGS_TRANSACTION_ROOT"] = Path.Combine(Root, "transactions"),
            ["JACINTO_SETTINGS_DOCUMENTS"] = Documents,
            ["JACINTO_TEST_DESKTOP"] = Path.Combine(Root, "desktop"),
            ["XDG_OPEN_RECORD"] = Path.Combine(Root, "xdg-open.log"),
            ["STANDIN_GAME_SECONDS"] = "2",
            ["DISPLAY"] = null,
            ["DO_NOT_TRACK"] = null,
        };
        // Five service key and address variables are removed as well, so the launcher runs without
        // them.
        foreach (var name in new[] { "JACINTO_SENTRY_DSN", "JACINTO_APTABASE_KEY", "JACINTO_APTABASE_URL", "JACINTO_PRESENCE_URL", "JACINTO_RELEASES_URL" })
            values[name] = null;
        foreach (var (name, value) in values) Environment.SetEnvironmentVariable(name, value);
        Directory.CreateDirectory(Path.Combine(Root, "run"));
        // Reading PatchSet.Value builds the patch set here, during initialization. It is then
        // copied beside the launcher under the installer's expected name, replacing any earlier
        // copy.
        File.Copy(PatchSet.Value, Path.Combine(ExeDir, MultipatchInstaller.PatchsetName), true);
    }

    private static string FindRepo()
    {
        // Walks up from the test binaries until a folder holding stubs/standin.py is found;
        // passing the filesystem root throws.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "standin.py"))) return dir.FullName;
        throw new DirectoryNotFoundException("stubs/standin.py was not found above the tests.");
    }

    /// <summary>A new folder laid out by stubs/standin.py: clean, patched, tool, fonts or steam-home.</summary>
    internal static string Make(string kind, string? target = null)
    {
        // Without a target, a folder such as clean-1a2b3c4d is named under Root, using the first
        // eight hex digits of a new Guid.
        target ??= Path.Combine(Root, kind + "-" + Guid.NewGuid().ToString("N")[..8]);
        var (code, output) = Run("python3", [Path.Combine(Repo, "stubs", "standin.py"), kind, target]);
        // A nonzero exit fails the test with the script's combined output as the message.
        Assert.True(code == 0, output);
        return target;
    }

    /// <summary>The patch set built from the stand-in clean, patched and fonts folders, once.</summary>
    internal static readonly Lazy<string> PatchSet = new(() =>
    {
        string output = Path.Combine(Root, "multipatch.jcpatch");
        // The program is run with --build-patchset over fresh clean, patched and fonts folders.
        // Lazy ensures this happens at most once per process.
        var (code, text) = Launch("--build-patchset", Make("clean"), Make("patched"), output, Make("fonts"));
        Assert.True(code == 0, text);
        return output;
    });

    /// <summary>A stand-in game with the Multipatch installed by the launcher.</summary>
    internal static string InstalledGame()
    {
        string game = Make("clean");
        // The installer's progress reports are ignored, and no desktop shortcut is created.
        MultipatchInstaller.Install(game, PatchSet.Value, ExeDir, _ => { }, createShortcut: false);
        return game;
    }

    /// <summary>Writes the launcher's settings beside it, as a user would.</summary>
    internal static LauncherConfig Settings(Action<LauncherConfig>? change = null)
    {
        // Both flags are set first, and the caller's change may then override them before the
        // config is saved.
        var config = new LauncherConfig { TelemetryNoticeShown = true, HideSetupGuide = true };
        change?.Invoke(config);
        config.Save(ExeDir);
        return config;
    }

    /// <summary>What the xdg-open stand-in was asked to open so far.</summary>
    internal static string Opened => File.Exists(Path.Combine(Root, "xdg-open.log")) ? File.ReadAllText(Path.Combine(Root, "xdg-open.log")) : "";

    /// <summary>
    /// Uppercase hex SHA-256 of the whole file, used only for equality checks.
    /// </summary>
    internal static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Runs the program's own entry point, as a command line does, with its console output.</summary>
    internal static (int Code, string Output) Launch(params string[] args)
    {
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        // Stdout and stderr share one writer. Invoke passes args as the single string-array
        // argument, and the int cast requires Main to return an exit code. The finally block
        // restores both streams even if the entry point throws.
        try { return ((int)typeof(Program).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString()); }
        finally { Console.SetOut(stdout); Console.SetError(stderr); }
    }

    /// <summary>Runs a program to its end, with its output and errors together.</summary>
    internal static (int Code, string Output) Run(string program, IEnumerable<string> args, Dictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is drained, so neither pipe can fill and
        // stall the child. Errors are appended after output rather than interleaved.
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + errors.Result);
    }

    /// <summary>A free local port for a stand-in server.</summary>
    internal static int FreePort()
    {
        // Port 0 asks the OS for a free port; the listener is stopped at once so the server can
        // bind it.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts stubs/server.py on a free port; disposing stops it.</summary>
    internal sealed class Server : IDisposable
    {
        private readonly Process process;
        internal readonly int Port = FreePort();
        internal readonly string Record = Path.Combine(Root, "server-" + Guid.NewGuid().ToString("N")[..8] + ".jsonl");
        internal readonly string Releases = Directory.CreateDirectory(Path.Combine(Root, "releases-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        internal string Url => "http://127.0.0.1:" + Port;

        internal Server()
        {
            // The server receives the port, the record file and the releases folder on its command
            // line.
            var start = new ProcessStartInfo("python3", [Path.Combine(Repo, "stubs", "server.py"), "--port", Port.ToString(), "--record", Record, "--releases", Releases]);
            process = Process.Start(start)!;
            // The constructor polls by connecting every 100 ms until the server accepts. After ten
            // seconds the exception filter turns false, and the SocketException propagates out of
            // the constructor.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try { using var client = new System.Net.Sockets.TcpClient("127.0.0.1", Port); return; }
                catch (System.Net.Sockets.SocketException) when (DateTime.UtcNow < deadline) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Returns an empty string until the server has written its first record.
        /// </summary>
        internal string Recorded => File.Exists(Record) ? File.ReadAllText(Record) : "";

        public void Dispose()
        {
            // Kill stops the server process, and Dispose then releases the process handle.
            process.Kill();
            process.Dispose();
        }
    }
}
