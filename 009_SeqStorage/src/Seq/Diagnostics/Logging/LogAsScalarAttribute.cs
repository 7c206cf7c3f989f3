/*
 * Tags a class, but not its subclasses, so that its instances are logged as single scalar values.
 */
using System;

namespace Seq.Diagnostics.Logging
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class LogAsScalarAttribute : Attribute
    {
        public LogAsScalarAttribute()
        {
        }
    }
}
