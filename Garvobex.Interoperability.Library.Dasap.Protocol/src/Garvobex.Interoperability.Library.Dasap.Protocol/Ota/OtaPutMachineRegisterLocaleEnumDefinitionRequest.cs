/*
 * Carries a register name, a language code and a list of localized enumeration entries after the
 * common Ota header; each entry is an Int16 value with a description. The sending constructor
 * stores the fields and takes EnumCount from the array length. SetLength then adds the string and
 * entry sizes to a fixed part cached per class. The parsing constructor reads the fields in the
 * order Serialize writes them: two strings, the UInt16 count, then that many value and description
 * pairs.
 */
using System.Collections.Generic;
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Otaタイプ0e：PutMachineRegisterLocaleEnumDefinitionRequest
    /// </summary>
    public class OtaPutMachineRegisterLocaleEnumDefinitionRequest : OtaMessageBase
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
            UInt16 descriptionLength = 0;
            // Each entry's Int16 value counts as 2 bytes, the Int16 width from TypeSizes.
            var shortSize = (UInt16)OtaMessageFormatter.GetSizeOfType(typeof(Int16));

            // A null Enumeration throws here. Each entry adds its description's UTF-8 size plus
            // one, and 2 bytes for its value.
            foreach (var enumration in this.Enumeration)
            {
                descriptionLength += OtaMessageFormatter.GetStringSize(enumration.Description);
                descriptionLength += shortSize;
            }

            // For example, the entries "On" and "Off" give (3 + 2) + (4 + 2) = 11, and a name "R1"
            // with language "en" adds 3 + 3 = 6. The length is then the fixed part plus 17.
            this.messageLen = (UInt16)(staticLength + descriptionLength + OtaMessageFormatter.GetStringSize(this.MachineRegisterName, this.LanguageCode));

        }
        #endregion

        #region [Public プロパティ]
        /// <summary>
        /// MachineRegisterName
        /// </summary>
        public String MachineRegisterName { get; private set; }
        /// <summary>
        /// LanguageCode
        /// </summary>
        public String LanguageCode { get; private set; }
        /// <summary>
        /// EnumCount
        /// </summary>
        public UInt16 EnumCount { get; private set; }
        /// <summary>
        /// Enumeration
        /// </summary>
        public EnumerationValue[] Enumeration { get; set; }
        #endregion

        #region [コンストラクタ]
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="machineRegisterName">MachineRegisterName</param>
        /// <param name="languageCode">LanguageCode</param>
        /// <param name="enumeration">Enumeration</param>
        public OtaPutMachineRegisterLocaleEnumDefinitionRequest(string machineRegisterName, string languageCode, EnumerationValue[] enumeration)
            : base(0x00, OtaMessageType.PutMachineRegisterLocaleEnumDefinitionRequest)
        {

            int messageLen = 0;
            messageLen += 1;
            messageLen += machineRegisterName.Length + 1;
            messageLen += 1;
            messageLen += 2;
            foreach (var item in enumeration)
            {
                messageLen += item.Description.Length + 3;
            }

            this.messageLen = Convert.ToUInt16(messageLen);
            this.MachineRegisterName = machineRegisterName;
            this.LanguageCode = languageCode;
            // EnumCount is taken from the array length, so it matches the number of pairs
            // Serialize writes.
            this.EnumCount = Convert.ToUInt16(enumeration.Length);
            this.Enumeration = enumeration;

            // SetLength sets the final length field from the cached fixed part, the two strings
            // and the entries.
            this.SetLength();
        }

        /// <summary>
        /// コンストラクタ
        /// 要素文字配列と要素文字列の長さから各値を設定する
        /// </summary>
        /// <param name="otaBytes">otaバイト配列</param>
        /// <param name="index">要素文字配列のインデックス</param>
        public OtaPutMachineRegisterLocaleEnumDefinitionRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {

            this.MachineRegisterName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            this.LanguageCode = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            // The count read from the body decides how many entries follow and sizes the array
            // before the loop fills it.
            this.EnumCount = ProtocolUtils.StreamToUInt16(otaBytes, ref index);
            this.Enumeration = new EnumerationValue[this.EnumCount];
            for (var i = 0; i < this.EnumCount; i++)
            {
                // Each entry is read as an Int16 value and then a UTF-8 description, the order
                // Serialize writes them in.
                Enumeration[i].value = ProtocolUtils.StreamToInt16(otaBytes, ref index);
                Enumeration[i].Description = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            }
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
            ProtocolUtils.AddToStream(byteList, this.MachineRegisterName);
            ProtocolUtils.AddToStream(byteList, this.LanguageCode);
            // The count is written before the entries so that the parsing constructor knows how
            // many pairs to read.
            ProtocolUtils.AddToStream(byteList, this.EnumCount);
            for (int i = 0; i < this.Enumeration.Length; i++)
            {
                ProtocolUtils.AddToStream(byteList, this.Enumeration[i].value);
                ProtocolUtils.AddToStream(byteList, this.Enumeration[i].Description);
            }
        }
        #endregion
    }
}
