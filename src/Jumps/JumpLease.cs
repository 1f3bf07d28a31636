using Lanvivik.Core.Models;
using Lanvivik.Core.Ssh;

namespace Lanvivik.Core.Jumps;

// El permiso para usar un salto; se suelta una sola vez.
public sealed class JumpLease : IDisposable
{
    private readonly Func<bool> _alive;
    private Action? _release;

    internal JumpLease(JumpHost jump, SshEndpoint endpoint, Func<bool> alive, Action release)
    {
        Jump = jump;
        Endpoint = endpoint;
        _alive = alive;
        _release = release;
    }

    public JumpHost Jump { get; }

    public SshEndpoint Endpoint { get; }

    /// <summary>Sigue conectado de verdad, no por haberse abierto una vez.</summary>
    public bool IsAlive => _release != null && _alive();

    /// <summary>
    /// Exchange makes release run at most once even if Dispose is called twice or from several
    /// threads at once.
    /// </summary>
    public void Dispose() =>
        Interlocked.Exchange(ref _release, null)?.Invoke();
}
