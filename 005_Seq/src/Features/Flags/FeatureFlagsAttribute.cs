/*
 * An action constraint that lets MVC pick an action only when the required feature flag is on and
 * the forbidden flag is off, as reported by IFeatureFlags from the request services.
 */
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.Extensions.DependencyInjection;

namespace Seq.Features.Flags;

class FeatureFlagsAttribute : Attribute, IActionConstraint
{
    public FeatureFlag RequireEnabled { get; init; }
    public FeatureFlag RequireDisabled { get; init; }

    public bool Accept(ActionConstraintContext context)
    {
        var flags = context.RouteContext.HttpContext.RequestServices.GetService<IFeatureFlags>();

        // A flag left at its default value places no requirement on that side.
        if (RequireEnabled != default && !flags.IsEnabled(RequireEnabled))
            return false;

        if (RequireDisabled != default && flags.IsEnabled(RequireDisabled))
            return false;

        return true;
    }

    /// <summary>
    /// Constraints are grouped by Order, and groups with lower values are evaluated first.
    /// </summary>
    public int Order => 1;
}
