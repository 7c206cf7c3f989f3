/*
 * Tags a field with the AuditEventSequence that its events follow.
 */
using System;

namespace Seq.Features.Audit;

[AttributeUsage(AttributeTargets.Field)]
class AuditSequenceAttribute(AuditEventSequence type) : Attribute
{
    public AuditEventSequence Type { get; } = type;
}
