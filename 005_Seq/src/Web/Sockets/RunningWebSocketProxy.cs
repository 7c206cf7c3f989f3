/*
 * Relays frames in both directions between two WebSockets until a side closes or the connection
 * breaks. One direction runs on a thread-pool task and the other on the caller. Both share a
 * linked cancellation source, so a failure in either direction stops both, and RunAsync returns
 * only after both loops have ended.
 */
using System.Buffers;
using System.Net.WebSockets;
using Serilog;

namespace Seq.Web.Sockets;

static class RunningWebSocketProxy
{
    public static async Task RunAsync(WebSocket from, WebSocket to, CancellationToken cancellationToken)
    {
        // The source is linked to the caller's token, so outside cancellation stops both loops,
        // while cancelling the source does not affect the caller.
        using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var proxyReceives = Task.Run(() => ReceiveAndForwardAsync(to, from, cancellationTokenSource), cancellationTokenSource.Token);
        await ReceiveAndForwardAsync(from, to, cancellationTokenSource);
        await proxyReceives;
    }

    static async Task ReceiveAndForwardAsync(
        WebSocket from,
        WebSocket to,
        CancellationTokenSource cancellationTokenSource)
    {
        // With a 1024-byte buffer, a 3000-byte message arrives as three chunks. Each chunk is
        // forwarded with its own EndOfMessage flag, so the receiver sees the message whole.
        var buffer = new byte[1024];
        while (!cancellationTokenSource.IsCancellationRequested)
        {
            try
            {
                var receiveResult = await from.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationTokenSource.Token);

                // A close from one side is passed on to the other side. Then the close on the
                // receiving socket is answered if that socket is still waiting for it.
                if (receiveResult.MessageType == WebSocketMessageType.Close)
                {
                    if (to.State == WebSocketState.Open)
                    {
                        await to.CloseAsync(
                            receiveResult.CloseStatus ?? WebSocketCloseStatus.Empty,
                            receiveResult.CloseStatusDescription,
                            cancellationTokenSource.Token);
                    }

                    // There's some chance that we get them completing and closing this first (bad clients.)
                    if (from.State == WebSocketState.CloseReceived)
                    {
                        await from.CloseOutputAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "",
                            cancellationTokenSource.Token);
                    }

                    // Only this direction stops here; the shared source is not cancelled on a
                    // normal close.
                    break;
                }

                await to.SendAsync(
                    buffer.AsMemory()[..receiveResult.Count],
                    receiveResult.MessageType,
                    receiveResult.EndOfMessage,
                    cancellationTokenSource.Token);
            }
            catch (WebSocketException ex)
            {
                Log.Warning(ex, "A proxied WebSocket was torn down ungracefully");
                // A broken socket cancels the shared source. That ends this loop at its next check
                // and ends the other direction's pending operation through the same token.
                await cancellationTokenSource.CancelAsync();
            }
            catch (Exception ex) when (ex is OperationCanceledException)
            {
                // Cancellation, whether from the caller or from the other direction, ends the loop
                // quietly.
                break;
            }
        }
    }
}
