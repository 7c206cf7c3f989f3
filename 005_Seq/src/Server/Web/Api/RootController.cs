/*
 * Serves the API root document: product name, version, instance name, enabled feature flags, and a
 * "<Name>Resources" link for each API controller found in the assembly. The controller list is
 * built once in a static array. On each request, links to controllers behind a disabled feature
 * flag are left out. Caching is turned off on the response after every action.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Api.Model;
using Seq.Api.Model.Root;
using Seq.Server.Features.Flags;
using Seq.Server.Web.Host;
using Seq.Server.Web.Security;

namespace Seq.Server.Web.Api
{
    [Route("api")]
    [SeqApiController(NoResourceGroup=true)]
    class RootController : SeqAspNetCoreController
    {
        readonly Lazy<HostingConfiguration> _hostingConfiguration;
        readonly IFeatureFlags _featureFlags;

        public RootController(Lazy<HostingConfiguration> hostingConfiguration, IFeatureFlags featureFlags)
        {
            _hostingConfiguration = hostingConfiguration;
            _featureFlags = featureFlags;
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);
            // No-cache headers are set after the base handling, so clients re-read the root and
            // see current feature flags.
            SetNoCache(context.HttpContext);
        }

        [HttpGet, Route(""), Demand(Permission.Public)]
        public IActionResult GetRootEntity()
        {
            var result = new RootEntity
            {
                Product = "Seq ♦ Machine data, for humans.",
                Version = Program.Version,
                InstanceName = _hostingConfiguration.Value.InstanceName
            };

            // EnabledFeatures is left unset when no flag is enabled. Otherwise each flag name is
            // sent in lower case.
            if (_featureFlags.Enabled.Any())
            {
                result.EnabledFeatures = _featureFlags.Enabled.Select(e => e.ToString().ToLowerInvariant()).ToList();
            }
                
            foreach (var (name, attribute) in Collections)
            {
                // A controller without the attribute, or whose BehindFlag is None, always gets a
                // link. Any other controller gets one only while its flag is enabled. For example,
                // RunningTasksController produces "RunningTasksResources" linking to
                // "api/runningtasks/resources".
                if (attribute == null || attribute.BehindFlag == FeatureFlag.None || _featureFlags.IsEnabled(attribute.BehindFlag))
                    result.Links.Add(name + "Resources", new Link("api/" + name.ToLowerInvariant() + "/resources"));
            }

            return Json(result);
        }

        /// <summary>
        /// Built once, on first use of the type. It holds the non-abstract SeqAspNetCoreController
        /// subclasses whose namespace ends in ".Api" or contains ".Api.", ordered by type name,
        /// with every "Controller" removed from the name. Types marked NoResourceGroup, such as
        /// this one, are left out.
        /// </summary>
        static readonly (string Name, SeqApiControllerAttribute? Attribute)[] Collections =
            typeof(RootController).Assembly
                .GetTypes()
                .Where(t => typeof(SeqAspNetCoreController).IsAssignableFrom(t))
                .Where(t => t.Namespace != null && !t.IsAbstract && (t.Namespace.Contains(".Api.", StringComparison.Ordinal) || t.Namespace.EndsWith(".Api", StringComparison.Ordinal)))
                .OrderBy(t => t.Name)
                .Select(t => ( t.Name.Replace("Controller", ""), t.GetCustomAttribute<SeqApiControllerAttribute>()))
                .Where(m => m.Item2 is not {NoResourceGroup:true})
                .ToArray();
    }
}
