using Lanvivik.Core.Models;
using Lanvivik.Core.Profiles;

namespace Lanvivik.Core.Jumps;

public static class JumpResolver
{
    /// <summary>Tope de saltos encadenados.</summary>
    public const int MaxChain = 8;

    public static JumpHost? Find(VaultData vault, Guid? id) =>
        id is { } wanted ? vault.Jumps.FirstOrDefault(j => j.Id == wanted) : null;

    /// <summary>
    ///     Lo que una entrada tunelará: la suya, la heredada de la cadena de su
    ///     carpeta o nada.
    /// </summary>
    public static JumpHost? JumpFor(VaultData vault, ConnectionEntry entry) => entry.Jump switch
    {
        JumpUse.Inherit => Find(vault, InheritedId(vault, entry)),
        JumpUse.Jump => Find(vault, entry.JumpId),
        _ => null
    };

    /// <summary>
    ///     El salto que una entrada heredará de sus carpetas. Lo que diga el nivel MÁS
    ///     CERCANO decide: uno que conecta directo anula a los de fuera.
    /// </summary>
    public static Guid? InheritedId(VaultData vault, ConnectionNode node) =>
        InheritedId(ProfileResolver.PathTo(vault, node));

    /// <inheritdoc cref="InheritedId(VaultData,ConnectionNode)" />
    public static Guid? InheritedId(IEnumerable<FolderNode> foldersFromTop)
    {
        Guid? id = null;
        foreach (var folder in foldersFromTop)
            switch (folder.Jump)
            {
                // Folders are walked from the top, so the nearest Direct or Jump overrides outer
                // ones; Inherit leaves the outer value as it is.
                case JumpUse.Direct:
                    id = null;
                    break;
                case JumpUse.Jump:
                    id = folder.JumpId;
                    break;
            }

        // Null when no folder sets a jump, or when the nearest one that sets anything is Direct.
        return id;
    }

    /// <summary>
    ///     El encadenado entero, <b>de quien entra hacia el que se conecta</b>.
    ///     La entrada de un salto puede estar en otro: se encadenan.
    ///     Una cadena que vuelve sobre sí se rechaza y el tope lo limita.
    /// </summary>
    public static List<JumpHost> Chain(VaultData vault, JumpHost jump)
    {
        var chain = new List<JumpHost>();
        JumpHost? hop = jump;
        while (hop != null)
        {
            // Checked before the cap so that a cycle shorter than MaxChain is reported as a loop
            // rather than as too many hops.
            if (chain.Contains(hop))
                throw new InvalidOperationException($"El salto \"{hop.Name}\" se alcanza a través de sí mismo.");
            // The cap is checked before adding, so at most MaxChain hops are returned; a ninth hop
            // throws.
            if (chain.Count >= MaxChain)
                throw new InvalidOperationException($"Más de {MaxChain} saltos encadenados.");
            // Inserting at the front keeps the order from the first hop entered to the target; a
            // target whose entry is A yields [A, target].
            chain.Insert(0, hop);
            // A ViaJumpId pointing at a jump no longer in the vault throws instead of quietly
            // shortening the chain.
            hop = hop.ViaJumpId is { } entry
                ? Find(vault, entry) ?? throw new InvalidOperationException(
                    $"Falta el salto por el que entra \"{hop.Name}\".")
                : null;
        }

        return chain;
    }

    /// <summary>¿Entrar por <paramref name="viaId" /> <b>lleva, tarde o temprano,</b> a <paramref name="jump" />?</summary>
    public static bool WouldLoop(VaultData vault, JumpHost jump, Guid? viaId)
    {
        // Seeding with the jump itself makes a chain that reaches it return true, and so does any
        // cycle further along the chain, since any repeated id ends the walk.
        var seen = new HashSet<Guid> { jump.Id };
        for (var via = Find(vault, viaId); via != null; via = Find(vault, via.ViaJumpId))
            if (!seen.Add(via.Id))
                return true;
        return false;
    }

    /// <summary>Cuantos usos tiene borrarlo (para avisar antes de <see cref="Remove" />).</summary>
    public static (int Entries, int Folders, int Jumps) CountUses(VaultData vault, Guid id)
    {
        // Todos los nodos: una entrada dentro de una carpeta también cuenta.
        int entries = 0, folders = 0;
        foreach (var node in ProfileResolver.All(vault.Nodes))
            switch (node)
            {
                // Only explicit Jump uses count; nodes that inherit this jump are not counted,
                // since they store no id.
                case FolderNode { Jump: JumpUse.Jump } f when f.JumpId == id:
                    folders++;
                    break;
                case ConnectionEntry { Jump: JumpUse.Jump } e when e.JumpId == id:
                    entries++;
                    break;
            }

        var jumps = vault.Jumps.Count(j => j.ViaJumpId == id);
        return (entries, folders, jumps);
    }

    /// <summary>Borra el salto y deja heredando a quien lo usaba y de pie a quien pasaba por él.</summary>
    public static (int Entries, int Folders, int Jumps) Remove(VaultData vault, JumpHost jump)
    {
        // Counts are taken before clearing, so the caller gets what was changed; afterwards every
        // count would be zero.
        var before = CountUses(vault, jump.Id);
        foreach (var node in ProfileResolver.All(vault.Nodes))
            switch (node)
            {
                case FolderNode { Jump: JumpUse.Jump } f when f.JumpId == jump.Id:
                    f.Jump = JumpUse.Inherit;
                    f.JumpId = null;
                    break;
                case ConnectionEntry { Jump: JumpUse.Jump } e when e.JumpId == jump.Id:
                    e.Jump = JumpUse.Inherit;
                    e.JumpId = null;
                    break;
            }

        // Jumps that entered through this one now connect directly instead of failing on a missing
        // entry.
        foreach (var hop in vault.Jumps.Where(j => j.ViaJumpId == jump.Id))
            hop.ViaJumpId = null;

        vault.Jumps.Remove(jump);
        return before;
    }

    /// <summary>
    ///     Usar un salto que se ha borrado deja a los nodos colgando sobre un id que ya
    ///     no existe: pasan a heredar. Devuelve cuántos nodos se arreglaron.
    /// </summary>
    public static int DropMissing(VaultData vault, IEnumerable<ConnectionNode> nodes)
    {
        int dropped = 0;
        foreach (var node in ProfileResolver.All(nodes))
            switch (node)
            {
                // A Jump use whose JumpId is null also matches, since Find returns null for it.
                case FolderNode { Jump: JumpUse.Jump } f when Find(vault, f.JumpId) == null:
                    f.Jump = JumpUse.Inherit;
                    f.JumpId = null;
                    dropped++;
                    break;
                case ConnectionEntry { Jump: JumpUse.Jump } e when Find(vault, e.JumpId) == null:
                    e.Jump = JumpUse.Inherit;
                    e.JumpId = null;
                    dropped++;
                    break;
            }

        return dropped;
    }
}
