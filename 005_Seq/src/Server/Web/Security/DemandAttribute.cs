using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Data.Security;
using Seq.Server.Features.Security;

namespace Seq.Server.Web.Security;

/// <summary>
/// Used to mark an Asp.Net action with a <see cref="Permission"/>. Will ensure the <see cref="ISeqPrincipal"/>
/// has the given <see cref="Permission"/>, otherwise a <see cref="BadRequestException"/> will be thrown with
/// the appropriate <see cref="HttpStatusCode"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class DemandAttribute : ActionFilterAttribute
{
	public Permission Permission { get; }
	public string? Verify { get; set; }

	public DemandAttribute(Permission permission)
	{
		Permission = permission;
	}

	public override void OnActionExecuting(ActionExecutingContext context)
	{
		// The principal is expected in HttpContext.Items under "Seq-Principal"; if it is absent or
		// of another type, the request fails with SecurityException rather than a status code.
		if (!context.HttpContext.Items.TryGetValue("Seq-Principal", out var principal) || principal is not ISeqPrincipal seqPrincipal)
		{
			throw new SecurityException("A request reached a controller without a principal.");
		}

		var pss = (PrincipalSecurityStore)context.HttpContext.RequestServices.GetService(typeof(PrincipalSecurityStore));
		if (pss.HasPermission(seqPrincipal, Permission))
		{
			return;
		}

		// An anonymous public principal gets 401 so the client is prompted to log in; any other
		// principal lacking the permission gets 403.
		if (seqPrincipal is DefaultPublicPrincipal)
		{
			throw new BadRequestException("Please log in.", HttpStatusCode.Unauthorized);
		}

		throw new BadRequestException("Unauthorized.", HttpStatusCode.Forbidden);
	}
}
