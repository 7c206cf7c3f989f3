using System;
using System.Text;
#nullable enable

namespace Seq.Diagnostics.Reports;

/// <summary>
/// A diagnostic report segment that displays labelled values.
/// </summary>
public sealed class DiagnosticDataSection : IDisposable
{
    readonly StringBuilder _bodyBuilder;

    public DiagnosticDataSection(StringBuilder bodyBuilder)
    {
        _bodyBuilder = bodyBuilder ?? throw new ArgumentNullException(nameof(bodyBuilder));
    }
    
    /// <summary>
    /// Write a labelled value into the report.
    /// </summary>
    /// <param name="key">The label.</param>
    /// <param name="value">The value to format and write.</param>
    public void WriteData(string key, object? value)
    {
        // A null key is rejected, but a null value is allowed and printed as "<null>".
        if (key == null) throw new ArgumentNullException(nameof(key));
        
        var formattedValue = DiagnosticReport.FormatValue(value);
        // Left-aligns the label in 30 characters, e.g. "Timestamp" plus 21 spaces then ": ";
        // longer labels are not cut and push the value right.
        _bodyBuilder.AppendLine($"{key,-30}: {formattedValue}");
    }

    /// <summary>
    /// Write a labelled value, followed by its unit when one is given.
    /// </summary>
    public void WriteData(string key, object? value, string? unit)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));

        var formattedValue = DiagnosticReport.FormatValue(value);
        _bodyBuilder.AppendLine(string.IsNullOrEmpty(unit) ? $"{key,-30}: {formattedValue}" : $"{key,-30}: {formattedValue} {unit}");
    }

    public void Dispose()
    {
        // No-op, required to get the `using` pattern.
    }
}
