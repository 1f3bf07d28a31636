namespace Lanvivik.Core.Models;

/// <summary>What a custom picture is drawn on.</summary>
public enum IconKind
{
    /// <summary>
    /// Kept apart from tag pictures, so tag import never reuses a connection picture.
    /// </summary>
    Connection,
    Tag,
}
