/*
 * Builds a plain-text diagnostic report in one StringBuilder. Each BeginDataSection call appends a
 * numbered header and returns a section that writes into the same builder.
 */
using System.Globalization;
using System.Text;

namespace Flare.Diagnostics.Reporting;

/// <summary>
/// A diagnostic report assembled from numbered sections.
/// </summary>
public class DiagnosticReport
{
    readonly StringBuilder _sectionBodies = new();
    int _sectionCount;

    public DiagnosticDataSection BeginDataSection(string sectionName)
    {
        if (sectionName == null) throw new ArgumentNullException(nameof(sectionName));
        // Numbering starts at 1 for the first section.
        _sectionCount++;
        _sectionBodies.AppendLine();
        _sectionBodies.AppendLine("====================");
        _sectionBodies.AppendLine($"{_sectionCount}. {sectionName}");
        _sectionBodies.AppendLine("--------------------");
        // Sections share the body, so lines written through an earlier section after a later one
        // begins appear under the later header.
        return new DiagnosticDataSection(_sectionBodies);
    }

    /// <summary>
    /// IFormattable values such as numbers and dates use the invariant culture, so reports read the
    /// same on every machine.
    /// </summary>
    internal static string FormatValue(object? value) => value switch
    {
        null => "<null>",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "<null>"
    };

    public override string ToString() => _sectionBodies.ToString();
}
