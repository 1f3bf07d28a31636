/*
 * Parses icon SVG markup into a list of filled shapes, each held as normalized path data with an
 * affine matrix and a fill rule. Parse loads the XML, checks for an svg root and hands it to
 * Visit. Visit walks the tree recursively and passes the inherited fill state, fill rule and
 * composed matrix down to each child. ToPath turns each supported element into path data, and
 * NormalizePath rewrites path text into explicit, space-separated arguments. Seen counts why
 * elements were dropped, so that when nothing is drawable Parse can throw an SvgIconException
 * naming the likely cause.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Lanvivik.Core.Icons;

/// <summary>One drawn shape of an icon: its path and the transform that places it.</summary>
public sealed record SvgShape(string Data, double[] Matrix, bool EvenOdd)
{
    /// <summary>
    /// Compares each element exactly with Identity, so any nonzero skew or offset, however small,
    /// counts as a transform.
    /// </summary>
    public bool HasTransform => !Matrix.SequenceEqual(SvgIconParser.Identity);
}

/// <summary>
/// Turns the SVG inside icon markup into shapes a connection icon can draw.
///
/// Only filled shapes are kept (path, rect, circle, ellipse, polygon, polyline).
/// Everything is painted in the colour of the connection or the tag. Outlines
/// only, shadows, gradients, text and embedded images are ignored.
/// </summary>
public static partial class SvgIconParser
{
    /// <summary>The texts the icon dialog uses to tell the user what this needs.</summary>
    public static readonly string[] Requirements =
    [
        "Se usan solo las formas RELLENAS: path, rect, circle, ellipse, polygon y polyline. Todo se pinta de un solo color (el de la conexión o la etiqueta).",
        "Los iconos dibujados solo con trazo (línea, sin relleno: estilo Feather, Lucide, Tabler \"outline\") salen vacíos. Conviértelos antes a relleno: en Inkscape, Trazo > Trazo a trazado; en Figma o Illustrator, \"Outline stroke\" / \"Expandir\".",
        "Lo relleno de blanco se trata como fondo o hueco y no se dibuja; lo demás, sea del color que sea, se dibuja. Un rectángulo de fondo no blanco cubriría el icono: quítalo.",
        "No se admiten <use> ni símbolos, máscaras, recortes (clipPath), degradados, texto ni imágenes incrustadas: lo que dependa de ellos desaparece. Exporta con las formas expandidas (\"aplanar\").",
        "Se admiten transform (matrix, translate, scale, rotate, skew), fill-rule y estilos en el atributo style; las clases CSS de un bloque <style> se ignoran.",
        "Las esquinas redondeadas de rect (rx, ry) se pierden. Mejor icono cuadrado: se escala a 14-16 px manteniendo la proporción, así que uno muy alargado queda pequeño.",
        "Tamaño máximo del fichero: 512 KB. El mismo dibujo cargado dos veces no se duplica.",
    ];

    /// <summary>
    /// Compared with the string length in characters before any XML is read: 512 × 1024 = 524,288.
    /// </summary>
    public const int MaxFileLength = 512 * 1024;

    /// <summary>
    /// The identity matrix in (a,b,c,d,e,f) order. Shapes and ParseTransform can hand out this very
    /// array, and SvgShape.HasTransform compares against it, so it must never be modified.
    /// </summary>
    internal static readonly double[] Identity = [1, 0, 0, 1, 0, 0];

    /// <summary>
    /// Matched without case; Visit drops the whole subtree of these elements, so nothing inside is
    /// drawn or counted in Seen.
    /// </summary>
    static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
    {
        "defs", "clipPath", "mask", "symbol", "pattern", "marker", "metadata",
        "title", "desc", "style", "linearGradient", "radialGradient", "filter",
        "text", "image", "foreignObject", "script",
    };

    /// <summary>
    /// Never returns an empty list: an empty result ends in SvgIconException, as does any size, XML
    /// or root-element failure.
    /// </summary>
    public static List<SvgShape> Parse(string svg)
    {
        if (svg.Length > MaxFileLength)
            throw new SvgIconException("El fichero SVG es demasiado grande para un icono.");

        XElement root;
        try
        {
            // DTDs are ignored and no resolver is set, so no external entities or documents are
            // resolved.
            using var reader = XmlReader.Create(new StringReader(svg), new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
            });
            // A null Root becomes the empty-file message, and malformed XML is rethrown below as
            // the invalid-SVG message.
            root = XDocument.Load(reader).Root ?? throw new SvgIconException("El fichero está vacío.");
        }
        catch (XmlException)
        {
            throw new SvgIconException("El fichero no es un SVG válido.");
        }

        // Only the local name is checked, so an svg root in a namespace or in different case
        // passes.
        if (!root.Name.LocalName.Equals("svg", StringComparison.OrdinalIgnoreCase))
            throw new SvgIconException("El fichero no es un SVG.");

        var shapes = new List<SvgShape>();
        var seen = new Seen();
        // The walk starts with the identity matrix, filled set to true (SVG's default fill is
        // black) and the nonzero fill rule.
        Visit(root, Identity, true, false, shapes, seen);

        // The order of these checks decides which message wins when several causes were seen:
        // <use> first, then stroke-only, then white fills.
        if (shapes.Count == 0)
        {
            // Say which mistake it was, so the user does not have to guess.
            if (seen.Uses > 0)
                throw new SvgIconException(
                    "El SVG dibuja con <use> o símbolos, que no se admiten. Expórtalo con las formas expandidas (\"aplanar\").");
            if (seen.StrokeOnly > 0)
                throw new SvgIconException(
                    "El SVG está dibujado solo con trazo (sin relleno) y saldría vacío. Convierte el trazo a relleno (Inkscape: Trazo > Trazo a trazado; Figma/Illustrator: Outline stroke) y vuelve a cargarlo.");
            if (seen.White > 0)
                throw new SvgIconException(
                    "El SVG solo tiene formas rellenas de blanco, que se tratan como fondo. Cambia el color del dibujo a cualquier otro.");
            throw new SvgIconException(
                "El SVG no contiene formas rellenas (path, rect, circle, ellipse, polygon, polyline).");
        }
        return shapes;
    }

    /// <summary>Whether a fill is white: those shapes are background, the rest are the drawing.</summary>
    static bool IsWhite(string fill)
    {
        // Spaces are removed and case is folded first, so "RGB(255, 255, 255)" counts as white;
        // any form not listed here does not.
        var value = fill.Replace(" ", "").ToLowerInvariant();
        return value is "white" or "#fff" or "#ffffff" or "#ffffffff"
            or "rgb(255,255,255)" or "rgba(255,255,255,1)";
    }

    /// <summary>
    /// Counters of why elements produced no shape; Parse reads them only when nothing was kept, to
    /// choose its message.
    /// </summary>
    sealed class Seen
    {
        public int Uses;
        public int StrokeOnly;
        public int White;
    }

    /// <summary>
    /// Depth-first walk. filled and evenOdd are inherited from the ancestors and matrix is their
    /// composed transform; each element may override them and passes the updated values to its
    /// children. Shapes are appended in document order.
    /// </summary>
    static void Visit(XElement element, double[] matrix, bool filled, bool evenOdd,
        List<SvgShape> shapes, Seen seen)
    {
        var name = element.Name.LocalName;
        // display and visibility are read from this element only, and returning here also skips
        // all of its children.
        if (Skipped.Contains(name) ||
            Style(element, "display") == "none" ||
            Style(element, "visibility") == "hidden")
        {
            return;
        }

        // <use> is never resolved; it is only counted so Parse can explain an empty result.
        if (name.Equals("use", StringComparison.OrdinalIgnoreCase))
        {
            seen.Uses++;
            return;
        }

        // An explicit fill overrides the inherited one; without one, filled stays as the parent
        // left it.
        var fill = Style(element, "fill");
        if (fill is not null)
        {
            filled = !fill.Equals("none", StringComparison.OrdinalIgnoreCase);
            // White makes this element and any descendant without its own fill into a hole. The
            // counter rises once for each element that sets white, groups included.
            if (filled && IsWhite(fill))
            {
                filled = false;
                seen.White++;
            }
        }
        // Any value other than evenodd, such as nonzero, switches back to the nonzero rule.
        if (Style(element, "fill-rule") is { } rule)
            evenOdd = rule.Equals("evenodd", StringComparison.OrdinalIgnoreCase);

        var transform = Attribute(element, "transform");
        // The parent matrix is the outer factor, so a child's point goes through its own transform
        // first and then through its ancestors'.
        if (transform is not null)
            matrix = Multiply(matrix, ParseTransform(transform));

        // Groups and other containers give null here and only pass their state on to their
        // children.
        var data = ToPath(element);
        if (data is { Length: > 0 })
        {
            // An unfilled shape with a stroke, its own or inherited, counts as stroke-only; an
            // unfilled shape without a stroke is skipped without being counted.
            if (filled)
                shapes.Add(new SvgShape(data, matrix, evenOdd));
            else if (element.AncestorsAndSelf().Select(e => Style(e, "stroke")).FirstOrDefault(s => s is not null) is { } stroke && !stroke.Equals("none", StringComparison.OrdinalIgnoreCase))
                seen.StrokeOnly++;
        }
        else if (name.Equals("line", StringComparison.OrdinalIgnoreCase))
        {
            // ToPath gives null for line, so it is counted as stroke-only whatever its stroke
            // attribute says.
            seen.StrokeOnly++;
        }

        foreach (var child in element.Elements())
            Visit(child, matrix, filled, evenOdd, shapes, seen);
    }

    /// <summary>The shape of one element as path data, or null when it has none.</summary>
    static string? ToPath(XElement e)
    {
        switch (e.Name.LocalName)
        {
            case "path":
                // A missing d gives an empty string, which Visit treats as no shape; malformed d
                // text throws from NormalizePath.
                return NormalizePath(Attribute(e, "d") ?? "");

            // x and y default to 0. rx and ry are not read, so rounded corners come out square.
            // Example: x=2 y=3 width=4 height=5 gives "M 2 3 h 4 v 5 h -4 Z".
            case "rect":
            {
                var x = Number(e, "x");
                var y = Number(e, "y");
                var w = Number(e, "width");
                var h = Number(e, "height");
                return w > 0 && h > 0
                    ? $"M {F(x)} {F(y)} h {F(w)} v {F(h)} h {F(-w)} Z"
                    : null;
            }

            // Drawn as two half arcs, from the leftmost point to the rightmost and back. Example:
            // cx=12 cy=12 r=5 gives "M 7 12 A 5 5 0 1 0 17 12 A 5 5 0 1 0 7 12 Z". A zero radius
            // gives null.
            case "circle" or "ellipse":
            {
                var cx = Number(e, "cx");
                var cy = Number(e, "cy");
                var rx = e.Name.LocalName == "circle" ? Number(e, "r") : Number(e, "rx");
                var ry = e.Name.LocalName == "circle" ? rx : Number(e, "ry");
                return rx > 0 && ry > 0
                    ? $"M {F(cx - rx)} {F(cy)} A {F(rx)} {F(ry)} 0 1 0 {F(cx + rx)} {F(cy)} " +
                      $"A {F(rx)} {F(ry)} 0 1 0 {F(cx - rx)} {F(cy)} Z"
                    : null;
            }

            case "polygon" or "polyline":
            {
                // Coordinates are copied as matched text and are not reformatted through F. At
                // least three points and an even count are required. One L is followed by every
                // remaining pair through implicit repetition: "0,0 10,0 5,8" gives "M 0 0 L 10 0 5
                // 8 Z".
                var numbers = NumberPattern().Matches(Attribute(e, "points") ?? "").Select(m => m.Value).ToList();
                if (numbers.Count < 6 || numbers.Count % 2 != 0) return null;
                var sb = new StringBuilder($"M {numbers[0]} {numbers[1]} L");
                foreach (var n in numbers.Skip(2)) sb.Append(' ').Append(n);
                return sb.Append(" Z").ToString();
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Rewrites path data so every argument is an explicit number.
    /// SVG lets you drop the repeated command and glue signs together
    /// (M10 20 30 40, M0,0h24v24H0Z); a separator-splitting renderer cannot
    /// read that, so every argument is written out in full here.
    /// </summary>
    public static string NormalizePath(string data)
    {
        // position is the read cursor, shared by ref with the helpers. command is kept for
        // implicit repetition, and first marks that no command has been written yet.
        var sb = new StringBuilder(data.Length + 16);
        var position = 0;
        var command = '\0';
        var first = true;

        while (true)
        {
            SkipSeparators(data, ref position);
            if (position >= data.Length) break;

            var c = data[position];
            // A letter starts a new command; a number here instead repeats the current one.
            if (char.IsAsciiLetter(c))
            {
                command = c;
                position++;
                // Z takes no arguments, and a number right after it is rejected by the branch
                // below.
                if (command is 'Z' or 'z')
                {
                    sb.Append("Z ");
                    continue;
                }
                // Letters outside the supported set get 0 from ArgumentCount, so they fail here
                // instead of being copied.
                if (ArgumentCount(command) == 0)
                    throw new SvgIconException($"Comando de trazado no soportado: \"{command}\".");
                SkipSeparators(data, ref position);
            }
            else if (command is '\0' or 'Z' or 'z')
            {
                throw new SvgIconException("Datos de trazado no válidos.");
            }

            // The first command of a path must move.
            var effective = command;
            // A leading relative m is written as M, since SVG treats it as absolute when there is
            // no current point.
            if (first)
            {
                if (command is not ('M' or 'm'))
                    throw new SvgIconException("Un trazado debe empezar por un comando de movimiento.");
                effective = 'M';
                first = false;
            }
            // The letter is written again before every argument group, so "M10 20 30 40" becomes
            // "M 10 20 L 30 40" and "M0,0h24v24H0Z" becomes "M 0 0 h 24 v 24 H 0 Z".
            sb.Append(effective);

            var count = ArgumentCount(command);
            for (var i = 0; i < count; i++)
            {
                SkipSeparators(data, ref position);
                // Arc arguments 3 and 4 are the large-arc and sweep flags. Each is read as a
                // single 0 or 1 digit because it may be glued to what follows: "a1 1 0 011 1"
                // reads flags 0 and 1, then x = 1.
                var arc = command is 'A' or 'a';
                sb.Append(' ').Append(arc && i is 3 or 4 ? ReadFlag(data, ref position) : ReadNumber(data, ref position));
            }
            sb.Append(' ');

            // Trailing numbers after a command are an implicit repetition.
            if (command == 'M') command = 'L';
            else if (command == 'm') command = 'l';
        }

        // TrimEnd removes the space left after the last group.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The argument count of one repetition, for upper or lower case alike. Z is handled by the
    /// caller, and every other letter gives 0.
    /// </summary>
    static int ArgumentCount(char command) => char.ToUpperInvariant(command) switch
    {
        'M' or 'L' or 'T' => 2,
        'H' or 'V' => 1,
        'C' => 6,
        'Q' or 'S' => 4,
        'A' => 7,
        _ => 0,
    };

    /// <summary>
    /// Whitespace and commas are separators, and a run of them, several commas included, is skipped
    /// as one.
    /// </summary>
    static void SkipSeparators(string data, ref int position)
    {
        while (position < data.Length && (char.IsWhiteSpace(data[position]) || data[position] == ','))
            position++;
    }

    static string ReadFlag(string data, ref int position)
    {
        if (position < data.Length && data[position] is '0' or '1')
            return data[position++].ToString();
        throw new SvgIconException("Datos de trazado no válidos.");
    }

    static string ReadNumber(string data, ref int position)
    {
        // The match must start exactly at position, so glued numbers split correctly: "1.5.5"
        // reads 1.5 and then .5, and "-3-4" reads -3 and then -4.
        var match = NumberPattern().Match(data, position);
        // A value that parses to infinity, such as 1e999, is rejected too.
        if (!match.Success || match.Index != position ||
            !double.TryParse(match.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value))
        {
            throw new SvgIconException("Datos de trazado no válidos.");
        }
        position += match.Length;
        // Written back through F, so path numbers keep at most four decimals: 1.23456 becomes
        // 1.2346.
        return F(value);
    }

    /// <summary>The transform attribute as one matrix, in SVG's (a,b,c,d,e,f) order.</summary>
    static double[] ParseTransform(string text)
    {
        // Calls are folded left to right, each multiplied on the right. For "translate(10)
        // scale(2)", points are scaled first and then moved, giving [2,0,0,2,10,0].
        var result = Identity;
        foreach (Match call in TransformPattern().Matches(text))
        {
            // Numbers are taken by the pattern, so arguments may be separated by commas, spaces or
            // nothing.
            var v = NumberPattern().Matches(call.Groups[2].Value)
                .Select(m => double.Parse(m.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture))
                .ToArray();
            // Missing arguments fall back to a default instead of failing: translate(5) has ty 0,
            // and scale(2) is uniform.
            double arg(int i, double fallback = 0) => i < v.Length ? v[i] : fallback;

            // Names are matched with case. An unknown name, or matrix without exactly six numbers,
            // throws. Rotation about a point is translate(cx,cy)·rotate·translate(−cx,−cy).
            // rotate(90) maps (1,0) to about (0,1). Angles are in degrees.
            double[] m = call.Groups[1].Value switch
            {
                "matrix" when v.Length == 6 => v,
                "translate" => [1, 0, 0, 1, arg(0), arg(1)],
                "scale" => [arg(0, 1), 0, 0, arg(1, arg(0, 1)), 0, 0],
                "rotate" when arg(0) * Math.PI / 180 is var angle &&
                              new[] { Math.Cos(angle), Math.Sin(angle), -Math.Sin(angle), Math.Cos(angle), 0, 0 } is var rot
                    => v.Length < 3
                        ? rot
                        : Multiply(Multiply([1, 0, 0, 1, v[1], v[2]], rot), [1, 0, 0, 1, -v[1], -v[2]]),
                "skewX" => [1, 0, Math.Tan(arg(0) * Math.PI / 180), 1, 0, 0],
                "skewY" => [1, Math.Tan(arg(0) * Math.PI / 180), 0, 1, 0, 0],
                _ => throw new SvgIconException("El SVG usa una transformación no soportada."),
            };

            result = Multiply(result, m);
        }
        return result;
    }

    /// <summary>
    /// Multiplies two affine matrices as 3×3 products, outer × inner, so inner is applied to a
    /// point first. Example: outer [1,0,0,1,10,0] and inner [2,0,0,2,0,0] give [2,0,0,2,10,0],
    /// mapping (1,1) to (12,2).
    /// </summary>
    static double[] Multiply(double[] outer, double[] inner) =>
    [
        outer[0] * inner[0] + outer[2] * inner[1],
        outer[1] * inner[0] + outer[3] * inner[1],
        outer[0] * inner[2] + outer[2] * inner[3],
        outer[1] * inner[2] + outer[3] * inner[3],
        outer[0] * inner[4] + outer[2] * inner[5] + outer[4],
        outer[1] * inner[4] + outer[3] * inner[5] + outer[5],
    ];

    /// <summary>An XML attribute by name, ignoring the namespace prefix.</summary>
    static string? Attribute(XElement element, string name) =>
        element.Attributes().FirstOrDefault(a => a.Name.LocalName == name && a.Name.NamespaceName.Length == 0)
            ?.Value.Trim();

    /// <summary>The value from the style attribute first, then the attribute itself.</summary>
    static string? Style(XElement element, string name)
    {
        // Splits on ';' and then on the first ':'. For "fill: red; stroke:none", a fill lookup
        // returns "red". Pieces without a colon, such as an empty tail, are ignored, and the first
        // match wins.
        foreach (var pair in (Attribute(element, "style") ?? "").Split(';'))
        {
            var parts = pair.Split(':', 2);
            if (parts.Length == 2 && parts[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return parts[1].Trim();
        }
        return Attribute(element, name);
    }

    /// <summary>
    /// Only the first number in the text is read, so "10px" gives 10; a missing or non-numeric
    /// attribute gives 0.
    /// </summary>
    static double Number(XElement element, string name)
    {
        var value = Attribute(element, name) ?? "";
        var match = NumberPattern().Match(value);
        return match.Success
            ? double.Parse(match.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture)
            : 0;
    }

    /// <summary>
    /// Invariant culture keeps the dot as decimal mark whatever the locale. Up to four decimals are
    /// written and trailing zeros are dropped, so 2.50 becomes "2.5".
    /// </summary>
    static string F(double value) => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An optional sign, digits with an optional fraction or a bare leading-dot fraction, then an
    /// optional exponent; one match never takes a second dot.
    /// </summary>
    [GeneratedRegex(@"[+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?")]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Captures the call name and the text inside its parentheses; anything between calls is
    /// skipped.
    /// </summary>
    [GeneratedRegex(@"(\w+)\s*\(([^)]*)\)")]
    private static partial Regex TransformPattern();
}
