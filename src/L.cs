/*
 * Builds a translation table from CSV text and uses it to localize strings and Avalonia control
 * trees. Load merges the embedded languages.csv first, then a languages.csv beside the executable,
 * then any languages-*.csv files there in ordinal order, so later sources override earlier cells.
 * T and F look up English keys for the Current language. Apply rewrites window titles, text,
 * string content and string tooltips in place. It keeps a per-control memory of each English
 * original, so it can run again after Set or Initialize changes the language.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace BriroVex;

internal static class L
{
    internal sealed record Language(string Code, string NativeName);

    internal const string ExternalFile = "languages.csv";
    /// <summary>
    /// Must stay declared above Languages, because static initializers run in textual order and
    /// Load fills Table through Merge.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Table = new(StringComparer.Ordinal);
    internal static readonly Language[] Languages = Load();
    internal static string Current { get; private set; } = "en";

    private static Language[] Load()
    {
        List<Language> languages = [];
        using (Stream? embedded = typeof(L).Assembly.GetManifestResourceStream(ExternalFile))
        {
            if (embedded is not null)
            {
                using StreamReader reader = new(embedded);
                Merge(reader.ReadToEnd(), languages);
            }
        }
        // An IOException stops the remaining files but keeps whatever was already merged.
        string overlay = Path.Combine(AppContext.BaseDirectory, ExternalFile);
        try
        {
            if (File.Exists(overlay))
            {
                Merge(File.ReadAllText(overlay), languages);
            }
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "languages-*.csv").Order(StringComparer.Ordinal))
            {
                Merge(File.ReadAllText(file), languages);
            }
        }
        catch (IOException error)
        {
            LauncherDiagnostics.Info("languages.csv could not be read: " + error.Message);
        }
        // With no usable source, English alone is offered, so the language list is never empty.
        return languages.Count == 0 ? [new Language("en", "English")] : [.. languages];
    }

    private static void Merge(string csv, List<Language> languages)
    {
        List<List<string>> rows = ParseCsv(csv);
        // An optional leading key column is dropped from every row, so "key,en,de" becomes "en,de"
        // and column 0 then holds the English key.
        if (rows.Count != 0 && rows[0].Count != 0 && rows[0][0] == "key")
        {
            foreach (List<string> row in rows.Where(r => r.Count != 0))
            {
                row.RemoveAt(0);
            }
        }
        // A source needs a header that starts with en and a native-name row; anything else is
        // skipped without touching Table.
        if (rows.Count < 2 || rows[0].Count == 0 || rows[0][0] != "en")
        {
            return;
        }
        List<string> codes = rows[0];
        for (int column = 0; column < codes.Count; column++)
        {
            // An empty or missing native-name cell falls back to the code itself.
            string native = column < rows[1].Count && rows[1][column].Length != 0 ? rows[1][column] : codes[column];
            int existing = languages.FindIndex(l => l.Code == codes[column]);
            if (existing >= 0)
            {
                languages[existing] = new Language(codes[column], native);
            }
            else if (codes[column].Length != 0)
            {
                languages.Add(new Language(codes[column], native));
            }
        }
        foreach (List<string> row in rows.Skip(2))
        {
            if (row.Count == 0 || row[0].Length == 0)
            {
                continue;
            }
            // Literal backslash-n sequences become real line breaks, in keys and translations
            // alike.
            string key = row[0].Replace("\\n", "\n");
            if (!Table.TryGetValue(key, out Dictionary<string, string>? translations))
            {
                Table[key] = translations = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            for (int column = 1; column < row.Count && column < codes.Count; column++)
            {
                // An empty cell leaves any translation from an earlier source in place.
                if (row[column].Length != 0)
                {
                    translations[codes[column]] = row[column].Replace("\\n", "\n");
                }
            }
        }
    }

    /// <summary>
    /// Splits CSV into rows of cells. Quotes may span commas and newlines, a doubled quote inside
    /// quotes yields one quote, and carriage returns outside quotes are dropped. A blank line gives
    /// a row with one empty cell.
    /// </summary>
    internal static List<List<string>> ParseCsv(string text)
    {
        List<List<string>> rows = [];
        List<string> row = [];
        System.Text.StringBuilder cell = new();
        bool quoted = false;
        text = text.TrimStart('\uFEFF');
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    cell.Append(c);
                }
                continue;
            }
            switch (c)
            {
                case '"':
                    quoted = true;
                    break;
                case ',':
                    row.Add(cell.ToString());
                    cell.Clear();
                    break;
                case '\n':
                    row.Add(cell.ToString());
                    cell.Clear();
                    rows.Add(row);
                    row = [];
                    break;
                case '\r':
                    break;
                default:
                    cell.Append(c);
                    break;
            }
        }
        // Flushes a last line that has no trailing newline; text that ends in a newline adds no
        // extra empty row.
        if (cell.Length != 0 || row.Count != 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }

    internal static void Initialize(string configured)
    {
        string systemLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // The invariant culture reports iv, so the POSIX LC_ALL or LANG variable is used instead;
        // for example, de_DE.UTF-8 becomes de.
        if (systemLanguage == "iv")
        {
            string posix = Environment.GetEnvironmentVariable("LC_ALL") is { Length: > 0 } lcAll
                ? lcAll
                : Environment.GetEnvironmentVariable("LANG") ?? "en";
            systemLanguage = posix.Split(['_', '.'])[0];
        }
        string code = string.IsNullOrWhiteSpace(configured) ? systemLanguage : configured;
        // A configured code wins over the system one, and a code that is not in Languages falls
        // back to en.
        Current = Languages.Any(l => l.Code == code) ? code : "en";
    }

    internal static void Set(string code) => Current = Languages.Any(l => l.Code == code) ? code : "en";

    internal static string T(string english)
    {
        // English as the current language, an unknown key and a missing cell all return the input
        // unchanged.
        if (Current == "en" || !Table.TryGetValue(english, out Dictionary<string, string>? row))
        {
            return english;
        }
        return row.TryGetValue(Current, out string? translation) ? translation : english;
    }

    /// <summary>
    /// Reverse lookup: a known English key is returned as is; otherwise it returns the first key
    /// whose Current translation equals the text, or null if none matches.
    /// </summary>
    internal static string? EnglishOf(string text)
    {
        if (Table.ContainsKey(text))
        {
            return text;
        }
        foreach (KeyValuePair<string, Dictionary<string, string>> row in Table)
        {
            if (row.Value.TryGetValue(Current, out string? translation) && translation == text)
            {
                return row.Key;
            }
        }
        return null;
    }

    /// <summary>
    /// The translated string is the format, so its placeholders must match args.
    /// </summary>
    internal static string F(string english, params object?[] args) => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(english), args);

    private sealed class Memory
    {
        internal readonly Dictionary<string, (string English, string Localized)> Values = new();
    }
    /// <summary>
    /// Weakly keyed by control, so remembered originals do not keep controls alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Memory> Originals = new();

    internal static void Apply(ILogical root)
    {
        if (root is Window window && window.Title is { } title)
        {
            window.Title = Translate(window, nameof(Window.Title), title);
        }
        foreach (ILogical node in Walk(root))
        {
            if (node is TextBlock text && !string.IsNullOrEmpty(text.Text))
            {
                text.Text = Translate(text, nameof(TextBlock.Text), text.Text);
            }
            else if (node is ContentControl content && content.Content is string scalar)
            {
                content.Content = Translate(content, nameof(ContentControl.Content), scalar);
            }
            if (node is Control control && ToolTip.GetTip(control) is string tip)
            {
                ToolTip.SetTip(control, Translate(control, nameof(ToolTip), tip));
            }
        }
    }

    private static string Translate(object owner, string property, string current)
    {
        Memory memory = Originals.GetOrCreateValue(owner);
        // If the value differs from what Translate last wrote, other code has replaced it, so it
        // is left alone.
        if (memory.Values.TryGetValue(property, out (string English, string Localized) saved) && current != saved.Localized)
        {
            return current;
        }
        // Translation always starts from the stored English. A button first seen as Play stores
        // Play, so switching from German back to en yields Play again rather than the German text.
        string english = memory.Values.TryGetValue(property, out saved) ? saved.English : current;
        string localized = T(english);
        memory.Values[property] = (english, localized);
        return localized;
    }

    private static IEnumerable<ILogical> Walk(ILogical root)
    {
        Stack<ILogical> pending = [];
        pending.Push(root);
        while (pending.Count != 0)
        {
            ILogical node = pending.Pop();
            yield return node;
            // Depth-first with a stack, so the root is yielded first and children are visited in
            // reverse order.
            foreach (ILogical child in node.LogicalChildren)
            {
                pending.Push(child);
            }
        }
    }
}
