namespace Lanvivik.Core.Models;

/// <summary>
/// A connection in the tree: where it goes, how it logs in and what it looks like.
/// </summary>
public sealed class ConnectionEntry : ConnectionNode
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public string? Password { get; set; }
    public AuthMethod AuthMethod { get; set; }
    public string? PrivateKeyPath { get; set; }
    public string? Passphrase { get; set; }

    /// <summary>Zero leaves keep-alive off.</summary>
    public int KeepAliveSeconds { get; set; }

    public CredentialSource Credentials { get; set; }
    public string? ProfileName { get; set; }
    public JumpUse Jump { get; set; }
    public Guid? JumpId { get; set; }
    public RdpSettings Rdp { get; set; } = new();

    /// <summary>Local folders the user keeps at hand for this connection.</summary>
    public List<string> LocalFavorites { get; set; } = [];
    public List<string> TagIds { get; set; } = [];
    public string? IconId { get; set; }
}

/// <summary>What only a remote desktop connection uses.</summary>
public sealed class RdpSettings
{
    public string? Domain { get; set; }
}

/// <summary>
/// Which credential the connection logs in with.
/// </summary>
public enum AuthMethod
{
    Password,
    PrivateKey,
    /// <summary>The keys an SSH agent holds.</summary>
    Agent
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
