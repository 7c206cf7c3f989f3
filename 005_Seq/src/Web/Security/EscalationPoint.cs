namespace Seq.Web.Security;

/// <summary>
/// Marks the point where a privilege escalation is permitted or audited. The current user
/// must own the specified resource, or (in the case of entity creation) be granted sufficient privileges in
/// order to escalate.
/// </summary>
enum EscalationPoint
{
    /// <summary>
    /// The names match the Create, Update and Remove audit operations.
    /// </summary>
    Create,
    Update,
    Remove
}
