/*
 * Serves the configured theme stylesheet as CSS at theme/styles.css, reading it from system
 * settings on each request and marking every response as not cacheable.
 */
using Microsoft.AspNetCore.Mvc;
using Seq.Data.Security;
using Seq.Server.Features.Settings;
using Seq.Server.Web.Security;
using System;

namespace Seq.Server.Web.Api
{
    [Route("theme")]
    [SeqApiController(NoResourceGroup = true)]
    class ThemeController : SeqAspNetCoreController
    {
        /// <summary>
        /// Lazy defers resolving the settings until GetStyles first reads Value.
        /// </summary>
        readonly Lazy<SystemSettings> _settings;

        public ThemeController(Lazy<SystemSettings> settings)
        {
            _settings = settings;
        }

        public override void OnActionExecuted(Microsoft.AspNetCore.Mvc.Filters.ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
            // SetNoCache runs after every action so browsers refetch the stylesheet and pick up
            // theme changes.
            SetNoCache(context.HttpContext);
        }

        [HttpGet]
        [Route("styles.css")]
        [Demand(Permission.Public)]
        public IActionResult GetStyles()
        {
            var styles = _settings.Value.Current.ThemeStyles;
            // A blank setting yields a single empty rule so the response is still valid CSS.
            if (string.IsNullOrWhiteSpace(styles))
                styles = "body { }";

            // Both arguments are strings, so the order matters: the first is the content type
            // and the second the body.
            return Content("text/css", styles);
        }
    }
}
