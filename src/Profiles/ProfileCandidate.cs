using Lanvivik.Core.Models;

namespace Lanvivik.Core.Profiles;

/// <summary>Un perfil propuesto para guardar, con las conexiones que lo usan.</summary>
public sealed class ProfileCandidate
{
    public required AccessProfile Profile { get; init; }
    public required List<ConnectionEntry> Connections { get; init; }

    /// <summary>
    /// Set when a profile with this name is already stored.
    /// </summary>
    public bool Exists { get; init; }

    /// <summary>El nombre con el que se guardará. Editable en la ventana.</summary>
    public string Name { get; set; } = "";
}
