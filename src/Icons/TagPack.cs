using System.Text.Json;
using Lanvivik.Core.Models;

namespace Lanvivik.Core.Icons;

/// <summary>
/// A tag as it travels between vaults: the tag itself, plus the picture it
/// carries, written out in full because another vault has no idea which id
/// that picture has here.
/// </summary>
public sealed class PackedTag
{
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public double Opacity { get; set; } = 1.0;
    public string? IconName { get; set; }
    public string? IconPathData { get; set; }
}

public static class TagPack
{
    /// <summary>
    /// Indented so the exported file can be read and edited by hand.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Tags as a JSON array, with the picture any tag carries inlined by value.</summary>
    public static string Export(VaultData vault)
    {
        // A tag whose IconId has no matching picture is exported with no icon, and it stays a
        // plain tag when imported.
        var packed = vault.Tags.Select(tag =>
        {
            var icon = vault.CustomIcons.FirstOrDefault(i => i.Id == tag.IconId);
            return new PackedTag
            {
                Name = tag.Name,
                Color = tag.Color,
                Opacity = tag.Opacity,
                IconName = icon?.Name,
                IconPathData = icon?.PathData,
            };
        }).ToList();
        return JsonSerializer.Serialize(packed, Options);
    }

    /// <summary>
    /// Adds the tags the target does not have yet, matched by name without
    /// case. Pictures are reused when one with the same drawing exists
    /// already; otherwise a fresh one is created for it.
    /// </summary>
    public static (int tags, int icons) Import(VaultData vault, string json)
    {
        // A JSON literal null yields an empty list; malformed JSON throws from the deserializer.
        var packed = JsonSerializer.Deserialize<List<PackedTag>>(json) ?? [];
        int tags = 0, icons = 0;
        foreach (var incoming in packed)
        {
            // Tags with a blank name are skipped before their picture is looked at, so their icons
            // are never added.
            if (string.IsNullOrWhiteSpace(incoming.Name)) continue;

            // The name is compared trimmed, as it is stored, so " Web" and "web" are the same tag.
            var already = vault.Tags.FirstOrDefault(t =>
                string.Equals(t.Name, incoming.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (already is not null) continue;

            string? iconId = null;
            if (!string.IsNullOrEmpty(incoming.IconPathData))
            {
                // Pictures are matched by exact drawing and kind only, so a connection icon with
                // the same drawing is not reused.
                var existing = vault.CustomIcons.FirstOrDefault(
                    i => i.PathData == incoming.IconPathData && i.Kind == IconKind.Tag);
                if (existing is null)
                {
                    existing = new CustomIcon
                    {
                        Name = incoming.IconName ?? incoming.Name,
                        PathData = incoming.IconPathData,
                        Kind = IconKind.Tag,
                    };
                    // The duplicate-name check ran above, so a tag that is skipped never leaves a
                    // new icon behind.
                    vault.CustomIcons.Add(existing);
                    icons++;
                }
                iconId = existing.Id;
            }

            vault.Tags.Add(new TagDefinition
            {
                Name = incoming.Name.Trim(),
                Color = incoming.Color,
                Opacity = incoming.Opacity,
                IconId = iconId,
            });
            tags++;
        }
        return (tags, icons);
    }
}
