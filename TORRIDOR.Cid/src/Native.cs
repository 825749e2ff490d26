/*
 * Wraps the Windows PC/SC smart-card API for a card-reading session. EstablishContext opens a
 * context, ListReaders uses it to name the attached readers, Connect opens a card handle on one
 * reader, Transmit exchanges command and response APDUs over that handle, and ReleaseContext
 * closes the context. The context handle is the state these calls share, so it must be opened
 * before listing or connecting and released last. Native results are narrowed to 32-bit unsigned
 * codes where zero means success. Loose-value converters turn objects into numbers and dates,
 * falling back to defaults, and two helpers copy marshalable structures to and from byte arrays
 * through unmanaged memory.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text;

namespace TORRIDOR.Cid
{
    /// <summary>
    /// Holds only static members, so it is used without creating an instance; the P/Invoke
    /// declarations are internal and are reached through the wrapper methods below.
    /// </summary>
    public class Native
    {
        #region Window Smart Card System Call (Use Win32 API)

        /// <summary>
        /// The handle returned in phContext is the context that SCardListReaders, SCardConnect and
        /// SCardGetStatusChange take as their first argument.
        /// </summary>
        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardEstablishContext(nint dwScope, nint pvReserved1, nint pvReserved2, out nint phContext);

        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardReleaseContext(nint hContext);

        /// <summary>
        /// The reader list comes back as raw bytes rather than a string, so ListReaders decodes and
        /// splits it itself.
        /// </summary>
        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardListReaders(nint hContext, byte[] mszGroups, byte[] mszReaders, ref nint pcchReaders);

        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardBeginTransaction(nint hCard);

        /// <summary>
        /// With CharSet.Auto the reader name is marshaled as a wide string on Windows, and phCard
        /// receives the card handle that Transmit later needs.
        /// </summary>
        [DllImport("winscard.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern nint SCardConnect(nint hContext, [MarshalAs(UnmanagedType.LPTStr)] string szReaderName, nint dwShareMode, nint dwPreferredProtocols, ref nint phCard, ref nint pdwActiveProtocol);

        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardDisconnect(
           nint hCard,
           nint dwDisposition);

        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardEndTransaction(nint hCard, nint dwDisposition);

        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardGetAttrib(nint hCard, nint dwAttribId, [Out()] byte[] pbAttr, out nint pcbAttrLen);

        /// <summary>
        /// The array is marshaled both in and out, so the event states and ATR the service writes
        /// are copied back into the caller's elements.
        /// </summary>
        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardGetStatusChange(nint hContext, nint dwTimeout, [In(), Out()] SCard_ReaderState[] rgReaderStates, nint cReaders);


        //关于读卡器的状态
        //pcchReaderLen参数：返回读卡器的名称的长度
        //pdwState参数：返回读卡器的状态，有以下值：
        //SCARD_STATE_UNAWARE              = 0x00000000, /// App wants status
        //SCARD_STATE_IGNORE               = 0x00000001, /// Ignore this reader
        //SCARD_STATE_CHANGED              = 0x00000002, /// State has changed
        //SCARD_STATE_UNKNOWN              = 0x00000004, /// Reader unknown
        //SCARD_STATE_UNAVAILABLE          = 0x00000008, /// Status unavailable
        //SCARD_STATE_EMPTY                = 0x00000010, /// Card removed
        //SCARD_STATE_PRESENT              = 0x00000020, /// Card inserted
        //SCARD_STATE_ATRMATCH             = 0x00000040, /// ATR matches card
        //SCARD_STATE_EXCLUSIVE            = 0x00000080, /// Exclusive Mode
        //SCARD_STATE_INUSE                = 0x00000100, /// Shared Mode
        //SCARD_STATE_MUTE                 = 0x00000200, /// Unresponsive card
        //SCARD_STATE_UNPOWERED            = 0x00000400, /// Unpowered 

        //pdwProtocol参数：返回值：
        //SCARD_PROTOCOL_UNDEFINED   = 0x00000000, /// protocol  not  defined
        //SCARD_PROTOCOL_T0       = 0x00000001, /// T=0 active protocol
        //SCARD_PROTOCOL_T1       = 0x00000002, /// T=1 active protocol
        //SCARD_PROTOCOL_RAW      = 0x00010000, /// Raw active protocol

        //pbAtr参数：返回ATR
        //pcbAtrLen参数：返回ATR的长度
        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardStatus(nint hCard, [Out(), MarshalAs(UnmanagedType.LPTStr)]  string szReaderName, ref nint pcchReaderLen,
           out nint pdwState, out nint pdwProtocol, out byte pbAtr, ref nint pcbAtrLen);

        /// <summary>
        /// Sends pbSendBuffer and writes the reply into pbRecvBuffer; pcbRecvLength goes in as the
        /// buffer capacity and comes back as the number of bytes actually received.
        /// </summary>
        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern nint SCardTransmit(nint hCard, ref SCard_IO_Request pioSendPci, byte[] pbSendBuffer, nint cbSendLength, nint pioRecvPci, byte[] pbRecvBuffer, ref nint pcbRecvLength);

        /// <summary>
        /// Sequential layout keeps the fields in the order the native reader-state record expects
        /// for SCardGetStatusChange.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCard_ReaderState
        {
            //name of the reader
            public String szReader;

            //user-supplied data buffer
            public nint pvUserData;

            //reader info: see SCARD_STATE_xxxx
            public nint dwCurrentState;

            //reader info: see SCARD_STATE_xxxx
            public nint dwEventState;

            //ATRのバイト数
            public nint cbAtr;

            //ATR
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] rgbAtr;
        }
        #endregion

        #region Structural parameters

        //Send Structure
        internal struct SCard_IO_Request
        {
            public int dwProtocol;
            /// <summary>
            /// Transmit sets this to 8, the byte size of this two-int structure.
            /// </summary>
            public int cbPciLength;
        }

        //Bitwise value in the response variable for SCARD_STYTE. Operation can be in response.
        internal enum CardState
        {
            /// <summary>
            /// The values are bit flags and can be combined, for example Present plus InUse gives
            /// 0x120, so test them with a bitwise AND rather than equality.
            /// </summary>
            None = 0x00,
            Ignore = 0x01, //A smart card reader does not exist in the path.
            Changed = 0x02, //Status has changed
            Unknown = 0x04, //State unknown
            Unavailable = 0x08, //Cannot be used.
            Empty = 0x10, //No cards in the reader.
            Present = 0x20, //カードがリーダに挿入されている場合
            AttributeMatch = 0x40, //ATR match card type
            Exclusive = 0x80, //Card is in exclusive use
            InUse = 0x100, //リーダが他のスレッドまたはアプリケーションで使用中
            Mute = 0x200, //カードが反応しない場合
            Unpowered = 0x400, //A card has no power to him, where you reach the card command
        }

        //Communication protocol with card
        internal enum CardProtocols
        {
            Undefined = 0x00000000,
            T0 = 0x00000001,
            T1 = 0x00000002,
            /// <summary>
            /// Equals T0 | T1 (1 | 2).
            /// </summary>
            T0orT1 = 0x00000003,
            Raw = 0x00010000,
            /// <summary>
            /// The unchecked cast is needed because 0x80000000 is larger than int.MaxValue, so it
            /// becomes a negative int with the same bit pattern.
            /// </summary>
            Default = unchecked((int)0x80000000)
        }

        #endregion

        

        #region CID
        /// <summary>
        /// Returns the context handle itself rather than the status code, so callers detect failure
        /// by comparing the result with IntPtr.Zero.
        /// </summary>
        internal static nint EstablishContext(int scope = 0)
        {
            nint hContext = IntPtr.Zero;
            nint ret = SCardEstablishContext(scope, IntPtr.Zero, IntPtr.Zero, out hContext);
            // The uint cast keeps the low 32 bits, so PC/SC error codes such as
            // 0x8010xxxx compare as unsigned values.
            if ((uint)ret != 0)
            {
                hContext = IntPtr.Zero;
            }
            return hContext;
        }

        /// <summary>
        /// A zero handle, which is what EstablishContext returns on failure, is skipped, so it is
        /// harmless to call this after a failed open.
        /// </summary>
        internal static void ReleaseContext(nint context)
        {
            if (context != IntPtr.Zero)
            {
                SCardReleaseContext(context);
            }
        }

        /// <summary>
        /// Returns null when either native call fails, so callers must check for null before using
        /// the array.
        /// </summary>
        internal static string[] ListReaders(nint context)
        {
            string[] preaderarray = null;
            nint pcchReaders = IntPtr.Zero;
            // The first call passes no buffer, so the native side only reports the required length
            // in pcchReaders.
            uint result = (uint)SCardListReaders(context, null, null, ref pcchReaders);
            if (result == 0)
            {
                // The buffer is sized from the length reported by the first call, which the second
                // call fills.
                byte[] mszReaders = new byte[(int)pcchReaders];
                result = (uint)SCardListReaders(context, null, mszReaders, ref pcchReaders);
                if (result == 0)
                {
                    string[] strSplit = {
                        $"{Convert.ToChar(0x0)}"
                    };
                    // The list is a multi-string of names, each ending in a NUL, with an extra NUL
                    // at the end; splitting on NUL and dropping empty entries turns "Reader
                    // A\0Reader B\0\0" into two names.
                    preaderarray = Encoding.Default.GetString(mszReaders).Split(strSplit, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            return (preaderarray);
        }

        /// <summary>
        /// Returns the native status (zero on success) and writes the new card handle into hCard,
        /// which Transmit needs.
        /// </summary>
        internal static uint Connect(nint hContext, string readername, ref nint hCard, ref int activeprotocol)
        {
            uint result = 0;
            nint mode = 2;
            // Requests protocol value 1, which is CardProtocols.T0.
            nint protocol = (nint)CardProtocols.T0;
            // The protocol the card negotiates comes back in active and is handed to the caller.
            nint active = activeprotocol;
            result = (uint)SCardConnect(hContext, readername, mode, protocol, ref hCard, ref active);
            activeprotocol = (int)active;
            return (result);
        }

        /// <summary>
        /// Transfer data using smart card commands. After sending data to the card, get the results, etc.
        /// </summary> 
        /// <param name="hcard"></param>
        /// <param name="protocol"></param>
        /// <param name="ClaInsP1P2"></param>
        /// <param name="lcdata">CData value (character string according to the command)</param>
        /// <param name="le"></param>
        /// <param name="ledata"></param>
        /// <param name="sw1sw2">Status bytes SW1 and SW2 of the response</param>
        /// <returns>Processing Result</returns>
        internal static uint Transmit(nint hcard, int protocol, byte[] ClaInsP1P2, byte[] lcdata, ref int le, out byte[] ledata, out byte[] sw1sw2)
        {
            // Both outputs stay null unless the exchange succeeds, so callers must check that the
            // result is zero before reading ledata or sw1sw2.
            byte[] outdata = null;
            byte[] recvdata = null;
            uint result = 0;
            try
            {
                SCard_IO_Request ioReq = new SCard_IO_Request();
                ioReq.dwProtocol = protocol;
                ioReq.cbPciLength = 8;

                byte[] sendBuf = null;
                // The fifth byte of the command is Lc, the data length, when there is data to
                // send, and Le, the expected reply length, otherwise. Because it is a single byte,
                // lcdata and le must be 255 or less.
                if (lcdata != null && lcdata.Length > 0) // when had neccessary data
                {
                    // For example, a 4-byte header with 8 data bytes gives a 13-byte buffer:
                    // header, one length byte of 8, then the data.
                    sendBuf = new byte[5 + lcdata.Length]; // Send buf length (header 4byte + length 1byte)
                    sendBuf[4] = (byte)lcdata.Length; // Header Length Injection
                    Array.Copy(lcdata, 0, sendBuf, 5, lcdata.Length);// Inject lcdata into sendBuf
                }
                else
                {
                    sendBuf = new byte[5]; // Header 4byte + length 1byte
                    sendBuf[4] = (byte)le; // Header Length Injection
                }
                // The header is copied after the length byte and data, but into offsets 0 to 3, so
                // the order of these steps does not matter. ClaInsP1P2 must hold at least 4 bytes.
                Array.Copy(ClaInsP1P2, 0, sendBuf, 0, 4); // Inject command and arguments into sendBuf. (ClaInsP1P2 is header)

                // The capacity is le plus 2 for the status bytes. For example, le = 16 gives an
                // 18-byte receive buffer.
                uint recvBufLen = (uint)le + 2; //Receive Buffer length == length of Le(from request) + 2(SW1,SW2)
                uint iRes = recvBufLen;
                byte[] recvBuf = new byte[recvBufLen]; // Recv buf length == length of Le(from request) + 2(SW1,SW2)
                nint bufLen = sendBuf.Length;
                nint recl = (nint)iRes;
                // A null receive protocol-control pointer is passed, so no protocol information is
                // returned for the reply.
                result = (uint)SCardTransmit(hcard, ref ioReq, sendBuf, bufLen, IntPtr.Zero, recvBuf, ref recl);
                if (result == 0)
                {
                    // The count of bytes actually received replaces the capacity. For example, a
                    // 12-byte reply yields 10 data bytes and 2 status bytes.
                    iRes = (uint)recl;
                    outdata = new byte[iRes - 2]; // response data = length of Le(response) + 2(SW1,SW2)
                    Array.Copy(recvBuf, outdata, iRes - 2); // Response Data only Copy as much as the length of Le. last 2 bytes are SW1 and SW2.
                    recvdata = new byte[] { recvBuf[iRes - 2], recvBuf[iRes - 1] }; // status bytes SW1 and SW2
                }
            }
            catch (Exception ex)
            {
                // Any exception is turned into a status code, so this method reports failure only
                // through its return value and null outputs.
                result = (uint)Errors.ErrFatal; //SCARD_E_INTERNAL_ERROR
            }
            ledata = outdata;
            sw1sw2 = recvdata;
            return (result);
        }

        #endregion


        #region Returns a value of the specified type from an object. If conversion is not possible, default value for the specified type is returned.
        /// <summary>
        /// Returns a byte type value from an object. If conversion is not possible, default value for the type is returned.
        /// </summary>
        /// <returns>Returns a byte type value from an object. If conversion is not possible, default value for the type is returned.</returns>
        internal static byte ToByte(object pobj)
        {
            // Only a value that is already a boxed byte is returned directly; other numeric types
            // go through their string form below.
            if (pobj is byte)
                return (byte)pobj;
            else if (pobj is Boolean)
            {
                if ((bool)pobj)
                    return 1;
                else
                    return 0;
            }
            byte val = 0;
            // NumberStyles.Any accepts signs, thousands separators, currency symbols and exponents
            // in the current culture, but a value outside 0 to 255 fails and leaves 0. For
            // example, 300 yields 0.
            byte.TryParse(Convert.ToString(pobj), NumberStyles.Any, null, out val);

            return val;
        }

        /// <summary>
        /// Returns a int type value from an object. If conversion is not possible, default value for the type is returned.
        /// </summary>
        /// <returns>Returns a int type value from an object. If conversion is not possible, default value for the type is returned.</returns>
        internal static int ToInt(object pobj)
        {
            if (pobj is int)
                return (int)pobj;
            else if (pobj is Boolean)
            {
                if ((bool)pobj)
                    return 1;
                else
                    return 0;
            }
            int val = 0;
            // A boxed long or double reaches here as text; a value that does not fit in an int, or
            // that has a nonzero fraction, fails and yields 0.
            int.TryParse(Convert.ToString(pobj), NumberStyles.Any, null, out val);

            return val;
        }

        /// <summary>
        /// Returns a decimal type value from an object. If conversion is not possible, default value for the type is returned.
        /// </summary>
        /// <returns>Returns a decimal type value from an object. If conversion is not possible, default value for the type is returned.</returns>
        internal static decimal ToDecimal(object pobj)
        {
            if (pobj is decimal)
                return (decimal)pobj;
            else if (pobj is Boolean)
            {
                return (bool)pobj == true ? 1 : 0;
            }
            decimal val = 0;
            // The text is parsed with the current culture, so the decimal separator depends on the
            // machine's settings; a value that cannot be parsed gives 0.
            decimal.TryParse(Convert.ToString(pobj), NumberStyles.Any, null, out val);
            return val;
        }


        /// <summary>
        /// Returns a DateTime type value from an object. If conversion is not possible, default value for the type is returned.
        /// </summary>
        /// <returns>Returns a DateTime type value from an object. If conversion is not possible, default value for the type is returned.</returns>
        internal static DateTime ToDateTime(object pobj)
        {
            if (pobj is DateTime)
                return (DateTime)pobj;

            DateTime dt;
            // Formats are tried against the text with the current culture; "G" covers that
            // culture's general date and time form, and the other formats cover year-first dates
            // with or without a time of day.
            DateTime.TryParseExact(Convert.ToString(pobj),
                                  new string[] { "G", "yyyyMMdd HH:mm:ss", "yyyy/M/d HH:mm:ss", "yyyy-M-d HH:mm:ss", "yyyy.M.d HH:mm:ss", "yyyyMMdd", "yyyy/M/d", "yyyy-M-d", "yyyy.M.d" },
                                  null,
                                  DateTimeStyles.None, //DateTimeStyles
                                  out dt
                                  );

            // When no format matches, dt holds DateTime.MinValue, which is the failure result
            // callers receive.
            return dt;
        }
        #endregion


        /// <summary>
        /// The object must be a marshalable structure or formatted class; the result holds its
        /// unmanaged layout, which can differ from its managed layout.
        /// </summary>
        public static byte[] StructToByte(object any)
        {
            int size = Marshal.SizeOf(any);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, buffer, size); // array fields left null are not written by StructureToPtr
            // false means the unmanaged block has no previous contents whose nested allocations
            // need freeing, which holds for freshly allocated memory.
            Marshal.StructureToPtr(any, buffer, false);
            byte[] bytes = new byte[size];
            Marshal.Copy(buffer, bytes, 0, size);
            Marshal.FreeHGlobal(buffer);
            return bytes;
        }

        /// <summary>
        /// data must not be null; only the first SizeOf(any) bytes are read and any extra bytes are
        /// ignored.
        /// </summary>
        public static object ByteToStruct(byte[] data, Type any)
        {
            int size = Marshal.SizeOf(any);
            // A shorter array returns null instead of reading past its end, so callers must check
            // for null before casting.
            if (size > data.Length)
                return null;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(data, 0, buffer, size);
            // PtrToStructure builds a new managed object from the unmanaged copy, so the buffer
            // can be freed right after.
            object obj = Marshal.PtrToStructure(buffer, any);
            Marshal.FreeHGlobal(buffer);
            return obj;
        }


    }
}
