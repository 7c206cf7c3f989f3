/*
 * Action filter for controller classes that hides feature-gated endpoints. When BehindFlag is set
 * and the request's IFeatureFlags reports it disabled, the action is replaced by a 404 JSON error
 * before it runs.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Seq.Features.Flags;
using System;
using System.Net;

namespace Seq.Web;

[AttributeUsage(AttributeTargets.Class)]
// ReSharper disable once InconsistentNaming
class SeqApiControllerAttribute : ActionFilterAttribute
{
    public bool NoResourceGroup { get; set; }

    public FeatureFlag BehindFlag { get; set; }

    public string? CollectionName { get; set; }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // FeatureFlag.None leaves the controller always available, with no service lookup.
        if (BehindFlag != FeatureFlag.None)
        {
            var featureFlags = context.HttpContext.RequestServices.GetRequiredService<IFeatureFlags>();

            if (!featureFlags.IsEnabled(BehindFlag))
            {
                context.Result = SeqAspNetCoreController.Error(HttpStatusCode.NotFound, $"The resource `{context.HttpContext.Request.Path}` was not found on this server.");
            }
        }
    }
}
