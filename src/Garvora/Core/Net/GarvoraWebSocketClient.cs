/*
 * Keeps a websocket open to the address url() returns at each attempt, authenticated with an
 * access token fetched anew per connection. RunAsync loops until cancelled: it connects, resets
 * the pause and raises ConnectedChanged(true), then receives until the socket ends. After that it
 * raises ConnectedChanged(false) and waits before retrying. ReceiveAsync joins frames into whole
 * messages and passes text ones to Message, while SendAsync writes through whichever socket is
 * current.
 */
using System.Net.WebSockets;
using System.Text;
using Garvora.Auth.Session;
using Garvora.Core.Support;

namespace Garvora.Core.Net;

/// <summary>
/// A websocket to the brand's live address under the session's access token: reconnects with a
/// growing pause while running, and hands every text message to <see cref="Message"/>.
/// </summary>
public sealed class GarvoraWebSocketClient(SessionManager sessions, Func<string> url, ICoreLog? log = null)
{
    /// <summary>
    /// Set only between a successful connect and the end of that connection; Connected and
    /// SendAsync read it.
    /// </summary>
    private ClientWebSocket? _socket;

    /// <summary>
    /// Raised after awaits with ConfigureAwait(false), so handlers may run off the caller's thread.
    /// </summary>
    public event Action<string>? Message;
    public event Action<bool>? ConnectedChanged;

    public bool Connected => _socket?.State == WebSocketState.Open;

    public async Task RunAsync(CancellationToken ct)
    {
        var pause = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Fetched per attempt so a reconnect uses the current token; a null token connects
                // with no Authorization header.
                var token = await sessions.CurrentAccessTokenAsync(ct).ConfigureAwait(false);
                using var socket = new ClientWebSocket();
                if (token is not null) socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                await socket.ConnectAsync(new Uri(url()), ct).ConfigureAwait(false);
                _socket = socket;
                // The pause resets only once a connect succeeds, so repeated failed connects keep
                // backing off.
                pause = TimeSpan.FromSeconds(1);
                ConnectedChanged?.Invoke(true);
                await ReceiveAsync(socket, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) when (e is WebSocketException or HttpRequestException or UriFormatException)
            {
                // Only these three exception types are logged and retried; any other leaves
                // RunAsync after the finally block runs.
                log?.Warn("ws", "live connection lost", e);
            }
            finally
            {
                // Only a connection that had opened raises the false event, so a failed connect
                // attempt raises nothing.
                if (_socket is not null) { _socket = null; ConnectedChanged?.Invoke(false); }
            }
            try { await Task.Delay(pause, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Doubling capped at 60 gives waits of 1, 2, 4, 8, 16, 32, 60, 60… seconds across
            // consecutive failures.
            pause = TimeSpan.FromSeconds(Math.Min(60, pause.TotalSeconds * 2));
        }
    }

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        // A send while disconnected throws instead of waiting for the next connection.
        if (_socket is not { State: WebSocketState.Open } s) throw new WebSocketException("not connected");
        await s.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // A message longer than 16 KB arrives over several receives and is gathered in the stream
        // until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var r = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            // A close frame ends receiving; RunAsync then reports the disconnect and reconnects
            // after the pause.
            if (r.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            // Decoding the whole message at once keeps multi-byte UTF-8 characters split across
            // frames intact; binary messages are gathered and then dropped.
            if (r.MessageType == WebSocketMessageType.Text) Message?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
            message.SetLength(0);
        }
    }
}
