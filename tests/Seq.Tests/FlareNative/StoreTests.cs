/*
 * Checks that the native key-value store keeps committed writes after it is reopened, and drops a
 * writer disposed without Commit. It also checks that ranges are read in key order in both
 * directions.
 */
using System.Text;
using Flare.Native;
using Range = Flare.Native.Range;

namespace Seq.Tests.FlareNative;

public class StoreTests : IDisposable
{
    readonly string _path = Path.Combine(Path.GetTempPath(), "flare-" + Guid.NewGuid().ToString("n"));

    public void Dispose()
    {
        if (Directory.Exists(_path))
            Directory.Delete(_path, true);
    }

    [Fact]
    public void CommittedWritesAreReadBackInKeyOrderAfterReopening()
    {
        using (var store = Store.OpenStandalone(_path, false))
        {
            using (var writer = store.BeginWrite())
            {
                // Keys are put out of order, and reads return them sorted, so Key(10, 5) comes
                // first.
                writer.Put(new Key(20, 0), Encoding.UTF8.GetBytes("second"));
                writer.Put(new Key(10, 5), Encoding.UTF8.GetBytes("first, and longer than the first buffer"));
                writer.Put(new Key(30, 0), Encoding.UTF8.GetBytes("third"));
                writer.Commit();
            }

            // Disposing this writer without Commit drops its put, so key 40 never shows up in any
            // read.
            using (var uncommitted = store.BeginWrite())
                uncommitted.Put(new Key(40, 0), Encoding.UTF8.GetBytes("aborted"));

            Assert.Equal(["first, and longer than the first buffer", "second", "third"], ReadAll(store, Unbounded, Ordering.Forward));
        }

        using (var reopened = Store.OpenStandalone(_path, false))
        {
            Assert.Equal(["third", "second", "first, and longer than the first buffer"], ReadAll(reopened, Unbounded, Ordering.Backward));

            // An inclusive start at key 20 and an exclusive end at key 30 return only the value
            // stored at 20.
            var fromSecond = new Range(Bound.Inclusive(new Key(20, 0)), Bound.Exclusive(new Key(30, 0)));
            Assert.Equal(["second"], ReadAll(reopened, fromSecond, Ordering.Forward));
        }
    }

    static readonly Range Unbounded = new(Bound.Unbounded(), Bound.Unbounded());

    /// <summary>
    /// Reads every value in the range into a reused buffer. When a result says the buffer is too
    /// small, it is replaced with one of the required size and the read is tried again. The loop
    /// stops when the reader reports that it is done.
    /// </summary>
    static List<string> ReadAll(Store store, Range range, Ordering ordering)
    {
        var values = new List<string>();
        // 8 bytes is shorter than the longest stored value, so reading it forces the resize path.
        var buffer = new byte[8];
        using var reader = store.BeginRead(range, ordering);
        while (true)
        {
            var result = reader.TryReadNext(buffer);
            if (result.IsBufferTooSmall(out var required))
            {
                buffer = new byte[required];
                continue;
            }

            if (result.IsDone)
                return values;

            result.GetData(out _, out var value);
            values.Add(Encoding.UTF8.GetString(value));
        }
    }
}
