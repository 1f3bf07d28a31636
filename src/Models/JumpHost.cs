namespace Lanvivik.Core.Models;

/// <summary>A host that other connections tunnel through.</summary>
public sealed class JumpHost
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public AuthMethod AuthMethod { get; set; }
    public string? Password { get; set; }
    public string? Notes { get; set; }

    /// <summary>The jump this one is entered through, if any.</summary>
    public Guid? ViaJumpId { get; set; }
    public List<PortForward> Forwards { get; set; } = [];
}

/// <summary>A local port carried through a jump to a remote host and port.</summary>
public sealed class PortForward
{
    public string Name { get; set; } = "";
    public int LocalPort { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool AutoStart { get; set; }
}
