using System;
using System.Text;

namespace Flare.Indexes {
  /// <summary>
  /// Formats a GUID as a hex string in the order used for index IDs.
  /// </summary>
  static class IndexId {
    public static unsafe void Format(StringBuilder stringBuilder, Guid indexId) {
      // Reads the GUID's 16 bytes in memory as two 64-bit words and prints the high word first,
      // each as 16 lower-case hex digits, 32 characters in all.
      var ptr = (ulong*) &indexId;
      var lower = *ptr;
      var upper = *(ptr + 1);

      // Format 16 bytes hexadecimal, left zero filled
      stringBuilder.AppendFormat("{0:x16}{1:x16}", upper, lower);
    }
  }
}
