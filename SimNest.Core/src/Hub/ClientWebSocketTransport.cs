/*
 * Adapts ClientWebSocket to the hub transport interface. The factory makes a fresh socket for each
 * Create, sends go out as single UTF-8 text frames, and receives join frames into one string.
 * Close and abort failures become null results or are swallowed, so a caller's reconnect loop can
 * carry on.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SimNest.Core.Hub
{
    /// <summary>Production <see cref="IHubTransportFactory"/> backed by <see cref="ClientWebSocket"/>.</summary>
    public sealed class ClientWebSocketTransportFactory : IHubTransportFactory
    {
        /// <summary>
        /// A ClientWebSocket cannot be reconnected after use, so each connection attempt needs a
        /// new transport.
        /// </summary>
        public IHubTransport Create() => new ClientWebSocketTransport();
    }

    /// <summary>
    /// Production <see cref="IHubTransport"/> over <see cref="ClientWebSocket"/>.
    /// Sends are expected to be serialized by the caller, so no extra
    /// synchronization is done here.
    /// </summary>
    public sealed class ClientWebSocketTransport : IHubTransport
    {
        private readonly ClientWebSocket _ws = new ClientWebSocket();

        public Task ConnectAsync(Uri uri, CancellationToken ct) => _ws.ConnectAsync(uri, ct);

        public async Task SendAsync(string text, CancellationToken ct)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // The whole string goes out as one complete text message, with endOfMessage set to
            // true.
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Receives one full text message; returns null on close or abort so the client loop can reconnect.
        /// Frames are accumulated until EndOfMessage.
        /// </summary>
        public async Task<string?> ReceiveAsync(CancellationToken ct)
        {
            // One 16 KiB buffer is reused for every frame, and the stream holds the message as it
            // grows.
            var chunk = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(chunk), ct).ConfigureAwait(false);
                    }
                    catch (WebSocketException) { return null; }
                    catch (ObjectDisposedException) { return null; }
                    // A close frame yields null. Cancellation is not caught and reaches the caller
                    // as an exception.
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    ms.Write(chunk, 0, result.Count);
                    if (result.EndOfMessage) break;
                }
                // Decoding waits for the full message, so a multibyte character split across
                // frames decodes intact; binary messages are decoded the same way.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public async Task CloseAsync(CancellationToken ct)
        {
            try
            {
                // A close is only sent from the Open state; otherwise the call completes at once.
                // Awaited here, so a handshake that fails later is caught as well.
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct).ConfigureAwait(false);
            }
            catch (Exception) { /* best-effort close */ }
        }

        public void Dispose()
        {
            // Aborts first so that any pending receive ends before the socket is disposed.
            try { _ws.Abort(); } catch (Exception) { /* best-effort abort */ }
            _ws.Dispose();
        }
    }
}
