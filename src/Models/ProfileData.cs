using Lanvivik.Core.Sharing;

namespace Lanvivik.Core.Models;

/// <summary>Lo que guarda <c>profiles.dat</c>.</summary>
public sealed class ProfileData
{
    public List<AccessProfile> Profiles { get; set; } = [];

    /// <summary>Por nombre de perfil, la ruta de la última clave que aceptó el servidor.</summary>
    public Dictionary<string, string> LastKeys { get; set; } = [];
    public List<SecretIdentity> Identities { get; set; } = [];
}
