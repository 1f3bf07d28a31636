using Lanvivik.Core.Models;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanvivik.Core.Ssh;

/// <summary>Carries the host key that the server presented and that was not trusted.</summary>
public sealed class HostKeyRejectedException : Exception
{
    public HostKeyRejectedException(HostKeyInfo key)
        : base($"No se confía en la clave del host {key.Host}:{key.Port} ({key.Fingerprint}).") => Key = key;

    public HostKeyInfo Key { get; }
}

/// <summary>
/// Carries credentials into a connection that are not stored in the entry itself —
/// a password, agent keys, or a login held by a profile. Nothing here is persisted.
/// </summary>
public sealed record SshCredentials(
    string? Password,
    IReadOnlyList<IPrivateKeySource> Keys,
    string? Username = null)
{
    public static SshCredentials FromPassword(string password) => new(password, []);
    public static SshCredentials FromAgent(IReadOnlyList<IPrivateKeySource> keys) => new(null, keys);
}

/// <summary>Where the TCP connection is actually made — the relay that forwards to a device, or the device itself.</summary>
public readonly record struct SshEndpoint(string Host, int Port);

public static partial class SshConnectionFactory
{
    /// <summary>
    /// Builds the <see cref="ConnectionInfo"/> for an entry.
    ///
    /// Per-connection credentials take precedence over the entry's stored ones. When
    /// <paramref name="credentials"/> carries a <see cref="SshCredentials.Username"/> — the
    /// profile login a device asked for — it replaces the entry's own username outright.
    /// A private key is used before the password, just as OpenSSH prefers it.
    /// If the entry has key auth but no file, the connection fails: no fallback.
    ///
    /// When <paramref name="via"/> is given, that is where the TCP connection lands —
    /// the relay that forwards on to the device — while <paramref name="entry"/>
    /// remains the device and its credentials.
    /// </summary>
    public static ConnectionInfo Create(
        ConnectionEntry entry, SshCredentials? credentials = null, SshEndpoint? via = null)
    {
        // A profile username means the entry's stored key and password are ignored entirely.
        var fromProfile = credentials?.Username is not null;
        var username = (credentials?.Username ?? entry.Username).Trim();
        if (string.IsNullOrWhiteSpace(entry.Host)) throw new ArgumentException("Falta el host.");
        if (username.Length == 0) throw new ArgumentException("Falta el usuario.");

        var methods = new List<AuthenticationMethod>();
        // Key auth from the entry is exclusive: no agent keys or password are added alongside it.
        if (!fromProfile && entry.AuthMethod == AuthMethod.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(entry.PrivateKeyPath))
                throw new ArgumentException("Falta la ruta de la clave privada.");

            methods.Add(new PrivateKeyAuthenticationMethod(username, LoadKeyFile(entry.PrivateKeyPath, entry.Passphrase)));
        }
        else
        {
            // Keys carried by the credentials are offered before the password.
            if (credentials?.Keys is { Count: > 0 } keys)
                methods.Add(new PrivateKeyAuthenticationMethod(username, [.. keys]));

            // With a profile login only the profile's password counts, and it may be null;
            // otherwise a per-connection password overrides the entry's.
            var password = fromProfile ? credentials!.Password : credentials?.Password ?? entry.Password;
            if (!string.IsNullOrEmpty(password))
            {
                methods.Add(new PasswordAuthenticationMethod(username, password));

                // Many hosts (Solaris, some BSDs) refuse the "password" method and only accept
                // keyboard-interactive, which Renci leaves off the list unless handlers are attached.
                var kbd = new KeyboardInteractiveAuthenticationMethod(username);
                // Only prompts that look like password requests get an answer; others are left
                // unset.
                kbd.AuthenticationPrompt += (_, e) =>
                {
                    foreach (var prompt in e.Prompts)
                        if (PasswordPrompt().IsMatch(prompt.Request))
                            prompt.Response = password;
                };
                methods.Add(kbd);
            }

            // Reached only when there are no keys and the password is null or empty.
            if (methods.Count == 0)
                throw new ArgumentException("La conexión no tiene contraseña ni claves con las que autenticarse.");
        }

        // A relay endpoint replaces both host and port; the entry's host is still required above.
        var (host, port) = via ?? new SshEndpoint(entry.Host.Trim(), entry.Port);
        var info = new ConnectionInfo(host, port, username, [.. methods])
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        PreferFastCiphers(info);
        return info;
    }

    /// <summary>
    /// Moves the AEAD ciphers to the front of the negotiation list; the other ciphers
    /// keep their order.
    /// </summary>
    private static void PreferFastCiphers(ConnectionInfo info)
    {
        string[] fast = ["aes128-gcm@openssh.com", "aes256-gcm@openssh.com", "chacha20-poly1305@openssh.com"];
        // OrderBy is stable, so ciphers outside the list share rank fast.Length and keep their
        // order; e.g. chacha20 gets 2, aes256-ctr gets 3.
        var encryptions = info.Encryptions.OrderBy(e =>
        {
            var i = Array.IndexOf(fast, e.Key);
            return i < 0 ? fast.Length : i;
        }).ToList();
        // The dictionary is rebuilt because its enumeration order is what goes into the
        // negotiation list.
        info.Encryptions.Clear();
        foreach (var (name, cipher) in encryptions) info.Encryptions.Add(name, cipher);
    }

    /// <summary>
    /// Loads a private key file as a <see cref="PrivateKeyFile"/>. An empty passphrase is
    /// the same as none.
    /// </summary>
    public static PrivateKeyFile LoadKeyFile(string path, string? passphrase)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"No existe el fichero de clave privada: {path}");

        try
        {
            // An empty passphrase goes through the no-passphrase constructor.
            return string.IsNullOrEmpty(passphrase) ? new PrivateKeyFile(path) : new PrivateKeyFile(path, passphrase);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A PEM key decrypted with the wrong passphrase fails its padding check.
            throw new ArgumentException("Passphrase de la clave privada incorrecta.");
        }
        catch (SshPassPhraseNullOrEmptyException)
        {
            throw new ArgumentException("La clave privada está cifrada: hace falta su passphrase.");
        }
        catch (SshException ex) when (ex.Message.Contains("check bytes", StringComparison.OrdinalIgnoreCase)
                                   || ex.Message.Contains("passphrase", StringComparison.OrdinalIgnoreCase)
                                   || ex.Message.Contains("MAC", StringComparison.Ordinal))
        {
            throw new ArgumentException("Passphrase de la clave privada incorrecta.");
        }
        catch (SshException ex)
        {
            throw new ArgumentException($"No se pudo leer la clave privada: {ex.Message}");
        }
    }

    /// <summary>
    /// Attaches host key validation to the client before <c>Connect()</c>.
    /// The callback decides for every key; the returned function exposes the key that was
    /// rejected (so the caller can distinguish a bad host key from a bad password).
    /// </summary>
    public static Func<HostKeyInfo?> AttachHostKeyCheck(
        BaseClient client, ConnectionEntry entry, Func<HostKeyInfo, bool> verify)
    {
        HostKeyInfo? rejected = null;
        client.HostKeyReceived += (_, e) =>
        {
            // The entry's host and port are recorded even when connecting via a relay, so the key
            // is tied to the device entry.
            var info = new HostKeyInfo(entry.Host, entry.Port, e.HostKeyName, e.FingerPrintSHA256);
            e.CanTrust = verify(info);
            if (!e.CanTrust) rejected = info;
        };
        // Returns null until a key is refused; read it after Connect() fails.
        return () => rejected;
    }

    // A keyboard-interactive prompt that asks for the password
    [GeneratedRegex("password|contraseña", RegexOptions.IgnoreCase)]
    private static partial Regex PasswordPrompt();
}
