namespace Flare.Queries.Executor;

/// <summary>
/// High-priority queries may run in parallel; normal ones run serially.
/// </summary>
public enum QueryExecutionPriority
{
    Normal,
    High
}
