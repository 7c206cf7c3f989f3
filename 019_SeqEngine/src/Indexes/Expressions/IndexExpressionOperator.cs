namespace Seq.Engine.Indexes.Expressions;

/// <summary>
/// Binary operators available between index expression components.
/// </summary>
public enum IndexExpressionOperator
{
    /// <summary>
    /// Boolean AND operator, signified using &amp;.
    /// </summary>
    Intersect,

    /// <summary>
    /// Boolean OR operator, signified using &#124;.
    /// </summary>
    Union
}
