/*
 * Wraps payment and VAT-registration calls in static methods that each return a response object
 * instead of throwing. The first four set the shared CApi.gAppTitle from CConst, fill in device
 * info from the terminal when the caller gives none, build a Request and pass it to one CMain
 * method; any exception becomes responseCode 47000. The other three send JSON over HttpWebRequest.
 * RegisterVatps2TALNEVAN posts a serialized request object, while Excute2Nes and Excute2NesMaster
 * post a merchant/terminal pair with session headers and differ only in the type they deserialize.
 * HTTP and other failures are turned into numeric codes in the returned object.
 */
using TORRIDOR.Cid;
using TORRIDOR.OTSApi;
using TORRIDOR.OTSApi.MAPI;
using EVTEVEX.Entity;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace EVTEVEX.QRPayment
{
    internal class CTran
    {
        /// <summary>
        /// Builds a Request from the arguments and passes it to CMain.TT1608, returning that call's
        /// response; the text written to message is not returned. If anything throws, the Response
        /// created below is returned instead, with code 47000.
        /// </summary>
        public static TORRIDOR.OTSApi.MAPI.Response Sell(string traceNo, string payeeId, string posNo, string billId, string srcMsisdn, string tan, decimal tranAmount, string tranDesc, string tranCur = "MNT", int lang = 0, string deviceIp = "", string deviceName = "", string deviceMac = "")
        {
            // Kept as the result only when the call throws; otherwise it is replaced by whatever
            // CMain returns.
            TORRIDOR.OTSApi.MAPI.Response resp = new TORRIDOR.OTSApi.MAPI.Response();
            string message = "";
            // The amount is sent as text formatted with InvariantCulture, so 1234.5m becomes
            // "1234.5" whatever the machine locale, and decimal keeps its scale (10.50m gives
            // "10.50"). The channel is always "4".
            try
            {
                // gAppTitle is static state on CApi, so it is set before every call; the same
                // assignment appears in each CMain-based method here.
                CApi.gAppTitle = CConst.gAppTitle;

                // Terminal info is looked up only when all three device fields are empty. If any
                // one is given, the others are sent as passed, even if they are empty.
                if (string.IsNullOrEmpty(deviceIp) && string.IsNullOrEmpty(deviceName) && string.IsNullOrEmpty(deviceMac))
                {
                    // GetTerminalinfo fills the three values through ref, so the Request built
                    // below carries the filled values.
                    CConst.GetTerminalinfo(ref deviceName, ref deviceIp, ref deviceMac);
                }

                //Хаалттай Төлбөр 1608
                resp = CMain.TT1608(new Request
                {
                    traceNo = traceNo,
                    payeeId = payeeId,
                    posNo = posNo,
                    billId = billId,
                    srcMsisdn = srcMsisdn,
                    tan = tan,
                    tranAmount = tranAmount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    tranDesc = tranDesc,
                    tranCur = tranCur,
                    channel = "4",
                    lang = lang.ToString(),
                    deviceIp = deviceIp,
                    deviceName = deviceName,
                    deviceMac = deviceMac
                }, ref message, false, 0);
            }
            catch (Exception ex)
            {
                // Only exceptions reach here; response codes returned by CMain pass through
                // unchanged. The description is a fixed text, then a newline, then the exception
                // message.
                resp.responseCode = "47000";
                resp.responseDesc = "ipPOS Системд алдаа гарлаа." + Environment.NewLine + ex.Message;
            }
            return resp;
        }
        /// <summary>
        /// Same flow as Sell, but calls CMain.TT3051 with qrColor and a fixed qrSize of "150", and
        /// has no bill, MSISDN or tan fields.
        /// </summary>
        public static TORRIDOR.OTSApi.MAPI.Response CreateQr(string traceNo, string payeeId, string posNo, decimal tranAmount, string tranDesc, string qrColor, string tranCur = "MNT", int lang = 0, string deviceIp = "", string deviceName = "", string deviceMac = "")
        {
            TORRIDOR.OTSApi.MAPI.Response resp = new TORRIDOR.OTSApi.MAPI.Response();
            string message = "";
            // The amount uses the same invariant-culture formatting as in Sell.
            try
            {
                CApi.gAppTitle = CConst.gAppTitle;

                if (string.IsNullOrEmpty(deviceIp) && string.IsNullOrEmpty(deviceName) && string.IsNullOrEmpty(deviceMac))
                {
                    CConst.GetTerminalinfo(ref deviceName, ref deviceIp, ref deviceMac);
                }
                //Channel QR 3051
                resp = CMain.TT3051(new Request
                {
                    traceNo = traceNo,
                    payeeId = payeeId,
                    posNo = posNo,
                    qrColor = qrColor,
                    tranAmount = tranAmount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    tranDesc = tranDesc,
                    tranCur = tranCur,
                    channel = "4",
                    lang = lang.ToString(),
                    deviceIp = deviceIp,
                    deviceName = deviceName,
                    deviceMac = deviceMac,
                    qrSize = "150"
                }, ref message, false, 0);
            }
            catch (Exception ex)
            {
                resp.responseCode = "47000";
                resp.responseDesc = "ipPOS Системд алдаа гарлаа." + Environment.NewLine + ex.Message;
            }
            return resp;
        }
        /// <summary>
        /// Calls CMain.TT3065 with the QR code to check. Unlike the two methods above, it defaults
        /// lang to 1 and makes its own traceNo, and isCheckQr is sent as its decimal string.
        /// </summary>
        public static TORRIDOR.OTSApi.MAPI.Response CheckQr(string payeeId, string posNo, string qrCode, int isCheckQr, int lang = 1, string deviceIp = "", string deviceName = "", string deviceMac = "")
        {
            TORRIDOR.OTSApi.MAPI.Response resp = new TORRIDOR.OTSApi.MAPI.Response();
            string message = "";
            // traceNo is the local time formatted as "yyyyMMddHHmmssff", which gives 16 digits
            // down to hundredths of a second, so two calls in the same hundredth get the same
            // value.
            try
            {
                CApi.gAppTitle = CConst.gAppTitle;

                if (string.IsNullOrEmpty(deviceIp) && string.IsNullOrEmpty(deviceName) && string.IsNullOrEmpty(deviceMac))
                {
                    CConst.GetTerminalinfo(ref deviceName, ref deviceIp, ref deviceMac);
                }
                //QR check 3065
                resp = CMain.TT3065(new Request
                {
                    traceNo = DateTime.Now.ToString("yyyyMMddHHmmssff"),
                    payeeId = payeeId,
                    posNo = posNo,
                    qrCode = qrCode,
                    isCheckQr = isCheckQr.ToString(),
                    channel = "4",
                    lang = lang.ToString(),
                    deviceIp = deviceIp,
                    deviceName = deviceName,
                    deviceMac = deviceMac
                }, ref message, false, 0);
            }
            catch (Exception ex)
            {
                resp.responseCode = "47000";
                resp.responseDesc = "ipPOS Системд алдаа гарлаа." + Environment.NewLine + ex.Message;
            }
            return resp;
        }
        /// <summary>
        /// Sends VatID, vatQrData, htmlData and extra with a reference and mobile number to
        /// CMain.TT1970. It uses a time-based traceNo as CheckQr does, and exceptions map to 47000
        /// as above.
        /// </summary>
        public static TORRIDOR.OTSApi.MAPI.Response RegisterVatps2MOST(string refNo, string mobileNo, string VatID, string vatQrData, string htmlData, string extra, int lang = 0, string deviceIp = "", string deviceName = "", string deviceMac = "")
        {
            TORRIDOR.OTSApi.MAPI.Response resp = new TORRIDOR.OTSApi.MAPI.Response();
            string message = "";
            try
            {
                CApi.gAppTitle = CConst.gAppTitle;

                if (string.IsNullOrEmpty(deviceIp) && string.IsNullOrEmpty(deviceName) && string.IsNullOrEmpty(deviceMac))
                {
                    CConst.GetTerminalinfo(ref deviceName, ref deviceIp, ref deviceMac);
                }
                //VAT Register 1970
                resp = CMain.TT1970(new Request
                {
                    traceNo = DateTime.Now.ToString("yyyyMMddHHmmssff"),
                    refNo = refNo,
                    mobileNo = mobileNo,
                    VatID = VatID,
                    vatQrData = vatQrData,
                    htmlData = htmlData,
                    extra = extra,
                    channel = "4",
                    lang = lang.ToString(),
                    deviceIp = deviceIp,
                    deviceName = deviceName,
                    deviceMac = deviceMac
                }, ref message, false, 0);
            }
            catch (Exception ex)
            {
                resp.responseCode = "47000";
                resp.responseDesc = "ipPOS Системд алдаа гарлаа." + Environment.NewLine + ex.Message;
            }
            return resp;
        }
        /// <summary>
        /// Posts reqVatps as JSON to url and maps the reply to a ResponseVatTalnevan. The result is
        /// the parsed body on HTTP 200, code 101 with the server's error body or a fixed text, 102
        /// when no response came back at all, and 1 with the message for any other exception.
        /// </summary>
        public static ResponseVatTalnevan RegisterVatps2TALNEVAN(RequestVatTalnevan reqVatps, string url)
        {
            ResponseVatTalnevan resp = new ResponseVatTalnevan();
            try
            {
                // Null properties are left out of the JSON rather than sent as null; indenting
                // only adds whitespace.
                string json_request = JsonConvert.SerializeObject(reqVatps, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                // ContentLength must count UTF-8 bytes, not characters. Cyrillic letters take two
                // bytes each, so a 10-letter Cyrillic value adds 20 bytes.
                byte[] byte_request = Encoding.UTF8.GetBytes(json_request);

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

                //request header
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.Accept = "application/json";
                httpWebRequest.Headers.Add("Accept-Charset", "utf-8");
                httpWebRequest.ContentLength = byte_request.Length;
                // KeepAlive set to false closes the connection after this one exchange;
                // UseDefaultCredentials sends the current Windows credentials if the server asks
                // for them.
                httpWebRequest.KeepAlive = false;
                httpWebRequest.UseDefaultCredentials = true;

                // write body
                Stream requestStream = httpWebRequest.GetRequestStream();

                // The body must be written and the stream closed before GetResponse, which
                // completes the request.
                requestStream.Write(byte_request, 0, byte_request.Length);
                requestStream.Flush();
                requestStream.Close();

                // HttpWebRequest throws WebException for error statuses such as 404 or 500, so
                // those go to the catch below rather than to the switch.
                HttpWebResponse webResp = (HttpWebResponse)httpWebRequest.GetResponse();
                string serverResponse = "";

                // The body is read before the status check so the OK case can parse it.
                using (var streamReader = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8))
                {
                    serverResponse = streamReader.ReadToEnd();
                }

                switch (webResp.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // Deserializing replaces resp entirely, so any field missing from the JSON
                        // keeps its type default.
                        resp = JsonConvert.DeserializeObject<ResponseVatTalnevan>(serverResponse, new Newtonsoft.Json.JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                        break;
                    // 408 and 504 both become code 101 with a fixed text; any other non-OK status
                    // that reaches the switch keeps its numeric code and status description.
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.GatewayTimeout:
                        resp = new ResponseVatTalnevan() { code = 101, msg = "Холболт амжилтгүй" };
                        break;
                    default:
                        resp = new ResponseVatTalnevan() { code = (int)webResp.StatusCode, msg = webResp.StatusDescription };
                        break;
                }
            }
            catch (WebException wex)
            {
                // A non-null Response means the server answered with an error status; its body
                // text becomes msg under code 101.
                if (wex.Response != null)
                {
                    var errorResp = new StreamReader(wex.Response.GetResponseStream());

                    if (errorResp == null)
                    {
                        resp = new ResponseVatTalnevan() { code = 101, msg = "Холболт амжилтгүй" };
                    }
                    else
                    {
                        string serverResponse = errorResp.ReadToEnd();

                        errorResp.Close();

                        resp = new ResponseVatTalnevan() { code = 101, msg = serverResponse };
                    }
                }
                else
                {
                    // Getting no response at all, as when the host cannot be reached or the
                    // request times out, gives code 102.
                    resp = new ResponseVatTalnevan() { code = 102, msg = "Холболт амжилтгүй" };
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a JSON parse error, returns code 1 with the exception
                // message.
                resp = new ResponseVatTalnevan() { code = 1, msg = ex.Message };
            }
            return resp;
        }
        /// <summary>
        /// Posts a two-element array of merchantNo and terminalNo with session and role headers. On
        /// HTTP 200 it wraps the parsed ResponseProfile in a Response with code 0 and an empty
        /// message.
        /// </summary>
        public static EVTEVEX.Entity.Response Excute2Nes(string url, string cookie, string company, string oper, string role, string merchantNo, string terminalNo)
        {
            EVTEVEX.Entity.Response resp = new EVTEVEX.Entity.Response();
            try
            {
                // The body is built by plain concatenation with no quoting, so merchantNo "123"
                // and terminalNo "456" give [123, 456].
                string json_request = "[" + merchantNo + ", " + terminalNo + "]";
                byte[] byte_request = Encoding.UTF8.GetBytes(json_request);

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                // Both DefaultCredentials and UseDefaultCredentials are set, so the current user's
                // Windows credentials go with the request if the server challenges.
                httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.ContentLength = byte_request.Length;
                httpWebRequest.KeepAlive = false;
                httpWebRequest.UseDefaultCredentials = true;

                // The session value is sent as a cookie named NESSESSION, and company, op and role
                // each go in a header of their own, all as given.
                httpWebRequest.Headers.Add("Cookie", "NESSESSION=" + cookie);
                httpWebRequest.Headers.Add("company", company);
                httpWebRequest.Headers.Add("op", oper);
                httpWebRequest.Headers.Add("role", role);

                //Add body
                Stream requestStream = httpWebRequest.GetRequestStream();

                requestStream.Write(byte_request, 0, byte_request.Length);
                requestStream.Flush();
                requestStream.Close();

                HttpWebResponse webResp = (HttpWebResponse)httpWebRequest.GetResponse();
                string serverResponse = "";

                using (var streamReader = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8))
                {
                    serverResponse = streamReader.ReadToEnd();
                }

                switch (webResp.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // The server may return the JSON wrapped as a quoted string, so one
                        // leading and one trailing quote are removed. A reply of "{...}" in quotes
                        // loses only those two outer characters; anything inside is left as it is.
                        if (serverResponse.StartsWith("\""))
                        {
                            serverResponse = serverResponse.Substring(1);
                        }
                        if (serverResponse.EndsWith("\""))
                        {
                            serverResponse = serverResponse.Substring(0, serverResponse.Length - 1);
                        }
                        // The parsed profile becomes the payload of a Response with code 0 and an
                        // empty message.
                        ResponseProfile responseIPPOS = JsonConvert.DeserializeObject<ResponseProfile>(serverResponse, new Newtonsoft.Json.JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                        resp = new EVTEVEX.Entity.Response(0, "", responseIPPOS);
                        break;
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.GatewayTimeout:
                        // Timeouts here keep the server's status description as the message,
                        // unlike the fixed text used in the catch.
                        resp = new EVTEVEX.Entity.Response(101, webResp.StatusDescription);
                        break;
                    default:
                        resp = new EVTEVEX.Entity.Response((int)webResp.StatusCode, webResp.StatusDescription);
                        break;
                }
            }
            catch (WebException wex)
            {
                // An error body and a missing response both give code 101 here, unlike the 101/102
                // split in RegisterVatps2TALNEVAN.
                if (wex.Response != null)
                {
                    var errorResp = new StreamReader(wex.Response.GetResponseStream());

                    if (errorResp == null)
                    {
                        resp = new EVTEVEX.Entity.Response(101, "Холболт амжилтгүй");
                    }
                    else
                    {
                        string serverResponse = errorResp.ReadToEnd();

                        errorResp.Close();

                        resp = new EVTEVEX.Entity.Response(101, serverResponse);
                    }
                }
                else
                {
                    resp = new EVTEVEX.Entity.Response(101, "Холболт амжилтгүй");
                }
            }
            catch (Exception ex)
            {
                // Other exceptions, including a parse failure on the reply, return code 1 with the
                // exception message.
                resp = new EVTEVEX.Entity.Response(1, ex.Message);
            }
            return resp;
        }
        /// <summary>
        /// Same request and error handling as Excute2Nes; the only difference is that an HTTP 200
        /// body is parsed as ResponseKey.
        /// </summary>
        public static EVTEVEX.Entity.Response Excute2NesMaster(string url, string cookie, string company, string oper, string role, string merchantNo, string terminalNo)
        {
            EVTEVEX.Entity.Response resp = new EVTEVEX.Entity.Response();
            try
            {
                string json_request = "[" + merchantNo + ", " + terminalNo + "]";
                byte[] byte_request = Encoding.UTF8.GetBytes(json_request);

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Credentials = CredentialCache.DefaultCredentials;
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=utf-8";
                httpWebRequest.ContentLength = byte_request.Length;
                httpWebRequest.KeepAlive = false;
                httpWebRequest.UseDefaultCredentials = true;

                httpWebRequest.Headers.Add("Cookie", "NESSESSION=" + cookie);
                httpWebRequest.Headers.Add("company", company);
                httpWebRequest.Headers.Add("op", oper);
                httpWebRequest.Headers.Add("role", role);

                //Add body
                Stream requestStream = httpWebRequest.GetRequestStream();

                requestStream.Write(byte_request, 0, byte_request.Length);
                requestStream.Flush();
                requestStream.Close();

                HttpWebResponse webResp = (HttpWebResponse)httpWebRequest.GetResponse();
                string serverResponse = "";

                using (var streamReader = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8))
                {
                    serverResponse = streamReader.ReadToEnd();
                }

                switch (webResp.StatusCode)
                {
                    case HttpStatusCode.OK:
                        // Same outer-quote trimming as in Excute2Nes, done before parsing.
                        if (serverResponse.StartsWith("\""))
                        {
                            serverResponse = serverResponse.Substring(1);
                        }
                        if (serverResponse.EndsWith("\""))
                        {
                            serverResponse = serverResponse.Substring(0, serverResponse.Length - 1);
                        }
                        // The parsed key object becomes the payload of a Response with code 0 and
                        // an empty message.
                        ResponseKey responseMaster = JsonConvert.DeserializeObject<ResponseKey>(serverResponse, new Newtonsoft.Json.JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                        resp = new EVTEVEX.Entity.Response(0, "", responseMaster);
                        break;
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.GatewayTimeout:
                        resp = new EVTEVEX.Entity.Response(101, webResp.StatusDescription);
                        break;
                    default:
                        resp = new EVTEVEX.Entity.Response((int)webResp.StatusCode, webResp.StatusDescription);
                        break;
                }
            }
            catch (WebException wex)
            {
                if (wex.Response != null)
                {
                    var errorResp = new StreamReader(wex.Response.GetResponseStream());

                    if (errorResp == null)
                    {
                        resp = new EVTEVEX.Entity.Response(101, "Холболт амжилтгүй");
                    }
                    else
                    {
                        string serverResponse = errorResp.ReadToEnd();

                        errorResp.Close();

                        resp = new EVTEVEX.Entity.Response(101, serverResponse);
                    }
                }
                else
                {
                    resp = new EVTEVEX.Entity.Response(101, "Холболт амжилтгүй");
                }
            }
            catch (Exception ex)
            {
                resp = new EVTEVEX.Entity.Response(1, ex.Message);
            }
            return resp;
        }
    }
}
