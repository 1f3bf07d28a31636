using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Lanvivik.Core.Sharing;

/// <summary>
/// Thrown when a secret or its key cannot be read. The message is meant to be shown as is.
/// </summary>
public sealed class SecretTextException : Exception
{
    public SecretTextException(string message) : base(message) { }
}

/// <summary>El secreto estaba caducado, y el remedio no es volver a intentarlo.</summary>
public sealed class SecretExpiredException : Exception
{
    public SecretExpiredException(DateTimeOffset expired)
        : base($"El texto caducó el {expired.LocalDateTime:g}.") => Expired = expired;

    /// <summary>
    /// The moment the secret stopped being valid.
    /// </summary>
    public DateTimeOffset Expired { get; }
}

/// <summary>Lo que dice una cadena protegida sin haberla abierto: para mostrarlo sin pedir nada.</summary>
public sealed record SecretInfo(SecretMode Mode, DateTimeOffset? Expires, IReadOnlyList<string> RecipientIds);

/// <summary>
/// OpenedWith is nullable, so a secret can be opened without naming which identity did it.
/// </summary>
public sealed record SecretOpened(string Text, SecretInfo Info, Guid? OpenedWith);

/// <summary>
/// Un texto que se cifra solo, para mandarlo por mensajería o por correo. Nada aquí sale de la
/// máquina: quien lo quiere pone el texto y se le devuelve cifrado, y quien lo recibe lo pega y lo
/// lee sin pasar por ningún sitio.
/// </summary>
/// <remarks>
/// <para>Un texto no se cifra para el mismo que lo escribe. Se cifra para alguien concreto: se pone
/// su clave pública, y el que lo abre usa la clave privada de su identidad.
/// También se admite la contraseña para los casos en que no hay a quién dárselo: en ese caso hacen falta 600.000 iteraciones de PBKDF2, que es lo que cuesta adivinar
/// la contraseña.</para>
/// <para>El modo de destinatarios lleva una clave de contenido al azar, y ésa es la que cifra el
/// texto: para cada destinatario se envuelve con AES-GCM.</para>
/// <para>El modo y la fecha de caducidad viajan en claro: sin eso el destinatario, que no se ha
/// puesto de acuerdo contigo de nada, no sabría ni qué es lo que le pegan. Van como datos
/// <b>autenticados</b> (AAD de AesGcm), así que no se pueden cambiar sin romper el texto. El
/// nombre del que lo escribió no viaja en ninguna parte.</para>
/// <para>El texto sale con un fin de línea cada 64 caracteres: una línea infinita no pasa por
/// muchos canales. Las comillas y los saltos se tragan al leerlo, y si te mandan el texto con algo
/// delante encuentra el «rm1» igual.</para>
/// </remarks>
public static class SecretText
{
    /// <summary>Delimitador y versión: sin ellos no hay forma de saber si lo pegado es nuestro. «pw» es cifrado con contraseña y «pk» el de destinatarios, justo detrás: así se sabe, sin adivinar, cuál de los dos se tiene delante.</summary>
    public const string Prefix = "rm1";

    /// <summary>Iteraciones de PBKDF2-SHA256 para sacar la clave de la contraseña: lo que cuesta cada intento de adivinarla.</summary>
    public const int Iterations = 600_000;

    private const byte Version = 1;
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int TagLength = 16;

    /// <summary>Clave de contenido: AES-256.</summary>
    private const int MessageKeyLength = 32;

    /// <summary>Trozo del identificador de la clave con que se cifra para un destinatario.</summary>
    private const int KeyIdLength = 4;
    /// <summary>
    /// Each recipient entry carries the 32-byte content key sealed with AES-GCM plus its 16-byte
    /// tag, so every wrapped key is exactly 48 bytes and the reader relies on that fixed size.
    /// </summary>
    private const int WrappedLength = MessageKeyLength + TagLength;

    /// <summary>Cada cuántos caracteres se pone un fin de línea: una línea larga no pasa bien por muchos canales. Se tragan al leer, como las comillas.</summary>
    private const int LineLength = 64;

    /// <summary>Un texto largo lo separa el que lo cifra si hace falta. 64 KB de texto ya son miles de líneas; no es para eso.</summary>
    public const int MaxTextLength = 64 * 1024;

    /// <summary>
    /// Cifra con una contraseña. Sirve cuando no hay a quién dárselo; la clave sale de la
    /// contraseña con PBKDF2 y <see cref="Iterations"/> iteraciones.
    /// </summary>
    public static string EncryptWithPassword(string text, string password, DateTimeOffset? expires)
    {
        CheckText(text);
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Hace falta una contraseña.", nameof(password));

        // Salt and nonce are fresh for every call, so the same text and password never give the
        // same output or reuse a nonce under one derived key.
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);

        var header = new MemoryStream();
        WriteCommon(header, SecretMode.Password, expires);
        header.Write(salt);
        // The iteration count travels in the header so the reader derives the key with the count
        // that was used, not the current constant.
        WriteInt(header, Iterations);
        header.Write(nonce);

        var kek = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, MessageKeyLength);
        try
        {
            // The whole header is both written out and used as AAD, so changing the expiry, salt,
            // count or nonce makes decryption fail.
            return Pack(SecretMode.Password, header.ToArray(),
                        Seal(kek, nonce, Encoding.UTF8.GetBytes(text), header.ToArray()));
        }
        finally { CryptographicOperations.ZeroMemory(kek); }
    }

    /// <summary>
    /// Cifra para una o varias identidades. Cualquiera de ellas abre el texto por separado: no hace
    /// falta que se pongan de acuerdo. Se repiten los identificadores de clave y no las claves
    /// enteras. Las claves repetidas o de otro tamaño se descartan, y más de 255 no caben.
    /// </summary>
    public static string EncryptForRecipients(string text, IEnumerable<byte[]> recipientPublicKeys, DateTimeOffset? expires)
    {
        CheckText(text);

        // Keys that are not 32 bytes are dropped silently, and duplicates are compared by hex so
        // two equal arrays count once; an empty result is rejected below.
        var recipients = recipientPublicKeys
            .Where(k => k.Length == SecretKeys.KeyLength)
            .DistinctBy(k => Convert.ToHexString(k))
            .ToList();
        if (recipients.Count == 0)
            throw new ArgumentException("Hace falta al menos un destinatario.", nameof(recipientPublicKeys));
        // The count is stored in a single byte, so more than 255 would wrap around and the reader
        // would misparse the list.
        if (recipients.Count > 255)
            throw new ArgumentException("Demasiados destinatarios.", nameof(recipientPublicKeys));

        // Un par de claves por cifrado: la pública va dentro, para que cada destinatario pueda
        // acordar el secreto. La privada se borra al terminar.
        var (own, ownPrivate) = SecretKeys.Generate();

        var messageKey = RandomNumberGenerator.GetBytes(MessageKeyLength);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        try
        {
            var header = new MemoryStream();
            WriteCommon(header, SecretMode.Recipients, expires);
            header.Write(own);
            // The key id is only 4 bytes, so two recipients can share one; the reader takes the
            // first matching entry.
            header.WriteByte((byte)recipients.Count);

            foreach (var recipient in recipients)
            {
                var keyId = SecretKeys.KeyId(recipient);
                header.Write(keyId);

                // La clave de contenido se lleva cifrada para cada uno con un secreto acordado
                // entre la clave de este cifrado y la suya.
                var wrapping = WrapKey(SecretKeys.Agree(ownPrivate, recipient), own, keyId);
                // An all-zero nonce is used here because each wrapping key is derived fresh from a
                // new ephemeral key pair and used for exactly one seal; the key id is the AAD.
                try { header.Write(Seal(wrapping, new byte[NonceLength], messageKey, keyId)); }
                finally { CryptographicOperations.ZeroMemory(wrapping); }
            }

            header.Write(nonce);

            // The nonce is part of the header before it is taken as AAD, so the wrapped keys and
            // the nonce are all authenticated by the outer seal.
            var headerBytes = header.ToArray();
            return Pack(SecretMode.Recipients, headerBytes,
                        Seal(messageKey, nonce, Encoding.UTF8.GetBytes(text), headerBytes));
        }
        finally { CryptographicOperations.ZeroMemory(messageKey); CryptographicOperations.ZeroMemory(ownPrivate); }
    }

    /// <summary>Lo que cuenta el texto sin abrirlo. No puede fallar por la contraseña, que no se tiene todavía.</summary>
    public static SecretInfo Inspect(string pasted)
    {
        var (mode, body) = Unpack(pasted);
        return ReadHeader(new Reader(body), mode).Info;
    }

    /// <summary>Un texto cifrado con contraseña.</summary>
    public static string DecryptWithPassword(string pasted, string password, DateTimeOffset? now = null)
    {
        var (mode, body) = Unpack(pasted);
        if (mode != SecretMode.Password)
            throw new SecretTextException("Este texto no va cifrado con contraseña, sino para destinatarios concretos.");

        var reader = new Reader(body);
        var info = ReadHeader(reader, mode).Info;
        var salt = reader.Bytes(SaltLength);
        var iterations = reader.Int();
        // The count comes from the pasted text, so it is bounded before PBKDF2 runs; a huge value
        // would stall the machine, and zero or a negative value would throw.
        if (iterations is < 1 or > 10_000_000)
            throw new SecretTextException("El texto está incompleto o alterado.");

        var nonce = reader.Bytes(NonceLength);
        // The AAD is exactly the bytes read so far, the same header bytes the writer sealed, so
        // any change to them makes Open fail.
        var aad = body[..reader.Position];
        var sealedText = reader.Rest();

        var kek = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, MessageKeyLength);
        try
        {
            var plain = Open(kek, nonce, sealedText, aad,
                             "La contraseña no es correcta, o el texto está incompleto o alterado.");
            // Expiry is checked only after authentication succeeds, so a forged expiry cannot
            // produce a misleading expired error.
            CheckExpiry(info, now);
            return Encoding.UTF8.GetString(plain);
        }
        finally { CryptographicOperations.ZeroMemory(kek); }
    }

    /// <summary>
    /// Lo abre la primera de las identidades a la que vaya dirigido el texto. No importa el
    /// nombre que lleve: el destinatario se mira por su clave, que es lo que la identidad es.
    /// </summary>
    public static SecretOpened DecryptForRecipients(string pasted,
                                                    IEnumerable<SecretIdentity> identities,
                                                    DateTimeOffset? now = null)
    {
        var (mode, body) = Unpack(pasted);
        if (mode != SecretMode.Recipients)
            throw new SecretTextException("Este texto va cifrado con contraseña, no para destinatarios.");

        var reader = new Reader(body);
        var info = ReadHeader(reader, mode).Info;
        var ownPublic = reader.Bytes(SecretKeys.KeyLength);

        var recipientCount = reader.Byte();
        var recipients = new List<(string KeyId, byte[] Id, byte[] WrappedKey)>();
        for (var i = 0; i < recipientCount; i++)
        {
            var keyId = reader.Bytes(KeyIdLength);
            // The wrapped-key length is fixed; a truncated entry throws in Reader.Bytes instead of
            // reading past the end.
            recipients.Add((Convert.ToHexString(keyId).ToLowerInvariant(), keyId, reader.Bytes(WrappedLength)));
        }

        var nonce = reader.Bytes(NonceLength);
        var aad = body[..reader.Position];
        var sealedText = reader.Rest();

        // Sólo cuentan las identidades cuya clave pública se puede leer.
        var mine = identities
                   .Select(identity => (Identity: identity, PublicKey: Base64Url.TryDecode(identity.PublicKey)))
                   .Where(i => i.PublicKey is { Length: SecretKeys.KeyLength })
                   .ToList();
        if (mine.Count == 0)
            throw new SecretTextException("No tienes ninguna identidad con la que abrirlo: crea una en Claves.");

        foreach (var (identity, publicKey) in mine)
        {
            var keyId = SecretKeys.KeyId(publicKey);
            var hit = recipients.FirstOrDefault(w => w.Id.AsSpan().SequenceEqual(keyId));
            // A default tuple has a null WrappedKey, which is how no match is recognised.
            if (hit.WrappedKey is null) continue;

            var privateKey = SecretKeys.PrivateKeyOf(identity);
            if (privateKey.Length != SecretKeys.KeyLength)
                throw new SecretTextException($"La identidad \"{identity.Name}\" no tiene clave privada utilizable.");

            byte[] wrapping;
            // The agreement mirrors the writer's: own private key with the ephemeral public key,
            // salted with that same public key and this key id.
            try { wrapping = WrapKey(SecretKeys.Agree(privateKey, ownPublic), ownPublic, keyId); }
            finally { CryptographicOperations.ZeroMemory(privateKey); }

            byte[] messageKey;
            // A failure here throws at once instead of trying the next identity, even if a later
            // identity also matches the same key id.
            try { messageKey = Open(wrapping, new byte[NonceLength], hit.WrappedKey, keyId, "El texto está incompleto o alterado."); }
            finally { CryptographicOperations.ZeroMemory(wrapping); }

            try
            {
                var plain = Open(messageKey, nonce, sealedText, aad,
                                 "El texto está incompleto o alterado.");
                CheckExpiry(info, now);
                return new SecretOpened(Encoding.UTF8.GetString(plain), info, identity.Id);
            }
            finally { CryptographicOperations.ZeroMemory(messageKey); }
        }

        // Reached when no identity's key id appears in the header, or there were no recipients at
        // all.
        throw new SecretTextException(recipientCount == 1
            ? "Este texto no va dirigido a ninguna de tus identidades."
            : $"Este texto va dirigido a {recipientCount} destinatarios y ninguna de tus identidades está entre ellos.");
    }

    /// <summary>
    /// Deja el texto como lo mandó la mensajería: comillas, saltos de línea y lo que se haya
    /// añadido alrededor sobran. Sólo se quedan letras, cifras, guiones, guiones bajos y puntos.
    /// </summary>
    public static string Clean(string pasted)
    {
        var sb = new StringBuilder(pasted.Length);
        foreach (var c in pasted)
            if (c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_' or '.')
                sb.Append(c);
        // Trailing dots are trimmed so a full stop that follows the pasted text in a sentence is
        // not taken as part of the body.
        return sb.ToString().TrimEnd('.');
    }

    /// <summary>El prefijo y el modo separados por <c>.</c>, y detrás la cabecera y el texto cifrado en Base64Url, con un salto de línea cada 64 caracteres.</summary>
    private static string Pack(SecretMode mode, byte[] header, byte[] sealedText)
    {
        var body = header.Concat(sealedText).ToArray();
        var encoded = Base64Url.Encode(body);

        var sb = new StringBuilder();
        // The line break after the mode makes the Base64 body start on its own line; Clean later
        // drops every newline.
        sb.Append(Prefix).Append('.').Append(mode == SecretMode.Password ? "pw" : "pk").Append('.').Append('\n');

        // Los saltos de línea se quitan al leer.
        for (var i = 0; i < encoded.Length; i += LineLength)
            sb.Append(encoded, i, Math.Min(LineLength, encoded.Length - i)).Append('\n');

        // Removing the last newline keeps the output free of a trailing empty line.
        return sb.ToString().TrimEnd('\n');
    }

    private static (SecretMode Mode, byte[] Body) Unpack(string pasted)
    {
        var p = Clean(pasted ?? "");
        // The search starts anywhere in the cleaned text, so leading words such as a greeting are
        // skipped.
        var start = p.IndexOf(Prefix + ".", StringComparison.Ordinal);
        if (start < 0)
            throw new SecretTextException("Esto no es un texto cifrado de LanviVik.");

        p = p[(start + Prefix.Length + 1)..];
        var sep = p.IndexOf('.');
        if (sep < 0)
            throw new SecretTextException("El texto está incompleto.");

        var mode = p[..sep] switch
        {
            "pw" => SecretMode.Password,
            "pk" => SecretMode.Recipients,
            _ => throw new SecretTextException("Esto no es un texto cifrado de LanviVik, o es de una versión más nueva.")
        };

        // Dots are removed from the body so that stray dots inside the pasted text do not break
        // decoding; Base64Url itself never uses a dot.
        var body = Base64Url.TryDecode(p[(sep + 1)..].Replace(".", ""));
        // Version and mode need at least 2 bytes; anything shorter cannot be ours.
        if (body is null || body.Length < 2)
            throw new SecretTextException("El texto está incompleto o alterado.");

        return (mode, body);
    }

    /// <summary>Lo común a los dos modos: versión, modo y la fecha de caducidad, en claro y autenticado.</summary>
    private static void WriteCommon(Stream header, SecretMode mode, DateTimeOffset? expires)
    {
        header.WriteByte(Version);
        header.WriteByte((byte)mode);
        var at = new byte[8];
        // Zero means no expiry, so an expiry of exactly the Unix epoch cannot be expressed and
        // reads back as none.
        BinaryPrimitives.WriteInt64BigEndian(at, expires?.ToUnixTimeSeconds() ?? 0);
        header.Write(at);
    }

    private static (SecretInfo Info, byte Version) ReadHeader(Reader reader, SecretMode mode)
    {
        // Un texto de una versión futura no se abre a medias: se dice que la actualice.
        var version = reader.Byte();
        if (version != Version)
            throw new SecretTextException("Este texto es de una versión más nueva de LanviVik.");

        // El modo lo descubre el prefijo del texto (pw/pk), pero la cabecera autenticada repite el mismo byte dentro: dos fuentes distintas coherentes aseguran que algo no fue alterado por el camino.
        if (reader.Byte() != (byte)mode)
            throw new SecretTextException("El texto está incompleto o alterado.");

        var seconds = BinaryPrimitives.ReadInt64BigEndian(reader.Bytes(8));
        // A pasted text can hold any 64-bit number; one outside DateTimeOffset's range is altered.
        if (seconds < DateTimeOffset.MinValue.ToUnixTimeSeconds() || seconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            throw new SecretTextException("El texto está incompleto o alterado.");
        DateTimeOffset? expires = seconds is 0 ? null : DateTimeOffset.FromUnixTimeSeconds(seconds);

        var recipients = new List<string>();
        if (mode == SecretMode.Recipients)
        {
            // En los dos modos la cabecera pasa por los mismos datos autenticados: cambiar la fecha o uno de los identificadores del principio rompe el texto.
            var start = reader.Position;
            reader.Bytes(SecretKeys.KeyLength);
            var n = reader.Byte();
            for (var i = 0; i < n; i++)
            {
                recipients.Add(Convert.ToHexString(reader.Bytes(KeyIdLength)).ToLowerInvariant());
                reader.Bytes(WrappedLength);
            }
            reader.Position = start;
        }

        return (new SecretInfo(mode, expires, recipients), version);
    }

    private static void CheckExpiry(SecretInfo info, DateTimeOffset? now)
    {
        // Comparison is by instant, so the offset of now does not matter; now can be passed in for
        // testing.
        var at = now ?? DateTimeOffset.Now;
        if (info.Expires is { } expires && at > expires)
            throw new SecretExpiredException(expires);
    }

    private static void CheckText(string text)
    {
        // Whitespace-only text is rejected as empty.
        if (text is null || text.Trim().Length == 0)
            throw new ArgumentException("No hay texto que cifrar.", nameof(text));
        // The limit is in UTF-8 bytes, not characters: 64 KB of three-byte characters is about
        // 21,845 characters.
        if (Encoding.UTF8.GetByteCount(text) > MaxTextLength)
            throw new ArgumentException($"El texto es demasiado largo (máximo {MaxTextLength / 1024} KB).", nameof(text));
    }

    private static readonly byte[] WrapInfo = "rm1 wrap"u8.ToArray();

    /// <summary>La clave que envuelve la de contenido para un destinatario: HKDF sobre el secreto acordado, con la clave pública de este cifrado como sal y el identificador de la clave en el <c>info</c>. El secreto se borra al terminar.</summary>
    private static byte[] WrapKey(byte[] shared, byte[] ephemeralPublic, byte[] keyId)
    {
        try
        {
            // Putting the key id in the info makes each recipient's wrapping key distinct even if
            // two agreements gave the same secret.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, MessageKeyLength,
                                  ephemeralPublic, WrapInfo.Concat(keyId).ToArray());
        }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    private static byte[] Seal(byte[] key, byte[] nonce, byte[] plain, byte[] aad)
    {
        var buffer = new byte[plain.Length + TagLength];
        using var gcm = new AesGcm(key, TagLength);
        gcm.Encrypt(nonce, plain, buffer.AsSpan(0, plain.Length), buffer.AsSpan(plain.Length, TagLength), aad);
        return buffer;
    }

    private static byte[] Open(byte[] key, byte[] nonce, byte[] sealedText, byte[] aad, string failure)
    {
        // With fewer than 16 bytes there is no full tag; without this check the array size below
        // would be negative.
        if (sealedText.Length < TagLength) throw new SecretTextException("El texto está incompleto o alterado.");

        var plain = new byte[sealedText.Length - TagLength];
        using var gcm = new AesGcm(key, TagLength);
        try
        {
            gcm.Decrypt(nonce, sealedText.AsSpan(0, plain.Length), sealedText.AsSpan(plain.Length, TagLength), plain, aad);
        }
        catch (AuthenticationTagMismatchException)
        {
            // Only a tag mismatch becomes the caller's message; it covers a wrong password as well
            // as a changed text, which look the same.
            throw new SecretTextException(failure);
        }
        return plain;
    }

    private static void WriteInt(Stream stream, int value)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private sealed class Reader(byte[] body)
    {
        public int Position { get; set; }

        public byte Byte()
        {
            if (Position >= body.Length) throw new SecretTextException("El texto está incompleto.");
            return body[Position++];
        }

        public byte[] Bytes(int count)
        {
            // Every read is bounds-checked, so a cut-off text gives "incomplete" instead of an
            // index exception.
            if (Position + count > body.Length) throw new SecretTextException("El texto está incompleto.");
            var slice = body[Position..(Position + count)];
            Position += count;
            return slice;
        }

        public int Int() => BinaryPrimitives.ReadInt32BigEndian(Bytes(4));

        public byte[] Rest()
        {
            var slice = body[Position..];
            Position = body.Length;
            return slice;
        }
    }
}
