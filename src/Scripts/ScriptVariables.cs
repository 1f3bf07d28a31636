using System.Text.RegularExpressions;

namespace Lanvivik.Core.Scripts;

/// <summary>Variables de un guion: los datos de la sesión y la fecha y hora del momento.</summary>
public static class ScriptVariables
{
    public static readonly string[] Names = ["host", "port", "user", "name", "date", "time"];
    /// <summary>
    /// The lookbehind skips "${host}", so that text is left as written; names match in any case.
    /// </summary>
    private static readonly Regex Pattern = new(@"(?<!\$)\{(host|port|user|name|date|time)\}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Callers pass now so date and time come from one instant and tests can fix it.
    /// </summary>
    public static string Expand(string text, string host, int port, string user, string name, DateTime now)
    {
        // Date uses "yyyy-MM-dd" and time uses 24-hour "HH:mm:ss", for example 2024-03-05 and
        // 14:07:09.
        return Pattern.Replace(text, match => match.Groups[1].Value.ToLowerInvariant() switch
        {
            "host" => host,
            "port" => port.ToString(),
            "user" => user,
            "name" => name,
            "date" => now.ToString("yyyy-MM-dd"),
            "time" => now.ToString("HH:mm:ss"),
            _ => match.Value, // nunca se da, el patrón solo admite estas seis palabras
        });
    }

    /// <summary>Las variables que usa un texto, en minúsculas y sin repetir.</summary>
    public static IReadOnlyList<string> Used(string text) =>
        [.. Pattern.Matches(text).Select(m => m.Groups[1].Value.ToLowerInvariant()).Distinct()];
}
