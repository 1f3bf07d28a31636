using Lanvivik.Core.Models;

namespace Lanvivik.Core.Profiles;

/// <summary>La identidad SSH de una conexión, resuelta de donde toque.</summary>
public static class ProfileResolver
{
    /// <summary>El nombre del perfil que da la identidad, o null si no lo da ninguno.
    /// Heredar sube por las carpetas y se queda con la más cercana que fije uno.</summary>
    public static string? ProfileNameFor(VaultData vault, ConnectionEntry entry) => entry.Credentials switch
    {
        CredentialSource.Profile => Clean(entry.ProfileName),
        CredentialSource.Inherit => InheritedName(vault, entry),
        _ => null,
    };

    /// <summary>El perfil de la carpeta más cercana, subiendo por los padres.</summary>
    public static string? InheritedName(VaultData vault, ConnectionNode node) =>
        InheritedName(PathTo(vault, node));

    /// <summary>Las carpetas hasta el nodo, de arriba abajo, sin contarlo a él.</summary>
    public static List<FolderNode> PathTo(VaultData vault, ConnectionNode node)
    {
        var path = new List<FolderNode>();
        // A node not found in the tree gives an empty path, so it inherits nothing.
        if (!FindPath(vault.Nodes, node, path)) path.Clear();
        return path;
    }

    /// <summary>La misma regla con el camino ya dado: las carpetas sin perfil no cortan la herencia.</summary>
    public static string? InheritedName(IEnumerable<FolderNode> foldersFromTop) =>
        foldersFromTop.Select(f => Clean(f.ProfileName)).LastOrDefault(name => name != null);

    /// <summary>Los nombres de perfil que usan las carpetas y las conexiones con perfil propio.</summary>
    public static List<string> ReferencedNames(VaultData vault) =>
        All(vault.Nodes)
            .Select(static n => n is FolderNode folder ? Clean(folder.ProfileName)
                : n is ConnectionEntry { Credentials: CredentialSource.Profile } entry ? Clean(entry.ProfileName) : null)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Cuántos cuelgan de un nombre: las conexiones que lo usan para sus
    /// credenciales y las carpetas que lo fijan.</summary>
    public static (int Connections, int Folders) CountUses(VaultData vault, string name)
    {
        int c = 0, f = 0;
        foreach (var node in All(vault.Nodes))
        {
            switch (node)
            {
                // Folders match by name alone; connections only when they actually use Profile
                // credentials.
                case FolderNode folder when Same(folder.ProfileName, name): f++; break;
                case ConnectionEntry { Credentials: CredentialSource.Profile } entry when Same(entry.ProfileName, name): c++; break;
            }
        }
        return (c, f);
    }

    /// <summary>Quita el perfil a las carpetas que lo fijan y pasa a heredar a las conexiones que lo usan.</summary>
    public static (int Connections, int Folders) Detach(VaultData vault, string name)
    {
        int c = 0, f = 0;
        foreach (var node in All(vault.Nodes))
        {
            // Connections that inherit keep inheriting and are not counted here.
            if (node is FolderNode folder && Same(folder.ProfileName, name)) { folder.ProfileName = null; f++; }
            else if (node is ConnectionEntry entry && entry.Credentials == CredentialSource.Profile && Same(entry.ProfileName, name))
            {
                // Switching to Inherit means the connection now takes its nearest folder's
                // profile, if any.
                entry.Credentials = CredentialSource.Inherit;
                entry.ProfileName = null;
                c++;
            }
        }
        return (c, f);
    }

    /// <summary>Cuántas cambia, carpetas y conexiones juntas.</summary>
    public static int Rename(VaultData vault, string oldName, string newName)
    {
        int changed = 0;
        foreach (var node in All(vault.Nodes))
        {
            if (node is FolderNode folder)
            {
                if (Same(folder.ProfileName, oldName)) { folder.ProfileName = newName; changed++; }
            }
            else if (node is ConnectionEntry entry && Same(entry.ProfileName, oldName))
            {
                entry.ProfileName = newName;
                changed++;
            }
        }
        return changed;
    }

    /// <summary>Todos los nodos; cada carpeta antes de los de dentro.</summary>
    public static IEnumerable<ConnectionNode> All(this IEnumerable<ConnectionNode> nodes) =>
        nodes.SelectMany(n => n is FolderNode f ? All(f.Children).Prepend(n) : [n]);

    private static bool FindPath(IEnumerable<ConnectionNode> nodes, ConnectionNode target, List<FolderNode> path)
    {
        foreach (var node in nodes)
        {
            // Identity, not equality, so two equal-looking nodes are not confused.
            if (ReferenceEquals(node, target)) return true;
            if (node is FolderNode folder)
            {
                path.Add(folder);
                if (FindPath(folder.Children, target, path)) return true;
                // Backtrack so the path holds only the folders on the current branch.
                path.RemoveAt(path.Count - 1);
            }
        }
        return false;
    }

    /// <summary>
    /// Only the stored name is trimmed; other is compared as passed.
    /// </summary>
    private static bool Same(string? name, string other) => string.Equals(name?.Trim(), other, StringComparison.OrdinalIgnoreCase);

    /// <summary>El nombre sin el espacio de alrededor; null si no hay ninguno.</summary>
    private static string? Clean(string? name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim();
}
