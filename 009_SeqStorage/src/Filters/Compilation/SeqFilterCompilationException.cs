/*
 * Exception for filter compilation failures, deriving from SeqException and passing its message
 * and optional inner exception straight to it.
 */
using System;

namespace Seq.Storage.Filters.Compilation
{
    public class SeqFilterCompilationException : SeqException
    {
        public SeqFilterCompilationException(string message)
            : base(message)
        {
        }

        public SeqFilterCompilationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
