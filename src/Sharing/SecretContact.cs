namespace Lanvivik.Core.Sharing;

/// <summary>
/// Una persona añadida por su clave pública.
/// </summary>
public sealed class SecretContact
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Alias { get; set; } = "";

    /// <summary>Clave pública, Base64URL (32 bytes).</summary>
    public string PublicKey { get; set; } = "";

    /// <summary>
    /// Local time, as in SecretIdentity.Created.
    /// </summary>
    public DateTime Added { get; set; } = DateTime.Now;
}
