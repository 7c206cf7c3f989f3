/*
 * Holds a property name, a format string and a rendered value as a mutable value type with no
 * behaviour of its own.
 */
namespace Flare.Storage.Formatting
{
    internal struct PropertyRendering
    {
        public string PropertyName
        {
            get;
            set;
        }

        public string Format
        {
            get;
            set;
        }

        public object Rendering
        {
            get;
            set;
        }
    }
}
