/*
 * Marker attributes with no members, each allowed only on methods; they carry no data, so any
 * meaning comes from code that checks for them by reflection.
 */
using System;

namespace Seq.Storage.Filters.Compilation
{
    [AttributeUsage(AttributeTargets.Method)]
    class AcceptNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    class AcceptUndefinedAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    class BooleanAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    class NumericAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    class NumericComparableAttribute : Attribute
    {
    }
}
