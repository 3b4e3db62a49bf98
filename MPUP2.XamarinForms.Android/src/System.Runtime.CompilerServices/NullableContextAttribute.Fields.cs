/*
 * Declares the default nullability flag applied within an annotated scope.
 */
#nullable enable

namespace System.Runtime.CompilerServices
{
    sealed partial class NullableContextAttribute
    {
        public readonly byte Flag;
    }
}
