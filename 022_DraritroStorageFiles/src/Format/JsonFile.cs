/*
 * Writes and replays the log. WriteFrameToDisk appends one serialized frame plus a newline, and
 * LoadFromDisk applies the lines in file order to one dictionary, so for any id the last frame
 * that sets or deletes it decides.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Draritro.Serialization;

namespace Draritro.Storage.Files.Format
{
    /// <summary>
    /// The log file: one frame per line, applied in order to rebuild the documents.
    /// </summary>
    internal static class JsonFile
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        public static Dictionary<string, JsonBlob> LoadFromDisk(string path)
        {
            var documents = new Dictionary<string, JsonBlob>();

            foreach (var line in File.ReadLines(path, Utf8))
            {
                // Blank lines are skipped, not parsed as frames.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var frame = DraritroSerializer.Deserialize<JsonFrame>(line);
                // A line that deserializes to null stops the whole load with JsonFrameException.
                if (frame == null)
                {
                    throw new JsonFrameException("The log holds an empty frame.");
                }

                frame.Apply(documents);
            }

            return documents;
        }

        /// <summary>
        /// Returns once the frame has reached the disk.
        /// </summary>
        public static void WriteFrameToDisk(string path, JsonFrame frame)
        {
            var line = Utf8.GetBytes(DraritroSerializer.Serialize(frame) + "\n");

            // FileShare.Read lets others read the log while this append is open, but not write to
            // it.
            using var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            file.Write(line, 0, line.Length);
            file.Flush(flushToDisk: true);
        }
    }
}
