using System;

namespace Flare
{
    /// <summary>
    /// An error raised by the event store that is not caused by the user's input.
    /// </summary>
    public class FlareException : Exception
    {
        public FlareException(string message) : base(message)
        {
        }

        public FlareException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
