/*
 * Represents an anonymous function in the filter tree as parameter expressions plus a body, and
 * prints it in the filter language's lambda form.
 */
namespace Seq.Storage.Filters.Expressions
{
    using System.Linq;

    class FilterLambdaExpression : FilterExpression
    {
        readonly FilterParameterExpression[] _parameters;
        readonly FilterExpression _body;

        public FilterLambdaExpression(FilterParameterExpression[] parameters, FilterExpression body)
        {
            _parameters = parameters;
            _body = body;
        }

        public FilterParameterExpression[] Parameters { get { return _parameters; } }
        public FilterExpression Body { get { return _body; } }

        public override string ToString()
        {
            // With parameters x and y and body B this yields \($$x,$$y){B}, because each parameter
            // prints with its $$ prefix.
            return @"\(" + string.Join(",",  Parameters.Select(p => p.ToString())) + "){" + Body + "}";
        }
    }
}
