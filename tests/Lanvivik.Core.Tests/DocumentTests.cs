/*
 * Tests for the three document formats that move data between vaults. Each test builds or fills a
 * source vault, writes a document from it, reads that document into a separate target vault, and
 * then checks three things: which fields were stripped, which items were matched to ones the
 * target already had, and the counts the import returns. Reading the same document a second time
 * checks that matching stops duplicates. The tunnel importer tests also run the encrypt and
 * decrypt pair that wraps the XML.
 */
using System.Text.Json;
using Lanvivik.Core.Icons;
using Lanvivik.Core.Import;
using Lanvivik.Core.Models;
using Lanvivik.Core.Vault;

namespace Lanvivik.Core.Tests;

public class FolderPackTests
{
    /// <summary>
    /// Builds a source vault with two pictures, one for a connection and one of tag kind, and one
    /// tag that uses the tag picture. It also holds an entry two folders deep that carries
    /// credentials, profile and jump settings, a tag id "gone" that matches no tag, and local
    /// favourites, so the tests can see what survives a pack.
    /// </summary>
    static (VaultData Vault, FolderNode Folder, ConnectionEntry Entry) Source()
    {
        var vault = new VaultData();
        var icon = new CustomIcon { Name = "srv", PathData = "M 0 0 h 1 Z" };
        var tagIcon = new CustomIcon { Name = "flame", PathData = "M 1 1 h 2 Z", Kind = IconKind.Tag };
        var tag = new TagDefinition { Name = "Prod", Color = "#FF0000", Opacity = 0.5, IconId = tagIcon.Id };
        vault.CustomIcons.AddRange([icon, tagIcon]);
        vault.Tags.Add(tag);
        var entry = new ConnectionEntry
        {
            Host = "db.internal", Port = 2222, Username = "root", Password = "hunter2", AuthMethod = AuthMethod.PrivateKey,
            PrivateKeyPath = "/k", Credentials = CredentialSource.Profile, ProfileName = "ops", Jump = JumpUse.Jump,
            JumpId = Guid.NewGuid(), IconId = icon.Id, TagIds = [tag.Id, "gone"], LocalFavorites = ["C:\\x"],
        };
        entry.Rdp.Domain = "CORP";
        var folder = new FolderNode { ProfileName = "ops", Children = [new FolderNode { Children = [entry] }] };
        vault.Nodes.Add(folder);
        return (vault, folder, entry);
    }

    [Fact]
    public void FolderTravelsWithoutSecretsAndLandsOnTheTargetsIcons()
    {
        var (source, folder, entry) = Source();
        var json = FolderPack.Export(folder, source);
        // The username, password and RDP domain are all absent from the written JSON.
        Assert.DoesNotContain("hunter2", json);
        Assert.DoesNotContain("root", json);
        Assert.DoesNotContain("CORP", json);
        // Export leaves the source entry's secrets as they were.
        Assert.Equal("hunter2", entry.Password); // the live vault is untouched

        var target = new VaultData();
        // The target already has "prod" in lower case. The incoming "Prod" is matched to it, so
        // the tag count is 0, and the tag's picture is not brought either: Icons is 1, the
        // connection picture only.
        target.Tags.Add(new TagDefinition { Name = "prod" });
        var imported = FolderPack.Import(target, json);
        Assert.Equal((1, 1, 0), (imported.Connections, imported.Icons, imported.Tags));
        // Imported nodes get fresh ids, and the folder's profile name is cleared.
        Assert.NotEqual(folder.Id, imported.Folder.Id);
        Assert.Null(imported.Folder.ProfileName);
        var copy = Assert.IsType<ConnectionEntry>(Assert.IsType<FolderNode>(Assert.Single(imported.Folder.Children)).Children.Single());
        // The username is blanked, the auth method resets to Password, the jump to Inherit, and
        // local favourites are emptied.
        Assert.Equal(("db.internal", 2222, ""), (copy.Host, copy.Port, copy.Username));
        Assert.Equal(AuthMethod.Password, copy.AuthMethod);
        Assert.Equal(JumpUse.Inherit, copy.Jump);
        Assert.Empty(copy.LocalFavorites);
        // TagIds is remapped to the target's matching tag, and the dangling "gone" id is dropped.
        Assert.Equal([target.Tags[0].Id], copy.TagIds);
        Assert.Equal(target.CustomIcons.Single().Id, copy.IconId);

        // The same document again brings nothing new.
        var again = FolderPack.Import(target, json);
        // The picture is found again by its drawing and the tag by its name, so nothing new is
        // added.
        Assert.Equal((0, 0), (again.Icons, again.Tags));
    }

    [Fact]
    public void SelectionsReadBackAsNodesButNotAsAFolder()
    {
        var (source, _, entry) = Source();
        // A selection document carries Nodes and no Folder, so reading it as a folder throws.
        var json = FolderPack.ExportNodes([entry], source);
        Assert.Throws<JsonException>(() => FolderPack.Import(new VaultData(), json));

        var target = new VaultData();
        var nodes = FolderPack.ImportNodes(target, json);
        // The target is empty, so both pictures and the tag are added: 1 connection, 2 icons, 1
        // tag.
        Assert.Equal((1, 2, 1), (nodes.Connections, nodes.Icons, nodes.Tags));
        var tag = target.Tags.Single();
        Assert.Equal(("Prod", "#FF0000", 0.5), (tag.Name, tag.Color, tag.Opacity));
        Assert.Equal(IconKind.Tag, target.CustomIcons.Single(i => i.Id == tag.IconId).Kind);
        Assert.Equal([tag.Id], Assert.IsType<ConnectionEntry>(Assert.Single(nodes.Nodes)).TagIds);

        // ImportNodes rejects a foreign format, a folder-format document and a JSON null, each
        // with JsonException.
        Assert.Throws<JsonException>(() => FolderPack.ImportNodes(target, """{"Format":"other"}"""));
        Assert.Throws<JsonException>(() => FolderPack.ImportNodes(target, """{"Format":"lanvivik-folder"}"""));
        Assert.Throws<JsonException>(() => FolderPack.ImportNodes(target, "null"));
    }
}

public class TagPackTests
{
    [Fact]
    public void TagsTravelWithTheirPictureAndExistingOnesAreLeftAlone()
    {
        var source = new VaultData();
        var icon = new CustomIcon { Name = "star", PathData = "M 0 0 L 1 1 Z", Kind = IconKind.Tag };
        source.CustomIcons.Add(icon);
        source.Tags.Add(new TagDefinition { Name = "Web", Color = "#00FF00", IconId = icon.Id });
        source.Tags.Add(new TagDefinition { Name = "Db", Opacity = 0.25 });
        var json = TagPack.Export(source);

        var target = new VaultData();
        // The same drawing as a connection picture is not reused for a tag.
        target.CustomIcons.Add(new CustomIcon { PathData = icon.PathData, Kind = IconKind.Connection });
        // Both tags are new, and one picture is added because the existing drawing is of
        // connection kind.
        Assert.Equal((2, 1), TagPack.Import(target, json));
        var web = target.Tags.Single(t => t.Name == "Web");
        Assert.Equal(icon.PathData, target.CustomIcons.Single(i => i.Id == web.IconId && i.Kind == IconKind.Tag).PathData);
        Assert.Equal(0.25, target.Tags.Single(t => t.Name == "Db").Opacity);

        // A tag the vault already has brings no picture with it.
        var other = new VaultData();
        other.Tags.Add(new TagDefinition { Name = "web" });
        // "Web" matches the existing "web", so only "Db" is added, and with no picture.
        Assert.Equal((1, 0), TagPack.Import(other, json));
        Assert.Empty(other.CustomIcons);
        // A tag whose name is blank is skipped.
        Assert.Equal((0, 0), TagPack.Import(other, """[{"Name":" "}]"""));
    }
}

public class TunnelManagerImporterTests
{
    /// <summary>
    /// Two hosts. The first carries an embedded key and three tunnels: a local one, another on the
    /// same local port, and a dynamic one. The second has an out-of-range port, agent auth, a
    /// dependency on the first and a remote command.
    /// </summary>
    const string Xml = """
        <Database>
          <Hosts>
            <HostInfo Name="edge">
              <Hostname>edge.example</Hostname><Port>2200</Port><Username>ops</Username>
              <AuthType>PrivateKey</AuthType><PrivateKeyData>-----BEGIN KEY-----</PrivateKeyData>
              <Tunnels>
                <TunnelInfo Name="db" Type="Local"><LocalPort>5432</LocalPort><RemoteHostname>db</RemoteHostname><RemotePort>5432</RemotePort></TunnelInfo>
                <TunnelInfo Name="again" Type="Local"><LocalPort>5432</LocalPort></TunnelInfo>
                <TunnelInfo Name="socks" Type="Dynamic"><LocalPort>1080</LocalPort></TunnelInfo>
              </Tunnels>
            </HostInfo>
            <HostInfo Name="inner">
              <Hostname>10.1.1.1</Hostname><Port>99999</Port><Username>u</Username><AuthType>SSHAgent</AuthType>
              <DependsOnStr>edge</DependsOnStr><RemoteCommand>top</RemoteCommand>
            </HostInfo>
          </Hosts>
        </Database>
        """;

    [Fact]
    public void EncryptedFileImportsJumpsTunnelsAndKeys()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, TunnelManagerImporter.Encrypt(Xml, "clave"));
            var vault = new VaultData();
            // This existing jump is named "edge" but has no host, so it is not reused, and the new
            // jump is named "edge (2)".
            vault.Jumps.Add(new JumpHost { Name = "edge" });
            var result = TunnelManagerImporter.ImportFile(vault, path, "clave");

            // One tunnel is added, the repeat of local port 5432 counts as a duplicate, and the
            // dynamic tunnel counts as unsupported.
            Assert.Equal((2, 0, 1, 1, 1), (result.JumpsAdded, result.JumpsReused, result.TunnelsAdded, result.TunnelsDuplicated, result.TunnelsUnsupported));
            var edge = vault.Jumps.Single(j => j.Host == "edge.example");
            var inner = vault.Jumps.Single(j => j.Host == "10.1.1.1");
            Assert.Equal(("edge (2)", 2200, AuthMethod.PrivateKey), (edge.Name, edge.Port, edge.AuthMethod));
            // Port 99999 falls back to 22, SSHAgent maps to Agent, and DependsOnStr links the new
            // jump to the imported edge.
            Assert.Equal((22, AuthMethod.Agent, edge.Id), (inner.Port, inner.AuthMethod, inner.ViaJumpId));
            Assert.Contains("top", inner.Notes);
            var forward = edge.Forwards.Single();
            Assert.Equal(("db", 5432, "db", 5432, false), (forward.Name, forward.LocalPort, forward.Host, forward.Port, forward.AutoStart));
            Assert.Same(edge, Assert.Single(result.Keys).Jump);

            // On the second run both hosts are reused, both local tunnels count as duplicates, and
            // reused jumps return no keys.
            var again = TunnelManagerImporter.Import(vault, Xml);
            Assert.Equal((0, 2, 0, 2), (again.JumpsAdded, again.JumpsReused, again.TunnelsAdded, again.TunnelsDuplicated));
            Assert.Empty(again.Keys);

            var byPassword = new VaultData();
            TunnelManagerImporter.Import(byPassword, "<Database><Hosts><HostInfo Name=\"p\"><Hostname>p</Hostname><AuthType>Password</AuthType><Password>pw</Password></HostInfo></Hosts></Database>");
            Assert.Equal((AuthMethod.Password, "pw"), (byPassword.Jumps[0].AuthMethod, byPassword.Jumps[0].Password));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void WrongOrMissingPasswordIsReported()
    {
        // A wrong password, a blank password and data too short to decrypt all raise the password
        // exception.
        var file = TunnelManagerImporter.Encrypt("<Database/>", "right");
        Assert.Equal("<Database/>", TunnelManagerImporter.Decrypt(file, "right"));
        Assert.Throws<TunnelManagerPasswordException>(() => TunnelManagerImporter.Decrypt(file, "wrong"));
        Assert.Throws<TunnelManagerPasswordException>(() => TunnelManagerImporter.Decrypt(file, " "));
        Assert.Throws<TunnelManagerPasswordException>(() => TunnelManagerImporter.Decrypt([1, 2, 3], "right"));
    }
}
