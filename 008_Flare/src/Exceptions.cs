using System;

namespace Flare
{
    /// <summary>
    /// An exception that indicates a user-remediable capacity problem.
    /// </summary>
    public class FlareCapacityException : Exception
    {
        /// <summary>
        /// The capacity and user exception types carry only a message and optional inner exception,
        /// so callers can tell them apart by type alone.
        /// </summary>
        public FlareCapacityException(string message) : base(message)
        {
        }

        public FlareCapacityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// An exception that indicates a user-remediable error.
    /// </summary>
    public class FlareUserException : Exception
    {
        public FlareUserException(string message) : base(message)
        {
        }

        public FlareUserException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
