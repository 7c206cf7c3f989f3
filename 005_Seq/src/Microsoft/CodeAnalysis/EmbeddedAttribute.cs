/*
 * Declares an empty, sealed, internal attribute type named EmbeddedAttribute.
 */
#pragma warning disable S4487

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
