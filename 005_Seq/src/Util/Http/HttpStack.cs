using System;
using System.Net;
using System.Net.Http;

namespace Seq.Util.Http;

/// <summary>
/// Creates the message handlers behind the server's outbound HTTP clients: the system proxy
/// settings apply, and connections are recycled so that DNS changes are picked up.
/// </summary>
static class HttpStack
{
    public static HttpMessageHandler CreateMessageHandler(ICredentials? credentials = null, DecompressionMethods? automaticDecompression = null)
    {
        return new SocketsHttpHandler
        {
            Credentials = credentials,
            AutomaticDecompression = automaticDecompression ?? DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
    }
}
