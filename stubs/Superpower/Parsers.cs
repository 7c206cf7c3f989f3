// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Model;

namespace Superpower;

/// <summary>
/// Reads a value from the start of a span of text.
/// </summary>
public delegate Result<T> TextParser<T>(TextSpan input);

/// <summary>
/// Reads a value from the start of a list of tokens.
/// </summary>
public delegate TokenListParserResult<TKind, T> TokenListParser<TKind, T>(TokenList<TKind> input);
