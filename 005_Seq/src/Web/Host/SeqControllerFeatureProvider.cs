/*
 * Treats a type as an MVC controller when it derives from ControllerBase and is not abstract. No
 * other test applies, so the type's name, visibility and attributes play no part.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Seq.Web.Host;

public class SeqControllerFeatureProvider : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo typeInfo)
    {
        var isController = typeInfo.IsAssignableTo(typeof(ControllerBase));
        isController = isController && !typeInfo.IsAbstract;
        return isController;
    }
}
