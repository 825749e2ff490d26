/*
 * Defines request-side data shapes in two groups: four classes that hold record data entirely as
 * string properties, and four structs laid out for marshalling to and from unmanaged memory. The
 * classes carry every value as text, including limits and timestamps, so any parsing happens
 * wherever they are consumed. The structs hold each text field as a byte array whose length
 * SizeConst fixes. A caller therefore fills or reads whole fixed buffers rather than
 * variable-length strings, and a field's position depends only on the sizes of the fields before
 * it.
 */
using System.Runtime.InteropServices;

namespace EVTEVEX.Entity
{

    #region Request

    /// <summary>
    /// Every property is a string, including the limits and dates. If serialised with
    /// Newtonsoft.Json defaults, the property names become keys verbatim, so renaming one changes
    /// the wire format.
    /// </summary>
    public class IpposClss
    {
        public string type { get; set; }
        public string profileCode { get; set; }
        public string pinLimit { get; set; }
        public string floorLimit { get; set; }
        public string appId { get; set; }
        public string createdDatetime { get; set; }
        public string createdBy { get; set; }
        public string lastAccessDatetime { get; set; }
        public string lastAccessBy { get; set; }
    }
    
    public class IpposPicture
    {
        public string name { get; set; }
        public string fileValue { get; set; }
    }
    
    /// <summary>
    /// checkSum is stored as given; nothing here computes it or compares it with the other fields.
    /// </summary>
    public class IpposCapk
    {
        public string rid { get; set; }
        public string ridIndex { get; set; }
        public string modul { get; set; }
        public string exponent { get; set; }
        public string expDate { get; set; }
        public string checkSum { get; set; }
        public string issuerName { get; set; }
        public string createdDatetime { get; set; }
        public string lastAccessDatetime { get; set; }
        public string createdBy { get; set; }
        public string lastAccessBy { get; set; }
    }
    
    public class IpposMerchTerminal
    {
        public string merchCode { get; set; }
        public string terminalCode { get; set; }
        public string createdDatetime { get; set; }
        public string createdBy { get; set; }
        public string lastAccessBy { get; set; }
        public string lastAccessDatetime { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// There is no StructLayout attribute, but C# structs default to sequential layout and every
    /// field is a byte array, so no padding arises: 12+12+32+900+1000+12 gives 1968 bytes.
    /// Marshal.StructureToPtr rejects an array shorter than its SizeConst, so each array must be
    /// allocated at full size before marshalling.
    /// </summary>
    internal struct posPaymentRequest
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] curr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] Amount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] vendor;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 900)]
        public byte[] userNo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1000)]
        public byte[] extra;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] TraceNo;
    };

    /// <summary>
    /// Pack = 1 stops alignment padding, so the offsets are MsgType 0, DataSize 2 and Data 4, for
    /// 2052 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct posPaymentRequest2
    {
        public ushort MsgType;
        public ushort DataSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
        public byte[] Data;
    }


    /// <summary>
    /// The fields pack end to end: ErrorMessage at 2, RequestType at 62, MerchantCode at 64,
    /// DataSize at 120 and Data at 122, for 2170 bytes in total. Arrays read back through
    /// Marshal.PtrToStructure always have exactly their SizeConst length, however much of them the
    /// data fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct posPaymentResponse1
    {
        public ushort ResponseCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
        public byte[] ErrorMessage;
        public ushort RequestType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] MerchantCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] TerminalCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] OrginatorNo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] AppID;
        public ushort DataSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
        public byte[] Data;
    }

    /// <summary>
    /// The packed total is 2278 bytes. The fixed fields up to RRN end at offset 180, RequestType
    /// takes 180–181, ExtraSize sits at 204 and ExtraData spans 206–2253, followed by MobileNo and
    /// VatID. Inserting or resizing any field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct posPaymentResponse2
    {
        public ushort ResponseCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
        public byte[] ErrorMessage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)]
        public byte[] PAN;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)]
        public byte[] CardHolder;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] Trace;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] DateTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] Amount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Currency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] ApprovalCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] TerminalID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
        public byte[] MerchantID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] RRN;
        public ushort RequestType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ExpireDate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] BatchNo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] ReqRefNo;
        public ushort ExtraSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
        public byte[] ExtraData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] MobileNo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] VatID;
    };

    /// <summary>
    /// There is no StructLayout attribute, so default packing applies. The fields still total an
    /// even 46 bytes (2+19+12+12+1) with no gaps, because the byte arrays need no alignment after
    /// the leading ushort.
    /// </summary>
    internal struct settleResponse
    {
        public ushort ResponseCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 19)]
        public byte[] PAN;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] Amount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] RRN;
        public byte TranType;
    };

    #endregion

}
