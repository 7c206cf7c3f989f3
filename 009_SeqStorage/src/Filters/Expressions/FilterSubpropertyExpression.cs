/*
 * Represents access to a named member of another expression and renders it as receiver.name; the
 * name must not be null, but the receiver is stored without a check.
 */
namespace Seq.Storage.Filters.Expressions
{
    using System;

    class FilterSubpropertyExpression : FilterExpression
    {
        readonly string _propertyName;
        readonly FilterExpression _receiver;

        public FilterSubpropertyExpression(string propertyName, FilterExpression receiver)
        {
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));

            _propertyName = propertyName;
            _receiver = receiver;
        }

        public string PropertyName { get { return _propertyName; } }
        public FilterExpression Receiver { get { return _receiver; } }

        public override string ToString()
        {
            // The leading empty string makes a null receiver print as nothing, so the result is
            // .Name and no exception is thrown.
            return "" + _receiver + "." + PropertyName;
        }
    }
}
