/*
 * Holds everything the vault keeps: known host fingerprints by "host:port", jump hosts, the
 * connection tree, tags and custom pictures.
 */
namespace Lanvivik.Core.Models;

/// <summary>Everything the vault keeps.</summary>
public sealed class VaultData
{
    /// <summary>Fingerprints by "host:port".</summary>
    public Dictionary<string, string> KnownHosts { get; set; } = [];
    public List<JumpHost> Jumps { get; set; } = [];
    public List<ConnectionNode> Nodes { get; set; } = [];
    public List<TagDefinition> Tags { get; set; } = [];
    public List<CustomIcon> CustomIcons { get; set; } = [];
}
