/*
 * Finds the API endpoints by reflection over the assembly that holds RootController. Each
 * Controller subclass there yields its own public instance action methods, and each of those
 * becomes one ApiEndpoint. The endpoint data comes from the route, HTTP-method, Demand and
 * Obsolete attributes. The health endpoint is appended by hand, so the list also covers it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Routing;
using Seq.Server.Data.Security;
using Seq.Server.Web.Api;
using Seq.Server.Web.Security;

namespace Seq.Server.Documentation.Api
{
    internal class ApiInspector
    {
        public static IEnumerable<ApiEndpoint> ScanApiEndpoints()
        {
            foreach (var endpoint in GetControllerTypes()
                .SelectMany(c => GetActionMethods(c), (c, a) => ApiEndpointFromActionMethod(c, a)))
                yield return endpoint;
            // Listed explicitly because it does not come from a controller action found by this
            // scan.
            yield return
                new ApiEndpoint("health/", "GET", Permission.Public);
        }

        static IEnumerable<Type> GetControllerTypes()
        {
            // Only this one assembly is scanned, so controllers defined in other assemblies are
            // not listed.
            var assembly = typeof(RootController).Assembly;

            return assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Controller)));
        }

        static IEnumerable<MethodInfo> GetActionMethods(Type controllerType)
        {
            // Keeps only public instance methods that the controller itself declares and that are
            // not overrides of a base method, and drops property getters and setters.
            return controllerType
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.DeclaringType == controllerType)
                .Where(m => m.GetBaseDefinition().DeclaringType == controllerType)
                .Where(m => !m.Name.StartsWith("get_") && !m.Name.StartsWith("set_"));
        }
        
        static ApiEndpoint ApiEndpointFromActionMethod(Type controllerType, MethodInfo actionMethod)
        {
            if (controllerType == null) throw new ArgumentNullException(nameof(controllerType));
            if (actionMethod == null) throw new ArgumentNullException(nameof(actionMethod));
            
            var controllerRoute = controllerType.GetCustomAttribute<RouteAttribute>();
            var actionRoute = actionMethod.GetCustomAttribute<RouteAttribute>();
            var httpMethodAttribute = actionMethod.GetCustomAttribute<HttpMethodAttribute>();
            var demand = actionMethod.GetCustomAttribute<DemandAttribute>();
            var obsolete = actionMethod.GetCustomAttribute<ObsoleteAttribute>();
            
            // Every method that passes the filter must carry a Route attribute, or the whole scan
            // throws.
            if (actionRoute == null)
                throw new ArgumentException($"The method `{controllerType.FullName}.{actionMethod.Name}(...)` is not an action.");
            
            // Example: a controller route "api/events" and an action route "{id}" give
            // "api/events/{id}". Without a controller route, the action template stands alone.
            var path = actionRoute.Template;
            if (controllerRoute != null)
                path = controllerRoute.Template + "/" + path;

            // Single requires exactly one HTTP method on the attribute. The action also needs both
            // an HTTP method attribute and a Demand attribute for this line to succeed.
            return new ApiEndpoint(path, httpMethodAttribute.HttpMethods.Single(), demand.Permission, demand.Verify, obsolete != null);
        }
    }
}
