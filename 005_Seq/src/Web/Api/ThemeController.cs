/*
 * Serves the ThemeStyles setting as CSS at `theme/styles.css` to any caller, substituting an empty
 * body rule when the setting is blank. OnActionExecuted marks every response from this controller
 * as no-cache, so theme changes show without a stale copy.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Data.Security;
using Seq.Features.Settings;
using Seq.Web.Security;

namespace Seq.Web.Api;

[Route("theme")]
[SeqApiController(NoResourceGroup = true)]
class ThemeController : SeqAspNetCoreController
{
    readonly Lazy<SystemSettings> _settings;
    
    public ThemeController(Lazy<SystemSettings> settings)
    {
        _settings = settings;
    }

    public override void OnActionExecuted(ActionExecutedContext context)
    {
        base.OnActionExecuted(context);
        SetNoCache(context.HttpContext);
    }

    [HttpGet]
    [Route("styles.css")]
    [Demand(Permission.Public)]
    public IActionResult GetStyles()
    {
        var styles = _settings.Value.Current.ThemeStyles;

        if (string.IsNullOrWhiteSpace(styles))
            styles = "body { }";
        
        return SeqAspNetCoreController.Content("text/css", styles);
    }
}
