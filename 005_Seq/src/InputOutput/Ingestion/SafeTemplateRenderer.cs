/*
 * Renders Serilog message templates into a writer that stops storing text past a fixed character
 * count, so an oversized expansion ends in a BadRequestException instead of a huge string.
 * LimitedStringWriter counts every character offered to it, stored or not, and Render checks that
 * count only after the template has finished rendering.
 */
using Serilog.Events;
using Seq.Diagnostics.Ingestion;
using static Seq.Diagnostics.Ingestion.IngestionLog;
using Seq.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Seq.InputOutput.Ingestion;

public static class SafeTemplateRenderer
{
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 characters; output of exactly that length still succeeds,
    /// since only counts above it exceed the limit.
    /// </summary>
    const long TemplateRenderingAbsoluteCharacterLimit = 10 * 1024 * 1024;

    /// <summary>
    /// Define a safe string rendering wrapper around the inbuilt method.
    /// This will prevent an ability for a user to cause extremely large log messages, which can be used to effectively DOS the system.
    /// This is a replacement implementation for <see cref="MessageTemplate.Render(IReadOnlyDictionary{string,LogEventPropertyValue},IFormatProvider)"/>
    /// This version should be fully backward compatible with the default behaviors,
    /// but also provide safety in the even of a malicious user or bug. 
    /// </summary>
    public static string Render(MessageTemplate template, IReadOnlyDictionary<string, LogEventPropertyValue> properties, IFormatProvider formatProvider)
    {
        var writer = new LimitedStringWriter(TemplateRenderingAbsoluteCharacterLimit);
        // Rendering runs to the end even past the limit; overflowing characters are counted and
        // dropped, not stopped at.
        template.Render(properties, writer, formatProvider);
        if (writer.ExceededLimit)
        {
            Log.Error("Message template expansion exceeded the fixed limit imposed by this version.");
            // Checked before ToString, which would throw on an exceeded writer, so the caller gets
            // a bad-request error instead.
            throw new BadRequestException("Message template expansion limit exceeded.", HttpStatusCode.BadRequest);
        }
        return writer.ToString();

    }
    
    class LimitedStringWriter : TextWriter
    {
        readonly long _characterLimit;
        /// <summary>
        /// Includes dropped characters, so once the count passes the limit it stays past it.
        /// </summary>
        long _attempted;
        readonly StringWriter _inner = new();

        public LimitedStringWriter(long characterLimit)
        {
            _characterLimit = characterLimit;
        }
        
        public bool ExceededLimit => _attempted > _characterLimit;

        public override System.Text.Encoding Encoding => _inner.Encoding;

        public override void Write(char value)
        {
            ++_attempted;
            // A write that crosses the limit is dropped whole, not truncated: with limit 10 and 8
            // counted, writing "abcd" makes 12 and stores none of it.
            if (ExceededLimit) return;
            _inner.Write(value);
        }

        public override void Write(char[]? buffer, int index, int count)
        {
            _attempted += count;
            if (ExceededLimit) return;
            _inner.Write(buffer, index, count);
        }

        public override void Write(string? value)
        {
            // A null string counts as zero characters.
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
        /// The async overloads write synchronously to the in-memory writer and return an already
        /// completed task.
        /// </summary>
        public override Task WriteAsync(char value)
        {
            ++_attempted;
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
            // Throws rather than return partial text, so callers must check ExceededLimit first,
            // as Render does.
            if (ExceededLimit) throw new InvalidOperationException("The character limit was exceeded.");
            return _inner.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
