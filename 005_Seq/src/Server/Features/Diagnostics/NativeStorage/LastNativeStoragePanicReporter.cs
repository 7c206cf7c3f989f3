/*
 * Writes a data section with the timestamp and details of the last recorded native storage panic.
 */
using Flare.Ffi.Result;
using Seq.Server.Features.Diagnostics.Reporting;

namespace Seq.Server.Features.Diagnostics.NativeStorage;

public class LastNativeStoragePanicReporter : IDiagnosticReporter
{
    public void Report(DiagnosticReport report)
    {
        using var section = report.BeginDataSection("Last Native Storage Panic");
        var panic = LastResult.LastPanic;
        // With no panic recorded, both values are null and are formatted as "<null>".
        section.WriteData("Timestamp", panic?.Timestamp);
        section.WriteData("Panic", panic);
    }
    
    /// <summary>
    /// Lower than the interface default of 100.
    /// </summary>
    public int Order => 30;
}
