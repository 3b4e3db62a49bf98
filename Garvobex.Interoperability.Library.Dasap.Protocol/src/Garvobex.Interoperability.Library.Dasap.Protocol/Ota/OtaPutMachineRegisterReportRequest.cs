/*
 * Reports a machine timestamp and a set of MachineRegister entries, each of which measures and
 * serializes itself. On the wire the body is a RequestResponse flag, the DateTime, a UInt16
 * register count and then the registers in order. The sending constructor takes the count from the
 * array and treats null as zero registers. Serialize measures the body before writing the header,
 * so the length field is set from the bytes actually produced. ToString lists the public
 * properties of every register by reflection, for logging.
 */
using System.Collections.Generic;
using System;
using System.Reflection;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Otaタイプ0b：PutMachineRegisterReportRequest
    /// </summary>
    public class OtaPutMachineRegisterReportRequest : OtaMessageBase
    {

        #region [Private Field]
        /// <summary>
        /// 静的フィールドのサイズ
        /// </summary>
        protected static UInt16 staticLength = 0;
        #endregion

        #region [Protected]
        /// <summary>
        /// Length値を設定
        /// </summary>
        protected override void SetLength()
        {

            // 静的フィールドの合計サイズを算出する。
            if (staticLength == 0)
            {
                // MachineRegisterやString型位固定長フィールドのみを利用して算出する
                staticLength = this.GetThisLength();
            }

            // 可変個所のバイト配列長
           UInt16 variableLength = 0;
            // A null register array adds nothing. Otherwise each register's ByteLength is summed;
            // for example, registers of 5 and 7 bytes give 12.
            if (this.MachineRegisters != null)
            {
                foreach (var item in this.MachineRegisters)
                {
                    variableLength += item.ByteLength;
                }
            }

            // The final value is the fixed part, cached once per class, plus the sum of the
            // register sizes.
            this.messageLen = (UInt16)(staticLength + variableLength);
        }
        #endregion

        #region [Public プロパティ]
        /// <summary>
        /// MachineTimeStamp
        /// </summary>
        public DateTime MachineTimeStamp { get; private set; }
        /// <summary>
        /// MachineRegisterCount
        /// </summary>
        public UInt16 MachineRegisterCount { get; private set; }
        /// <summary>
        /// MachineRegisters
        /// </summary>
        public MachineRegister[] MachineRegisters { get; private set; }
        /// <summary>
        /// Written as the first field of the body, before the timestamp.
        /// </summary>
        public bool RequestResponse { get; private set; }
        #endregion

        #region [コンストラクタ]
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="requestResponse">RequestResponse</param>
        /// <param name="machineTimeStamp">MachineTimeStamp</param>
        /// <param name="machineRegisters">MachineRegisters</param>
        public OtaPutMachineRegisterReportRequest(bool requestResponse, DateTime machineTimeStamp, MachineRegister[] machineRegisters)
            : base(0x00, OtaMessageType.PutMachineRegisterReportRequest)
        {
            UInt16 registerSize = 0;
            // MachineRegisterCount follows the array length, or 0 for null, so it agrees with how
            // many registers Serialize writes.
            if (machineRegisters != null)
            {
                for (var i = 0; i < machineRegisters.Length; i++)
                {
                    registerSize += machineRegisters[i].ByteLength;
                }
                this.MachineRegisterCount = Convert.ToUInt16(machineRegisters.Length);

            }
            else
            {
                this.MachineRegisterCount = 0;
            }

            this.messageLen = (UInt16)(7 + registerSize);
            this.RequestResponse = requestResponse;
            this.MachineTimeStamp = machineTimeStamp;
            this.MachineRegisters = machineRegisters;

            // SetLength sets the length field from the cached fixed part plus the ByteLength sum
            // of the registers.
            this.SetLength();
        }

        /// <summary>
        /// コンストラクタ
        /// 要素文字配列と要素文字列の長さから各値を設定する
        /// </summary>
        /// <param name="otaBytes">otaバイト配列</param>
        /// <param name="index">要素文字配列のインデックス</param>
        public OtaPutMachineRegisterReportRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {

            // The header is already consumed, so the body is read in the order Serialize writes
            // it: flag, timestamp, then count.
            this.RequestResponse = ProtocolUtils.StreamToBool(otaBytes, ref index);
            this.MachineTimeStamp = ProtocolUtils.StreamToDateTime(otaBytes, ref index);
            this.MachineRegisterCount = ProtocolUtils.StreamToUInt16(otaBytes, ref index);

            // The count from the body sizes the array. Each MachineRegister constructor then moves
            // index past its own bytes, so the next register starts where the previous one ended.
            this.MachineRegisters = new MachineRegister[this.MachineRegisterCount];
            for (var i = 0; i < MachineRegisterCount; i++)
            {
                this.MachineRegisters[i] = new MachineRegister(otaBytes, ref index);
            }
        }
        #endregion

        #region [Public]
        public override void Serialize(List<byte> totalByteList)
        {
            // The body goes into a separate list first, so its byte count is known before the
            // header, which carries the length, is written. The 200 is only the list's initial
            // capacity.
            var byteList = new List<byte>(200);
            {
                ProtocolUtils.AddToStream(byteList, this.RequestResponse);
                ProtocolUtils.AddToStream(byteList, this.MachineTimeStamp);
                ProtocolUtils.AddToStream(byteList, this.MachineRegisterCount);
                if (this.MachineRegisters != null)
                {
                    foreach (var item in this.MachineRegisters)
                    {
                        item.Serialize(byteList);
                    }
                }
            }
            // The length field is set to the body size plus one; for example, a 9-byte body gives
            // 10. This replaces the value that SetLength computed.
            this.messageLen = (UInt16)(byteList.Count + 1);
            // The header is written with the updated length, and the body is appended right after
            // it.
            base.Serialize(totalByteList);
            totalByteList.AddRange(byteList);
        }

        /// <summary>
        /// Appends one section per register to the base text. A null register array leaves only the
        /// base text.
        /// </summary>
        public override string ToString()
        {
            var elementType = typeof(MachineRegister);
            var resultString = base.ToString();
            var i = 0;
            if (this.MachineRegisters != null)
            {
                foreach (var element in this.MachineRegisters)
                {
                    // Each section starts with the type name and position, such as
                    // "::MachineRegister[0]:", followed by that register's properties.
                    resultString += string.Format("::{0}[{1}]:", elementType.Name, i++);
                    foreach (PropertyInfo p in elementType.GetProperties())
                    {
                        // A property typed object[] is rendered by listing element.Values, giving
                        // for example ", X[, 1, 2]" for a property named X. Every other property
                        // is written as ", name = value" using Convert.ToString.
                        if (p.PropertyType.Equals(typeof(object[])))
                        {
                            resultString += string.Format(", {0}[", p.Name);
                            foreach (var value in element.Values)
                            {
                                resultString += string.Format(", {0}", Convert.ToString(value));
                            }
                            resultString += "]";
                        }
                        else
                        {
                            resultString += string.Format(", {0} = {1}", p.Name, Convert.ToString(p.GetValue(element, null)));
                        }
                    }
                }
            }
            return resultString;
        }
        #endregion
    }
}
