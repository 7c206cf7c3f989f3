/*
 * Action filter that rejects a request unless the principal stored in the request items holds the
 * permission named on the action.
 */
using System.Net;
using System.Security;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Data.Security;
using Seq.Features.Security;

namespace Seq.Web.Security;

[AttributeUsage(AttributeTargets.Method)]
public class DemandAttribute(Permission permission) : ActionFilterAttribute
{
    public Permission Permission { get; } = permission;

    public string? Verify { get; set; }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // The principal must already be stored under the "Seq-Principal" key before this filter
        // runs. A missing or wrongly typed entry is treated as a server-side SecurityException,
        // not a client error.
        if (!context.HttpContext.Items.TryGetValue("Seq-Principal", out var maybePrincipal) ||
            maybePrincipal is not ISeqPrincipal principal)
            throw new SecurityException("A request reached a controller without a principal.");

        // The check goes through the PrincipalSecurityStore resolved from request services. On
        // denial, the default public principal gets a 401 asking it to log in, and any other
        // principal gets a 403.
        var pss = (PrincipalSecurityStore)context.HttpContext.RequestServices.GetService(typeof(PrincipalSecurityStore))!;
        
        // If we have the right permission, then we're done.
        if (pss.HasPermission(principal, Permission))
            return;
        
        // We lost. Default principals can only ever score a 401.
        if (principal is DefaultPublicPrincipal)
            throw new BadRequestException("Please log in.", HttpStatusCode.Unauthorized);
        
        // Other principals can only score a 403.
        throw new BadRequestException("Unauthorized.", HttpStatusCode.Forbidden);
    }
}
