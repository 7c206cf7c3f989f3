using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Seq.Util.Text;

/// <summary>
/// Writes comma-separated rows: a cell holding a comma, quote or line break is quoted, with its
/// quotes doubled; values are written in the invariant culture, and nulls as empty cells.
/// </summary>
static class Csv
{
    public static void WriteRow(TextWriter writer, IEnumerable<object?> cells)
    {
        var first = true;
        foreach (var cell in cells)
        {
            if (!first)
                writer.Write(',');
            first = false;

            var text = cell switch
            {
                null => "",
                DateTime dt => dt.ToString("o", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => cell.ToString() ?? ""
            };

            if (text.AsSpan().IndexOfAny(",\"\r\n") >= 0)
                writer.Write("\"" + text.Replace("\"", "\"\"") + "\"");
            else
                writer.Write(text);
        }

        writer.Write("\r\n");
    }
}
