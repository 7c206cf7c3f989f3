using System;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using Seq.Data.Users;
using Microsoft.AspNetCore.Http;
using Seq.Features.Security;

namespace Seq.Web;

static class HttpContextExtensions
{
    /// <summary>
    /// Keys into HttpContext.Items that share per-request state across middleware and controllers.
    /// </summary>
    public const string PrincipalItemKey = "Seq-Principal";

    public const string IngestionCountersItemKey = "Seq-Ingestion-Counters";

    public const string PermissionDemandsVerifiedKey = "Seq-Demands-Verified";

    /// <summary>
    /// Throws SecurityException when no principal was set, so this must only be called after
    /// authentication has stored one.
    /// </summary>
    public static ISeqPrincipal GetCurrentPrincipal(this HttpContext httpContext)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));
        return httpContext.Items.TryGetValue(PrincipalItemKey, out var principal) && principal is ISeqPrincipal p
            ? p
            : throw new SecurityException("There is no current principal");
    }

    public static void SetCurrentUser(this HttpContext httpContext, User user)
    {
        httpContext.Items[PrincipalItemKey] = user;
    }

    /// <summary>
    /// Replaces the principal with the public one and clears the per-user ingestion counters.
    /// </summary>
    public static void DemoteToPublicPrincipal(this HttpContext httpContext)
    {
        // Stick with the free license notion here for the principal, as the user represented /is/ part of the free tier,
        // at least in theory.
        httpContext.Items[PrincipalItemKey] = SeqPrincipal.Public;

        // Causes the request to be counted against the ingestion limiter rather than the user.
        httpContext.Items[IngestionCountersItemKey] = null;
    }

    /// <summary>
    /// Returns false for principals that are not a User, such as the public principal. It still
    /// throws if no principal exists at all.
    /// </summary>
    public static bool TryGetCurrentUser(this HttpContext httpContext, [NotNullWhen(true)] out User? user)
    {
        var principal = httpContext.GetCurrentPrincipal();
        if (principal is User u)
        {
            user = u;
            return true;
        }

        user = null;
        return false;
    }

    public static void MarkPermissionDemandsVerified(this HttpContext httpContext)
    {
        // NOTE: This is deliberately disabled.
        //
        // Therein lies a tale, as they say. Setting this to true avoids throwing when a protected API route is hit without the authentication middleware
        // having run (which would indicate a programming error). Unfortunately, it's also possible to have a request being _finalized_ after being interrupted
        // by a WebSocket, which bypasses the authentication middleware (not sure why). This makes this flag insufficient as a recording mechanism.
    }
}
