namespace Lanvivik.Core.Text;

/// <summary>
/// Decides how a file's text should be colored and folded, from its path alone.
/// Coloring is never detected from content: sniffing "nginx" off bytes misfires often
/// enough to be worse than plain text, and a directory literally named <c>nginx</c> is
/// as strong a statement as it gets.
/// </summary>
public static class SyntaxFiles
{
    public const string Nginx = "Nginx";
    public const string Caddy = "Caddy";
    public const string Shell = "Shell";
    public const string Yaml = "YAML";
    public const string Config = "Config";
    public const string Log = "Log";

    private static readonly HashSet<string> BraceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".js", ".mjs", ".cjs", ".ts", ".jsx", ".tsx", ".cs", ".java", ".c", ".h",
        ".cpp", ".hpp", ".cc", ".css", ".scss", ".less", ".php", ".go", ".rs", ".kt", ".kts",
        ".swift", ".groovy", ".gradle", ".tf", ".hcl",
    };

    private static readonly HashSet<string> MarkupExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xml", ".xaml", ".csproj", ".props", ".targets", ".config", ".html", ".htm", ".svg",
        ".xsd", ".xsl", ".xslt", ".nuspec", ".resx",
    };

    /// <summary>The canonical coloring set for a file, or <c>null</c> for plain text.</summary>
    public static string? ColoringFor(string path)
    {
        (var name, var extension, var folders) = Parts(path);

        // Nginx is checked first because its .conf files would otherwise fall into the generic
        // Config rule below.
        if (IsNginx(name, extension, folders))
        {
            return Nginx;
        }

        if (IsCaddy(name, extension))
        {
            return Caddy;
        }

        // name is compared lowercased, so "Dockerfile" matches too; dot files such as ".bashrc"
        // have no extension and match by name.
        if (name is "dockerfile" or ".env" or ".profile" or ".bashrc" || extension is ".sh" or ".bash" or ".zsh" or ".env" or ".profile" or ".bashrc")
        {
            return Shell;
        }

        if (extension is ".yml" or ".yaml")
        {
            return Yaml;
        }

        if (extension is ".ini" or ".cnf" or ".cfg" or ".conf" or ".toml" or ".repo" or ".properties" or ".service")
        {
            return Config;
        }

        return extension == ".log" ? Log : null;
    }

    /// <summary>
    /// How to fold a file, picked from its path. Indentation is the only honest default:
    /// it folds anything configuration-shaped, and applied to prose it just hides
    /// paragraphs, which is harmless.
    /// </summary>
    public static FoldStyle FoldStyleFor(string path)
    {
        (var name, var extension, var folders) = Parts(path);

        // Nginx and Caddy files fold by braces even though their extensions are not in
        // BraceExtensions.
        if (IsNginx(name, extension, folders) || IsCaddy(name, extension) || BraceExtensions.Contains(extension))
        {
            return FoldStyle.Braces;
        }

        if (MarkupExtensions.Contains(extension))
        {
            return FoldStyle.Markup;
        }

        // Logs do not fold at all; anything else unmatched folds by indentation.
        return extension == ".log" ? FoldStyle.None : FoldStyle.Indentation;
    }

    private static bool IsNginx(string name, string extension, string[] folders)
    {
        return name == "nginx.conf" ||
               folders.Contains("nginx") && (extension == ".conf" || folders[^1] is "sites-available" or "sites-enabled");
    }

    private static bool IsCaddy(string name, string extension)
    {
        return name == "caddyfile" || name.StartsWith("caddyfile.", StringComparison.Ordinal) ||
               extension is ".caddy" or ".caddyfile";
    }

    private static (string Name, string Extension, string[] Folders) Parts(string path)
    {
        // Both slash kinds split, so Windows and Unix paths are treated alike; all parts are
        // lowercased for the comparisons above.
        var segments = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.ToLowerInvariant()).ToArray();
        var name = segments.Length > 0 ? segments[^1] : "";
        var dot = name.LastIndexOf('.');
        // dot > 0 keeps a leading-dot name like ".bashrc" extensionless; "a.conf" gives ".conf".
        return (name, dot > 0 ? name[dot..] : "", segments.Length > 1 ? segments[..^1] : []);
    }
}
