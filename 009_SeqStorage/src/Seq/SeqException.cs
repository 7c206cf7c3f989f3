/*
 * Exception type for application errors, carrying a message and optionally the underlying
 * exception that caused it.
 */
using System;

    namespace Seq
    {
        public class SeqException : Exception
        {
            public SeqException(string message)
                : base(message)
            {
            }

            public SeqException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }
    }
