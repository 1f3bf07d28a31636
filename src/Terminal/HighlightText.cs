/*
 * Turns highlight rules into plain text, one "color options pattern" line each, and back again, so
 * Parse can read what Write produces. The color is a six-digit hex value or "-" for none. The
 * options are "w" for whole word and "c" for case-sensitive, or "-" when neither applies.
 */
using System.Text.RegularExpressions;

namespace Lanvivik.Core.Terminal;

/// <summary>
/// Keeps highlight rules as one line per rule, so they can be read or hand-edited
/// without the dialog.
/// </summary>
public static partial class HighlightText
{
    public static string Write(IEnumerable<HighlightRule> rules)
    {
        var text = new System.Text.StringBuilder();
        foreach (var rule in rules)
        {
            // A case-sensitive whole-word rule gives "wc". The default ignore-case, partial-word
            // rule gives an empty string, which is written as "-".
            var options = (rule.WholeWord ? "w" : "") + (rule.IgnoreCase ? "" : "c");
            text.Append(rule.Color.Length > 0 ? rule.Color : "-").Append(' ')
                .Append(options.Length > 0 ? options : "-").Append(' ')
                .Append(rule.Pattern).Append('\n');
        }

        return text.ToString();
    }

    public static List<HighlightRule> Parse(string text)
    {
        var rules = new List<HighlightRule>();
        var number = 0;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            // Counted before the skip checks, so the error message gives the 1-based line number
            // with blank and comment lines included.
            number++;
            var line = raw.TrimStart();
            if (line.Length == 0 || line[0] == ';')
            {
                continue;
            }

            var match = Line().Match(line);
            if (!match.Success)
            {
                throw new FormatException($"Línea {number}: se esperaba \"color opciones patrón\" (por ejemplo: #FF5F5F w shutdown|down).");
            }

            var options = match.Groups[2].Value;
            rules.Add(new HighlightRule(
                match.Groups[3].Value,
                match.Groups[1].Value == "-" ? "" : match.Groups[1].Value.ToUpperInvariant(),
                !options.Contains('c'),
                options.Contains('w')));
        }

        return rules;
    }

    [GeneratedRegex(@"^(#[0-9A-Fa-f]{6}|-)[ \t]+([wc]{1,2}|-)[ \t]+(\S.*)$")]
    private static partial Regex Line();
}
