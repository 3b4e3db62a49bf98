/*
 * Turns byte buffers into typed Ota message objects, and message objects back into bytes.
 * Deserialize reads the message type from the header at the start position and hands the buffer to
 * the constructor of the matching message class. It then computes the next start position from the
 * header's length field, not from how far the constructor read. The array overload repeats this
 * until the buffer is used up or a message fails to parse. Serialize lets each message append
 * itself to one shared list. The size helpers are used by message classes to compute their length
 * field: fixed-width properties are measured through reflection and the TypeSizes table, and
 * strings by their UTF-8 byte counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    // Ota電文のシリアライズ・デシリアライズを行うクラス
    public class OtaMessageFormatter
    {
        #region [public fields]

        /// <summary>
        /// クラスタイプのバイト数定数
        /// </summary>
        public static readonly Dictionary<Type, int> TypeSizes = new Dictionary<Type, int>()
        {
            {typeof(Byte), 1},
            {typeof(Boolean), 1},
            {typeof(SByte), 1},
            {typeof(Int16), 2},
            {typeof(UInt16), 2},
            {typeof(Char), 2},
            {typeof(Int32), 4},
            {typeof(UInt32), 4},
            {typeof(Single), 4},
            {typeof(Int64), 8},
            {typeof(UInt64), 8},
            {typeof(Double), 8},
            {typeof(DateTime), 4}
        }
        ;

        #endregion

        #region [public method]

        /// <summary>
        /// 文字配列からOta電文を解析する
        /// </summary>
        /// <param name="otaBytes">文字配列</param>
        /// <param name="startIndex">文字配列の開始位置</param>
        /// <param name="otaMessage">返答用オブジェクト</param>
        /// <returns>読み込んだ配列の位置</returns>
        public static int Deserialize(byte[] otaBytes, int startIndex, out OtaMessageBase otaMessage)
        {
            // index is passed by reference to the message constructor, which advances it as it
            // reads. Its final value is replaced below by the position taken from the length
            // field.
            var index = startIndex;
            otaMessage = null;

             // The type is read from the header at startIndex before any parsing, so the switch
             // can pick the class whose constructor knows that layout. Every case constructor
             // starts reading at that same startIndex.
             var messageType = OtaMessageBase.GetMessageType(otaBytes, startIndex);
            switch (messageType)
            {
                case OtaMessageType.PutRegisterRequest:
                    otaMessage = new OtaPutRegisterRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutRegisterResponse:
                    otaMessage = new OtaPutRegisterResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.GetRegisterRequest:
                    otaMessage = new OtaGetRegisterRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.GetRegisterResponse:
                    otaMessage = new OtaGetRegisterResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.GetCmIdRequest:
                    otaMessage = new OtaGetCmIdRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.GetCmIdResponse:
                    otaMessage = new OtaGetCmIdResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineEventDefinitionRequest:
                    otaMessage = new OtaPutMachineEventDefinitionRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineEventDefinitionResponse:
                    otaMessage = new OtaPutMachineEventDefinitionResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterDefinitionRequest:
                    otaMessage = new OtaPutMachineRegisterDefinitionRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterDefinitionResponse:
                    otaMessage = new OtaPutMachineRegisterDefinitionResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterEnumDefinitionRequest:
                    otaMessage = new OtaPutMachineRegisterEnumDefinitionRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterEnumDefinitionResponse:
                    otaMessage = new OtaPutMachineRegisterEnumDefinitionResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterReportRequest:
                    otaMessage = new OtaPutMachineRegisterReportRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterReportResponse:
                    otaMessage = new OtaPutMachineRegisterReportResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineEventReportRequest:
                    otaMessage = new OtaPutMachineEventReportRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineEventReportResponse:
                    otaMessage = new OtaPutMachineEventReportResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.GetUtcDateTimeRequest:
                    otaMessage = new OtaGetUtcDateTimeRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.GetUtcDateTimeResponse:
                    otaMessage = new OtaGetUtcDateTimeResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.GetMachineRegisterRequest:
                    otaMessage = new OtaGetMachineRegisterRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.GetMachineRegisterResponse:
                    otaMessage = new OtaGetMachineRegisterResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterRequest:
                    otaMessage = new OtaPutMachineRegisterRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterResponse:
                    otaMessage = new OtaPutMachineRegisterResponse(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineEventLocaleDefinitionRequest:
                    otaMessage = new OtaPutMachineEventLocaleDefinitionRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineEventLocaleDefinitionResponse:
                    otaMessage = new OtaPutMachineEventLocaleDefinitionResponse(otaBytes, ref index);
                    break;

                case OtaMessageType.PutMachineRegisterLocalDefinitionRequest:
                    otaMessage = new OtaPutMachineRegisterLocalDefinitionRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterLocalDefinitionResponse:
                    otaMessage = new OtaPutMachineRegisterLocalDefinitionResponse(otaBytes, ref index);
                    break;

                case OtaMessageType.PutMachineRegisterLocaleEnumDefinitionRequest:
                    otaMessage = new OtaPutMachineRegisterLocaleEnumDefinitionRequest(otaBytes, ref index);
                    break;
                case OtaMessageType.PutMachineRegisterLocaleEnumDefinitionResponse:
                    otaMessage = new OtaPutMachineRegisterLocaleEnumDefinitionResponse(otaBytes, ref index);
                    break;

                // An unrecognized type is logged and then raised as an exception. The array
                // overload of Deserialize catches it, logs the buffer and stops parsing, keeping
                // the messages it read before this one.
                default:
                    //エラー
                    ApplicationLog.WriteError("Ota Message Type not supported: " + messageType.ToString());

                    if (startIndex + OtaMessageBase.GetMessageLen(otaBytes, startIndex) + 2 > 0)
                    {
                        index = startIndex + OtaMessageBase.GetMessageLen(otaBytes, startIndex) + 2;
                    }
                    else
                    {
                        index = otaBytes.Length;
                    }

                    throw new Exception("Ota Message Type not supported!");
            }
            // The next start is startIndex plus the header's length value plus 2, however many
            // bytes the constructor consumed. For example, a message at offset 10 with length 20
            // yields 32. The length field therefore counts every byte of the message except 2.
            index = startIndex + OtaMessageBase.GetMessageLen(otaBytes, startIndex) + 2;

            return index;
        }

        /// <summary>
        /// 文字配列からOta電文を解析する
        /// </summary>
        /// <param name="bytes">文字配列</param>
        /// <param name="otaMessage">返答用オブジェクト</param>
        /// <returns>読み込んだ配列の位置</returns>
        public static int Deserialize(byte[] bytes, out OtaMessageBase otaMessage)
        {
            // Parses one message starting at offset 0. Any bytes after that message are not read
            // by this overload; only the next start position is returned.
            return Deserialize(bytes, 0, out otaMessage);
        }
        /// <summary>
        /// 文字配列からOta電文を解析する
        /// </summary>
        /// <param name="otaBytes">文字配列</param>
        /// <param name="otaMessages">返答用Listオブジェクト</param>
        public static void Deserialize(byte[] otaBytes, out OtaMessageBase[] otaMessages)
        {
            //戻り値用リストオブジェクト
            var retLstOta = new List<OtaMessageBase>();

            //開始位置
            var index = 0;
            // Each pass parses one message and moves index to the start of the next. The loop ends
            // once index reaches or passes the end of the buffer.
            while (index < otaBytes.Length)
            {
                OtaMessageBase otaMessage = null;
                try
                {
                    index = OtaMessageFormatter.Deserialize(otaBytes, index, out otaMessage);
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // Thread aborts are passed on unchanged, so the general handler below does not
                    // log them as parse errors.
                    throw;
                }
                catch (Exception ex)
                {
                    // On any parse failure the whole buffer is logged in hex and parsing stops.
                    // Messages already added are still returned, and the remaining bytes are
                    // dropped.
                    ApplicationLog.WriteError("Deserialize exception!" + Environment.NewLine
                        + "Data: " + BitConverter.ToString(otaBytes), ex);
                    // セグメントが切れの最後まで分析すると死亡するので、
                    // 切れの途中に受けた期待しないメッセージを無視する。

                    otaMessage = null;

                    break;
                }
                // A returned position of 0 would restart parsing at the head of the buffer and
                // loop forever, so it ends the loop instead.
                if (index == 0)
                {
                    break;
                }
                retLstOta.Add(otaMessage);
            }

            otaMessages = retLstOta.ToArray();
        }

        /// <summary>
        /// Ota電文をバイト配列にシリアライズする
        /// </summary>
        /// <param name="otaMessages">Ota電文（可変長可）</param>
        /// <returns>シリアライズされたバイト配列</returns>
        public static byte[] Serialize(params OtaMessageBase[] otaMessages)
        {
            // All messages append to this one list in argument order, so the result is their
            // encodings back to back. That is the layout the array overload of Deserialize walks
            // through.
            var byteList = new List<byte>();

            for (int i = 0; i < otaMessages.Length; i++)
            {
                try
                {
                    otaMessages[i].Serialize(byteList);
                }
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A message that throws is logged, and the loop goes on with the next one. The
                    // result can therefore hold fewer complete messages than were passed.
                    ApplicationLog.WriteError("Serialize exception! message" + otaMessages[i].ToString(), ex);
                }

            }

            return byteList.ToArray();
        }



        #endregion


        #region [public static methods]
        /// <summary>
        /// Typeのバイト数を返す
        /// </summary>
        /// <param name="type">サイズを知りたいタイプ</param>
        /// <returns></returns>
        public static int GetSizeOfType(Type type)
        {
            // Check for Nullable Types. Primitive types can be nullable.
            if (TypeSizes.ContainsKey(type))
                return TypeSizes[type];

            // Types missing from TypeSizes are unwrapped first. A Nullable such as int? takes the
            // size of int, 4.
            if (type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(Nullable<>))
                return GetSizeOfType(Nullable.GetUnderlyingType(type));

            // An enum takes the width of its underlying type; for example, an enum declared over
            // byte counts 1.
            if (type.IsEnum)
                return GetSizeOfType(Enum.GetUnderlyingType(type));

            // Anything else, such as string, arrays or other structs, counts as 0 bytes.
            // Variable-length data must be measured separately, for example with GetStringSize.
            return 0;
        }

        /// <summary>
        /// 引数のオブジェクトの数値型プロパティの合計バイト数を返す
        /// </summary>
        /// <param name="obj">この数値プロパティの数だけ計算
        /// CODEからMESSAGE LENGTHバイト数までの合計
        /// </param>
        /// <returns></returns>
        public static UInt16 GetSizeOfStaticPropertiesFromObject(Object obj)
        {
            // Sums the sizes of the object's public value-type properties, leaving out MessageLen
            // and any Nullable property; reference types such as strings and arrays are skipped.
            // For example, an Int32 property and a DateTime property add up to 4 + 4 = 8, since
            // TypeSizes counts DateTime as 4. Struct types not in the table add 0.
            // Convert.ToUInt16 throws OverflowException if the total exceeds 65535.
            return Convert.ToUInt16(obj.GetType().GetProperties().Where(x =>
                x.Name != "MessageLen" &&
                x.PropertyType.IsValueType &&
                (!x.PropertyType.IsGenericType || x.PropertyType.GetGenericTypeDefinition() != typeof(Nullable<>))
                ).Sum(x => OtaMessageFormatter.GetSizeOfType(x.PropertyType)));
        }

        /// <summary>
        /// 引数の文字配列のバイト数を算出する
        /// </summary>
        /// <param name="properties">文字配列</param>
        /// <returns>文字配列のバイト数</returns>
        public static UInt16 GetStringSize(params String[] properties)
        {
            // Each string counts its UTF-8 byte count plus one extra byte; for example, "ab" and
            // "é" give 3 + 3 = 6. A null string makes GetByteCount throw ArgumentNullException,
            // and a total over 65535 makes Convert.ToUInt16 throw.
            return Convert.ToUInt16(properties.Sum(x => System.Text.Encoding.UTF8.GetByteCount(x) + 1));
        }

        #endregion


    }
}
