/*
 * Mirrors a native reply record byte for byte, so it can be marshalled between unmanaged memory
 * and managed code, with text held in fixed-length byte arrays. Field order and sizes define the
 * layout, so moving or resizing a field shifts every later offset.
 */
using System;
using System.Runtime.InteropServices;
namespace EVTEVEX.Entity
{
    /// <summary>
    /// Pack = 1 leaves no padding, so each offset is the running sum of earlier sizes: ErrorMessage
    /// starts at 2, PAN at 62, and the record totals 1254 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PAXResponse2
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
        /// <summary>
        /// This field sits at offset 180, straight after RRN, with no alignment gap.
        /// </summary>
        public ushort RequestType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ExpireDate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] BatchNo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] ReqRefNo;
        public ushort ExtraSize;
        /// <summary>
        /// 0x400 is 1024 bytes, the largest field, starting at offset 206 right after ExtraSize.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (0x400))]
        public byte[] ExtraData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] MobileNo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] VatID;
    }
}
