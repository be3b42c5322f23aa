/*
 * Keeps one running app per user. The first instance owns a named mutex and listens on a named
 * pipe; a later start finds the mutex taken, sends one byte through the pipe and exits, and the
 * running instance raises ActivationRequested so it can restore its window.
 */
using System.IO.Pipes;

namespace Talvino.App.Services;

public sealed class SingleInstanceService : IDisposable
{
    private static readonly string InstanceName = "Talvino.SingleInstance." + Environment.UserName;

    private readonly CancellationTokenSource _listenCts = new();
    private Mutex? _mutex;

    public event EventHandler? ActivationRequested;

    /// <summary>
    /// True when this process is the first instance and now listens for later ones; false after
    /// the running instance has been signalled.
    /// </summary>
    public bool TryAcquireOrSignalExisting()
    {
        var mutex = new Mutex(initiallyOwned: true, InstanceName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            SignalExisting();
            return false;
        }

        _mutex = mutex;
        _ = Task.Run(() => ListenAsync(_listenCts.Token));
        return true;
    }

    private static void SignalExisting()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            client.Connect(2000);
            client.WriteByte(1);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The running instance is starting or closing; this start still exits.
        }
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    InstanceName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);
                var buffer = new byte[1];
                if (await server.ReadAsync(buffer, token) > 0)
                {
                    ActivationRequested?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that disconnected early; wait for the next one.
            }
        }
    }

    public void Dispose()
    {
        _listenCts.Cancel();
        if (_mutex is not null)
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
