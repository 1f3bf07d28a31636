using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lanvivik.Core.Models;
using Lanvivik.Core.Ssh;

namespace Lanvivik.Core.Tests;

/// <summary>
/// Debian's OpenSSH server (/usr/sbin/sshd) on 127.0.0.1 and a free port, with its own host key
/// and config in a temporary folder, and a test account that logs in by password or by key.
/// </summary>
public sealed class SshServer : IDisposable
{
    public const string User = "lanvivik-test";
    public const string Password = "Prueba-de-acceso-1";

    readonly Process _sshd;
    readonly StringBuilder _log = new();

    public SshServer()
    {
        Dir = Directory.CreateTempSubdirectory("lanvivik-sshd").FullName;
        // The server reads authorized_keys as the test account.
        Run("chmod", "755 " + Dir);
        // The account is created only when missing, so an earlier run's account is reused.
        if (Run("id", "-u " + User, check: false).Code != 0)
            Run("useradd", $"-m -s /bin/bash {User}");
        // Joining "users" lets the SFTP test hand a folder to that group.
        Run("usermod", $"-aG users {User}");
        // chpasswd reads "user:password" lines from stdin.
        Run("chpasswd", "", $"{User}:{Password}\n");
        Uid = int.Parse(Run("id", "-u " + User).Out);
        Gid = int.Parse(Run("id", "-g " + User).Out);
        Home = Run("sh", $"-c \"getent passwd {User} | cut -d: -f6\"").Out;

        KeyPath = Path.Combine(Dir, "id_ed25519");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Dir}/host_key");
        Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {KeyPath}");
        File.Copy(KeyPath + ".pub", Path.Combine(Dir, "authorized_keys"));

        // Port 0 lets the OS pick a free port; the listener is stopped so sshd can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // StrictModes is off because the keys live in a temp folder not owned by the account;
        // internal-sftp needs no separate binary.
        File.WriteAllText(Path.Combine(Dir, "sshd_config"), $"""
            Port {Port}
            ListenAddress 127.0.0.1
            HostKey {Dir}/host_key
            PidFile {Dir}/sshd.pid
            AuthorizedKeysFile {Dir}/authorized_keys
            StrictModes no
            UsePAM no
            PubkeyAuthentication yes
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            PrintMotd no
            Subsystem sftp internal-sftp
            """);
        // Debian's sshd refuses to start without its privilege-separation folder.
        Directory.CreateDirectory("/run/sshd");
        // -D keeps sshd in the foreground so it can be killed; -e sends its log to stderr,
        // collected in Log.
        var start = new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {Dir}/sshd_config") { RedirectStandardError = true };
        _sshd = Process.Start(start)!;
        _sshd.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _sshd.BeginErrorReadLine();

        // Polls every 100 ms for up to 10 s, stops early if sshd has exited, and reports its log.
        for (var waited = 0; ; waited += 100)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (waited < 10_000 && !_sshd.HasExited) { Thread.Sleep(100); }
            catch (SocketException) { throw new InvalidOperationException("sshd did not start: " + Log); }
        }
    }

    public string Dir { get; }
    public int Port { get; }
    public int Uid { get; }
    public int Gid { get; }
    public string Home { get; }

    /// <summary>An ed25519 key without passphrase that the server accepts.</summary>
    public string KeyPath { get; }

    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>The test account, logging in with <see cref="KeyPath"/>.</summary>
    public ConnectionEntry Entry() => new()
    {
        Host = "127.0.0.1", Port = Port, Username = User, AuthMethod = AuthMethod.PrivateKey, PrivateKeyPath = KeyPath,
    };

    /// <summary>Trusts a host the first time it is seen, as a vault does, and only that key afterwards.</summary>
    public static Func<HostKeyInfo, bool> TrustOnFirstUse(VaultData vault) => key =>
    {
        // Only an unknown key is trusted; a key that differs from the stored one stays refused.
        if (HostKeyStore.Check(vault, key) == HostKeyStatus.Unknown) HostKeyStore.Trust(vault, key);
        return HostKeyStore.Check(vault, key) == HostKeyStatus.Trusted;
    };

    public static (int Code, string Out) Run(string file, string arguments, string? input = null, bool check = true)
    {
        // Stdin is redirected only when there is input to write.
        var info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardInput = input is not null };
        using var process = Process.Start(info)!;
        if (input is not null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
        // Output is read before WaitForExit so a full pipe cannot block the child.
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        if (check && process.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments} exited with {process.ExitCode}");
        return (process.ExitCode, output);
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited.
        try { _sshd.Kill(); _sshd.WaitForExit(); } catch (InvalidOperationException) { }
        _sshd.Dispose();
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// One server shared by every test in the "ssh" collection; tests in a collection do not run in
/// parallel.
/// </summary>
[CollectionDefinition("ssh")]
public sealed class SshCollection : ICollectionFixture<SshServer>;
