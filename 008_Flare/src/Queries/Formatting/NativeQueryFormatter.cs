/*
 * Builds the text of a native select query: the formatted column expressions joined by ", ", then
 * " from stream", then a where clause if a predicate is given. For example, columns formatting as
 * a and b with no predicate give "select a, b from stream".
 */
using System;
using System.Text;
using Flare.Events;
using Flare.Expressions.Formatting;

namespace Flare.Queries.Formatting
{
    internal static class NativeQueryFormatter
    {
        public static string ToProjection(ProjectionColumn[] columns, ProjectionPredicate? predicate = null)
        {
            if (columns is null) throw new ArgumentNullException(nameof(columns));

            var sb = new StringBuilder();
            sb.Append("select ");
            var first = true;
            foreach (var column in columns)
            {
                if (!first) sb.Append(", ");
                first = false;
                sb.Append(column.Value.FormatAsNativeQueryExpression());
            }

            sb.Append(" from stream");

            if (predicate != null)
            {
                sb.Append(" where ");
                sb.Append(predicate.Expression.FormatAsNativeQueryExpression());
            }

            return sb.ToString();
        }
    }
}
