/*
 * Walks a row stored as columns, each a 4-byte unsigned length prefix in machine byte order
 * followed by that many bytes. Both TryGetColumn overloads advance one shared offset, so a Row is
 * read once, while CountColumns walks a fresh copy from the start and leaves this offset alone.
 */
using System.Runtime.CompilerServices;

namespace Flare.Native;

/// <summary>
/// Provides a non-allocating view of a collection result set row.
/// </summary>
public ref struct Row
{
    private readonly Span<byte> _row;
    private int _offset;

    public Row(Span<byte> row)
    {
        _row = row;
        _offset = 0;
    }

    /// <summary>
    /// Counts the columns in the row.
    /// </summary>
    public int CountColumns()
    {
        var copy = new Row(_row);
        int count = 0;
        while (copy.TryGetColumn(out _))
        {
            count += 1;
        }

        return count;
    }

    public bool TryGetColumn(out Span<byte> column)
    {
        // The walk ends only when the offset lands exactly on the row length.
        if (_offset == _row.Length)
        {
            column = default;
            return false;
        }

        if ((_row.Length - _offset) < 4)
        {
            throw new InvalidDataException("Column is not large enough to include the length prefix.");
        }

        var length = Unsafe.ReadUnaligned<uint>(ref _row[_offset]);

        var prefixEndIndex = _offset + 4;
        // For a prefix of 5 at offset 0, the column covers bytes 4 to 8 and the next prefix starts
        // at 9.
        var columnEndIndex = prefixEndIndex + (int)length;

        _offset = columnEndIndex;

        column = _row.Slice(prefixEndIndex, columnEndIndex - prefixEndIndex);

        return true;
    }

    /// <summary>
    /// Same walk as the other overload, but it reports the column's position within the row instead
    /// of a slice.
    /// </summary>
    public bool TryGetColumn(out int offsetInRow, out int length)
    {
        if (_offset == _row.Length)
        {
            offsetInRow = length = 0;
            return false;
        }

        if ((_row.Length - _offset) < 4)
        {
            throw new InvalidDataException("Column is not large enough to include the length prefix.");
        }

        var columnLength = Unsafe.ReadUnaligned<uint>(ref _row[_offset]);

        var prefixEndIndex = _offset + 4;
        var columnEndIndex = prefixEndIndex + (int)columnLength;

        _offset = columnEndIndex;

        offsetInRow = prefixEndIndex;
        length = (int)columnLength;
        return true;
    }
}
