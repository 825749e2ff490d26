/*
 * Defines the result shapes handed back to callers and the fixed-layout structs exchanged with
 * unmanaged code. Response is the general envelope: an integer code (0 unless set), an optional
 * message, an optional object payload and an optional pan string. GetError turns an Error value
 * into a code-only envelope. The remaining classes are property bags for individual results such
 * as purchases, receipts, settlements and VAT replies, which the object-typed data property can
 * hold. The PAX structs use Pack = 1, so their byte layout is fixed by field order and SizeConst
 * alone.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EVTEVEX.Entity
{

    /// <summary>
    /// The string and object constructor overloads overlap, so the choice matters. Response(5,
    /// null) binds to (int, string) and sets message, and Response(5, "m", "x") binds to (int,
    /// string, string) and sets pan rather than data. Cast a string to object to reach the data
    /// overloads.
    /// </summary>
    public class Response
    {
        public int code { get; set; }
        public string message { get; set; }
        public object data { get; set; }
        /// <summary>
        /// Among the constructors, only the (int, string, string) overload assigns this.
        /// </summary>
        public string pan { get; set; }

        /// <summary>
        /// Leaves message, data and pan null with code 0.
        /// </summary>
        public Response()
        {
            this.code = 0;
        }

        public Response(int code)
        {
            this.code = code;
        }

        public Response(int code, string message, string pan)
        {
            this.code = code;
            this.message = message;
            this.pan = pan;
        }

        public Response(int code, string message)
        {
            this.code = code;
            this.message = message;
        }

        /// <summary>
        /// Receives any non-string second argument, such as a result instance; message stays null.
        /// </summary>
        public Response(int code, object data)
        {
            this.code = code;
            this.data = data;
        }

        public Response(int code, string message, object data)
        {
            this.code = code;
            this.message = message;
            this.data = data;
        }

        /// <summary>
        /// Casts the enum to its underlying int, so Error.SmallAmount yields code 1001 with
        /// message, data and pan all null. An undefined Error value passes through as its raw
        /// number.
        /// </summary>
        public static Response GetError(Error err)
        {
            return new Response((int)err);
        }


    }



    /// <summary>
    /// isSendEmail is an int here but a string in ResponseVatOts, so values cannot be copied
    /// between the two without conversion.
    /// </summary>
    internal class ResponseVatps
    {
        public string rrn { get; set; }
        public string code { get; set; }
        public string msg { get; set; }
        public string email { get; set; }
        public int isSendEmail { get; set; }
    }

    internal class ResponseVatOts
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string status { get; set; }
        public string loginName { get; set; }
        public string email { get; set; }
        public string isSendEmail { get; set; }
    }

    internal class RequestVatTalnevan
    {
        public string username { get; set; }
        public string password { get; set; }
        public string rrn { get; set; }
        public string mobileno { get; set; }
        public string VatID { get; set; }
        public string qrdata { get; set; }
        public string htmldata { get; set; }
        public string extra { get; set; }
    }

    /// <summary>
    /// Has no members; serialised with Newtonsoft.Json it produces an empty object.
    /// </summary>
    internal class ResponseClear
    {
    }

    internal class ResponseEcho
    {
        public string DateTime { get; set; }
    }

    internal class ResponseError
    {
        public string responseCode { get; set; }
        public string dateTime { get; set; }
        public string terminalId { get; set; }
        public string serialNo { get; set; }
        public string merchantId { get; set; }
        public string message { get; set; }
    }

    internal class ResponseKey
    {
        public string keyValue { get; set; }
        public string keyTag { get; set; }
        public string keyGen { get; set; }
    }

    /// <summary>
    /// Most file contents pair with a separate name property (appFile/appFileName,
    /// keyFile/keyFileName and so on), while the pic…File entries have no name counterpart. The
    /// port, counts and timeouts are strings and need parsing before numeric use.
    /// </summary>
    internal class ResponseProfile
    {
        public string appFile { get; set; }
        public string appFileName { get; set; }
        public string binRangeFile { get; set; }
        public string binRangeFileName { get; set; }
        public string cardHostIp { get; set; }
        public string cardHostPort { get; set; }
        public string cardVatPassword { get; set; }
        public string cardVatUrl { get; set; }
        public string cardVatUserName { get; set; }
        public string curFile { get; set; }
        public string curFileName { get; set; }
        public string edcInfoFile { get; set; }
        public string edcInfoFileName { get; set; }
        public string errMsgHostFile { get; set; }
        public string errMsgHostFileName { get; set; }
        public string keyFile { get; set; }
        public string keyFileName { get; set; }
        public string qrCheckCount { get; set; }
        public string qrCheckWaitSeconds { get; set; }
        public string qrDisplayTimeOut { get; set; }
        public string qrHostPublicKey { get; set; }
        public string qrHostUrl { get; set; }
        public string registerVat { get; set; }
        public string tranFile { get; set; }
        public string tranFileName { get; set; }
        public string settingUrl { get; set; }
        public string settingSession { get; set; }
        public string settingRole { get; set; }
        public string settingComp { get; set; }
        public string payeeCode { get; set; }
        public string posNo { get; set; }
        public string picLogoFile { get; set; }
        public string picProcessingFile { get; set; }
        public string picErrorFile { get; set; }
        public string picHeadInsertFile { get; set; }
        public string picHeadMainFile { get; set; }
        public string picHeadHolderFile { get; set; }
        public string binFile { get; set; }
        public string binFileName { get; set; }
    }

    /// <summary>
    /// Holds the text fields of posPaymentResponse2 as strings, without ResponseCode, ErrorMessage,
    /// RequestType and ExtraSize. Filling it from that struct means decoding each byte buffer to
    /// text.
    /// </summary>
    internal class ResponsePurchase
    {
        public string PAN { get; set; }
        public string CardHolder { get; set; }
        public string Trace { get; set; }
        public string DateTime { get; set; }
        public string Amount { get; set; }
        public string Currency { get; set; }
        public string ApprovalCode { get; set; }
        public string TerminalID { get; set; }
        public string MerchantID { get; set; }
        public string RRN { get; set; }
        public string ExpireDate { get; set; }
        public string BatchNo { get; set; }
        public string ReqRefNo { get; set; }
        public string ExtraData { get; set; }
        public string MobileNo { get; set; }
        public string VatID { get; set; }
    }

    public class ResponseQrPurchase
    {
        public string qpay_account_id { get; set; }
        public string qr_image { get; set; }
        public string qr_code { get; set; }
        /// <summary>
        /// This is a public field, not a property, and every new instance starts with it set to 1.
        /// Newtonsoft.Json serialises public fields by default, so it appears alongside the
        /// properties.
        /// </summary>
        public int Flag = 1;
    }

    /// <summary>
    /// Unlike ResponsePurchase, Trace is a uint and Amount a decimal. A trace held as 000123
    /// therefore becomes 123 and loses its leading zeros.
    /// </summary>
    internal class ResponseReceipt
    {
        public string responseCode { get; set; }
        public int TranType { get; set; }
        public string PAN { get; set; }
        public string CardHolder { get; set; }
        public uint Trace { get; set; }
        public string DateTime { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string ApprovalCode { get; set; }
        public string TerminalID { get; set; }
        public string MerchantID { get; set; }
        public string RRN { get; set; }
        public string extraData { get; set; }
        public string expireDate { get; set; }
        public string batchNo { get; set; }
    }

    internal class ResponseSerialNo
    {
        public string SerialNo { get; set; }
    }

    /// <summary>
    /// Typed counterpart of settleResponse: TranType widens from byte to int, Amount becomes a
    /// decimal and the code becomes a string.
    /// </summary>
    internal class ResponseSettle
    {
        public string responseCode { get; set; }
        public int TranType { get; set; }
        public string PAN { get; set; }
        public decimal Amount { get; set; }
        public string RRN { get; set; }
    }

    internal class ResponseBalance
    {
        public string PAN { get; set; }
        public string CardHolder { get; set; }
        public uint Trace { get; set; }
        public string DateTime { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string ApprovalCode { get; set; }
        public string TerminalID { get; set; }
        public string MerchantID { get; set; }
    }

    /// <summary>
    /// Values start at 1001, well clear of the 0 that Response uses as its default code.
    /// </summary>
    public enum Error : int
    {
        SmallAmount = 1001,
        LargeAmount = 1002
    }

    internal class ResponseSettlement
    {
        public string DateTime { get; set; }
        public string terminalId { get; set; }
        public string merchantId { get; set; }
        public decimal settledAmnt { get; set; }
        public decimal totalVoidAmt { get; set; }
        public int totalVoidCnt { get; set; }
        public int settledCount { get; set; }
        /// <summary>
        /// Initialised to an empty list, so a new instance can be appended to without a null check.
        /// Deserialising JSON that lacks a data key leaves this empty list in place.
        /// </summary>
        public List<Card> data { get; set; } = new List<Card>();
    }

    internal class ResponseTermNo
    {
        public string TerminalNo { get; set; }
    }

    /// <summary>
    /// code and issendmail are ints here, whereas ResponseVatOts holds code and isSendEmail as
    /// strings.
    /// </summary>
    internal class ResponseVatTalnevan
    {
        public string rrn { get; set; }
        public int code { get; set; }
        public string msg { get; set; }
        public int issendmail { get; set; }
        public string email { get; set; }
    }

    internal class ResponseVoid
    {
        public string DateTime { get; set; }
    }

    /// <summary>
    /// Has the same members and types as ResponseBalance.
    /// </summary>
    internal class RefundResponse
    {
        public string PAN { get; set; }
        public string CardHolder { get; set; }
        public uint Trace { get; set; }
        public string DateTime { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string ApprovalCode { get; set; }
        public string TerminalID { get; set; }
        public string MerchantID { get; set; }
    }

    /// <summary>
    /// Packs to 1+12+3+497 = 513 bytes. TimeOut is a one-element array, so it carries a single byte
    /// from 0 to 255.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PAX7000
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public byte[] TimeOut;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] Amount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Currency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 497)]
        public byte[] QrData;
    }

    /// <summary>
    /// Totals 512 bytes: a one-byte Code followed by a 511-byte Data buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PAX7001
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public byte[] Code;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 511)]
        public byte[] Data;
    }

    /// <summary>
    /// Offsets run Amount 0, RRN 12, ApprovalCode 24, TraceNo 30, ExtraSize 42 and ExtraData 44,
    /// for 108 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PAXRequest1
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] Amount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] RRN;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] ApprovalCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] TraceNo;
        public ushort ExtraSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] ExtraData;
    }

    /// <summary>
    /// Same header as posPaymentRequest2 but with a 512-byte buffer, for 516 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PAXRequest2
    {
        public ushort MsgType;
        public ushort DataSize;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public byte[] Data;
    }

    /// <summary>
    /// Identical to posPaymentResponse1 up to DataSize at offset 120; only the Data buffer shrinks
    /// to 512 bytes, giving 634 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PAXResponse1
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
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public byte[] Data;
    }

    /// <summary>
    /// Follows the field order of posPaymentResponse2 from PAN to RRN, but without ErrorMessage,
    /// and ends in a single TranType byte. Pack = 1 matters at the end: the fields sum to 121
    /// bytes, and default packing would round the size up to 122 for the leading ushort, so
    /// Marshal.SizeOf would no longer give 121.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PAXResponse2Lite
    {
        public ushort ResponseCode;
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
        public byte TranType;
    };

}
