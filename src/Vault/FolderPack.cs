using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanvivik.Core.Icons;
using Lanvivik.Core.Models;
using Lanvivik.Core.Profiles;

namespace Lanvivik.Core.Vault;

/// <summary>
/// The documents to share instead of a vault: an entire folder (branch) of the
/// collection or any mixed selection of nodes, including the iconography and
/// tags its connections use.
/// </summary>
/// <remarks>
/// The JSON is self-contained: travelling with the connections, the custom
/// icons and the tags keeps the exported folder recognisable on the machine
/// that receives it. Secrets never travel, nor do saved credentials: a
/// document is a skeleton of servers, not a key to anything, and whoever
/// imports it fills in the logins.
/// </remarks>
public static class FolderPack
{
    public const string Format = "lanvivik-folder";

    /// <summary>
    /// Indented output keeps a shared document readable and diffable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
    };

    /// <summary>Packs one folder and everything below it.</summary>
    public static string Export(FolderNode folder, VaultData vault)
    {
        // Pack receives a one-element selection, so the first copy is always the folder's clone.
        var packed = Pack([folder], vault, out var copies);
        // Written to Folder, not Nodes, so Import can recognise a whole-folder document and
        // ImportNodes still reads it through its fallback.
        packed.Folder = (FolderNode)copies[0];
        return JsonSerializer.Serialize(packed, Options);
    }

    /// <summary>Packs any set of nodes: a branch, a branch plus the odd standalone
    /// connection, or nothing but connections.</summary>
    public static string ExportNodes(IEnumerable<ConnectionNode> nodes, VaultData vault)
    {
        var packed = Pack(nodes, vault, out var copies);
        packed.Nodes = copies;
        return JsonSerializer.Serialize(packed, Options);
    }

    /// <summary>
    /// Copies the selection, scrubs what must not travel and attaches the
    /// iconography and tags the copies reach.
    /// </summary>
    private static PackedFolder Pack(
        IEnumerable<ConnectionNode> nodes,
        VaultData vault,
        out List<ConnectionNode> copies)
    {
        // Every node is deep-cloned before scrubbing, so clearing credentials below never touches
        // the live vault.
        copies = [.. nodes.Select(Clone)];
        // Collects entries at every depth, so connections nested in subfolders are scrubbed and
        // remapped too.
        var entries = copies.All().OfType<ConnectionEntry>().ToList();

        foreach (var entry in entries)
        {
            // No credentials travel: carrying a profile over would ask for
            // one that does not exist on the receiving end.
            entry.Username = "";
            entry.Credentials = CredentialSource.Inherit;
            entry.ProfileName = null;

            // Resetting to password authentication keeps an imported entry from pointing at a
            // private key path that has just been cleared.
            entry.AuthMethod = AuthMethod.Password;
            entry.Password = null;
            entry.PrivateKeyPath = null;
            entry.Passphrase = null;
            entry.Rdp.Domain = null;

            entry.LocalFavorites.Clear();

            // Another vault's gateways mean nothing here.
            entry.Jump = JumpUse.Inherit;
            entry.JumpId = null;
        }

        foreach (var folderCopy in copies.All().OfType<FolderNode>())
        {
            folderCopy.ProfileName = null;
            folderCopy.Jump = JumpUse.Inherit;
            folderCopy.JumpId = null;
        }

        // Ids without a definition in this vault are dropped here, and again when entries are
        // renamed below, so a dangling tag never travels.
        var tagIds = entries
            .SelectMany(e => e.TagIds).Distinct()
            .Select(id => vault.Tags.FirstOrDefault(t => t.Id == id))
            .OfType<TagDefinition>()
            .ToList();

        // Entries without an icon give null ids; OfType drops them so only real icons are looked
        // up.
        var iconIds = entries.Select(e => e.IconId).Distinct()
            .OfType<string>().ToList();

        var packed = new PackedFolder
        {
            Format = Format,
            Icons = iconIds.Select(id => vault.CustomIcons.FirstOrDefault(i => i.Id == id))
                .OfType<CustomIcon>().ToList(),
            Tags = tagIds.Select(tag =>
            {
                // A tag's icon travels inline as name and path data rather than by id, because the
                // receiving vault resolves it by content.
                var icon = vault.CustomIcons.FirstOrDefault(i => i.Id == tag.IconId);
                return new PackedTag
                {
                    Name = tag.Name,
                    Color = tag.Color,
                    Opacity = tag.Opacity,
                    IconName = icon?.Name,
                    IconPathData = icon?.PathData,
                };
            }).ToList(),
        };

        // Tags travel by name: the receiving vault has identifiers of its own.
        foreach (var entry in entries)
        {
            // Names come only from tags found in this vault; an unknown id becomes null and is
            // filtered out rather than exported as a blank name.
            entry.TagIds = [.. entry.TagIds
                .Select(id => tagIds.FirstOrDefault(t => t.Id == id)?.Name)
                .OfType<string>()];
        }

        return packed;
    }

    /// <summary>Reads a folder document.</summary>
    /// <exception cref="JsonException">The file is not a folder from LanviVik.</exception>
    public static FolderImport Import(VaultData vault, string json)
    {
        var nodes = ImportNodes(vault, json);
        // Accepts exactly one root folder; a selection document, or one whose single root is a
        // connection, is rejected.
        if (nodes.Nodes is not [FolderNode folder])
        {
            throw new JsonException("El fichero no es una carpeta exportada de LanviVik.");
        }
        return new FolderImport(folder, nodes.Connections, nodes.Icons, nodes.Tags);
    }

    /// <summary>
    /// Reads any document produced by this class.
    /// Incorporates the icons and tags the document ships with, reusing the
    /// ones this vault already has when they coincide, everything renewed so
    /// it cannot collide with what the vault holds, and remaps the entries to
    /// the identifiers of what exists now.
    /// </summary>
    /// <exception cref="JsonException">The file is not a LanviVik document.</exception>
    public static NodesImport ImportNodes(VaultData vault, string json)
    {
        // A literal JSON null deserializes to null and is rejected with the same message as a
        // wrong format.
        var packed = JsonSerializer.Deserialize<PackedFolder>(json)
            ?? throw new JsonException("El fichero no es una carpeta exportada de LanviVik.");
        if (packed.Format != Format)
        {
            throw new JsonException("El fichero no es una carpeta exportada de LanviVik.");
        }
        // Nodes wins over Folder, so a document from ExportNodes is never shadowed by an empty
        // Folder field.
        var roots = packed.Nodes.Count > 0
            ? packed.Nodes
            : packed.Folder is { } folder ? new List<ConnectionNode> { folder } : [];
        if (roots.Count == 0)
        {
            throw new JsonException("El documento no contiene ninguna conexión ni carpeta.");
        }

        var addedIcons = 0;

        // Iconography: reused when the vault already has an identical one.
        var iconIds = new Dictionary<string, string>();
        // Icons without path data are skipped, so entries referring to them end up with no icon
        // rather than a blank one.
        foreach (var packedIcon in packed.Icons.Where(i => !string.IsNullOrEmpty(i.PathData)))
        {
            // Matching by content and kind, not by id, means importing the same document twice
            // adds no duplicate icons.
            var existing = vault.CustomIcons.FirstOrDefault(
                i => i.PathData == packedIcon.PathData && i.Kind == packedIcon.Kind);
            if (existing is null)
            {
                existing = new CustomIcon
                {
                    Name = packedIcon.Name,
                    PathData = packedIcon.PathData,
                    Kind = packedIcon.Kind,
                };
                vault.CustomIcons.Add(existing);
                addedIcons++;
            }
            // Maps the document's icon id to the local one for the remapping of entries below.
            iconIds[packedIcon.Id] = existing.Id;
        }

        var addedTags = 0;
        // Case-insensitive, matching the lookup by name below, so "Prod" in an entry resolves to a
        // tag stored as "prod".
        var tagIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var packedTag in packed.Tags.Where(t => !string.IsNullOrWhiteSpace(t.Name)))
        {
            var existing = vault.Tags.FirstOrDefault(
                t => string.Equals(t.Name, packedTag.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                // A tag icon is reused only if an identical one of Tag kind exists; the same
                // drawing stored as a connection icon gets its own copy.
                var iconId = string.IsNullOrEmpty(packedTag.IconPathData)
                    ? null
                    : vault.CustomIcons.FirstOrDefault(i =>
                        i.PathData == packedTag.IconPathData && i.Kind == IconKind.Tag)?.Id;
                if (iconId is null && !string.IsNullOrEmpty(packedTag.IconPathData))
                {
                    var icon = new CustomIcon
                    {
                        Name = packedTag.IconName ?? packedTag.Name,
                        PathData = packedTag.IconPathData,
                        Kind = IconKind.Tag,
                    };
                    vault.CustomIcons.Add(icon);
                    addedIcons++;
                    iconId = icon.Id;
                }
                existing = new TagDefinition
                {
                    Name = packedTag.Name.Trim(),
                    Color = packedTag.Color,
                    Opacity = packedTag.Opacity,
                    IconId = iconId,
                };
                vault.Tags.Add(existing);
                addedTags++;
            }
            // Also recorded when the tag already existed, so entries link to the vault's tag
            // instead of creating a duplicate.
            tagIds[packedTag.Name] = existing.Id;
        }

        var connections = 0;
        foreach (var node in roots.All())
        {
            // Fresh ids for every node at every depth keep repeated imports of one document from
            // colliding with each other or the vault.
            node.Id = Guid.NewGuid();
            if (node is FolderNode folderNode)
            {
                folderNode.Jump = JumpUse.Inherit;
                folderNode.JumpId = null;
            }
            if (node is ConnectionEntry entry)
            {
                connections++;
                // Credentials and gateways are cleared again on import, so a document edited by
                // hand cannot bring them in.
                entry.Credentials = CredentialSource.Inherit;
                entry.ProfileName = null;
                entry.Jump = JumpUse.Inherit;
                entry.JumpId = null;
                entry.Password = null;
                entry.PrivateKeyPath = null;
                entry.Passphrase = null;
                // Icon ids with no mapping, including those of skipped empty icons, become null
                // rather than pointing at nothing.
                entry.IconId = entry.IconId is { } given && iconIds.TryGetValue(given, out var mapped)
                    ? mapped
                    : null;
                // Tag names with no matching imported tag are dropped silently.
                entry.TagIds = [.. entry.TagIds
                    .Select(name => tagIds.GetValueOrDefault(name))
                    .OfType<string>()];
            }
        }
        return new NodesImport(roots, connections, addedIcons, addedTags);
    }

    /// <summary>
    /// A JSON round trip gives a deep copy, which Pack relies on before scrubbing.
    /// </summary>
    private static ConnectionNode Clone(ConnectionNode node) =>
        JsonSerializer.Deserialize<ConnectionNode>(
            JsonSerializer.Serialize(node))!;
}

public sealed class PasswordOptions
{
    public int Length { get; set; } = 16;
    public bool Uppercase { get; set; } = true;
    public bool Lowercase { get; set; } = true;
    public bool Digits { get; set; } = true;
    public bool Symbols { get; set; } = true;

    /// <summary>Characters that are easy to confuse: 0O1lI|.</summary>
    public bool ExcludeAmbiguous { get; set; } = true;

    /// <summary>The kinds of systems whose symbol restrictions the password must meet.</summary>
    public PasswordTarget Targets { get; set; }

    /// <summary>
    /// An explicit alphabet. When given it replaces the usual symbol set,
    /// still reduced by the targets and by the ambiguous exclusion.
    /// </summary>
    public string? CustomSymbols { get; set; }

    /// <summary>Alternating consonants and vowels instead of raw randomness.</summary>
    public bool Pronounceable { get; set; }

    /// <summary>Only hexadecimal digits: meant for keys and tokens, not for people.</summary>
    public bool Hex { get; set; }
}

/// <summary>
/// Passwords that are actually hard to guess. All randomness comes from the system
/// CSPRNG.
/// </summary>
public static class PasswordGenerator
{
    /// <summary>Every printable ASCII symbol.</summary>
    public const string StandardSymbols = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";

    /// <summary>Characters that are hard to tell apart: 0, O, 1, l, I, |.</summary>
    public const string Ambiguous = "0O1lI|";

    /// <remarks>
    /// Each target keeps only the symbols that systems of that kind accept
    /// without trouble; any other value gets the whole standard set.
    /// </remarks>
    public static string SymbolsFor(PasswordTarget target) => target switch
    {
        PasswordTarget.Database => "!*+-.=^_~",
        PasswordTarget.Linux => "%+,-./:=@^_",
        PasswordTarget.Windows => "!#*+-.=@_~",
        PasswordTarget.Keyboard => "!$%,.",
        PasswordTarget.Mobile => "!$&()-./:;?@,",
        _ => StandardSymbols,
    };

    /// <summary>Which symbols would be used with these options, after every restriction.</summary>
    public static string AllowedSymbols(PasswordOptions options)
    {
        IEnumerable<char> symbols = string.IsNullOrEmpty(options.CustomSymbols)
            ? StandardSymbols.Distinct()
            : options.CustomSymbols.Distinct();
        // Each selected target narrows the set further; combining targets keeps only symbols every
        // one of them accepts, and that can leave none.
        foreach (var target in Enum.GetValues<PasswordTarget>()
            .Where(t => t != PasswordTarget.None && options.Targets.HasFlag(t)))
        {
            symbols = symbols.Intersect(SymbolsFor(target));
        }
        if (options.ExcludeAmbiguous)
        {
            symbols = symbols.Except(Ambiguous);
        }
        // Whitespace is removed, since a custom alphabet may include spaces.
        return new string(symbols.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    public static List<string> Generate(PasswordOptions options, int count)
    {
        var results = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            results.Add(Generate(options));
        }
        return results;
    }

    public static string Generate(PasswordOptions options)
    {
        if (options.Length < 1)
            throw new ArgumentException("La longitud debe ser al menos 1.", nameof(options));

        if (options.Hex)
        {
            // Each byte gives two hex digits, so an odd length rounds up and trims: length 5 takes
            // 3 bytes, 6 digits, then keeps 5.
            return Convert.ToHexStringLower(
                RandomNumberGenerator.GetBytes((options.Length + 1) / 2))[..options.Length];
        }

        var classes = Classes(options);
        if (classes.Count == 0)
            throw new ArgumentException(
                "No queda ningún carácter con el que generar: activa letras, cifras o símbolos.", nameof(options));

        // Pronounceable shaping needs lowercase; without it the option is ignored and raw
        // randomness is used.
        var chars = options.Pronounceable && options.Lowercase
            ? PronounceableBase(options, classes)
            : RandomBase(options.Length, classes);

        // Guarantee at least one character from each class in the final password.
        var positions = Enumerable.Range(0, chars.Length).ToList();
        // First pass: positions that alone carry a class are protected so the fill-in pass cannot
        // erase that class.
        foreach (var set in classes)
        {
            // A class held by a single position keeps it: replacing that
            // character would make the class go missing.
            var covered = positions.Where(i => set.Contains(chars[i])).ToList();
            if (covered.Count == 1)
            {
                positions.Remove(covered[0]);
            }
        }
        foreach (var set in classes)
        {
            // When the password is shorter than the number of classes, positions run out and some
            // classes may stay absent.
            if (positions.Count == 0 || chars.Any(c => set.Contains(c)))
                continue;
            var position = positions[RandomNumberGenerator.GetInt32(positions.Count)];
            positions.Remove(position);
            chars[position] = set[RandomNumberGenerator.GetInt32(set.Length)];
            // A class that the fill-in left with one position keeps it, as in the first pass.
            positions.RemoveAll(i => classes.Any(s => s.Contains(chars[i]) && chars.Count(c => s.Contains(c)) == 1));
        }

        return new string(chars);
    }

    private static List<string> Classes(PasswordOptions options)
    {
        var classes = new List<string>();

        void Add(string set)
        {
            if (options.ExcludeAmbiguous)
            {
                set = new string(set.Where(c => !Ambiguous.Contains(c)).ToArray());
            }
            if (set.Length > 0)
            {
                classes.Add(set);
            }
        }

        if (options.Uppercase)
            Add(UpperLetters);
        if (options.Lowercase)
            Add(LowerLetters);
        if (options.Digits)
            Add(DigitChars);
        if (options.Symbols)
        {
            // Symbols have already passed through the target and ambiguity filters, so no second
            // filter is applied here.
            var symbols = AllowedSymbols(options);
            if (symbols.Length > 0)
            {
                classes.Add(symbols);
            }
        }
        return classes;
    }

    /// <summary>Characters drawn uniformly from all the classes together.</summary>
    private static char[] RandomBase(int length, List<string> classes)
    {
        // Concatenating the classes weights each character equally, so larger classes such as
        // letters dominate the draw.
        var all = string.Concat(classes);
        var chars = new char[length];
        for (var i = 0; i < length; i++)
        {
            chars[i] = all[RandomNumberGenerator.GetInt32(all.Length)];
        }
        return chars;
    }

    private const string UpperLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string LowerLetters = "abcdefghijklmnopqrstuvwxyz";
    private const string DigitChars = "0123456789";
    private const string Vowels = "aeiou";
    private const string Consonants = "bcdfghjklmnprstvwxz";

    /// <summary>Alternating consonants and vowels, easy to read aloud.</summary>
    private static char[] PronounceableBase(PasswordOptions options, List<string> classes)
    {
        // Only "l" among the consonants is ambiguous; the vowels hold no ambiguous letter.
        var consonants = options.ExcludeAmbiguous ? Consonants.Replace("l", "") : Consonants;
        var chars = new char[options.Length];
        for (var i = 0; i < chars.Length; i++)
        {
            var letter = i % 2 == 0
                ? consonants[RandomNumberGenerator.GetInt32(consonants.Length)]
                : Vowels[RandomNumberGenerator.GetInt32(Vowels.Length)];
            if (options.Uppercase && i % 2 == 0 && RandomNumberGenerator.GetInt32(3) == 0)
            {
                letter = char.ToUpperInvariant(letter);
            }
            chars[i] = letter;
        }

        // Replace some interior characters with digits or symbols when those were
        // requested, so the password is not only letters.
        var symbolClasses = classes.Where(set => !set.Contains('a') && !set.Contains('A')).ToList();
        if (symbolClasses.Count > 0 && chars.Length > 2)
        {
            // Roughly a quarter of the characters, at least one: length 16 replaces 4. Positions
            // may repeat, so fewer may change.
            var replacements = Math.Max(1, chars.Length / 4);
            for (var r = 0; r < replacements; r++)
            {
                // Only interior positions, keeping the first and last characters letters.
                var position = 1 + RandomNumberGenerator.GetInt32(chars.Length - 2);
                var set = symbolClasses[RandomNumberGenerator.GetInt32(symbolClasses.Count)];
                chars[position] = set[RandomNumberGenerator.GetInt32(set.Length)];
            }
        }

        return chars;
    }

    /// <summary>Rough strength in bits: length × log2(alphabet size). Ignores pronounceable shaping.</summary>
    public static double Entropy(PasswordOptions options)
    {
        if (options.Hex)
        {
            return options.Length * 4;
        }

        var pool = Classes(options).Sum(c => c.Length);
        // An empty pool reports zero bits rather than taking log2 of zero.
        return pool == 0 ? 0 : options.Length * Math.Log2(pool);
    }
}
