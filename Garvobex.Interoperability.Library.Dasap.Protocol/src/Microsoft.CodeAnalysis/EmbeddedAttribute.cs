#nullable enable

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that a type is for compiler internal use only and cannot be referenced
    /// from user code.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
