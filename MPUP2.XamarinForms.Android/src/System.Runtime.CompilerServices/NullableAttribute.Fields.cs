/*
 * Declares NullableAttribute's flags, one nullability byte per part of an annotated type.
 */
#nullable enable

namespace System.Runtime.CompilerServices
{
    sealed partial class NullableAttribute
    {
        public readonly byte[] NullableFlags;
    }
}
