namespace Lanvivik.Core.Ssh;

public enum HostKeyStatus
{
    /// <summary>First time seeing this host:port.</summary>
    Unknown,
    /// <summary>Known host and fingerprint matches.</summary>
    Trusted,
    /// <summary>Known host but the fingerprint differs - possible MITM.</summary>
    Changed
}
