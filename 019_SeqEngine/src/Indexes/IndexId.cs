/*
 * Reads the Guid's 16 bytes as two 64-bit integers and appends them as 32 zero-padded lowercase
 * hex digits, with the second integer written first.
 */
using System;
using System.Text;

namespace Seq.Engine.Indexes;

static class IndexId
{
    public static unsafe void Format( StringBuilder stringBuilder, Guid indexId )
    {
        var p = (ulong*) &indexId;

        var low = p[ 0 ];
        var high = p[ 1 ];

        stringBuilder.AppendFormat( "{0:x16}{1:x16}", high, low );
    }
}
