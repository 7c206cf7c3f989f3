/*
 * Exception thrown when code reaches a branch that is asserted to be unreachable.
 */
namespace Seq.Util;

class UnreachableBranchException : NotSupportedException
{
    public UnreachableBranchException()
        : base("Attempt to execute a code path that is asserted to be unreachable.")
    {
    }
}
