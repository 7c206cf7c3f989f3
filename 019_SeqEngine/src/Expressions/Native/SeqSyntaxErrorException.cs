/*
 * A SeqUserException subtype whose sole constructor passes its message straight to the base.
 */
#pragma warning disable 1591

namespace Seq.Engine.Expressions.Native
{
    public class SeqSyntaxErrorException : SeqUserException
    {
        public SeqSyntaxErrorException(string message)
            : base(message)
        {
        }
    }
}
