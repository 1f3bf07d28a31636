/*
 * Edits and moves several carets or selections at once over one string. Type, Backspace and Delete
 * first merge the regions with Normalize, turn each region into a range to replace, and pass the
 * ranges to Apply. Apply returns the edits last-to-first, plus one empty caret region per edit in
 * post-edit offsets. NextOccurrence supplies more regions holding the same text as the newest one.
 */
namespace Lanvivik.Core.Text;

public static class MultiCursor
{
    public static Region? WordAt(string text, int offset)
    {
        offset = Math.Clamp(offset, 0, text.Length);
        var a = offset;
        while (a > 0 && IsWord(text[a - 1]))
        {
            a--;
        }

        var b = offset;
        while (b < text.Length && IsWord(text[b]))
        {
            b++;
        }

        return b > a ? new Region(a, b) : null;
    }

    public static Region? NextOccurrence(string text, IReadOnlyList<Region> regions)
    {
        if (regions.Count == 0 || regions[^1].IsEmpty)
        {
            return null;
        }

        var last = regions[^1];
        var needle = text.Substring(last.Start, last.Length);
        var from = last.End;
        // The first pass searches from the end of the newest region. The second pass restarts at
        // offset 0, so the search wraps around the text.
        for (var pass = 0; pass < 2; pass++)
        {
            int found;
            for (var at = from; (found = text.IndexOf(needle, at, StringComparison.Ordinal)) >= 0; at = found + 1)
            {
                var region = new Region(found, found + needle.Length);
                // Hits that overlap any existing region are skipped, so repeated calls add each
                // occurrence once and end with null.
                if (!regions.Any(r => r.Start < region.End && region.Start < r.End))
                {
                    return region;
                }
            }

            from = 0;
        }

        return null;
    }

    public static (List<TextEdit> Edits, List<Region> Regions) Type(IReadOnlyList<Region> regions, string typed)
    {
        return Apply(Normalize(regions).Select(r => (r.Start, r.End, typed)).ToList());
    }

    public static (List<TextEdit> Edits, List<Region> Regions) Backspace(string text, IReadOnlyList<Region> regions)
    {
        return Apply(Normalize(regions)
            .Select(r => r.IsEmpty ? (Previous(text, r.Start), r.Start, "") : (r.Start, r.End, ""))
            .ToList());
    }

    public static (List<TextEdit> Edits, List<Region> Regions) Delete(string text, IReadOnlyList<Region> regions)
    {
        return Apply(Normalize(regions)
            .Select(r => r.IsEmpty ? (r.Start, Next(text, r.Start), "") : (r.Start, r.End, ""))
            .ToList());
    }

    public static List<Region> Move(string text, IReadOnlyList<Region> regions, CaretMove move)
    {
        return Normalize(regions.Select(r =>
        {
            var target = move switch
            {
                CaretMove.Left => r.IsEmpty ? Previous(text, r.Start) : r.Start,
                CaretMove.Right => r.IsEmpty ? Next(text, r.End) : r.End,
                CaretMove.Home => LineStart(text, r.End),
                _ => LineEnd(text, r.End),
            };
            return new Region(target, target);
        }).ToList());
    }

    public static List<Region> Normalize(IEnumerable<Region> regions)
    {
        var merged = new List<Region>();
        foreach (var r in regions.OrderBy(r => r.Start).ThenBy(r => r.End))
        {
            // Overlapping ranges, exact duplicates and carets at the same offset fold into one.
            // Touching ranges such as [2,5) and [5,8) stay separate.
            if (merged.Count > 0 && (r.Start < merged[^1].End || r == merged[^1] ||
                                     (r.IsEmpty && merged[^1].IsEmpty && r.Start == merged[^1].Start)))
            {
                merged[^1] = new Region(merged[^1].Start, Math.Max(merged[^1].End, r.End));
            }
            else
            {
                merged.Add(r);
            }
        }

        return merged;
    }

    private static (List<TextEdit> Edits, List<Region> Regions) Apply(List<(int Start, int End, string Text)> ranges)
    {
        var edits = new List<TextEdit>();
        var regions = new List<Region>();
        var shift = 0;
        var covered = 0;
        foreach (var (start, end, text) in ranges)
        {
            // A Backspace range can reach back into the range before it. Starting at covered trims
            // that overlap, and a range ending before covered is dropped.
            var from = Math.Max(start, covered);
            if (end < from)
            {
                continue;
            }

            edits.Add(new TextEdit(from, end - from, text));
            // shift holds the net length change from earlier edits. Example: typing "x" over [2,5)
            // gives a caret at 3 and shift -2, so a caret at 7 lands at 7 - 2 + 1 = 6.
            var caret = from + shift + text.Length;
            regions.Add(new Region(caret, caret));
            shift += text.Length - (end - from);
            covered = end;
        }

        // Edits are applied end to start so that each edit leaves the offsets of the earlier ones
        // valid.
        edits.Reverse();
        return (edits, Normalize(regions));
    }

    private static bool IsWord(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }

    private static int Previous(string text, int offset)
    {
        if (offset <= 0)
        {
            return 0;
        }

        // A CRLF pair counts as one step, so the caret never stops between the two characters.
        if (offset >= 2 && text[offset - 1] == '\n' && text[offset - 2] == '\r')
        {
            return offset - 2;
        }

        return offset - 1;
    }

    private static int Next(string text, int offset)
    {
        if (offset >= text.Length)
        {
            return text.Length;
        }

        return text[offset] == '\r' && offset + 1 < text.Length && text[offset + 1] == '\n' ? offset + 2 : offset + 1;
    }

    private static int LineStart(string text, int offset)
    {
        if (offset <= 0)
        {
            return 0;
        }

        return text.LastIndexOf('\n', offset - 1) + 1;
    }

    private static int LineEnd(string text, int offset)
    {
        var newline = text.IndexOfAny(['\r', '\n'], Math.Min(offset, text.Length));
        return newline < 0 ? text.Length : newline;
    }
}
