using System.Text.RegularExpressions;

namespace Lanvivik.Core.Terminal;

/// <summary>One rule inside a highlight keyword set.</summary>
public sealed record HighlightRule(string Pattern, string Color, bool IgnoreCase = true, bool WholeWord = false);

public sealed record HighlightSet(string Id, string Name, IReadOnlyList<HighlightRule> Rules);

public static class HighlightSets
{
    private const string Red = "#FF5F5F";
    private const string Green = "#4BE06B";
    private const string Yellow = "#F2D24B";
    private const string Cyan = "#5FD7E6";
    private const string Blue = "#6CB6FF";
    private const string Magenta = "#E88BE0";
    private const string Orange = "#FFA657";

    private const string Ip = @"\b(?:\d{1,3}\.){3}\d{1,3}(?:/\d{1,2})?\b";

    /// <summary>The sets that ship inside the program, in the order they are offered.</summary>
    public static IReadOnlyList<HighlightSet> All { get; } =
    [
        Embedded("keywords/cisco-words-dk.ini", "cisco-words-dk", "Cisco Words (fondo oscuro)"),
        Embedded("keywords/cisco-words.ini", "cisco-words", "Cisco Words (fondo claro)"),
        .. Own,
    ];

    private static HighlightSet Embedded(string resource, string id, string name)
    {
        using var stream = typeof(HighlightSets).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Missing resource " + resource);
        using var reader = new StreamReader(stream);
        // The parsed set is given the fixed id here, so it does not depend on what the parser
        // assigns.
        return SecureCrtKeywords.Parse(reader.ReadToEnd(), name) with { Id = id };
    }

    /// <summary>
    /// Sets written by hand for this program, for equipment the bundled ones do not cover.
    /// Ids are stable and never translated, so a saved choice survives any rename.
    /// </summary>
    public static IReadOnlyList<HighlightSet> Own =>
    [
        new HighlightSet("cisco", "Cisco básico", [
            new HighlightRule(@"\bdescription\b.*", Magenta), // one comment per line, as IOS writes it
            new HighlightRule(@"\bno shutdown\b", Green),
            new HighlightRule(@"\b(?:shutdown|administratively down|err-disabled|errdisable|notconnect|down|denied|deny|failed|failure|invalid|errors?|disabled|unreachable)\b", Red),
            new HighlightRule(@"\b(?:up|connected|permit|permitted|enabled|established|active|full)\b", Green),
            new HighlightRule(Ip, Cyan),
            new HighlightRule(@"\b(?:TenGigabitEthernet|TwentyFiveGigE|FortyGigabitEthernet|HundredGigE|GigabitEthernet|FastEthernet|Ethernet|Port-channel|Loopback|Tunnel|Vlan|Gi|Te|Fa|Po|Lo|Tu|Vl)\d+(?:/\d+)*(?:\.\d+)?\b", Blue),
            new HighlightRule(@"^\s*(?:interface|router|hostname|vlan|line|ip route|access-list|ip access-list)\b", Orange),
            new HighlightRule(@"^\s*no\b", Yellow),
        ]),

        new HighlightSet("logs", "Linux y registros", [
            new HighlightRule(@"\b(?:error|errors|failed|failure|fatal|critical|crit|denied|refused|panic|unreachable|timed out|timeout|segfault|killed)\b", Red),
            new HighlightRule(@"\b(?:warning|warn|deprecated|retry|retrying)\b", Yellow),
            new HighlightRule(@"\b(?:ok|success|successful|succeeded|done|started|running|active|accepted|connected)\b", Green),
            new HighlightRule(Ip, Cyan),
        ]),
    ];

    /// <summary>The set with the given id, among the bundled ones.</summary>
    public static HighlightSet? Find(string? id)
    {
        return Find(id, []);
    }

    /// <summary>The set with the given id, among the bundled, Own and imported ones.</summary>
    public static HighlightSet? Find(string? id, IEnumerable<HighlightSet> imported)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // Imported sets come first, so an imported set reuses a bundled id and takes its place;
        // ids compare ignoring case.
        return imported.Concat(All).FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsWord(char c)
    {
        // Hyphens count as word chars here, so "err-disabled" is one word and "down" inside
        // "link-down" does not stand alone.
        return char.IsLetterOrDigit(c) || c is '-' or '_';
    }

    /// <summary>
    /// Whether <c>length</c> chars at <c>start</c> are a full word, not a piece of one:
    /// <c>Down</c> yes, <c>Downtime</c> no. Without this a word rule also colors the tail
    /// of compounds, which reads as a bug rather than a nicety.
    /// </summary>
    public static bool StandsAlone(string line, int start, int length)
    {
        var end = start + length;
        // Fails only when the match starts inside a word: both its first char and the one before
        // are word chars.
        if (start > 0 && IsWord(line[start]) && IsWord(line[start - 1]))
        {
            return false;
        }

        // Mirrors the start test at the end; a match ending in a non-word char, like "up:", still
        // stands alone.
        return end >= line.Length || !IsWord(line[end - 1]) || !IsWord(line[end]);
    }

    /// <summary>
    /// Which parts of one line carry which color. The first rule to touch a characters
    /// kept them, so ordering picks the stronger meaning; overlaps lose.
    /// </summary>
    public static List<(int Offset, int Length, string Color)> Match(HighlightSet set, string line)
    {
        var spans = new List<(int Offset, int Length, string Color)>();
        foreach (var rule in set.Rules)
        {
            var options = RegexOptions.CultureInvariant | (rule.IgnoreCase ? RegexOptions.IgnoreCase : 0);
            foreach (Match match in Regex.Matches(line, rule.Pattern, options))
            {
                // Empty matches are skipped, and any match overlapping an earlier span is dropped
                // whole, not trimmed.
                if (match.Length == 0 || spans.Any(t => match.Index < t.Offset + t.Length && t.Offset < match.Index + match.Length))
                {
                    continue;
                }

                // A WholeWord miss is just dropped, leaving those characters free for later rules.
                if (!rule.WholeWord || StandsAlone(line, match.Index, match.Length))
                {
                    spans.Add((match.Index, match.Length, rule.Color));
                }
            }
        }

        // Spans are collected in rule order for priority but returned in line order.
        return spans.OrderBy(t => t.Offset).ToList();
    }
}
