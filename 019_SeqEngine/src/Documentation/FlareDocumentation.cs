/*
 * Builds a markdown reference for the scalar functions and operators by reflecting over the public
 * static methods of `Operators` that carry `FunctionDocAttribute`. For each one, `SignatureOf`
 * renders a signature that serves as both the sort key and the level-2 heading. The entry then
 * gets a synopsis with one note on undefined results, a result type, an optional `ci` modifier
 * line and an optional example. Everything is written in order to the caller's `TextWriter`: a
 * title, an intro paragraph, then the sorted entries.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Flare.Documentation;
using Flare.Expressions.Compilation;

namespace Seq.Engine.Documentation;

/// <summary>
/// Access to Flare documentation.
/// </summary>
public static class FlareDocumentation
{
    static string SignatureOf(MethodBase method, FunctionDocAttribute attr)
    {
        // Parameters marked with `DefaultValueAttribute` are bracketed as optional, so parameters
        // `s`, `start` and a defaulted `length` give `s, start, [length]`.
        var args = method.GetParameters().Select(p => p.GetCustomAttribute<DefaultValueAttribute>() != null ? $"[{p.Name}]" : p.Name).ToList();
        if (attr.IsVariadic) args.Add("...");
        var sb = new StringWriter();
        // Operators are shown by their symbol rather than by method name, so the argument list
        // built above goes unused on this path.
        if (attr.Operator != null)
        {
            sb.RawMarkdown("Operator ");
            sb.Code(attr.Operator);
            // One-operand only!
            if (method.GetParameters().Length == 1)
                sb.RawMarkdown(" (prefix)");
        }
        else
        {
            // For example, a method `Substring` with the arguments above renders as the code span
            // `Substring(s, start, [length])`.
            sb.Code($"{method.Name}({string.Join(", ", args)})");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Generates markdown documentation for Flare in the specified <see cref="TextWriter"/> instance.
    /// </summary>
    /// <param name="doc">The writer to accept Flare documentation.</param>
    public static void GenerateScalarFunctionReference(TextWriter doc)
    {
        // Sorting on the rendered signature puts all operator entries together, because they share
        // the "Operator " prefix.
        var builtIns = typeof(Operators).GetMethods(BindingFlags.Static | BindingFlags.Public)
            .Select(m => (M: m, A: m.GetCustomAttribute<FunctionDocAttribute>()))
            .Where(m => m.A is not null)
            .Select(m => (m.M, m.A, S: SignatureOf(m.M, m.A)))
            .OrderBy(m => m.S);
        
        doc.Heading(1, "Simple functions and operators");
        doc.Paragraph("These built-in functions and operators work with individual values. See [Aggregate Functions](doc:aggregate-operators) for information on functions like `count()` and `distinct()` that work with sets of values.");
            
        foreach (var (method, attr, signature) in builtIns)
        {
            doc.Heading(2, signature);

            var numeric = method.GetCustomAttribute<NumericAttribute>() is not null;
            var numericComparable = method.GetCustomAttribute<NumericComparableAttribute>() is not null;
            var boolean = method.GetCustomAttribute<BooleanAttribute>() is not null;

            doc.Paragraph(w =>
            {
                w.RawMarkdown(attr.Synopsis);
                // The checks run in priority order and at most one note is written. A method with
                // both `AcceptNull` and `AcceptUndefined` (and none of the type attributes) gets
                // no note.
                if (numeric || numericComparable)
                    w.RawMarkdown(" If any argument is non-numeric, the result is undefined.");
                else if (boolean)
                    w.RawMarkdown(" If any argument is non-Boolean, the result is undefined.");
                else if (method.GetCustomAttribute<AcceptNullAttribute>() is null)
                    w.RawMarkdown(" If any argument is `null`, the result is undefined.");
                else if (method.GetCustomAttribute<AcceptUndefinedAttribute>() is null)
                    w.RawMarkdown(" If any argument is undefined, the result is undefined.");
            });

            doc.Paragraph(w =>
            {
                w.Bold("Result type:");
                w.RawMarkdown(" ");
                // An explicit `Returns` always wins. Otherwise `Numeric` gives number,
                // `NumericComparable` or `Boolean` gives bool, and anything else is shown as
                // italic "any".
                if (attr.Returns is not null)
                    w.Code(attr.Returns);
                else if (numeric)
                    w.Code("number");
                else if (numericComparable || boolean)
                    w.Code("bool");
                else
                    w.Italic(ww => ww.RawMarkdown("any"));

                if (attr.SupportsCIModifier)
                {
                    w.LineBreak();
                    w.Bold(ww =>
                    {
                        ww.RawMarkdown("Supports the ");
                        ww.Code("ci");
                        ww.RawMarkdown(" modifier?:");
                    });
                    w.RawMarkdown(" Yes");
                }
            });

            // The bold label and the code block are emitted only when the attribute supplies an
            // example.
            if (attr.Example is not null)
            {
                doc.Paragraph(w => w.Bold("Example"));
                doc.CodeBlock(attr.Example);
            }
        }
    }
}
