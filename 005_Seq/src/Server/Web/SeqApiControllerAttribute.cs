/*
 * Class-level action filter that can hide a whole controller behind a feature flag. Before each
 * action, a disabled flag replaces the result with the same 404 JSON error that NotFound produces,
 * so the endpoint looks absent. NoResourceGroup is only stored here.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Seq.Server.Features.Flags;

namespace Seq.Server.Web;

[AttributeUsage(AttributeTargets.Class)]
class SeqApiControllerAttribute : ActionFilterAttribute
{
    public bool NoResourceGroup { get; set; }

    public FeatureFlag BehindFlag { get; set; }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // The default FeatureFlag.None skips the lookup entirely. Setting context.Result stops the
        // action from running.
        if (BehindFlag != FeatureFlag.None && context.HttpContext.RequestServices.GetRequiredService<IFeatureFlags>().IsEnabled(BehindFlag) == false)
        {
            context.Result = SeqAspNetCoreController.Error(HttpStatusCode.NotFound, $"The resource `{context.HttpContext.Request.Path}` was not found on this server.");
        }
    }
}
