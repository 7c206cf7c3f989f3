/*
 * Declares an empty marker attribute that can be applied only to methods.
 */
using System;

namespace Flare.Events.Filters.Compilation;

[AttributeUsage(AttributeTargets.Method)]
internal class NumericAttribute : Attribute
{
}
