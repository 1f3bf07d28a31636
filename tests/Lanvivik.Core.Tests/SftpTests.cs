/*
 * Integration tests against the shared SSH server fixture of the "ssh" collection. Each test works
 * in its own uniquely named directory under the remote home and in a temporary local directory
 * that Dispose deletes. They cover browsing and managing remote files, round-trip uploads and
 * downloads with progress reports, and how a refused host key or an unsafe name is handled.
 */
using System.Collections.Concurrent;
using Lanvivik.Core.Models;
using Lanvivik.Core.Sftp;
using Renci.SshNet.Common;

namespace Lanvivik.Core.Tests;

[Collection("ssh")]
public sealed class SftpServiceTests(SshServer server) : IDisposable
{
    readonly DirectoryInfo _local = Directory.CreateTempSubdirectory();

    /// <summary>
    /// Connects with a fresh trust-on-first-use vault, checks that the reported home matches, and
    /// creates a random subdirectory so tests do not collide.
    /// </summary>
    async Task<(SftpService Sftp, string Root)> Connect()
    {
        var sftp = new SftpService(server.Entry(), SshServer.TrustOnFirstUse(new VaultData()));
        var home = await sftp.ConnectAsync();
        Assert.Equal(server.Home, home);
        var root = RemotePath.Combine(home, "t-" + Guid.NewGuid().ToString("N"));
        await sftp.CreateDirectoryAsync(root);
        return (sftp, root);
    }

    [Fact]
    public async Task BrowsesAndManagesRemoteFiles()
    {
        var (sftp, root) = await Connect();
        using var connection = sftp;
        Assert.True(sftp.IsConnected);
        Assert.True(await sftp.ExistsAsync(root));
        await sftp.CreateDirectoryAsync(root + "/sub");
        var local = Path.Combine(_local.FullName, "a.txt");
        File.WriteAllText(local, "hola");
        await sftp.UploadFileAsync(local, root + "/sub/a.txt");
        await sftp.RenameAsync(root + "/sub", root + "/renamed");
        Assert.False(await sftp.ExistsAsync(root + "/sub"));

        var folder = Assert.Single(await sftp.ListAsync(root));
        Assert.Equal(("renamed", root + "/renamed", true), (folder.Name, folder.FullPath, folder.IsDirectory));
        // Owner and group ids are resolved to names, and the resolved names stay available through
        // UserNames.
        Assert.Equal((SshServer.User, SshServer.User, server.Uid), (folder.OwnerName, folder.GroupName, folder.OwnerId));
        Assert.Equal(SshServer.User, sftp.UserNames[server.Uid]);
        var file = Assert.Single(await sftp.ListAsync(folder.FullPath));
        Assert.Equal(("a.txt", 4L, false), (file.Name, file.Size, file.IsDirectory));

        // setgid with rwxr-x--- survives the round trip, though a listing does not show it.
        await sftp.SetPermissionsAsync(folder.FullPath, RemotePermissions.FromMode(0x5E8));
        var (permissions, owner, group) = await sftp.GetAttributesAsync(folder.FullPath);
        Assert.Equal(RemotePermissions.FromMode(0x5E8), permissions);
        Assert.Equal((server.Uid, server.Gid), (owner, group));
        var listed = (await sftp.ListAsync(root))[0];
        Assert.Equal(("drwxr-x---", 0x1E8), (listed.Permissions, listed.Mode));

        // -1 leaves the owner unchanged. Group 100 is named "users" on the server.
        await sftp.SetOwnerAsync(folder.FullPath, -1, 100);
        (_, owner, group) = await sftp.GetAttributesAsync(folder.FullPath);
        Assert.Equal((server.Uid, 100), (owner, group));
        Assert.Equal("users", (await sftp.ListAsync(root))[0].GroupName);
        // A non-root user cannot hand the folder to uid 0.
        await Assert.ThrowsAsync<SftpPermissionDeniedException>(() => sftp.SetOwnerAsync(folder.FullPath, 0, -1));

        // RunCommandAsync returns raw standard output, trailing newline included.
        Assert.Equal(SshServer.User + "\n", await sftp.RunCommandAsync("id -un"));
        Assert.Equal("hola", await sftp.RunCommandAsync($"cat {folder.FullPath}/a.txt"));
        // The command connection asks about the host key too, and a refusal stops it.
        var asked = 0;
        // The callback accepts only its first call, so the SFTP connect succeeds and the separate
        // command connection is refused.
        using (var refusing = new SftpService(server.Entry(), _ => ++asked == 1))
        {
            await refusing.ConnectAsync();
            await Assert.ThrowsAsync<Ssh.HostKeyRejectedException>(() => refusing.RunCommandAsync("true"));
        }

        // Deleting a directory item removes the whole tree, including renamed/a.txt.
        await sftp.DeleteAsync(new RemoteItem("x", root, true, false, 0, default, "", 0, 0, 0, null, null));
        Assert.False(await sftp.ExistsAsync(root));
    }

    [Fact]
    public async Task FoldersAndFilesTravelBothWaysUnchanged()
    {
        var source = Directory.CreateDirectory(Path.Combine(_local.FullName, "pack"));
        Directory.CreateDirectory(Path.Combine(source.FullName, "nested"));
        // The files mix random bytes, an empty file in a subfolder and a file just over SmallFile,
        // so both transfer paths are exercised.
        var files = new Dictionary<string, byte[]>
        {
            ["a.txt"] = "uno"u8.ToArray(),
            ["b.bin"] = Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), 100_000),
            ["nested/c.txt"] = [],
            ["big.bin"] = Random.Shared.GetItems<byte>([1, 2, 3, 250], (int)SftpService.SmallFile + 1000),
        };
        foreach (var (name, data) in files) File.WriteAllBytes(Path.Combine(source.FullName, name), data);

        var (sftp, root) = await Connect();
        using var connection = sftp;
        var reports = new ConcurrentQueue<TransferProgress>();
        var progress = new Inline(reports.Enqueue);
        // Even with a trailing separator the folder itself is uploaded, and it lands as "pack"
        // under root.
        await sftp.UploadAsync(source.FullName + Path.DirectorySeparatorChar, root, progress);
        // There is one finished report per file, named by the file name alone.
        Assert.Equal(["a.txt", "b.bin", "big.bin", "c.txt"], reports.Where(r => r.Finished).Select(r => r.Name).Order());
        // Only the file above SmallFile reports partial progress; b.bin reports just its finish.
        Assert.Contains(reports, r => r is { Name: "big.bin", Finished: false } && r.Done > 0 && r.Done < r.Total);
        Assert.DoesNotContain(reports, r => r is { Name: "b.bin", Finished: false });

        var packed = (await sftp.ListAsync(root)).Single();
        var target = Directory.CreateDirectory(Path.Combine(_local.FullName, "back"));
        reports.Clear();
        await sftp.DownloadAsync(packed, target.FullName, progress);
        foreach (var (name, data) in files) Assert.Equal(data, File.ReadAllBytes(Path.Combine(target.FullName, "pack", name)));
        Assert.Equal(4, reports.Count(r => r.Finished));

        var one = Path.Combine(_local.FullName, "one.bin");
        await sftp.DownloadFileAsync(root + "/pack/b.bin", one);
        await sftp.UploadFileAsync(one, root + "/copy.bin");
        Assert.Equal(files["b.bin"], File.ReadAllBytes(one));
        Assert.Equal(100_000, (await sftp.ListAsync(root)).Single(i => i.Name == "copy.bin").Size);

        // A name that would escape the folder is refused, and a failed download leaves nothing behind.
        var escape = packed with { Name = "../fuera", IsDirectory = false };
        await Assert.ThrowsAsync<IOException>(() => sftp.DownloadAsync(escape, target.FullName));
        var missing = packed with { Name = "falta.txt", FullPath = root + "/falta.txt", IsDirectory = false };
        await Assert.ThrowsAsync<SftpPathNotFoundException>(() => sftp.DownloadAsync(missing, target.FullName));
        Assert.False(File.Exists(Path.Combine(target.FullName, "falta.txt")));

        await sftp.DeleteAsync(packed with { FullPath = root });
    }

    /// <summary>
    /// Reports synchronously on the calling thread, so every report is queued before the awaited
    /// call returns.
    /// </summary>
    sealed class Inline(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) => report(value);
    }

    public void Dispose() => _local.Delete(true);
}
