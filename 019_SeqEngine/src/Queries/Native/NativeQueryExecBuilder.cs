/*
 * Renders a procedure call as exec name(args) with comma-separated arguments; an empty argument
 * list still yields the empty parentheses.
 */
using System.Collections.Generic;
using System.Text;

namespace Seq.Engine.Queries.Native;
public class NativeQueryExecBuilder(string procedure) : NativeQueryBuilder
{
    public string Procedure { get; } = procedure;
    public List<string> Arguments { get; } = [];


    public override string ToString()
    {
        StringBuilder result = new(100);

        result.Append($"exec {Procedure}(");
        AppendCommaDelimitedElements(result, Arguments);
        result.Append(')');

        return result.ToString();
    }
}
