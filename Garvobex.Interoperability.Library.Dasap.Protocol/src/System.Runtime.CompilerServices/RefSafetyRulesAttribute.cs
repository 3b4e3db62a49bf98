#nullable enable

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Required to compile with the latest language compiler with this non-framework runtime.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        /// <summary>
        /// The compiler applies this attribute to the module and passes in the version of the ref
        /// safety rules it used.
        /// </summary>
        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
}
