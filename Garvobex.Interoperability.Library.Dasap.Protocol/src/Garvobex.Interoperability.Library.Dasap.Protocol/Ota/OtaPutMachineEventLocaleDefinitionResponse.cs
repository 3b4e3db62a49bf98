/*
 * Answers a locale event definition request with one execution-status byte after the common Ota
 * header. Its length field is only the fixed part, which GetThisLength computes once and which is
 * then kept in the class's static staticLength. The parsing constructor reads the status byte
 * right after the header, in the place where Serialize writes it.
 */
using System.Collections.Generic;
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Otaタイプ8c：PutMachineEventLocaleDefinitionResponse
    /// </summary>
    public class OtaPutMachineEventLocaleDefinitionResponse : OtaMessageBase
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

            // There is no variable part, so every instance of this class carries the same length
            // value once it is cached.
            this.messageLen = staticLength;
        }
        #endregion


        #region [Public プロパティ]
        /// <summary>
        /// ExecutionStatus
        /// </summary>
        public OtaExecutionStatusType ExecutionStatus { get; private set; }
        #endregion

        #region [コンストラクタ]
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="executionStatus">ExecutionStatus</param>
        public OtaPutMachineEventLocaleDefinitionResponse(OtaExecutionStatusType executionStatus)
            : base(0x02, OtaMessageType.PutMachineEventLocaleDefinitionResponse)
        {
            this.ExecutionStatus = executionStatus;

            // SetLength runs only after the status is stored. The parsing constructor does not
            // call it.
            this.SetLength();
        }

        /// <summary>
        /// コンストラクタ
        /// 要素文字配列と要素文字列の長さから各値を設定する
        /// </summary>
        /// <param name="otaBytes">otaバイト配列</param>
        /// <param name="index">要素文字配列のインデックス</param>
        public OtaPutMachineEventLocaleDefinitionResponse(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {

            // The byte is cast straight to the enum, so a value with no named member is still kept
            // as its number.
            this.ExecutionStatus = (OtaExecutionStatusType)ProtocolUtils.StreamToByte(otaBytes, ref index);
        }
        #endregion

        #region [Public]
        /// <summary>
        /// メッセージクラスを送信バイト配列情報に格納する
        /// </summary>
        /// <param name="byteList">送信データクラス</param>
        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            // The cast to byte makes the status take one byte on the wire, matching the single
            // StreamToByte read in the parsing constructor.
            ProtocolUtils.AddToStream(byteList, (byte)this.ExecutionStatus);
        }
        #endregion
    }
}
