/*
 * Builds an outgoing request in which the traceNo, qrCode, srcMsisdn and tan values travel only
 * inside an encoded block. Encrypt copies the other fields across, serializes those four to JSON,
 * and fills SD, EK and SG from that JSON and the trace number through CApi.
 */
using System;
using Newtonsoft.Json;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TORRIDOR.OTSApi.MAPI
{
    public class CEncrypter
    {
        internal static RequestData Encrypt(Request pReq)
        {
            RequestData retVal = new RequestData
            {
                payeeId = pReq.payeeId,
                posNo = pReq.posNo,
                tranAmount = pReq.tranAmount,
                tranCur = pReq.tranCur,
                tranDesc = pReq.tranDesc,
                channel = pReq.channel,
                lang = pReq.lang,
                deviceIp = pReq.deviceIp,
                deviceName = pReq.deviceName,
                deviceMac = pReq.deviceMac,
                isCheckQr = pReq.isCheckQr,
                qrColor = pReq.qrColor,
                qrSize = pReq.qrSize,
                qrPaidLimit = pReq.qrPaidLimit,
                isClose = pReq.isClose,
                billId = pReq.billId,
                refNo = pReq.refNo,
                mobileNo = pReq.mobileNo,
                vatQrData = pReq.vatQrData,
                VatID = pReq.VatID,
                htmlData = pReq.htmlData,
                extra = pReq.extra,
            };

            // Produces compact JSON with null members dropped, so a request without a qrCode
            // carries only the fields it has. SG below is computed over these same bytes.
            string SDjson = Newtonsoft.Json.JsonConvert.SerializeObject(new SecureData
            {
                traceNo = pReq.traceNo,
                qrCode = pReq.qrCode,
                srcMsisdn = pReq.srcMsisdn,
                tan = pReq.tan,
            }, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            // The trace number is the key for SD and is itself sent encoded in EK. A null traceNo
            // makes Encoding.ASCII.GetBytes throw ArgumentNullException.
            string seedKey = pReq.traceNo;
            retVal.SD = System.Convert.ToBase64String(CApi.Encrypt1(Encoding.UTF8.GetBytes(SDjson), seedKey));
            retVal.EK = System.Convert.ToBase64String(CApi.Encrypt2(Encoding.ASCII.GetBytes(seedKey), CApi.gPbKA));
            retVal.SG = System.Convert.ToBase64String(CApi.Hash(Encoding.UTF8.GetBytes(SDjson)));

            return retVal;
        }
    }
}
