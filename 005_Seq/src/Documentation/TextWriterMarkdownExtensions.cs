/*
 * Markdown-writing helpers over TextWriter; content is given as a string or as a callback that
 * writes into the same writer, so helpers can nest. No content is escaped, so Markdown characters
 * in it pass through as markup.
 */
using System;
using System.IO;

namespace Seq.Documentation;

static class TextWriterMarkdownExtensions
{
    public static void Heading(this TextWriter w, int level, Action<TextWriter> write)
    {
        // Example: level 2 writes "## ", the content and a blank line; level 0 writes only a
        // leading space, and a negative level throws.
        var heading = new string('#', level);
        w.Write(heading + " ");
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
        w.Write("](");
        w.Write(target);
        w.Write(")");
    }
        
    public static void CodeBlock(this TextWriter w, string content, string lang = null)
    {
        w.Write("```");
        if (lang != null)
        {
            w.Write(lang);
        }
        w.WriteLine();
        // Trailing newlines are trimmed so the closing fence follows directly, without a blank
        // line inside the block.
        w.Write(content.TrimEnd('\r', '\n'));
        w.WriteLine();
        w.WriteLine("```");
        w.WriteLine();
    }

    public static void Paragraph(this TextWriter w, string content)
    {
        w.Paragraph(w1 => w1.Text(content));
    }
        
    public static void Paragraph(this TextWriter w, Action<TextWriter> write)
    {
        write(w);
        w.WriteLine();
        w.WriteLine();
    }

    public static void Bullet(this TextWriter w, Action<TextWriter> write)
    {
        w.Write(" * ");
        write(w);
        w.WriteLine();
    }

    public static void Italic(this TextWriter w, Action<TextWriter> write)
    {
        w.Write("_");
        write(w);
        // Italic, Bold and Code each add a trailing space after the closing marker, so consecutive
        // inline elements stay separated.
        w.Write("_ ");
    }
        
    public static void Bold(this TextWriter w, string content)
    {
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

    /// <summary>
    /// Writes the header row and a separator row with one "---" per heading; each later TableRow
    /// should supply the same number of cells.
    /// </summary>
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
        // The blank line ends the table so the text after it isn't read as another row.
        w.WriteLine();
    }
}
