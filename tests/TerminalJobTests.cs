using System;
using System.IO;
using System.Linq;
using EVTEVEX;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>EVTEVEX.API's terminal jobs in-process, through the PAX terminal and card host stand-ins.</summary>
    public class TerminalJobTests
    {
        private static API New(string pan = null)
        {
            // Resets first, so a given pan meets a fresh terminal instead of one carrying an
            // earlier test's batch.
            Stubs.Terminal(null);
            if (pan != null) Stubs.Terminal(pan);
            return new API("127.0.0.1", Stubs.HostPort, Stubs.DevicePort, false);
        }

        private static JObject J(string json) { return JObject.Parse(json); }
        /// <summary>
        /// Builds the JSON options for the cash jobs; an empty curr makes the API use its default
        /// currency.
        /// </summary>
        private static string Cash(string curr) { return "{\"extra\":\"\",\"curr\":\"" + curr + "\",\"TraceNo\":\"\"}"; }

        [Fact]
        public void RefundsShowInTranLogAndSettleLog()
        {
            API api = New();
            JObject r1 = J(api.Refund(12.34m)), r2 = J(api.RefundF(5.5f, "order 7", "77")), sale = J(api.PurchaseF(3.25f));
            Assert.Equal(0, (int)r1["code"]);
            // Amounts come back as 12 digits of minor units, so 12.34 gives 000000001234.
            Assert.Equal("000000001234", (string)r1["data"]["Amount"]);
            Assert.Equal("order 7", (string)r2["data"]["ExtraData"]);
            var log = J(api.TranLog())["data"];
            // The log lists the jobs in call order: refunds carry TranType 2 and the sale 0.
            // Amounts return as decimals, so the float 5.5f reads back as 5.5.
            Assert.Equal(new[] { (string)r1["data"]["RRN"], (string)r2["data"]["RRN"], (string)sale["data"]["RRN"] }, log.Select(e => (string)e["RRN"]));
            Assert.Equal(new[] { 2, 2, 0 }, log.Select(e => (int)e["TranType"]));
            Assert.Equal(new[] { 12.34m, 5.5m, 3.25m }, log.Select(e => (decimal)e["Amount"]));
            // The settlement log leaves out both refunds and holds only the sale.
            var settle = J(api.settleTranLog())["data"].Single();
            Assert.Equal((string)sale["data"]["RRN"], (string)settle["RRN"]);
        }

        [Fact]
        public void ReceiptsAndClearBatch()
        {
            API api = New();
            JObject sale = J(api.PurchaseF(7f));
            api.PurchaseF(8f);
            JObject r = J(api.PrintReceipt((string)sale["data"]["RRN"]));
            Assert.Equal("000000000700", (string)r["data"]["Amount"]);
            Assert.Equal((string)sale["data"]["ApprovalCode"], (string)r["data"]["ApprovalCode"]);
            // An RRN that is not in the batch gives 1006.
            Assert.Equal(1006, (int)J(api.PrintReceipt("123"))["code"]);
            // LastReceipt is the later purchase of 8, not the one just reprinted.
            Assert.Equal("000000000800", (string)J(api.LastReceipt())["data"]["Amount"]);
            Assert.Equal(0, (int)J(api.ClearBatch("x"))["code"]);
            Assert.Equal(1008, (int)J(api.TranLog())["code"]);
            Assert.Equal(1008, (int)J(api.LastReceipt())["code"]);
            api.PurchaseF(1f);
            // ClearBatch without an argument empties the batch just as the call with "x" did.
            api.ClearBatch();
            Assert.Equal(1008, (int)J(api.TranLog())["code"]);
        }

        [Fact]
        public void BalanceReadsTheCardFile()
        {
            API api = New();
            JObject b = J(api.Balance());
            // Balance reads the card currently presented, so swapping the card through
            // Stubs.Terminal changes the answer without a new API.
            Assert.Equal("000015000000", (string)b["data"]["Amount"]);
            Assert.Equal("BAT ERDENE", (string)b["data"]["CardHolder"]);
            Stubs.Terminal("9496000011112222");
            b = J(api.Balance("5", "840", ""));
            Assert.Equal("000000082050", (string)b["data"]["Amount"]);
            Assert.Equal("840", (string)b["data"]["Currency"]);
            Stubs.Terminal("5200000000000007");
            // This card gives 43, and the 1008 that follows shows the balance inquiries did not
            // enter the log.
            Assert.Equal(43, (int)J(api.Balance())["code"]);
            Assert.Equal(1008, (int)J(api.TranLog())["code"]);
        }

        [Fact]
        public void EchoAndTerminalKeys()
        {
            API api = New();
            Assert.Equal("TEST0001", (string)J(api.Echo())["data"]["TerminalID"]);
            // Order matters here. The TPK is refused until a TMK is loaded, an empty TMK gives -1,
            // and a four-digit one gives 1011. A loaded key answers with its check value in
            // message.
            Assert.Equal(1012, (int)J(api.EchoWithKey())["code"]);
            Assert.Equal(-1, (int)J(api.updateTMK(""))["code"]);
            Assert.Equal(1012, (int)J(api.updateTPK("9B3A7B883A100F73B4ABA2BB791C50E7"))["code"]);
            Assert.Equal(1011, (int)J(api.updateTMK("0123"))["code"]);
            Assert.Equal("08D7B4", (string)J(api.updateTMK("0123456789ABCDEFFEDCBA9876543210"))["message"]);
            Assert.Equal("D2B91C", (string)J(api.updateTPK("9B3A7B883A100F73B4ABA2BB791C50E7"))["message"]);
            Assert.Equal("TMK=08D7B4;TPK=D2B91C", (string)J(api.EchoWithKey())["data"]["ExtraData"]);
            // After deleteKey reports both keys removed, EchoWithKey is back to 1012.
            Assert.Equal("2 keys deleted", (string)J(api.deleteKey())["message"]);
            Assert.Equal(1012, (int)J(api.EchoWithKey())["code"]);
        }

        [Fact]
        public void CashAdvanceAndDeposit()
        {
            API api = New();
            JObject a = J(api.cashAdvance(100m, Cash(""))), d = J(api.cashDeposit(20.5m, Cash("840")));
            Assert.Equal("000000010000", (string)a["data"]["Amount"]);
            // An empty curr falls back to 496, while an explicit 840 is kept.
            Assert.Equal("496", (string)a["data"]["Currency"]);
            Assert.Equal("840", (string)d["data"]["Currency"]);
            Assert.Equal(51, (int)J(api.cashAdvance(2000m, Cash("")))["code"]);
            Assert.Equal(1001, (int)J(api.cashDeposit(-1m, Cash("")))["code"]);
            var log = J(api.TranLog())["data"];
            // Only the two accepted jobs are logged: the advance as 3 and the deposit as 4. The
            // declined 2000 and the negative amount leave no entry.
            Assert.Equal(new[] { 3, 4 }, log.Select(e => (int)e["TranType"]));
            Assert.Equal((string)d["data"]["RRN"], (string)log[1]["RRN"]);
        }

        [Fact]
        public void BillPayment()
        {
            API api = New();
            // Bill payments add vendor and userNo to the cash fields, and extra returns as
            // ExtraData.
            JObject p = J(api.posPayment(15m, "{\"vendor\":\"UB water\",\"userNo\":\"12345\",\"extra\":\"bill 9\",\"curr\":\"\",\"TraceNo\":\"\"}"));
            Assert.Equal(0, (int)p["code"]);
            Assert.Equal("bill 9", (string)p["data"]["ExtraData"]);
            Assert.Equal((string)p["data"]["RRN"], (string)J(api.TranLog())["data"].Single()["RRN"]);
            Assert.Equal(51, (int)J(api.posPayment(2500m, "{\"vendor\":\"UB water\",\"userNo\":\"12345\",\"extra\":\"\",\"curr\":\"\",\"TraceNo\":\"\"}"))["code"]);
            // An empty vendor is refused with -1.
            Assert.Equal(-1, (int)J(api.posPayment(1m, "{\"vendor\":\"\",\"userNo\":\"1\",\"extra\":\"\",\"curr\":\"\",\"TraceNo\":\"\"}"))["code"]);
        }

        [Fact]
        public void PinJobs()
        {
            API api = New("9496000011112222");
            // All three PIN jobs run on Pan2's card and must each report its PAN, a 12-character
            // RRN, and the empty extra data passed in.
            foreach (string json in new[] { api.PinChangeOffline("1", ""), api.PinChangeOnline("2", ""), api.PinSet("3", "") })
            {
                JObject r = J(json);
                Assert.Equal("9496000011112222", (string)r["data"]["PAN"]);
                Assert.Equal(12, ((string)r["data"]["RRN"]).Length);
                Assert.Equal("", (string)r["data"]["ExtraData"]);
            }
            Stubs.Terminal("none");
            Assert.Equal(1004, (int)J(api.PinSet("4", ""))["code"]);
        }

        [Fact]
        public void TerminalNumberAndSerialNumber()
        {
            API api = New();
            Assert.Equal("SN300001", (string)J(api.ShowSerialNo())["data"]["SerialNo"]);
            api.PurchaseF(1f);
            // The terminal number is refused (1013) while the batch holds a transaction. After
            // ClearBatch it is accepted, and later purchases carry it.
            Assert.Equal(1013, (int)J(api.UpdateTermNo("TEST0009"))["code"]);
            api.ClearBatch();
            Assert.Equal("TEST0009", (string)J(api.UpdateTermNo("TEST0009"))["message"]);
            Assert.Equal("TEST0009", (string)J(api.ShowTerminalNo())["data"]["TerminalNo"]);
            Assert.Equal("TEST0009", (string)J(api.PurchaseF(2f))["data"]["TerminalID"]);
        }

        [Fact]
        public void FilesToTheTerminal()
        {
            API api = New();
            byte[] data = { 1, 2, 3, 0, 4 };
            Assert.Equal(0, (int)J(api.UploadProfile("prof.dat", data))["code"]);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Stubs.Run, "storage", "prof.dat")));
            // The EMV files are read from the working directory, so removing them first makes the
            // key upload fail with -1.
            foreach (string name in new[] { "EmvKey.dat", "EmvAppList.dat" }) File.Delete(name);
            Assert.Equal(-1, (int)J(api.uploadEmvKeyToPos())["code"]);
            File.WriteAllText("EmvKey.dat", "keys");
            File.WriteAllText("EmvAppList.dat", "apps");
            try
            {
                Assert.Equal(0, (int)J(api.uploadEmvKeyToPos())["code"]);
                Assert.Equal(0, (int)J(api.uploadEmvAppListToPos())["code"]);
                Assert.Equal("apps", File.ReadAllText(Path.Combine(Stubs.Run, "storage", "EmvAppList.dat")));
            }
            finally { File.Delete("EmvKey.dat"); File.Delete("EmvAppList.dat"); }
        }

        [Fact]
        public void ConfigurationAndTlsHost()
        {
            New();
            var api = new API();
            Assert.False(api.isDeviceSet());
            api.setHostIp("127.0.0.1", Stubs.HostTlsPort.ToString());
            // The malformed address does not replace the first one, since ShowHostIp still shows
            // the TLS port.
            api.setHostIp("127.0.0", "1");
            Assert.Equal("127.0.0.1:" + Stubs.HostTlsPort, (string)J(api.ShowHostIp())["message"]);
            api.useSSL(true);
            api.setDevice(Stubs.DevicePort);
            Assert.True(api.isDeviceSet());
            Assert.Equal(Stubs.DevicePort, api.getSelectedPortName());
            api.setMerchId("000000000000002");
            // GetOption holds the host and port first and the merchant id at index 6.
            Assert.Equal(new[] { "127.0.0.1", Stubs.HostTlsPort.ToString() }, api.GetOption().Take(2));
            Assert.Equal("000000000000002", api.GetOption()[6]);
            Assert.Equal(0, (int)J(api.Echo())["code"]);
            Assert.Equal(0, (int)J(api.Reset())["code"]);
            Assert.StartsWith("Hi", api.demo());
            // Encrypt prefixes the input length as two little-endian bytes, {17, 0}, and pads the
            // 17 bytes to 32, for 34 in total.
            byte[] c = api.Encrypt(new byte[17]);
            Assert.Equal(new byte[] { 17, 0 }, c.Take(2));
            Assert.Equal(34, c.Length);
            Assert.Equal(16, api.Decrypt(c.Skip(2).ToArray(), 16).Length);
        }

        [Fact]
        public void HarmlessMistakesGiveTheirCodes()
        {
            API api = New();
            Assert.Equal(-1, (int)J(api.Void(""))["code"]);
            Assert.Equal(-1, (int)J(api.PrintReceipt(""))["code"]);
            // Extra data of 65 characters is refused with -1.
            Assert.Equal(-1, (int)J(api.Refund(1m, new string('x', 65), ""))["code"]);
            Assert.Equal(1001, (int)J(api.cashAdvance(-1m, Cash("")))["code"]);
            // None of the refused jobs entered the log.
            Assert.Equal(1008, (int)J(api.TranLog())["code"]);
        }
    }
}
