/*
 * Supplies HttpClient instances through a single creation method.
 */
using System.Net.Http;

namespace Seq.Server.Util
{
    interface IHttpStackClientFactory
    {
        public HttpClient CreateClient();
    }
}
