/*
 * Reads columns from a row's bytes in order: each TryGetColumn call decodes one column at the
 * current offset and advances it, and CountColumns walks a separate copy so the caller's position
 * does not move.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace Flare;

public ref struct Row {
    public Row(System.Span<byte> row) { _row = row; _offset = 0; }

    public int CountColumns() {
        var cloned = new Row(_row);
        int result = 0;
        while (cloned.TryGetColumn(out _)) { result = result + 1; }
        return result;
    }

    public bool TryGetColumn(out System.ReadOnlySpan<byte> column) {
        if (TryGetColumn(out int offsetInRow, out int length)) {
            column = _row.Slice(offsetInRow, length);
            return true;
        }
        else {
            column = default;
            return false;
        }
    }

    /// <summary>
    /// Each column begins with a one-byte type tag; a Null column has nothing after the tag, and a
    /// Data column follows it with a four-byte length in machine byte order and then that many
    /// bytes.
    /// </summary>
    public bool TryGetColumn(out int offsetInRow, out int length) {
        // Reaching the exact end of the row is the normal finish; a partial header left over
        // throws InvalidDataException instead.
        if (_offset == _row.Length) { offsetInRow = length = 0; return false; }

        int retreivalOffset = _offset;
        
        if (_row.Length - retreivalOffset < ColumnTypeSize) {
            throw new InvalidDataException("Column is not large enough to include the type.");
        }

        ColumnType type = (ColumnType) Unsafe.ReadUnaligned<byte>(ref _row[retreivalOffset]);
        retreivalOffset += ColumnTypeSize;

        switch (type) {
            case ColumnType.Null: {
                _offset = retreivalOffset;
                offsetInRow = _offset;
                length = 0;
                return true;
            }

            case ColumnType.Data: {
                if (_row.Length - retreivalOffset < ColumnLengthSize) {
                    throw new InvalidDataException("Column is not large enough to include the length prefix.");
                }
        
                uint columnLength = Unsafe.ReadUnaligned<uint>(ref _row[retreivalOffset]);
                retreivalOffset += ColumnLengthSize;

                // Example: at offset 0 with tag 3 and length 10, the data starts at offset 5 and
                // the next column at 15.
                _offset = (int) (retreivalOffset + columnLength);
                offsetInRow = retreivalOffset;
                length = (int) columnLength;
                return true;
            }

            default:
                throw new InvalidDataException($"Unsupported column type {type}.");
        }
    }

    private enum ColumnType : byte { Null = 1, Data = 3 };
    private const int ColumnTypeSize = sizeof(byte);
    private const int ColumnLengthSize = sizeof(Int32);
    private readonly System.Span<byte> _row;
    private int _offset;
}
