using System.Collections.Generic;
using LightningDB;

namespace Flare.Storage.Lmdb
{
    /// <summary>
    /// Cursor moves in the form the engine calls them, each true when the cursor is on a record
    /// afterwards, over the LightningDB cursor API.
    /// </summary>
    internal static class LightningCursorExtensions
    {
        extension(LightningCursor cursor)
        {
            public KeyValuePair<byte[], byte[]> Current
            {
                get
                {
                    var (_, key, value) = cursor.GetCurrent();
                    return new KeyValuePair<byte[], byte[]>(key.CopyToNewArray(), value.CopyToNewArray());
                }
            }

            public bool MoveNext() => cursor.Next().resultCode == MDBResultCode.Success;

            public bool MovePrev() => cursor.Previous().resultCode == MDBResultCode.Success;

            public bool MoveToFirst() => cursor.First().resultCode == MDBResultCode.Success;

            public bool MoveToLast() => cursor.Last().resultCode == MDBResultCode.Success;

            /// <summary>
            /// Positions on exactly <paramref name="key"/>.
            /// </summary>
            public bool MoveTo(byte[] key) => cursor.Set(key) == MDBResultCode.Success;

            /// <summary>
            /// Positions on the first key greater than or equal to <paramref name="key"/>.
            /// </summary>
            public bool MoveToFirstAfter(byte[] key) => cursor.SetRange(key) == MDBResultCode.Success;
        }
    }
}
