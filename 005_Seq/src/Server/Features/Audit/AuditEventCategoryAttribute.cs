using System;

namespace Seq.Server.Features.Audit;

/// <summary>
/// Identifies a class containing handler constants as an auditing category for a given domain.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class AuditEventCategoryAttribute : Attribute
{
    /// <summary>
    /// The category name that audit events for this domain carry in their Category property.
    /// </summary>
    public string Category { get; }

    public AuditEventCategoryAttribute(string category)
    {
        Category = category;
    }
}
