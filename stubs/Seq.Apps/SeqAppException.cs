// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): an app that can't be configured or run.
namespace Seq.Apps;

public class SeqAppException : Exception
{
    public SeqAppException(string message)
        : base(message)
    {
    }
}
