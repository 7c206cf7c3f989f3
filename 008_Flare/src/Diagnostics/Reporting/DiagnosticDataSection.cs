/*
 * Writes the labelled lines of one report section into the StringBuilder it is handed, which is
 * the report's shared body.
 */
using System.Text;

namespace Flare.Diagnostics.Reporting;

/// <summary>
/// A diagnostic report section of labelled values.
/// </summary>
public sealed class DiagnosticDataSection : IDisposable
{
    readonly StringBuilder _bodyBuilder;

    public DiagnosticDataSection(StringBuilder bodyBuilder)
    {
        _bodyBuilder = bodyBuilder ?? throw new ArgumentNullException(nameof(bodyBuilder));
    }

    public void WriteData(string key, object? value)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        // The key is left-aligned and padded to 30 characters, so values line up in a column.
        _bodyBuilder.AppendLine($"{key,-30}: {DiagnosticReport.FormatValue(value)}");
    }

    /// <summary>
    /// Dispose writes nothing, so ending a section adds no closing line.
    /// </summary>
    public void Dispose()
    {
    }
}
