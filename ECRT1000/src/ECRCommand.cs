/*
 * Encodes outgoing commands and decodes incoming messages, each made of a two-byte header followed
 * by tag-length-value fields. ECRCommand keeps fields in the order they were added, and encode()
 * turns each one into a TLV. The value format (ASCII, packed BCD, currency, raw bytes) comes from
 * the ECRHelper classification lookups. The ECRMessage constructor walks a received buffer the
 * other way and stores decoded values by tag. Both directions use the same length scheme: a single
 * byte below 128, otherwise 0x81 to 0x84 followed by one to four big-endian length bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;


namespace ECRT1000
{
    public static class ECRHelper
    {
        /// <summary>
        /// Membership test over a fixed array, rebuilt on each call. A field that appears in none
        /// of the four lists, such as HostIndex, falls to the final else branch: encodeField sends
        /// it as ASCII and decodeField returns it as hex text.
        /// </summary>
        public static bool isASCII(ECRField field)
        {
            ECRField[] fields = { ECRField.PPPing, ECRField.PPBaudRate, ECRField.PPSerialBits, ECRField.PPSerialMode, ECRField.PPUndefined,
                                    ECRField.EntryMode, ECRField.RRN, ECRField.AuthCode, ECRField.RespCode, ECRField.MerchantID, ECRField.TerminalID, ECRField.CardHolderName,
                                    ECRField.ECRRefNo, ECRField.AppName, ECRField.HostName, ECRField.IssuerName, ECRField.Debug,
                                    ECRField.Invoice, ECRField.Account, ECRField.IssuerName,  ECRField.Debug,ECRField.QRCode,
                                    ECRField.Mobile,ECRField.EncryptedPan,ECRField.LottaryID,ECRField.DDTD, ECRField.ISO8583HostIP, ECRField.ISO8583Port,ECRField.ISO8583MsgLen,
                                    ECRField.CardType, ECRField.ATC,ECRField.MerchantName };
            foreach (ECRField f in fields)
            {
                if (f == field)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool isBCD(ECRField field)
        {
            ECRField[] fields = {ECRField.BatchTotal, ECRField.PAN, ECRField.TraceNumber, ECRField.Time,
                                    ECRField.Date, ECRField.ExpiryDate,ECRField.HostRespCode, ECRField.Password};
            foreach (ECRField f in fields)
            {
                if (f == field)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool isBinary(ECRField field)
        {
            ECRField[] fields = { ECRField.ISO8583Msg };
            foreach (ECRField f in fields)
            {
                if (f == field)
                {
                    return true;
                }
            }
            return false;

        }

        public static bool isCurrency(ECRField field)
        {
            ECRField[] fields = {ECRField.TransAmount, ECRField.AdditionalAmount, ECRField.Fee};
            foreach (ECRField f in fields)
            {
                if (f==field)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits plus a space, so {0x0A, 0xFF} gives "0A FF "
        /// with a trailing space.
        /// </summary>
        public static string bytesToHex(byte[] data)
        {
            StringBuilder builder = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
            {
                builder.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
            }
            return builder.ToString().ToUpper();
        }

        /// <summary>
        /// Packs two characters per byte, first character in the high nibble. An odd final
        /// character gets 0xF as the filler low nibble, so "123" gives {0x12, 0x3F}. An empty
        /// string gives an empty array.
        /// </summary>
        public static byte[] strToBcd(String str)
        {
            byte[] bytes = new byte[str.Length / 2 + str.Length % 2];
            for (int i = 0; i < str.Length / 2; i++)
            {
                // Convert.ToInt32(char) yields the character code, e.g. '1' is 0x31. After the
                // shift and the cast to byte, only the low four bits of that code survive, so only
                // '0'-'9' map to their own digit values.
                int h = Convert.ToInt32(str[i*2]);
                int l = Convert.ToInt32(str[i*2+1]);
                bytes[i] = (byte)(h << 4 | l & 0xf);
            }

            if (str.Length % 2 == 1)
            {
                int h = Convert.ToInt32(str[str.Length-1]);
                bytes[bytes.Length-1] = (byte)(h << 4 | 0xf);
            }
            return bytes;
        }

        /// <summary>
        /// Reverse of strToBcd: each nibble is written as its decimal value, and a 0xF nibble
        /// becomes '*'. So {0x12, 0x3F} gives "123*", and an odd-length string does not round-trip
        /// exactly. Nibbles 0xA-0xE come out as two characters, "10" to "14".
        /// </summary>
        public static string bcdToStr(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                byte h = (byte)((bytes[i] & 0xf0) >> 4);
                byte l = (byte)(bytes[i] & 0x0f);

                if (h==0xf)
                {
                    sb.Append('*');
                }
                else
                {
                    sb.Append(h);
                }

                if (l==0xf)
                {
                    sb.Append('*');
                }
                else
                {
                    sb.Append(l);
                }
            }
            return sb.ToString();
        }

        

    }

    /// <summary>
    /// Every method body is empty, so the parser's error and debug calls return without producing
    /// any output.
    /// </summary>
    class ECRLogger
    {
        public static void logDebug(string title, string msg)
        {
        }
        public static void logWarning(string title, string msg)
        {
        }
        public static void logInfo(string title, string msg)
        {
        }
        public static void logError(string title, string msg)
        {
        }
        public static void logException(string title, Exception ex)
        {
        }
    }

    class ECRCommand
    {
        public const Byte ClassType = 0x01;
        public const Byte FN_PING = 0x02;
        public const Byte FN_ISO8583 = 0x08;

        /// <summary>
        /// Written as the second byte of the encoded command, right after ClassType.
        /// </summary>
        private byte CommandType;
        private Dictionary<ECRField, object> fields;
        /// <summary>
        /// fields keeps only the latest value per field, while fieldOrder records every addField
        /// call. Adding the same field twice therefore encodes it twice, both times with the later
        /// value.
        /// </summary>
        private List<ECRField> fieldOrder;

        public ECRCommand(byte cmdType)
        {
            this.CommandType = cmdType;
            fields = new Dictionary<ECRField, object>();
            fieldOrder = new List<ECRField>();
        }

        public void addField(ECRField type, Object value)
        {
            fieldOrder.Add(type);
            fields[type] = value;
        }

        /// <summary>
        /// Result layout is ClassType, CommandType, then the field TLVs back to back in fieldOrder
        /// order. The fields are encoded first so the exact output size is known before allocating.
        /// </summary>
        public byte[] encode()
        {
            int valueSize = 0;

            ArrayList list = new ArrayList();
            foreach (ECRField key in fieldOrder)
            {
                byte[] arr = encodeField(key, fields[key]);
                valueSize += arr.Length;
                list.Add(arr);
            }

            byte[] result = new byte[valueSize + 2];

            result[0] = ECRCommand.ClassType;
            result[1] = CommandType;
            int pos = 2;

            foreach (byte[] arr in list)
            {
                Array.Copy(arr, 0, result, pos, arr.Length);
                pos += arr.Length;
            }

            return result;
        }

        /// <summary>
        /// Serializes obj with BinaryFormatter. The MemoryStream is disposed after ToArray copies
        /// its contents out.
        /// </summary>
        public static byte[] ObjectToByteArray(Object obj)
        {
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var ms = new System.IO.MemoryStream())
            {
                formatter.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Converts the value according to the field type, then wraps it as a 2-byte big-endian
        /// tag, a length header and the data. The field-specific branches come before the generic
        /// category checks because ECRRefNo, RRN, Invoice, TraceNumber and Password also belong to
        /// those categories. Without them first, their zero-padding would be skipped.
        /// </summary>
        private byte[] encodeField(ECRField type, Object value)
        {
            byte[] data = null;
            if (type == ECRField.ECRRefNo)
            {
                data = Encoding.ASCII.GetBytes(((String)value).PadLeft(16, '0'));
            }
            else if (type == ECRField.RRN)
            {
                data = Encoding.ASCII.GetBytes(((String)value).PadLeft(12, '0'));
            }
            else if (type == ECRField.TraceNumber)
            {
                // PadLeft never shortens, so Substring keeps exactly six digits. A longer value
                // keeps its leftmost six ("1234567" gives "123456"), and the result is always 3
                // BCD bytes.
                data = ECRHelper.strToBcd(((String)value).PadLeft(6, '0').Substring(0,6));
            }
            else if (type == ECRField.Password)
            {
                data = ECRHelper.strToBcd(((String)value).PadLeft(16, '0'));
            }
            else if (type == ECRField.HostIndex)
            {
                data = new byte[1];
                // Parses the string as hexadecimal into one byte, so "1A" gives 0x1A. A value
                // above "FF" makes Convert.ToByte throw OverflowException.
                data[0] = Convert.ToByte((String)value, 16);
            }
            else if (type == ECRField.Invoice)
            {
                data = Encoding.ASCII.GetBytes(((String)value).PadLeft(15, '0'));
            }
            else if (ECRHelper.isCurrency(type))
            {
                // The value must be a boxed double, since unboxing to any other type throws
                // InvalidCastException. It is scaled to minor units and padded to 12 digits, so
                // 12.34 becomes "000000001234", then 6 BCD bytes 00 00 00 00 12 34.
                data = ECRHelper.strToBcd(((Int64)Math.Round(((double)value) * 100)).ToString().PadLeft(12, '0'));
            }


            else if (ECRHelper.isASCII(type))
            {
                // Encoding.ASCII replaces characters outside 0-127 with '?'.
                data = Encoding.ASCII.GetBytes((String)value);
            }
            else if (ECRHelper.isBCD(type))
            {
                data = ECRHelper.strToBcd(((String)value));

            }
            else if (ECRHelper.isBinary(type))
            {
                // A null byte array gives a zero length and no copied data, so the field is sent
                // as tag plus a 0x00 length byte.
                data = (byte[])value;
            }
            else
            {
                data = Encoding.ASCII.GetBytes((String)value);
            }

            byte TL_Len = 1;
            long dataLen = (data == null) ? 0 : data.Length;
            byte[] result = null;
            // Short form for lengths under 128. Longer lengths use 0x81-0x84 to say how many
            // big-endian length bytes follow. For example, 200 data bytes give tag, 0x81, 0xC8,
            // and 204 bytes in total.
            if (dataLen < 128)
            {
                TL_Len = 1;
                result = new byte[dataLen + 2 + TL_Len];
                result[2] = (byte)dataLen;
            }
            else if (dataLen <= 255)
            {
                TL_Len = 2;
                result = new byte[dataLen + 2 + TL_Len];
                result[2] = 0x81;
                result[3] = (byte)(dataLen & 0xFF);
            }
            else if (dataLen <= 65535)
            {
                TL_Len = 3;
                result = new byte[dataLen + 2 + TL_Len];
                result[2] = 0x82;
                result[3] = (byte)((dataLen >> 8) & 0xFF);
                result[4] = (byte)((dataLen >> 0) & 0xFF);
            }
            else if (dataLen <= 16777215)
            {
                TL_Len = 4;
                result = new byte[dataLen + 2 + TL_Len];
                result[2] = 0x83;
                result[3] = (byte)((dataLen >> 16) & 0xFF);
                result[4] = (byte)((dataLen >> 8) & 0xFF);
                result[5] = (byte)((dataLen >> 0) & 0xFF);
            }
            else
            {
                TL_Len = 5;
                result = new byte[dataLen + 2 + TL_Len];
                result[2] = 0x84;
                result[3] = (byte)((dataLen >> 24) & 0xFF);
                result[4] = (byte)((dataLen >> 16) & 0xFF);
                result[5] = (byte)((dataLen >> 8) & 0xFF);
                result[6] = (byte)((dataLen >> 0) & 0xFF);
            }

            // Tag is the enum value as two big-endian bytes; bits above the low 16 are not sent.
            result[0] = (byte)((int)type >> 8);
            result[1] = (byte)((int)type & 0xFF);

            if (data != null)
                Array.Copy(data, 0L, result, 2 + TL_Len, dataLen);

            return result;
        }

    }
    /// <summary>
    /// Holds a received message. The public fields are filled either by the parsing constructor or
    /// by the caller after using the type-only constructor.
    /// </summary>
    public class ECRMessage
    {
        public int comType;
        public int comSeqNo;
        public int comClass;
        public int comFunctionID;
        public Dictionary<ECRField, object> fields;

        public ECRMessage(byte msgType)
        {
            this.comType = msgType;
            this.fields = new Dictionary<ECRField, object>();
        }

        /// <summary>
        /// dataBytes must hold at least the class and function bytes, or the first two reads throw
        /// IndexOutOfRangeException. TLVs are read from offset 2. On any malformed TLV the
        /// constructor logs and returns, keeping the fields decoded before it. A tag that appears
        /// twice keeps its later value.
        /// </summary>
        public ECRMessage(byte msgType, byte msgSeqNo, byte[] dataBytes)
        {
            String TAG = "ECRMessage()";

            this.comType = msgType;
            this.comSeqNo = msgSeqNo;
            this.comClass = dataBytes[0];
            this.comFunctionID = dataBytes[1];

            this.fields =
                    new Dictionary<ECRField, object>();

            int currPos = 2;
            while (currPos < dataBytes.Length)
            {
                if (dataBytes.Length - currPos < 3)
                {
                    ECRLogger.logError(TAG, string.Format("parse error, truncated TLV header at {0}, length {1}", currPos, dataBytes.Length));
                    return;
                }

                //parse tag
                int currTag = ((dataBytes[currPos] << 8) | dataBytes[currPos + 1]);

                //parse lenth & value
                int currLenTag = dataBytes[currPos + 2];
                // currHeaderLen counts tag, length marker and any extra length bytes, so the value
                // starts at currPos + currHeaderLen.
                int currHeaderLen = 0;
                int currLength = 0;
                if (currLenTag < 128)
                {
                    currHeaderLen = 3;
                    currLength = currLenTag;
                }
                else if (currLenTag == 0x81)
                {
                    currHeaderLen = 4;
                    // Each long form first checks that its extra length bytes are inside the
                    // buffer before reading them.
                    if (!hasBytes(dataBytes, currPos, currHeaderLen, currTag, TAG))
                        return;
                    currLength = dataBytes[currPos + 3];
                }
                else if (currLenTag == 0x82)
                {
                    currHeaderLen = 5;
                    if (!hasBytes(dataBytes, currPos, currHeaderLen, currTag, TAG))
                        return;
                    currLength = (dataBytes[currPos + 3] << 8) | dataBytes[currPos + 4];
                }
                else if (currLenTag == 0x83)
                {
                    currHeaderLen = 6;
                    if (!hasBytes(dataBytes, currPos, currHeaderLen, currTag, TAG))
                        return;
                    currLength = (dataBytes[currPos + 3] << 16) | (dataBytes[currPos + 4] << 8) | dataBytes[currPos + 5];
                }
                else if (currLenTag == 0x84)
                {
                    currHeaderLen = 7;
                    if (!hasBytes(dataBytes, currPos, currHeaderLen, currTag, TAG))
                        return;
                    // With a top length byte of 0x80 or more, this int becomes negative, which the
                    // currLength < 0 check below rejects.
                    currLength = (dataBytes[currPos + 3] << 24) | (dataBytes[currPos + 4] << 16) | (dataBytes[currPos + 5] << 8) | dataBytes[currPos + 6];
                }
                else
                {
                    // 0x80 and 0x85-0xFF are not valid length markers, and 0x80 would otherwise be
                    // taken as a zero length.
                    ECRLogger.logError(TAG, string.Format("parse error, invalid TLV length tag {0:x}, currLenTag {1}", currTag, currLenTag));
                    return;
                }

                // The value must fit in the bytes left after the header. Otherwise decodeField's
                // Array.Copy would read past the buffer.
                if (currLength < 0 || currLength > (dataBytes.Length - currPos - currHeaderLen))
                {
                    ECRLogger.logDebug(TAG, string.Format("parse error, invalid TLV length {1} {2}, currTag {0:x}", currTag, currHeaderLen + currLength, dataBytes.Length));
                    return;
                }

                // Tags not defined in ECRField are not stored, but currPos still advances past
                // them, so later fields are still parsed.
                if (Enum.IsDefined(typeof(ECRField),(ECRField)currTag))
                {
                    this.fields[(ECRField)currTag] = this.decodeField((ECRField)currTag, dataBytes, currPos + currHeaderLen, currLength);
                }

                currPos = currPos + currHeaderLen + currLength;
            }
        }

        /// <summary>
        /// True when at least count bytes remain from currPos; otherwise logs against the current
        /// tag and reports failure so the caller stops parsing.
        /// </summary>
        private static bool hasBytes(byte[] dataBytes, int currPos, int count, int currTag, String TAG)
        {
            if (dataBytes.Length - currPos < count)
            {
                ECRLogger.logError(TAG, string.Format("parse error, truncated TLV length, currTag {0:x}", currTag));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the value bytes out and decodes them by category; text fields use UTF-8 here
        /// while encodeField uses ASCII.
        /// </summary>
        private Object decodeField(ECRField type, byte[] data, int offset, int len)
        {
            byte[] value = new byte[len];
            Array.Copy(data, offset, value, 0, len);
            if (ECRHelper.isASCII(type))
            {
                return Encoding.UTF8.GetString(value);
            }
            else if (ECRHelper.isBCD(type))
            {
                return ECRHelper.bcdToStr(value);
            }
            else if (ECRHelper.isCurrency(type))
            {
                // BCD digits are read as minor units, so "000000001234" gives 12.34. A 0xF nibble
                // yields '*', which makes double.Parse throw FormatException.
                return double.Parse(ECRHelper.bcdToStr(value)) / 100;
            }
            else if (ECRHelper.isBinary(type))
            {
                return value;
            }
            else
            {
                // Unclassified fields come back as spaced hex text. A HostIndex byte sent from
                // "1A" therefore decodes as "1A ", not as the original string.
                return ECRHelper.bytesToHex(value);
            }
        }

    }
}
