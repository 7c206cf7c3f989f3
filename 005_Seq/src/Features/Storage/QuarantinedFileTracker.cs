/*
 * Raises a warning-level system status message while the data directory holds any files ending in
 * .quarantine. Update rescans the directory and stores the count, and TryGetSystemStatusMessage
 * reads only that stored count. The message therefore reflects the most recent Update call, not
 * the directory as it is right now, and it goes away only after the files are removed and Update
 * runs again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Seq.Diagnostics.Status;
using Serilog.Events;

namespace Seq.Features.Storage;

class QuarantinedFileTracker : ISystemStatusMessageProvider
{
    readonly string _dataFilePath;
    /// <summary>
    /// Marked volatile because Update and status reads can run on different threads, and each
    /// reader must see the latest count.
    /// </summary>
    volatile int _count;

    public QuarantinedFileTracker(string dataFilePath)
    {
        _dataFilePath = dataFilePath;
    }

    public void Update()
    {
        // Searches only the top level of the directory; files in subdirectories are not counted.
        _count = Directory.GetFiles(_dataFilePath, "*.quarantine").Count();
    }

    string ISystemStatusMessageProvider.Name => "File quarantine";

    public bool TryGetSystemStatusMessage([NotNullWhen(true)] out SystemStatusMessage? systemStatusMessage)
    {
        // A count of zero means nothing to report, so no message object is created.
        if (_count == 0)
        {
            systemStatusMessage = null;
            return false;
        }
        
        systemStatusMessage = new SystemStatusMessage(LogEventLevel.Warning,
            "The stream contains quarantined files (*.quarantine), indicating that a data corruption was detected. " +
            "These files should be copied from the server for analysis, and removed so that this message is dismissed.");
        return true;
    }
}
