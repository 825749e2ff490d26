/*
 * Logs an operator in through the MM service with header PV "03" and TT "1000", and holds the data
 * types for that call. LoginCust encrypts the request with CEncrypter.EncryptLogin, sends it
 * through CApi and parses the reply with JavaScriptSerializer. It shows no message boxes, so every
 * outcome comes back in the returned Result. Request inherits the SecureData fields, so they are
 * serialized along with it.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace TORRIDOR.OTSApi.MM
{
    public class CMain
    {
        /// <summary>
        /// Опертор нэвтрэх
        /// </summary>
        /// <param name="pReq"></param>
        /// <param name="pRes"></param>
        /// <returns></returns>
        public static Result LoginCust(Request pReq, ref Response pRes)
        {
            Result retVal = new Result();
            var header = new Header { PV = "03", TT = "1000", RS = "00" };
            try
            {
                string jsonData = JsonConvert.SerializeObject(CEncrypter.EncryptLogin(pReq), Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

                retVal = CApi.SendRequest(ref header, jsonData);
                // On a transport failure, retVal stays CApi's result and pRes is left as the
                // caller passed it.
                if (retVal.retType == 0)
                {
                    pRes = new JavaScriptSerializer().Deserialize<Response>(retVal.retDesc);
                    // The server's code replaces the transport result. Func.ToInt makes a missing
                    // or non-numeric responseCode 0.
                    retVal = new Result(Func.ToInt(pRes.responseCode), pRes.responseDesc); //сүүлийн хүсээд (MMM хэрэглэгчийн) үйлдлийн үр дүн
                }
            }
            catch (Exception e)
            {
                // Exceptions give retType 37000 with the message appended, and are written to the
                // same dated log file as the other clients.
                retVal.retType = 37000;
                retVal.retDesc = "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + e.Message;
                Func.WriteLog(@"C:\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", e.ToString());
            }
            return retVal;
        }
    }

    [Serializable]
    public class Request : SecureData
    {
        public string channel { get; set; }
        public string lang { get; set; }
        public string srcInstId { get; set; }
        public string deviceAppVersion { get; set; }
        public string deviceImei { get; set; }
        public string deviceIp { get; set; }
        public string deviceMac { get; set; }
        public string deviceName { get; set; }
        public string deviceOsVersion { get; set; }
        /// <summary>
        /// sessionType is an int, so it is always serialized, as 0 when unset, even with
        /// NullValueHandling.Ignore.
        /// </summary>
        public int sessionType { get; set; }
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
        public string accessDate { get; set; }
        public string responseCode { get; set; }
        public string responseDesc { get; set; }
        /// <summary>
        /// Typed object, so JavaScriptSerializer fills it with whatever JSON structure arrives.
        /// </summary>
        public object responseData { get; set; }
        public string custId { get; set; }
        public string custType { get; set; }
        public string email { get; set; }
        public string pinBlock { get; set; }
        public string passBlock { get; set; }
        public string traceNo { get; set; }
        public string firstName { get; set; }
        public string deviceIp { get; set; }
        public string deviceMac { get; set; }
        public string deviceName { get; set; }
        public string sessionToken { get; set; }
        public string isPrepiad { get; set; }
    }

    [Serializable]
    public class SecureData
    {
        public string srcMsisdn { get; set; }
        public string traceNo { get; set; }
        public string loginName { get; set; }
        public string pass { get; set; }
        public string pin { get; set; }
        public string pinEnc { get; set; }
    }
}
