/*
 * Joins and splits slash-separated remote paths as plain strings; Name and Parent first strip
 * trailing slashes, except on one-character paths.
 */
namespace Lanvivik.Core.Sftp;

/// <summary>Rutas de estilo POSIX (UNIX) usadas en servidores remotos.</summary>
public static class RemotePath
{
    public static string Combine(string directory, string name)
        => directory.EndsWith('/') ? $"{directory}{name}" : $"{directory}/{name}";

    public static string Name(string path)
    {
        var trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
        var index = trimmed.LastIndexOf('/');
        // For "/a/b/" the trimmed "/a/b" yields "b"; a lone "/" comes back unchanged.
        return index >= 0 && index != trimmed.Length - 1 ? trimmed[(index + 1)..] : trimmed;
    }

    public static string Parent(string path)
    {
        var trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
        var index = trimmed.LastIndexOf('/');
        // A slash at index 0 (as in "/a") or no slash at all yields the root "/".
        return index > 0 ? trimmed[..index] : "/";
    }
}
