/*
 * Immutable description of one documented HTTP endpoint. Path and method are required, the extra
 * verification requirement may be null, and obsolescence defaults to false.
 */
using System;
using Seq.Data.Security;

namespace Seq.Documentation.Api
{
	class ApiEndpoint
	{
		public string Path { get; }
		public string HttpMethod { get; }
		public Permission DemandPermission { get; }
		public string DemandVerify { get; }
		public bool IsObsolete { get; }
	    public bool AllowsCrossSitePosts { get; }

		public ApiEndpoint(string path, string httpMethod, Permission demandPermission, string demandVerify = null, bool isObsolete = false)
		{
			// A null path or method throws ArgumentNullException at construction.
			Path = path ?? throw new ArgumentNullException(nameof(path));
			HttpMethod = httpMethod ?? throw new ArgumentNullException(nameof(httpMethod));
			DemandPermission = demandPermission;
			DemandVerify = demandVerify;
            IsObsolete = isObsolete;
		}
	}
}
