/*
 * The ping message: after the header it carries the sender's provider type, its ArtiqInstance name
 * and the time of its last pipe update, written and read in that same order.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class DasapPingBroadcastMessage : DasapMessageBase
    {
        /// <summary>
        /// The length is a fixed part plus the name's UTF-8 byte count; for a three-byte name it is
        /// 2 + 3 + 1 + 4 = 10. A null name makes GetByteCount throw before the base constructor
        /// runs.
        /// </summary>
        public DasapPingBroadcastMessage(ServiceProviderType serviceProviderType, string artiqInstance, DateTime lastPipeUpdate) :
            base((UInt16)(2 + System.Text.Encoding.UTF8.GetByteCount(artiqInstance) + 1 + 4), DasapMessageType.PingBroadcastMessage)
        {
            this.ServiceProviderType = serviceProviderType;
            this.ArtiqInstance = artiqInstance;
            this.LastPipeUpdate = lastPipeUpdate;
        }

        public DasapPingBroadcastMessage(Byte[] bytes, ref int index) : base(bytes, ref index)
        {
            this.ServiceProviderType = (ServiceProviderType)ProtocolUtils.StreamToByte(bytes, ref index);
            this.ArtiqInstance = ProtocolUtils.StreamToUtf8String(bytes, ref index);
            this.LastPipeUpdate = ProtocolUtils.StreamToDateTime(bytes, ref index);
        }

        /// <summary>
        /// Type of applictation, asking the question.
        /// </summary>
        public ServiceProviderType ServiceProviderType { get; private set; }
        
        /// <summary>
        /// Name of Artiq instance for recipient to reply to.
        /// </summary>
        public String ArtiqInstance { get; private set; }

        /// <summary>
        /// If there is no data in database, use DateTime.MinValue (i.e. All GetPipes).
        /// </summary>
        public DateTime LastPipeUpdate { get; private set; }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, (byte)ServiceProviderType);
            ProtocolUtils.AddToStream(byteList, ArtiqInstance);
            ProtocolUtils.AddToStream(byteList, LastPipeUpdate);
        }
    }
}
