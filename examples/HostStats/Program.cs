// Connects to a server with a key file, runs HostInfo.Command and prints what it says.
// Usage: dotnet run --project examples/HostStats -- <host> <port> <user> <key file>
using Lanvivik.Core.Models;
using Lanvivik.Core.Ssh;

if (args.Length != 4)
{
    Console.Error.WriteLine("Uso: HostStats <host> <puerto> <usuario> <fichero de clave>");
    return 2;
}

var entry = new ConnectionEntry
{
    Host = args[0], Port = int.Parse(args[1]), Username = args[2],
    AuthMethod = AuthMethod.PrivateKey, PrivateKeyPath = args[3],
};

// A new vault knows no host: the first key is trusted, as a first connection would.
var vault = new VaultData();
using var session = new SshSession(entry, key =>
{
    if (HostKeyStore.Check(vault, key) == HostKeyStatus.Unknown)
    {
        Console.WriteLine($"Clave del host: {key.Fingerprint}");
        HostKeyStore.Trust(vault, key);
    }
    return HostKeyStore.Check(vault, key) == HostKeyStatus.Trusted;
});
await session.ConnectAsync(80, 24);

var info = HostInfo.Parse(await session.RunCommandAsync(HostInfo.Command));
Console.WriteLine($"Sistema:  {info.Os}");
Console.WriteLine($"Kernel:   {info.Kernel}");
Console.WriteLine($"CPU:      {info.Cpu}");
Console.WriteLine($"Núcleos:  {info.Cores}");
Console.WriteLine($"Memoria:  {HostInfo.FormatSize(info.MemoryBytes)}");
foreach (var disk in info.Disks)
    Console.WriteLine($"Disco:    {disk.Mount} ({disk.Device}) {HostInfo.FormatSize(disk.UsedBytes)} de {HostInfo.FormatSize(disk.TotalBytes)}, {disk.UsedFraction:P0} usado");
return 0;
