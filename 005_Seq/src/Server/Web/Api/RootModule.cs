/*
 * Serves GET /api, the entry point that reports product name, assembly version and instance name,
 * plus one link per API resource collection. The collection list is computed by reflection once,
 * when the type is initialized. An after-pipeline hook marks every response no-cache.
 */
using System;
using System.Linq;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Seq.Api.Model;
using Seq.Api.Model.Root;
using Seq.Api.Model.Settings;
using Seq.Server.Diagnostics;
using Seq.Server.Features.Security;
using Seq.Server.Web.Host;

namespace Seq.Server.Web.Api
{
    class RootModule : SeqNancyModule
    {
        readonly Lazy<HostingConfiguration> _hostingConfiguration;

        /// <summary>
        /// Picks concrete SeqNancyModule subclasses in an Api namespace, except this module and
        /// four special ones, sorted by type name with "Module" removed. For example,
        /// SettingsModule becomes "Settings", which GetRootEntity turns into a SettingsResources
        /// link to api/settings/resources.
        /// </summary>
        static readonly string[] Collections = typeof(RootModule).Assembly
            .GetTypes()
            .Where(t => typeof(SeqNancyModule).IsAssignableFrom(t))
            .Where(t => t.Namespace != null && !t.IsAbstract && (t.Namespace.Contains(".Api.") || t.Namespace.EndsWith(".Api")))
            .Where(t => !new[] { typeof(RootModule), typeof(RawEventsModule), typeof(UserSearchesModule), typeof(ThemeModule), typeof(DeferredRequestsModule) }.Contains(t))
            .OrderBy(t => t.Name)
            .Select(t => t.Name)
            .Select(t => t.Replace("Module", ""))
            .ToArray();

        public RootModule(Lazy<HostingConfiguration> hostingConfiguration) : base("/api")
        {
            _hostingConfiguration = hostingConfiguration;

            Get["/"] = _ =>
                GetRootEntity();

            After.AddItemToEndOfPipeline(SetNoCache);
        }

        Response GetRootEntity()
        {
            var entity = new RootEntity
            {
                Product = "Seq — structured logs for .NET apps",
                Version = typeof(RootEntity).Assembly.GetName().Version.ToString(),
                InstanceName = _hostingConfiguration.Value.InstanceName
            };

            foreach (var collection in Collections)
            {
                entity.Links.Add(collection + "Resources", new Link("api/" + collection.ToLowerInvariant() + "/resources"));
            }

            return Json(entity);
        }

        /// <summary>
        /// Always authorized, so the root document is reachable without logging in.
        /// </summary>
        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
