/*
 * A key range built from a lower and an upper Bound, with an optional index expression that is
 * null when omitted.
 */
namespace Flare;

public struct Range {
    public Range(Bound lower, Bound upper, string? indexExpression = null) {
        _lower = lower;
        _upper = upper;
        _indexExpression = indexExpression;
    }
    
    public Bound Lower { get { return _lower; } }
    public Bound Upper { get { return _upper; } }
    public string? IndexExpression { get { return _indexExpression; } }

    private readonly Bound _lower;
    private readonly Bound _upper;
    private readonly string? _indexExpression;
}
