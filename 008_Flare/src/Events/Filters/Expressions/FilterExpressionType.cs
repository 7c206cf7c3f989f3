/*
 * Enumerations used to describe filter expression nodes, text comparison modes, and the two
 * wildcard forms, written `*` and `**`.
 */
namespace Flare.Events.Filters.Expressions
{
    enum FilterExpressionType
    {
        None,
        Call,
        Constant,
        Hash,
        Property,
        Text,
        Subproperty,
        Wildcard,
        Parameter,
        Lambda,
        Array
    }
    
    enum FilterTextMatching
    {
        Exact,
        Insensitive,
        RegularExpression,
        RegularExpressionInsensitive
    }

    enum FilterWildcard
    {
        Undefined,
        Any, // *
        All // **
    }
}
