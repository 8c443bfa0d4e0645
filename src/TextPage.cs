/*
 * Builds a read-only information page from a text asset, picking one of three layouts from the
 * resource name: FAQ, credits, or changelog. The constructor reads the whole asset, normalizes
 * line endings, and passes the text to a builder that creates Avalonia controls. FAQ entries are
 * separated by blank lines, credits become one control per line, and any other text is parsed as a
 * changelog split at version headings. The result is wrapped by InfoUi.Titled under the localized
 * title.
 */
namespace BriroVex;

using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

internal sealed class TextPage : UserControl
{
    /// <summary>
    /// Maps a name as written in the credits text to the profile identifier used in its link.
    /// Lookup is ordinal, so case must match exactly, and a line whose text before " - " is not a
    /// key renders as plain text.
    /// </summary>
    private static readonly Dictionary<string, string> Profiles = new(StringComparer.Ordinal)
    {
        ["ContributorOne"] = "ContributorOne",
        ["contributor2"] = "contributor2",
        ["contributor3"] = "contributor3",
        ["ContributorFour"] = "contributorfour",
        ["ContributorFive"] = "contributorfive",
        ["contributor6"] = "contributor6",
        ["C7"] = "ContributorSeven",
        ["ContributorEight"] = "ContributorEight",
        ["ContributorNine"] = "ContributorNine",
    };

    /// <summary>
    /// Matches a whole line such as "v1.2" or "v1.2.3 (note)": group 1 is the version and group 2
    /// the optional parenthesized note. Multiline mode anchors ^ and $ per line, and \r? tolerates
    /// stray carriage returns.
    /// </summary>
    private static readonly Regex VersionLine = new(@"(?m)^(v\d+\.\d+(?:\.\d+)?)(?: \((.+)\))?\r?$");

    internal TextPage(string title, string resource)
    {
        using Stream stream = AssetLoader.Open(InfoUi.Resource(resource));
        using StreamReader reader = new(stream);
        // Normalizing to "\n" lets the later "\n\n" and '\n' splits handle Windows-style files
        // too.
        string text = reader.ReadToEnd().Replace("\r\n", "\n");

        StackPanel panel = new();
        // Case-sensitive check on the resource name; "faq" is tested first, so a name containing
        // both "faq" and "credits" gets the FAQ layout.
        if (resource.Contains("faq", StringComparison.Ordinal))
        {
            foreach (string entry in text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
                panel.Children.Add(FaqEntry(entry));
        }
        else
        {
            StackPanel content = new();
            if (resource.Contains("credits", StringComparison.Ordinal))
            {
                // Empty lines are kept so they render as spacer rows.
                foreach (string line in text.Split('\n'))
                    content.Children.Add(CreditLine(line));
            }
            else AddChangelog(content, text);
            Border card = new() { Child = content };
            card.Classes.Add("card");
            panel.Children.Add(card);
        }
        Content = InfoUi.Titled(L.T(title), panel);
    }

    private static void AddChangelog(StackPanel panel, string text)
    {
        // Adds the trimmed text between two indices as a paragraph and skips ranges that are only
        // whitespace.
        void Body(int from, int to)
        {
            if (text[from..to].Trim() is { Length: > 0 } body)
                panel.Children.Add(new SelectableTextBlock
                {
                    Text = body,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    LineHeight = 20,
                    Margin = new Thickness(0, 0, 0, 18),
                });
        }

        MatchCollection versions = VersionLine.Matches(text);
        // Text before the first heading becomes an intro paragraph; with no headings the whole
        // text is one paragraph.
        Body(0, versions.Count == 0 ? text.Length : versions[0].Index);
        for (int i = 0; i < versions.Count; ++i)
        {
            Match v = versions[i];
            StackPanel line = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
            // Only the first matched heading gets the icon.
            if (i == 0)
                line.Children.Add(new PathIcon
                {
                    Width = 16,
                    Height = 16,
                    Foreground = new SolidColorBrush(Color.Parse("#F5B301")),
                    Data = StreamGeometry.Parse("M12 17.27 18.18 21l-1.64-7.03L22 9.24l-7.19-.61L12 2 9.19 8.63 2 9.24l5.46 4.73L5.82 21z"),
                });
            TextBlock head = new() { Text = v.Groups[1].Value, FontSize = 17, FontWeight = FontWeight.Bold };
            // Binding to the resource lets the heading color follow theme changes.
            head.Bind(TextBlock.ForegroundProperty, head.GetResourceObservable("AccentTextBrush"));
            line.Children.Add(head);
            if (v.Groups[2].Success)
            {
                TextBlock note = new() { Text = v.Groups[2].Value, VerticalAlignment = VerticalAlignment.Center };
                note.Classes.Add("muted");
                line.Children.Add(note);
            }
            panel.Children.Add(line);
            // The body spans from the end of this heading to the next heading or the end of the
            // text; e.g. headings at 0 and 40, the first 4 characters long, give body 4..40.
            Body(v.Index + v.Length, i + 1 < versions.Count ? versions[i + 1].Index : text.Length);
        }
    }

    private static Control FaqEntry(string entry)
    {
        // At most two parts: the first line is the question and the rest is the answer. A
        // single-line entry becomes a section heading instead of an expander.
        string[] parts = entry.Trim().Split('\n', 2);
        if (parts.Length == 1)
            return new TextBlock { Text = L.T(parts[0]), Margin = new Thickness(0, 8, 0, 12), Classes = { "h2" } };
        SelectableTextBlock answer = new() { Text = L.T(parts[1]), TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 20 };
        return new Expander
        {
            Header = new TextBlock { Text = L.T(parts[0]), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
            Content = answer,
        };
    }

    private Control CreditLine(string line)
    {
        string[] parts = line.Split(" - ", 2);
        // Without " - ", parts[0] is the whole line, so a bare name still matches.
        if (!Profiles.TryGetValue(parts[0], out string? profile))
        {
            // An empty line shows a single space so it keeps its row height. Lines equal to their
            // upper-case form, or ending in ':', are bold as headings.
            TextBlock plain = new()
            {
                Text = line.Length == 0 ? " " : L.T(line),
                FontSize = 13,
                MinHeight = 20,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = line == line.ToUpperInvariant() || line.EndsWith(':') ? FontWeight.Bold : FontWeight.Normal,
            };
            if (line.StartsWith("You never need to donate", StringComparison.Ordinal))
                plain.Classes.Add("muted");
            return plain;
        }

        Button profileLink = new() { Content = parts[0], Classes = { "link" } };
        profileLink.Click += async (_, _) =>
        {
            // The top level is resolved at click time; if the control is detached, nothing is
            // launched.
            if (TopLevel.GetTopLevel(this) is { } top)
                await top.Launcher.LaunchUriAsync(new Uri($"https://www.nexusmods.com/profile/{profile}"));
        };
        // A bare name is centered. With a description, the name is docked left and the description
        // fills the rest.
        if (parts.Length == 1)
        {
            profileLink.HorizontalAlignment = HorizontalAlignment.Center;
            return profileLink;
        }
        DockPanel row = new();
        DockPanel.SetDock(profileLink, Dock.Left);
        row.Children.Add(profileLink);
        row.Children.Add(new TextBlock
        {
            Text = $"- {L.T(parts[1])}",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });
        return row;
    }
}
