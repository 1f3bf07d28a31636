namespace Lanvivik.Core.Models;

/// <summary>A tag that connections carry by id.</summary>
public sealed class TagDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public double Opacity { get; set; } = 1.0;
    public string? IconId { get; set; }
}
