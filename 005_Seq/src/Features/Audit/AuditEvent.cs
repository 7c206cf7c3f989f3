/*
 * Audit event kinds; AuditEventSequence repeats the first three: Record, Advise, Begin.
 */
namespace Seq.Features.Audit;

enum AuditEvent
{
    Record,
    Advise,
    Begin,
    Complete,
    Abandon,
    Fail,
}

enum AuditEventSequence
{
    Record,
    Advise,
    Begin
}
