namespace Lanvivik.Core.Models;

/// <summary>A picture of the user's own, kept as SVG path data.</summary>
public sealed class CustomIcon
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string PathData { get; set; } = "";
    public IconKind Kind { get; set; }
}
