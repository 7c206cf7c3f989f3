using System;
using System.Net.Http;
using JetBrains.Annotations;

namespace Seq.Util.Http;

interface IHttpStackClientFactory
{
    /// <summary>
    /// Override receiveHeadersTimeout to get a power timeout based HttpClient. 
    /// </summary>
    /// <param name="overrideReceiveHeadersTimeout">A <see cref="TimeSpan"/> representing the new receiveHeadersTimeout </param>
    HttpClient CreateClient([UsedImplicitly] TimeSpan? overrideReceiveHeadersTimeout = null);
}
