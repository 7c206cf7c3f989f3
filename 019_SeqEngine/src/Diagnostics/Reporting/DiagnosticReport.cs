using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Seq.Engine.Internal.OS;
#nullable enable

namespace Seq.Diagnostics.Reports;

/// <summary>
/// An assembled diagnostic report.
/// </summary>
public class DiagnosticReport
{
    /// <summary>
    /// Every section writes into this one builder, so content lands in write order; writing two
    /// sections at once would interleave their lines.
    /// </summary>
    readonly StringBuilder _sectionBodies = new StringBuilder();
    readonly List<string> _sectionNames = new List<string>();
    
    /// <summary>
    /// Section numbers are 1-based and follow call order, so they match the contents list printed
    /// by Complete.
    /// </summary>
    void BeginSection(string sectionName)
    {
        if (sectionName == null) throw new ArgumentNullException(nameof(sectionName));

        _sectionNames.Add(sectionName);

        _sectionBodies.AppendLine();
        _sectionBodies.AppendLine("====================");
        _sectionBodies.AppendLine($"{_sectionNames.Count}. {sectionName}");
        _sectionBodies.AppendLine("--------------------");
    }

    /// <summary>
    /// Begin a section in the diagnostic report using a <see cref="TextWriter"/> to write pre-formatted content.
    /// </summary>
    /// <param name="sectionName">The name of the section becoming part of the report.</param>
    /// <returns>A <see cref="TextWriter"/> to which formatted content can be written.</returns>
    public TextWriter BeginTextSection(string sectionName)
    {
        BeginSection(sectionName);
        // The writer appends straight into the shared builder; disposing it leaves what was
        // written in place.
        return new StringWriter(_sectionBodies);
    }

    /// <summary>
    /// Begin a section in the diagnostic report using a <see cref="DiagnosticDataSection"/> to write labelled data items.
    /// </summary>
    /// <param name="sectionName">The name of the section becoming part of the report.</param>
    /// <returns>A <see cref="DiagnosticDataSection"/>, to which labelled values can be written.</returns>
    public DiagnosticDataSection BeginDataSection(string sectionName)
    {
        BeginSection(sectionName);
        return new DiagnosticDataSection(_sectionBodies);
    }
    
    /// <summary>
    /// Begin a section in the diagnostic report using a <see cref="DiagnosticTableSection"/> to write tabular rows.
    /// </summary>
    /// <param name="sectionName">The name of the section becoming part of the report.</param>
    /// <returns>A <see cref="DiagnosticTableSection"/>, to which (column1, column2, ...) values can be written as rows.</returns>
    public DiagnosticTableSection BeginTableSection(string sectionName)
    {
        BeginSection(sectionName);
        return new DiagnosticTableSection(_sectionBodies);
    }
    
    /// <summary>
    /// Add text output from a process as a report section. Both stdout and stderr are captured.
    /// The section name is suffixed with the command, to help identify the requested operation.
    /// </summary>
    /// <param name="description">The descriptive name of the section in the report.</param>
    /// <param name="command">The command name.</param>
    public void AddOutputSection(string description, string command)
    {
        using var section = BeginTextSection($"{description} (`{command}`)");

        // Runs through cmd.exe with the command quoted after /c; stdout and stderr lines both go
        // to this section, in the order received.
        CaptiveProcess.Run("cmd.exe", $"/c \"{command}\"", section.WriteLine, section.WriteLine);
    }
    
    /// <summary>
    /// The integer case must come before IFormattable, since integers are IFormattable too; it adds
    /// thousands separators, e.g. 1234567 gives "1,234,567". Other formattable values use invariant
    /// default formatting, and arrays are comma-joined.
    /// </summary>
    public static string FormatValue(object? value)
        => value switch
        {
            null => "<null>",
            bool b => b ? "Yes" : "No",
            short or ushort or int or uint or long or ulong or decimal => ((IFormattable)value).ToString("##,0", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            Array a => string.Join(", ", a.Cast<object>()),
            _ => value.ToString()!
        };

    public void Complete(TextWriter output)
    {
        if (output == null) throw new ArgumentNullException(nameof(output));
        
        output.WriteLine("====================");
        // The "o" format gives a round-trip ISO 8601 UTC timestamp.
        output.WriteLine($"Seq Diagnostic Report {DateTime.UtcNow:o}");
        output.WriteLine("--------------------");
        for (var i = 0; i < _sectionNames.Count; ++i)
            output.WriteLine($" {i + 1}. {_sectionNames[i]}");

        // The contents list is written first; each body begins with the blank line and rule added
        // by BeginSection.
        output.Write(_sectionBodies);
        output.WriteLine();
        output.WriteLine("====================");
    }
}
