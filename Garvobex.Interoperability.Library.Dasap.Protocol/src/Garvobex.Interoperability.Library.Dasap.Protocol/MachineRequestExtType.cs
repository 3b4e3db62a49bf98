namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// RegisterValue is a struct, so the constructor keeps its own copy. Only the Values array and
    /// the RegisterMetaInfo object remain shared with the caller.
    /// </summary>
    public class MachineRequestExtType
    {
        /// <summary>
        /// The request type - either ResyncSent (when provided by an ARTIQ service) or UpdateSent (when 
        /// provided by an EIP service)
        /// </summary>
        public MachineRegisterRequestType RequestType;
        /// <summary>
        /// Current value of the register
        /// </summary>
		public MachineRegisterValueType RegisterValue;
        /// <summary>
        /// Sequence number corresponding to an index of an array register... 
        /// </summary>
        public int SequenceNumber;

        /// <summary>
        /// Argument order is request type, then sequence number, then value.
        /// </summary>
        public MachineRequestExtType(MachineRegisterRequestType requestType, int seqNumber , MachineRegisterValueType registerValue)
        {            
            RequestType = requestType;
            RegisterValue = registerValue;
            SequenceNumber = seqNumber;
        }
    }
}
