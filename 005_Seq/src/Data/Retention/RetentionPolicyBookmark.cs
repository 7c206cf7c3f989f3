/*
 * Records how far a retention policy has been applied and which index expression was in effect at
 * that time.
 */
namespace Seq.Data.Retention;

public class RetentionPolicyBookmark : Document
{
    public DateTime? AppliedUntil { get; set; }
    
    public string? AppliedIndexExpression { get; set; }

    public DateTime? GetLowerBound(string currentIndexExpression)
    {
        // A bookmark written under a different index expression gives no lower bound; for example,
        // changing from expression A to B makes this return null.
        if (AppliedIndexExpression != currentIndexExpression) return null;
        // An Unspecified kind is relabelled as UTC without shifting the clock value, which fits
        // the UTC-only rule in Update.
        return AppliedUntil?.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(AppliedUntil.Value, DateTimeKind.Utc) : AppliedUntil;
    }

    public void Update(string? appliedIndexExpression, DateTime? appliedUntil)
    {
        // Null is accepted, to clear the bound; a Local or Unspecified timestamp is rejected.
        if (appliedUntil.HasValue && appliedUntil.Value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("The bookmark timestamp must be UTC.", nameof(appliedUntil));
        
        AppliedIndexExpression = appliedIndexExpression;
        AppliedUntil = appliedUntil;
    }
}
