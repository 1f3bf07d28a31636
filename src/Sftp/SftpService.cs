using Lanvivik.Core.Models;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Lanvivik.Core.Sftp;

/// <summary>
/// Servicio SFTP personal (un canal exclusivo por ficha). SSH.NET decide cuántas peticiones
/// van en vuelo a la vez, por lo que las copias multi-archivo usan un pool acotado de tareas.
/// </summary>
public sealed class SftpService : ISftpBackend, IDisposable
{
    private readonly ConnectionEntry entry;
    private readonly Func<Ssh.HostKeyInfo, bool>? verifyHostKey;
    private SftpClient? _client;
    private SshClient? _shell;
    private bool _disposed;

    /// <summary>
    /// Bajo este tamaño un archivo se transfiere siempre entero: los ficheros pequeños no
    /// llenan la ventana TCP y ganan en paralelo.
    /// </summary>
    public const long SmallFile = 4L * 1024 * 1024;

    /// <summary>Archivos pequeños a la vez.</summary>
    public const int ParallelFiles = 4;

    /// <summary>
    /// Neither argument is checked here; a null verifyHostKey is passed on unchanged to
    /// SshConnectionFactory.AttachHostKeyCheck on every connect.
    /// </summary>
    public SftpService(ConnectionEntry entry, Func<Ssh.HostKeyInfo, bool>? verifyHostKey)
    {
        this.entry = entry;
        this.verifyHostKey = verifyHostKey;
    }

    /// <summary>
    /// Every operation goes through this guard, so calling anything before ConnectAsync throws
    /// InvalidOperationException instead of a null dereference.
    /// </summary>
    private SftpClient Client => _client ?? throw new InvalidOperationException("SFTP no conectado.");

    /// <summary>
    /// SFTP no tiene un "ejecutar comando": compartimos el transporte SSH del canal, abriendo
    /// un segundo canal (es barato y SSH lo permite). Reutilizable entre peticiones.
    /// </summary>
    public async Task<string> RunCommandAsync(string command, CancellationToken cancellationToken = default)
    {
        var client = Client;
        // The command client is created lazily and rebuilt only when it is missing or has dropped,
        // so repeated commands reuse one connection.
        if (_shell is not { IsConnected: true })
        {
            _shell?.Dispose();
            // It reuses the SFTP client's ConnectionInfo, so it targets the same host with the
            // same credentials without prompting again.
            _shell = new SshClient(client.ConnectionInfo);
            // The second connection checks the host key as the SFTP one does.
            var rejectedKey = Ssh.SshConnectionFactory.AttachHostKeyCheck(_shell, entry, verifyHostKey);
            if (entry.KeepAliveSeconds > 0)
                _shell.KeepAliveInterval = TimeSpan.FromSeconds(entry.KeepAliveSeconds);
            try { await _shell.ConnectAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception) when (rejectedKey() is { } keyRejected) { throw new Ssh.HostKeyRejectedException(keyRejected); }
        }
        using var cmd = _shell.CreateCommand(command);
        // Each command gets a fixed 20 second timeout, independent of the cancellation token.
        cmd.CommandTimeout = TimeSpan.FromSeconds(20);
        await cmd.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        // Only standard output is returned; exit status and error output are not inspected.
        return cmd.Result;
    }

    public bool IsConnected => !_disposed && _client?.IsConnected == true;

    /// <summary>Host y puerto del servidor destino (incluso si el canal pasa por un jump host).</summary>
    public Ssh.SshEndpoint? Via { get; set; }

    /// <param name="credentials">null = autenticación sin contraseña (clave/agente).</param>
    /// <returns>WorkingDirectory inicial reportado por el servidor.</returns>
    public async Task<string> ConnectAsync(Ssh.SshCredentials? credentials = null, CancellationToken cancellationToken = default)
    {
        // Reconnecting replaces the old client, and the instance is stored before connecting so
        // later calls see the new client even if the connect fails.
        _client?.Dispose();
        var client = new SftpClient(Ssh.SshConnectionFactory.Create(entry, credentials, Via));
        _client = client;
        // The returned delegate reports the key the user rejected, if any, so a connect failure
        // caused by that rejection surfaces as HostKeyRejectedException rather than a generic
        // transport error.
        var rejectedKey = Ssh.SshConnectionFactory.AttachHostKeyCheck(client, entry, verifyHostKey);
        if (entry.KeepAliveSeconds > 0)
            client.KeepAliveInterval = TimeSpan.FromSeconds(entry.KeepAliveSeconds);
        // Ventana mayor para archivos grandes y muchas peticiones en vuelo
        client.BufferSize = 256 * 1024;
        // The exception filter calls rejectedKey() only when the connect fails; any other failure
        // is rethrown unchanged.
        try { await client.ConnectAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception) when (rejectedKey() is { } keyRejected) { throw new Ssh.HostKeyRejectedException(keyRejected); }
        return client.WorkingDirectory;
    }

    // Identificadores -> nombres (usuario/grupo) leídos de /etc/passwd y /etc/group una sola vez.
    private Dictionary<int, string>? _userNames;
    private Dictionary<int, string>? _groupNames;

    /// <summary>
    /// Before the first listing these return an empty dictionary, so callers must not assume names
    /// are loaded.
    /// </summary>
    public IReadOnlyDictionary<int, string> UserNames => _userNames ?? new Dictionary<int, string>();
    public IReadOnlyDictionary<int, string> GroupNames => _groupNames ?? new Dictionary<int, string>();

    public async Task<List<RemoteItem>> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        // Names are loaded before the first listing so every item can show owner and group names;
        // later listings reuse the cache.
        await EnsureNamesAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<RemoteItem>();
        await foreach (var f in Client.ListDirectoryAsync(path, cancellationToken).ConfigureAwait(false))
        {
            // The server may return the "." and ".." entries; dropping them also keeps DeleteAsync
            // and DownloadAsync from recursing into the same or the parent directory.
            if (f.Name is "." or "..") continue;
            items.Add(new RemoteItem(f.Name, f.FullName, f.IsDirectory, f.IsSymbolicLink,
                f.Length, f.LastWriteTime, Permissions(f), Mode9(f),
                f.UserId, f.GroupId, NameOf(_userNames, f.UserId), NameOf(_groupNames, f.GroupId)));
        }
        // Directories come first, then names in case-insensitive ordinal order.
        return items.OrderByDescending(i => i.IsDirectory).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Lee en servidor los bits exactos (suid/sgid/sticky) y dueños. El listado estándar de SFTP
    /// los omite, así que para heredarlos de forma fiable hay que pedir los atributos completos.
    /// </summary>
    public async Task<(RemotePermissions Permissions, int OwnerId, int GroupId)> GetAttributesAsync(string path, CancellationToken cancellationToken = default)
    {
        // The SSH.NET call here is synchronous, so it runs on the thread pool; the token only
        // stops the task if it has not started yet.
        var a = await Task.Run(() => Client.GetAttributes(path), cancellationToken).ConfigureAwait(false);
        // The layout is the usual octal mode: 0x800 setuid, 0x400 setgid, 0x200 sticky, then rwx
        // for owner, group and others from bit 8 down to 0. For example, setgid plus rwxr-x---
        // gives 0x400|0x1E8 = 0x5E8 (octal 2750).
        var mode = (a.IsUIDBitSet ? 0x800 : 0) | (a.IsGroupIDBitSet ? 0x400 : 0) | (a.IsStickyBitSet ? 0x200 : 0)
                 | Bit(a.OwnerCanRead, 8) | Bit(a.OwnerCanWrite, 7) | Bit(a.OwnerCanExecute, 6)
                 | Bit(a.GroupCanRead, 5) | Bit(a.GroupCanWrite, 4) | Bit(a.GroupCanExecute, 3)
                 | Bit(a.OthersCanRead, 2) | Bit(a.OthersCanWrite, 1) | Bit(a.OthersCanExecute, 0);
        return (RemotePermissions.FromMode(mode), a.UserId, a.GroupId);
    }

    public Task SetPermissionsAsync(string path, RemotePermissions p, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // SSH.NET implementa SetAttributes con chmod, que borra los bits que no se le
            // entregan: hay que partir del estado actual y tocar solo los nueve bits pedidos.
            var attrs = Client.GetAttributes(path);
            // All twelve bits are assigned, so the values in p fully replace the current mode;
            // only size, owner and the other fields are carried over from the server's attributes.
            attrs.OwnerCanRead = p.OwnerRead; attrs.OwnerCanWrite = p.OwnerWrite; attrs.OwnerCanExecute = p.OwnerExecute;
            attrs.GroupCanRead = p.GroupRead; attrs.GroupCanWrite = p.GroupWrite; attrs.GroupCanExecute = p.GroupExecute;
            attrs.OthersCanRead = p.OthersRead; attrs.OthersCanWrite = p.OthersWrite; attrs.OthersCanExecute = p.OthersExecute;
            attrs.IsUIDBitSet = p.SetUid; attrs.IsGroupIDBitSet = p.SetGid; attrs.IsStickyBitSet = p.Sticky;
            Client.SetAttributes(path, attrs);
        }, cancellationToken);

    public Task SetOwnerAsync(string path, int ownerId, int groupId, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // A read-modify-write, so that writing the IDs does not reset the mode to default
            // values.
            var attrs = Client.GetAttributes(path);
            attrs.UserId = ownerId;
            attrs.GroupId = groupId;
            Client.SetAttributes(path, attrs);
        }, cancellationToken);

    /// <summary>
    /// This holds only the nine rwx bits (0x1FF at most), because the listing does not report
    /// setuid, setgid or sticky.
    /// </summary>
    private static int Mode9(ISftpFile f)
        => (f.OwnerCanRead ? 0x100 : 0) | (f.OwnerCanWrite ? 0x80 : 0) | (f.OwnerCanExecute ? 0x40 : 0)
         | (f.GroupCanRead ? 0x20 : 0) | (f.GroupCanWrite ? 0x10 : 0) | (f.GroupCanExecute ? 0x8 : 0)
         | (f.OthersCanRead ? 0x4 : 0) | (f.OthersCanWrite ? 0x2 : 0) | (f.OthersCanExecute ? 0x1 : 0);

    /// <summary>
    /// An unknown ID, or a missing map, falls back to the number as text, e.g. 1001 -&gt; "1001".
    /// </summary>
    private static string NameOf(Dictionary<int, string>? names, int id)
        => names is not null && names.TryGetValue(id, out var n) ? n : id.ToString();

    /// <summary>Lee /etc/passwd y /etc/group del servidor una sola vez y los cachea.</summary>
    private async Task EnsureNamesAsync(CancellationToken cancellationToken)
    {
        // The ??= only caches after a successful await; an unreadable file still caches an empty
        // map, so it is not read again.
        _userNames ??= await ReadIdNamesAsync("/etc/passwd", cancellationToken).ConfigureAwait(false);
        _groupNames ??= await ReadIdNamesAsync("/etc/group", cancellationToken).ConfigureAwait(false);
    }

    private async Task<Dictionary<int, string>> ReadIdNamesAsync(string path, CancellationToken cancellationToken)
    {
        var map = new Dictionary<int, string>();
        try
        {
            await using var stream = Client.OpenRead(path);
            using var reader = new StreamReader(stream);
            var content = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            // The third colon-separated field is the numeric ID. Lines with fewer fields or a
            // non-numeric ID are skipped, and TryAdd keeps the first name when an ID appears
            // twice.
            foreach (var line in content.Split('\n'))
            {
                var parts = line.Split(':');
                if (parts.Length >= 3 && int.TryParse(parts[2], out var id))
                    map.TryAdd(id, parts[0]);
            }
        }
        catch (Exception) { /* fichero inaccesible: nos quedamos con el número */ }
        return map;
    }

    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
        => Client.ExistsAsync(path, cancellationToken);

    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
        => Client.CreateDirectoryAsync(path, cancellationToken);

    public Task RenameAsync(string path, string newPath, CancellationToken cancellationToken = default)
        => Client.RenameFileAsync(path, newPath, cancellationToken);

    public async Task DeleteAsync(RemoteItem item, CancellationToken cancellationToken = default)
    {
        if (!item.IsDirectory)
        {
            await Client.DeleteFileAsync(item.FullPath, cancellationToken).ConfigureAwait(false);
            return;
        }
        // Recursion goes depth-first: children are removed before their directory, because SFTP
        // only removes empty directories.
        var children = await ListAsync(item.FullPath, cancellationToken).ConfigureAwait(false);
        foreach (var child in children)
            await DeleteAsync(child, cancellationToken).ConfigureAwait(false);
        await Client.DeleteDirectoryAsync(item.FullPath, cancellationToken).ConfigureAwait(false);
    }

    public async Task UploadAsync(string localPath, string remoteDirectory,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Trimming the trailing separator first makes "C:\data\" give "data" rather than an empty
        // name.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(localPath));
        var remotePath = RemotePath.Combine(remoteDirectory, name);
        if (Directory.Exists(localPath))
        {
            // An existing remote directory is merged into rather than treated as an error.
            if (!await Client.ExistsAsync(remotePath, cancellationToken).ConfigureAwait(false))
                await Client.CreateDirectoryAsync(remotePath, cancellationToken).ConfigureAwait(false);

            var small = new List<string>();
            foreach (var entry in Directory.EnumerateFileSystemEntries(localPath))
            {
                // Files under SmallFile are collected to upload in parallel; directories and large
                // files are handled one at a time, in order.
                if (!Directory.Exists(entry) && new FileInfo(entry).Length < SmallFile) small.Add(entry);
                else await UploadAsync(entry, remotePath, progress, cancellationToken).ConfigureAwait(false);
            }
            // Los pequeños van varios a la vez y solo informan al terminar cada uno.
            var whole = new WholeFiles(progress);
            await Parallel.ForEachAsync(small,
                new ParallelOptions { MaxDegreeOfParallelism = ParallelFiles, CancellationToken = cancellationToken },
                async (child, token) => await UploadAsync(child, remotePath, whole, token).ConfigureAwait(false)).ConfigureAwait(false);
            return;
        }

        // FileShare.Read allows other readers but not writers while the upload runs.
        await using var input = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var total = input.Length;
        progress?.Report(new TransferProgress(name, 0, total, false));
        try
        {
            // The 'true' argument allows an existing remote file to be overwritten.
            await Client.UploadFileAsync(input, remotePath, true, new SyncProgress<UploadFileProgressReport>(r =>
                progress?.Report(new TransferProgress(name, (long)r.TotalBytesUploaded, total, false))),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Fallo o cancelación a medias: no deja un fichero remoto truncado pareciendo completo
            await TryAsync(() => Client.DeleteFileAsync(remotePath, CancellationToken.None)).ConfigureAwait(false);
            // The remote delete ignores the cancellation token and any error of its own, so the
            // original exception is always the one rethrown.
            throw;
        }
        progress?.Report(new TransferProgress(name, total, total, true));
    }

    public async Task DownloadAsync(RemoteItem item, string localDirectory,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var name = Path.GetFileName(item.Name);
        // The check rejects names that carry a path part, or characters invalid in a local file
        // name. This keeps a server-supplied name from escaping localDirectory.
        if (string.IsNullOrEmpty(name) || name != item.Name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            // Un "a:b" en Windows no falla al copiar: queda guardado como datos alternativos del archivo vacío que lo vea.
            throw new IOException($"Nombre remoto no válido en Windows: \"{item.Name}\".");
        var localPath = Path.Combine(localDirectory, name);
        if (item.IsDirectory)
        {
            // CreateDirectory does nothing if the folder already exists, so downloads merge into
            // it.
            Directory.CreateDirectory(localPath);
            var small = new List<RemoteItem>();
            var children = await ListAsync(item.FullPath, cancellationToken).ConfigureAwait(false);
            foreach (var child in children)
            {
                // Un enlace cuyo destino no existe da error y abortaría toda la copia: se omite
                if (child.IsLink) continue;
                // Item sizes come from the listing, so the split between small and large files
                // uses the server's reported size.
                if (!child.IsDirectory && child.Size < SmallFile) small.Add(child);
                else await DownloadAsync(child, localPath, progress, cancellationToken).ConfigureAwait(false);
            }
            // Los pequeños van varios a la vez y solo informan al terminar cada uno.
            var whole = new WholeFiles(progress);
            await Parallel.ForEachAsync(small,
                new ParallelOptions { MaxDegreeOfParallelism = ParallelFiles, CancellationToken = cancellationToken },
                async (child, token) => await DownloadAsync(child, localPath, whole, token).ConfigureAwait(false)).ConfigureAwait(false);
            return;
        }
        progress?.Report(new TransferProgress(item.Name, 0, item.Size, false));
        try
        {
            // The stream lives inside the try, so it is closed before the catch tries to delete
            // the partial file.
            await using var output = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await Client.DownloadFileAsync(item.FullPath, output,
                new SyncProgress<DownloadFileProgressReport>(r =>
                    progress?.Report(new TransferProgress(item.Name, (long)r.TotalBytesDownloaded, item.Size, false))),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Fallo o cancelación a medias: no deja un local truncado pareciendo bueno
            try { File.Delete(localPath); } catch (IOException) { }
            // Only an IOException during the cleanup delete is swallowed; any other error, for
            // example access denied, replaces the original exception.
            throw;
        }
        progress?.Report(new TransferProgress(item.Name, item.Size, item.Size, true));
    }

    /// <summary>Descarga un archivo remoto por ruta (para abrirlo en el visor con un clic).</summary>
    public async Task DownloadFileAsync(string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        await using var output = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await Client.DownloadFileAsync(remotePath, output, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sube un archivo local a una ruta remota concreta (no solo al directorio actual).</summary>
    public async Task UploadFileAsync(string localPath, string remotePath, CancellationToken cancellationToken = default)
    {
        // FileShare.ReadWrite lets the file stay open for editing elsewhere while it is uploaded.
        await using var input = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true);
        await Client.UploadFileAsync(input, remotePath, true, null, cancellationToken).ConfigureAwait(false);
    }

    private static async Task TryAsync(Func<Task> action)
    {
        try { await action().ConfigureAwait(false); } catch (Exception) { }
    }

    private static string Permissions(ISftpFile f)
    {
        var type = f.IsDirectory ? 'd' : f.IsSymbolicLink ? 'l' : '-';
        // The fixed length of 10 is the type character plus nine rwx flags, e.g. "drwxr-x---".
        return string.Create(10, (f, type), static (span, state) =>
        {
            var (file, t) = state;
            span[0] = t;
            span[1] = file.OwnerCanRead ? 'r' : '-';
            span[2] = file.OwnerCanWrite ? 'w' : '-';
            span[3] = file.OwnerCanExecute ? 'x' : '-';
            span[4] = file.GroupCanRead ? 'r' : '-';
            span[5] = file.GroupCanWrite ? 'w' : '-';
            span[6] = file.GroupCanExecute ? 'x' : '-';
            span[7] = file.OthersCanRead ? 'r' : '-';
            span[8] = file.OthersCanWrite ? 'w' : '-';
            span[9] = file.OthersCanExecute ? 'x' : '-';
        });
    }

    public void Dispose()
    {
        // The flag is set first so IsConnected already reports false while the clients are being
        // disposed.
        _disposed = true;
        _shell?.Dispose();
        _client?.Dispose();
    }

    internal static int Bit(bool set, int shift) => set ? 1 << shift : 0;

    /// <summary>
    /// This wrapper passes on only the final report, so parallel small files do not interleave byte
    /// counts on one progress sink.
    /// </summary>
    private sealed class WholeFiles(IProgress<TransferProgress>? inner) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) { if (value.Finished) inner?.Report(value); }
    }

    /// <summary>
    /// Reports run immediately on the calling thread; Progress&lt;T&gt; would post them to a
    /// captured synchronization context instead.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }
}
