/*
 * Declares two internal attribute types that carry nullability flags. NullableAttribute holds an
 * array of flag bytes, and NullableContextAttribute holds a single flag. Each may appear at most
 * once per target and is not inherited.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Parameter |
        AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        /// <summary>
        /// Wraps the single byte in a one-element array, so both constructors expose NullableFlags
        /// in the same shape.
        /// </summary>
        public NullableAttribute(byte b)
        {
            NullableFlags = new[] {b};
        }

        /// <summary>
        /// Stores the array as given, with no length or null check.
        /// </summary>
        public NullableAttribute(byte[] bs)
        {
            NullableFlags = bs;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Method |
        AttributeTargets.Interface |
        AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Stores one flag byte for the whole class, struct, method, interface or delegate it
        /// marks.
        /// </summary>
        public NullableContextAttribute(byte b)
        {
            Flag = b;
        }
    }
}
