namespace Lanvivik.Core.Sftp;

/// <summary>
/// Las carpetas favoritas de cada panel, local y remoto: cómo se guardan, cómo se comparan y
/// cómo se añaden y se quitan. Son puras para poder probarlas sin arrancar interfaz ni abrir nada.
/// </summary>
public static class FavoriteFolders
{
    /// <summary>La forma en que se guarda un favorito: sin espacios alrededor ni barra final. En local, la raíz de una unidad conserva su barra (<c>X:\</c>); en remoto, la raíz <c>/</c> se queda como está.</summary>
    public static string Normalize(string path, bool local)
    {
        // No null check here: a null path throws at Trim.
        path = path.Trim();

        if (local)
        {
            var trimmed = path.TrimEnd('\\', '/');
            // Example: "C:\\\\" becomes "C:" and then "C:\\", so a drive root keeps its slash
            // while "C:\\dir\\" becomes "C:\\dir".
            return trimmed.EndsWith(':') ? trimmed + '\\' : trimmed;
        }

        // Example: "/srv/" becomes "/srv" while "/" stays as is; "//" becomes an empty string,
        // which Add rejects.
        return path.Length > 1 ? path.TrimEnd('/') : path;
    }

    /// <summary>En local no distingue mayúsculas de minúsculas, como el disco de Windows; en remoto sí.</summary>
    public static bool Contains(IEnumerable<string> favorites, string path, bool local)
    {
        var comparison = local ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var wanted = Normalize(path, local);
        // Both sides are normalised, so stored entries in an older form still match.
        return favorites.Any(f => string.Equals(Normalize(f, local), wanted, comparison));
    }

    /// <summary>Sin repetidos ni vacíos, y la lista queda ordenada para enseñarla tal cual.</summary>
    public static bool Add(List<string> favorites, string path, bool local)
    {
        var normalized = Normalize(path, local);
        if (normalized.Length == 0 || Contains(favorites, normalized, local))
            return false;

        favorites.Add(normalized);
        // The sort ignores case even for remote paths, where Contains tells "A" and "a" apart, so
        // both can stand side by side.
        favorites.Sort(StringComparer.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>Quita el favorito comparándolo ya normalizado: da igual que lleve barra final o no.</summary>
    public static bool Remove(List<string> favorites, string path, bool local)
    {
        var comparison = local ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var wanted = Normalize(path, local);
        // All entries that normalise to the same path are removed, not just the first.
        return favorites.RemoveAll(f => string.Equals(Normalize(f, local), wanted, comparison)) > 0;
    }
}
