/*
 * Carries a register name, a language code, a localized description and a localized unit as four
 * UTF-8 strings after the common Ota header. The sending constructor stores the strings and then
 * calls SetLength, which adds their sizes to a fixed part cached once per class. The parsing
 * constructor reads the strings back after the base class has consumed the header. It reads them
 * in exactly the order Serialize writes them, so any new field must be added to both at the same
 * position and to the GetStringSize call in SetLength.
 */
using System.Collections.Generic;
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Otaタイプ0d：PutMachineRegisterLocalDefinitionRequest
    /// </summary>
    public class OtaPutMachineRegisterLocalDefinitionRequest : OtaMessageBase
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
            var variableLength = OtaMessageFormatter.GetStringSize(MachineRegisterName, LanguageCode, RegisterLocaleDescription, RegisterLocaleUnit);

            // The length is the cached fixed part plus each string's UTF-8 size plus one. For
            // example, "Temp", "en", "Temperature" and "C" add 5 + 3 + 12 + 2 = 22. If any of the
            // four strings is null, GetStringSize throws.
            this.messageLen = (UInt16)(staticLength + variableLength);
        }
        #endregion

        #region [Public プロパティ]
        /// <summary>
        /// MachineRegisterName
        /// </summary>
        public string MachineRegisterName { get; private set; }
        /// <summary>
        /// LanguageCode
        /// </summary>
        public string LanguageCode { get; private set; }
        /// <summary>
        /// RegisterLocaleDescription
        /// </summary>
        public string RegisterLocaleDescription { get; private set; }
        /// <summary>
        /// RegisterLocaleUnit
        /// </summary>
        public string RegisterLocaleUnit { get; private set; }
        #endregion

        #region [コンストラクタ]
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="machineRegisterName">MachineRegisterName</param>
        /// <param name="languageCode">LanguageCode</param>
        /// <param name="registerLocaleDescription">RegisterLocaleDescription</param>
        /// <param name="registerLocaleUnit">RegisterLocaleUnit</param>
        public OtaPutMachineRegisterLocalDefinitionRequest(string machineRegisterName, string languageCode, string registerLocaleDescription, string registerLocaleUnit)
            : base(0x02, OtaMessageType.PutMachineRegisterLocalDefinitionRequest)
        {
            this.MachineRegisterName = machineRegisterName;
            this.LanguageCode = languageCode;
            this.RegisterLocaleDescription = registerLocaleDescription;
            this.RegisterLocaleUnit = registerLocaleUnit;

            // This must come after all four strings are assigned, because SetLength measures them.
            this.SetLength();
        }

        /// <summary>
        /// コンストラクタ
        /// 要素文字配列と要素文字列の長さから各値を設定する
        /// </summary>
        /// <param name="otaBytes">otaバイト配列</param>
        /// <param name="index">要素文字配列のインデックス</param>
        public OtaPutMachineRegisterLocalDefinitionRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {

            // The header was consumed by the base constructor, so index already points at the
            // first string of the body.
            this.MachineRegisterName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            this.LanguageCode = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            this.RegisterLocaleDescription = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            this.RegisterLocaleUnit = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
        }
        #endregion

        #region [Public]
        /// <summary>
        /// メッセージクラスを送信バイト配列情報に格納する
        /// </summary>
        /// <param name="byteList">送信データクラス</param>
        public override void Serialize(List<byte> byteList)
        {
            // The header is written first, then the strings in the same order the parsing
            // constructor reads them: name, language, description, unit.
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, this.MachineRegisterName);
            ProtocolUtils.AddToStream(byteList, this.LanguageCode);
            ProtocolUtils.AddToStream(byteList, this.RegisterLocaleDescription);
            ProtocolUtils.AddToStream(byteList, this.RegisterLocaleUnit);
        }

        #endregion
    }
}
