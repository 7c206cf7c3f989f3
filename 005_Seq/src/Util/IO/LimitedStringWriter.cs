/*
 * Collects written text in memory up to a character limit and counts every attempted character,
 * even after the limit is passed. Once the running count exceeds the limit, further writes are
 * dropped and ToString throws, so callers can check ExceededLimit first.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Seq.Util.IO;

class LimitedStringWriter : TextWriter
{
    readonly long _characterLimit;
    /// <summary>
    /// This count only grows, so once the limit is exceeded the writer stays exceeded; a count
    /// equal to the limit is still allowed.
    /// </summary>
    long _attempted;
    readonly StringWriter _inner = new();

    public LimitedStringWriter(long characterLimit)
    {
        _characterLimit = characterLimit;
    }

    public bool ExceededLimit => _attempted > _characterLimit;

    public override Encoding Encoding => _inner.Encoding;

    public override void Write(char value)
    {
        _attempted++;
        if (ExceededLimit) return;
        _inner.Write(value);
    }

    public override void Write(char[] buffer, int index, int count)
    {
        // A chunk that crosses the limit is dropped whole, not truncated: with limit 5, writing
        // "abc" then "def" brings the count to 6 and keeps only "abc".
        _attempted += count;
        if (ExceededLimit) return;
        _inner.Write(buffer, index, count);
    }

    public override void Write(string? value)
    {
        _attempted += value?.Length ?? 0;
        if (ExceededLimit) return;
        _inner.Write(value);
    }

    public override void Write(ReadOnlySpan<char> buffer)
    {
        _attempted += buffer.Length;
        if (ExceededLimit) return;
        _inner.Write(buffer);
    }

    /// <summary>
    /// The async overloads finish synchronously and return a completed task.
    /// </summary>
    public override Task WriteAsync(char value)
    {
        _attempted++;
        if (ExceededLimit) return Task.CompletedTask;
        _inner.Write(value);
        return Task.CompletedTask;
    }

    public override Task WriteAsync(char[] buffer, int index, int count)
    {
        _attempted += count;
        if (ExceededLimit) return Task.CompletedTask;
        _inner.Write(buffer, index, count);
        return Task.CompletedTask;
    }

    public override Task WriteAsync(string? value)
    {
        _attempted += value?.Length ?? 0;
        if (ExceededLimit) return Task.CompletedTask;
        _inner.Write(value);
        return Task.CompletedTask;
    }

    public override string ToString()
    {
        if (ExceededLimit)
            throw new InvalidOperationException("The character limit was exceeded.");

        return _inner.ToString();
    }

    protected override void Dispose(bool disposing)
    {
        _inner.Dispose();
        base.Dispose(disposing);
    }
}
