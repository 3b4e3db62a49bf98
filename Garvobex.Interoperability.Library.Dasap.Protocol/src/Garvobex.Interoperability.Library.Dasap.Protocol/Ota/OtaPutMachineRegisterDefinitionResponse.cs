/*
 * Builds, parses and writes the reply to a machine register definition, which carries only a
 * one-byte execution status after the base header. Its length is the fixed length computed once
 * for the class.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaPutMachineRegisterDefinitionResponse : OtaMessageBase
    {
        /// <summary>
        /// Fixed length, computed once by GetThisLength and shared by all instances; zero means it
        /// has not been computed yet.
        /// </summary>
        protected static ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
                staticLength = GetThisLength();

            messageLen = staticLength;
        }

        public OtaExecutionStatusType ExecutionStatus { get; private set; }

        /// <summary>
        /// SetLength runs after the status is assigned, so messageLen is ready before Serialize is
        /// called.
        /// </summary>
        public OtaPutMachineRegisterDefinitionResponse(OtaExecutionStatusType executionStatus) : base(2, OtaMessageType.MachineRegister_DefinitionResponse)
        {
            ExecutionStatus = executionStatus;
            SetLength();
        }

        public OtaPutMachineRegisterDefinitionResponse(byte[] otaBytes, ref int index) : base(otaBytes, ref index)
        {
            ExecutionStatus = (OtaExecutionStatusType)ProtocolUtils.StreamToByte(otaBytes, ref index);
        }

        public override void Serialize(System.Collections.Generic.List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, (byte)ExecutionStatus);
        }
    }
}
