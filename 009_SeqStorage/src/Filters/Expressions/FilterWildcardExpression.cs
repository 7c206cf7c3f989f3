/*
 * An element-index wildcard that prints Any as ? and any other value, Undefined included, as *,
 * the forms the parser reads inside brackets.
 */
namespace Seq.Storage.Filters.Expressions
{
    class FilterWildcardExpression : FilterExpression
    {
        readonly FilterWildcard _wildcard;

        public FilterWildcardExpression(FilterWildcard wildcard)
        {
            _wildcard = wildcard;
        }

        public FilterWildcard Wildcard { get { return _wildcard; } }

        public override string ToString()
        {
            return _wildcard == FilterWildcard.Any ? "?" : "*";
        }
    }
}
