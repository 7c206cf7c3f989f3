/*
 * Keeps the request's principal in HttpContext.Items under one key, so later code in the same
 * request reads what authentication stored there. GetCurrentPrincipal throws SecurityException
 * when nothing, or something that is not a principal, is stored. TryGetCurrentUser passes that
 * throw on and returns false only when the principal is not a User.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security;
using Microsoft.AspNetCore.Http;
using Seq.Data.Users;
using Seq.Server.Features.Security;

namespace Seq.Server.Web;

static class HttpContextExtensions
{
	public const string PrincipalItemKey = "Seq-Principal";
	public const string IngestionCountersItemKey = "Seq-Ingestion-Counters";

	public const string PermissionDemandsVerifiedKey = "Seq-Demands-Verified";

	public static ISeqPrincipal GetCurrentPrincipal(this HttpContext httpContext)
	{
		if (httpContext == null)
			throw new ArgumentNullException(nameof(httpContext));

		if (httpContext.Items.TryGetValue(PrincipalItemKey, out var principal))
			if (principal is ISeqPrincipal seqPrincipal)
				return seqPrincipal;

		throw new SecurityException("There is no current principal");
	}

	public static void SetCurrentUser(this HttpContext httpContext, User user)
	{
		// Overwrites any principal already stored for this request.
		httpContext.Items[PrincipalItemKey] = user;
	}

	public static bool TryGetCurrentUser(this HttpContext httpContext, [NotNullWhen(true)] out User? user)
	{
		if (httpContext.GetCurrentPrincipal() is User u)
		{
			user = u;
			return true;
		}

		user = null;
		return false;
	}

	public static void MarkPermissionDemandsVerified(this HttpContext httpContext)
	{
	}
}
