/*
 * Marks an audit operation constant with the sequence of events it produces.
 */
using System;

namespace Seq.Server.Features.Audit;

[AttributeUsage(AttributeTargets.Field)]
class AuditSequenceAttribute : Attribute
{
    public AuditEventSequence Type { get; }

    public AuditSequenceAttribute(AuditEventSequence type)
    {
        Type = type;
    }
}
