/*
 * Attaches documentation metadata to a method: a required synopsis plus optional named properties.
 */
using System;

namespace Flare.Documentation;

/// <summary>
/// Supplies documentation text for a query function method.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
class FunctionDocAttribute : Attribute
{
    public FunctionDocAttribute(string synopsis)
    {
        Synopsis = synopsis;
    }

    /// <summary>
    /// Synopsis is fixed by the constructor; the rest are set as named attribute arguments and
    /// otherwise stay false or null.
    /// </summary>
    public string Synopsis { get; }
    public bool IsVariadic { get; set; }
    public string? Operator { get; set; }
    public string? Returns { get; set; }
    public bool SupportsCIModifier { get; set; }
    public string? Example { get; set; }
}
