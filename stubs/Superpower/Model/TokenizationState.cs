// Stand-in for the Superpower package, written from its callers in this repository.
namespace Superpower.Model;

/// <summary>
/// What a tokenizer has produced so far.
/// </summary>
public class TokenizationState<TKind>
{
    public Token<TKind>? Previous { get; set; }
}
