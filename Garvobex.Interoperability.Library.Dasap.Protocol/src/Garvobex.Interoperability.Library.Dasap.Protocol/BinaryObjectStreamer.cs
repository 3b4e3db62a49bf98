/*
 * Serializes the public fields of an object graph into a byte buffer, and rebuilds an object of a
 * given type from such a buffer, using one depth-first walk for both directions.
 * TraverseObjectTree yields a position record for every field, array header and array element.
 * ToNetwork turns each record into bytes, while ToHost reads bytes and stores them back at that
 * position. The walk reads an array or sub-object reference only after yielding its header, so
 * ToHost can install a new array or instance at the header and the walk then descends into it.
 * Length prefixes, fixed arrays, string termination and variant records are controlled by
 * ArrayRepAttribute, StringRepAttribute, VariantTag and VariantRecord on fields. Primitive
 * encoding covers only int, uint, short, ushort, byte and float.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Translation of object tree structures from class/struct to binary data arrays and vs. 
    /// The object tree may span references but on the other hand no recursive definitions are allowed.
    /// The translation will follow all objects down through the tree and transfer primitive types in linear sequence.
    /// Strings will be transferred with a 32 bit preceding size value.
    /// Primitive arrays will be transfered with a 32 bit preceding length value.
    /// To generate a defined memory layout add [FieldOffset(n)] before all member/value fields. Default alignment is f.ex [StructLayout(LayoutKind.Sequential, Pack = 1)]
    /// </summary>
    public class BinaryObjectStreamer
    {
        const bool _toLittleEndian = true;

        #region Tree scanning
        /// <summary>
        /// Lazily walks an object depth first. Each yielded record carries the field (null for
        /// array elements), the object or array that owns the value, the element index (-1 for
        /// fields) and the static type. Value-type fields are leaves, so the fields inside a struct
        /// are not walked. Example: a class with int A and int[] B holding two ints yields A, then
        /// the B header, then B[0] and B[1].
        /// </summary>
        public static IEnumerable TraverseObjectTree(object obj)
        {
            ScanTypeType stt;

            // GetFields without binding flags returns public fields, static ones included.
            // Non-public fields are therefore never sent or read, and a public static field is
            // walked like any other.
            FieldInfo[] fieldInfos = obj.GetType().GetFields(); // fields will be traversed in the same order as defined in the class/struct-code
            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                var fieldType = fieldInfo.FieldType;
                if (fieldType.IsValueType)
                {
                    stt.fieldInfo = fieldInfo;
                    stt.containingObj = obj;
                    stt.index = -1;
                    stt.type = fieldInfo.FieldType;
                    yield return stt;
                }
                else if (fieldType.IsArray)
                {
                    stt.fieldInfo = fieldInfo;
                    stt.type = fieldInfo.FieldType;
                    stt.containingObj = obj;
                    stt.index = -1;
                    yield return stt; //array object first

                    // The array is fetched only after its header has been yielded. If a consumer
                    // replaces the field while handling the header, as ToHost does, the walk
                    // visits the new array.
                    Array valueArray = fieldInfo.GetValue(obj) as Array; // get array header
                    Type elementType = fieldType.GetElementType();
                    // Element records have no FieldInfo and use the array as containingObj;
                    // consumers tell elements from fields by checking whether containingObj is an
                    // array.
                    stt.fieldInfo = null;
                    stt.type = elementType;
                    stt.containingObj = valueArray;
                    // A null array yields its header but no element records.
                    if (valueArray != null)
                    {
                        for (int i = 0; i < valueArray.Length; i++)
                        {
                            stt.index = i;
                            yield return stt;
                            // A class element other than a string is yielded first as a slot, and
                            // then its own fields follow. Strings and value-type elements are
                            // leaves.
                            if (elementType.IsClass && elementType != typeof(string)) // for each array element
                            {
                                object element = valueArray.GetValue(i);
                                foreach (object entry in TraverseObjectTree(element))
                                    yield return entry;
                            }
                        }
                    }
                }
                else if (fieldType.IsClass)
                {
                    stt.fieldInfo = fieldInfo;
                    stt.type = fieldInfo.FieldType;
                    stt.containingObj = obj;
                    stt.index = -1;
                    yield return stt;
                    if (fieldInfo.FieldType != typeof(string))
                    {
                        // The field is read after the yield, so ToHost can store a new instance
                        // first. The walk then uses the runtime type, so a variant subclass stored
                        // here contributes its own fields. A null sub-object makes the recursive
                        // walk throw NullReferenceException when it is enumerated.
                        object subObj = fieldInfo.GetValue(obj);
                        foreach (object entry in TraverseObjectTree(subObj))
                            yield return entry;
                    }
                }
            }
        }
        #endregion

        #region Binary to object decoding
        // index is a pointer from whereto the streaming shall start and it will be udated with the position after the last byte which is read 
        public static void ToNetwork(object obj, byte[] buffer, ref int index)
        {
            // Writes each walked item at buffer[index] and advances index past it; the caller must
            // size the buffer, because Array.Copy throws when it is too small. variantTag holds
            // the byte value of the last VariantTag field until a VariantRecord field checks it.
            byte? variantTag = null;

            foreach (ScanTypeType element in TraverseObjectTree(obj))
            {
                object val = null;

                // A class element other than a string produces no bytes itself, because its fields
                // arrive as later items. Strings and value elements are fetched from the array by
                // index.
                if (element.containingObj.GetType().IsArray) // array trailer (object in an array)
                {
                    Array varArray = (Array)element.containingObj;

                    if (element.type.IsClass)
                    {
                        if (element.type == typeof(string)) // strings does not have any tree bodies
                            val = varArray.GetValue(element.index); // OK
                        else
                            continue; // Continue with next tree item (trailer of array)
                    }
                    else
                        val = varArray.GetValue(element.index); // OK
                }
                else if (element.containingObj.GetType().IsClass)
                {
                    val = element.fieldInfo.GetValue(element.containingObj); // new value for body/value object

                    // An array header writes only the length prefix; the elements follow as
                    // separate items.
                    if (element.type.IsArray) // array?
                    {
                        // Example: an int[3] marked with LengthSize 2 writes a 2-byte length of 3
                        // and then three 4-byte elements, 14 bytes in all. A field without the
                        // attribute gets a 4-byte UInt32 prefix.
                        object[] arrayRepAttributes = element.fieldInfo.GetCustomAttributes(typeof(ArrayRepAttribute), false);
                        Array valueArray = (Array)val;
                        if (arrayRepAttributes.Length == 1) // fixed or varying sized
                        {
                            ArrayRepAttribute arrayRepAttribute = (ArrayRepAttribute)arrayRepAttributes[0];
                            // A fixed-size array writes no bytes, but its actual length must equal
                            // FixedSize or the call throws.
                            if (arrayRepAttribute.LengthSize == 0) // fixed sized array, don't send length in message
                            {
                                if (valueArray.Length != arrayRepAttribute.FixedSize)
                                    throw new ArgumentException(string.Format("Actual array length({0}) != FixedSize({1}) @", valueArray.Length, arrayRepAttribute.FixedSize) + PlaceInfo(element));
                                else
                                    continue; // Continue with next tree item - array
                            }
                            else
                            {
                                // Any LengthSize other than 0, 1, 2, 4 or -1 leaves val as the
                                // array itself, and GetBytes then rejects it as an unsupported
                                // type.
                                if (arrayRepAttribute.LengthSize == 1)
                                    val = (byte)valueArray.Length;
                                else if (arrayRepAttribute.LengthSize == 2)
                                    val = (UInt16)valueArray.Length;
                                else if (arrayRepAttribute.LengthSize == 4)
                                    val = (UInt32)valueArray.Length;
                                else if (arrayRepAttribute.LengthSize == -1) // varying sized array - don't put lentgh in message? 
                                    continue; // Continue with next tree item - array
                            }
                        }
                        else
                            val = (UInt32)valueArray.Length;
                    }
                    else if (element.type.IsClass && element.type != typeof(string)) // variant records
                    {
                        // A class field seen while no tag is pending writes nothing itself; its
                        // fields are written as later items.
                        if (variantTag == null) // variant tag not set?
                            continue; // Continue with next tree item
                        // Only a field that carries VariantRecord consumes the tag. The runtime
                        // type of the value must be the type mapped to the tag, and an unmapped
                        // tag throws. A class field without a mapping leaves the tag pending for a
                        // later field.
                        Dictionary<int, Type>  variantMapping = GetVariantMapping(element.fieldInfo); // var def array attribute present?
                        if (variantMapping != null)
                        {
                            if (variantMapping.ContainsKey(variantTag.Value)) // tag is used in this record (field/pos in record)
                            {
                                if (variantMapping[variantTag.Value] != val.GetType())
                                    throw new ArgumentException(string.Format("Tag {0} does not correspond to variant record {1}/{2} @", variantTag.Value, element.fieldInfo.Name, val.GetType()) + PlaceInfo(element));
                            }
                            else
                                throw new ArgumentException(string.Format("Tag {0} is illegal for variant record {1} @", variantTag.Value, element.fieldInfo.Name) + PlaceInfo(element));

                            // Clearing the tag ties it to the first VariantRecord field that
                            // follows it.
                            variantTag = null; // return value still assigned (it was not reset by GetClassInstance)
                            continue; // Continue with next tree item
                        }
                        else
                            continue; // Continue with next tree item
                    }
                }
                // Any null reaching this point throws, whether it is a string field, an array
                // element or another value; the message gives the location.
                if (val == null) // DIAG
                {
                    if (element.fieldInfo != null)
                        throw new ArgumentException(string.Format("Null object {0}[{1}] in {2} @", element.fieldInfo.Name, element.type, element.containingObj.GetType()) + PlaceInfo(element));
                    else
                        throw new ArgumentException(string.Format("Null object {0} in {1} @", element.type, element.containingObj.GetType()) + PlaceInfo(element));
                }
                else
                {
                    // The field is passed so that a string can use its StringRepAttribute. Array
                    // elements pass null, so strings inside arrays always get the UInt32 prefix.
                    byte[] byteArray = GetBytes(val, element.fieldInfo);
                    if (byteArray.Length == 0)
                        break;
                    Array.Copy(byteArray, 0, buffer, index, byteArray.Length); // copy n bytes
                    index += byteArray.Length;

                    // The tag is unboxed as byte, so a VariantTag field must be declared as byte,
                    // or an InvalidCastException follows. The tag is stored only after its own
                    // bytes are written, so the tag field must precede the variant field in field
                    // order.
                    if (element.fieldInfo != null && element.fieldInfo.GetCustomAttributes(typeof(VariantTag), false).Length > 0) // variant tag map to be used later
                        variantTag = (byte)val; // store tag for next iteration
                }
            }
        }

        // index is a pointer from whereto the streaming shall start and it will be udated with the position after the last byte which is read 
        public static T ToHost<T>(byte[] buffer, ref int index) where T : new()
        {
            // T is created through its parameterless constructor, and its default field values are
            // replaced as the walk proceeds. index advances past every byte consumed.
            T obj = new T();

            byte? variantTag = null;

            foreach (ScanTypeType element in TraverseObjectTree(obj))
            {
                // Reaching the end of the buffer is allowed only at the header of an array whose
                // LengthSize is -1, which then decodes as empty. Any other item at the end throws.
                // A remainder too short for a value makes the read itself throw.
                if (index == buffer.Length && !(element.type.IsArray && element.fieldInfo != null && element.fieldInfo.GetCustomAttributes(typeof(ArrayRepAttribute), false).Any(a => ((ArrayRepAttribute)a).LengthSize == -1)))
                    throw new ArgumentException(string.Format("Reading past en of buffer. fieldInfo={0} type={1} @", element.fieldInfo != null ? element.fieldInfo.Name : "", element.type) + PlaceInfo(element));

                if (element.containingObj.GetType().IsArray) // array trailer (object in an array)
                {
                    // A class-typed element slot gets a fresh instance of the element type. It
                    // never gets a variant, because element records have no FieldInfo.
                    if (element.type.IsClass && element.type != typeof(string))
                    {
                        CreateClassInstance(element, ref variantTag);
                        continue;
                    }
                }
                else if (element.containingObj.GetType().IsClass) // variable length arrays
                {
                    if (element.type.IsArray) // class field with an array type? (field header for array)
                    {
                        object[] arrayRepAttributes = element.fieldInfo.GetCustomAttributes(typeof(ArrayRepAttribute), false);
                        Type lengthType = null;
                        int arrayLen = -1;
                        // LengthSize 0 takes FixedSize without reading anything, and 1, 2 or 4
                        // reads a prefix of that width. -1, or any other value, leaves no prefix
                        // and arrayLen at -1, so the array fills the rest of the buffer. With no
                        // attribute, a UInt32 prefix is read.
                        if (arrayRepAttributes.Length == 1)
                        {
                            ArrayRepAttribute arrayRepAttribute = (ArrayRepAttribute)arrayRepAttributes[0];
                            if (arrayRepAttribute.LengthSize == 0) // fixed sized array, don't send length in message
                            {
                                arrayLen = arrayRepAttribute.FixedSize;
                            }
                            else
                            {
                                if (arrayRepAttribute.LengthSize == 1)
                                    lengthType = typeof(byte);
                                else if (arrayRepAttribute.LengthSize == 2)
                                    lengthType = typeof(UInt16);
                                else if (arrayRepAttribute.LengthSize == 4)
                                    lengthType = typeof(UInt32);
                                else if (arrayRepAttribute.LengthSize == -1) // varying sized array - don't put lentgh in message? 
                                    arrayLen = -1;
                            }
                        }
                        else
                            lengthType = typeof(UInt32);
                        if (lengthType != null) // array has a prefixed length
                            arrayLen = Convert.ToInt32(ReadValue(buffer, ref index, lengthType)); // dig length of array
                        else if (arrayLen == -1)  // end of arba-length (attribute)
                        {
                            // Example: 10 bytes left with ushort elements of 2 bytes give 5
                            // elements, while 9 bytes left throw. Class elements are sized by
                            // GetSizeOfElementType, which needs a fixed layout.
                            int sizeOfElem = GetSizeOfElementType(element.type.GetElementType());
                            if ((buffer.Length - index) % sizeOfElem != 0)
                                throw new ArgumentException("Size of array element is not even dividable by lentgh of rest of buffer. " + PlaceInfo(element));
                            arrayLen = (buffer.Length - index) / sizeOfElem;
                        }
                        // Only prefixed lengths are checked here, by comparing the element count
                        // with the number of bytes left.
                        if (lengthType != null && arrayLen > buffer.Length - index)
                            throw new ArgumentException(string.Format("Array length({0}) exceeds rest of buffer({1}) @", arrayLen, buffer.Length - index) + PlaceInfo(element));
                        // The new array replaces the field value, and the walk then visits its
                        // elements.
                        Array valueArray = Array.CreateInstance(element.type.GetElementType(), arrayLen);
                        SetValueInAggregate(element.containingObj, valueArray, element.fieldInfo, element.index);
                        continue; // Continue with next tree item
                    }
                    if (element.type.IsClass && element.type != typeof(string)) // variant records
                    {
                        // The instance is of the type mapped to the pending tag when the field has
                        // a VariantRecord, and otherwise of the declared field type.
                        CreateClassInstance(element, ref variantTag);
                        continue; // Continue with next tree item
                    }
                }

                // Strings and primitives are decoded here; the field is passed so a string can use
                // its StringRepAttribute.
                object val = ReadValue(buffer, ref index, element.type, element.fieldInfo); // create instance or primitive value
                if (val != null)
                    SetValueInAggregate(element.containingObj, val, element.fieldInfo, element.index);

                // The same byte-typed tag rule as in ToNetwork applies; the tag selects the type
                // of the next VariantRecord field.
                if (element.fieldInfo != null && element.fieldInfo.GetCustomAttributes(typeof(VariantTag), false).Length > 0 && val != null) // variant tag map to be used later
                    variantTag = (byte)val; // Check for variant tag in attribues
            }
            return obj;
        }

        /// <summary>
        /// Builds the location suffix appended to exception messages. For example, a field Count of
        /// type Int32 gives "type=Int32 fieldName=Count ", and the fourth byte element gives
        /// "type=Byte arrayIndex=3 ".
        /// </summary>
        static string PlaceInfo(ScanTypeType stt)
        {
            string message = "type=" + stt.type.Name + " ";
            if (stt.fieldInfo != null)
                message += "fieldName=" + stt.fieldInfo.Name + " ";
            if (stt.index != -1)
                message += "arrayIndex=" + stt.index + " ";
            return message;
        }


        /// <summary>
        /// Returns the encoded size of one element, which ToHost uses to divide an open-ended array
        /// over the rest of the buffer. A value type uses Marshal.SizeOf. A class is instantiated,
        /// so it needs a parameterless constructor, and its public fields are summed. Example: int,
        /// ushort and a fixed byte[3] give 4 + 2 + 3 = 9. Strings and arrays without a fixed size
        /// throw, because their length is unknown in advance.
        /// </summary>
        static int GetSizeOfElementType(Type elementType)
        {
            if (elementType.IsValueType) // valuetype object? f.ex. int, float etc.
                return Marshal.SizeOf(elementType);

            object obj = Activator.CreateInstance(elementType);

            FieldInfo[] fieldInfos = obj.GetType().GetFields();
            int sum = 0;
            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                ScanTypeType stt;
                stt.type = fieldInfo.FieldType;
                stt.fieldInfo = fieldInfo;
                stt.containingObj = obj;
                stt.index = -1;

                if (stt.containingObj.GetType().IsClass)
                {
                    if (stt.type.IsArray) // array?
                    {
                        object[] arrayRepAttributes = stt.fieldInfo.GetCustomAttributes(typeof(ArrayRepAttribute), false);
                        int arrayLen = 0;
                        int length;
                        if (arrayRepAttributes.Length == 1)
                        {
                            ArrayRepAttribute arrayRepAttribute = (ArrayRepAttribute)arrayRepAttributes[0];
                            if (arrayRepAttribute.LengthSize == 0) // fixed sized array, don't send length in message
                                arrayLen = arrayRepAttribute.FixedSize;
                            else
                                throw new ArgumentException("Can't determen size of variabl length arrays @" + PlaceInfo(stt));
                        }
                        else
                            throw new ArgumentException("Can't determen size of variabl length arrays @" + PlaceInfo(stt));

                        // A fixed array counts as FixedSize times the size of one of its elements,
                        // computed recursively.
                        length = GetSizeOfElementType(stt.type.GetElementType()); // description in ArrayRepAttribute
                        sum += arrayLen * length;
                    }
                    else if (stt.type.IsClass) // wariant record
                    {
                        if (stt.type == typeof(string))
                            throw new ArgumentException("Can't determen size of string(variable length) @" + PlaceInfo(stt));

                        Dictionary<int, Type> variantMapping = GetVariantMapping(stt.fieldInfo);
                        if (variantMapping != null)
                        {
                            // A variant field counts as the size of the first type enumerated from
                            // its mapping. Every variant of that field needs that same size for
                            // the division in ToHost to line up.
                            foreach (Type variantType in variantMapping.Values) // pick first value in list
                            {
                                sum += GetSizeOfElementType(variantType);
                                break;
                            }
                        }
                        else
                            sum += GetSizeOfElementType(stt.type);
                    }
                    else
                    {
                        // Other fields are value types, sized by Marshal.SizeOf; for the supported
                        // primitives this equals their encoded width.
                        sum += Marshal.SizeOf(stt.type);
                    }
                }
            }
            return sum;
        }

        /// <summary>
        /// Creates the object for a class slot and stores it into the owning array element or field
        /// before the walk descends into it.
        /// </summary>
        static void CreateClassInstance(ScanTypeType stt, ref byte? variantTag)
        {
            object classInstance = GetClassInstance(stt, ref variantTag);
            SetValueInAggregate(stt.containingObj, classInstance, stt.fieldInfo, stt.index); // set pointer to new object in array or class field
        }

        /// <summary>
        /// Only a field item with a pending tag can produce a variant. If the field has no
        /// VariantRecord, GetVarRecord returns null, the declared type is instantiated, and the tag
        /// stays pending for a later field.
        /// </summary>
        static object GetClassInstance(ScanTypeType stt, ref byte? variantTag)
        {
            object retVal = null;
            if (stt.fieldInfo != null && variantTag != null) // variant record
            {
                retVal = GetVarRecord(stt.fieldInfo, variantTag); // may return null
                if (retVal != null)
                    variantTag = null; // return value assigned
            }
            if (retVal == null) // Either Invariant record or variant record not found?
                retVal = Activator.CreateInstance(stt.type); // create instance for new object
            return retVal;
        }

        /// <summary>
        /// stt is built only to supply location text for the exceptions, so containingObj is left
        /// null. A tag that is missing from the mapping throws.
        /// </summary>
        static object GetVarRecord(FieldInfo fieldInfo, byte? variantTag)
        {
            object retVal = null;
            Dictionary<int, Type> variantMapping = GetVariantMapping(fieldInfo);
            ScanTypeType stt;
            stt.fieldInfo = fieldInfo;
            stt.type = fieldInfo.FieldType;
            stt.index = -1;
            stt.containingObj = null;
            if (variantMapping != null)
            {
                if (variantTag == null)
                    throw new ArgumentException("Variant tag not set" + PlaceInfo(stt));
                if (!variantMapping.ContainsKey(variantTag.Value))
                    throw new ArgumentException(string.Format("Illegal variant tag {0} @", variantTag.Value) + PlaceInfo(stt));
                retVal = Activator.CreateInstance(variantMapping[variantTag.Value]); // create instance for new object
            }
            return retVal;
        }

        /// <summary>
        /// Returns the mapping of the first VariantRecord attribute on the field, or null when
        /// there is none.
        /// </summary>
        static Dictionary<int, Type> GetVariantMapping(FieldInfo fieldInfo)
        {
            object[] varDefRecordAttribues = fieldInfo.GetCustomAttributes(typeof(VariantRecord), false);
            if (varDefRecordAttribues.Length > 0)
                return ((VariantRecord)(varDefRecordAttribues[0])).VariantMapping;
            return null;
        }

        #endregion

        #region Object to binary encoding
        /// <summary>
        /// Strings go to the length-prefixed or zero-terminated string encoder; everything else
        /// goes to the primitive encoder.
        /// </summary>
        static byte[] GetBytes(object val, ICustomAttributeProvider field)
        {
            byte[] byteArray;
            if (val is String)
                byteArray = GetBytesFromString((string)val, field);
            else
                byteArray = GetBytes(val);
            return byteArray;
        }

        /// <summary>
        /// Encodes one boxed primitive with BitConverter, or as a single byte for byte. Only the
        /// six listed types are accepted, and others such as long, double or bool throw. Example:
        /// (ushort)3 yields two bytes.
        /// </summary>
        public static byte[] GetBytes(object val)
        {
            byte[] byteArray;
            if (val is int)
                byteArray = BitConverter.GetBytes((int)val);
            else if (val is uint)
                byteArray = BitConverter.GetBytes((uint)val);
            else if (val is short)
                byteArray = BitConverter.GetBytes((short)val);
            else if (val is ushort)
                byteArray = BitConverter.GetBytes((ushort)val);
            else if (val is byte)
            {
                byteArray = new byte[1];
                byteArray[0] = (byte)val;
            }
            else if (val is float)
                byteArray = BitConverter.GetBytes((float)val);
            else
                throw new ArgumentException("Unsupported type " + val.GetType().Name);

            ToNetworkOrder(byteArray, 0, byteArray.Length);
            return byteArray;
        }

        /// <summary>
        /// Strings are decoded by their StringRepAttribute rules; every other type is read as a
        /// primitive.
        /// </summary>
        static object ReadValue(byte[] buffer, ref int index, Type type, ICustomAttributeProvider field)
        {
            if (type == typeof(string))
                return ReadString(buffer, ref index, field);
            return ReadValue(buffer, ref index, type);
        }

        /// <summary>
        /// index is passed by value, so the caller's position does not move.
        /// </summary>
        public static object PeekValue(byte[] buffer, int index, Type type) // does not update index
        {
            return ReadValue(buffer, ref index, type);            
        }

        /// <summary>
        /// Reads Marshal.SizeOf(type) bytes at index and advances by that size, for example 4 for
        /// uint. When fewer bytes remain, Array.Copy throws ArgumentException and index is left
        /// unchanged.
        /// </summary>
        public static object ReadValue(byte[] buffer, ref int index, Type type)
        {            
            int size = Marshal.SizeOf(type);
            byte[] valueBuf = new byte[size];
            Array.Copy(buffer, index, valueBuf, 0, size);
            ToHostOrder(valueBuf, 0, size);

            object val = null;
            if (type == typeof(int))
                val = BitConverter.ToInt32(valueBuf, 0);
            else if (type == typeof(uint))
                val = BitConverter.ToUInt32(valueBuf, 0);
            else if (type == typeof(short))
                val = BitConverter.ToInt16(valueBuf, 0);
            else if (type == typeof(ushort))
                val = BitConverter.ToUInt16(valueBuf, 0);
            else if (type == typeof(byte))
                val = valueBuf[0];
            else if (type == typeof(float))
                val = BitConverter.ToSingle(valueBuf, 0);
            else
                throw new ArgumentException("Unsupported type " + type.Name);

            index += size;
            return val;
        }

        /// <summary>
        /// The prefix counts UTF-8 bytes, not characters: "Ωa" encodes to 3 bytes, so with
        /// LengthSize 1 the result is 4 bytes. LengthSize 0 appends one zero byte instead of a
        /// prefix. Unknown LengthSize values, a missing attribute, or a null field all use a 4-byte
        /// UInt32 prefix.
        /// </summary>
        static byte[] GetBytesFromString(string val, ICustomAttributeProvider field)
        {
            byte[] lenBytes;
            byte[] strBytes = new UTF8Encoding().GetBytes(val);
            if (field != null)
            {
                object[] stringRepAttributes = field.GetCustomAttributes(typeof(StringRepAttribute), false);
                if (stringRepAttributes.Length == 1)
                {
                    int lengthSize = ((StringRepAttribute)(stringRepAttributes[0])).LengthSize;
                    if (lengthSize == 1)
                        lenBytes = GetBytes((byte)strBytes.Length);
                    else if (lengthSize == 2)
                        lenBytes = GetBytes((ushort)strBytes.Length);
                    else if (lengthSize == 4)
                        lenBytes = GetBytes((uint)strBytes.Length);
                    else if (lengthSize == 0)
                        lenBytes = null;
                    else
                        lenBytes = GetBytes((uint)strBytes.Length);
                }
                else
                    lenBytes = GetBytes((uint)strBytes.Length); // uint is default lenght type
            }
            else
                lenBytes = GetBytes((uint)strBytes.Length); // uint is default lenght type

            // Example: "ab" becomes 61 62 00. A string containing a zero character would end at
            // that character when read back by ReadString.
            if (lenBytes == null) // Zero terminated string instead?
            {
                byte[] val2 = new byte[strBytes.Length + 1];
                Array.Copy(strBytes, 0, val2, 0, strBytes.Length); // copy string portion
                val2[strBytes.Length] = 0x00;
                return val2;
            }
            else
            {
                byte[] val2 = new byte[lenBytes.Length + strBytes.Length];
                Array.Copy(lenBytes, 0, val2, 0, lenBytes.Length); // copy length portion
                Array.Copy(strBytes, 0, val2, lenBytes.Length, strBytes.Length); // copy string portion
                return val2;
            }
        }

        /// <summary>
        /// Mirrors GetBytesFromString. typeof(Char) is only a marker for zero-terminated mode and
        /// is never read as a value.
        /// </summary>
        static string ReadString(byte[] buffer, ref int index, ICustomAttributeProvider field)
        {
            Type lenType = typeof(UInt32); // default size
            if (field != null)
            {
                object[] stringRepAttributes = field.GetCustomAttributes(typeof(StringRepAttribute), false);
                if (stringRepAttributes.Length == 1)
                {
                    StringRepAttribute stringRepAttribute = (StringRepAttribute)(stringRepAttributes[0]);
                    if (stringRepAttribute.LengthSize == 1)
                        lenType = typeof(byte);
                    else if (stringRepAttribute.LengthSize == 2)
                        lenType = typeof(UInt16);
                    else if (stringRepAttribute.LengthSize == 4)
                        lenType = typeof(UInt32);
                    else if (stringRepAttribute.LengthSize == 0) // zero terminated string
                    {
                        lenType = typeof(Char);
                    }
                    else
                        lenType = typeof(UInt32); // UInt32 is default;
                }
                else
                    lenType = typeof(UInt32); // UInt32 is default;
            }

            if (lenType == typeof(Char)) // Special case - screan zero terminated string and return string without any Zero chars
            {
                int i;
                // Scans for the terminator; if no zero byte is found, the text runs to the end of
                // the buffer. index then moves past the terminator.
                for (i = index; i < buffer.Length; i++)
                {
                    if (buffer[i] == 0x00)
                        break;
                }
                UTF8Encoding utf8Encoding = new UTF8Encoding();
                int strLen = i - index;
                string val2 = utf8Encoding.GetString(buffer, index, strLen);                
                index += strLen + 1;
                return val2;
            }
            else
            {
                // The prefix is read first, and then that many UTF-8 bytes are decoded. GetString
                // throws ArgumentOutOfRangeException when the length exceeds the bytes left.
                int strLen = Convert.ToInt32(ReadValue(buffer, ref index, lenType));
                string val = new UTF8Encoding().GetString(buffer, index, strLen);
                index += strLen;
                return val;
            }
        }
        #endregion

        /// <summary>
        /// Stores an array item by index and a field item through its FieldInfo. index is ignored
        /// for fields, and field is ignored for arrays.
        /// </summary>
        static void SetValueInAggregate(object containingObj, object obj, FieldInfo field, int index)
        {
            if (containingObj.GetType().IsArray)
                ((Array)containingObj).SetValue(obj, index);
            else
                field.SetValue(containingObj, obj);
        }

        static void ToHostOrder(byte[] buffer, int index, int size)
        {
            Reverse(buffer, index, size);
        }

        static void ToNetworkOrder(byte[] buffer, int index, int size)
        {
            Reverse(buffer, index, size);
        }

        static void Reverse(byte[] buffer, int index, int size)
        {
        }
    }
}
