/*
 * Writes small pieces of Markdown straight to a TextWriter as extension methods. Block helpers
 * write their content and then end with a blank line. Inline helpers take either a string or a
 * callback that writes into the same writer. This lets callers nest inline pieces inside headings,
 * paragraphs, links and table cells.
 */
using System;
using System.IO;

namespace Seq.Server.Documentation;

static class TextWriterMarkdownExtensions
{
    public static void Heading(this TextWriter w, int level, string content)
    {
        Heading(w, level, w1 => w1.Write(content));
    }
    
    public static void Heading(this TextWriter w, int level, Action<TextWriter> write)
    {
        // The level sets the count of hash marks, so level 3 gives "### " followed by the content.
        var marker = new string('#', level);
        w.Write(marker + " ");
        write(w);
        w.WriteLine();
        w.WriteLine();
    }

    /// <summary>
    /// Produces "[content](target)"; the target is written as given, without escaping.
    /// </summary>
    public static void Anchor(this TextWriter w, Action<TextWriter> content, string target)
    {
        w.Write("[");
        content(w);
        w.Write("](");
        w.Write(target);
        w.Write(")");
    }

    public static void CodeBlock(this TextWriter w, string content, string? lang = null)
    {
        w.Write("```");
        if (lang != null)
            w.Write(lang);

        w.WriteLine();
        // Trailing CR and LF characters are trimmed, so the closing fence always comes right after
        // the last content line, with no blank line before it.
        w.Write(content.TrimEnd('\r', '\n'));
        w.WriteLine();
        w.WriteLine("```");
        w.WriteLine();
    }

    public static void Paragraph(this TextWriter w, string content)
    {
        Paragraph(w, w1 => Text(w1, content));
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
        // Bold, Code and Italic each add a trailing space, so "Seq version:" in bold followed by
        // the text 1.0 renders as "**Seq version:** 1.0".
        w.Write("**" + content + "** ");
    }

    public static void Code(this TextWriter w, string content)
    {
        w.Write("`" + content + "` ");
    }

    public static void Text(this TextWriter w, string content)
    {
        w.Write(content);
    }
    
    public static void BeginTable(this TextWriter w, params string[] headingCells)
    {
        w.Write("|");
        foreach (var cell in headingCells)
        {
            w.Write(" " + cell + " |");
        }
        w.WriteLine();
        
        w.Write("|");
        foreach (var _ in headingCells)
        {
            w.Write(" --- |");
        }
        w.WriteLine();
    }
    
    public static void TableRow(this TextWriter w, params Action<TextWriter>[] writers)
    {
        w.Write("|");
        foreach (var cell in writers)
        {
            w.Write(" ");
            cell(w);
            w.Write(" |");
        }
        w.WriteLine();
    }

    public static void EndTable(this TextWriter w)
    {
        // The blank line ends the table, so text written after it is not taken as another row.
        w.WriteLine();
    }
}
