/*
 * Represents a reference to an event property, printing it back in filter syntax that is either
 * bare, @-prefixed or an escaped indexer.
 */
namespace Seq.Storage.Filters.Expressions
{
    using System;
    using Seq.Storage.Queries;

    class FilterPropertyExpression : FilterExpression
    {
        readonly string _propertyName;
        readonly bool _isBuiltIn;
        readonly bool _requiresEscape;

        public FilterPropertyExpression(string propertyName, bool isBuiltIn = false)
        {
            if (propertyName == null)
                throw new ArgumentNullException(nameof(propertyName));
            _propertyName = propertyName;
            _isBuiltIn = isBuiltIn;
            // Validity is decided once here, so ToString needs no further checks.
            _requiresEscape = !SqlLanguage.IsValidPropertyName(propertyName);
        }

        public string PropertyName => _propertyName;

        public bool IsBuiltIn => _isBuiltIn;

        public override string ToString()
        {
            // Escaping takes precedence over the built-in flag, so a built-in name that needs
            // escaping still prints in this indexer form, without a bare @ prefix.
            if (_requiresEscape)
                return $"@Properties['{SqlLanguage.EscapeStringContent(PropertyName)}']";

            return (_isBuiltIn ? "@" : "") + PropertyName;
        }
    }
}
