/*
 * A Serilog destructuring policy that logs instances of classes tagged with LogAsScalarAttribute
 * as scalar values and declines all other values.
 */
using System.Reflection;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Diagnostics.Logging.Policy
{
    public class AttributeDrivenDestructuringPolicy : IDestructuringPolicy
    {
        public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory
          , out LogEventPropertyValue result)
        {
            var t = value.GetType();
            // The lookup uses the runtime type, and the attribute is not inherited, so a subclass
            // of a tagged class returns false.
            if (t.GetCustomAttribute<LogAsScalarAttribute>() == null)
            {
                result = null;
                // Returning false lets Serilog fall back to other policies or its default
                // handling.
                return false;
            }
            result = new ScalarValue(value);
            return true;
        }
    }
}
