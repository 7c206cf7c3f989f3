using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Seq.Server.Web.Host;

/// <summary>
/// Finds Mvc API controllers.
/// </summary>
/// <remarks>
/// Providers follow a pattern of overriding <c>IsController</c>. You should include all the truthy cases from the base
/// implementation, and then exclude those that you don't want to identify as controllers.
/// </remarks>
public class SeqControllerFeatureProvider
    : ControllerFeatureProvider
{
    /// <summary>
    /// Every concrete ControllerBase subclass counts, whatever its name or attributes.
    /// </summary>
    protected override bool IsController(TypeInfo typeInfo)
    {
        return typeInfo.IsAssignableTo(typeof(ControllerBase)) && !typeInfo.IsAbstract;
    }
}
