// Anonymous, opt-out telemetry for the launcher:
//   Sentry    -> crashes and reportable launcher errors
//   Aptabase  -> which menu options people actually press
//   presence  -> how many installs are online right now
// No user ids are ever attached; the session id is a timestamp plus a random
// number generated at launch and kept in memory. Crash text is scrubbed of
// user, machine and path details before it leaves the machine.
// Opt out with DO_NOT_TRACK=1 or the launcher's telemetry setting.
// Keys come from <AssemblyMetadata> attributes, with JACINTO_* env vars as overrides.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Sentry;
using Sentry.Protocol;
using OperatingSystem = System.OperatingSystem;

namespace BriroVex;

/// <summary>
/// Static state shared by every sink. Start can run more than once (SendCrash calls it again), and
/// each sink is created at most once until Stop clears it.
/// </summary>
internal static class Telemetry
{
    // Version without the build metadata (+sha) so telemetry can filter/group
    // by release; falls back to 0 when there is no informational version.
    static readonly string Version = Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+')[0] ?? "0";

    /// <summary>
    /// Unix seconds followed by an eight-digit random part. Next's upper bound is exclusive, so the
    /// range is 10000000..99999998 and the part is always eight digits. The value is fixed for the
    /// process, so the presence join and leave calls carry the same id.
    /// </summary>
    static readonly string SessionId =
        DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
        + Random.Shared.Next(10000000, 99999999).ToString(CultureInfo.InvariantCulture);

    static HttpClient? aptabase;
    /// <summary>
    /// Created on the first OnlineAsync call and kept for the process. Stop leaves it alone.
    /// </summary>
    static HttpClient? presence;
    /// <summary>
    /// Gates only the presence calls. Track is gated by aptabase being non-null instead.
    /// </summary>
    static bool enabled;
    static IDisposable? sentry;
    static string gameDir = "", playerName = "";

    /// Key for one sink: the JACINTO_* environment variable when set,
    /// otherwise the build-time AssemblyMetadata value.
    static string Key(string name, string environment) =>
        Environment.GetEnvironmentVariable(environment)
            is { Length: > 0 } set
        ? set
        : Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == name)?.Value ?? "";

    internal static void Start(LauncherConfig config, string game)
    {
        // Refreshed on every call, so Scrub masks the current game folder and player name.
        gameDir = game;
        playerName = config.PlayerName;
        enabled = config.TelemetryEnabled
            && Environment.GetEnvironmentVariable("DO_NOT_TRACK") != "1";
        if (!enabled)
        {
            Stop();   // opted out since an earlier sink was created
            return;
        }

        // Probe the hardware in the background; crash events read it later.
        Task.Run(SystemInfo.Get);

        var dsn = Key("SentryDsn", "JACINTO_SENTRY_DSN");
        // The SDK is initialised once. A DSN that changes on a later Start only takes effect after
        // Stop.
        if (dsn.Length > 0 && sentry is null)
        {
            sentry = SentrySdk.Init(options =>
            {
                options.Dsn = dsn;
                options.Release = $"gow3-brirovex@{Version}";
                options.IsGlobalModeEnabled = true;
                options.AutoSessionTracking = true;
                options.SendDefaultPii = false;          // no username/IP headers
                options.ServerName = "";                 // no hostname
                // Runs on every outgoing event: handled, fatal and game-crash reports alike. It
                // scrubs only the message and exception values, so extras must be scrubbed by
                // whoever sets them.
                options.SetBeforeSend(evt =>
                {
                    if (evt.Message?.Formatted is { } text) evt.Message = Scrub(text);
                    // SentryExceptions is null on events captured without an exception.
                    foreach (var ex in evt.SentryExceptions ?? Enumerable.Empty<SentryException>())
                        ex.Value = ex.Value is null ? null : Scrub(ex.Value);
                    Describe(evt);
                    return evt;
                });
            });

            // Report handled launcher errors too, on top of the fatal
            // captures in CaptureFatal.
            LauncherDiagnostics.ErrorReported = (operation, exception) =>
            {
                if (!LauncherDiagnostics.Reportable(exception))
                {
                    return;   // expected player mistakes, not our bugs
                }

                SentrySdk.CaptureException(exception, scope =>
                {
                    // The operation is a free-text phrase and so differs on
                    // every failure (and can carry a path); only its first
                    // word is a real signal.
                    scope.SetTag("operation", operation.Split(' ')[0]);
                });
            };
        }

        // Aptabase region comes from the key itself (A-EU-... / A-US-...).
        var key = Key("AptabaseKey", "JACINTO_APTABASE_KEY");
        // The key must split into exactly three dash-separated parts with EU or US in the middle.
        // Any other shape leaves Aptabase off.
        var baseUrl = key.Split('-') is [_, var region, _]
            ? region switch { "EU" => "https://eu.aptabase.com", "US" => "https://us.aptabase.com", _ => null }
            : null;
        if (baseUrl is not null && aptabase is null)
        {
            aptabase = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("JACINTO_APTABASE_URL") ?? baseUrl),
                Timeout = TimeSpan.FromSeconds(10)
            };
            aptabase.DefaultRequestHeaders.Add("App-Key", key);
        }
    }

    /// Environment that travels with a crash and is never scrubbed (hardware,
    /// never identity): Sentry's own device/OS/gpu contexts, plus flat tags so
    /// it is searchable and can become a saved dashboard breakdown.
    static void Describe(SentryEvent evt)
    {
        // Describe runs inside BeforeSend, so swallowing errors here lets the crash still go out
        // without hardware details.
        try
        {
            var info = SystemInfo.Get();

            evt.Contexts.OperatingSystem.Name = info.OsName;
            evt.Contexts.OperatingSystem.Version = info.OsVersion;
            evt.Contexts.Device.Architecture = RuntimeInformation.OSArchitecture.ToString();
            evt.Contexts.Device.ProcessorCount = info.Cores;
            evt.Contexts.Device.CpuDescription = info.Cpu;
            // RamBytes of 0 means unknown, so the field is left unset rather than reported as
            // zero.
            if (info.RamBytes > 0) evt.Contexts.Device.MemorySize = info.RamBytes;
            if (info.Gpu is not null)
            {
                evt.Contexts.Gpu.Name = info.Gpu;
                evt.Contexts.Gpu.VendorName = info.GpuVendor;
                evt.Contexts.Gpu.Version = info.GpuDriver;
                if (info.GpuMemoryMb > 0)
                    evt.Contexts.Gpu.MemorySize = (int)Math.Min(int.MaxValue, info.GpuMemoryMb);
            }

            // Tags = first-class searchable facets (one value per event, unlike
            // contexts/extras) - the hook for grouping crashes by machine.
            evt.SetTag("os", info.OsName);
            // Bytes divided by 2^30 gives GiB, e.g. 17,179,869,184 gives "16". Math.Round rounds
            // halves to even, so 2.5 gives "2".
            evt.SetTag("ram_gb", Math.Round(info.RamBytes / 1_073_741_824.0)
                .ToString(CultureInfo.InvariantCulture));
            if (info.Gpu is not null) evt.SetTag("gpu", info.Gpu);
            if (info.OtherGpus is not null) evt.SetExtra("other_gpus", info.OtherGpus);

            // Runtime is decided at launch (native vs Wine), not by SystemInfo.
            evt.SetTag("wine", GameRunner.InsideWine ? "yes" : "no");
        }
        catch (Exception)
        {
            // telemetry must never fail the app
        }
    }

    /// Tears both sinks down, e.g. after an opt-out.
    internal static void Stop()
    {
        // Unhooked first so handled errors stop being routed to an SDK that is being disposed.
        LauncherDiagnostics.ErrorReported = null;
        sentry?.Dispose();
        sentry = null;
        aptabase?.Dispose();
        aptabase = null;
    }

    /// Sync crash send for the global exception handlers, which run as the
    /// process dies and cannot await. Waits for the flush so the event leaves
    /// before the runtime exits.
    internal static void CaptureFatal(Exception exception)
    {
        if (sentry is not null)
        {
            SentrySdk.CaptureException(exception);
            // Blocks for at most three seconds while queued events are sent.
            SentrySdk.Flush(TimeSpan.FromSeconds(3));
        }
    }

    /// True when the crash-upload SDK is actually up. CaptureException is a
    /// no-op without an init (no DSN, or telemetry opt-out), so callers need
    /// this to know the report has nowhere to go rather than being silently
    /// dropped.
    internal static bool CrashReportsOn => sentry is not null;

    /// Uploads a captured crash from a running launcher, through the same SDK
    /// the automatic crash reporter uses. A short probe comes first, so a
    /// machine that cannot reach Sentry fails fast instead of stalling for
    /// the whole flush timeout.
    ///
    /// Returns false when the event has nowhere to go or Sentry is
    /// unreachable, which the caller must say plainly.
    internal static bool SendCrash(LauncherConfig config, Exception exception)
    {
        if (sentry is null)
        {
            // Uses the current config, so turning telemetry on just before reporting takes effect.
            // gameDir keeps its previous value.
            Start(config, gameDir);   // honours opt-out: a no-op when disabled
        }
        if (sentry is null)
        {
            return false;             // telemetry off, or no DSN configured
        }

        var uri = new Uri(Key("SentryDsn", "JACINTO_SENTRY_DSN"));

        // Fail fast when there is no route to Sentry: a player who pressed
        // "Report crash" is better served by the honest "could not send"
        // answer than by a silent delay followed by the same answer.
        // Typed exceptions only: anything else is a real bug and still gets the
        // crash handler's fatal capture.
        try
        {
            using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            // Any HTTP status counts as reachable, because only network and timeout exceptions are
            // caught. ResponseHeadersRead returns once the headers arrive.
            using var _ = probe.GetAsync(
                $"{uri.Scheme}://{uri.Host}", HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException here is the four-second probe timeout.
            return false;
        }

        SentrySdk.CaptureException(exception);
        SentrySdk.FlushAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        return true;
    }

    /// Uploads a captured game crash as one Sentry event, grouped by the
    /// crash's fingerprint, with the exception code and address and the
    /// scrubbed log tail attached.
    internal static void CaptureGameCrash(GameCrash.Report report)
    {
        if (sentry is null)
        {
            return;   // telemetry off
        }

        // The title is scrubbed here and again in BeforeSend. Scrubbing twice changes nothing
        // further.
        var evt = new SentryEvent
        {
            Message = Scrub(report.Title),
            Level = SentryLevel.Fatal
        };
        // Replaces Sentry's default grouping, so every crash with the same Fingerprint lands in
        // one issue.
        evt.SetFingerprint("game-crash", report.Fingerprint);
        SentrySdk.CaptureEvent(evt, scope =>
        {
            scope.SetTag("source", "game");
            if (report.ExceptionCode is not null)
            {
                scope.SetTag("exception_code", report.ExceptionCode);
                scope.SetExtra("exception_address", report.ExceptionAddress);
            }
            // Extras bypass BeforeSend scrubbing, so the log tail is scrubbed here.
            scope.SetExtra("log_tail", Scrub(report.LogTail));
        });
    }

    /// Roster: marks this install online and returns how many installs are
    /// online (and in total, when the endpoint reports it). Null when presence
    /// is unconfigured, disabled, or momentarily unreachable - offline play
    /// never hangs on it.
    internal static async Task<(int Online, int? Total)?> OnlineAsync()
    {
        var url = Key("PresenceUrl", "JACINTO_PRESENCE_URL");
        // enabled is also false before Start has run, so presence stays off until then.
        if (url.Length == 0 || !enabled)
        {
            return null;
        }
        try
        {
            presence ??= new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var rows = await presence.GetFromJsonAsync<Dictionary<string, int>>(
                $"{url}?session={SessionId}");
            // A reply of {"online":12,"total":340} gives (12, 340). Without "total" it gives (12,
            // null). Without "online" it gives null. A non-integer value throws JsonException,
            // which also gives null.
            return rows is not null && rows.TryGetValue("online", out var n)
                ? (n, rows.TryGetValue("total", out var total) ? total : null)
                : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or UriFormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// Marks this install offline again. Best effort, bounded to two seconds.
    internal static void LeaveOnline()
    {
        var url = Key("PresenceUrl", "JACINTO_PRESENCE_URL");
        // With presence null, OnlineAsync never ran, so this install was never marked online.
        if (url.Length == 0 || !enabled || presence is null)
        {
            return;
        }
        var client = presence;
        // The caller waits at most two seconds. A slower request keeps running in the background.
        Task.Run(async () =>
        {
            try
            {
                using var _ = await client.GetAsync(
                    $"{url}?session={SessionId}&leave=1");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                or UriFormatException or InvalidOperationException) { }
        }).Wait(TimeSpan.FromSeconds(2));
    }

    /// Single-property event.
    internal static void Track(string name, string prop, object value) =>
        Track(name, new Dictionary<string, object> { [prop] = value });

    /// Fire-and-forget product event. Silent on any failure.
    internal static void Track(string name, Dictionary<string, object>? props = null)
    {
        // Local copy: if Stop disposes the client mid-send, the resulting ObjectDisposedException
        // is caught below.
        var client = aptabase;
        if (client is null)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // "o" gives a round-trip ISO 8601 UTC timestamp. appBuildNumber repeats Version.
                using var _ = await client.PostAsJsonAsync("/api/v0/event", new
                {
                    timestamp = DateTime.UtcNow.ToString("o"),
                    sessionId = SessionId,
                    eventName = name,
                    props,
                    systemProps = new
                    {
                        isDebug = false,
                        osName = OperatingSystem.IsWindows()
                            ? GameRunner.InsideWine ? "Proton/Wine" : "Windows"
                            : OperatingSystem.IsMacOS() ? "macOS" : "Linux",
                        osVersion = Environment.OSVersion.Version.ToString(),
                        locale = CultureInfo.CurrentUICulture.Name,
                        appVersion = Version,
                        appBuildNumber = Version,
                        sdkVersion = $"brirovex@{Version}",
                        arch = RuntimeInformation.OSArchitecture.ToString()
                    }
                });
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or ObjectDisposedException) { }
        });
    }

    /// Strips machine identity (install path, home, username, machine name,
    /// player name, steam ids, addresses, drive paths) from log tails and
    /// crash text before they leave the machine.
    internal static string Scrub(string text)
    {
        // Order matters. The game folder often sits under the home folder, and home contains the
        // user name. Replacing the more specific value first keeps it from being split into
        // "<home>\..." fragments.
        foreach (var (value, token) in new (string, string)[]
        {
            (gameDir, "<game>"),
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<home>"),
            (Environment.UserName, "<user>"),
            (Environment.MachineName, "<pc>"),
            (playerName, "<player>")
        })
        {
            // Empty values are skipped because string.Replace throws on an empty search string.
            if (!string.IsNullOrEmpty(value))
                text = text.Replace(value, token, StringComparison.OrdinalIgnoreCase);
        }
        // Only a whole 17-digit run with this prefix is replaced, so longer digit runs are left
        // alone.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\b7656119\d{10}\b", "<steamid>");
        // IPv4 addresses.
        text = System.Text.RegularExpressions.Regex.Replace(
            text, @"\b\d{1,3}(\.\d{1,3}){3}\b", "<ip>");
        // Drive-letter paths can carry personal folder names, so quoted ones
        // go in one piece and unquoted ones up to the next whitespace or quote.
        text = System.Text.RegularExpressions.Regex.Replace(
            text, @"'[A-Za-z]:\\[^']*'", "'<path>'");
        // This pass runs after the quoted one. On 'C:\My Games\a', this pattern alone would stop
        // at the space and leave " Games\a'" behind.
        return System.Text.RegularExpressions.Regex.Replace(
            text, @"[A-Za-z]:\\[^\s""']+", "<path>");
    }
}
