using SshNet.Agent;
using Renci.SshNet;

namespace Lanvivik.Core.Ssh;

/// <summary>
/// Identities that an SSH agent is already holding, as material for an authentication
/// method. Pageant is asked first, then the OpenSSH agent.
/// </summary>
/// <remarks>
/// Decrypting a key is the agent's business, so no passphrase is needed here.
/// </remarks>
public static class SshAgentKeys
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public static IReadOnlyList<IPrivateKeySource> Find()
    {
        var keys = new List<IPrivateKeySource>();
        // Pageant's keys are added first, so they are offered before the OpenSSH agent's.
        keys.AddRange(From(() => new Pageant(Timeout)));
        keys.AddRange(From(() => new SshAgent(Timeout)));
        return keys;
    }

    private static IEnumerable<IPrivateKeySource> From(Func<SshAgent> create)
    {
        // Any failure yields no keys, so a missing agent never stops the other agent from being
        // asked.
        try { return create().RequestIdentities(); }
        catch (Exception) { return []; } // no agent here, or it refused the request — say nothing
    }
}
