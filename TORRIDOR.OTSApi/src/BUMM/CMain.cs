/*
 * Sends a request to the remote service and returns its reply. Each entry point first has
 * CEncrypter transform the request, serializes the result to indented JSON without nulls, and
 * passes the text to CApi.SendRequest with the caller's Header by reference. When retType is 0,
 * retDesc is parsed as the JSON response. Exceptions do not propagate: each entry point's catch
 * turns them into code 37000 with the message, and writes the full exception to a per-day log
 * file.
 */
using System;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;

namespace TORRIDOR.OTSApi.BUMM
{
    public class CMain
    {
        /// <summary>
        /// On a transport failure, the failure branch writes into the existing pRes instead of
        /// replacing it. The catch block does the same, so pRes must be non-null on entry.
        /// </summary>
        public static void SendRequest(ref Header pHeader, Request pReq, ref Response pRes)
        {
            try
            {
                // What gets serialized is the value returned by CEncrypter.Encrypt, not pReq
                // itself.
                string lReqData = JsonConvert.SerializeObject(CEncrypter.Encrypt(pReq), Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                Result lResult = CApi.SendRequest(ref pHeader, lReqData, 0);

                if (lResult.retType == 0)
                {
                    // Replaces the caller's object through ref with a new instance parsed by
                    // JavaScriptSerializer. Its responseCode and responseDesc come straight from
                    // the service body.
                    pRes = new JavaScriptSerializer().Deserialize<Response>(lResult.retDesc);
                    lResult = new Result(Func.ToInt(pRes.responseCode), pRes.responseDesc);
                }
                else
                {
                    // A non-zero retType, for example 5, becomes the text "5".
                    pRes.responseCode = lResult.retType.ToString();
                    pRes.responseDesc = lResult.retDesc;
                }
            }
            catch (Exception err)
            {
                pRes.responseCode = "37000";
                pRes.responseDesc = "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + err.Message;
                // The log name appends the current local date as _yyyyMMdd, which gives one log
                // file per day in the root of drive C.
                Func.WriteLog("C:\\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", err.ToString());
            }
        }

        /// <summary>
        /// pRes is passed by value, so the caller's variable is never updated. The parsed T is
        /// reachable only through retData of the returned Result.
        /// </summary>
        public static Result SendRequest<T>(ref Header pHeader, Request pReq, T pRes)
        {
            Result lRet = new Result(7000, "Системд алдаа гарлаа.");
            try
            {
                string lReqData = JsonConvert.SerializeObject(CEncrypter.Encrypt(pReq), Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                lRet = CApi.SendRequest(ref pHeader, lReqData, 0);

                if (lRet.retType == 0)
                {
                    // Runs only when retType is 0. On any other code, CApi's Result is returned
                    // unchanged and retData is not set here.
                    pRes = JsonConvert.DeserializeObject<T>(lRet.retDesc, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }) ;
                    lRet.retData = pRes;
                }
            }
            catch (Exception err)
            {
                lRet.retType = 37000;
                lRet.retDesc = "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + err.Message;
                Func.WriteLog("C:\\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", err.ToString());
            }

            return lRet;
        }

        /// <summary>
        /// Mirrors the non-generic SendRequest for RequestFin and ResponseFin but encrypts with
        /// CEncrypter.EncryptFin. It has the same requirement that pRes be non-null on entry.
        /// </summary>
        public static void SendRequestFin(ref Header pHeader, RequestFin pReq, ref ResponseFin pRes)
        {
            try
            {
                string lReqData = JsonConvert.SerializeObject(CEncrypter.EncryptFin(pReq), Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                Result lResult = CApi.SendRequest(ref pHeader, lReqData, 0);

                if (lResult.retType == 0)
                {
                    pRes = new JavaScriptSerializer().Deserialize<ResponseFin>(lResult.retDesc);
                    lResult = new Result(Func.ToInt(pRes.responseCode), pRes.responseDesc);
                }
                else
                {
                    pRes.responseCode = lResult.retType.ToString();
                    pRes.responseDesc = lResult.retDesc;
                }
            }
            catch (Exception err)
            {
                pRes.responseCode = "37000";
                pRes.responseDesc = "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + err.Message;
                Func.WriteLog("C:\\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", err.ToString());
            }
        }
    }
}
