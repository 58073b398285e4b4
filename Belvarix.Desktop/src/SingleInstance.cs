using System.IO.Pipes;
using Belvarix.Core.Services;

namespace Belvarix.Desktop;

/// <summary>
/// One running program per data folder: a named mutex tells whether one already runs, a named
/// pipe carries the second start's "show yourself" to it. Both are named after a hash of the
/// data folder, so another --data folder runs as its own instance.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private static readonly TimeSpan ConnectPatience = TimeSpan.FromSeconds(3);

    private readonly string _name;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    public SingleInstance(string dataDirectory)
    {
        // Short: on Unix the pipe is a socket file whose path has a length limit.
        _name = "belvarix-" + AppPaths.DataKey(dataDirectory);
        _mutex = new Mutex(true, @"Global\" + _name, out var createdNew);
        IsFirst = createdNew;
    }

    /// <summary>True when no other instance runs on this data folder.</summary>
    public bool IsFirst { get; }

    /// <summary>The first instance: calls <paramref name="summoned"/> (on a pool thread) for every later start.</summary>
    public void Listen(Action summoned) => _ = ServeAsync(summoned, _stop.Token);

    /// <summary>A later start: tells the first one. False when it could not be reached.</summary>
    public bool Notify()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _name, PipeDirection.Out);
            client.Connect(ConnectPatience);
            client.WriteByte(1);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    private async Task ServeAsync(Action summoned, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(_name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(stop);
                var buffer = new byte[1];
                if (await server.ReadAsync(buffer, stop) == 1)
                {
                    summoned();
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException ex)
            {
                AppLog.Error("второй запуск", ex);
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _mutex.Dispose();
    }
}
