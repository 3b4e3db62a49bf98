/*
 * Empty marker attribute; it carries no data or behaviour.
 */
#nullable enable

namespace Microsoft.CodeAnalysis
{
    sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
