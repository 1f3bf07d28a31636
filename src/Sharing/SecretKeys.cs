using System.Numerics;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Lanvivik.Core.Ssh;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace Lanvivik.Core.Sharing;

// Las identidades de cifrado de secretos: la clave privada nunca sale de la máquina que la posee; la
// pública se puede difundir.
//
// Una identidad es un par X25519 generado aquí o un cuerpo Ed25519 de una clave ssh del host (las
// claves estarán ya protegidas con su frase y se reutilizan: no hay nada nuevo que custodiar). Para
// Ed25519 hay dos mapeos fijos y bien especificados —la clave pública de edwards sobre su curva de
// montgomery, y el escalar de DH saliendo del hash sha-512 de la semilla—, de modo que
// el cifrado no distingue las dos especies: una X25519 pura sobre el par derivado.
public static class SecretKeys
{
    // El primo del campo 2^255 − 19, en el que viven las dos curvas.
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;

    public const string PublicPrefix = "rmk1.";
    public const string SshPrefix = "ssh-ed25519";

    /// <summary>Longitud en bytes de cualquier clave que maneja esto (X25519 y Ed25519 coinciden).</summary>
    public const int KeyLength = 32;

    /// <summary>Genera una pareja nueva: X25519 pura, sin tocar ssh-keygen.</summary>
    public static (byte[] Public, byte[] Private) Generate()
    {
        var kp = new X25519PrivateKeyParameters(new SecureRandom());
        return (kp.GeneratePublicKey().GetEncoded(), kp.GetEncoded());
    }

    public static SecretIdentity NewIdentity(string name)
    {
        var (pub, priv) = Generate();
        return new SecretIdentity
        {
            Name = name,
            PublicKey = Base64Url.Encode(pub),
            PrivateKey = Base64Url.Encode(priv),
        };
    }

    /// <summary>La pública de una privada X25519.</summary>
    public static byte[] PublicOf(byte[] privateKey) =>
        new X25519PrivateKeyParameters(privateKey).GeneratePublicKey().GetEncoded();

    /// <summary>ECDH: <paramref name="privateKey"/> contra <paramref name="publicKey"/> ajenas. Los dos lados llegan al mismo valor.</summary>
    public static byte[] Agree(byte[] privateKey, byte[] publicKey)
    {
        var agreement = new X25519Agreement();
        agreement.Init(new X25519PrivateKeyParameters(privateKey));
        // For X25519, AgreementSize is 32 bytes.
        var shared = new byte[agreement.AgreementSize];
        agreement.CalculateAgreement(new X25519PublicKeyParameters(publicKey), shared, 0);
        return shared;
    }

    /// <summary>El texto con el que se comparte una pública: <c>rmk1.&lt;base64url&gt;</c>.</summary>
    public static string PublicKeyText(byte[] publicKey) => PublicPrefix + Base64Url.Encode(publicKey);

    /// <summary>
    /// Una clave pública en su forma ASCII larga, tal como se comparte a mano: tanto
    /// <c>ssh-ed25519 AAAA…</c> de un <c>id_ed25519.pub</c> como <c>rmk1.…</c>.
    /// Devuelve null si no es de ninguna de las dos formas.
    /// </summary>
    public static byte[] TryParsePublicKey(string text)
    {
        if (text is null)
            return null;

        // --- forma ssh: «ssh-ed25519 <base64 de la clave>» + un comentario opcional que se ignora. ---
        var trimmed = text.Trim().Trim('"', '“', '”', '\'');
        if (trimmed.StartsWith(SshPrefix, StringComparison.Ordinal))
        {
            // A null separator array splits on any whitespace. parts[0] is the type, parts[1] the
            // base64 blob, and anything after is the comment.
            var parts = trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return null;

            byte[] wire;
            try
            {
                wire = Convert.FromBase64String(parts[1]);
            }
            catch (FormatException)
            {
                return null;
            }

            var edPublic = SshEd25519PublicOf(wire);
            // The ssh form is converted right away, so both forms return an X25519 public key of
            // 32 bytes.
            return edPublic is null ? null : X25519PublicFromEd25519(edPublic);
        }

        // --- forma propia ---
        var clean = SecretText.Clean(text);
        if (!clean.StartsWith(PublicPrefix, StringComparison.Ordinal))
            return null;

        var raw = Base64Url.TryDecode(clean[PublicPrefix.Length..]);
        // Any decode that is not exactly 32 bytes is treated as not a key.
        return raw is not null && raw.Length == KeyLength ? raw : null;
    }

    // El blob «ssh-ed25519» del protocolo ssh: dos cadenas con prefijo de longitud de cuatro bytes, el tipo y
    // la clave. El tipo debe ser ssh-ed25519 y la clave de 32 bytes: eso deja fuera las
    // cert-ed25519@openssh y demás variantes.
    private static byte[] SshEd25519PublicOf(byte[] wire)
    {
        try
        {
            var at = 0;
            var type = ReadSshString(wire, ref at);
            var key = ReadSshString(wire, ref at);
            return System.Text.Encoding.ASCII.GetString(type) == SshPrefix && key.Length == KeyLength
                ? key
                : null;
        }
        catch (ArgumentException)
        {
            return null;   // blob cortado o con una longitud imposible
        }
    }

    private static byte[] ReadSshString(byte[] wire, ref int at)
    {
        if (at + 4 > wire.Length)
            throw new ArgumentException("short");

        // The length is big-endian. A first byte of 0x80 or more makes the int negative, which the
        // check below rejects.
        var length = wire[at] << 24 | wire[at + 1] << 16 | wire[at + 2] << 8 | wire[at + 3];
        at += 4;
        // Stops a declared length from reading past the blob. ArgumentException is what
        // SshEd25519PublicOf turns into null.
        if (length < 0 || at + length > wire.Length)
            throw new ArgumentException("short");

        var value = wire[at..(at + length)];
        at += length;
        return value;
    }

    /// <summary>
    /// El puente de la identidad: la de montgomery, u = (1+y)/(1−y) mod 2^255−19, donde y es la coordenada
    /// de la curva de edwards que lleva el cuerpo Ed25519 (su codificación, sin el bit de signo).
    /// </summary>
    public static byte[] X25519PublicFromEd25519(byte[] edPublic)
    {
        if (edPublic.Length != KeyLength)
            throw new ArgumentException("Ed25519 public keys are 32 bytes.", nameof(edPublic));

        var code = (byte[])edPublic.Clone();
        // Ed25519 keeps the sign of x in the top bit of byte 31. Clearing it leaves only y, which
        // is all the Montgomery u needs.
        code[31] &= 0x7F;   // el bit más alto es el signo de x, no de los bits de la coordenada
        var y = new BigInteger(code, isUnsigned: true, isBigEndian: false);

        // (1 − y + P) % P keeps the base non-negative before ModPow. The inverse is x^(P−2) mod P
        // because P is prime. If y is 1, the base is 0, so u comes out 0.
        var u = ((1 + y) * BigInteger.ModPow((1 - y + P) % P, P - 2, P)) % P;   // P es primo: inversa por Fermat
        var bytes = u.ToByteArray(isUnsigned: true, isBigEndian: false);
        // ToByteArray drops high zero bytes, so a small u can be shorter than 32 bytes. Resizing
        // pads it with zeros at the little-endian end, back to a fixed 32-byte key.
        Array.Resize(ref bytes, KeyLength);
        return bytes;
    }

    /// <summary>
    /// El escalar de la curva de montgomery de una identidad Ed25519: los primeros 32 bytes de sha-512 de
    /// su semilla, acotados al campo.
    /// </summary>
    public static byte[] X25519PrivateFromEd25519Seed(byte[] seed)
    {
        if (seed.Length != KeyLength)
            throw new ArgumentException("Ed25519 seeds are 32 bytes.", nameof(seed));

        var hash = SHA512.HashData(seed);
        var scalar = hash[..KeyLength];
        // Clearing the low three bits makes the scalar a multiple of 8, the curve's cofactor.
        scalar[0] &= 0xF8;      // los bits bajos a cero (cofactor)
        scalar[31] &= 0x7F;     // el más alto cae del campo
        // Setting bit 254 fixes the scalar's top bit, so every derived scalar has the same bit
        // length.
        scalar[31] |= 0x40;     // y el siguiente, fijo
        // Only the first 32 bytes are kept in scalar, a copy. The full hash is wiped so the unused
        // half does not linger.
        CryptographicOperations.ZeroMemory(hash);
        return scalar;
    }

    /// <summary>
    /// Una clave ssh ed25519 (el formato de OpenSSH, cifrado o no con <paramref name="passphrase"/>) como
    /// identidad: su pareja se deriva bajo demanda con la frase de <see cref="SecretIdentity.Passphrase"/>.
    /// </summary>
    public static SecretIdentity FromSshKeyFile(string path, string passphrase, string name = null)
    {
        var (pub, priv) = LoadSsh(path, passphrase);
        // Only the public half is stored. The private scalar is derived again from the file each
        // time it is needed.
        CryptographicOperations.ZeroMemory(priv);

        return new SecretIdentity
        {
            Name = name ?? Path.GetFileName(path),
            PublicKey = Base64Url.Encode(pub),
            KeyPath = path,
            Passphrase = string.IsNullOrEmpty(passphrase) ? null : passphrase,
        };
    }

    // Solo las ed25519: su semilla da directamente un escalar X25519.
    private static (byte[] Public, byte[] Private) LoadSsh(string path, string passphrase)
    {
        var privateKey = SshConnectionFactory.LoadKeyFile(path, passphrase);
        // Only Ed25519 has a seed that maps onto X25519, so RSA and ECDSA keys are rejected here.
        if (privateKey.Key is not ED25519Key ed25519)
            throw new ArgumentException("Solo sirven claves SSH ed25519 (id_ed25519). Las RSA y ECDSA no se pueden usar para cifrar aquí.");

        // The first 32 bytes of the key's PrivateKey are taken as the seed.
        var scalar = X25519PrivateFromEd25519Seed(ed25519.PrivateKey[..KeyLength]);
        return (PublicOf(scalar), scalar);
    }

    /// <summary>
    /// La clave X25519 (privada) de una identidad, sea propia o ssh: la leída del fichero, en el segundo
    /// caso, con su presencia en disco y su candado todavía vigentes. No se custodia ni se guarda.
    /// </summary>
    public static byte[] PrivateKeyOf(SecretIdentity identity)
    {
        if (!identity.IsSsh)
            return Base64Url.TryDecode(identity.PrivateKey) ?? Array.Empty<byte>();

        try
        {
            return LoadSsh(identity.KeyPath, identity.Passphrase).Private;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // File, passphrase and key-type failures all surface as one exception type that names
            // the identity and path.
            throw new SecretTextException(
                $"No se puede leer la clave SSH de la identidad \"{identity.Name}\" ({identity.KeyPath}): {ex.Message}");
        }
    }

    // 32 bits del sha-256 de la pública: con esto le basta al destinatario para saber con cuál de sus
    // identidades se cifró.
    public static byte[] KeyId(byte[] publicKey) => SHA256.HashData(publicKey)[..4];

    // Para leerse en voz alta: dos claves distintas casi nunca comparten estas dieciséis cifras.
    // Agrupado de a cuatro: «24e8 5832 4f12…».
    public static string Fingerprint(byte[] publicKey)
    {
        // Eight hash bytes give 16 hex digits, printed as four groups of four, for example "24e8
        // 5832 4f12 9a0b".
        var hex = Convert.ToHexString(SHA256.HashData(publicKey)[..8]).ToLowerInvariant();
        var groups = new System.Text.StringBuilder();
        for (var i = 0; i < hex.Length; i += 4)
            groups.Append(i > 0 ? " " : "").Append(hex, i, 4);
        return groups.ToString();
    }

    public static string Fingerprint(string publicKeyBase64Url)
    {
        var raw = Base64Url.TryDecode(publicKeyBase64Url);
        // Input that is invalid or not 32 bytes gives an empty string, not an exception.
        return raw is { Length: KeyLength } ? Fingerprint(raw) : "";
    }
}
