/*
 * Answers the API root with the running version, the instance name, the enabled feature flags and
 * a link to the resource description of each discovered API collection. The collection list is
 * built once by reflection and filtered per request against the feature flags, and after each
 * action of this controller the response is passed to SetNoCache.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Api.Model;
using Seq.Api.Model.Root;
using Seq.Data;
using Seq.Data.Queries;
using Seq.Data.Security;
using Seq.Web.Security;
using Seq.Features.Flags;
using Seq.Web.Host;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace Seq.Web.Api;

[Route("api")]
[SeqApiController(NoResourceGroup = true)]
class RootController : SeqAspNetCoreController
{
    readonly Lazy<HostingConfiguration> _hostingConfiguration;
    readonly IFeatureFlags _featureFlags;

    public RootController(Lazy<HostingConfiguration> hostingConfiguration, IFeatureFlags featureFlags)
    {
        _hostingConfiguration = hostingConfiguration;
        _featureFlags = featureFlags;
    }
    
    /// <summary>
    /// Built once when the type initializes: every non-abstract controller type in an Api
    /// namespace, ordered by type name, named by its CollectionName or by its type name with
    /// "Controller" removed. Types without the attribute are kept; only NoResourceGroup ones, this
    /// controller among them, are dropped. For example RolesController yields "Roles" and
    /// QueriesController yields "SqlQueries".
    /// </summary>
    static readonly (string name, SeqApiControllerAttribute? attr)[] Collections =
        (from t in typeof(RootController).Assembly.GetTypes()
            where typeof(SeqAspNetCoreController).IsAssignableFrom(t)
            where t.Namespace != null && !t.IsAbstract && (t.Namespace.Contains(".Api.", StringComparison.Ordinal) ||
                  t.Namespace.EndsWith(".Api", StringComparison.Ordinal))
            orderby t.Name
            select (name: t.GetCustomAttribute<SeqApiControllerAttribute>()?.CollectionName ?? t.Name.Replace("Controller", ""),
                attr: t.GetCustomAttribute<SeqApiControllerAttribute>())
        ).Where(m => m.attr is not { NoResourceGroup: true }).ToArray();
    
    public override void OnActionExecuted(ActionExecutedContext context)
    {
        base.OnActionExecuted(context);
        SetNoCache(context.HttpContext);
    }

    [HttpGet]
    [Route("")]
    [Demand(Permission.Public)]
    public IActionResult GetRootEntity()
    {
        var entity = new RootEntity
        {
            Product = "Seq ♦ Machine data, for humans.",
            Version = Program.Version,
            InstanceName = _hostingConfiguration.Value.InstanceName
        };
        
        if (_featureFlags.Enabled.Any())
            entity.EnabledFeatures = _featureFlags.Enabled.Select(e => e.ToString().ToLowerInvariant()).ToList();

        foreach (var (name, attr) in Collections)
        {
            // A default flag means the collection is not gated; gated ones are linked only while
            // their flag is on. For example "SqlQueries" becomes SqlQueriesResources pointing at
            // api/sqlqueries/resources.
            var requireFlag = attr?.BehindFlag ?? default;
            if (requireFlag == default || _featureFlags.IsEnabled(requireFlag))
            {
                entity.Links.Add(name + "Resources", new Link("api/" + name.ToLowerInvariant() + "/resources"));
            }
        }

        return Json(entity);
    }
}
