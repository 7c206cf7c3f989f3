/*
 * Records background-migration progress and turns it into a user-facing message and level.
 * StreamMigrator.ContinueBackgroundMigration reports each extent and the completion;
 * BeginningBackgroundMigration sets the mark shown in the messages.
 */
namespace Seq.Migration;

public class StreamMigrationStatus
{
    DateTime? _lowWaterMark;
    (int current, int total)? _currentOfTotal;
    bool _complete;

    public void BeginningBackgroundMigration(DateTime lowWaterMark)
    {
        _lowWaterMark = lowWaterMark;
    }

    public void BackgroundMigratingExtent(int current, int total)
    {
        _currentOfTotal = (current, total);
    }

    public void BackgroundMigrationComplete()
    {
        _complete = true;
    }

    /// <summary>
    /// Precedence runs as follows: completion first, then per-extent progress, then the start
    /// notice. With none of these recorded, the method returns false with null outputs.
    /// </summary>
    public bool TryGetStatus(out string? message, out string? level)
    {
        if (_complete)
        {
            // Completion reads as Information, because nothing is hidden any longer except until a
            // restart.
            message = $"Background storage migration is complete. Restart the Seq server process to load event data prior to {_lowWaterMark:o}.";
            level = "Information";
            return true;
        }
        
        if (_currentOfTotal != null)
        {
            var (current, total) = _currentOfTotal.Value;
            // Example: the call with current 2 and total 5 reads "extent 2 of 5".
            message = $"Migrating 7-day storage extent {current} of {total}. " +
                      $"Event data prior to {_lowWaterMark:o} will not be visible until " +
                      $"migration is complete and the Seq server process is restarted.";
            level = "Warning";
            return true;
        }

        if (_lowWaterMark != null)
        {
            message = $"Background storage migration is starting. " +
                      $"Event data prior to {_lowWaterMark:o} will not be visible until " +
                      $"migration is complete and the Seq server process is restarted.";
            level = "Warning";
            return true;
        }
        
        message = level = null;
        return false;
    }
}
