using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
#nullable enable

namespace Seq.Diagnostics.Reports;

/// <summary>
/// A diagnostic report segment that displays tabular values.
/// </summary>
public sealed class DiagnosticTableSection : IDisposable
{
    readonly StringBuilder _output;
    /// <summary>
    /// Fixed by the first row; while null the table is empty and Flush writes nothing.
    /// </summary>
    int? _columnCount;
    readonly List<string[]> _formattedRows = new List<string[]>();

    public DiagnosticTableSection(StringBuilder output)
    {
        _output = output;
    }
    
    /// <summary>
    /// Append a row of column values.
    /// </summary>
    /// <param name="columnValues">Column values to write.</param>
    /// <exception cref="ArgumentException">Thrown if a different number of columns are provided
    /// in each call to <see cref="WriteRow"/>.</exception>
    public void WriteRow(params object?[] columnValues)
    {
        // Cells are formatted now so widths can be measured at flush; a row whose column count
        // differs from the first throws and is not stored.
        var formattedCells = columnValues.Select(DiagnosticReport.FormatValue).ToArray();
        if (!_columnCount.HasValue)
        {
            _columnCount = formattedCells.Length;
        }
        else
        {
            if (_columnCount != formattedCells.Length)
                throw new ArgumentException("Column count within a single table should not vary.");
        }

        _formattedRows.Add(formattedCells);
    }

    public void Flush()
    {
        if (!_columnCount.HasValue)
            return;
        
        // Enumerate columns
        var columnWidths = Enumerable
            .Range(0, _columnCount.Value)
            .Select(i => _formattedRows.Max(r => r[i].Length))
            .ToArray();

        foreach (var formattedCells in _formattedRows)
        {
            var separator = "";
            for (var i = 0; i < columnWidths.Length; ++i)
            {
                _output.Append(separator);
                separator = " : ";
                var columnWidth = columnWidths[i];
                var cellValue = formattedCells[i];
                if (i == columnWidths.Length - 1)
                {
                    // There's no value to right-padding the final column
                    _output.Append(cellValue);
                }
                else
                {
                    // Pads non-final cells to the column width so the " : " separators line up;
                    // "ab" in a width-5 column becomes "ab   ".
                    _output.AppendFormat("{0,-" + columnWidth + "}", cellValue);
                }
            }
            _output.AppendLine();
        }
    }

    public void Dispose()
    {
        // Rows are buffered and only written here; Flush does not clear them, so each call writes
        // them again.
        Flush();
    }
}
