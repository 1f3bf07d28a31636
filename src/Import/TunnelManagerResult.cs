using Lanvivik.Core.Models;

namespace Lanvivik.Core.Import;

/// <summary>Lo que hizo una importación de SSH Tunnel Manager, para contarlo en pantalla.</summary>
public sealed class TunnelManagerResult
{
    public int JumpsAdded { get; set; }
    public int JumpsReused { get; set; }
    public int TunnelsAdded { get; set; }
    public int TunnelsDuplicated { get; set; }

    /// <summary>Túneles SOCKS o dinámicos, que no se importan.</summary>
    public int TunnelsUnsupported { get; set; }

    /// <summary>Las claves que venían dentro del fichero, para guardarlas aparte.</summary>
    public List<EmbeddedKey> Keys { get; } = [];
}

/// <summary>Un salto creado y la clave privada (PEM) que traía.</summary>
public sealed record EmbeddedKey(JumpHost Jump, string Pem);

/// <summary>La contraseña del fichero falta o no es la suya. El mensaje se muestra tal cual.</summary>
public sealed class TunnelManagerPasswordException(string message) : Exception(message);
