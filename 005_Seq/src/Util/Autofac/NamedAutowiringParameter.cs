/*
 * Restricts autowiring to one property. A value is offered only when the parameter belongs to a
 * property setter whose property name matches the given name, and it is then resolved as normal
 * autowiring does.
 */
using System;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Core.Activators.Reflection;

namespace Seq.Util.Autofac;

public class NamedAutowiringParameter : AutowiringParameter
{
    public NamedAutowiringParameter(string name)
    {
        Name = name;
    }

    string Name { get; }

    public override bool CanSupplyValue(ParameterInfo pi, IComponentContext context, out Func<object?>? valueProvider)
    {
        if (pi.TryGetDeclaringProperty(out var prop) && prop!.Name == Name)
            return base.CanSupplyValue(pi, context, out valueProvider);

        valueProvider = null;
        return false;
    }
}
