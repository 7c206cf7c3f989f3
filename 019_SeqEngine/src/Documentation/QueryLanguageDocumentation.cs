/*
 * Reflects over the public static methods of Operators, keeps those that carry a
 * FunctionDocAttribute, and writes one Markdown section per method in order of its rendered
 * signature. Each section is a level-2 heading with the signature, a synopsis paragraph with at
 * most one note on undefined results, a result-type paragraph, and an optional example code block.
 * Signatures are rendered through a separate MarkdownWriter over a StringWriter, so they can be
 * sorted before anything is written.
 */
using System.ComponentModel;
using System.Reflection;
using Flare.Documentation;
using Flare.Expressions.Compilation;

namespace Seq.Engine.Documentation;

/// <summary>
/// Generates reference docs for the query language by introspecting the expression declaration types
/// and their <see cref="FunctionDocAttribute"/>s.
///
/// Builds on top of <see cref="MarkdownWriter"/> to handle the markdown formatting.
/// </summary>
public static class QueryLanguageDocumentation
{
    private static string SignatureOf(MethodBase method, FunctionDocAttribute attr)
    {
        var paramNames = method.GetParameters()
            .Select(a => (a.GetCustomAttribute<DefaultValueAttribute>() != null) ? $"[{a.Name}]" : a.Name!)
            .ToList()!;
        if (attr.IsVariadic) paramNames.Add("...");

        var str = new StringWriter();
        var doc = new MarkdownWriter(str);
        if (attr.Operator != null)
        {
            doc.Text("Operator ");
            doc.Code(attr.Operator);
            // Operators show only their symbol, and one with exactly one parameter is labelled
            // prefix.
            if (method.GetParameters().Length == 1)
                doc.Text(" (prefix)");
        }
        else
        {
            doc.Code($"{method.Name}({string.Join(", ", paramNames)})");
        }
        return str.ToString();
    }

    public static void GenerateScalarFunctionReference(MarkdownWriter doc)
    {
        var ops =
            typeof(Operators).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Select(m => (m, attr: m.GetCustomAttribute<FunctionDocAttribute>()))
            .Where(m => m.attr != null)
            .Select(m => (m.m, m.attr!, signature: SignatureOf(m.m, m.attr!)))
            .OrderBy(m => m.signature!);

        foreach (var (method, attr, signature) in ops)
        {
            doc.Heading(2, signature!);

            var numeric = method.GetCustomAttribute<NumericAttribute>() != null;
            var numericComparable = method.GetCustomAttribute<NumericComparableAttribute>() != null;
            var boolean = method.GetCustomAttribute<BooleanAttribute>() != null;
            doc.Paragraph(() =>
            {
                doc.Text(attr.Synopsis);
                // The checks run in this order and write at most one sentence, so a method with
                // both AcceptNull and AcceptUndefined gets none.
                if (numeric || numericComparable)
                    doc.Text(" If any argument is non-numeric, the result is undefined.");
                else if (boolean)
                    doc.Text(" If any argument is non-Boolean, the result is undefined.");
                else if (method.GetCustomAttribute<AcceptNullAttribute>() == null)
                    doc.Text(" If any argument is `null`, the result is undefined.");
                else if (method.GetCustomAttribute<AcceptUndefinedAttribute>() == null)
                    doc.Text(" If any argument is undefined, the result is undefined.");
            });
            doc.Paragraph(() =>
            {
                doc.Bold("Result type:");
                doc.Text(" ");
                // Precedence: an explicit Returns, then Numeric gives number, NumericComparable or
                // Boolean gives bool, and anything else gives italic any.
                if (attr.Returns != null) doc.Code(attr.Returns);
                else if (numeric) doc.Code("number");
                else if (numericComparable || boolean) doc.Code("bool");
                else doc.Italic(() => doc.Text("any"));

                if (attr.SupportsCIModifier)
                {
                    // The line break keeps the ci note inside the result-type paragraph.
                    doc.LineBreak();
                    doc.Bold(() =>
                    {
                        doc.Text("Supports the ");
                        doc.Code("ci");
                        doc.Text(" modifier?:");
                    });
                    doc.Text(" Yes");
                }
            });
            if (attr.Example != null)
            {
                doc.Paragraph(() => doc.Bold("Example"));
                // Written as a fence with no language tag.
                doc.CodeBlock(attr.Example);
            }
        }
    }
}
