namespace Seq.Data.Shared;

/// <summary>
/// A lateral join in the `from` clause of an alert or chart query, for example
/// `lateral unnest(Items) as item`.
/// </summary>
public class CrossJoinLateral
{
    public string? SetFunctionCall { get; set; }
    public string? Alias { get; set; }
}
