/*
 * Bundles three flags, fixed at construction, that a QueryPlan carries as its executor settings.
 */
namespace Seq.Engine.Queries.Planner;

class ExecutorInstructions
{
    public bool IsBackground { get; }
    public bool ForceRemote { get; }
    public bool NoCache { get; }

    public ExecutorInstructions(bool isBackground, bool forceRemote, bool noCache)
    {
        IsBackground = isBackground;
        ForceRemote = forceRemote;
        NoCache = noCache;
    }
}
