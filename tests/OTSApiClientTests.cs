using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TORRIDOR.OTSApi;
using BUMM = TORRIDOR.OTSApi.BUMM;
using MAPI = TORRIDOR.OTSApi.MAPI;
using MM = TORRIDOR.OTSApi.MM;
using MMM = TORRIDOR.OTSApi.MMM;
using Win32 = TORRIDOR.OTSApi.Win32;
using Xunit;

namespace Tests
{
    /// <summary>The web stand-in (stubs/web.py) that stubs/start.sh runs for the test run; Use() points CApi at it.</summary>
    public sealed class WebStandIn
    {
        public readonly string Url = "http://127.0.0.1:" + Stubs.WebPort + "/";
        public readonly string Key = File.ReadAllText(Path.Combine(Stubs.Root, "stubs", "data", "ots_key.xml"));

        public void Use() { CApi.gUrlOts = Url; CApi.gPbKA = Key; }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, which the shared static CApi
    /// settings need, and it creates a single WebStandIn for all of them.
    /// </summary>
    [CollectionDefinition("web")]
    public class WebCollection : ICollectionFixture<WebStandIn> { }

    [Collection("web")]
    public class OTSApiClientTests
    {
        /// <summary>
        /// Current clock ticks, so calls made at different ticks get different trace numbers.
        /// </summary>
        private static string Trace() { return DateTime.Now.Ticks.ToString(); }

        /// <summary>
        /// xUnit builds a new instance for every test, so this resets gPbKA after the envelope test
        /// replaces it with another key.
        /// </summary>
        public OTSApiClientTests(WebStandIn web) { web.Use(); }

        /// <summary>The JSON body that a call posts, taken by a listener of the test's own in place of the service.</summary>
        private static Newtonsoft.Json.Linq.JObject Sent(Action call)
        {
            string url = CApi.gUrlOts, own = "http://127.0.0.1:" + (Stubs.BasePort + 6) + "/", body = null;
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(own);
            listener.Start();
            // Takes only the first request. It records the body before answering {}, so the body
            // is already set when the client's call returns.
            listener.BeginGetContext(ar =>
            {
                var c = listener.EndGetContext(ar);
                body = new StreamReader(c.Request.InputStream).ReadToEnd();
                c.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
            }, null);
            CApi.gUrlOts = own;
            try { call(); } finally { CApi.gUrlOts = url; listener.Close(); }
            return Newtonsoft.Json.Linq.JObject.Parse(body);
        }

        /// <summary>The secure block (SD) of a request, opened with its seed key as the service opens it.</summary>
        private static string Secure(Newtonsoft.Json.Linq.JObject request, string seedKey)
        {
            var aes = Aes.Create();
            // The seed key is padded with spaces or cut to 16 characters to give a 128-bit key, so
            // a 20-character seed loses its last 4. Aes.Create defaults to CBC with PKCS7 padding,
            // which TransformFinalBlock strips.
            aes.Key = Encoding.UTF8.GetBytes((seedKey + new string(' ', 16)).Substring(0, 16));
            aes.IV = new byte[] { 0xA1, 0xE2, 0xD5, 0xFE, 0xDA, 0x52, 0x0A, 0x8F, 0x8A, 0x19, 0xAA, 0xBB, 0x0A, 0xD0, 0x55, 0xAC };
            byte[] sd = Convert.FromBase64String(request["SD"].ToString());
            return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(sd, 0, sd.Length));
        }

        private static MAPI.Request M(string payee = null, string amount = null, string tan = null, string refNo = null, string qr = null)
        {
            // Fixed point-of-sale number, source phone number and channel, while each call gets a
            // new trace number.
            return new MAPI.Request { traceNo = Trace(), payeeId = payee, posNo = "T0001", tranAmount = amount, srcMsisdn = "99110002", tan = tan, refNo = refNo, qrCode = qr, channel = "4" };
        }

        [Fact]
        public void MapiSaleRefundAndQrInvoice()
        {
            string json = "";
            var sale = MAPI.CMain.TT1608(M("P0002", "300", "8765"), ref json, false);
            Assert.Equal("0", sale.responseCode);
            Assert.Equal("300.00", sale.tranAmount);
            // With TAN 0000 instead of 8765 the sale is refused with 1002. Refunding the first
            // sale by its refNo works once and answers 1004 the second time.
            Assert.Equal("1002", MAPI.CMain.TT1608(M("P0002", "300", "0000"), ref json, false).responseCode);
            Assert.Equal("0", MAPI.CMain.TT1677(M(refNo: sale.refNo), ref json, false).responseCode);
            Assert.Equal("1004", MAPI.CMain.TT1677(M(refNo: sale.refNo), ref json, false).responseCode);

            var inv = MAPI.CMain.TT3051(M("P0001", "1500"), ref json, false);
            string qr = Newtonsoft.Json.Linq.JObject.FromObject(inv.responseData)["qr_code"].ToString();
            // Before payment, the state query for the invoice's QR code answers 41601026. After
            // TT3064 pays it, the same query returns the payment's refNo and the payer's number.
            Assert.Equal("41601026", MAPI.CMain.TT3065(M(qr: qr), ref json, false).responseCode);
            var paid = MAPI.CMain.TT3064(M(tan: "8765", qr: qr), ref json, false);
            Assert.Equal("0", paid.responseCode);
            var state = MAPI.CMain.TT3065(M(qr: qr), ref json, false);
            Assert.Equal(paid.refNo, state.refNo);
            Assert.Equal("99110002", state.mobileNo);
        }

        [Fact]
        public void MmmLoginSaleRefund()
        {
            string json = "";
            Assert.True(MMM.CMain.CheckConn(false));
            // the check's trace number and date carry the 24-hour clock, so that morning and afternoon ones differ
            string hour = DateTime.Now.ToString("yyyyMMddHH");
            var check = Sent(() => MMM.CMain.CheckConn(false));
            // The call's date must match either the hour taken before the call or the hour taken
            // after it, in case the hour changes while the call runs. TR must begin with the same
            // yyyyMMddHH prefix.
            Assert.Contains(check["TD"].ToString().Substring(0, 10), new[] { hour, DateTime.Now.ToString("yyyyMMddHH") });
            Assert.StartsWith(check["TD"].ToString().Substring(0, 10), check["TR"].ToString());
            Assert.True(MMM.CMain.LoginPOS(new MMM.RequestLogin { TC = "1000", TR = Trace(), MI = "P0002", TN = "T0002", PIN = "1111" }));
            Func<string, MMM.RequestSell> sell = tc => new MMM.RequestSell { TC = tc, TR = Trace(), MI = "P0002", TN = "T0002", PIN = "1111", CI = "1001", TA = "250", TAN = "5678" };
            Assert.Equal(0, MMM.CMain.Sell(sell("1608"), ref json, false).retType);
            Assert.Contains("\"RN\"", json);
            var refund = new MMM.RequestRefund { TC = "1677", TR = Trace(), MI = "P0002", TN = "T0002", PIN = "1111", CI = "1001", TA = "250" };
            Assert.Equal(0, MMM.CMain.Refund(refund, ref json, false).retType);
            Assert.Equal(1004, MMM.CMain.Refund(refund, ref json, false).retType);
        }

        [Fact]
        public void MmLoginCust()
        {
            var res = new MM.Response();
            var req = new MM.Request { traceNo = Trace(), srcMsisdn = "99110001", pin = "9999", channel = "4" };
            Assert.Equal(1002, MM.CMain.LoginCust(req, ref res).retType);
            req.pin = "1234";
            Assert.Equal(0, MM.CMain.LoginCust(req, ref res).retType);
            Assert.Equal("1001", res.custId);
            Assert.Equal(32, res.sessionToken.Length);
        }

        [Fact]
        public void BummLoginParamsTransfer()
        {
            var h = new Header { PV = "03", TT = "1000", RS = "00" };
            var res = new BUMM.Response();
            // TT 1000 is the login, and the session token it returns is used by the calls that
            // follow.
            BUMM.CMain.SendRequest(ref h, new BUMM.Request { traceNo = Trace(), srcMsisdn = "99110002", pin = "4321" }, ref res);
            string token = res.sessionToken;
            h = new Header { PV = "03", TT = "1219", RS = "00" };
            var r = BUMM.CMain.SendRequest(ref h, new BUMM.Request { traceNo = Trace(), sessionToken = token }, new BUMM.TT1219Res());
            // ToDataTable turns the TT1219 parameter list into rows with an itemName column.
            var table = CApi.ToDataTable(((BUMM.TT1219Res)r.retData).responseData[0].paramData);
            Assert.Equal("5000100002", table.Rows[0]["itemName"]);
            h = new Header { PV = "03", TT = "1100", RS = "00" };
            BUMM.CMain.SendRequest(ref h, new BUMM.Request { traceNo = Trace(), sessionToken = token, dstAcntNo = "1" }, ref res);
            Assert.Equal("1007", res.responseCode);
            h = new Header { PV = "03", TT = "1300", RS = "00" };
            var fin = new BUMM.ResponseFin();
            var t = new BUMM.RequestFin { traceNo = Trace(), sessionToken = token, srcAcntNo = "5000100002", dstAcntNo = "5000100001", tranAmount = "10", pin = "4321" };
            BUMM.CMain.SendRequestFin(ref h, t, ref fin);
            Assert.Equal("0", fin.responseCode);
            Assert.False(string.IsNullOrEmpty(fin.refNo));
            // the TAN and the card's track 2 travel only in the encrypted block, not in the plain fields
            t.traceNo = Trace(); t.tan = "5678"; t.track2 = "4111111111111111=2512";
            var sent = Sent(() => BUMM.CMain.SendRequestFin(ref h, t, ref fin));
            Assert.Null(sent["tan"]);
            Assert.Null(sent["track2"]);
            // The request's own trace number is the seed key of its SD block.
            string secure = Secure(sent, t.traceNo);
            Assert.Contains("\"track2\":\"4111111111111111=2512\"", secure);
            Assert.Contains("\"tan\":\"5678\"", secure);
            var q = new BUMM.Request { traceNo = Trace(), sessionToken = token, tan = "5678" };
            h = new Header { PV = "03", TT = "1100", RS = "00" };
            // Plain requests made through SendRequest keep the TAN out of the plain fields in the
            // same way.
            sent = Sent(() => BUMM.CMain.SendRequest(ref h, q, ref res));
            Assert.Null(sent["tan"]);
            Assert.Contains("\"tan\":\"5678\"", Secure(sent, q.traceNo));
        }

        [Fact]
        public void Win32ListsTheSessionsSales()
        {
            var res = new MM.Response();
            // Logs in by login name and password rather than by phone number and PIN, then uses
            // that session for the txnCode 100 listing.
            MM.CMain.LoginCust(new MM.Request { traceNo = Trace(), loginName = "bold", pass = "bold-pass" }, ref res);
            var w = new Win32.Request { txnCode = 100, traceNo = Trace(), sessionToken = res.sessionToken };
            Result r = CApi.SendRequest(w);
            Assert.Equal(0, r.retType);
            Assert.Equal(((Newtonsoft.Json.Linq.JArray)r.retData).Count, r.affectedRows);
            w.sessionToken = "stale";
            Assert.Equal(1006, CApi.SendRequest(w).retType);
        }

        [Fact]
        public void EnvelopeOpensWithTheServiceKeyAndMatchingHash()
        {
            // The trace number doubles as the key for SD, which is encrypted with Encrypt1 under
            // it and RSA-encrypted into EK.
            string key = Trace(), sd = "{\"traceNo\":\"" + key + "\",\"srcMsisdn\":\"99110001\",\"tan\":\"5678\"}";
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(CApi.gPbKA);
            Func<string, string> send = sg =>
            {
                var h = new Header { PV = "02", TT = "6170", RS = "00" };
                string body = "{\"SD\":\"" + Convert.ToBase64String(CApi.Encrypt1(Encoding.UTF8.GetBytes(sd), key)) + "\",\"EK\":\"" +
                              Convert.ToBase64String(rsa.Encrypt(Encoding.ASCII.GetBytes(key), false)) + "\",\"SG\":\"" + sg + "\"}";
                return Newtonsoft.Json.Linq.JObject.Parse(CApi.SendRequest(ref h, body).retDesc)["responseCode"].ToString();
            };
            // SG is the Base64 SHA-1 hash of the plain SD. The correct hash gives 0, while 20 zero
            // bytes, the same length as a SHA-1 hash, give 9001.
            Assert.Equal("0", send(Convert.ToBase64String(new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes(sd)))));
            Assert.Equal("9001", send(Convert.ToBase64String(new byte[20])));
            string json = "";
            // A new random 1024-bit key replaces the service's key, so the service cannot open the
            // EK that TT1500 sends and answers 9001. The constructor restores the key for the next
            // test.
            CApi.gPbKA = new RSACryptoServiceProvider(1024).ToXmlString(false);
            Assert.Equal("9001", MAPI.CMain.TT1500(null, ref json, false).responseCode);
        }
    }
}
