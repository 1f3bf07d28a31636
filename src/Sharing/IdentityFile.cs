/*
 * Export serializes a non-SSH identity's id, name, key pair and creation time as JSON tagged with
 * Kind and version 1, then encrypts the text with the caller's password. Import reverses this and
 * checks the tag and both key lengths before rebuilding a SecretIdentity.
 */
using System.Text.Json;

namespace Lanvivik.Core.Sharing;

/// <summary>
/// Exporta e importa una identidad.
///
/// El fichero se escribe cifrado siempre con una contraseña: contiene la clave privada.
/// </summary>
public static class IdentityFile
{
    const string Kind = "lanvivik-identity";

    public const int MinPasswordLength = 8;

    public static string Export(SecretIdentity identity, string password)
    {
        // SSH identities hold a key file path instead of key material, and an empty PrivateKey
        // would export nothing usable, so both are refused.
        if (identity.IsSsh || string.IsNullOrEmpty(identity.PrivateKey))
            throw new InvalidOperationException("Esta identidad sale de una clave SSH: lo que hay que guardar es ese fichero de clave.");

        var payload = new Payload(Kind, 1, identity.Id, identity.Name, identity.PublicKey, identity.PrivateKey, identity.Created);
        return SecretText.EncryptWithPassword(JsonSerializer.Serialize(payload), password, null);
    }

    public static SecretIdentity Import(string text, string password)
    {
        var json = SecretText.DecryptWithPassword(text, password);
        Payload? payload;
        // Malformed JSON becomes null, so it fails the same check below as a file of another kind.
        try { payload = JsonSerializer.Deserialize<Payload>(json); }
        catch (JsonException) { payload = null; }

        // Version is not checked on import, and every failed check throws the same message.
        if (payload?.Kind != Kind ||
            Base64Url.TryDecode(payload.PublicKey)?.Length != SecretKeys.KeyLength ||
            Base64Url.TryDecode(payload.PrivateKey)?.Length != SecretKeys.KeyLength)
            throw new SecretTextException("El fichero no contiene una identidad de LanviVik.");

        return new SecretIdentity
        {
            Id = payload.Id,
            Name = payload.Name,
            PublicKey = payload.PublicKey,
            PrivateKey = payload.PrivateKey,
            Created = payload.Created,
        };
    }

    sealed record Payload(
        string Kind,
        int Version,
        Guid Id,
        string Name,
        string PublicKey,
        string PrivateKey,
        DateTime Created);
}
