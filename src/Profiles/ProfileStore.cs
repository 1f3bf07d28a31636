using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Lanvivik.Core.Models;

namespace Lanvivik.Core.Profiles;

/// <summary>No se pudieron leer los perfiles de acceso.</summary>
public sealed class ProfileStoreException(string message) : Exception(message);

/// <summary>
/// Los perfiles de acceso, en <c>profiles.dat</c> dentro de <c>%APPDATA%\Lanvivik</c>,
/// protegidos con las funciones que se le pasan.
/// </summary>
public static class ProfileStore
{
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvivik", "profiles.dat");

    /// <summary>Sin fichero, en limpio.</summary>
    public static ProfileData Load(string path, Func<byte[], byte[]> unprotect)
    {
        // A missing file is treated as no profiles yet, not as an error.
        if (!File.Exists(path)) return new ProfileData();

        byte[]? json = null;
        try
        {
            json = unprotect(File.ReadAllBytes(path));
            var data = JsonSerializer.Deserialize<ProfileData>(json) ?? new ProfileData();
            // Null lists from older or partial JSON become empty so callers need not check.
            data.Profiles ??= [];
            data.LastKeys ??= [];
            data.Identities ??= [];
            return data;
        }
        catch (Exception ex) when (
            ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            throw new ProfileStoreException("No se pueden leer los perfiles de acceso. El fichero pertenece a otro usuario u otro equipo, o está dañado.");
        }
        finally
        {
            // The decrypted plaintext is wiped even when parsing fails.
            if (json is not null) CryptographicOperations.ZeroMemory(json);
        }
    }

    /// <remarks>Escribe a un fichero temporal y luego lo cambia por el viejo (dejando un <c>.bak</c>).</remarks>
    public static void Save(string path, ProfileData data, Func<byte[], byte[]> protect)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        var json = JsonSerializer.SerializeToUtf8Bytes(data);
        var temporal = path + ".tmp";
        try
        {
            // Writing to a temporary file first keeps the old file intact if protecting or writing
            // fails.
            File.WriteAllBytes(temporal, protect(json));
        }
        finally
        {
            // Plaintext JSON is wiped whether or not the write succeeded.
            CryptographicOperations.ZeroMemory(json);
        }

        // Replace swaps the file in and keeps the previous one as .bak; Move is used when there is
        // none yet.
        if (File.Exists(path))
            File.Replace(temporal, path, path + ".bak");
        else
            File.Move(temporal, path);
    }
}
