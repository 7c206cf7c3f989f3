/*
 * Settable holder for a task's name, interval, long-running and follower flags.
 */
namespace Seq.Tasks;

public class TaskMetadata
{
    public string Name { get; set; } = null!;

    public int MillisecondsInterval { get; set; }

    public bool IsLongRunning { get; set; }

    public bool RunsOnFollowers { get; set; }
}
