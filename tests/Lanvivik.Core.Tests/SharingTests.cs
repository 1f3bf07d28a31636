/*
 * Tests for text encrypted by password or for recipient keys, for key pairs and their text forms,
 * including keys read from SSH key files, and for password-protected identity files.
 */
using Lanvivik.Core.Sharing;

namespace Lanvivik.Core.Tests;

public class SecretTextTests
{
    [Fact]
    public void PasswordTextOpensWithItsPasswordUntilItExpires()
    {
        var expires = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var text = SecretText.EncryptWithPassword("la clave es ñandú", "correcta", expires);
        // The armoured text is wrapped at 64 characters a line.
        Assert.All(text.Split('\n'), line => Assert.True(line.Length <= 64));
        var info = SecretText.Inspect(text);
        Assert.Equal((SecretMode.Password, expires), (info.Mode, info.Expires));
        Assert.Empty(info.RecipientIds);

        // Pasted through a messenger: quoted, with a greeting before and a full stop after.
        var pasted = $"Hola, te paso esto: \"{text.Replace("\n", "\r\n")}\".";
        Assert.Equal("la clave es ñandú", SecretText.DecryptWithPassword(pasted, "correcta", expires.AddDays(-1)));

        var wrong = Assert.Throws<SecretTextException>(() => SecretText.DecryptWithPassword(text, "otra", expires.AddDays(-1)));
        Assert.Contains("contraseña", wrong.Message);
        // One second past the expiry throws, and the exception reports that expiry.
        var expired = Assert.Throws<SecretExpiredException>(() => SecretText.DecryptWithPassword(text, "correcta", expires.AddSeconds(1)));
        Assert.Equal(expires, expired.Expired);

        // Changing one character in the middle of the body breaks it (the last one may carry only
        // bits that decoding drops).
        var middle = text.Length / 2;
        // Swaps the middle character between 'A' and 'B' so it always changes.
        var tampered = text[..middle] + (text[middle] == 'A' ? 'B' : 'A') + text[(middle + 1)..];
        Assert.Throws<SecretTextException>(() => SecretText.DecryptWithPassword(tampered, "correcta"));
    }

    [Fact]
    public void MalformedInputGivesItsMessage()
    {
        // Blank text, an empty password, text over MaxTextLength and a 31-byte recipient key are
        // all rejected.
        Assert.Throws<ArgumentException>(() => SecretText.EncryptWithPassword("  ", "pw", null));
        Assert.Throws<ArgumentException>(() => SecretText.EncryptWithPassword("x", "", null));
        Assert.Throws<ArgumentException>(() => SecretText.EncryptWithPassword(new string('a', SecretText.MaxTextLength + 1), "pw", null));
        Assert.Throws<ArgumentException>(() => SecretText.EncryptForRecipients("x", [new byte[31]], null));
        // A missing prefix, an unknown mode and bodies too short all raise SecretTextException.
        Assert.Contains("no es un texto", Assert.Throws<SecretTextException>(() => SecretText.Inspect("hola")).Message);
        Assert.Throws<SecretTextException>(() => SecretText.Inspect("rm1.zz.AAAA"));
        Assert.Throws<SecretTextException>(() => SecretText.Inspect("rm1.pw.AQ"));
        Assert.Throws<SecretTextException>(() => SecretText.Inspect("rm1.pw.AQEAAAAA"));
        // The fourth body character, after "rm1.pw.\n", holds the expiry's top byte: 'B' puts it
        // outside DateTimeOffset's range.
        var plain = SecretText.EncryptWithPassword("x", "pw", null);
        var farExpiry = plain[..11] + 'B' + plain[12..];
        Assert.Equal("El texto está incompleto o alterado.", Assert.Throws<SecretTextException>(() => SecretText.Inspect(farExpiry)).Message);
        // Clean strips guillemets, quotes, whitespace, line breaks and trailing dots.
        Assert.Equal("rm1.pw.abc", SecretText.Clean("«rm1.pw.\n a b\"c»..."));
    }

    [Fact]
    public void RecipientTextOpensOnlyForItsRecipients()
    {
        var ana = SecretKeys.NewIdentity("Ana");
        var luis = SecretKeys.NewIdentity("Luis");
        var eve = SecretKeys.NewIdentity("Eve");
        var anaKey = Base64Url.TryDecode(ana.PublicKey);
        // The first recipient key is passed twice but is listed once, so two recipient ids are
        // recorded.
        var text = SecretText.EncryptForRecipients("hola", [anaKey, Base64Url.TryDecode(luis.PublicKey), anaKey], null);

        var info = SecretText.Inspect(text);
        Assert.Equal(SecretMode.Recipients, info.Mode);
        Assert.Null(info.Expires);
        Assert.Equal(2, info.RecipientIds.Count);
        // Recipient ids are the lowercase hex of KeyId.
        Assert.Contains(Convert.ToHexString(SecretKeys.KeyId(anaKey)).ToLowerInvariant(), info.RecipientIds);

        // The identities are tried in turn. The one that cannot open the text is passed over, and
        // OpenedWith names the one that did.
        var opened = SecretText.DecryptForRecipients(text, [eve, luis]);
        Assert.Equal(("hola", luis.Id), (opened.Text, opened.OpenedWith));
        // The failure message counts the recipients, and an empty identity list fails too.
        Assert.Contains("2 destinatarios", Assert.Throws<SecretTextException>(() => SecretText.DecryptForRecipients(text, [eve])).Message);
        Assert.Throws<SecretTextException>(() => SecretText.DecryptForRecipients(text, []));
        // Password texts and recipient texts cannot be opened the other way.
        Assert.Throws<SecretTextException>(() => SecretText.DecryptWithPassword(text, "pw"));
        Assert.Throws<SecretTextException>(() =>
            SecretText.DecryptForRecipients(SecretText.EncryptWithPassword("x", "pw", null), [ana]));
    }
}

public class SecretKeysTests
{
    [Fact]
    public void KeysAgreeAndTravelAsText()
    {
        var (pubA, privA) = SecretKeys.Generate();
        var (pubB, privB) = SecretKeys.Generate();
        Assert.Equal(pubA, SecretKeys.PublicOf(privA));
        // Each side combines its own private key with the other's public key and gets the same
        // shared value.
        Assert.Equal(SecretKeys.Agree(privA, pubB), SecretKeys.Agree(privB, pubA));

        var text = SecretKeys.PublicKeyText(pubA);
        Assert.StartsWith(SecretKeys.PublicPrefix, text);
        // Parsing tolerates surrounding whitespace and quotes. Malformed or mismatched lines give
        // null.
        Assert.Equal(pubA, SecretKeys.TryParsePublicKey($"  \"{text}\" "));
        Assert.Null(SecretKeys.TryParsePublicKey("rmk1.AAAA"));
        Assert.Null(SecretKeys.TryParsePublicKey("ssh-ed25519 !!!"));
        Assert.Null(SecretKeys.TryParsePublicKey("ssh-ed25519 AAAAB3NzaC1yc2E="));
        Assert.Null(SecretKeys.TryParsePublicKey("hola"));

        // The fingerprint is four groups of four hex digits, whether given bytes or base64url
        // text. Text too short gives "".
        Assert.Matches("^[0-9a-f]{4}( [0-9a-f]{4}){3}$", SecretKeys.Fingerprint(pubA));
        Assert.Equal(SecretKeys.Fingerprint(pubA), SecretKeys.Fingerprint(Base64Url.Encode(pubA)));
        Assert.Equal("", SecretKeys.Fingerprint("corta"));
        Assert.Equal(4, SecretKeys.KeyId(pubA).Length);
    }

    [Fact]
    public void AnSshEd25519KeyOpensWhatWasSentToItsPublicLine()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var key = Path.Combine(dir.FullName, "id_ed25519");
            SshServer.Run("ssh-keygen", "-q -t ed25519 -N frase -C yo@test -f " + key);
            var identity = SecretKeys.FromSshKeyFile(key, "frase");
            Assert.True(identity.IsSsh);
            // An SSH identity holds no private key text; it is read from KeyPath with the
            // passphrase when needed.
            Assert.Equal("", identity.PrivateKey);

            var publicLine = File.ReadAllText(key + ".pub");
            var recipient = SecretKeys.TryParsePublicKey(publicLine)!;
            Assert.Equal(Base64Url.TryDecode(identity.PublicKey), recipient);
            var text = SecretText.EncryptForRecipients("por ssh", [recipient], null);
            Assert.Equal("por ssh", SecretText.DecryptForRecipients(text, [identity]).Text);

            identity.Passphrase = "mala";
            // With a wrong passphrase the error names the key file.
            Assert.Contains(identity.KeyPath!, Assert.Throws<SecretTextException>(() => SecretKeys.PrivateKeyOf(identity)).Message);

            var ecdsa = Path.Combine(dir.FullName, "id_ecdsa");
            SshServer.Run("ssh-keygen", "-q -t ecdsa -N \"\" -f " + ecdsa);
            // An ECDSA key file is rejected.
            Assert.Throws<ArgumentException>(() => SecretKeys.FromSshKeyFile(ecdsa, ""));
        }
        finally { dir.Delete(true); }
    }
}

public class IdentityFileTests
{
    [Fact]
    public void ExportedIdentityComesBackWithItsPassword()
    {
        var identity = SecretKeys.NewIdentity("Trabajo");
        var file = IdentityFile.Export(identity, "contraseña-larga");
        var back = IdentityFile.Import(file, "contraseña-larga");
        Assert.Equal((identity.Id, identity.Name, identity.PublicKey, identity.PrivateKey),
            (back.Id, back.Name, back.PublicKey, back.PrivateKey));
        Assert.False(back.IsSsh);

        // A wrong password fails. A password text that is not an identity fails with a message
        // about the identity.
        Assert.Throws<SecretTextException>(() => IdentityFile.Import(file, "otra"));
        Assert.Contains("identidad", Assert.Throws<SecretTextException>(() =>
            IdentityFile.Import(SecretText.EncryptWithPassword("{}", "pw", null), "pw")).Message);
        // An identity backed by an SSH key file cannot be exported.
        Assert.Throws<InvalidOperationException>(() => IdentityFile.Export(new SecretIdentity { KeyPath = "/k" }, "pw"));
    }
}
