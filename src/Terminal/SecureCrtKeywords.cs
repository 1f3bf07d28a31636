/*
 * Turns SecureCRT keyword-highlighting text into a HighlightSet of rules with #RRGGBB colours, a
 * fallback colour and a shared case setting. It throws FormatException when nothing usable is
 * found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanvivik.Core.Terminal;

public static partial class SecureCrtKeywords
{
    public const int MaxRules = 400;

    public static HighlightSet Parse(string text, string name)
    {
        // Case matching is on only when the Match Case hex value is non-zero.
        var matchCase = MatchCase().Match(text) is { Success: true } m
            && m.Groups[1].Value.TrimStart('0').Length > 0;
        var entries = new List<(string Pattern, string Color, bool Partial)>();
        foreach (Match match in Entry().Matches(text))
        {
            var pattern = match.Groups[1].Value;
            if (pattern.StartsWith("[*]", StringComparison.Ordinal) || pattern.Length == 0)
                continue;
            var value = match.Groups[2].Value;
            // The value is read as 00BBGGRR and reordered, so 00FF8000 gives #0080FF.
            var color = $"#{value[6..8]}{value[4..6]}{value[2..4]}".ToUpperInvariant();
            var flags = int.Parse(match.Groups[3].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            entries.Add((pattern, color, (flags & 1) != 0));
        }
        if (entries.Count == 0)
            throw new FormatException("El fichero no contiene palabras de resaltado de SecureCRT.");

        string? fallback = null;
        var last = entries[^1];
        // A last entry that is a literal, is exactly ".*" or starts with ".*|" supplies the
        // default colour and is not kept as a rule.
        if (!last.Partial || last.Pattern.StartsWith(".*|", StringComparison.Ordinal) || last.Pattern == ".*")
        {
            fallback = last.Color;
            entries.RemoveAt(entries.Count - 1);
        }

        var rules = new List<HighlightRule>();
        foreach (var (pattern, color, isPartial) in entries.Take(MaxRules))
        {
            // Entries with flag bit 1 are used as regular expressions, while the others are
            // escaped so they match literally. A rule whose colour equals the fallback gets an
            // empty colour.
            var effective = isPartial ? pattern : Regex.Escape(pattern);
            try { _ = new Regex(effective); } catch (ArgumentException) { continue; }
            rules.Add(new HighlightRule(effective, color == fallback ? "" : color, !matchCase, true));
        }
        if (rules.Count == 0)
            throw new FormatException("El fichero no contiene palabras de resaltado de SecureCRT.");
        // The first ten hex digits of the SHA-256 of the lowercased name form the id, so names
        // that differ only in case share an id.
        var id = "securecrt-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant())))[..10].ToLowerInvariant();
        return new HighlightSet(id, name, rules);
    }

    [GeneratedRegex("^\\s*\"(.*)\",([0-9A-Fa-f]{8}),([0-9A-Fa-f]{8})\\s*$", RegexOptions.Multiline)]
    private static partial Regex Entry();

    [GeneratedRegex("^D:\"Match Case\"=([0-9A-Fa-f]{8})", RegexOptions.Multiline)]
    private static partial Regex MatchCase();
}
