/*
 * Declares five empty marker attributes for methods, two of which may also mark parameters; none
 * carries any data, so only whether an attribute is present can matter.
 */
using System;

namespace Flare.Expressions.Compilation;

[AttributeUsage(AttributeTargets.Method)]
internal class AcceptNullAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
internal class AcceptUndefinedAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
internal class BooleanAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
internal class SpecialAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
internal class DeferredAttribute : Attribute
{
}
