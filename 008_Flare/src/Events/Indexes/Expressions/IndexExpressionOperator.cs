/*
 * The two ways index expressions combine their results: intersection or union.
 */
namespace Flare.Events.Indexes.Expressions
{
    public enum IndexExpressionOperator
    {
        Intersect,
        Union
    }
}
