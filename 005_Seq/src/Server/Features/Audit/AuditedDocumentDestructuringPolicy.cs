/*
 * Expands Seq document objects in audit events into structures of their public, read-write,
 * non-obsolete properties. Any other value is declined, so Serilog's other rules apply.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Server.Features.Audit;

class AuditedDocumentDestructuringPolicy : IDestructuringPolicy
{
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, [NotNullWhen(true)] out LogEventPropertyValue result)
    {
        if (value is not Seq.Data.Document)
        {
            result = null!;
            return false;
        }

        // Passing true destructures nested values as well, so complex property values appear as
        // structures rather than strings.
        var structuredProperties =
            from p in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
            where p is { CanRead: true, CanWrite: true }
            where p.GetGetMethod(true)!.IsPublic && p.GetSetMethod(true)!.IsPublic
            where p.GetCustomAttribute<ObsoleteAttribute>(true) == null
            select new LogEventProperty(p.Name, propertyValueFactory.CreatePropertyValue(p.GetValue(value), true));

        result = new StructureValue(structuredProperties);
        return true;
    }
}
