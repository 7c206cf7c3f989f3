namespace Seq.Features.Audit;

/// <summary>
/// Marks a class with the category name used for the structured audit events it produces.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class AuditEventCategoryAttribute : Attribute
{
    /// <summary>
    /// Construct an <see cref="AuditEventCategoryAttribute"/>.
    /// </summary>
    /// <param name="category">The category for structured audit events produced by this logger.</param>
    public AuditEventCategoryAttribute(string category)
    {
        Category = category;
    }

    /// <summary>
    /// The name of the category.
    /// </summary>
    public string Category { get; }
}
