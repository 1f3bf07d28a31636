/*
 * Stores and checks SSH host key fingerprints in the vault's KnownHosts map, one entry per host
 * and port. Check compares the stored text with the presented fingerprint, Trust overwrites it and
 * Known reads it back.
 */
using Lanvivik.Core.Models;

namespace Lanvivik.Core.Ssh;

/// <summary>
/// Host keys conocidas vía el vault.
/// </summary>
public sealed record HostKeyInfo(string Host, int Port, string Algorithm, string Sha256)
{
    public string Fingerprint => $"{Algorithm} SHA256:{Sha256}";
}

public static class HostKeyStore
{
    public static HostKeyStatus Check(VaultData vault, HostKeyInfo key)
    {
        return vault.KnownHosts.TryGetValue(Key(key), out var known)
            ? (known == key.Fingerprint ? HostKeyStatus.Trusted : HostKeyStatus.Changed)
            : HostKeyStatus.Unknown;
    }

    public static void Trust(VaultData vault, HostKeyInfo key) =>
        vault.KnownHosts[Key(key)] = key.Fingerprint;

    public static string Known(VaultData vault, HostKeyInfo key) =>
        vault.KnownHosts.GetValueOrDefault(Key(key))!;

    /// <summary>
    /// The host is trimmed and lowercased, so " Srv.LAN " and "srv.lan" on port 22 share the key
    /// "srv.lan:22".
    /// </summary>
    private static string Key(HostKeyInfo key) => $"{key.Host.Trim().ToLowerInvariant()}:{key.Port}";
}
