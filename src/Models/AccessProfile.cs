namespace Lanvivik.Core.Models;

/// <summary>Un perfil de acceso: un usuario con sus credenciales, para varias conexiones.</summary>
public sealed class AccessProfile
{
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Password { get; set; }
    public List<ProfileKey> Keys { get; set; } = [];
    public bool UseAgent { get; set; }
}

/// <summary>Un fichero de clave privada del perfil y su frase de paso.</summary>
public sealed class ProfileKey
{
    public string Path { get; set; } = "";
    public string? Passphrase { get; set; }
}
