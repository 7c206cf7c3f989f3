/*
 * Helpers for WebSocket endpoints. AcceptWebSocket upgrades the request and passes the socket and
 * the request-aborted token to a handler, or writes a JSON 400 error when the upgrade fails.
 * ReceiveUntilClose drains incoming frames in the background and stops at a close frame, for
 * endpoints that only send.
 */
using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;

namespace Seq.Web.Sockets;

static class WebSocketHandler
{
    public static async Task AcceptWebSocket(HttpContext ctx, string? subprotocol, Func<WebSocket, CancellationToken, Task> handler)
    {
        WebSocket webSocket;
        try
        {
            webSocket = await ctx.WebSockets.AcceptWebSocketAsync(subprotocol);
        }
        catch (InvalidOperationException)
        {
            // AcceptWebSocketAsync throws InvalidOperationException when the request is ordinary
            // HTTP rather than an upgrade.
            RespondWithError(ctx, 400, "This endpoint is expecting a WebSocket connection.");
            return;
        }
        catch (WebSocketException ex)
        {
            Log.Warning(ex, "WebSocket handshake failed improperly");
            RespondWithError(ctx, 400, "Invalid or unsupported WebSocket handshake.");
            return;
        }

        await handler(webSocket, ctx.RequestAborted);
    }

    public static void ReceiveUntilClose(WebSocket webSocket, CancellationToken stop)
    {
        // The task is not awaited: the loop runs on its own and every failure is discarded.
        var _ = Task.Run(async () =>
        {
            try
            {
                using var receiveTimeout = new CancellationTokenSource();
                // Once stop fires, receiving goes on for 2000 ms more so that a close handshake
                // can finish. After that the pending receive is cancelled and the exception is
                // swallowed.
                await using var timeoutAction = stop.Register(() => receiveTimeout.CancelAfter(2000));
                var buffer = new ArraySegment<byte>(new byte[1024]);
                while (!stop.IsCancellationRequested && webSocket.State == WebSocketState.Open)
                {
                    var msgState = await webSocket.ReceiveAsync(buffer, receiveTimeout.Token);
                    if (msgState.MessageType == WebSocketMessageType.Close)
                        return;
                }
            }
            catch
            {
                // ignored
            }
        }, stop);
    }

    static void RespondWithError(HttpContext ctx, int statusCode, string errorMessage)
    {
        ctx.Response.StatusCode = statusCode;
        ctx.Response.ContentType = "application/json";
        // UTF8Encoding(false) writes no byte-order mark, so the body is just the JSON object, e.g.
        // {"Error":"..."}.
        var writer = new StreamWriter(ctx.Response.Body, new System.Text.UTF8Encoding(false));
        writer.Write(JsonConvert.SerializeObject(new {Error = errorMessage}));
        writer.Flush();
        ctx.Response.Body.Flush();
    }
}
