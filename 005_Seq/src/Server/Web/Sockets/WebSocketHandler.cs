/*
 * Upgrades an HTTP request to a WebSocket and runs a handler with the request-aborted token; other
 * requests get a 400 JSON error. ReceiveUntilClose runs a background loop that reads and discards
 * incoming messages. This lets the socket notice a client close. The loop stops on close, when the
 * socket leaves Open, or after stop.
 */
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Serilog;

namespace Seq.Server.Web.Sockets;

static class WebSocketHandler
{
    public static async Task AcceptWebSocket(HttpContext ctx, Func<WebSocket, CancellationToken, Task> handler)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            RespondWithError(ctx, StatusCodes.Status400BadRequest, "The requested URL does not accept a WebSocket connection");
            return;
        }

        // The socket is disposed as soon as the handler's task completes, so the handler must
        // finish all socket use before returning.
        using var webSocket = await ctx.WebSockets.AcceptWebSocketAsync();

        await handler(webSocket, ctx.RequestAborted);
    }

    public static void ReceiveUntilClose(WebSocket webSocket, CancellationToken stop)
    {
        // Fire-and-forget: nothing awaits the task, and every exception is swallowed. If stop is
        // already cancelled, Task.Run never starts it.
        _ = Task.Run(async () =>
        {
            try
            {
                using var receiveTimeout = new CancellationTokenSource();
                // Once stop fires, a receive already in progress gets 2000 ms to finish before it
                // is cancelled.
                await using var registration = stop.Register(() => receiveTimeout.CancelAfter(2000));

                var buffer = new ArraySegment<byte>(new byte[1024]);

                while (!stop.IsCancellationRequested && webSocket.State == WebSocketState.Open)
                {
                    var result = await webSocket.ReceiveAsync(buffer, receiveTimeout.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                }
            }
            catch
            {
                // client making a connection to us has gone away ungracefully,
                // which is kind of okay as it was already asking to be disposed
            }
        }, stop);
    }

    static void RespondWithError(HttpContext ctx, int statusCode, string errorMessage)
    {
        ctx.Response.StatusCode = statusCode;
        ctx.Response.ContentType = "application/json";

        // The writer is flushed rather than disposed, because disposing a StreamWriter would also
        // close the response body. The JSON is written as UTF-8 without a BOM.
        var responseJson = new StreamWriter(ctx.Response.Body, new UTF8Encoding(false));
        responseJson.Write(JsonConvert.SerializeObject(new { Error = errorMessage }));
        responseJson.Flush();
        ctx.Response.Body.Flush();
    }
}
