/*
 * Returns the theme stylesheet at /theme/styles.css from the current system settings' ThemeStyles,
 * reading the lazily supplied settings on request, with SetNoCache run after each response.
 */
using System;
using Nancy;
using Seq.Server.Features.Settings;

namespace Seq.Server.Web.Api
{
    class ThemeModule : SeqNancyModule
    {
        readonly Lazy<SystemSettings> _settings;

        public ThemeModule(Lazy<SystemSettings> settings)
            : base("/theme")
        {
            _settings = settings;
            Get["/styles.css"] = _ => GetStyles();
            After.AddItemToEndOfPipeline(SetNoCache);
        }

        Response GetStyles()
        {
            var styles = _settings.Value.Current.ThemeStyles;
            
            // An empty rule keeps the response valid CSS when no styles are set.
            if (string.IsNullOrWhiteSpace(styles))
                styles = "body { }";

            return Response.AsText(styles, "text/css");
        }

        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
