using System.Text.Json.Serialization;

namespace Lanvivik.Core.Models;

/// <summary>
/// A node of the connection tree: a connection or a folder. Written with its kind, so a
/// document read back gives each node as what it was.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(ConnectionEntry), "connection")]
[JsonDerivedType(typeof(FolderNode), "folder")]
public abstract class ConnectionNode
{
    public Guid Id { get; set; } = Guid.NewGuid();
}

/// <summary>A folder: what it fixes is inherited by the nodes below it.</summary>
public sealed class FolderNode : ConnectionNode
{
    public List<ConnectionNode> Children { get; set; } = [];
    public string? ProfileName { get; set; }
    public JumpUse Jump { get; set; }
    public Guid? JumpId { get; set; }
}
