/*
 * Clients for the MMM service: a connection check, a POS login, and sale and refund requests. Each
 * call builds a header with TT "200" (PV "01" for the check, "02" otherwise), serializes the
 * request without nulls, sends it through CApi and parses the reply with JavaScriptSerializer. A
 * reply counts as accepted only when its RC is "0". Transport failures, other RC values and
 * exceptions are shown in message boxes, which pShowMessege can turn off except in LoginPOS, and
 * every exception is logged to a dated file.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

namespace TORRIDOR.OTSApi.MMM
{
    public class CMain
    {
        public static bool CheckConn(bool pShowMessege = true, int pTimeOut = 0)
        {
            bool retVal = false;

            // CheckConn serializes its RequestConn directly, without a CEncrypter step, and uses
            // PV "01".
            Header header = new Header { PV = "01", TT = "200", RS = "00" };
            try
            {
                Response response = new Response();

                RequestConn request = new RequestConn();
                // TC is fixed at "1500". TR gets 16 digits of local time down to hundredths of a
                // second, and TD gets 14 digits down to seconds; each reads the clock separately.
                request.TC = "1500";
                request.TR = DateTime.Now.ToString("yyyyMMddHHmmssff");
                request.TD = DateTime.Now.ToString("yyyyMMddHHmmss");
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(request, Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                Result result = CApi.SendRequest(ref header, json, pTimeOut);
                if (result.retType == 0)
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    response = serializer.Deserialize<Response>(result.retDesc);
                    // Any reply other than RC "0" returns false and is shown as "RC: RD" when
                    // messages are on. A transport failure shows CApi's retDesc.
                    if (response.RC == "0") retVal = true;
                    else if (pShowMessege == true)
                        MessageBox.Show(response.RC + ": " + response.RD, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (pShowMessege == true) MessageBox.Show(result.retDesc, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            catch (Exception ex)
            {
                if (pShowMessege == true)
                    MessageBox.Show("TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + ex.Message, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The exception is logged whether or not the message is shown, and the method then
                // returns false.
                Func.WriteLog("C:\\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", ex.ToString());
            }

            return retVal;
        }

        //POS-оос login хийх
        public static bool LoginPOS(RequestLogin pReq)
        {
            bool retVal = false;

            // Unlike the other calls, LoginPOS has no pShowMessege or timeout parameter: it always
            // sends with timeout 0 and always shows failures.
            Header header = new Header { PV = "02", TT = "200", RS = "00" };
            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(CEncrypter.EncryptLogin(pReq), Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                Response response = new Response();
                Result result = CApi.SendRequest(ref header, json, 0);
                if (result.retType == 0)
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    response = serializer.Deserialize<Response>(result.retDesc);
                    // Only true or false comes back, so the caller cannot see RC or RD except in
                    // the message box.
                    if (response.RC == "0") retVal = true;
                    else
                        MessageBox.Show(response.RC + ": " + response.RD, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else MessageBox.Show(result.retDesc, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            catch (Exception ex)
            {
                MessageBox.Show("TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + ex.Message, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Func.WriteLog("C:\\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", ex.ToString());
            }

            return retVal;
        }

        public static Result Sell(RequestSell pReq, ref string resJson, bool pShowMessege = true)
        {
            Result retVal = new Result();

            // Sell and Refund differ only in the encrypter and the reply type, and both send with
            // timeout 0.
            Header header = new Header { PV = "02", TT = "200", RS = "00" };
            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(CEncrypter.EncryptSell(pReq), Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                ResponseSell response = new ResponseSell();
                // retVal first holds CApi's result. A transport failure is returned as CApi gave
                // it, and an accepted reply keeps retType 0.
                retVal = CApi.SendRequest(ref header, json, 0);
                if (retVal.retType == 0)
                {
                    // resJson receives the raw reply whenever the transport succeeds, accepted or
                    // not, and is left unchanged otherwise.
                    resJson = retVal.retDesc;
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    response = serializer.Deserialize<ResponseSell>(resJson);
                    if (response.RC == "0")
                    {
                        // The success box shows RN from the reply, and retVal is not changed.
                        if (pShowMessege == true)
                            MessageBox.Show("Гүйлгээ амжилттай." + Environment.NewLine + "Гүйлгээний дугаар: " + response.RN, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        // A refused reply replaces retVal with RC as a number and RD as the text.
                        // Func.ToInt turns a missing or non-numeric RC into 0.
                        retVal = new Result(Func.ToInt(response.RC), response.RD);
                        if (pShowMessege == true)
                            MessageBox.Show("Гүйлгээ амжилтгүй." + Environment.NewLine + "Гүйлгээний хариу: " + response.RC + ": " + response.RD, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else if (pShowMessege == true) MessageBox.Show(retVal.retDesc, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                // An exception returns retType 37000 with the system text and message and logs the
                // full exception. The box shows only ex.Message.
                retVal.retType = 37000;
                retVal.retDesc = "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + ex.Message;
                Func.WriteLog("C:\\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", ex.ToString());
                if (pShowMessege == true) MessageBox.Show(ex.Message, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return retVal;
        }

        public static Result Refund(RequestRefund pReq, ref string resJson, bool pShowMessege = true)
        {
            Result retVal = new Result();

            // Same header and flow as Sell, with EncryptRefund and ResponseRefund in place of
            // their sale counterparts.
            Header header = new Header { PV = "02", TT = "200", RS = "00" };
            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(CEncrypter.EncryptRefund(pReq), Formatting.Indented,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                ResponseRefund response = new ResponseRefund();
                retVal = CApi.SendRequest(ref header, json, 0);
                if (retVal.retType == 0)
                {
                    resJson = retVal.retDesc;
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    response = serializer.Deserialize<ResponseRefund>(resJson);
                    if (response.RC == "0")
                    {
                        if (pShowMessege == true)
                            MessageBox.Show("Гүйлгээ амжилттай." + Environment.NewLine + "Гүйлгээний дугаар: " + response.RN, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        retVal = new Result(Func.ToInt(response.RC), response.RD);
                        if (pShowMessege == true)
                            MessageBox.Show("Гүйлгээ амжилтгүй." + Environment.NewLine + "Гүйлгээний хариу: " + response.RC + ": " + response.RD, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else if (pShowMessege == true) MessageBox.Show(retVal.retDesc, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                retVal.retType = 37000;
                retVal.retDesc = "TORRIDOR.OTSApi Системд алдаа гарлаа." + Environment.NewLine + ex.Message;
                Func.WriteLog("C:\\TORRIDOR.OTSApi" + DateTime.Now.ToString("_yyyyMMdd") + ".log", ex.ToString());
                if (pShowMessege == true) MessageBox.Show(ex.Message, CApi.gAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return retVal;
        }
    }
}
