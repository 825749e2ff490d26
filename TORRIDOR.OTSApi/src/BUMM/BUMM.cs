/*
 * Declares the request shapes that CMain turns into JSON for the remote API. Request is a wide
 * flat set of properties for general calls, and RequestFin is a narrower set used by
 * SendRequestFin. filterData nests inside Request, and billData groups three bill values.
 * RequestData and RequestDataFin extend the two request types with three more string properties
 * each. The types hold no logic: CMain passes a Request to CEncrypter.Encrypt or a RequestFin to
 * CEncrypter.EncryptFin, then serializes the returned value with null properties left out of the
 * JSON.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Data.OleDb;

namespace TORRIDOR.OTSApi.BUMM
{
    /// <summary>
    /// Nearly every value is a string, so amounts, dates, counts and flags travel as text and
    /// nothing in this type parses or checks them. Apart from the nested filterData, a few
    /// properties are typed object or object[] so they can hold any structure, and sessionType is
    /// the only int.
    /// </summary>
    [Serializable]
    public class Request
    {
        public string addressShort { get; set; }
        public string adminLock { get; set; }
        public string addressRegister { get; set; }
        public string affiliateId { get; set; }
        public string approve { get; set; }
        public string approveUrl { get; set; }
        public string aquireFee { get; set; }
        public string arrayList { get; set; }
        public string arrearDay { get; set; }
        public string autoAcntId { get; set; }
        public string autoEndDate { get; set; }
        public string autoPayment { get; set; }
        public string autoRepeat { get; set; }
        public string autoStartDate { get; set; }
        public string autoWorkDate { get; set; }
        public string availableBalance { get; set; }
        public string backUrl { get; set; }
        public string batchNumber { get; set; }
        public string bCustFName { get; set; }
        public string bCustId { get; set; }
        /// <summary>
        /// Typed object here but string on RequestFin, so a value cannot be moved from this
        /// property to the RequestFin one without a cast or conversion.
        /// </summary>
        public object bCustIdExt { get; set; }
        public string bCustLName { get; set; }
        public string billAmount { get; set; }
        public string billId { get; set; }
        public string billIdExt { get; set; }
        /// <summary>
        /// Declared as object so that any list or nested structure can be assigned. Newtonsoft
        /// writes an object-typed property according to the runtime type of the value it holds.
        /// </summary>
        public object bills { get; set; }
        public string branchId { get; set; }
        public string branchName { get; set; }
        public string bankTranId { get; set; }
        public string bankTranDate { get; set; }
        public string birthDate { get; set; }
        public string cashierNo { get; set; }
        public string changeDate { get; set; }
        public string channel { get; set; }
        public string channelName { get; set; }
        public string createdDate { get; set; }
        public string creditAmount { get; set; }
        public string currentPage { get; set; }
        public string custId { get; set; }
        public string custName { get; set; }
        public string custType { get; set; }
        public string declarationdate { get; set; }
        public string declineUrl { get; set; }
        public string deviceAppVersion { get; set; }
        public string deviceImei { get; set; }
        public string deviceIp { get; set; }
        public string deviceMac { get; set; }
        public string deviceName { get; set; }
        public string deviceOsVersion { get; set; }
        public string dicParams { get; set; }
        public string directorName { get; set; }
        public string dstAcntCur { get; set; }
        public string dstAcntId { get; set; }
        public string dstAcntMode { get; set; }
        public string dstAcntName { get; set; }
        public string dstAcntNo { get; set; }
        public string dstInstId { get; set; }
        public string dstInstName { get; set; }
        public string dstMsisdn { get; set; }
        public string description { get; set; }
        public string email { get; set; }
        public string endDate { get; set; }
        public string expireDate { get; set; }
        public string extendYear { get; set; }
        public string familyName { get; set; }
        public string feeAmount { get; set; }
        public string feedBack { get; set; }
        public string firstName { get; set; }
        public string flag { get; set; }
        /// <summary>
        /// The property and its type share the name filterData. When serialized, it appears as a
        /// nested JSON object with its own seven string fields, not as a single string.
        /// </summary>
        public filterData filterData { get; set; }
        public string gender { get; set; }
        public string genderName { get; set; }
        public string hasInvoice { get; set; }
        public string hint { get; set; }
        public string invoice { get; set; }
        public string invoiceType { get; set; }
        public string isAuto { get; set; }
        public string isAutoTran { get; set; }
        public string isCorporate { get; set; }
        public string isCount { get; set; }
        public string isUpdate { get; set; }
        public string itemExtra { get; set; }
        public string itemExtra2 { get; set; }
        public string itemExtra3 { get; set; }
        public string itemExtra4 { get; set; }
        public string itemName { get; set; }
        public string itemName2 { get; set; }
        public string itemOrder { get; set; }
        public string itemStatus { get; set; }
        public string itemValue { get; set; }
        public string keyField { get; set; }
        public string keyFieldType { get; set; }
        public string lang { get; set; }
        public string lastName { get; set; }
        public string ledgerBalance { get; set; }
        public string loginName { get; set; }
        public string listOrder { get; set; }
        public string newPinPass1 { get; set; }
        public string newPinPass2 { get; set; }
        public string notifType { get; set; }
        public string qrBankCode { get; set; }
        public string qrAccountName { get; set; }
        public string qrAccountNumber { get; set; }
        public object qrAdditionalFields { get; set; }
        public string qrCompanyRegister { get; set; }
        public string qrCode { get; set; }
        public string qrInvoiceId { get; set; }
        public string qrVatType { get; set; }
        public string qrSubcribeFlag { get; set; }
        public string qrPageLimit { get; set; }
        public string qrPageNumber { get; set; }
        public string qrPaymentId { get; set; }
        public string qrQpayAccountId { get; set; }
        public string qrObjectType { get; set; }
        public string qrObjectId { get; set; }
        public string qrType { get; set; }
        public string qrTranRate { get; set; }
        public string officeCode { get; set; }
        public string officeList { get; set; }
        public string officeName { get; set; }
        public string orgName { get; set; }
        public string overPayAllow { get; set; }
        public string pageCount { get; set; }
        public string paidList { get; set; }
        public string paidListCount { get; set; }
        public string pan { get; set; }
        public object paramArray { get; set; }
        public object paramName { get; set; }
        public string paramVersion { get; set; }
        public string partialPayAllow { get; set; }
        public string pass { get; set; }
        public string passBlock { get; set; }
        public string payAmount { get; set; }
        public string payeeId { get; set; }
        public string payeeType { get; set; }
        public string payeeMsisdn { get; set; }
        public string payeeName { get; set; }
        public string payeeProdCode { get; set; }
        public string payeeProdName { get; set; }
        public string payerId { get; set; }
        public object payeeIds { get; set; }
        public string paymentId{ get; set; }
        public string phone { get; set; }
        public string pin { get; set; }
        public string pinEnc { get; set; }
        public string pinBlock { get; set; }
        public string posId { get; set; }
        public string princbal { get; set; }
        public string propertyId { get; set; }
        public string recDate { get; set; }
        public string refNo { get; set; }
        public string regDate { get; set; }
        public string registerNo { get; set; }
        public string responseCode { get; set; }
        public object responseData { get; set; }
        public string responseDesc { get; set; }
        /// <summary>
        /// Besides responseCode, responseDesc and responseData, the request also carries this array
        /// of object. Each element may have a different runtime type.
        /// </summary>
        public object[] responseParam { get; set; }
        public string rowCount { get; set; }
        public string scDate { get; set; }
        public string scratchCardId { get; set; }
        public string secretAnswer { get; set; }
        public string secretQuestion { get; set; }
        public string secretQuestionId { get; set; }
        public string selfSuspend { get; set; }
        public string sendEmail { get; set; }
        public string sendSMS { get; set; }
        public string serviceId { get; set; }
        public string serviceType { get; set; }
        public string sessionToken { get; set; }
        /// <summary>
        /// As a value type, this property can never be null, so null-ignoring serialization cannot
        /// drop it. It is written as 0 when the caller leaves it unset.
        /// </summary>
        public int sessionType { get; set; }
        public string smartNotifId { get; set; }
        public string srcAcntCur { get; set; }
        public string srcAcntId { get; set; }
        public string srcAcntName { get; set; }
        public string srcAcntNo { get; set; }
        public string srcInstId { get; set; }
        public string srcMsisdn { get; set; }
        public string startDate { get; set; }
        public string status { get; set; }
        public string statusName { get; set; }
        public string tan { get; set; }
        public string tanCounter { get; set; }
        public string taxTypeCode { get; set; }
        public string taxTypeList { get; set; }
        public string taxTypeName { get; set; }
        public string tempId { get; set; }
        public string tempName { get; set; }
        public string terminalLocation { get; set; }
        public string terminalNo { get; set; }
        public string timeZone { get; set; }
        public string totalCount { get; set; }
        public string traceNo { get; set; }
        /// <summary>
        /// The amount is held as text, so its precision and decimal separator are whatever the
        /// caller writes. No conversion happens in this type.
        /// </summary>
        public string tranAmount { get; set; }
        public string tranCode { get; set; }
        public string tranCur { get; set; }
        public string tranDate { get; set; }
        public string tranDesc { get; set; }
        public string tranSource { get; set; }
        public string tranStatus { get; set; }
        public string vatAmount { get; set; }
        public string vatRegNo { get; set; }
        public string VatID { get; set; }
        public string vatQrData { get; set; }
        public string withoutBillPayAllow { get; set; }
        public string year { get; set; }
        public string jsonRequest { get; set; }
    }

    /// <summary>
    /// Holds seven string criteria under Request.filterData. Every one of these names also exists
    /// as a top-level Request property, so the same kind of value can appear in either place.
    /// </summary>
    [Serializable]
    public class filterData
    {
        public string tranCode { get; set; }
        public string channel { get; set; }
        public string tranStatus { get; set; }
        public string srcMsisdn { get; set; }
        public string srcAcntNo { get; set; }
        public string dstMsisdn { get; set; }
        public string refNo { get; set; }
    }

    /// <summary>
    /// Groups a bill identifier with an amount and a currency, all as strings. The same three names
    /// also exist as top-level properties of both Request and RequestFin.
    /// </summary>
    [Serializable]
    public class billData
    {
        public string billId { get; set; }
        public string tranAmount { get; set; }
        public string tranCur { get; set; }
    }

    /// <summary>
    /// Inherits every Request property and adds three strings, SD, EK and SG. An instance can be
    /// passed anywhere a Request is expected, including CMain.SendRequest.
    /// </summary>
    [Serializable]
    public class RequestData: Request
    {
        public string SD { get; set; }
        public string EK { get; set; }
        public string SG { get; set; }
    }

    /// <summary>
    /// Adds the same three strings, SD, EK and SG, on top of every RequestFin property. An instance
    /// is accepted anywhere a RequestFin is, such as CMain.SendRequestFin.
    /// </summary>
    [Serializable]
    public class RequestDataFin : RequestFin
    {
        public string SD { get; set; }
        public string EK { get; set; }
        public string SG { get; set; }
    }

    /// <summary>
    /// Passed to CMain.SendRequestFin, which runs it through CEncrypter.EncryptFin instead of
    /// Encrypt. It overlaps Request but is not a subset: srcAcntMode, srcInstName, track2 and
    /// userType exist only here. Its only object-typed property is bills, and it has no int or
    /// nested-object properties.
    /// </summary>
    [Serializable]
    public class RequestFin
    {
        public string batchNumber { get; set; }
        public string bankTranId { get; set; }
        public string bankTranDate { get; set; }
        public string bCustFName { get; set; }
        public string bCustId { get; set; }
        /// <summary>
        /// A string here, unlike the object-typed bCustIdExt on Request.
        /// </summary>
        public string bCustIdExt { get; set; }
        public string bCustLName { get; set; }
        public string billAmount { get; set; }
        public string billId { get; set; }
        public string billIdExt { get; set; }
        public object bills { get; set; }
        public string branchId { get; set; }
        public string branchName { get; set; }
        public string cashierNo { get; set; }
        public string channel { get; set; }
        public string custId { get; set; }
        public string custName { get; set; }
        public string custType { get; set; }
        public string dstAcntCur { get; set; }
        public string dstAcntId { get; set; }
        public string dstAcntMode { get; set; }
        public string dstAcntName { get; set; }
        public string dstAcntNo { get; set; }
        public string dstInstId { get; set; }
        public string dstInstName { get; set; }
        public string dstMsisdn { get; set; }
        public string email { get; set; }
        public string hasInvoice { get; set; }
        public string invoice { get; set; }
        public string invoiceType { get; set; }
        public string keyField { get; set; }
        public string keyFieldType { get; set; }
        public string lang { get; set; }
        public string officeCode { get; set; }
        public string officeList { get; set; }
        public string officeName { get; set; }
        public string paidList { get; set; }
        public string paidListCount { get; set; }
        public string pan { get; set; }
        public string payAmount { get; set; }
        public string payeeId { get; set; }
        public string payeeMsisdn { get; set; }
        public string payeeName { get; set; }
        public string payeeProdCode { get; set; }
        public string payeeProdName { get; set; }
        public string payerId { get; set; }
        public string pin { get; set; }
        public string posId { get; set; }
        public string propertyId { get; set; }
        public string registerNo { get; set; }
        public string scDate { get; set; }
        public string scratchCardId { get; set; }
        public string serviceId { get; set; }
        public string serviceType { get; set; }
        public string sessionToken { get; set; }
        public string srcAcntCur { get; set; }
        public string srcAcntId { get; set; }
        public string srcAcntMode { get; set; }
        public string srcAcntName { get; set; }
        public string srcAcntNo { get; set; }
        public string srcInstId { get; set; }
        public string srcInstName { get; set; }
        public string srcMsisdn { get; set; }
        public string tan { get; set; }
        public string taxTypeCode { get; set; }
        public string taxTypeList { get; set; }
        public string taxTypeName { get; set; }
        public string terminalLocation { get; set; }
        public string terminalNo { get; set; }
        public string traceNo { get; set; }
        public string track2 { get; set; }
        public string tranAmount { get; set; }
        public string tranCode { get; set; }
        public string tranCur { get; set; }
        public string tranDate { get; set; }
        public string tranDesc { get; set; }
        public string userType { get; set; }
        public string vatAmount { get; set; }
        public string vatRegNo { get; set; }
        public string VatID { get; set; }
        public string jsonRequest { get; set; }
    }
}
