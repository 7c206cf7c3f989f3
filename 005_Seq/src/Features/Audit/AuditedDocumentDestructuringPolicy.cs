/*
 * A Serilog destructuring policy that turns Document instances into structured log values built
 * from their public properties. Any other value is declined, so Serilog falls back to its other
 * policies.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Serilog.Core;
using Serilog.Events;
using Seq.Data;

namespace Seq.Features.Audit;

class AuditedDocumentDestructuringPolicy : IDestructuringPolicy
{
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, [NotNullWhen(true)] out LogEventPropertyValue? result)
    {
        if (value is not Document)
        {
            result = null;
            return false;
        }

        // A property is included only if it has both a public getter and a public setter and is
        // not marked obsolete. Each value is destructured with the flag set to true, so nested
        // objects also become structures.
        var structure = value.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p is { CanRead: true, CanWrite: true })
            .Where(p => p.GetGetMethod(true)!.IsPublic && p.GetSetMethod(true)!.IsPublic)
            .Where(p => p.GetCustomAttribute<ObsoleteAttribute>(true) == null)
            .Select(p =>
            {
                var v = p.GetValue(value);
                var val = propertyValueFactory.CreatePropertyValue(v, true);
                return new LogEventProperty(p.Name, val); });

        result = new StructureValue(structure);
        return true;
    }
}
