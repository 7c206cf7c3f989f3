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
    /// "text" is matched without regard to case and @"text" exactly; the second names of each are
    /// those the analysis uses.
    /// </summary>
    enum FilterTextMatching
    {
        Insensitive,
        Simple = Insensitive,
        Exact,
        Sensitive = Exact,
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
