#nullable enable

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Required to compile with the latest language compiler with this non-framework runtime.
    /// </summary>
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
