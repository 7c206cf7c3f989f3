/*
 * Writes text files so that the bytes are flushed through to storage before the call returns.
 * SyncAllText creates or truncates a file and forces a disk flush. ReliableWrite builds on it: it
 * writes directly when the target is absent, and otherwise writes into a uniquely named temporary
 * file. That file is swapped in for the target, with a move/move fallback, and then the displaced
 * copy is deleted.
 */
using System.Text;
using Serilog;

namespace Seq.Util.IO;

static class FileExt
{
    /// <summary>
    /// Emits no byte order mark, so each file starts directly with its content.
    /// </summary>
    static readonly Encoding DefaultUtf8Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    // Per-File.WriteAllText but uses file streams to ensure that resulting writes are flushed to underlying
    // storage, in contrast to the runtime's implementation which appears to close the stream without explicit operation.
    public static void SyncAllText(string path, string contents) => SyncAllText(path, contents, DefaultUtf8Encoding);

    public static void SyncAllText(string path, string contents, Encoding encoding)
    {
        if (path == null)
            throw new ArgumentNullException(nameof(path));
        if (contents == null)
            throw new ArgumentNullException(nameof(contents));
        if (encoding == null)
            throw new ArgumentNullException(nameof(encoding));

        using var stream = File.Create(path);
        using var writer = new StreamWriter(stream, encoding);
        writer.Write(contents);
        // Pushes the writer's buffered characters into the stream first; otherwise the disk flush
        // below could run before the text reached the stream.
        writer.Flush();
        stream.Flush(flushToDisk: true);
    }

    public static void ReliableWrite(string filename, string content)
    {
        // Resolved before the try so the finally block has a directory path; a null directory name
        // falls back to the current directory.
        var directory = Path.GetFullPath(Path.GetDirectoryName(filename) ?? Environment.CurrentDirectory);
        try
        {
            if (!File.Exists(filename))
            {
                SyncAllText(filename, content);
            }
            else
            {
                var tmp = filename + $".{Guid.NewGuid():n}.temp";
                var bak = filename + $".{Guid.NewGuid():n}.back";

                SyncAllText(tmp, content);

                try
                {
                    File.Replace(tmp, filename, bak);
                }
                catch (IOException ioex)
                {
                    Log.Warning(ioex, "File replace operation on {Filename} failed; switching to alternative move/move strategy", filename);
                    File.Move(filename, bak);
                    File.Move(tmp, filename);
                }

                File.Delete(bak);
            }
        }
        finally
        {
            SyncDirectory(directory);
        }
    }

    public static void SyncDirectory(string path)
    {
        // libuv has an equivalent limitation for synchronising directories
    }
}
