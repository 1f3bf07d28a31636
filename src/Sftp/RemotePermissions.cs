namespace Lanvivik.Core.Sftp;

/// <summary>The twelve mode bits of a remote object: rwx for owner, group and others, plus
/// setuid, setgid and sticky.</summary>
public sealed record RemotePermissions
{
    public bool OwnerRead { get; set; }
    public bool OwnerWrite { get; set; }
    public bool OwnerExecute { get; set; }
    public bool GroupRead { get; set; }
    public bool GroupWrite { get; set; }
    public bool GroupExecute { get; set; }
    public bool OthersRead { get; set; }
    public bool OthersWrite { get; set; }
    public bool OthersExecute { get; set; }
    public bool SetUid { get; set; }
    public bool SetGid { get; set; }
    public bool Sticky { get; set; }

    /// <summary>
    /// Reads the usual octal layout: 0x800 setuid, 0x400 setgid, 0x200 sticky, then rwx for
    /// owner, group and others from 0x100 down to 0x1. Higher bits (the file type) are ignored.
    /// </summary>
    public static RemotePermissions FromMode(int mode) => new()
    {
        SetUid = (mode & 0x800) != 0, SetGid = (mode & 0x400) != 0, Sticky = (mode & 0x200) != 0,
        OwnerRead = (mode & 0x100) != 0, OwnerWrite = (mode & 0x80) != 0, OwnerExecute = (mode & 0x40) != 0,
        GroupRead = (mode & 0x20) != 0, GroupWrite = (mode & 0x10) != 0, GroupExecute = (mode & 0x8) != 0,
        OthersRead = (mode & 0x4) != 0, OthersWrite = (mode & 0x2) != 0, OthersExecute = (mode & 0x1) != 0,
    };
}
