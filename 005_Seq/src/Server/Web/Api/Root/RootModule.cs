/*
 * Answers GET /api with a root entity that names the product, the assembly version and the
 * instance name, plus one link per API collection. The collection list is found once by reflection
 * over this assembly and is adjusted per request when the client accepts API version 1.
 * Authorization is overridden so every caller gets the root entity.
 */
using System;
using System.Linq;
using Seq.Api.Model.Root;
using Seq.Server.Web.Api.Events;
using Seq.Server.Web.Host;

namespace Seq.Server.Web.Api.Root
{
    public class RootModule : SeqNancyModule
    {
        /// <summary>
        /// Takes every SeqNancyModule type whose namespace contains .Api. but not .V1., except this
        /// module and RawEventsModule, and sorts them by type name. It then strips "Module" from
        /// each name; for example, MetricsModule becomes Metrics and later yields the link
        /// api/metrics/resources.
        /// </summary>
        static readonly string[] Collections = typeof(RootModule).Assembly.GetTypes()
            .Where(t => typeof(SeqNancyModule).IsAssignableFrom(t))
            .Where(t => t.Namespace != null && t.Namespace.Contains(".Api.") && !t.Namespace.Contains(".V1."))
            .Where(t => !new[] { typeof(RootModule), typeof(RawEventsModule) }.Contains(t))
            .OrderBy(t => t.Name)
            .Select(t => t.Name.Replace("Module", ""))
            .ToArray();

        static readonly string[] V1Collections = new[] { "Queries", "Views" };

        static readonly string[] V1Excluded = new[] { "Signals" };

        readonly Lazy<HostingConfiguration> _hostingConfiguration;

        public RootModule(Lazy<HostingConfiguration> hostingConfiguration) : base("/api")
        {
            _hostingConfiguration = hostingConfiguration;
            Get["/"] = _ => GetRootEntity();
        }

        Nancy.Response GetRootEntity()
        {
            var collections = Collections;
            // Version 1 clients lose Signals and gain Queries and Views, which are appended after
            // the sorted list rather than merged into it.
            if (AcceptedApiVersion == 1)
                collections = collections.Except(V1Excluded).Concat(V1Collections).ToArray();

            var rootEntity = new RootEntity
            {
                Product = "Seq .NET Structured Event Server",
                Version = typeof(RootEntity).Assembly.GetName().Version.ToString(),
                InstanceName = _hostingConfiguration.Value.InstanceName
            };

            foreach (var collection in collections)
                rootEntity.Links.Add(collection + "Resources", new Link("api/" + collection.ToLowerInvariant() + "/resources", true));

            return Json(rootEntity);
        }

        protected override bool IsAuthorized()
        {
            return true;
        }
    }
}
