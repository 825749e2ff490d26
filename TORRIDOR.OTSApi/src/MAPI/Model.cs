using System;
using System.Drawing;

namespace TORRIDOR.OTSApi.MAPI
{
    [Serializable]
    public class Request
    {
        //Гүйлгээний давтагдашгүй дугаар
        public string traceNo { get; set; }
        //Үйлчлүүлэгчийн утасны дугаар
        public string srcMsisdn { get; set; }
        //Үйлчлүүлэгчийн банкны индификатор
        public string srcInstId { get; set; }
        //Үйлчлүүлэгчийн баталгаажуулалтын код
        public string tan { get; set; }
        //Хүлээн авагчын код
        public string payeeId { get; set; }
        //POS төхөөрөмжийн sn дугаар
        public string posNo { get; set; }
        //Гүйлгээний дугаар
        public string billId { get; set; }
        //Гүйлгээ хийсэн огноо “yyyy.MM.dd HH:mm:ss”
        public string tranDate { get; set; }
        //Гүйлгээний дүн
        public string tranAmount { get; set; }
        //Гүйлгээний дүнгийн төрөл (mnt)
        public string tranCur { get; set; }
        //Гүйлгээний утга
        public string tranDesc { get; set; }
        //Валидлагдсан QR код
        public string qrCode { get; set; }
        //QR-н өнгө
        public string qrColor { get; set; }
        //QR-н хэмжээ
        public string qrSize { get; set; }
        //QR төлбөр төлөх хугацаа /мин/
        public string qrPaidLimit { get; set; }
        //Суваг. (0-web, 1-pc, 2-mobile, 3-atm, 4-pos)
        public string channel { get; set; }
        //Хэлний хувилбар (mn, en)
        public string lang { get; set; }
        //Төхөөрөмжийн ip хаяг
        public string deviceIp { get; set; }
        //Төхөөрөмжийн mac хаяг
        public string deviceMac { get; set; }
        //Компьютерийн нэр
        public string deviceName { get; set; }
        public string isCheckQr { get; set; }
        public string isClose { get; set; }
        public string refNo { get; set; }
        //Үйлчилгээг хүргэх/хүлээн авах утасны дугаар, вин код
        public string mobileNo { get; set; }
        //НӨАТ-ын төлбөрт ашигласан НӨАТ-ын QR код
        public string vatQrData { get; set; }
        //Хэрэглэгч татвар төлөгчийн дугаар
        public string VatID { get; set; }
        public string htmlData { get; set; }
        public string email { get; set; }
        public string extra { get; set; }
    }
    [Serializable]
    public class RequestData : Request
    {
        public string SD { get; set; }
        public string EK { get; set; }
        public string SG { get; set; }
    }
    [Serializable]
    public class Response
    {
        //Хүсэлтээс авсан системийн давтагдашгүй гүйлгээний дугаар
        public string traceNo { get; set; }
        //Алдааны код
        public string responseCode { get; set; }
        //Алдааны тайлбар
        public string responseDesc { get; set; }
        //Хариу өгөгдөл
        public Object responseData { get; set; }
        //Хариу өгөгдөл
        public Object[] responseParam { get; set; }
        public string refNo { get; set; }
        //Гүйлгээ хийсэн огноо ( “yyyy.MM.dd HH:mm:ss”)
        public string tranDate { get; set; }
        //Гүйлгээний дүн
        public string tranAmount { get; set; }
        public string feeAmount { get; set; }
        public string srcMsisdn { get; set; }
        public string billId { get; set; }
        //Үйлчилгээг хүргэх/хүлээн авах утасны дугаар, Вин код
        public string mobileNo { get; set; }
        //НӨАТ-ын дугаар ашигласан гүйлгээнд энэ утгыг буцаана
        public string VatID { get; set; }
        public Image qrImage { get; set; }
    }
    [Serializable]
    public class qrResponse
    {
        //PAYMENT/INVOICE
        public string type { get; set; }
        //Алдааны код
        public string result_code { get; set; }
        //Алдааны тайлбар
        public string result_msg { get; set; }
        //QR json өгөгдөл
        public qrJsonData6 json_data { get; set; }
        public string html_data { get; set; }
    }
    [Serializable]
    public class qrJsonData6
    {
        //QPay системд хандах дансны дугаар 
        public string qpay_account_id { get; set; }
        //QR image 
        public string qr_image { get; set; }
        //QR код
        public string qr_code { get; set; }
    }
    public class SecureData
    {
        //Гүйлгээний давтагдашгүй дугаар
        public string traceNo { get; set; }
        //Сканнер-ээр уншсан QR код 
        public string qrCode { get; set; }
        //Гүйлгээ хийж байгаа утасны дугаар
        public string srcMsisdn { get; set; }
        //Гүйлгээ хийж байгаа эзэмшигчийн нэвтэрсэн tan-г дамжуулах. 
        public string tan { get; set; }
    }
}
