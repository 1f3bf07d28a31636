using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Lanvivik.Core.Jumps;
using Lanvivik.Core.Models;

namespace Lanvivik.Core.Import;

/// <summary>
/// Importador de la base de datos de SSH Tunnel Manager (<c>.txdb</c>,
/// documentada en <c>TX DataBase File Format.md</c> a la raíz del repo).
///
/// El fichero se cifra con AES-256 en modo CBC: clave (32 bytes) e IV
/// (16 bytes) se derivan de la contraseña con PBKDF2, sal fija y mil
/// iteraciones; el XML lleva delante el marcador "MAGIC", que sirve para
/// validar la contraseña (si no aparece, lo más probable es que esté mal).
///
/// Importar es un sí, pero no: los saltos/hosts y los túneles locales se
/// convierten al modelo de Lanvivik, el resto de túneles (SOCKS o dinámicos)
/// se cuenta para informar en pantalla.
/// </summary>
public static class TunnelManagerImporter
{
    private static readonly byte[] Salt =
        Encoding.ASCII.GetBytes("o6816642kbM7c5");

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MAGIC");

    /// <summary>
    /// Descifra el fichero y devuelve su XML, o bien lanza
    /// <see cref="TunnelManagerPasswordException"/> si la contraseña (o la
    /// integridad del fichero) no cuadran.
    /// </summary>
    public static string Decrypt(byte[] file, string password)
    {
        // Blank or whitespace-only passwords are rejected before deriving, so they never reach
        // PBKDF2 and report the same exception type as a wrong password.
        if (string.IsNullOrWhiteSpace(password))
            throw new TunnelManagerPasswordException("Falta la contraseña del fichero.");

        // Key and IV both come from the password with a fixed salt, so the same password always
        // yields the same IV; files must be read and written with this exact derivation.
        var (key, iv) = Derive(password);
        byte[] plain;
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            plain = aes.DecryptCbc(file, iv, PaddingMode.PKCS7);
        }
        catch (CryptographicException)
        {
            // A wrong key usually surfaces as a padding failure here, so it is reported as a
            // password problem rather than a crypto error.
            throw new TunnelManagerPasswordException("Contraseña incorrecta (o fichero dañado).");
        }

        // Padding can still pass by chance with a wrong key; the leading marker is the second
        // check, and a plaintext shorter than the marker counts as wrong too.
        if (plain.Length < Magic.Length ||
            !plain.AsSpan(0, Magic.Length).SequenceEqual(Magic)) 
            throw new TunnelManagerPasswordException("Contraseña incorrecta (o fichero dañado).");

        // The marker bytes are skipped and a leading byte-order mark is dropped so the XML parser
        // sees the root element first.
        return Encoding.UTF8.GetString(plain, Magic.Length, plain.Length - Magic.Length)
            .TrimStart('\uFEFF');
    }

    /// <summary>
    /// Cifra un XML con la misma contraseña y formato (para forjar ficheros
    /// de prueba o para interoperar con la herramienta original).
    /// </summary>
    public static byte[] Encrypt(string xml, string password)
    {
        var (key, iv) = Derive(password);
        using var aes = Aes.Create();
        aes.Key = key;
        // The marker must precede the XML so that Decrypt accepts the result.
        var plain = Magic.Concat(Encoding.UTF8.GetBytes(xml));
        return aes.EncryptCbc(plain.ToArray(), iv, PaddingMode.PKCS7);
    }

    private static (byte[] key, byte[] iv) Derive(string password)
    {
        var raw = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password), Salt, 1000, HashAlgorithmName.SHA1, 48);
        // Los primeros 32 bytes son la clave AES-256 y los 16 siguientes
        // el vector de inicialización.
        return (raw[..32], raw[32..]);
    }

    /// <summary>Descifra el fichero y lo incorpora a la bóveda.</summary>
    public static TunnelManagerResult ImportFile(
        VaultData vault, string path, string password)
        => Import(vault, Decrypt(File.ReadAllBytes(path), password));

    /// <summary>Incorpora a la bóveda un XML ya descifrado.</summary>
    public static TunnelManagerResult Import(VaultData vault, string xml)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,   // nada de XXE
            XmlResolver = null,
        };
        using var reader = XmlReader.Create(new StringReader(xml), settings);
        var doc = XDocument.Load(reader);
        var root = doc.Root ?? throw new InvalidDataException("El fichero no tiene datos.");
        var result = new TunnelManagerResult();

        // Nombre original de cada HostInfo → salto creado, para reatar las
        // dependencias (<DependsOnStr> guarda el nombre del host de salto, no
        // un UUID).
        var byName = new Dictionary<string, JumpHost>(StringComparer.OrdinalIgnoreCase);
        var dependencies = new List<(JumpHost Host, string DependsOn)>();

        var hosts = root.Element("Hosts")?.Elements("HostInfo")
                    ?? Enumerable.Empty<XElement>();
        foreach (var h in hosts)
        {
            var name = ((string?)h.Attribute("Name"))?.Trim();
            var displayName = string.IsNullOrWhiteSpace(name) ? "Salto" : name!;
            var hostname = Text(h, "Hostname");
            // A missing, non-numeric or out-of-range port (0, 70000) falls back to 22, which also
            // decides whether an existing jump matches.
            var port = int.TryParse(Text(h, "Port"), out var p) && p is > 0 and < 65536 ? p : 22;
            var user = Text(h, "Username");
            var authType = Text(h, "AuthType"); // PrivateKey | Password | SSHAgent

            // A host is reused only when host (case-insensitive), port and user (case-sensitive)
            // all match; reused hosts keep their own settings and ignore this file's name, auth
            // and notes.
            var jump = vault.Jumps.FirstOrDefault(j =>
                string.Equals(j.Host, hostname, StringComparison.OrdinalIgnoreCase) &&
                j.Port == port &&
                string.Equals(j.Username, user, StringComparison.Ordinal));

            if (jump is null)
            {
                jump = new JumpHost
                {
                    Name = FreeName(vault, displayName),
                    Host = hostname,
                    Port = port,
                    Username = user,
                    AuthMethod = authType switch { "PrivateKey" => AuthMethod.PrivateKey, "Password" => AuthMethod.Password, _ => AuthMethod.Agent },
                    Password = authType == "Password" ? Text(h, "Password") is { Length: > 0 } pw ? pw : null : null,
                    Notes = Text(h, "RemoteCommand") is { Length: > 0 } rc
                        ? "Comando remoto en SSH Tunnel Manager: " + rc
                        : null,
                };
                vault.Jumps.Add(jump);
                result.JumpsAdded++;
                // Embedded keys are collected only for newly created jumps, never for reused ones.
                if (authType == "PrivateKey" && Text(h, "PrivateKeyData") is { Length: > 0 } pem)
                    result.Keys.Add(new EmbeddedKey(jump, pem));
            }
            else
            {
                result.JumpsReused++;
            }

            // Keyed by the file's own name, not the free name given in the vault, because
            // DependsOnStr refers to the file's names; a later host with the same name replaces
            // the earlier one.
            byName[displayName] = jump;
            if (Text(h, "DependsOnStr") is { Length: > 0 } dep)
                dependencies.Add((jump, dep));

            var tunnels = h.Element("Tunnels")?.Elements("TunnelInfo")
                          ?? Enumerable.Empty<XElement>();
            foreach (var t in tunnels)
            {
                var type = (string?)t.Attribute("Type") ?? "Local";
                // A missing Type attribute is treated as Local.
                if (type != "Local") { result.TunnelsUnsupported++; continue; }

                // An unparsable local port becomes 0, so several such tunnels on one jump count as
                // duplicates after the first.
                var localPort = int.TryParse(Text(t, "LocalPort"), out var lp) ? lp : 0;
                // Duplicates are checked against the jump's existing forwards too, so reimporting
                // into a reused jump adds nothing.
                if (jump.Forwards.Any(f => f.LocalPort == localPort))
                {
                    result.TunnelsDuplicated++;
                    continue;
                }
                jump.Forwards.Add(new PortForward
                {
                    Name = ((string?)t.Attribute("Name"))?.Trim() ?? "",
                    LocalPort = localPort,
                    Host = Text(t, "RemoteHostname"),
                    Port = int.TryParse(Text(t, "RemotePort"), out var rp) ? rp : 0,
                    AutoStart = false,
                });
                result.TunnelsAdded++;
            }
        }

        // Dependencias: sólo si el salto no tiene ya uno propio y no se cierra
        // un bucle.
        foreach (var (jump, depName) in dependencies)
        {
            // Runs after all hosts are read so a dependency may name a host that appears later; a
            // jump that already has its own via-jump keeps it.
            if (jump.ViaJumpId is not null) continue;
            // Unknown names and self-references are skipped silently.
            if (!byName.TryGetValue(depName, out var via) || ReferenceEquals(via, jump)) continue;
            if (JumpResolver.WouldLoop(vault, jump, via.Id)) continue;
            jump.ViaJumpId = via.Id;
        }

        return result;
    }

    private static string Text(XElement parent, string name)
        => ((string?)parent.Element(name))?.Trim() ?? "";

    private static string FreeName(VaultData vault, string name)
    {
        var candidate = name;
        var n = 2;
        // Suffixes start at 2: "Salto", then "Salto (2)", "Salto (3)"; comparison ignores case.
        while (vault.Jumps.Any(j => string.Equals(j.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            candidate = $"{name} ({n++})";
        return candidate;
    }
}
