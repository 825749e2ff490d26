/*
 * Runs EVTEVEX's API against a shared local web service (web.Url) and a terminal that is emulated
 * through files under Stubs.Run. pax-state.json records what the terminal showed, and an existing
 * pax-cancel file makes it cancel. Before each test the constructor resets both. Api(n) then
 * builds an API and configures it through SetOption for terminal n. Post plays the other side,
 * creating, paying or closing QR invoices directly on the web service. The API's own calls return
 * JSON strings, which Json parses for the assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using EVTEVEX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORRIDOR.OTSApi;
using Xunit;

namespace Tests
{
    /// <summary>EVTEVEX.API's web jobs on stubs/web.py (NES profiles, OTS QR and VAT, card VAT) and the terminal stand-in.</summary>
    [Collection("web")]
    public class WebJobTests
    {
        /// <summary>
        /// Holds the same profile data the tests compare against: the session, per-terminal
        /// appFile, and the app and font texts.
        /// </summary>
        private static readonly JObject Nes = JObject.Parse(File.ReadAllText(Path.Combine(Stubs.Root, "stubs", "data", "nes_profiles.json")));
        private readonly WebStandIn web;

        public WebJobTests(WebStandIn web)
        {
            this.web = web;
            Stubs.Terminal(null);
            // xUnit builds the class once per test, so this runs before every test. Only the
            // cancel test, which writes the file itself, sees a cancelling terminal.
            File.Delete(Path.Combine(Stubs.Run, "pax-cancel"));
        }

        /// <summary>
        /// Serialises the body with Json.NET, posts it with WebClient.UploadString and parses the
        /// reply as an object. An error status makes WebClient throw, which fails the test.
        /// </summary>
        private JObject Post(string path, object body)
        {
            using (var c = new WebClient())
                return JObject.Parse(c.UploadString(web.Url + path, JsonConvert.SerializeObject(body)));
        }

        private static JObject Json(string s) { return JObject.Parse(s); }

        /// <summary>
        /// Reads the state file written by the emulated terminal, with fields such as screen and
        /// qr.amount.
        /// </summary>
        private static JObject Terminal() { return Json(File.ReadAllText(Path.Combine(Stubs.Run, "pax-state.json"))); }

        /// <summary>The API on the terminal stand-in, set up by SetOption for terminal n of the profile file.</summary>
        private API Api(int n, Action<JObject> check = null)
        {
            var api = new API("127.0.0.1", Stubs.HostPort, Stubs.DevicePort, false);
            // The serial number is fourteen zeros followed by n, and the terminal id is TEST000
            // followed by n. For n = 2 these are "000000000000002" and "TEST0002", the pair the
            // two-argument SetOption call below uses.
            var r = Json(api.SetOption("127.0.0.1", Stubs.HostPort, web.Url + "nesWeb/NesFront", (string)Nes["session"], "GRP", "1",
                "00000000000000" + n, "TEST000" + n, "-", "-"));
            (check ?? (x => Assert.Equal(0, (int)x["code"])))(r);
            return api;
        }

        [Fact]
        public void SetOptionStoresTheTerminalsProfileAndUploadsItsFiles()
        {
            // a setting missing from the user's file (as before a first Save) must be written with its value
            COptions.Default.Save();
            // Picks the user.config under LocalApplicationData whose path contains "Tests_" and
            // that holds a COptions section. First throws if there is none.
            string cfg = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "user.config", SearchOption.AllDirectories)
                .First(f => f.Contains("Tests_") && File.ReadAllText(f).Contains("EVTEVEX.COptions"));
            var xml = XDocument.Load(cfg);
            // Removing TranDesc and reloading leaves COptions with a file that lacks that setting.
            xml.Descendants("setting").First(e => (string)e.Attribute("name") == "TranDesc").Remove();
            xml.Save(cfg);
            COptions.Default.Reload();
            // Clearing gUrlOts lets the assertion show that the API constructor sets it from
            // OtsUrl.
            CApi.gUrlOts = null;
            new API("127.0.0.1", Stubs.HostPort, Stubs.DevicePort, false);
            Assert.Equal(COptions.Default.OtsUrl, CApi.gUrlOts);
            var api = Api(1, r => Assert.Equal(new[] { "0", "T0001", "shop-vat" }, new[] { r["code"], r["data"]["posNo"], r["data"]["cardVatUserName"] }.Select(x => (string)x)));
            // Switches to terminal 2 and uploads its files. data is an array of rows: rows whose
            // first element is null are skipped, and the six that remain must each have 0 in
            // position 1.
            var up = Json(api.SetOption("000000000000002", "TEST0002"));
            Assert.Equal(0, (int)up["code"]);
            var rows = up["data"].Where(x => x[0].Type != JTokenType.Null).ToList();
            Assert.Equal(6, rows.Count);
            Assert.All(rows, x => Assert.Equal(0, (int)x[1]));
            Assert.Equal((string)Nes["terminals"]["000000000000002/TEST0002"]["appFile"], File.ReadAllText(Path.Combine(Stubs.Run, "storage", "EmvAppList.dat")));
            var next = new COptions(); // as the next process reads the settings
            // TranDesc is back with its value, so SetOption writes a setting even when the file
            // lacks it.
            Assert.Equal(new[] { "T0002", "P0002", "fuel-vat", web.Url, "16003000", "ipPOS transaction" },
                new[] { next.QrPosNo, next.QrPayeeCode, next.TalnevanVatUser, next.OtsUrl, next.IpPosOper, next.TranDesc });
            var bad = Json(api.SetOption("000000000000009", "TEST0009"));
            Assert.Equal(101, (int)bad["code"]);
            Assert.Contains("unknown terminal", (string)bad["message"]);
            // A failed SetOption leaves the stored options as the last successful one set them.
            Assert.Equal("T0002", COptions.Default.QrPosNo);
        }

        [Fact]
        public void PurchaseQrIsPaidDuringTheChecks()
        {
            var api = Api(1);
            // TT3068 lists the QR codes issued for this payee and POS.
            Func<string[]> codes = () => Post("api/mapi/TT3068", new { payeeId = "P0001", posNo = "T0001" })["responseData"].Select(i => (string)i["qr_code"]).ToArray();
            // Taking this list first lets the payer pay only the QR that PurchaseQR issues.
            var before = codes();
            JObject paid = null;
            var payer = new Thread(() => // the payer's phone
            {
                // Polls up to 100 times, sleeping 100 ms in the loop step (about 10 s), and stops
                // once a payment has gone through.
                for (int i = 0; i < 100 && paid == null; i++, Thread.Sleep(100))
                    foreach (string c in codes().Except(before))
                        paid = Post("pay", new { qr_code = c, mobileNo = "99110001", VatID = "VAT77" });
            });
            payer.Start();
            var culture = Thread.CurrentThread.CurrentCulture;
            // With this culture 12.34m would format as "12,34", so the "12.34" asserted below
            // shows the amount is sent without the thread's culture.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");   // decimals with a comma
            var r = Json(api.PurchaseQR(12.34m, "x"));
            // Restored before the assertions so a failure cannot leave the culture changed.
            Thread.CurrentThread.CurrentCulture = culture;
            // Waits for the payer so paid is final before it is read.
            payer.Join();
            Assert.Equal("0", (string)paid["code"]);
            Assert.Equal(0, (int)r["code"]);
            Assert.Equal(new[] { "12.34", "99110001", "VAT77", (string)paid["refNo"], (string)paid["qr_code"] },
                new[] { r["data"]["tranAmount"], r["data"]["mobileNo"], r["data"]["VatID"], r["data"]["refNo"], r["data"]["qrData"]["qr_code"] }.Select(x => (string)x));
            Assert.Equal("PAID 99110001;V", (string)Terminal()["screen"]);
        }

        [Fact]
        public void PurchaseQrCancelledOnTheTerminalOrNeverPaid()
        {
            File.WriteAllText(Path.Combine(Stubs.Run, "pax-cancel"), "");
            // With pax-cancel present, PurchaseQR returns 55 and the terminal shows CANCELLED.
            var r = Json(Api(2).PurchaseQR(7.5m, ""));
            Assert.Equal(55, (int)r["code"]);
            Assert.Equal("CANCELLED", (string)Terminal()["screen"]);
            var api = Api(1);
            // Nobody pays this QR, so PurchaseQR gives 7001. The terminal received the amount in
            // hundredths: 5m becomes 500.
            r = Json(api.PurchaseQR(5m, ""));
            Assert.Equal(7001, (int)r["code"]);
            Assert.Equal(500, (int)Terminal()["qr"]["amount"]);
            // CheckQR of the unpaid code gives 41601026, the same as an unpaid invoice in the next
            // test.
            Assert.Equal(41601026, (int)Json(api.CheckQR((string)r["data"]["qr_code"], ""))["code"]);
        }

        [Fact]
        public void CheckQrAnswersTheInvoiceState()
        {
            var api = Api(2);
            // TT3051 creates an invoice of 20 for terminal 2's payee and POS.
            Func<string> invoice = () => (string)Post("api/mapi/TT3051", new { payeeId = "P0002", posNo = "T0002", tranAmount = "20" })["responseData"]["qr_code"];
            string qr = invoice(), closed = invoice();
            Assert.Equal(41601026, (int)Json(api.CheckQR(qr, ""))["code"]);
            // With these flags CheckQR returns the plain string "1" instead of JSON for the unpaid
            // invoice.
            Assert.Equal("1", api.CheckQR(qr, "", false, false, true));
            Post("pay", new { qr_code = qr, mobileNo = "99110002", VatID = "" });
            var r = Json(api.CheckQR(qr, ""));
            // The amount created as "20" comes back with two decimals, "20.00".
            Assert.Equal(new[] { "0", "20.00", "99110002" }, new[] { r["code"], r["data"]["tranAmount"], r["data"]["mobileNo"] }.Select(x => (string)x));
            // TT3066 closes the second invoice, which CheckQR then reports as 41601029. An unknown
            // code gives 10011.
            Post("api/mapi/TT3066", new { qrCode = closed });
            Assert.Equal(41601029, (int)Json(api.CheckQR(closed, ""))["code"]);
            Assert.Equal(10011, (int)Json(api.CheckQR("NOSUCHQR", ""))["code"]);
        }

        [Fact]
        public void RegisterPurchaseByFlag()
        {
            var api = Api(1);
            // Ticks give a fresh reference on each run, because registering the same reference a
            // second time fails.
            string rrn = DateTime.Now.Ticks.ToString();
            // Every call shares the one rrn, so the repeats below are duplicates.
            Func<string, int, JObject> reg = (mobile, flag) => Json(api.RegisterPurchase(rrn, mobile, "VAT1", "vat-qr", "<p>slip</p>", "", flag));
            // Flag 1 answers with an email and isSendEmail 1, and a repeat gives 1005. Flag 2
            // echoes the rrn with no email, and a repeat gives 409. Flag 3 gives 9.
            var ots = reg("99110001", 1);
            Assert.Equal(new object[] { 0, "0", "bold@example.com", 1 }, new object[] { (int)ots["code"], (string)ots["data"]["code"], (string)ots["data"]["email"], (int)ots["data"]["isSendEmail"] });
            Assert.Equal(1005, (int)reg("99110001", 1)["code"]);
            var card = reg("99110002", 2);
            Assert.Equal(new object[] { 0, rrn, "", 0 }, new object[] { (int)card["code"], (string)card["data"]["rrn"], (string)card["data"]["email"], (int)card["data"]["isSendEmail"] });
            Assert.Equal(409, (int)reg("99110002", 2)["code"]);
            Assert.Equal(9, (int)reg("99110002", 3)["code"]);
        }

        [Fact]
        public void RegisterVat2TalnevanTestSendsTheGivenUser()
        {
            var api = Api(1);
            string rrn = DateTime.Now.Ticks.ToString(), url = web.Url + "payment_service.php";
            Assert.Equal(0, (int)Json(api.RegisterVat2TalnevanTest("fuel-vat", "fuel-pass", rrn, "99110001", "", "vat-qr", "", "", url))["code"]);
            // rrn + "1" is a new reference, so the 401 comes from the wrong password and not from
            // a duplicate.
            Assert.Equal(401, (int)Json(api.RegisterVat2TalnevanTest("fuel-vat", "shop-pass", rrn + "1", "99110001", "", "vat-qr", "", "", url))["code"]);
        }

        [Fact]
        public void DownloadsTheTerminalApplicationAndFont()
        {
            var api = Api(2);
            string bin = Path.Combine(CConst.GetWorkingFolder(), "IPPOS(v1.0)_sign.bin"), font = Path.Combine(CConst.GetWorkingFolder(), "S300_Font.bin");
            // Deleting both files first means the existence checks reflect only this run.
            File.Delete(bin);
            File.Delete(font);
            // Asking for "9" writes no bin file.
            api.downloadPosBinFile("9");
            Assert.False(File.Exists(bin));
            string home = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Stubs.Run);   // a working directory without the tools
            try { Assert.Equal(-1, (int)Json(api.downloadPosBinFile("300"))["code"]); } // no bpa.exe here to load it
            finally { Directory.SetCurrentDirectory(home); }
            // The file is written even though loading it answered -1.
            Assert.Equal((string)Nes["apps"]["300"], File.ReadAllText(bin));
            api.downloadFontBinFile();
            // The font file's text matches the profile's font.text.
            Assert.Equal((string)Nes["font"]["text"], File.ReadAllText(font));
        }
    }
}
