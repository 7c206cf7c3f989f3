/*
 * Declares two empty marker attributes that can be placed only on methods.
 */
using System;

namespace Flare.Expressions.Compilation;

[AttributeUsage(AttributeTargets.Method)]
internal class NumericAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Method)]
internal class NumericComparableAttribute : Attribute
{
}
