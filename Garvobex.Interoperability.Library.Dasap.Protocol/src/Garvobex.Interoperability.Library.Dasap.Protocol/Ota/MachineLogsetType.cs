namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Represents a logset configuration
    /// Play-back or Snapshot
    /// </summary>
    public struct MachineLogsetType
    {
        /// <summary>
        /// An array that has a Register Name
        /// Register Name example: DAS-AM-229/BoomPosition
        /// <example>RegisterNames = new string[1000]</example>
        /// </summary>
        public string[] RegisterNames;

        /// <summary>
        /// Allocates the array with every entry null until callers fill it in.
        /// </summary>
        public MachineLogsetType(int length)
        {
            // Setup RegisterNames array before usage
            RegisterNames = new string[length];
        }

        /// <summary>
        /// Stores the caller's array reference, so later changes to that array show through
        /// RegisterNames.
        /// </summary>
        public MachineLogsetType(string[] registerNames)
        {
            // Setup RegisterNames array before usage
            RegisterNames = registerNames;
        }
    }
}
