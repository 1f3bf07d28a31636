namespace Lanvivik.Core.Sftp;

/// <summary>The sort of file an entry is, for its icon.</summary>
public enum FileKind
{
    /// <summary>
    /// Used when an entry matches none of the other sorts.
    /// </summary>
    Other,
    Text,
    Script,
    Code,
    Config,
    Log,
    Archive,
    Database,
    Image,
    Pdf,
    Word,
    Sheet,
    Audio,
    Video,
    Key,
    Certificate,
    Executable,
}
