using System.IO;
using System.Linq;
using Serilog.Parsing;

namespace Seq.InputOutput.Ingestion;

static class Padding
{
    /// <summary>
    /// Preallocated spaces cover widths up to 80 without allocating; wider padding falls back to a
    /// new string.
    /// </summary>
    static readonly char[] PaddingChars = Enumerable.Repeat(' ', 80).ToArray();

    public static void Apply(TextWriter output, string value, Alignment alignment)
    {
        // A dreadful, dreadful hack. Need to get rid of all this when we build message
        // templates from message templates. Or get the `Padding` helper made internal
        // upstream.

        if (value.Length >= alignment.Width)
        {
            output.Write(value);
            return;
        }

        var pad = alignment.Width - value.Length;
        // Left alignment writes the value before the spaces, right alignment after; "ab" at width
        // 5 left gives "ab   ".
        if (alignment.Direction == AlignmentDirection.Left)
            output.Write(value);
        if (pad <= PaddingChars.Length)
            output.Write(PaddingChars, 0, pad);
        else
            output.Write(new string(' ', pad));
        if (alignment.Direction == AlignmentDirection.Right)
            output.Write(value);
    }
}
