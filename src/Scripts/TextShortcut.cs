namespace Lanvivik.Core.Scripts;

/// <summary>Une tecla con un texto de uso frecuente ("ls", una dirección IP).</summary>
public sealed class TextShortcut
{
    /// <summary>Identificador propio del atajo, no su posición en la lista.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>La combinación de teclas, en el texto que entiende <see cref="Scripts.Hotkey.TryParse"/>.</summary>
    public string Hotkey { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>
    /// Inactive shortcuts are kept in the list but are meant not to fire; Share is stored as given.
    /// </summary>
    public bool Active { get; set; } = true;
    public bool Share { get; set; }
}
