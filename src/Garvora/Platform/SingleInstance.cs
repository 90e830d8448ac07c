using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Garvora.Platform;

/// <summary>
/// One running copy per user: the first holds a named mutex and listens on a named pipe; a later
/// copy sends its arguments down that pipe and exits.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipe;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(string app)
    {
        var id = $"Garvora.{app}.{Environment.UserName}";
        _pipe = id;
        _mutex = new Mutex(true, @"Local\" + id, out var created);
        IsPrimary = created;
    }

    public static SingleInstance Acquire(string app) => new(app);

    public bool IsPrimary { get; }

    /// <summary>Sends the arguments to the primary copy; false when it does not answer in time.</summary>
    public bool Forward(string[] args, int timeoutMs)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipe, PipeDirection.Out);
            client.Connect(timeoutMs);
            client.Write(JsonSerializer.SerializeToUtf8Bytes(args));
            client.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Primary copy: hands each forwarded argument list to <paramref name="onArgs"/> (on a
    /// background thread).</summary>
    public void Listen(Action<string[]> onArgs)
    {
        var ct = _stop.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(_pipe, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var ms = new MemoryStream();
                    await server.CopyToAsync(ms, ct).ConfigureAwait(false);
                    var args = JsonSerializer.Deserialize<string[]>(ms.ToArray()) ?? [];
                    onArgs(args);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception e) when (e is IOException or JsonException) { }
            }
        }, ct);
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (IsPrimary)
        {
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
        }
        _mutex.Dispose();
    }
}
