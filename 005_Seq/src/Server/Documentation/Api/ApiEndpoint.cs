/*
 * Immutable description of one API endpoint, used as a row of the generated API documentation.
 */
using System;
using Seq.Server.Data.Security;

namespace Seq.Server.Documentation.Api
{
    class ApiEndpoint
    {
        public string Path { get; }
        public string HttpMethod { get; }
        public Permission DemandPermission { get; }
        public string DemandVerify { get; }
        public bool IsObsolete { get; }

        /// <summary>
        /// Path and HTTP method are required. The other details may be omitted, leaving
        /// DemandVerify null and IsObsolete false.
        /// </summary>
        public ApiEndpoint(string path, string httpMethod, Permission demandPermission, string demandVerify = null, bool isObsolete = false)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            HttpMethod = httpMethod ?? throw new ArgumentNullException(nameof(httpMethod));
            DemandPermission = demandPermission;
            DemandVerify = demandVerify;
            IsObsolete = isObsolete;
        }
    }
}
