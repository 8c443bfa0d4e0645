/*
 * Builds the audit list by running five checks in a fixed order: patched game files, game
 * settings, controls, network mode and the launcher copy. Each check appends to one shared list.
 * Check wraps each one, so an exception becomes a single could-not-run finding for that area and
 * the remaining checks still run.
 */
using System.Text.Json.Nodes;

namespace BriroVex;

/// <summary>Checks the game files, settings, controls, network mode and launcher copy of an installation,
/// one finding per item; a finding without a problem is a passed check.</summary>
internal static class InstallAudit
{
    internal sealed record Finding(string Area, string Item, string? Problem);

    internal static List<Finding> Run(string game)
    {
        var findings = new List<Finding>();

        // The failure finding carries the exception message as its problem, so it shows as failed.
        void Check(string area, Action check)
        {
            try
            {
                check();
            }
            catch (Exception ex)
            {
                findings.Add(new Finding(area, L.T("The check could not run."), ex.Message));
            }
        }

        // Turns each object in the array into one failed finding named Key (File), using the Not
        // set wording when Actual is absent. A null or empty array yields the single passed
        // finding named by allGood instead.
        void ReportProblems(string area, JsonArray? problems, string allGood)
        {
            foreach (var problem in problems?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                var actual = problem["Actual"]?.GetValue<string>();
                var item = problem["Key"]?.GetValue<string>() + " (" + problem["File"]?.GetValue<string>() + ")";
                var expected = problem["Expected"]?.GetValue<string>() ?? "";
                findings.Add(new Finding(area, item, actual is null
                    ? L.F("Not set; should be {0}.", expected)
                    : L.F("Is {0}; should be {1}.", actual, expected)));
            }
            if (problems is null || problems.Count == 0)
                findings.Add(new Finding(area, allGood, null));
        }

        Check(L.T("Game files"), () =>
        {
            // Without patch data nothing is compared, and the finding has no problem, so it counts
            // as passed.
            if (!MultipatchInstaller.Managed(game))
            {
                findings.Add(new Finding(L.T("Game files"),
                    L.T("Not checked: the old Multi Patch Tool patched this game, so the launcher has no patch data to compare with."), null));
                return;
            }
            var changed = MultipatchInstaller.Verify(game, null);
            // Entry paths use backslashes and are converted to the platform separator before the
            // existence test chooses between differs and missing.
            foreach (var entry in changed)
                findings.Add(new Finding(L.T("Game files"), entry.Path,
                    File.Exists(Path.Combine(game, entry.Path.Replace('\\', Path.DirectorySeparatorChar)))
                        ? L.T("Differs from the Multipatch file. Repair in Settings rewrites it.")
                        : L.T("Missing. Repair in Settings puts it back.")));
            if (changed.Count == 0)
                findings.Add(new Finding(L.T("Game files"), L.T("Patched files"), null));
        });

        Check(L.T("Game settings"), () => ReportProblems(L.T("Game settings"),
            MultipatchBridge.LoadSettingsFromMultipatch(game)["Applied"]?["Problems"]?.AsArray(),
            L.T("Every setting is in the configuration files.")));

        Check(L.T("Controls"), () => ReportProblems(L.T("Controls"),
            MultipatchBridge.ControlProblems(game), L.T("Every key is in the input files.")));

        Check(L.T("Network mode"), () =>
        {
            var mode = NetworkMode.Read(game).Describe();
            // Any description other than Steam or Offline becomes the item name itself and is
            // flagged as a mismatch.
            var known = mode is "Steam" or "Offline";
            findings.Add(new Finding(L.T("Network mode"),
                L.T(mode == "Steam" ? "Steam co-op" : mode == "Offline" ? "Offline" : mode),
                known ? null : L.T("The campaign setting and the JacintoNet files do not agree. Press Play Offline or Play on Steam once to set them again.")));
        });

        Check(L.T("Launcher"), () =>
        {
            var folder = Path.Combine(game, "BriroVex", "Launcher");
            // Passes when the folder holds any file whose name starts with GoW3Jacinto_, compared
            // without regard to case; subfolders are not searched.
            var present = Directory.Exists(folder) && Directory.EnumerateFiles(folder)
                .Any(f => Path.GetFileName(f).StartsWith("GoW3Jacinto_", StringComparison.OrdinalIgnoreCase));
            findings.Add(new Finding(L.T("Launcher"), L.T("Launcher in the game folder"),
                present ? null : L.T("Not found in BriroVex\\Launcher. Your antivirus may have taken it.")));
        });

        return findings;
    }
}
