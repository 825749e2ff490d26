/*
 * Client methods for one group of OTS transactions. Each public TTxxxx method builds a header with
 * PV "02", its own TT code and RS "00", and passes it with the request to SendRequest. SendRequest
 * encrypts and serializes the request, sends it through CApi, and turns the reply, a transport
 * failure or an exception into one Response. The raw reply JSON comes back through resJson, and
 * message boxes report failures unless pShowMessege is false.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

namespace TORRIDOR.OTSApi.MAPI
{
    public class CMain
    {
        /// <summary>
        /// TT1500 API
        /// </summary>
        public static Response TT1500(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "1500", RS = "00" };
            // Only TT1500 fills in a missing request. It uses a 16-digit trace number from the
            // local time down to hundredths of a second and a dotted transaction date. The other
            // methods pass pReq on as given.
            if (pReq == null)
            {
                pReq = new Request
                {
                    traceNo = DateTime.Now.ToString("yyyyMMddHHmmssff"),
                    tranDate = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"),
                };
            }

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }
        
        /// <summary>
        /// TT1608 API
        /// </summary>
        public static Response TT1608(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "1608", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT1677 API
        /// </summary>
        public static Response TT1677(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "1677", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT1970 API
        /// </summary>
        public static Response TT1970(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "1970", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT3051 API
        /// </summary>
        public static Response TT3051(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "3051", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT3064 API
        /// </summary>
        public static Response TT3064(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "3064", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT3065 API
        /// </summary>
        public static Response TT3065(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "3065", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT3066 API
        /// </summary>
        public static Response TT3066(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "3066", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT6170 API
        /// </summary>
        public static Response TT6170(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "6170", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT6171 API
        /// </summary>
        public static Response TT6171(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "6171", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT3067 API
        /// </summary>
        public static Response TT3067(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "3067", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        /// <summary>
        /// TT3068 API
        /// </summary>
        public static Response TT3068(Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Header header = new Header { PV = "02", TT = "3068", RS = "00" };

            return SendRequest(header, pReq, ref resJson, pShowMessege, pTimeOut);
        }

        private static Response SendRequest(Header header, Request pReq, ref string resJson, bool pShowMessege = true, int pTimeOut = 0)
        {
            Result result = new Result();
            Response response = new Response();

            try
            {
                // Null properties of the encrypted request are left out of the JSON rather than
                // sent as null.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(CEncrypter.Encrypt(pReq), Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                // header is passed by ref, so CApi may change it. On retType 0, retDesc is read as
                // the reply JSON; otherwise retDesc is the failure text.
                result = CApi.SendRequest(ref header, json, pTimeOut);
                if (result.retType == 0)
                {
                    resJson = result.retDesc;
                    response = JsonConvert.DeserializeObject<Response>(resJson,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                }
                else
                {
                    // A transport failure carries retType as the code, so the caller sees it in
                    // responseCode just like a server code. In that case resJson keeps whatever it
                    // held.
                    response.responseCode = Func.ToStr(result.retType);
                    response.responseDesc = result.retDesc;
                }

            }
            catch (System.Threading.ThreadAbortException ex)
            {
                // An aborted thread gets the same 37000 code as other exceptions but is not
                // logged. The runtime raises the abort again when this catch ends, so the finally
                // still runs but the return below is not reached.
                response.responseCode = "37000";
                response.responseDesc = ex.Message;
            }
            catch (Exception ex)
            {
                response.responseCode = "37000";
                response.responseDesc = "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + ex.Message;
                // Other exceptions are logged in full to a file named by the day, in the form
                // C:\TORRIDOR.OTSApi_yyyyMMdd.log.
                Func.WriteLog("C:\\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", ex.ToString());
            }
            finally
            {
                // Runs on every path. Code "37000" shows a warning, any other code except "0"
                // shows an error, and "0" shows nothing. The code is compared as a string, so "00"
                // shows an error.
                if (pShowMessege == true)
                {
                    if (response.responseCode.Equals("37000"))
                    {
                        MessageBox.Show(response.responseCode + ": " + response.responseDesc, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else if (!response.responseCode.Equals("0"))
                    {
                        MessageBox.Show(response.responseCode + ": " + response.responseDesc, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            // The caller gets the server's Response, or one carrying the transport or exception
            // code.
            return response;
        }
    }
}
