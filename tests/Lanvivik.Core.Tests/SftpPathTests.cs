/*
 * Tests for POSIX path helpers, for favourite folder lists that compare remote paths by exact case
 * and local paths without case, and for guessing a file's kind from its name.
 */
using Lanvivik.Core.Sftp;

namespace Lanvivik.Core.Tests;

public class RemotePathTests
{
    [Fact]
    public void CombinesAndSplitsPosixPaths()
    {
        Assert.Equal("/home/ana/notes.txt", RemotePath.Combine("/home/ana", "notes.txt"));
        Assert.Equal("/etc", RemotePath.Combine("/", "etc"));
        // A trailing slash is ignored, the root is its own name, and the parent of root is root.
        Assert.Equal("b", RemotePath.Name("/a/b/"));
        Assert.Equal("/", RemotePath.Name("/"));
        Assert.Equal("/a", RemotePath.Parent("/a/b/"));
        Assert.Equal("/", RemotePath.Parent("/etc"));
        Assert.Equal("/", RemotePath.Parent("/"));
    }
}

public class FavoriteFoldersTests
{
    [Fact]
    public void AddsOnceSortedAndRemovesWhateverTheTrailingSlash()
    {
        var remote = new List<string>();
        // Add trims the input and drops a trailing slash, then returns false when the normalized
        // path is already present.
        Assert.True(FavoriteFolders.Add(remote, " /srv/www/ ", local: false));
        Assert.False(FavoriteFolders.Add(remote, "/srv/www", local: false));
        Assert.True(FavoriteFolders.Add(remote, "/SRV/www", local: false)); // remote paths keep their case
        Assert.True(FavoriteFolders.Add(remote, "/etc", local: false));
        // "//" is not added.
        Assert.False(FavoriteFolders.Add(remote, "//", local: false));
        Assert.Equal(3, remote.Count);
        // The list stays sorted after every Add.
        Assert.Equal("/etc", remote[0]);
        Assert.True(FavoriteFolders.Remove(remote, "/srv/www/", local: false));
        Assert.Equal(["/etc", "/SRV/www"], remote);

        var local = new List<string> { "C:\\Data" };
        // Local paths match regardless of case and of a trailing backslash.
        Assert.True(FavoriteFolders.Contains(local, "c:\\data\\", local: true));
        Assert.False(FavoriteFolders.Add(local, "c:\\DATA", local: true));
        // Normalizing keeps the one separator a drive root needs.
        Assert.Equal("C:\\", FavoriteFolders.Normalize("C:\\\\", local: true));
        Assert.Equal("/", FavoriteFolders.Normalize("/", local: false));
    }
}

public class FileKindsTests
{
    /// <summary>
    /// Known bare names are recognised. Suffixes such as ".old", a trailing number or ".gz.enc" are
    /// looked past to an earlier extension, and a name with no kind found, or a null name, gives
    /// Other.
    /// </summary>
    [Theory]
    [InlineData("Makefile", FileKind.Script)]
    [InlineData("id_ed25519", FileKind.Key)]
    [InlineData(".env", FileKind.Config)]
    [InlineData("photo.PNG", FileKind.Image)]
    [InlineData("nginx.conf.old", FileKind.Config)]
    [InlineData("informe.pdf.2024", FileKind.Pdf)]
    [InlineData("hosts.1", FileKind.Config)]
    [InlineData("app.log.gz.enc", FileKind.Log)]
    [InlineData("boot_log", FileKind.Log)]
    [InlineData("notes.weird", FileKind.Other)]
    [InlineData(".bashrc", FileKind.Script)]
    [InlineData("trailing.", FileKind.Other)]
    [InlineData(null, FileKind.Other)]
    public void KindFromTheName(string? name, FileKind kind) => Assert.Equal(kind, FileKinds.Of(name));
}
