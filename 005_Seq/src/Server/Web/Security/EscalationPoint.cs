/*
 * Names three escalation points: creating, updating and removing.
 */
namespace Seq.Server.Web.Security;

enum EscalationPoint
{
    Create,
    Update,
    Remove
}
