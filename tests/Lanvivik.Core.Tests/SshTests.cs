using System.Text;
using Lanvivik.Core.Models;
using Lanvivik.Core.Ssh;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Lanvivik.Core.Tests;

[Collection("ssh")]
public class SshSessionTests(SshServer server)
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task ShellRunsCommandsResizesAndClosesWhenTheShellExits()
    {
        var vault = new VaultData();
        using var session = new SshSession(server.Entry(), SshServer.TrustOnFirstUse(vault));
        var output = new StringBuilder();
        var closed = new TaskCompletionSource<string?>();
        session.DataReceived += data => { lock (output) output.Append(Encoding.UTF8.GetString(data)); };
        session.Closed += reason => closed.TrySetResult(reason);

        await session.ConnectAsync(80, 24);
        Assert.True(session.IsConnected);
        Assert.Single(vault.KnownHosts);
        session.Resize(120, 40);
        session.Write(Encoding.UTF8.GetBytes("echo $((6*7)); stty size\n"));
        await Until(() => { lock (output) return output.ToString().Contains("40 120"); });
        Assert.Contains("42", output.ToString());

        Assert.Equal(SshServer.User + "\n", await session.RunCommandAsync("id -un"));
        session.Write("exit\n"u8.ToArray());
        Assert.Null(await closed.Task.WaitAsync(Wait));
        Assert.False(session.IsConnected);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.RunCommandAsync("true"));

        // Reconnecting the same session leaves it open again.
        await session.ConnectAsync(80, 24);
        Assert.True(session.IsConnected);
        Assert.Equal(SshServer.User + "\n", await session.RunCommandAsync("id -un"));
    }

    [Fact]
    public async Task RefusedOrChangedHostKeysStopTheConnection()
    {
        HostKeyInfo? offered = null;
        using (var refusing = new SshSession(server.Entry(), key => { offered = key; return false; }))
        {
            var ex = await Assert.ThrowsAsync<HostKeyRejectedException>(() => refusing.ConnectAsync(80, 24));
            Assert.Equal(offered, ex.Key);
            Assert.Equal(("127.0.0.1", server.Port), (ex.Key.Host, ex.Key.Port));
            Assert.StartsWith("ssh-ed25519 SHA256:", ex.Key.Fingerprint);
        }

        var vault = new VaultData();
        HostKeyStore.Trust(vault, offered! with { Sha256 = "otra" });
        Assert.Equal("ssh-ed25519 SHA256:otra", HostKeyStore.Known(vault, offered!));
        var seen = HostKeyStatus.Unknown;
        using var changed = new SshSession(server.Entry(), key => (seen = HostKeyStore.Check(vault, key)) == HostKeyStatus.Trusted);
        await Assert.ThrowsAsync<HostKeyRejectedException>(() => changed.ConnectAsync(80, 24));
        Assert.Equal(HostKeyStatus.Changed, seen);

        // Host names are compared trimmed and without case; ports stay apart.
        HostKeyStore.Trust(vault, offered!);
        Assert.Equal(HostKeyStatus.Trusted, HostKeyStore.Check(vault, offered! with { Host = " 127.0.0.1 " }));
        Assert.Equal(HostKeyStatus.Unknown, HostKeyStore.Check(vault, offered! with { Port = 1 }));
        Assert.Null(HostKeyStore.Known(vault, offered! with { Port = 1 }));
    }

    [Fact]
    public async Task ViaLandsOnTheRelayAndStillChecksTheDevicesKey()
    {
        using var relay = new SshClient(SshConnectionFactory.Create(server.Entry()));
        relay.HostKeyReceived += (_, e) => e.CanTrust = true;
        await relay.ConnectAsync(CancellationToken.None);
        using var forward = new ForwardedPortLocal("127.0.0.1", 0, "127.0.0.1", (uint)server.Port);
        relay.AddForwardedPort(forward);
        forward.Start();

        var device = server.Entry();
        device.Host = "switch.internal";
        device.Port = 22;
        HostKeyInfo? checkedKey = null;
        using var session = new SshSession(device, key => { checkedKey = key; return true; })
        {
            Via = new SshEndpoint("127.0.0.1", (int)forward.BoundPort),
        };
        await session.ConnectAsync(80, 24, SshCredentials.FromPassword(SshServer.Password));
        Assert.Equal(SshServer.User + "\n", await session.RunCommandAsync("id -un"));
        Assert.Equal(("switch.internal", 22), (checkedKey!.Host, checkedKey.Port));
    }

    internal static async Task Until(Func<bool> condition)
    {
        for (var start = DateTime.UtcNow; !condition(); await Task.Delay(50))
            if (DateTime.UtcNow - start > Wait) throw new TimeoutException();
    }
}

[Collection("ssh")]
public class SshConnectionFactoryTests(SshServer server)
{
    [Fact]
    public void KeyFilesAndMissingCredentialsGiveTheirMessages()
    {
        var encrypted = Path.Combine(server.Dir, "id_cifrada");
        if (!File.Exists(encrypted)) SshServer.Run("ssh-keygen", $"-q -t ed25519 -N frase -f {encrypted}");

        Assert.StartsWith("No existe el fichero", Assert.Throws<FileNotFoundException>(() => SshConnectionFactory.LoadKeyFile(encrypted + ".no", null)).Message);
        Assert.Contains("hace falta su passphrase", Assert.Throws<ArgumentException>(() => SshConnectionFactory.LoadKeyFile(encrypted, "")).Message);
        Assert.Equal("Passphrase de la clave privada incorrecta.", Assert.Throws<ArgumentException>(() => SshConnectionFactory.LoadKeyFile(encrypted, "mala")).Message);
        Assert.NotNull(SshConnectionFactory.LoadKeyFile(encrypted, "frase").Key);
        // A PEM key from "ssh-keygen -m PEM -t rsa -b 1024 -N frase"; fixed, as one key in 256
        // decrypts with the wrong passphrase to valid padding.
        var pem = Path.Combine(server.Dir, "id_pem");
        File.WriteAllText(pem, """
            -----BEGIN RSA PRIVATE KEY-----
            Proc-Type: 4,ENCRYPTED
            DEK-Info: AES-128-CBC,DF72BBFAA6F72197F36CDEF5AEA3852B

            IrAMUCTD4KtTedEp71/or5k7sHzV1fJpLjDVE8eamxSsNmAf2bjj8f3YEK24D4EI
            tZLz9LD0Y4OX7+fXBIOFtUz8jfvpeH10P/iiLnlBdSwcqGWMD1mUJYAQv8R0eFq3
            uIJALLB+PcxkWZs9XrElOvtoEoQw644NyOu+Yb1zN6effltTASvekp0MQelQMUoJ
            4xaPqQvWUgt/rGj3JNardw0Rmtdd/5murfJz9HJAZJ0us7nc7hsXOH0hEHJkrqBW
            usy6Los5LSe571jqK1NqvShpS0Nss31fjcvQATM4fRjZBT03mTwl7CnwvKwdg6DD
            cgta3pmLwwp1nwbtX+pl8rAswsPoiJuKa+gomXW6682k5VmKvuQbCbOUbj/qzFW3
            Aqq+vrLon0seNInOjGUfr+94WeSktkhRqjpzPshu30soKpasNPfd2jfs8SW12mmm
            aGDLO0oBAuKwAc0TrZ0ns3Ld/flLZiOy6kLy9WZRlgympC6+TYEj2vfGCRmSpQNx
            6HKgcoEj56RlasmPpli4vOe88YAObq0HGYeGv3vxni6j1zr6hJaNweO0Haf0mhML
            84Hbmzpl+zr65fuCBUQZxQviIdTYDQd1FpZ63h4GpF4oY5KV4OqOjTLNK1YJLC8K
            57AVyBRGjldPZbUaSsyODc0jnsAOTVyKUSaEUq/AC/g/7mcQPqeehV90qS5KNxxA
            q3mzNhGzCpOBqsd5NmehVbZh7MeyeVE5jwj6y96mk1Op+i/BG9fn6SxgfHHIcc1f
            IkRwUGKeSu7P1bjDL1CAnusukFjOW3oaJS2E2VoVP6LzS9McWf/qS1YIcXWDttYf
            -----END RSA PRIVATE KEY-----
            """);
        Assert.Equal("Passphrase de la clave privada incorrecta.", Assert.Throws<ArgumentException>(() => SshConnectionFactory.LoadKeyFile(pem, "mala")).Message);

        var entry = server.Entry();
        entry.PrivateKeyPath = " ";
        Assert.Contains("ruta de la clave", Assert.Throws<ArgumentException>(() => SshConnectionFactory.Create(entry)).Message);
        entry.AuthMethod = AuthMethod.Password;
        Assert.Contains("ni claves", Assert.Throws<ArgumentException>(() => SshConnectionFactory.Create(entry)).Message);
        entry.Username = " ";
        Assert.Equal("Falta el usuario.", Assert.Throws<ArgumentException>(() => SshConnectionFactory.Create(entry)).Message);

        // A profile's user replaces the entry's, and only the profile's password counts.
        entry.Password = "de-la-ficha";
        var info = SshConnectionFactory.Create(entry, new SshCredentials("del-perfil", [], " perfil "), new SshEndpoint("relay", 2200));
        Assert.Equal(("perfil", "relay", 2200), (info.Username, info.Host, info.Port));
        Assert.Equal(["password", "keyboard-interactive"], info.AuthenticationMethods.Select(m => m.Name));
        Assert.Equal("aes128-gcm@openssh.com", info.Encryptions.Keys.First());
        Assert.Throws<ArgumentException>(() => SshConnectionFactory.Create(entry, new SshCredentials(null, [], "perfil")));
    }
}

[Collection("ssh")]
public class SshLoginTests(SshServer server)
{
    ConnectionEntry PasswordEntry()
    {
        var entry = server.Entry();
        entry.AuthMethod = AuthMethod.Password;
        entry.PrivateKeyPath = null;
        return entry;
    }

    [Fact]
    public async Task TypedPasswordIsRetriedThenRemembered()
    {
        var entry = PasswordEntry();
        Assert.True(SshLogin.NeedsCredentials(entry));
        var asked = new List<int>();
        var reports = new List<string>();
        using (var session = new SshSession(entry, _ => true))
        {
            await SshLogin.ConnectAsync(entry, c => session.ConnectAsync(80, 24, c),
                n => { asked.Add(n); return Task.FromResult<string?>(n < SshLogin.MaxPasswordAttempts ? "mala" : SshServer.Password); },
                () => [], reports.Add);
            Assert.True(session.IsConnected);
        }
        Assert.Equal([1, 2, 3], asked);
        Assert.Equal(2, reports.Count(r => r == "Acceso denegado."));

        using (var again = new SshSession(entry, _ => true))
        {
            await SshLogin.ConnectAsync(entry, c => again.ConnectAsync(80, 24, c), _ => throw new InvalidOperationException("asked"), () => []);
            Assert.True(again.IsConnected);
        }

        SshLogin.Forget(entry);
        using var last = new SshSession(entry, _ => true);
        await Assert.ThrowsAsync<SshAuthenticationException>(() =>
            SshLogin.ConnectAsync(entry, c => last.ConnectAsync(80, 24, c), _ => Task.FromResult<string?>("mala"), () => []));
        await Assert.ThrowsAsync<OperationCanceledException>(() =>
            SshLogin.ConnectAsync(entry, c => last.ConnectAsync(80, 24, c), _ => Task.FromResult<string?>(null), () => []));
    }

    [Fact]
    public async Task ProfileKeysAreTriedInOrderAndTheAcceptedOneIsReported()
    {
        var stranger = Path.Combine(server.Dir, "id_ajena");
        if (!File.Exists(stranger)) SshServer.Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f {stranger}");
        var profile = new AccessProfile
        {
            Name = "ops", Username = SshServer.User,
            Keys = [new() { Path = Path.Combine(server.Dir, "no-existe") }, new() { Path = stranger }, new() { Path = server.KeyPath }],
        };
        var entry = PasswordEntry();
        entry.Username = "";
        string? accepted = null;
        var reports = new List<string>();
        using var session = new SshSession(entry, _ => true);
        await SshLogin.ConnectAsync(entry, c => session.ConnectAsync(80, 24, c), _ => throw new InvalidOperationException("asked"),
            () => [], reports.Add, new ProfileLogin(profile, KeyAccepted: path => accepted = path));

        Assert.Equal(server.KeyPath, accepted);
        Assert.StartsWith("No se pudo leer la clave no-existe", reports[0]);
        Assert.Equal(["Probando clave id_ajena...", "El servidor no aceptó la clave id_ajena.", "Probando clave id_ed25519..."], reports.Skip(1));
        Assert.Equal(SshServer.User + "\n", await session.RunCommandAsync("id -un"));

        // The key that worked last time goes first.
        reports.Clear();
        using var next = new SshSession(entry, _ => true);
        await SshLogin.ConnectAsync(entry, c => next.ConnectAsync(80, 24, c), _ => throw new InvalidOperationException("asked"),
            () => [], reports.Add, new ProfileLogin(profile, accepted));
        Assert.Equal(["Probando clave id_ed25519..."], reports);

        profile.Username = " ";
        await Assert.ThrowsAsync<ArgumentException>(() => SshLogin.ConnectAsync(entry, _ => Task.CompletedTask,
            _ => Task.FromResult<string?>(null), () => [], null, new ProfileLogin(profile)));
    }

    [Fact]
    public async Task AgentKeysFromTheOpenSshAgentLogIn()
    {
        var socket = Path.Combine(server.Dir, "agent.sock");
        using var agent = System.Diagnostics.Process.Start("ssh-agent", $"-D -a {socket}")!;
        var previous = Environment.GetEnvironmentVariable("SSH_AUTH_SOCK");
        try
        {
            await SshSessionTests.Until(() => File.Exists(socket));
            SshServer.Run("sh", $"-c \"SSH_AUTH_SOCK={socket} ssh-add -q {server.KeyPath}\"");
            Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", socket);

            var keys = SshAgentKeys.Find();
            Assert.Single(keys);
            var entry = PasswordEntry();
            var reports = new List<string>();
            using var session = new SshSession(entry, _ => true);
            await SshLogin.ConnectAsync(entry, c => session.ConnectAsync(80, 24, c), _ => throw new InvalidOperationException("asked"),
                SshAgentKeys.Find, reports.Add);
            Assert.True(session.IsConnected);
            Assert.Contains("1 clave(s) del agente", reports.Single());
        }
        finally
        {
            Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", previous);
            agent.Kill();
        }
        Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", socket + ".gone");
        try { Assert.Empty(SshAgentKeys.Find()); }
        finally { Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", previous); }
    }
}

[Collection("ssh")]
public class ServerStatsTests(SshServer server)
{
    [Fact]
    public async Task HostInfoReadsThisMachine()
    {
        using var session = new SshSession(server.Entry(), _ => true);
        await session.ConnectAsync(80, 24);
        var info = HostInfo.Parse(await session.RunCommandAsync(HostInfo.Command));

        var osRelease = File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME="));
        Assert.Equal(osRelease.Split('=', 2)[1].Trim('"'), info.Os);
        Assert.Equal(SshServer.Run("uname", "-sr").Out, info.Kernel);
        Assert.Equal(int.Parse(SshServer.Run("nproc", "").Out), info.Cores);
        Assert.NotEmpty(info.Cpu);
        var memTotal = long.Parse(File.ReadAllLines("/proc/meminfo")[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        Assert.InRange(info.MemoryBytes, memTotal, memTotal + memTotal / 4);
        Assert.NotEmpty(info.Disks);
        Assert.All(info.Disks, d => Assert.InRange(d.UsedFraction, 0, 1));

        // A server without /proc/cpuinfo (macOS) names its CPU through sysctl.
        var bin = Directory.CreateDirectory(Path.Combine(server.Dir, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "sysctl"), "#!/bin/sh\necho 'Apple M2'\n");
        SshServer.Run("chmod", $"755 {bin}/sysctl");
        var mac = HostInfo.Parse(await session.RunCommandAsync($"PATH={bin}:$PATH; " + HostInfo.Command.Replace("/proc/cpuinfo", "/nonexistent")));
        Assert.Equal("Apple M2", mac.Cpu);
    }

    [Fact]
    public void ParseReadsUnitsFallbacksAndSkipsSystemMounts()
    {
        const string output = """
            noise before
            ##OS
            NAME="Alpine"
            VERSION_ID=3.20
            ##CORES
            eight
            ##MEM
            MemTotal:        8000000 kB
            MemBlocks: 8000000 64
            ##DISK
            Filesystem 1024-blocks Used Available Capacity Mounted on
            /dev/sda1 1000 250 750 25% /
            /dev/sdb1 10 20 0 100% /mnt/my disk
            /dev/sda2 100 10 90 10% /boot
            /dev/sda3 100 10 90 10% /boot2
            none 0 0 0 0% /zero
            """;
        var info = HostInfo.Parse(output);
        Assert.Equal(("Alpine 3.20", "", "", 0), (info.Os, info.Kernel, info.Cpu, info.Cores));
        // 64 blocks of 0x8000000 bytes = 8 GiB, within 125% of MemTotal.
        Assert.Equal(64L * 0x8000000, info.MemoryBytes);
        Assert.Equal(["/", "/mnt/my disk", "/boot2"], info.Disks.Select(d => d.Mount));
        Assert.Equal((1000 * 1024L, 0.25), (info.Disks[0].TotalBytes, info.Disks[0].UsedFraction));
        Assert.Equal(1, info.Disks[1].UsedFraction);
        Assert.Equal(0, new DiskInfo("x", "/", 0, 5).UsedFraction);

        var small = HostInfo.Parse("##MEM\nMemTotal: 1000 kB\nMemBlocks: 8000000 64\n##CPU\n Intel(R) Core(TM) i7 CPU  @ 2GHz");
        Assert.Equal(1000 * 1024, small.MemoryBytes);
        Assert.Equal("Intel Core i7 @ 2GHz", small.Cpu);
    }
}
