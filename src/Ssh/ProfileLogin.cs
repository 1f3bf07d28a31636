using Lanvivik.Core.Models;
using Renci.SshNet;

namespace Lanvivik.Core.Ssh;

/// <summary>
/// A profile's login, together with the last key path used, a callback for an accepted
/// key, and an optional way to load a profile key.
/// </summary>
public sealed record ProfileLogin(
    AccessProfile Profile,
    string? LastKeyPath = null,
    Action<string>? KeyAccepted = null,
    Func<ProfileKey, IPrivateKeySource>? LoadKey = null);
