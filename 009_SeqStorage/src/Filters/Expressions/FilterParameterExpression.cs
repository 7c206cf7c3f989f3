/*
 * Holds a lambda parameter reference by name and prints it with a $$ prefix, so parameter x
 * renders as $$x.
 */
namespace Seq.Storage.Filters.Expressions
{
    class FilterParameterExpression : FilterExpression
    {
        readonly string _parameterName;

        public FilterParameterExpression(string parameterName)
        {
            _parameterName = parameterName;
        }

        public string ParameterName { get { return _parameterName; } }

        public override string ToString()
        {
            return "$$" + ParameterName;
        }
    }
}
