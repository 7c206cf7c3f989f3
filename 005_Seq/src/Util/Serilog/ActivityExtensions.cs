/*
 * Records an exception on an activity as an event named "exception", with the exception's full
 * ToString text as the stack-trace tag, and returns the same activity.
 */
using System.Diagnostics;

namespace Seq.Util.Serilog;

static class ActivityExtensions
{
    public static Activity AddException(this Activity activity, Exception exception)
    {
        var activityEvent = new ActivityEvent("exception", DateTimeOffset.Now, tags: new()
        {
            { "exception.stacktrace", exception.ToString() },
        });

        return activity.AddEvent(activityEvent);
    }
}
