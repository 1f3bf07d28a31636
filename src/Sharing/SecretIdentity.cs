using System.Text.Json.Serialization;

namespace Lanvivik.Core.Sharing;

/// <summary>
/// Una identidad: el par de claves con el que se te reconoce.
///
/// <see cref="IsSsh"/> distingue las que apuntan a un fichero de clave SSH del disco.
/// </summary>
public sealed class SecretIdentity
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    /// <summary>Clave pública, Base64URL (32 bytes).</summary>
    public string PublicKey { get; set; } = "";

    /// <summary>Clave privada, Base64URL (32 bytes).</summary>
    public string PrivateKey { get; set; } = "";

    /// <summary>
    /// Local time, not UTC.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>
    /// IsSsh is derived from KeyPath, so it is not stored.
    /// </summary>
    [JsonIgnore]
    public bool IsSsh => !string.IsNullOrEmpty(KeyPath);

    /// <summary>Identidad SSH: ruta del fichero de clave y su frase de paso.</summary>
    public string? KeyPath { get; set; }
    /// <summary>
    /// Stored together with KeyPath so the SSH key file can be opened.
    /// </summary>
    public string? Passphrase { get; set; }
}
