using System.Diagnostics;
using Microsoft.Win32;

namespace BriroVex;

/// <summary>The machine the game is running on, gathered once.</summary>
internal sealed record SystemInfo(string OsName, string OsVersion, string Cpu, int Cores, long RamBytes, string? Gpu, string? GpuVendor, long GpuMemoryMb, string? GpuDriver, string? OtherGpus)
{
    private static readonly Lazy<SystemInfo> Current = new(Read);

    internal static SystemInfo Get() => Current.Value;

    /// <summary>Collects a member, or the given alternative. Inventory is a nicety — it must never be the reason the game fails to start.</summary>
    private static T Safe<T>(Func<T> read, T fallback) { try { return read(); } catch (Exception) { return fallback; } }

    private static SystemInfo Read()
    {
        var (os, version) = Safe(OperatingSystemName, ("Unknown", Environment.OSVersion.VersionString));
        var gpus = Safe(Gpus, Array.Empty<Card>());
        // Several adapters are common; report the one with the most memory as the main one and keep the rest for context.
        var main = gpus.OrderByDescending(g => g.MemoryMb).FirstOrDefault();
        var ram = Safe(() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, 0L); // memory available to the runtime
        return new SystemInfo(os, version, Safe(CpuName, ""), Environment.ProcessorCount, ram,
                              main?.Name, main?.Vendor, main?.MemoryMb ?? 0, main?.Driver,
                              gpus.Length > 1 ? string.Join("; ", gpus.Where(g => !ReferenceEquals(g, main)).Select(g => g.Name)) : null);
    }

    private static (string Os, string Version) OperatingSystemName()
    {
        if (OperatingSystem.IsWindows())
        {
            // Under Wine the reported version is the prefix's, not the host's.
            var os = Environment.OSVersion.Version;
            // Windows 10 and 11 both report major version 10, so build 22000 is the dividing line.
            return (GameRunner.InsideWine ? "Proton/Wine (Windows build)" : os.Build >= 22000 ? "Windows 11" : "Windows 10", os.ToString());
        }
        if (OperatingSystem.IsMacOS())
            return ("macOS", Run("sw_vers", "-productVersion").Trim() is { Length: > 0 } v ? v : Environment.OSVersion.Version.ToString());

        var release = File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release") : [];
        // Matching on "KEY=" keeps ID from also hitting ID_LIKE. VERSION_ID="22.04" yields 22.04,
        // and a missing key yields "".
        string Field(string key) => release.FirstOrDefault(k => k.StartsWith(key + "=", StringComparison.Ordinal))?[(key.Length + 1)..].Trim('"') ?? "";
        var name = Field("PRETTY_NAME");
        // The version is the kernel version plus the distribution version, for example "6.5.0
        // (22.04)".
        return (Field("ID") == "steamos" ? "SteamOS" : name.Length > 0 ? name : "Linux",
                Environment.OSVersion.Version + (Field("VERSION_ID") is { Length: > 0 } id ? " (" + id + ")" : ""));
    }

    private static string CpuName()
    {
        if (OperatingSystem.IsWindows())
            return (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string ?? "").Trim();
        if (OperatingSystem.IsMacOS())
            return Run("sysctl", "-n", "machdep.cpu.brand_string").Trim();
        // Only the first "model name" line is used, and the text after its first colon is kept.
        return File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal))?.Split(':', 2)[1].Trim() ?? "" : "";
    }

    private static Card[] Gpus()
    {
        if (OperatingSystem.IsWindows()) return WindowsGpus();

        if (OperatingSystem.IsMacOS())
        {
            var m = System.Text.RegularExpressions.Regex.Match(Run("system_profiler", "SPDisplaysDataType"), @"Chipset Model:\s*(.+)");
            return m.Success ? [new Card(m.Groups[1].Value.Trim(), "Apple/AMD", 0, null)] : [];
        }

        // Linux/SteamOS: VGA, 3D and display controllers as listed by lspci in machine-readable form.
        var gpus = Run("lspci", "-mm").Split('\n')
            .Select(line => System.Text.RegularExpressions.Regex.Match(line, @"""(?:VGA compatible controller|3D controller|Display controller)"" ""([^""]*)"" ""([^""]*)"""))
            .Where(m => m.Success)
            .Select(m => new Card(m.Groups[2].Value, m.Groups[1].Value, 0, null))
            .ToArray();
        // lspci is missing from some minimal images; the kernel's own view is not.
        return gpus.Length > 0 ? gpus : SysfsGpus();
    }

    private static Card[] SysfsGpus() =>
        Directory.Exists("/sys/class/drm")
            ? [.. Directory.GetDirectories("/sys/class/drm", "card?")
                        .Select(card => Path.Combine(card, "device", "vendor"))
                        .Where(File.Exists)
                        .Select(path => File.ReadAllText(path).Trim())
                        .Select(id => new Card("PCI device (" + id + ")", id switch { "0x1002" => "AMD", "0x10de" => "NVIDIA", "0x8086" => "Intel", _ => id }, 0, null))]
            : [];

    /// <summary>Adapter names are under the display class key; the driver version gives the GPU and driver precisely enough to connect a crash to a known bad combination.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Card[] WindowsGpus()
    {
        using var display = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (display is null) return [];
        var cards = new List<Card>();
        // Only four-digit subkeys such as "0000" are adapter instances. Other subkeys under the
        // class key are skipped.
        foreach (var adapter in display.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsDigit)))
        {
            using var key = display.OpenSubKey(adapter);
            if (key?.GetValue("DriverDesc") is not string name || name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)) continue;
            // Drivers store the memory size as REG_QWORD, as a raw little-endian byte buffer, or as a 32-bit value.
            var bytes = key.GetValue("HardwareInformation.qwMemorySize") switch { long l => l, byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0), int i => (uint)i, _ => 0L };
            cards.Add(new Card(name, key.GetValue("ProviderName") as string, bytes / (1024 * 1024), key.GetValue("DriverVersion") as string));
        }
        return [.. cards];
    }

    private static string Run(string program, params string[] arguments)
    {
        // Inventory must never be the reason the game fails to start — a hung utility must not stall SystemInfo.Get.
        try
        {
            var info = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            foreach (var a in arguments) info.ArgumentList.Add(a);
            using var p = Process.Start(info);
            if (p is null) return "";
            // Stdout and stderr are drained asynchronously before waiting, so a child that fills
            // either pipe buffer cannot block and turn into a false timeout.
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // After 4000 ms the child is killed and treated as giving no output. Kill can throw if
            // the process has already exited.
            if (!p.WaitForExit(4000)) { try { p.Kill(); } catch (InvalidOperationException) { } return ""; }
            return output.GetAwaiter().GetResult();
        }
        catch (System.ComponentModel.Win32Exception) { return ""; } // not installed
    }

    private sealed record Card(string Name, string? Vendor, long MemoryMb, string? Driver);
}
