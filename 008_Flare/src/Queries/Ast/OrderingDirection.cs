/*
 * Sort direction of an ordering; Ascending is first, so it is the default.
 */
namespace Flare.Queries.Ast
{
    public enum OrderingDirection
    {
        Ascending,
        Descending
    }
}
