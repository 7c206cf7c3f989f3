/*
 * Relays WebSocket messages in both directions between two sockets until either side closes, fails
 * or is cancelled. One direction runs on a thread-pool task and the other on the caller. Both
 * share a cancellation source linked to the caller's token, so an error in either direction stops
 * both. RunAsync returns only after both loops end.
 */
using System.Net.WebSockets;
using Serilog;

namespace Seq.Server.Web.Sockets;

static class RunningWebSocketProxy
{
    public static async Task RunAsync(WebSocket from, WebSocket to, CancellationToken cancellationToken)
    {
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var proxyReceives = Task.Run(() => ReceiveAndForwardAsync(to, from, cancellationTokenSource), cancellationTokenSource.Token);
        
        await ReceiveAndForwardAsync(from, to, cancellationTokenSource);
        await proxyReceives;
    }

    static async Task ReceiveAndForwardAsync(WebSocket from, WebSocket to, CancellationTokenSource cancellationTokenSource)
    {
        // Messages longer than 1024 bytes arrive as several fragments. Each fragment is forwarded
        // with its EndOfMessage flag, so the receiver still sees whole messages.
        var buffer = new byte[1024];
        while (!cancellationTokenSource.IsCancellationRequested)
        {
            try
            {
                var received = await from.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationTokenSource.Token);
                // The close is forwarded with the peer's status (Empty when none) if the other
                // side is still open. The handshake on the receiving socket is then completed if
                // it is waiting in CloseReceived.
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    if (to.State == WebSocketState.Open)
                        await to.CloseAsync(received.CloseStatus ?? WebSocketCloseStatus.Empty, received.CloseStatusDescription, cancellationTokenSource.Token);
                    if (from.State == WebSocketState.CloseReceived)
                        await from.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cancellationTokenSource.Token);
                    break;
                }

                await to.SendAsync(buffer[..received.Count].AsMemory(), received.MessageType, received.EndOfMessage, cancellationTokenSource.Token);
            }
            catch (WebSocketException ex)
            {
                Log.Warning(ex, "A proxied WebSocket was torn down ungracefully");
                // Cancelling ends this loop at its next check and makes the other direction's
                // pending receive throw OperationCanceledException, which ends that loop too.
                await cancellationTokenSource.CancelAsync();
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
