/*
 * Discovers HTTP endpoints by reflecting over the controllers in the assembly that contains
 * RootController. Each qualifying action method becomes an ApiEndpoint built from its route, HTTP
 * method, demand and obsolete attributes, and a fixed public health endpoint is appended last.
 * Results are produced lazily, so reflection and any exceptions happen only as the caller
 * enumerates.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Seq.Data.Security;
using Seq.Web.Api;
using Seq.Web.Security;

namespace Seq.Documentation.Api
{
    class ApiInspector
	{
		public static IEnumerable<ApiEndpoint> ScanApiEndpoints()
		{
			var allEndpoints = GetControllerTypes().SelectMany(
				c => GetActionMethods(c),
                (c, a) => ApiEndpointFromActionMethod(c, a));

			foreach (var e in allEndpoints)
				yield return e;

			yield return new ApiEndpoint("health", "GET", Permission.Public);
		}

		static IEnumerable<Type> GetControllerTypes()
		{
			return typeof(RootController).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Controller)));
		}

		static IEnumerable<MethodInfo> GetActionMethods(Type controllerType)
		{
			// Keeps only public instance methods that are declared and first introduced on this
			// controller, so inherited members, overrides of base members and property accessors
			// are excluded.
			return controllerType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.Where(m => m.DeclaringType == controllerType &&
                            m.GetBaseDefinition().DeclaringType == controllerType &&
                            !m.Name.StartsWith("get_", StringComparison.Ordinal) &&
                            !m.Name.StartsWith("set_", StringComparison.Ordinal));
		}

		static ApiEndpoint ApiEndpointFromActionMethod(Type controllerType, MethodInfo actionMethod)
		{
			var controllerRoute = controllerType.GetCustomAttribute<RouteAttribute>();
			var actionRoute = actionMethod.GetCustomAttribute<RouteAttribute>();
			var httpMethod = actionMethod.GetCustomAttribute<HttpMethodAttribute>();
		    var demand = actionMethod.GetCustomAttribute<DemandAttribute>();
            var obsolete = actionMethod.GetCustomAttribute<ObsoleteAttribute>();

			if (actionRoute == null)
				throw new ArgumentException($"The method `{controllerType.FullName}.{actionMethod.Name}(...)` is not an action.");

            // Blank templates are skipped: controller "api/events" with action "{id}" gives
            // "api/events/{id}", while an empty action template gives just "api/events".
            var path = string.Join("/", new[] { controllerRoute?.Template, actionRoute.Template }.Where(r => !string.IsNullOrWhiteSpace(r)));

			// Single() requires the action's HTTP method attribute to name exactly one verb.
			return new ApiEndpoint(path, httpMethod.HttpMethods.Single(), demand.Permission, demand.Verify, obsolete != null);
		}
	}
}
