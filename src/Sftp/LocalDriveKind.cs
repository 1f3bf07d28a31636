namespace Lanvivik.Core.Sftp;

/// <summary>The sort of local drive.</summary>
public enum LocalDriveKind
{
    /// <summary>
    /// The drive the system runs from, listed apart from other fixed drives.
    /// </summary>
    System,
    Fixed,
    Removable,
    Network,
    Cloud,
}
