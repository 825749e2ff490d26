using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The register's card jobs through mivolor, the PAX terminal stand-in and the card host stand-in.</summary>
    public class CardPaymentTests
    {
        private static XElement Call(Mivolor m, string xml) { return XElement.Parse(m.Post("/TerminalXMLCall", xml)); }

        /// <summary>
        /// The ids text is spliced unescaped into Parameters, so extra elements such as MerchantID
        /// and TerminalID reach the LowLvl configuration.
        /// </summary>
        private static string Init(int port, int ssl, string ids = "")
        {
            return $"<AUTHINIT><xmlConfig><Parameters><DevicePort>{Stubs.DevicePort}</DevicePort><Host>127.0.0.1</Host>" +
                   $"<Port>{port}</Port><UseSSL>{ssl}</UseSSL>{ids}</Parameters></xmlConfig></AUTHINIT>";
        }

        /// <summary>
        /// Each value becomes its own AUTHOPERATION with transactionStatus "new", which Program
        /// echoes back only for an operation that fails.
        /// </summary>
        private static string Authorize(params string[] values)
        {
            return "<AUTHTRANSACTION task=\"authorize\" orderId=\"7\"><AUTHOPERATIONS>" +
                   string.Concat(values.Select(v => $"<AUTHOPERATION value=\"{v}\" transactionStatus=\"new\"/>")) + "</AUTHOPERATIONS></AUTHTRANSACTION>";
        }

        [Fact]
        public void AuthorizeDeclineVoidAndCloseShift()
        {
            Stubs.Terminal(null);
            using (var m = new Mivolor())
            {
                Assert.Equal("0", (string)Call(m, Init(Stubs.HostPort, 0)).Attribute("hardErrorCode"));

                // Two sales in one transaction: each adds one Unfiscal receipt, hence the count of
                // 2, and 12.34 prints as "Amount: 1234".
                XElement r = Call(m, Authorize("12.34", "5"));
                Assert.Equal("0", (string)r.Attribute("softErrorCode"));
                var ops = r.Descendants("AUTHOPERATION").ToList();
                Assert.All(ops, op => Assert.Equal("confirmed", (string)op.Attribute("transactionStatus")));
                Assert.Equal("4111111111111111", (string)ops[0].Attribute("cardNum"));
                Assert.Equal("BAT ERDENE", (string)ops[0].Attribute("owner"));
                Assert.Equal(6, ((string)ops[1].Attribute("authCode")).Length);
                XElement info = ops[0].Element("EXTTRANSACTIONINFO");
                Assert.StartsWith("RRN=", (string)info.Element("EXTTRANSACTIONINFOPART").Attribute("value"));
                Assert.Contains(r.Descendants("TextLine"), l => ((string)l.Attribute("Text")).Trim() == "Amount: 1234");
                Assert.Equal(2, r.Descendants("Unfiscal").Count());

                // The declined 2500 fails, so its error text is joined into errorText with
                // softErrorCode 1, and its status stays "new".
                r = Call(m, Authorize("2500"));
                Assert.Equal("1", (string)r.Attribute("softErrorCode"));
                Assert.Contains("Insufficient funds", (string)r.Attribute("errorText"));
                Assert.Equal("new", (string)r.Descendants("AUTHOPERATION").Single().Attribute("transactionStatus"));

                Stubs.Terminal("9496000011112222");   // a T Card sale between the VISA sale and its void
                Assert.Equal("confirmed", (string)Call(m, Authorize("250")).Descendants("AUTHOPERATION").Single().Attribute("transactionStatus"));
                // The void carries the first sale's EXTTRANSACTIONINFO so ExtractRRN finds its
                // RRN, and the negative value sends Operation down the void path.
                string voidXml = "<AUTHTRANSACTION task=\"void\" orderId=\"7\"><AUTHOPERATIONS><AUTHOPERATION value=\"-12.34\">" + info + "</AUTHOPERATION></AUTHOPERATIONS></AUTHTRANSACTION>";
                r = Call(m, voidXml);
                Assert.Equal("voided", (string)r.Descendants("AUTHOPERATION").Single().Attribute("transactionStatus"));
                r = Call(m, voidXml);
                Assert.Contains("TransactionAlreadyHasVoided", (string)r.Attribute("errorText"));
                // Without the "RRN=" prefix, ExtractRRN returns an empty string.
                r = Call(m, voidXml.Replace("RRN=", "REF="));
                Assert.Contains("Please input RRN", (string)r.Attribute("errorText"));

                r = Call(m, "<AUTHCLOSESHIFT/>");
                var lines = r.Descendants("TextLine").Select(l => (string)l.Attribute("Text")).ToList();
                // The totals are 250 + 5 = 255.00 over 2 sales: the voided 12.34 counts only as
                // voided, and the declined 2500 appears nowhere.
                Assert.Equal(new[] { "Saled : 2 255.00", "Voided: 1 12.34" }, lines.Skip(2).Take(2));
                int t = lines.IndexOf("T Card");   // each void is booked to its own card type
                Assert.Equal(new[] { "T Card", "Saled : 1 250.0", "Voided: 0 0.0", "VISA", "Saled : 1 5.00", "Voided: 1 12.34" }, lines.Skip(t).Take(6));
                // Settlement reports an error for this second close in a row, which AUTHCLOSESHIFT
                // turns into hardErrorCode 2.
                r = Call(m, "<AUTHCLOSESHIFT/>");
                Assert.Equal("2", (string)r.Attribute("hardErrorCode"));
            }
        }

        [Fact]
        public void AuthorizeWithMerchantIdsAndOverTls()
        {
            Stubs.Terminal(null);
            using (var m = new Mivolor("de_DE.UTF-8"))   // a machine whose culture writes decimals with a comma
            {
                Call(m, Init(Stubs.HostPort, 0, "<MerchantID>000000000000002</MerchantID><TerminalID>TEST0002</TerminalID>"));
                XElement r = Call(m, Authorize("3.10"));
                Assert.Equal("confirmed", (string)r.Descendants("AUTHOPERATION").Single().Attribute("transactionStatus"));
                // "3.10" is parsed with the invariant culture, so the receipt shows 310 even under
                // a comma-decimal culture.
                Assert.Contains(r.Descendants("TextLine"), l => ((string)l.Attribute("Text")).Trim() == "Amount: 310");

                // a terminal not logged on logs on through the host first; cancel pressed meanwhile ends the sale there
                File.WriteAllText(Path.Combine(Stubs.Run, "pax-logon"), "");
                File.WriteAllText(Path.Combine(Stubs.Run, "pax-cancel"), "");
                r = Call(m, Authorize("1"));
                Assert.StartsWith("CanceledByUser", (string)r.Attribute("errorText"));
                // The retry is confirmed, so the cancel marker affected only the first sale, and
                // the logon marker is gone afterwards.
                r = Call(m, Authorize("1"));
                Assert.Equal("confirmed", (string)r.Descendants("AUTHOPERATION").Single().Attribute("transactionStatus"));
                Assert.False(File.Exists(Path.Combine(Stubs.Run, "pax-logon")));

                // A new AUTHINIT replaces lowLvl, this time pointing at the TLS host port with
                // UseSSL set to 1.
                Call(m, Init(Stubs.HostTlsPort, 1));
                Stubs.Terminal("9496000011112222");
                r = Call(m, Authorize("7"));
                Assert.Equal("SARNAI DORJ", (string)r.Descendants("AUTHOPERATION").Single().Attribute("owner"));
            }
        }
    }
}
