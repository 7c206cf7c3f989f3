/*
 * Holds an immutable query (a key named now, search text, lower and upper bounds, an ordering and
 * an optional index expression) that Store.BeginQuery encodes as UTF-8 and hands to the native
 * query.
 */
namespace Flare.Native;

/// <summary>
/// Defines a query of a collection.
/// </summary>
public struct Query
{
    private readonly Key _now;
    private readonly string _text;
    private readonly Bound _lower;
    private readonly Bound _upper;
    private readonly Ordering _ordering;
    private readonly string? _indexExpression;

    public Query(
        Key now,
        string text,
        Bound lower,
        Bound upper,
        Ordering ordering,
        string? indexExpression = null)
    {
        _now = now;
        // Text is required, but a null index expression is allowed and is passed as a null pointer
        // with length zero.
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _lower = lower;
        _upper = upper;
        _ordering = ordering;
        _indexExpression = indexExpression;
    }

    public Key Now => _now;
    public string Text => _text;
    public Bound Lower => _lower;
    public Bound Upper => _upper;
    public Ordering Ordering => _ordering;
    public string? IndexExpression => _indexExpression;
}
