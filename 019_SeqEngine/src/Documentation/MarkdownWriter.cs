/*
 * Writes Markdown straight to a TextWriter as calls arrive, with no buffering. Block methods such
 * as headings, paragraphs, code blocks and tables finish with a blank line. Inline methods take
 * callbacks so content can nest, such as code inside bold inside a paragraph. Output follows call
 * order exactly, so callers open and close structures themselves.
 */
namespace Seq.Engine.Documentation;

public class MarkdownWriter(TextWriter textWriter)
{
    public void Heading(int level, Action write)
    {
        // Level 2 writes "## " before the content.
        var prefix = new string('#', level);
        textWriter.Write(prefix + " ");
        write();
        textWriter.WriteLine();
        textWriter.WriteLine();
    }

    public void Heading(int level, string content) => Heading(level, () => Text(content));

    public void Anchor(Action content, string target)
    {
        textWriter.Write("[");
        content();
        textWriter.Write("](");
        textWriter.Write(target);
        textWriter.Write(")");
    }

    public void CodeBlock(string content, string? lang = null)
    {
        textWriter.Write("```");
        if (lang != null)
            textWriter.Write(lang);
        textWriter.WriteLine();
        // Trailing newlines are trimmed so the closing fence follows the last line with no empty
        // line inside the block.
        textWriter.Write(content.TrimEnd('\r', '\n'));
        textWriter.WriteLine();
        textWriter.WriteLine("```");
        textWriter.WriteLine();
    }

    public void Paragraph(string content) => Paragraph(() => Text(content));

    public void Paragraph(Action write)
    {
        write();
        textWriter.WriteLine();
        textWriter.WriteLine();
    }

    public void Bullet(Action write)
    {
        textWriter.Write(" * ");
        write();
        textWriter.WriteLine();
    }

    public void Italic(Action write)
    {
        textWriter.Write("_");
        write();
        // Inline markers add a space after the closing marker, so adjacent inline calls do not run
        // together.
        textWriter.Write("_ ");
    }

    public void Bold(string content) => Bold(() => Text(content));

    /// <summary>
    /// A trailing backslash forces a hard line break within the same paragraph.
    /// </summary>
    public void LineBreak() => textWriter.WriteLine("\\");

    public void Bold(Action write)
    {
        textWriter.Write("**");
        write();
        textWriter.Write("** ");
    }

    public void Code(string content) => textWriter.Write("`" + content + "` ");

    public void Text(string content) => textWriter.Write(content);

    public void BeginTable(params string[] headingCells)
    {
        textWriter.Write("|");
        foreach (var cell in headingCells)
            textWriter.Write(" " + cell + " |");
        textWriter.WriteLine();

        // Separator row with one --- cell per heading cell, and TableRow does not check its cell
        // count against this.
        textWriter.Write("|");
        foreach (var cell in headingCells)
            textWriter.Write(" --- |");
        textWriter.WriteLine();
    }

    public void TableRow(params Action[] writers)
    {
        textWriter.Write("|");
        foreach (var writer in writers)
        {
            textWriter.Write(" ");
            writer();
            textWriter.Write(" |");
        }
        textWriter.WriteLine();
    }

    public void EndTable() => textWriter.WriteLine();
}
