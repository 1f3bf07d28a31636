using Lanvivik.Core.Ssh;

namespace Lanvivik.Core.Sftp;

public interface ISftpBackend : IDisposable
{
    /// <summary>
    /// Reports the current connection state of the backend.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>Account names by numeric id (unix backends). Empty until
    /// ownership resolution for a listing has run.</summary>
    IReadOnlyDictionary<int, string> UserNames { get; }

    /// <summary>Group names by numeric id (unix backends).</summary>
    IReadOnlyDictionary<int, string> GroupNames { get; }

    /// <summary>
    /// With null credentials, the backend decides how to authenticate.
    /// </summary>
    Task<string> ConnectAsync(SshCredentials? credentials = null,
        CancellationToken cancellationToken = default);
    Task<List<RemoteItem>> ListAsync(string path,
        CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string path,
        CancellationToken cancellationToken = default);
    Task CreateDirectoryAsync(string path,
        CancellationToken cancellationToken = default);
    Task RenameAsync(string path, string newPath,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the listed item rather than a path, so the backend can tell what kind of object it is
    /// deleting.
    /// </summary>
    Task DeleteAsync(RemoteItem item,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The file goes into the given remote directory, not to a full target path as in
    /// UploadFileAsync.
    /// </summary>
    Task UploadAsync(string localPath, string remoteDirectory,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
    Task DownloadAsync(RemoteItem item, string localDirectory,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Copies one file between exact paths, with no progress reporting.
    /// </summary>
    Task DownloadFileAsync(string remotePath, string localPath,
        CancellationToken cancellationToken = default);
    Task UploadFileAsync(string localPath, string remotePath,
        CancellationToken cancellationToken = default);

    /// <summary>Permission bits plus the numeric owner and group ids of an
    /// existing object. Ownership queries are unix only; non unix backends
    /// report -1 for both ids.</summary>
    Task<(RemotePermissions Permissions, int OwnerId, int GroupId)> GetAttributesAsync(
        string path, CancellationToken cancellationToken = default);

    /// <summary>Replaces the permission bits of an existing object.</summary>
    Task SetPermissionsAsync(string path, RemotePermissions permissions,
        CancellationToken cancellationToken = default);

    /// <summary>Changes the numeric owner and group of an existing object.
    /// -1 keeps the current value. Unix only: the receiving account needs
    /// the rights to do this (root, or the file owner for the group).</summary>
    Task SetOwnerAsync(string path, int ownerId, int groupId,
        CancellationToken cancellationToken = default);
}
