namespace Lanvivik.Core.Ssh;

/// <summary>Where a login made inside a running session stands.</summary>
public enum InSessionLoginState
{
    /// <summary>
    /// Steps of a login inside a session; Done and Failed are final.
    /// </summary>
    Waiting,
    Verifying,
    Done,
    Failed,
}
