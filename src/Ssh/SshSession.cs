/*
 * ConnectAsync builds a client from the entry, the credentials and the optional bastion, checks
 * the host key, opens an xterm shell and starts ReadLoop, which pushes output through
 * DataReceived. Write and Resize forward to that stream. Errors from the reader, writes, resizes
 * and the client all go through Close. Close uses the shared _closed flag so that Closed fires at
 * most once per connection. A reconnect clears the flag.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using Lanvivik.Core.Models;

namespace Lanvivik.Core.Ssh;

/// <summary>
/// A live interactive SSH shell. The terminal widget uses <see cref="Write"/>,
/// <see cref="Resize"/> and <see cref="DataReceived"/>.
/// </summary>
public sealed class SshSession : IDisposable
{
    readonly ConnectionEntry _entry;
    readonly Func<HostKeyInfo, bool> _verifyHostKey;
    readonly object _writeLock = new();
    SshClient? _client;
    ShellStream? _stream;
    /// <summary>
    /// 0 while open and 1 once closed, kept as an int so Interlocked and Volatile can use it.
    /// </summary>
    int _closed;

    public SshSession(ConnectionEntry entry, Func<HostKeyInfo, bool> verifyHostKey)
    {
        _entry = entry;
        _verifyHostKey = verifyHostKey;
    }

    /// <summary>Output bytes from the server.</summary>
    public event Action<byte[]>? DataReceived;

    /// <summary>Fires once when the connection drops; null reason means the remote shell exited.</summary>
    public event Action<string?>? Closed;

    public bool IsConnected => _client?.IsConnected == true && Volatile.Read(ref _closed) == 0;

    /// <summary>Points this session at a bastion channel; set before calling <see cref="ConnectAsync"/>.</summary>
    public SshEndpoint? Via { get; set; }

    public async Task ConnectAsync(int columns, int rows, SshCredentials? credentials = null, CancellationToken cancellationToken = default)
    {
        // A reconnect disposes the previous client before building the new one.
        _client?.Dispose();

        var client = new SshClient(SshConnectionFactory.Create(_entry, credentials, Via));
        _client = client;
        var rejectedKey = SshConnectionFactory.AttachHostKeyCheck(client, _entry, _verifyHostKey);

        if (_entry.KeepAliveSeconds > 0)
            _client.KeepAliveInterval = TimeSpan.FromSeconds(_entry.KeepAliveSeconds);

        // If the host key check refused the key, the connect failure is rethrown as
        // HostKeyRejectedException instead of the library's own error.
        try
        {
            await _client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (rejectedKey() is { } rejected)
        {
            throw new HostKeyRejectedException(rejected);
        }

        // This is subscribed only after a successful connect, so connect-time failures reach the
        // caller as exceptions.
        _client.ErrorOccurred += (_, e) => Close(e.Exception.Message);

        _stream = _client.CreateShellStream(
            terminalName: "xterm-256color",
            columns: (uint)columns,
            rows: (uint)rows,
            width: 0,
            height: 0,
            bufferSize: 64 * 1024);

        // A successful reconnect leaves the session open again.
        Volatile.Write(ref _closed, 0);
        // The task is LongRunning because ReadLoop blocks on Read. Its errors end in Close, so the
        // task is not awaited.
        _ = Task.Factory.StartNew(ReadLoop, TaskCreationOptions.LongRunning);
    }

    public void Write(byte[] data)
    {
        var stream = _stream;
        // Writes made before a connect or after a close are dropped silently.
        if (stream is null || Volatile.Read(ref _closed) != 0) return;
        try
        {
            lock (_writeLock) { stream.Write(data, 0, data.Length); stream.Flush(); }
        }
        catch (Exception ex) { Close(ex.Message); }
    }

    /// <summary>
    /// Runs a one-off command on the open connection and returns its stdout.
    /// </summary>
    public async Task<string> RunCommandAsync(string command, CancellationToken cancellationToken = default)
    {
        var client = _client;
        if (client is null || !IsConnected) throw new InvalidOperationException("Sin conexión.");

        using var cmd = client.CreateCommand(command);
        // After 20 seconds the command times out. Only stdout is returned: stderr and the exit
        // status are not.
        cmd.CommandTimeout = TimeSpan.FromSeconds(20);
        await cmd.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        return cmd.Result;
    }

    public void Resize(int columns, int rows)
    {
        if (columns <= 0 || rows <= 0 || Volatile.Read(ref _closed) != 0) return;
        try { _stream?.ChangeWindowSize((uint)columns, (uint)rows, 0, 0); }
        catch (Exception ex) { Close(ex.Message); }
    }

    void ReadLoop()
    {
        var stream = _stream!;
        // The buffer is reused, so each chunk is copied first. A 100-byte read raises a fresh
        // 100-byte array.
        var buffer = new byte[32 * 1024];
        try
        {
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                DataReceived?.Invoke(buffer.AsSpan(0, read).ToArray());

            // A read of zero means the remote shell ended, which is reported as a null reason.
            Close(null);
        }
        catch (ObjectDisposedException) { Close(null); }
        catch (Exception ex) { Close(ex.Message); }
    }

    void Close(string? error)
    {
        // Only the first caller of Close raises Closed, even when the reader, Write and
        // ErrorOccurred race.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        Closed?.Invoke(error);
    }

    public void Dispose()
    {
        // The flag is set without calling Close, so disposing never raises Closed.
        Interlocked.Exchange(ref _closed, 1);
        _stream?.Dispose();
        _client?.Dispose();
    }
}
