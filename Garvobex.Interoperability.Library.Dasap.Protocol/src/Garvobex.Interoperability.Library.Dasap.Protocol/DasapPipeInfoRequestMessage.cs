/*
 * Carries pipe state between peers. After the header come the provider type, a UTC time, a sync
 * age, a 16-bit pipe count and each pipe's fields, in a fixed order that Serialize and the byte
 * constructor share. The protected constructor lets the response subclass reuse this layout under
 * its own message type.
 */
using Garvobex.Interoperability.Library.Dasap.Protocol;
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class DasapPipeInfoRequestMessage : DasapMessageBase
    {
        /// <summary>
        /// MessageLen starts at 12 and adds each pipe's ByteLength, summed as UInt16. UtcTime stays
        /// MinValue because Serialize writes the current time instead, and a null pipeInfos throws
        /// in the loop.
        /// </summary>
        public DasapPipeInfoRequestMessage(ServiceProviderType serviceProviderType, UInt32 gatewayTimeSyncAge, PipeInfo[] pipeInfos): base(0, DasapMessageType.PipeInfoRequest)
        {
            this.ServiceProviderType = serviceProviderType;
            this.UtcTime = DateTime.MinValue;
            this.GatewayTimeSyncAge = gatewayTimeSyncAge;
            UInt16 messageLen = 12;
            foreach (PipeInfo pi in pipeInfos)
            {
                messageLen += pi.ByteLength;
            }
            this.MessageLen = messageLen;

            this.Pipes = pipeInfos;
        }

        /// <summary>
        /// Same as the public constructor, but with the message type chosen by the caller.
        /// </summary>
        protected DasapPipeInfoRequestMessage(ServiceProviderType serviceProviderType, UInt32 gatewayTimeSyncAge, PipeInfo[] pipeInfos, DasapMessageType dasapMessageType) : base(0, dasapMessageType)
        {
            this.ServiceProviderType = serviceProviderType;
            this.UtcTime = DateTime.MinValue;
            this.GatewayTimeSyncAge = gatewayTimeSyncAge;
            UInt16 messageLen = 12;
            foreach (PipeInfo pi in pipeInfos)
            {
                messageLen += pi.ByteLength;
            }
            this.MessageLen = messageLen;

            this.Pipes = pipeInfos;
        }

        public DasapPipeInfoRequestMessage(byte[] bytes, ref int index) : base(bytes, ref index)
        {
            this.ServiceProviderType = (ServiceProviderType)ProtocolUtils.StreamToByte(bytes, ref index);
            this.UtcTime = ProtocolUtils.StreamToDateTime(bytes, ref index);
            this.GatewayTimeSyncAge = ProtocolUtils.StreamToUInt32(bytes, ref index);

            // Rejects a count larger than the bytes left, which is a coarse bound since each pipe
            // takes far more than one byte. With 10 bytes left, a count of 20 throws, and the
            // formatter turns that into a null message.
            int Count = ProtocolUtils.StreamToUInt16(bytes, ref index);
            if (Count > bytes.Length - index)
            {
                throw new ArgumentException("Pipe count exceeds the remaining message data.", nameof(bytes));
            }
            this.Pipes = new PipeInfo[Count];

            for (int i = 0; i < Count; i++)
            {
                Pipes[i] = new PipeInfo()
                {
                    FromCMID = ProtocolUtils.StreamToUInt64(bytes, ref index),
                    ToCMID = ProtocolUtils.StreamToUInt64(bytes, ref index),
                    SnSink = ProtocolUtils.StreamToUInt32(bytes, ref index),
                    Created = ProtocolUtils.StreamToDateTime(bytes, ref index),
                    LastChangedByOriginator = ProtocolUtils.StreamToDateTime(bytes, ref index),
                    MachineSerial = ProtocolUtils.StreamToUtf8String(bytes, ref index),
                    MachineName = ProtocolUtils.StreamToUtf8String(bytes, ref index),
                    MessageCount = ProtocolUtils.StreamToUInt16(bytes, ref index),
                };
            }
        }

        /// <summary>
        /// Type of applictation, asking the question.
        /// </summary>
        public ServiceProviderType ServiceProviderType { get; private set; }

        /// <summary>
        /// Designed for syncronizing time in disconnected gateway.
        /// </summary>
        public DateTime UtcTime { get; private set; }

        public UInt32 GatewayTimeSyncAge { get; private set; }

        public int PipeCount => this.Pipes.Length;

        public PipeInfo[] Pipes { get; private set; }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, (byte)ServiceProviderType);
            // Writes the time at serialization from TimeOffsetHandler, not the stored UtcTime, so
            // a message that is read and sent again carries the resender's time.
            ProtocolUtils.AddToStream(byteList, TimeOffsetHandler.UtcNow);
            ProtocolUtils.AddToStream(byteList, GatewayTimeSyncAge);
            // Convert.ToUInt16 throws OverflowException above 65535 pipes rather than writing a
            // wrapped count.
            ProtocolUtils.AddToStream(byteList, Convert.ToUInt16(Pipes.Length));
            foreach(PipeInfo pi in Pipes)
            {
                // This field order must match the byte constructor's object initializer, which
                // reads the fields in the same sequence.
                ProtocolUtils.AddToStream(byteList, pi.FromCMID);
                ProtocolUtils.AddToStream(byteList, pi.ToCMID);
                ProtocolUtils.AddToStream(byteList, pi.SnSink);
                ProtocolUtils.AddToStream(byteList, pi.Created);
                ProtocolUtils.AddToStream(byteList, pi.LastChangedByOriginator);
                ProtocolUtils.AddToStream(byteList, pi.MachineSerial);
                ProtocolUtils.AddToStream(byteList, pi.MachineName);
                ProtocolUtils.AddToStream(byteList, pi.MessageCount);
            }
        }


    }
}
