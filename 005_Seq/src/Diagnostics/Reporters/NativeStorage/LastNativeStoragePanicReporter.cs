/*
 * Writes the last native storage panic recorded in the FFI result state. When no panic is
 * recorded, both Timestamp and Panic are written as null.
 */
using Result = Flare.Ffi.Result;
using Seq.Diagnostics.Reports;

namespace Seq.Diagnostics.Reporters.NativeStorage;

public class LastNativeStoragePanicReporter : IDiagnosticReporter
{
    public void Report(DiagnosticReport report)
    {
        using var section = report.BeginDataSection("Last Native Storage Panic");

        var panic = Result.LastResult.LastPanic;

        section.WriteData("Timestamp", panic?.Timestamp);
        section.WriteData("Panic", panic);
    }

    public int Order => 30;
}
