/*
 * Data shapes for the MMM request and response messages, keyed by short codes. The login, refund
 * and sell requests inherit the SecureData fields and add their own, several of them preset.
 * RequestData is one flat shape holding the SD, EK and SG slots plus the union of request fields
 * and spare RS0 to RS9 slots. The refund and sell responses extend the common Response with extra
 * codes.
 */
using System;

namespace TORRIDOR.OTSApi.MMM
{
    /// <summary>
    /// The only request shape here that does not inherit SecureData, carrying the transaction
    /// number alongside the code and date.
    /// </summary>
    [Serializable]
    public class RequestConn
    {
        //Гүйлгээний код
        public string TC { get; set; }
        //Giuulgeenii dugaar
        public string TR { get; set; }
        //Гүйлгээний огноо, цаг yyyymmddHHmmss
        public string TD { get; set; }
    }
    [Serializable]
    public class RequestLogin : SecureData
    {
        //Гүйлгээний код
        public string TC { get; set; }
        //Гүйлгээний огноо, цаг
        public string TD { get; set; }
        public string RS0 { get; set; }
        public string RS1 { get; set; }
        public string RS2 { get; set; }
        /// <summary>
        /// CH and LN are public fields, not properties, set to "4" and "0" on each new instance. A
        /// caller that never assigns them still carries these values, and Json.NET serializes
        /// public fields by default.
        /// </summary>
        public string CH = "4";
        public string LN = "0";
    }
    [Serializable]
    public class RequestRefund : SecureData
    {
        //Гүйлгээний код
        public string TC { get; set; }
        //Гүйлгээний огноо, цаг
        public string TD { get; set; }
        //Гүйлгээний утга
        public string DS { get; set; }
        public string RS0 { get; set; }
        public string RS1 { get; set; }
        public string RS2 { get; set; }
        /// <summary>
        /// Follows the same preset pattern as the login request, with CY fixed to "MNT" instead of
        /// LN.
        /// </summary>
        public string CH = "4";
        public string CY = "MNT";
    }
    [Serializable]
    public class RequestSell : SecureData
    {
        //Гүйлгээний код
        public string TC { get; set; }
        //Төлбөр хүлээн авагчын код
        public string BN { get; set; }
        //Гүйлгээний огноо, цаг
        public string TD { get; set; }
        public string AH { get; set; }
        //Дансны дугаар
        public string MN { get; set; }
        //Гүйлгээний дүн
        public string TL { get; set; }
        //Гүйлгээний утга
        public string DS { get; set; }
        //Тооцоо хийсэн огноо
        public string ED { get; set; }
        //Терминал дугаар
        public string CSN { get; set; }
        public string PEM { get; set; }
        public string PCC { get; set; }
        public string RS0 { get; set; }
        public string RS1 { get; set; }
        public string RS2 { get; set; }
        /// <summary>
        /// The sell request presets all three: CH, LN and CY.
        /// </summary>
        public string CH = "4";
        public string LN = "0";
        public string CY = "MNT";
    }
    /// <summary>
    /// Unlike the request classes, every member here is a property that starts as null, including
    /// CH, LN and CY, so their presets do not carry over unless copied in.
    /// </summary>
    public class RequestData
    {
        public string SD { get; set; }
        public string EK { get; set; }
        public string SG { get; set; }
        //Гүйлгээний код
        public string TC { get; set; }
        //Төлбөр хүлээн авагчын код
        public string BN { get; set; }
        public string TD { get; set; }
        public string CH { get; set; }
        public string AH { get; set; }
        //Дансны дугаар
        public string MN { get; set; }
        //Гүйлгээний дүн
        public string TL { get; set; }
        public string LN { get; set; }
        //Мөнгөн тэмдэгт Default - “MNT”
        public string CY { get; set; }
        //Гүйлгээний утга
        public string DS { get; set; }
        //Тооцоо хийсэн огноо
        public string ED { get; set; }
        //Терминал дугаар
        public string CSN { get; set; }
        public string PEM { get; set; }
        public string PCC { get; set; }
        public string RS0 { get; set; }
        public string RS1 { get; set; }
        public string RS2 { get; set; }
        public string RS3 { get; set; }
        public string RS4 { get; set; }
        public string RS5 { get; set; }
        public string RS6 { get; set; }
        public string RS7 { get; set; }
        public string RS8 { get; set; }
        public string RS9 { get; set; }
    }
    [Serializable]
    public class Response
    {
        //Хүсэлтээс авсан системийн давтагдашгүй гүйлгээний дугаар
        public string TR { get; set; }
        //Алдааны код
        public string RC { get; set; }
        //Алдааны тайлбар
        public string RD { get; set; }
    }
    /// <summary>
    /// Refund and sell replies share TR, RC and RD from Response, and only the sell reply adds AF
    /// and RS0.
    /// </summary>
    [Serializable]
    public class ResponseRefund : Response
    {
        public string SC { get; set; }
        //Гүйлгээний дугаар
        public string RN { get; set; }
    }
    [Serializable]
    public class ResponseSell : Response
    {
        public string SC { get; set; }
        public string AF { get; set; }
        //Гүйлгээний дугаар
        public string RN { get; set; }
        public string RS0 { get; set; }
    }
    /// <summary>
    /// Base for the login, refund and sell requests. None of these members has a default.
    /// </summary>
    public class SecureData
    {
        public string CI { get; set; }
        public string TR { get; set; }
        public string TA { get; set; }
        public string MI { get; set; }
        public string TN { get; set; }
        public string TAN { get; set; }
        public string TK2 { get; set; }
        public string LW { get; set; }
        public string PIN { get; set; }
    }
}
