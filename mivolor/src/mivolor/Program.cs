using mivolor;
using Serilog;
using Serilog.Core;
using System;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Net;
using System.Xml.Linq;


namespace mivolor
{
    internal class Program
    {
        /// <summary>
        /// Set by AUTHDONE. The listen loop checks it after each reply, so the process exits only
        /// once that command has been answered.
        /// </summary>
        private static bool isDone = false;
        private static string PayBioId = "";
        /// <summary>
        /// Null until the first successful AUTHINIT, then shared by every later request. A failed
        /// AUTHINIT leaves any earlier instance in place, because the assignment never happens.
        /// </summary>
        private static LowLvl lowLvl;
        /// <summary>
        /// Marks the RRN among EXTTRANSACTIONINFOPART values: Operation writes it after a sale, and
        /// ExtractRRN strips it off to void.
        /// </summary>
        private const string RRNprefix = "RRN=";
        private const string NotInitialized = "No successful AUTHINIT";

        static void Main(string[] args)
        {
            // The first argument overrides the default port only when it parses as an integer
            // within the IPEndPoint range. Any other argument keeps 1220 without a warning.
            int Port = 1220;
            int ParsedPort;
            if (args.Length > 0 && Int32.TryParse(args[0], out ParsedPort) && ParsedPort >= IPEndPoint.MinPort && ParsedPort <= IPEndPoint.MaxPort)
                Port = ParsedPort;

            // The log sits next to the executable with a .log extension. It rolls at 10485760
            // bytes (10 MiB) and keeps at most 10 files.
            string fileName = Assembly.GetExecutingAssembly().Location;
            fileName = Path.ChangeExtension(fileName, ".log");

            string outputTemplate = "[{Timestamp:yyyy.MM.dd HH:mm:ss.fff}] [{Level:u3}] {Message:lj}{NewLine}{Exception}";
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(fileName, outputTemplate: outputTemplate, fileSizeLimitBytes: 10485760, rollingInterval: RollingInterval.Infinite, rollOnFileSizeLimit: true, retainedFileCountLimit: 10)
                .CreateLogger();

            string Name = Assembly.GetExecutingAssembly().GetName().Name;
            string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Log.Information($"============ Start {Name} version {ver} port {Port}");


            if (!HttpListener.IsSupported)
            {
                Log.Error("Windows XP SP2 or Server 2003 is required to use the HttpListener class.");
                return;
            }

            // Create a listener.
            HttpListener listener = new HttpListener();
            // Add the prefixes.
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");

            listener.Start();
            while (listener.IsListening)
            {
                // GetContext blocks until a request arrives, and the next request is not taken
                // until ExecQuery finishes. Requests therefore never overlap, and the static state
                // is touched by one request at a time.
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                response.ContentType = "text/html; charset=UTF-8";

                ExecQuery(request, response);

                if (isDone)
                    break;
            }
            listener.Stop();
        }

        private static void ExecQuery(HttpListenerRequest request, HttpListenerResponse response)
        {
            string strUrl = request.RawUrl;
            // The whole body is read as UTF-8 before routing, so it is logged even for rejected
            // URLs.
            string strInXml = new StreamReader(request.InputStream, System.Text.Encoding.UTF8).ReadToEnd();
            Log.Information(strUrl + " InXML: " + strInXml);
            try
            {
                XElement Request;
                // RawUrl includes any query string, so only the exact path "/TerminalXMLCall" is
                // processed. A malformed body answers 400 without reaching the terminal.
                switch (strUrl)
                {
                    case "/TerminalXMLCall":
                        try
                        {
                            Request = XDocument.Parse(strInXml).Root;
                        }
                        catch (Exception Ex)
                        {
                            response.StatusCode = 400;
                            response.StatusDescription = $"Request XML parse Exception {Ex.Message}";
                            return;
                        }
                        break;

                    case "/TerminalXMLAbort":
                        response.StatusCode = 405;
                        response.StatusDescription = "Unsupported function";
                        return;

                    default:
                        response.StatusCode = 400;
                        response.StatusDescription = "Unknown function";
                        return;
                }

                // Handlers add attributes and children to this root. It is sent with status 200
                // even when its attributes report an error.
                XElement Response = new XElement("AUTHTRANSACTIONRESULT");
                TerminalXMLCall(Request, Response);
                // Response code 200 is set before the body is written: closing the output stream
                // disposes the response under Mono, and a status set after it throws.
                string strOutXml = new XDocument(Response).ToString();
                Log.Information(strUrl + " OutXML: " + strOutXml + "\n");

                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strOutXml);
                response.StatusCode = 200;
                // Get a response stream and write the response to it.
                response.ContentLength64 = buffer.Length;
                Stream output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                // You must close the output stream.
                output.Close();
            }
            catch (Exception Ex)
            {
                // A throwing request answers 500, which the finally block closes; the server goes on.
                response.StatusCode = 500;
                response.StatusDescription = $"Request Exception {Ex.Message}";
            }
            finally
            {
                // The 200 path has already closed the response through its output stream. Any
                // other status is logged as an error and still needs Close here to end the
                // exchange.
                if (response.StatusCode != 200)
                {
                    Log.Error($"{response.StatusCode} {response.StatusDescription}\n");
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Each handler sets its own error codes and returns false when it fails. Only when it
        /// returns true does the last call set the codes to 0, 0 and empty text. Example: AUTHDONE
        /// yields task="done" hardErrorCode="0" softErrorCode="0" errorText="".
        /// </summary>
        private static void TerminalXMLCall(XElement Request, XElement Response)
        {
            String RequestName = Request.Name.LocalName;
            switch (RequestName)
            {
                case "AUTHINIT":
                    Response.Add(new XAttribute("task", "init"));
                    if (!AUTHINIT(Request, Response))
                        return;
                    break;

                case "AUTHDONE":
                    Response.Add(new XAttribute("task", "done"));
                    if (!AUTHDONE(Request, Response))
                        return;
                    break;

                case "MENUOPERATION":
                    Response.Add(new XAttribute("task", "menuOperation"));
                    if (!MENUOPERATION(Request, Response))
                        return;
                    break;

                case "AUTHCLOSESHIFT":
                    Response.Add(new XAttribute("task", "closeShift"));
                    if (!AUTHCLOSESHIFT(Request, Response))
                        return;
                    break;

                // Unlike the other commands, the task value comes from the request and is echoed
                // back, along with orderId when present. A missing task answers softErrorCode -2.
                case "AUTHTRANSACTION":
                    XAttribute task = Request.Attribute("task");
                    if (task == null)
                    {
                        SetErrorInResponse(Response, 0, -2, "task attribute is absent");
                        return;
                    }
                    Response.Add(new XAttribute(task.Name.LocalName, task.Value));
                    XAttribute orderId = Request.Attribute("orderId");
                    if (orderId != null)
                    {
                        Response.Add(new XAttribute(orderId.Name.LocalName, orderId.Value));
                    }
                    if (!AUTHTRANSACTION(Request, Response))
                        return;
                    break;

                default:
                    SetErrorInResponse(Response, 0, -1, "Unsupported request type " + RequestName);
                    return;
            }

            SetErrorInResponse(Response, 0, 0, "");
        }

        /// <summary>
        /// Builds a new LowLvl from xmlConfig/Parameters. If that element is missing, the
        /// constructor receives null and fails its DevicePort check; the failure is reported as
        /// hardErrorCode 1 with the exception text.
        /// </summary>
        private static bool AUTHINIT(XElement Request, XElement Response)
        {
            try
            {
                lowLvl = new LowLvl(Request?.Element("xmlConfig")?.Element("Parameters"));
            }
            catch (Exception Ex)
            {
                SetErrorInResponse(Response, 1, 0, $"LowLvl Exception: {Ex}");
                return false;
            }
            return true;
        }

        private static bool AUTHDONE(XElement Request, XElement Response)
        {
            isDone = true;
            return true;
        }

        /// <summary>
        /// Accepted without doing anything, so the reply carries only the task and the success
        /// codes.
        /// </summary>
        private static bool MENUOPERATION(XElement Request, XElement Response)
        {
            return true;
        }

        private static bool AUTHCLOSESHIFT(XElement Request, XElement Response)
        {
            // Before a successful AUTHINIT there is no lowLvl to settle with.
            if (lowLvl == null)
            {
                SetErrorInResponse(Response, 1, 0, NotInitialized);
                return false;
            }
            // A settlement error answers hardErrorCode 2 with no receipt. On success the receipt
            // goes inside PRINTUNFISCAL, which is added even when empty.
            string Error = lowLvl.Settlement();
            if (Error != "")
            {
                SetErrorInResponse(Response, 2, 0, Error);
                return false;
            }
            XElement PRINTUNFISCAL = new XElement("PRINTUNFISCAL");
            XElement Unfiscal = lowLvl.SettlementUnfiscal();
            if (Unfiscal != null)
                PRINTUNFISCAL.Add(Unfiscal);
            Response.Add(PRINTUNFISCAL);
            return true;
        }

        /// <summary>
        /// Runs each AUTHOPERATION in request order and mirrors it in the reply. A missing
        /// AUTHOPERATIONS element counts as success with nothing added. A failed operation does not
        /// stop the loop; all error texts are joined with ", " and reported as softErrorCode 1 at
        /// the end, for example "err A, err B".
        /// </summary>
        private static bool AUTHTRANSACTION(XElement Request, XElement Response)
        {
            XElement Operations_req = Request.Element("AUTHOPERATIONS");
            if (Operations_req == null)
                return true;
            string Errors = "";
            XElement PRINTUNFISCAL = new XElement("PRINTUNFISCAL");
            XElement Operations_res = new XElement("AUTHOPERATIONS");
            foreach (XElement AUTHOPERATION in Operations_req.Elements("AUTHOPERATION"))
            {
                XAttribute transactionStatus = AUTHOPERATION.Attribute("transactionStatus");
                XElement AUTHOPERATION_res = new XElement("AUTHOPERATION");
                CopyOperationAttributes(AUTHOPERATION, AUTHOPERATION_res);
                bool Void = false;
                // TerminalXMLCall has already checked that the task attribute exists. Any task
                // other than void, authorize or confirm leaves the operation with only its copied
                // attributes.
                switch (Request.Attribute("task").Value)
                {
                    // void shares the authorize path. The flag only picks the reported status;
                    // Operation chooses a sale or a reversal from the sign of value.
                    case "void":
                        Void = true;
                        goto case "authorize";

                    case "authorize":
                        XAttribute payId = AUTHOPERATION.Attribute("payId");
                        bool PayBio = (payId != null && payId.Value == PayBioId);
                        // Without a LowLvl, every operation fails with the not-initialized text
                        // and the terminal is never called.
                        string Error = lowLvl == null ? NotInitialized : Operation(Void, PayBio, AUTHOPERATION, AUTHOPERATION_res);
                        // The receipt is built from whatever TransactionData LowLvl holds after
                        // this operation, so it can be present even when Error is not empty.
                        XElement Unfiscal = lowLvl?.TransactionUnfiscal();
                        if (Unfiscal != null)
                            PRINTUNFISCAL.Add(Unfiscal);
                        if (Error == "")
                        {
                            AUTHOPERATION_res.Add(new XAttribute("transactionStatus", Void ? "voided" : "confirmed"));
                        }
                        else
                        {
                            // On failure the request's own status, if it has one, is echoed back
                            // instead of a new status.
                            if (transactionStatus != null)
                                AUTHOPERATION_res.Add(new XAttribute("transactionStatus", transactionStatus.Value));
                            Errors += (Errors == "" ? "" : ", ") + Error;
                        }
                        break;

                    // confirm reports confirmed without contacting the terminal.
                    case "confirm":
                        AUTHOPERATION_res.Add(new XAttribute("transactionStatus", "confirmed"));
                        break;
                }
                Operations_res.Add(AUTHOPERATION_res);
            }
            Response.Add(PRINTUNFISCAL);
            Response.Add(Operations_res);
            if (Errors != "")
            {
                SetErrorInResponse(Response, 0, 1, Errors);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Echoes value, payId, extIntegerInfo and payTransType when present. Other request
        /// attributes are not carried over.
        /// </summary>
        private static void CopyOperationAttributes(XElement AUTHOPERATION, XElement AUTHOPERATION_res)
        {
            XAttribute value = AUTHOPERATION.Attribute("value");
            if (value != null)
                AUTHOPERATION_res.Add(new XAttribute(value.Name.LocalName, value.Value));
            XAttribute payId = AUTHOPERATION.Attribute("payId");
            if (payId != null)
                AUTHOPERATION_res.Add(new XAttribute(payId.Name.LocalName, payId.Value));
            XAttribute extIntegerInfo = AUTHOPERATION.Attribute("extIntegerInfo");
            if (extIntegerInfo != null)
                AUTHOPERATION_res.Add(new XAttribute(extIntegerInfo.Name.LocalName, extIntegerInfo.Value));
            XAttribute payTransType = AUTHOPERATION.Attribute("payTransType");
            if (payTransType != null)
                AUTHOPERATION_res.Add(new XAttribute(payTransType.Name.LocalName, payTransType.Value));
        }

        /// <summary>
        /// Returns "" on success or an error text. value is parsed with the invariant culture, so
        /// "1,234.50" gives 1234.50 and "-99.5" gives -99.5, and a missing value means 0. Zero or
        /// more runs a sale and records its RRN. A negative value voids the transaction whose RRN
        /// sits in the operation's EXTTRANSACTIONINFO.
        /// </summary>
        private static string Operation(bool Void, bool PayBio, XElement AUTHOPERATION, XElement AUTHOPERATION_res)
        {
            XAttribute value = AUTHOPERATION.Attribute("value");
            decimal amount = 0.0M;
            if (value != null && !Decimal.TryParse(value.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
                return "Wrong value of value attribute";

            if (amount >= 0.0M)
            {
                string Error = lowLvl.Purchase(amount);
                if (Error != "")
                    return Error;
                // Writes the RRN as "RRN=<rrn>" so that a later negative operation can send it
                // back to be read by ExtractRRN.
                AUTHOPERATION_res.Add(new XElement("EXTTRANSACTIONINFO",
                    new XElement("EXTTRANSACTIONINFOPART", new XAttribute("value", RRNprefix + lowLvl.TransactionData.Rrn))));
            }
            else
            {
                string Error = lowLvl.Void(ExtractRRN(AUTHOPERATION));
                if (Error != "")
                    return Error;
            }
            // These card attributes come from the reply of whichever call just ran, for sales and
            // voids alike.
            AUTHOPERATION_res.Add(new XAttribute("transactionNumber", $"{lowLvl.TransactionData.Trace}"));
            AUTHOPERATION_res.Add(new XAttribute("cardNum", lowLvl.TransactionData.Pan));
            AUTHOPERATION_res.Add(new XAttribute("authCode", lowLvl.TransactionData.ApprovalCode));
            AUTHOPERATION_res.Add(new XAttribute("owner", lowLvl.TransactionData.CardHolder));
            return "";
        }

        /// <summary>
        /// Returns the text after "RRN=" in the first EXTTRANSACTIONINFOPART whose value starts
        /// with it, matched case-sensitively. For "RRN=000123" that is "000123". If no part
        /// matches, it returns an empty string.
        /// </summary>
        private static string ExtractRRN(XElement AUTHOPERATION)
        {
            XElement EXTTRANSACTIONINFO = AUTHOPERATION.Element("EXTTRANSACTIONINFO");
            if(EXTTRANSACTIONINFO != null)
                foreach(XElement EXTTRANSACTIONINFOPART in EXTTRANSACTIONINFO.Elements("EXTTRANSACTIONINFOPART"))
                {
                    XAttribute value = EXTTRANSACTIONINFOPART.Attribute("value");
                    if (value != null && value.Value.StartsWith(RRNprefix, StringComparison.Ordinal))
                        return value.Value.Substring(RRNprefix.Length);
                }
            return "";
        }

        /// <summary>
        /// Adds or overwrites the three error attributes, so a later call replaces an earlier one.
        /// Adding a duplicate attribute instead would make XElement throw.
        /// </summary>
        private static void SetErrorInResponse(XElement Response, int hardCode, int softCode, string text)
        {
            XAttribute attribute = Response.Attribute("hardErrorCode");
            if (attribute == null)
                Response.Add(new XAttribute("hardErrorCode", hardCode));
            else
                attribute.SetValue(hardCode);
            attribute = Response.Attribute("softErrorCode");
            if (attribute == null)
                Response.Add(new XAttribute("softErrorCode", softCode));
            else
                attribute.SetValue(softCode);
            attribute = Response.Attribute("errorText");
            if (attribute == null)
                Response.Add(new XAttribute("errorText", text));
            else
                attribute.SetValue(text);
        }
    }
}
