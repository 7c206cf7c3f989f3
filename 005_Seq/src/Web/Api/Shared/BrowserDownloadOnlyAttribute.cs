/*
 * Rejects an action before it runs with an Unsupported Media Type BadRequestException unless the
 * request body has a form content type.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Seq.Web.Api.Shared;

sealed class BrowserDownloadOnlyAttribute : ActionFilterAttribute
{
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if (!context.HttpContext.Request.HasFormContentType)
            throw new BadRequestException("A form content type is required.", HttpStatusCode.UnsupportedMediaType);
    }
}
