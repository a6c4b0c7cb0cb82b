using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using PelvaVan.Models;

namespace PelvaVan.Services;

/// <summary>
/// Lightweight runtime Marathi -> English translator for the UI.
/// Translation table format (embedded resource mr-en.tsv): <c>Marathi<TAB>English</c>, one per line.
/// Any entry that contains a placeholder becomes a regex rule which also
/// translates the texts it matches.
/// <c>L.T(text)</c> is the main entry point; returns the input unchanged when the app is
/// in Marathi mode or when no translation is known.
/// </summary>
public static class L
{
    private static Dictionary<string, string>? _exact;     // whole strings -> English
    private static Dictionary<string, string>? _english;   // English -> Marathi
    private static List<MrRule>? _rules;                    // regex rules
    private static readonly Regex MarathiChars = new Regex(@"[\u0900-\u097F]", RegexOptions.Compiled);
    private static readonly Regex IndexRef = new(@"\$(\d)", RegexOptions.Compiled);
    private static readonly ConcurrentDictionary<string, string> _cache = new();
    // Guards against parallel threads racing on the lazily-built tables.
    private static readonly object _buildLock = new();

    /// <summary>True when the UI is shown in English.</summary>
    public static bool En { get; set; }

    public static string T(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (!En || !MarathiChars.IsMatch(text)) return text;
        // Only English mode reaches the cache, so switching En needs no cache clearing.
        if (_cache.TryGetValue(text, out var hit)) return hit;
        var result = TranslateText(text, 0);
        // Past 20000 entries, results are still returned but no longer cached, which bounds
        // memory.
        if (_cache.Count < 20000) _cache[text] = result;
        return result;
    }

    /// <summary>Always translate Marathi -> English, regardless of current UI mode.</summary>
    public static string English(string? text)
    {
        // This path bypasses the cache.
        if (string.IsNullOrEmpty(text) || !MarathiChars.IsMatch(text)) return text ?? "";
        return TranslateText(text, 0);
    }

    /// <summary>Return English in EN mode and the original Marathi otherwise (for reports).</summary>
    public static string Pick(string marathi, string english) => En ? english : marathi;

    /// <summary>Marathi text for a known English translation, or null.</summary>
    public static string? Marathi(string english)
    {
        Build();
        // The lookup trims the input and ignores case; it returns null when the phrase is unknown.
        return _english!.TryGetValue(english.Trim(), out var hit) ? hit : null;
    }

    /// <summary>First regex rule that matches the whole text, translated; null when none matches.</summary>
    private static string? ApplyRule(string text, string core, int depth)
    {
        foreach (var rule in _rules!)
        {
            if (rule.Hint.Length > 0 && !core.Contains(rule.Hint)) continue;
            var mr = rule.Regex.Match(core);
            if (mr.Success)
            {
                return IndexRef.Replace(rule.English, mm =>
                {
                    // Placeholders are zero-based: $0 takes Groups[1], because Groups[0] is the
                    // whole match. With two captured groups (Count 3), $0 and $1 are translated
                    // and $2 stays as literal text. IndexRef reads one digit, so "$10" is $1
                    // followed by "0".
                    var g = int.Parse(mm.Groups[1].Value);
                    return g >= mr.Groups.Count - 1 ? mm.Value
                        : TranslateText(mr.Groups[g + 1].Value, depth + 1);
                });
            }
        }
        return null;
    }

    /// <summary>Translates one text, trying exact entries, separators and regex rules in turn.</summary>
    private static string TranslateText(string text, int depth)
    {
        Build();
        // Recursion stops past depth 6 and returns the text as it is.
        if (depth > 6 || !MarathiChars.IsMatch(text)) return text;
        if (text.Contains('\n'))
        {
            // The full multi-line text is tried first, so an entry spanning several lines wins
            // over line-by-line translation.
            var multiLine = text.Trim();
            var multiLineExact = ExactTranslation(multiLine);
            if (multiLineExact != null) return multiLineExact;
            var multiLineRule = ApplyRule(multiLine, multiLine, depth);
            if (multiLineRule != null) return multiLineRule;
            // Carriage returns are stripped, so CRLF input comes back joined with "\n" only.
            return string.Join("\n", text.Split('\n').Select(l => TranslateText(l.TrimEnd('\r'), depth + 1)));
        }
        var m = Regex.Match(text, UiText.SegmentPattern, RegexOptions.Singleline);
        var lead = m.Groups[1].Value;
        var core = m.Groups[2].Value;
        var trail = m.Groups[3].Value;
        if (trail.Contains(')') && !lead.Contains('('))
        {
            // Unbalanced closing parenthesis: split again with the alternative pattern.
            var fixedMatch = Regex.Match(text, UiText.ParenSegmentPattern, RegexOptions.Singleline);
            lead = fixedMatch.Groups[1].Value;
            core = fixedMatch.Groups[2].Value;
            trail = fixedMatch.Groups[3].Value;
        }
        if (core.Length == 0) return text;

        var t = ExactTranslation(core);
        if (t != null) return lead + t + trail;
        var noEndPunct = ExactTranslation(core.TrimEnd('.', '।'));
        // A trailing "." is put back, while the danda "।" is dropped.
        if (noEndPunct != null) return lead + noEndPunct + (core.EndsWith('.') ? "." : "") + trail;

        // Try the whole text (exact).
        var e = ExactTranslation(text.Trim());
        // The whole-text entry already covers lead and trail, so it is returned alone; surrounding
        // whitespace is lost.
        if (e != null) return e;

        var noNamuna = Regex.Replace(core, UiText.NamunaPattern, " ");
        if (noNamuna != core)
        {
            var b2 = ExactTranslation(noNamuna);
            if (b2 != null) return lead + b2 + trail;
        }

        foreach (var sep in new[] { "*", UiText.PartSeparator, ": ", " — ", " - " })
        {
            // The first separator found wins, and its result is returned even if some parts stay
            // Marathi.
            if (core.Contains(sep))
                return lead + string.Join(sep, core.Split(sep).Select(p => TranslateText(p, depth + 1))) + trail;
        }
        // Regex rules, on the core first and then on the whole text.
        var enText = text.Trim();
        foreach (var rule in _rules!)
        {
            if (rule.Hint.Length > 0 && !core.Contains(rule.Hint) && !enText.Contains(rule.Hint)) continue;
            var mr = rule.Regex.Match(core);
            var tailMethod = false;
            if (!mr.Success && enText != core)
            {
                mr = rule.Regex.Match(enText);
                tailMethod = mr.Success;
            }
            if (mr.Success)
            {
                var tNew = IndexRef.Replace(rule.English, mm =>
                {
                    var g = int.Parse(mm.Groups[1].Value);
                    return g >= mr.Groups.Count - 1 ? mm.Value
                        : TranslateText(mr.Groups[g + 1].Value, depth + 1);
                });
                // A match on the whole trimmed text already contains lead and trail, so they are
                // not added again.
                return tailMethod ? tNew : lead + tNew + trail;
            }
        }
        var labelStart = core.IndexOf(UiText.LabelSeparator, StringComparison.Ordinal);
        if (labelStart > 0)
        {
            // Common two-part label: "मुख्य क्षेत्र : तपशील"
            var labelLeft = ExactTranslation(core[..labelStart].Trim());
            if (labelLeft != null)
            {
                var raw = core[(labelStart + 2)..];
                var labelRight = TranslateText(raw, depth + 1);
                // A right side that changed but still holds Marathi is only partly translated; the
                // untranslated original is kept instead of a mix.
                labelRight = MarathiChars.IsMatch(labelRight) && labelRight != raw ? raw : labelRight;
                return lead + labelLeft + UiText.LabelSeparator + labelRight + trail;
            }
        }
        // Multiple values separated by common separators (exact values already handled above)
        foreach (var seq in new[] { " - ", " * ", UiText.ListSeparator, UiText.AltListSeparator, ", ", " " })
        {
            if (!core.Contains(seq)) continue;
            // For the space split, a word's closing ')' is removed before translation and
            // UiText.ClosingParen is appended after it.
            string[] p = core.Split(seq).Select(x => seq == " " && x.EndsWith(')')
                ? TranslateText(x[..^1], depth + 1) + UiText.ClosingParen
                : TranslateText(x, depth + 1)).ToArray();
            // A split is used only when every part lost its Marathi characters; otherwise the next
            // separator is tried, ending with a single space as the broadest split.
            if (p.All(x => !MarathiChars.IsMatch(x))) return lead + string.Join(seq, p) + trail;
        }
        return text;
    }

    private static string? ExactTranslation(string text)
        => _exact!.TryGetValue(text, out var hit) ? hit : null;

    private static void Build()
    {
        if (_exact != null) return; // fast path once built
        // Serialise construction: threads may all call T() for the first time at once.
        lock (_buildLock)
        {
            if (_exact != null) return;

            var exact = new Dictionary<string, string>();
            var rules = new List<MrRule>();
            var en = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // 1. Load the shipped dictionary first so later loads can override entries.
            using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                       Assembly.GetExecutingAssembly().GetManifestResourceNames()
                              .FirstOrDefault(n => n.EndsWith("mr-en.tsv")) ?? "mr-en.tsv"))
            {
                if (res != null) Load(new StreamReader(res, Encoding.UTF8), exact, rules, en);
            }

            // 2. Personal additions file in the user's Documents folder.
            //    Same TAB-separated format; each line is "Marathi<TAB>English".
            //    These entries win over the shipped dictionary.
            try
            {
                var userPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                            UiText.AppFolder, "mr-en.tsv");
                if (File.Exists(userPath))
                {
                    using var reader = new StreamReader(userPath, Encoding.UTF8);
                    Load(reader, exact, rules, en);
                }
            }
            catch { /* never let a bad user dictionary block the app */ }

            // 3. Add the gendered form of each Marathi key as an alias with the same
            //    English, unless that key already exists.
            foreach (var (mr, eng) in exact.ToList())
            {
                var gk = PelvaVan.Models.Marathi.ForGender(mr, true);
                if (gk != mr) exact.TryAdd(gk, eng);
            }

            // Rule loops take the first match, so longer patterns are tried before shorter, more
            // general ones.
            rules = rules.OrderByDescending(r => r.Regex.ToString().Length).ToList();
            // _exact is assigned last because it is what the fast path in Build tests; setting it
            // earlier could let another thread go on while _rules or _english are still null.
            _rules = rules; _english = en; _exact = exact;
        }
    }

    /// <summary>Turns a Marathi entry with placeholders into an anchored regex and returns
    /// the longest literal part as a hint.</summary>
    private static (string regex, string english) SplitPlaceholders(string mr)
    {
        var sb = new StringBuilder("^");
        int last = 0;
        string longest = "";
        foreach (Match m in IndexRef.Matches(mr))
        {
            var seg = mr[last..m.Index];
            // Strict ">" keeps the first of equally long segments: for "A $0 B" the hint is "A".
            // With no literal text the hint is empty and the rule is tried on every text.
            if (seg.Trim().Length > longest.Trim().Length) longest = seg;
            sb.Append(Regex.Escape(seg)).Append(UiText.PlaceholderGroup);
            last = m.Index + m.Length;
        }
        var tail = mr[last..];
        if (tail.Trim().Length > longest.Trim().Length) longest = tail;
        sb.Append(Regex.Escape(tail)).Append('$');
        return (sb.ToString(), longest.Trim());
    }

    /// <summary>Clears the tables and the cache so they are rebuilt on next use.</summary>
    public static void Reset()
    {
        // The cache is cleared too, so no result from the old tables survives.
        lock (_buildLock) { _exact = null; _rules = null; _english = null; _cache.Clear(); }
    }

    private static void Load(TextReader reader, Dictionary<string, string> exact, List<MrRule> rules,
                             Dictionary<string, string> en)
    {
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Only a '#' in the first column marks a comment line.
            if (line.Trim().Length == 0 || line.StartsWith('#')) continue;
            var parts = line.IndexOf('\t');
            // Lines with no tab, or with a tab as the first character, are skipped.
            if (parts <= 0) continue;
            // The literal text "<TAB>" in a file stands for a line break, which lets multi-line
            // entries sit on one line.
            var mr = line[..parts].Replace("<TAB>", "\n").Trim();
            var enr = line[(parts + 1)..].Replace("<TAB>", "\n").Trim();
            if (mr.Length == 0) continue;
            if (IndexRef.IsMatch(mr))
            {
                // A later entry replaces an earlier rule for the same Marathi pattern.
                rules.RemoveAll(rw => rw.Regex.ToString() == SplitPlaceholders(mr).regex);
                var sp = SplitPlaceholders(mr);
                rules.Add(new MrRule(new Regex(sp.regex, RegexOptions.Singleline), enr, sp.english, Array.Empty<int>()));
            }
            else
            {
                exact[mr] = enr;
                // TryAdd keeps the first Marathi seen for an English phrase, so the shipped
                // dictionary keeps the reverse mapping even where the user file overrides the
                // forward one.
                en.TryAdd(enr, mr);
            }
        }
    }

    private record MrRule(Regex Regex, string English, string Hint, int[] Order);
}
