/*
 * Carries an event name, a language code and a localized event description as three UTF-8 strings
 * after the common Ota header. One constructor builds the message for sending and fixes its length
 * field through SetLength. The other parses the message from a buffer after the base class has
 * read the header. Serialize writes the fields in the same order the parsing constructor reads
 * them, so the two must be changed together.
 */
using System.Collections.Generic;
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Otaタイプ0c：PutMachineEventLocaleDefinitionRequest
    /// </summary>
    public class OtaPutMachineEventLocaleDefinitionRequest : OtaMessageBase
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
            var variableLength = OtaMessageFormatter.GetStringSize(EventName, LanguageCode, MachineEventLocaleDescription);

            // The length is the fixed part plus each string's UTF-8 size and one byte per string.
            // The fixed part is computed by GetThisLength on the first call and then cached in
            // staticLength for every instance of this class. For example, "Start", "en" and "Run"
            // add 6 + 3 + 4 = 13.
            this.messageLen = (UInt16)(staticLength + variableLength);
        }
        #endregion

        #region [Public プロパティ]
        /// <summary>
        /// EventName
        /// </summary>
        public string EventName { get; private set; }
        /// <summary>
        /// LanguageCode
        /// </summary>
        public string LanguageCode { get; private set; }
        /// <summary>
        /// MachineEventLocaleDescription
        /// </summary>
        public string MachineEventLocaleDescription { get; private set; }
        #endregion

        #region [コンストラクタ]
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="eventName">EventName</param>
        /// <param name="languageCode">LanguageCode</param>
        /// <param name="machineEventLocaleDescription">MachineEventLocaleDescription</param>
        public OtaPutMachineEventLocaleDefinitionRequest(string eventName, string languageCode, string machineEventLocaleDescription)
            : base(0x02, OtaMessageType.PutMachineEventLocaleDefinitionRequest)
        {
            // The strings must be set before the SetLength call below, which measures them. A null
            // string makes GetStringSize throw.
            this.EventName = eventName;
            this.LanguageCode = languageCode;
            this.MachineEventLocaleDescription = machineEventLocaleDescription;

            this.SetLength();
        }

        /// <summary>
        /// コンストラクタ
        /// 要素文字配列と要素文字列の長さから各値を設定する
        /// </summary>
        /// <param name="otaBytes">otaバイト配列</param>
        /// <param name="index">要素文字配列のインデックス</param>
        public OtaPutMachineEventLocaleDefinitionRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {

            // The base constructor has already moved index past the header, so these reads start
            // at the body. The strings are read in the order Serialize writes them.
            this.EventName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            this.LanguageCode = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            this.MachineEventLocaleDescription = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
        }
        #endregion

        #region [Public]
        /// <summary>
        /// メッセージクラスを送信バイト配列情報に格納する
        /// </summary>
        /// <param name="byteList">送信データクラス</param>
        public override void Serialize(List<byte> byteList)
        {
            // The header goes first, then the three strings in the order the parsing constructor
            // reads them back.
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, this.EventName);
            ProtocolUtils.AddToStream(byteList, this.LanguageCode);
            ProtocolUtils.AddToStream(byteList, this.MachineEventLocaleDescription);
        }
        #endregion
    }
}
