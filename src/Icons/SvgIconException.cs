namespace Lanvivik.Core.Icons;

/// <summary>Error al cargar, parsear o renderizar un SVG.</summary>
public sealed class SvgIconException : Exception
{
    /// <summary>
    /// Only a message is kept; there is no inner exception.
    /// </summary>
    public SvgIconException(string message) : base(message) { }
}
