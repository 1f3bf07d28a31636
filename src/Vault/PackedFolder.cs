using Lanvivik.Core.Icons;
using Lanvivik.Core.Models;

namespace Lanvivik.Core.Vault;

/// <summary>
/// The document <see cref="FolderPack"/> writes: a whole folder in <see cref="Folder"/>, or a
/// selection in <see cref="Nodes"/>, with the pictures and tags they use.
/// </summary>
public sealed class PackedFolder
{
    public string Format { get; set; } = "";
    public FolderNode? Folder { get; set; }
    public List<ConnectionNode> Nodes { get; set; } = [];
    public List<CustomIcon> Icons { get; set; } = [];
    public List<PackedTag> Tags { get; set; } = [];
}

/// <summary>A folder read back, with how many connections, pictures and tags it brought.</summary>
public sealed record FolderImport(FolderNode Folder, int Connections, int Icons, int Tags);

/// <summary>The nodes read back, with how many connections, pictures and tags they brought.</summary>
public sealed record NodesImport(List<ConnectionNode> Nodes, int Connections, int Icons, int Tags);
