namespace Lanvivik.Core.Models;

/// <summary>
/// Which credential the connection logs in with.
/// </summary>
public enum AuthMethod
{
    Password,
    PrivateKey
}

/// <summary>Where a value residing on the connection comes from.</summary>
public enum CredentialSource
{
    /// <summary>It resides here.</summary>
    Own,

    /// <summary>One assigned to the connection applies.</summary>
    Profile,

    /// <summary>It looks further up.</summary>
    Inherit,
}

/// <summary>How a connection tunnels through another one.</summary>
public enum JumpUse
{
    /// <summary>Whatever the levels above say.</summary>
    Inherit,

    /// <summary>Straight to the target, whatever the levels above say.</summary>
    Direct,

    /// <summary>Through the chosen jump connection.</summary>
    Jump,
}

public enum Protocol
{
    Ssh2,
    Rdp
}
