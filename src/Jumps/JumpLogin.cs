using Lanvivik.Core.Models;
using Lanvivik.Core.Ssh;

namespace Lanvivik.Core.Jumps;

/// <summary>
/// Logs in through a jump host and opens the downstream connection through it.
/// </summary>
/// <param name="jump">The host to tunnel through.</param>
/// <param name="connect">Opens the downstream connection with the given credentials.</param>
/// <param name="report">Where the login says what it is doing.</param>
/// <param name="cancellationToken">Cancels the login.</param>
public delegate Task JumpLogin(
    ConnectionEntry jump,
    Func<SshCredentials, Task> connect,
    Action<string> report,
    CancellationToken cancellationToken);
