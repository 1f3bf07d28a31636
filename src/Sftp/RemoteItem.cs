/*
 * Immutable records hold one remote entry's metadata and a named transfer's done-versus-total
 * progress.
 */
namespace Lanvivik.Core.Sftp;

public sealed record RemoteItem(string Name, string FullPath, bool IsDirectory, bool IsLink, long Size, DateTime Modified,
    string Permissions, int Mode, int OwnerId, int GroupId, string? OwnerName, string? GroupName);
/// <summary>
/// Finished stays false unless a caller passes true explicitly.
/// </summary>
public readonly record struct TransferProgress(string Name, long Done, long Total, bool Finished = false);
