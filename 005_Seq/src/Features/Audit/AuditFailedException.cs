/*
 * Exception type that carries a message and, optionally, the exception that caused it.
 */
namespace Seq.Features.Audit;

class AuditFailedException : Exception
{
    public AuditFailedException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
