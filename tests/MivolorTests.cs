/*
 * Drives one mivolor server through a register's requests to /TerminalXMLCall and checks the task
 * and error attributes of each XML answer. It also checks the HTTP status for other paths and for
 * a body that is not XML, and that AUTHDONE ends the process and is written to the log.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class MivolorTests
    {
        /// <summary>
        /// Parses the answer as XML, so it suits only calls that answer with XML. Status-code
        /// answers are checked through Post directly.
        /// </summary>
        private static XElement Call(Mivolor m, string xml)
        {
            return XElement.Parse(m.Post("/TerminalXMLCall", xml));
        }

        [Fact]
        public void ServerAnswersTheRegisterAndStopsOnAuthDone()
        {
            using (var m = new Mivolor())
            {
                XElement r = Call(m, "<MENUOPERATION/>");
                Assert.Equal("menuOperation", (string)r.Attribute("task"));
                Assert.Equal("0", (string)r.Attribute("hardErrorCode"));
                Assert.Equal("0", (string)r.Attribute("softErrorCode"));

                r = Call(m, "<AUTHINIT><xmlConfig><Parameters/></xmlConfig></AUTHINIT>");
                Assert.Equal("1", (string)r.Attribute("hardErrorCode"));
                Assert.Contains("DevicePort is empty or absent", (string)r.Attribute("errorText"));

                // DevicePort is now set, so validation reaches Port, and 99999 lies above the
                // largest TCP port, 65535.
                r = Call(m, "<AUTHINIT><xmlConfig><Parameters><DevicePort>/dev/ttyS0</DevicePort><Host>127.0.0.1</Host><Port>99999</Port></Parameters></xmlConfig></AUTHINIT>");
                Assert.Contains("invalid value 99999", (string)r.Attribute("errorText"));

                // no terminal yet: the register is told so, and the server goes on
                r = Call(m, "<AUTHCLOSESHIFT/>");
                Assert.Equal("1", (string)r.Attribute("hardErrorCode"));
                Assert.Equal("No successful AUTHINIT", (string)r.Attribute("errorText"));
                r = Call(m, "<AUTHTRANSACTION task=\"authorize\"><AUTHOPERATIONS><AUTHOPERATION value=\"1.00\"/></AUTHOPERATIONS></AUTHTRANSACTION>");
                Assert.Equal("1", (string)r.Attribute("softErrorCode"));
                Assert.Equal("No successful AUTHINIT", (string)r.Attribute("errorText"));

                // An unknown request answers -1, and an AUTHTRANSACTION with no content answers
                // -2, both as soft errors.
                r = Call(m, "<NOSUCHREQUEST/>");
                Assert.Equal("-1", (string)r.Attribute("softErrorCode"));
                r = Call(m, "<AUTHTRANSACTION/>");
                Assert.Equal("-2", (string)r.Attribute("softErrorCode"));

                Assert.Equal("405", m.Post("/TerminalXMLAbort", "<x/>"));
                Assert.Equal("400", m.Post("/Other", "<x/>"));
                Assert.Equal("400", m.Post("/TerminalXMLCall", "not xml"));

                r = Call(m, "<AUTHDONE/>");
                Assert.Equal("done", (string)r.Attribute("task"));
                // AUTHDONE stops the server, so the process has to exit within 10 seconds.
                Assert.True(m.WaitForExit(10000));
            }
            // Read after the process exits, so the log holds the last request.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mivolor.log"));
            Assert.Contains("InXML: <AUTHDONE/>", log);
        }
    }
}
