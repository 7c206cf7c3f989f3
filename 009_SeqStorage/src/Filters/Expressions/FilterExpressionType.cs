namespace Seq.Storage.Filters.Expressions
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
        Lambda
    }

    /// <summary>
    /// Simple is "text" as typed, Sensitive is @"text"; analysis turns them into Insensitive and
    /// Exact.
    /// </summary>
    enum FilterTextMatching
    {
        Simple,
        Sensitive,
        Exact,
        Insensitive,
        RegularExpression,
        RegularExpressionInsensitive
    }

    enum FilterWildcard
    {
        Undefined,
        Any, // ?
        All // *
    }
}
