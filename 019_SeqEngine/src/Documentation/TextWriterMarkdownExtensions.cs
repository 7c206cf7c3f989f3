/*
 * Writes Markdown to a TextWriter through extension methods, and the overloads that take an
 * Action<TextWriter> let callers nest elements, such as Bold inside a TableRow cell, all writing
 * straight into the same writer. Block helpers (Heading, Paragraph, CodeBlock) end with a blank
 * line so the next block stands apart, while inline helpers add no newline.
 */
using System;
using System.IO;

namespace Seq.Engine.Documentation;

static class TextWriterMarkdownExtensions
{
    public static void Heading(this TextWriter w, int level, Action<TextWriter> write)
    {
        // The level sets the number of hashes, so level 2 gives "## ", and no range check is made.
        string hashes = new string('#', level);
        w.Write(hashes + " ");
        write(w);
        w.WriteLine();
        w.WriteLine();
    }

    public static void Heading(this TextWriter w, int level, string content)
    {
        w.Heading(level, w1 => w1.Write(content));
    }

    public static void Anchor(this TextWriter w, Action<TextWriter> content, string target)
    {
        w.Write("[");
        content(w);
        w.Write("]");
        w.Write("(");
        w.Write(target);
        w.Write(")");
    }

    public static void CodeBlock(this TextWriter w, string content, string? lang = null)
    {
        w.Write("```");

        if (lang != null)
            w.Write(lang);

        w.WriteLine();
        // Trailing CR and LF are trimmed so the closing fence follows exactly one line break:
        // content "x\n\n" is written as x, a newline, then the fence.
        w.Write(content.TrimEnd('\r', '\n'));
        w.WriteLine();
        w.WriteLine("```");
        w.WriteLine();
    }

    public static void Paragraph(this TextWriter w, string content)
    {
        // The content is written as raw Markdown, with no escaping.
        w.Paragraph(w1 => w1.RawMarkdown(content));
    }

    public static void Paragraph(this TextWriter w, Action<TextWriter> write)
    {
        write(w);
        w.WriteLine();
        w.WriteLine();
    }

    public static void Italic(this TextWriter w, Action<TextWriter> write)
    {
        w.Write("_");
        write(w);
        w.Write("_ ");
    }

    public static void Bold(this TextWriter w, string content)
    {
        w.Bold(ww => ww.Write(content));
    }

    public static void LineBreak(this TextWriter w)
    {
        // A trailing backslash is the Markdown hard line break.
        w.WriteLine("\\");
    }

    public static void Bold(this TextWriter w, Action<TextWriter> write)
    {
        w.Write("**");
        write(w);
        w.Write("**");
    }

    public static void Code(this TextWriter w, string content)
    {
        // Like Italic, this appends a space after the closing marker.
        w.Write("`" + content + "` ");
    }

    public static void RawMarkdown(this TextWriter w, string content)
    {
        w.Write(content);
    }

    public static void BeginTable(this TextWriter w, params string[] headingCells)
    {
        w.Write("|");
        foreach (string cell in headingCells)
            w.Write(" " + cell + " |");

        w.WriteLine();

        w.Write("|");
        // The separator row writes one "--- |" per heading so its column count matches the header
        // row.
        foreach (string _ in headingCells)
            w.Write(" --- |");

        w.WriteLine();
    }

    public static void TableRow(this TextWriter w, params Action<TextWriter>[] writers)
    {
        w.Write("|");
        foreach (Action<TextWriter> writer in writers)
        {
            w.Write(" ");
            writer(w);
            w.Write(" |");
        }

        w.WriteLine();
    }

    public static void EndTable(this TextWriter w)
    {
        w.WriteLine();
    }
}
