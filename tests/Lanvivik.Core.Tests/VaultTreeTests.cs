/*
 * Checks how settings resolve through the vault's folder tree and how profile data is stored. Jump
 * hosts are inherited from folders and chained through their ViaJumpId links; profile names are
 * inherited or set per connection. Other tests count users of a jump or profile and clean up links
 * when one is removed, renamed or missing. Profile data is saved and loaded through a byte
 * transform the caller supplies. Each class builds a small tree in its constructor, and xUnit
 * creates a new instance per test, so tests that change the tree do not affect each other.
 */
using Lanvivik.Core.Jumps;
using Lanvivik.Core.Models;
using Lanvivik.Core.Profiles;

namespace Lanvivik.Core.Tests;

public class JumpResolverTests
{
    readonly JumpHost _outer = new() { Name = "outer", Host = "bastion" };
    readonly JumpHost _inner;
    readonly ConnectionEntry _inherits = new() { Host = "db" };
    readonly ConnectionEntry _direct = new() { Host = "web", Jump = JumpUse.Direct };
    readonly FolderNode _nearest;
    readonly FolderNode _top;
    readonly VaultData _vault = new();

    public JumpResolverTests()
    {
        // Inner goes via outer, so outer is the first hop and inner the second.
        _inner = new JumpHost { Name = "inner", Host = "relay", ViaJumpId = _outer.Id };
        _nearest = new FolderNode { Children = [_inherits] };
        // Only the top folder names a jump; _nearest says nothing, so _inherits takes its jump
        // from the top.
        _top = new FolderNode { Jump = JumpUse.Jump, JumpId = _inner.Id, Children = [_nearest, _direct] };
        _vault.Jumps.AddRange([_outer, _inner]);
        _vault.Nodes.Add(_top);
    }

    [Fact]
    public void InheritedJumpIsChainedFromTheFirstHop()
    {
        // _inherits gets the top folder's jump, while _direct opts out with Direct and gets null.
        Assert.Same(_inner, JumpResolver.JumpFor(_vault, _inherits));
        Assert.Null(JumpResolver.JumpFor(_vault, _direct));
        // Chain lists hops from the first one to connect to, ending with the given jump.
        Assert.Equal([_outer, _inner], JumpResolver.Chain(_vault, _inner));

        // The nearest folder that says anything decides.
        _nearest.Jump = JumpUse.Direct;
        // A Direct setting on the nearest folder stops the search before the top folder's jump.
        Assert.Null(JumpResolver.InheritedId(_vault, _inherits));
        // With the last entry read as nearest, _top decides here, so its jump id is returned even
        // though _nearest says Direct.
        Assert.Equal(_inner.Id, JumpResolver.InheritedId([_nearest, _top]));
    }

    [Fact]
    public void LoopsMissingHopsAndLongChainsAreRefused()
    {
        // Making outer go via inner would loop, since inner already goes via outer; the reverse
        // link already exists and is no loop.
        Assert.True(JumpResolver.WouldLoop(_vault, _outer, _inner.Id));
        Assert.False(JumpResolver.WouldLoop(_vault, _inner, _outer.Id));

        // A real cycle and a link to an id not in the vault both make Chain throw.
        _outer.ViaJumpId = _inner.Id;
        Assert.Throws<InvalidOperationException>(() => JumpResolver.Chain(_vault, _inner));
        _outer.ViaJumpId = Guid.NewGuid();
        Assert.Throws<InvalidOperationException>(() => JumpResolver.Chain(_vault, _inner));

        // Each of the MaxChain + 1 hops goes via the one before, so the second-to-last gives a
        // chain of exactly MaxChain and the last, one longer, is refused.
        var hops = Enumerable.Range(0, JumpResolver.MaxChain + 1).Select(i => new JumpHost { Name = $"h{i}" }).ToList();
        for (var i = 1; i < hops.Count; i++) hops[i].ViaJumpId = hops[i - 1].Id;
        var vault = new VaultData { Jumps = hops };
        Assert.Equal(JumpResolver.MaxChain, JumpResolver.Chain(vault, hops[^2]).Count);
        Assert.Throws<InvalidOperationException>(() => JumpResolver.Chain(vault, hops[^1]));
    }

    [Fact]
    public void RemovingAJumpCountsAndReleasesItsUsers()
    {
        var pinned = new ConnectionEntry { Jump = JumpUse.Jump, JumpId = _inner.Id };
        _nearest.Children.Add(pinned);
        // Inner has one user in each of the first two slots (the top folder and the pinned
        // connection); outer is used only as inner's via link, in the third slot.
        Assert.Equal((1, 1, 0), JumpResolver.CountUses(_vault, _inner.Id));
        Assert.Equal((0, 0, 1), JumpResolver.CountUses(_vault, _outer.Id));

        // Remove returns the same counts and clears the links: inner's via link, the pinned
        // connection back to Inherit, and the folder's JumpId.
        Assert.Equal((0, 0, 1), JumpResolver.Remove(_vault, _outer));
        Assert.Null(_inner.ViaJumpId);
        Assert.Equal((1, 1, 0), JumpResolver.Remove(_vault, _inner));
        Assert.Equal(JumpUse.Inherit, pinned.Jump);
        Assert.Null(_top.JumpId);
        Assert.Empty(_vault.Jumps);

        var dangling = new FolderNode { Jump = JumpUse.Jump, JumpId = Guid.NewGuid(), Children = [new ConnectionEntry { Jump = JumpUse.Jump }] };
        // DropMissing resets the folder with an unknown id and the connection that has Jump set
        // but no id, returning 2.
        Assert.Equal(2, JumpResolver.DropMissing(_vault, [dangling]));
        Assert.Equal(JumpUse.Inherit, dangling.Jump);
    }
}

public class ProfileResolverTests
{
    readonly ConnectionEntry _inherits = new() { Credentials = CredentialSource.Inherit };
    readonly ConnectionEntry _own = new() { Credentials = CredentialSource.Profile, ProfileName = " dev " };
    /// <summary>
    /// _plain stores a profile name but uses its own credentials, so the name is kept without being
    /// in effect.
    /// </summary>
    readonly ConnectionEntry _plain = new() { Credentials = CredentialSource.Own, ProfileName = "ops" };
    readonly FolderNode _top;
    readonly FolderNode _middle;
    readonly VaultData _vault = new();

    public ProfileResolverTests()
    {
        // A blank name on the middle folder counts as none, so inheritance passes through to the
        // top folder.
        _middle = new FolderNode { ProfileName = "  ", Children = [_inherits] };
        _top = new FolderNode { ProfileName = "Ops", Children = [_middle, _own] };
        _vault.Nodes.AddRange([_top, _plain]);
    }

    [Fact]
    public void ResolvesOwnAndInheritedProfiles()
    {
        Assert.Equal("Ops", ProfileResolver.ProfileNameFor(_vault, _inherits));
        // A connection's own profile name is trimmed.
        Assert.Equal("dev", ProfileResolver.ProfileNameFor(_vault, _own));
        Assert.Null(ProfileResolver.ProfileNameFor(_vault, _plain));
        Assert.Equal([_top, _middle], ProfileResolver.PathTo(_vault, _inherits));
        // A connection that is not in the tree has an empty path.
        Assert.Empty(ProfileResolver.PathTo(_vault, new ConnectionEntry()));
        // ReferencedNames lists only names in effect, leaving out _plain's stored one.
        Assert.Equal(["dev", "Ops"], ProfileResolver.ReferencedNames(_vault));
        // All walks depth-first, each folder before its children.
        Assert.Equal(new ConnectionNode[] { _top, _middle, _inherits, _own, _plain }, _vault.Nodes.All());
    }

    [Fact]
    public void CountsRenamesAndDetaches()
    {
        // Names match regardless of case; the first slot counts connections (_own for "dev") and
        // the second counts folders (_top for "ops").
        Assert.Equal((0, 1), ProfileResolver.CountUses(_vault, "ops"));
        Assert.Equal((1, 0), ProfileResolver.CountUses(_vault, "dev"));

        // Rename follows every stored name, the connection that keeps one for later included.
        Assert.Equal(2, ProfileResolver.Rename(_vault, "OPS", "core"));
        Assert.Equal("core", _plain.ProfileName);

        // Detaching moves the connection to Inherit, so _own now takes the renamed folder profile.
        Assert.Equal((1, 0), ProfileResolver.Detach(_vault, "dev"));
        Assert.Equal(CredentialSource.Inherit, _own.Credentials);
        Assert.Equal("core", ProfileResolver.ProfileNameFor(_vault, _own));
        // Detaching from a folder clears its name.
        Assert.Equal((0, 1), ProfileResolver.Detach(_vault, "core"));
        Assert.Null(_top.ProfileName);
    }
}

public class ProfileStoreTests
{
    /// <summary>
    /// XOR with a fixed byte undoes itself, so one function serves as the transform for both Save
    /// and Load.
    /// </summary>
    static byte[] Flip(byte[] data) => data.Select(b => (byte)(b ^ 0x5A)).ToArray();

    [Fact]
    public void SavesProtectedAndLoadsBack()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "sub", "profiles.dat");
            // Loading a missing file in a not-yet-created subfolder gives empty data rather than
            // throwing.
            Assert.Empty(ProfileStore.Load(path, Flip).Profiles);

            var data = new ProfileData();
            data.Profiles.Add(new AccessProfile { Name = "ops", Username = "root", Keys = [new ProfileKey { Path = "/k", Passphrase = "p" }] });
            data.LastKeys["ops"] = "/k";
            data.Identities.Add(new Sharing.SecretIdentity { Name = "yo" });
            ProfileStore.Save(path, data, Flip);
            // The bytes are read as Latin1, so every byte maps to a character and the plain user
            // name would show if it were stored untransformed.
            Assert.DoesNotContain("root", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)));
            ProfileStore.Save(path, data, Flip);
            // A second save keeps the previous file as .bak.
            Assert.True(File.Exists(path + ".bak"));

            var back = ProfileStore.Load(path, Flip);
            Assert.Equal("root", back.Profiles.Single().Username);
            Assert.Equal("p", back.Profiles[0].Keys.Single().Passphrase);
            Assert.Equal("/k", back.LastKeys["ops"]);
            Assert.Equal("yo", back.Identities.Single().Name);

            // A CryptographicException from the transform comes out as a ProfileStoreException.
            var ex = Assert.Throws<ProfileStoreException>(() =>
                ProfileStore.Load(path, _ => throw new System.Security.Cryptography.CryptographicException()));
            Assert.Contains("perfiles", ex.Message);
            // An identity transform leaves the saved bytes transformed, so reading them fails the
            // same way.
            Assert.Throws<ProfileStoreException>(() => ProfileStore.Load(path, d => d));
        }
        finally { dir.Delete(true); }
        // DefaultPath ends in a Lanvivik folder and the profile file name, whatever the base
        // directory.
        Assert.EndsWith(Path.Combine("Lanvivik", "profiles.dat"), ProfileStore.DefaultPath);
    }
}
