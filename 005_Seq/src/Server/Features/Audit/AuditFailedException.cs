/*
 * Exception type carrying a message and an optional underlying cause.
 */
using System;

namespace Seq.Server.Features.Audit;

class AuditFailedException : Exception
{
    /// <summary>
    /// Omitting innerException passes null to the base constructor.
    /// </summary>
    public AuditFailedException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}
