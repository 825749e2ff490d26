using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using ECRT1000;
using Xunit;
using F = ECRT1000.ECRField;

namespace Tests
{
    /// <summary>ECRLib's jobs on the T1000 terminal stand-in (stubs/t1000.py); card jobs relayed to the card host stand-in.</summary>
    public sealed class ECRLibTests : IDisposable
    {
        private static string Port => Path.Combine(Stubs.Run, "t1000-pos");
        private readonly ECRLib ecr = new ECRLib();

        public ECRLibTests()
        {
            Stubs.Start();
            File.Delete(Path.Combine(Stubs.Run, "t1000-state.json"));   // a fresh terminal with its own terminal id
            Link("TCP");
            Assert.True(ecr.Connect(Port, 115200, 8, Parity.None, 30, 5));
        }

        public void Dispose() { ecr.Disconnect(); }

        private static void Link(string ddtd) { File.WriteAllText(Path.Combine(Stubs.Run, "t1000-link"), ddtd); }

        private static Dictionary<F, object> Ok(Dictionary<F, object> r)
        {
            Assert.Equal("00", r[F.RespCode]);
            return r;
        }

        /// <summary>Runs a job, waiting 2 s for the answer, while the terminal takes commands and answers none (RUN/t1000-silent).</summary>
        private Dictionary<F, object> Unanswered(Func<Dictionary<F, object>> job)
        {
            // Reconnects with a wait of 2 instead of 30, so a job that gets no answer gives up
            // within seconds and returns null.
            ecr.Disconnect();
            Assert.True(ecr.Connect(Port, 115200, 8, Parity.None, 2, 5));
            string silent = Path.Combine(Stubs.Run, "t1000-silent");
            File.WriteAllText(silent, "");
            // The finally block deletes the silent marker even if the job throws, so later jobs in
            // the same test are answered again.
            try { return job(); }
            finally { File.Delete(silent); }
        }

        [Fact]
        public void ConnectDisconnectAndMissingPort()
        {
            // Connect reports a missing port by returning false rather than by throwing.
            Assert.False(new ECRLib().Connect(Path.Combine(Stubs.Run, "no-such-port")));
            Assert.True(ecr.isConnected());
            ecr.Disconnect();
            Assert.False(ecr.isConnected());
            Assert.True(ecr.Connect(Port));
            Ok(ecr.BatchTotal("1"));
        }

        [Fact]
        public void TwoSalesThenVoidOfOneLeaveTheOtherInBatchTotal()
        {
            Assert.Equal("0000000000000000", Ok(ecr.BatchTotal("1"))[F.BatchTotal]);   // the terminal's one host is host 1
            var a = Ok(ecr.Sale(12.34, "1"));
            var b = Ok(ecr.Sale(20, true, "2"));
            Assert.Equal("411111******1111", a[F.PAN]);
            Assert.Equal("BAT ERDENE", a[F.CardHolderName]);
            Assert.Equal(12.34, a[F.TransAmount]);
            Assert.Equal("F", b[F.CardType]);
            Assert.Equal(12, ((string)a[F.RRN]).Length);
            Assert.NotEqual(a[F.RRN], b[F.RRN]);
            // A void with the wrong code, 9999, is refused with 55 and leaves the sale in place.
            // With 1234 it succeeds, and voiding the same trace again returns 25.
            Assert.Equal("55", ecr.Void((string)a[F.TraceNumber], "9999", "3")[F.RespCode]);
            Assert.Equal(12.34, Ok(ecr.Void((string)a[F.TraceNumber], "1234", "3"))[F.TransAmount]);
            Assert.Equal("25", ecr.Void((string)a[F.TraceNumber], "1234", "4")[F.RespCode]);
            var t = Ok(ecr.BatchTotal("1"));
            // BatchTotal packs a 4-digit count and a 12-digit amount in cents. The one remaining
            // sale of 20.00 gives 0001 and 000000002000.
            Assert.Equal("0001000000002000", t[F.BatchTotal]);
            Assert.Equal(20.0, t[F.TransAmount]);
            // Asking for a host the terminal lacks is answered with 12.
            Assert.Equal("12", ecr.BatchTotal("2")[F.RespCode]);
        }

        [Fact]
        public void SettlementOverTcpAndSslRelaysAddsUpTheBatch()
        {
            Ok(ecr.Sale(10, "1"));
            Ok(ecr.Refund(2, "4"));
            Link("SSL");
            Assert.Equal(12, ((string)Ok(ecr.Sale(2.5, "2"))[F.RRN]).Length);
            var s = Ok(ecr.Settlement("1", "3"));   // the host's totals of the sales match the terminal's
            // The batch holds three jobs: sales of 10 and 2.50 plus a refund of 2 add up to 14.50,
            // giving 0003 and 000000001450. The settlement then empties the batch.
            Assert.Equal("0003000000001450", s[F.BatchTotal]);
            Assert.Equal("0000000000000000", Ok(ecr.BatchTotal("1"))[F.BatchTotal]);
        }

        [Fact]
        public void RefundAndHostDecline()
        {
            Assert.Equal(3.0, Ok(ecr.Refund(3, "1"))[F.TransAmount]);
            Assert.Equal("51", ecr.Refund(1000.01, "2")[F.RespCode]);
        }

        [Fact]
        public void CashAdvance() { Assert.Equal(40.0, Ok(ecr.CashAdv(40, "1"))[F.TransAmount]); }

        [Fact]
        public void CashBack()
        {
            var r = Ok(ecr.CashBack(30, 10, "1"));
            Assert.Equal(10.0, r[F.AdditionalAmount]);
            Assert.Equal("000000001000001", r[F.MerchantID]);
            Assert.Equal("000000001000002", Ok(ecr.CashBack(30, 10, "2", "1"))[F.MerchantID]);   // the terminal's merchant 1
        }

        [Fact]
        public void Deposit() { Assert.Equal(0.29, Ok(ecr.Deposit(0.29, "1"))[F.TransAmount]); }

        [Fact]
        public void Payment()
        {
            var r = Ok(ecr.Payment(15, "INV7", "ACC42", "1"));
            Assert.Equal("00000000000INV7", r[F.Invoice]);
            Assert.Equal("ACC42", r[F.Account]);
            Assert.Null(Unanswered(() => ecr.Payment(15, "INV8", "ACC42", "2")));
        }

        [Fact]
        public void PreAuthorizationThenCompletion()
        {
            var p = Ok(ecr.PreAuthorization(50, "1"));
            // The completion gets its own RRN. A second completion of the same pre-authorization
            // returns 25, and only the completed 45.00 counts in the batch, as 0001 and
            // 000000004500.
            Assert.NotEqual(p[F.RRN], Ok(ecr.Completion(45, (string)p[F.RRN], "2", "0"))[F.RRN]);
            Assert.Equal("25", ecr.Completion(45, (string)p[F.RRN], "3", "0")[F.RespCode]);
            Assert.Equal("0001000000004500", Ok(ecr.BatchTotal("1"))[F.BatchTotal]);
        }

        [Fact]
        public void LogonAndKeyDownloads()
        {
            // Trace numbers count from 000001 because the constructor deleted the terminal's
            // state, and each download takes the next number.
            Assert.Equal("000001", Ok(ecr.Logon("1", "1"))[F.TraceNumber]);
            Assert.Equal("000002", Ok(ecr.EwkDownload("1", "2"))[F.TraceNumber]);
            Assert.Equal("000003", Ok(ecr.KeyDownload("1", "3"))[F.TraceNumber]);
            Assert.Equal("000004", Ok(ecr.HSMDownload("1", "4"))[F.TraceNumber]);
        }

        [Fact]
        public void BalanceInquiry() { Assert.Equal(150000.0, Ok(ecr.BalanceInquiry())[F.TransAmount]); }

        [Fact]
        public void LastTransaction()
        {
            // On a new terminal with no transaction yet, LastTransaction answers 25. After a sale
            // it returns that sale's RRN.
            Assert.Equal("25", ecr.LastTransaction("1")[F.RespCode]);
            var s = Ok(ecr.Sale(8, "2"));
            Assert.Equal(s[F.RRN], Ok(ecr.LastTransaction("3"))[F.RRN]);
        }

        [Fact]
        public void UMoneyTwiceThenSettle()
        {
            Assert.Equal("411111******1111", Ok(ecr.UMoney(5, "1", "1"))[F.PAN]);
            Assert.NotEqual("", Ok(ecr.UMoney(7.5, "2"))[F.RRN]);
            // Two UMoney payments of 5 and 7.50 settle as count 0002 and 1250 cents. A second
            // settlement finds nothing left and reports 0.
            Assert.Equal("0002000000001250", Ok(ecr.UMoneySettle("1", "3"))[F.BatchTotal]);
            Assert.Equal(0.0, Ok(ecr.UMoneySettle("1", "4"))[F.TransAmount]);
        }

        [Fact]
        public void IDCard()
        {
            var r = Ok(ecr.IDCard("1"));
            Assert.Equal("Anna Berg", r[F.CardHolderName]);
            Assert.Equal("100200300", r[F.Account]);
            File.WriteAllText(Path.Combine(Stubs.Run, "t1000-idcard"), "idcard2");   // the card presented
            Assert.Equal("900800700", Ok(ecr.IDCard("2"))[F.Account]);
            File.WriteAllText(Path.Combine(Stubs.Run, "t1000-idcard"), "none");
            // With no card presented, the job returns 56.
            Assert.Equal("56", ecr.IDCard("3")[F.RespCode]);
        }

        [Fact]
        public void CardAcquisitionChecksBinList()
        {
            Assert.Equal("VISA", Ok(ecr.CardAcquisition("{\"bins\":[\"411111\",\"550000\"]}", "1"))[F.IssuerName]);
            // The test card's BIN, 411111, is in the first list but not in the second, and the
            // terminal refuses the second list with 57.
            Assert.Equal("57", ecr.CardAcquisition("{\"bins\":[\"520000\"]}", "2")[F.RespCode]);
        }

        [Fact]
        public void QRCode()
        {
            var r = Ok(ecr.QRCode("{\"amount\":5.5,\"pay\":\"" + new string('q', 300) + "\"}", "99112233", null, null, "1"));
            Assert.Equal(5.5, r[F.TransAmount]);
            Assert.Equal("99112233", r[F.Mobile]);
            Assert.Null(Unanswered(() => ecr.QRCode("{\"amount\":5.5}", "99112233", null, null, "2")));
        }

        [Fact]
        public void VATMobile()
        {
            Assert.Matches("^[0-9]{8}$", (string)Ok(ecr.VATMobile("{\"amount\":12,\"vat\":1.2}", "99112233", null, "1", "1"))[F.LottaryID]);
            Assert.Null(Unanswered(() => ecr.VATMobile("{\"amount\":12,\"vat\":1.2}", "99112233", null, "1", "2")));
        }
    }
}
