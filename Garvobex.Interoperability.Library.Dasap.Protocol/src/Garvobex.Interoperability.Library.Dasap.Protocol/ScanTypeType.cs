using System;
using System.Reflection;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// One place in an object tree visited by the BinaryObjectStreamer.
    /// </summary>
    public struct ScanTypeType
    {
        /// <summary>
        /// As a struct it is copied on assignment; changing a copy leaves the original unchanged.
        /// </summary>
        public FieldInfo fieldInfo;
        public object containingObj;
        public int index;
        public Type type;
    }
}
