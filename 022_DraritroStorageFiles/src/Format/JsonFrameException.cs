using System;

namespace Draritro.Storage.Files.Format
{
    /// <summary>
    ///     An exception that represents that something is rotten or unexpected in a json frame
    /// </summary>
    internal class JsonFrameException : Exception
    {
        /// <summary>
        /// Raised when a frame's content is not in the expected form.
        /// </summary>
        public JsonFrameException(string s) : base(s)
        {
        }
    }
}
