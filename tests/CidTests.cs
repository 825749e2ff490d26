/*
 * Checks that Reader.Init picks the reader class by its display name and passes a
 * port;baud;timeout;log-flag string on to the SP300 reader, and that the SP300 settings form
 * returns the string it was given.
 */
using TORRIDOR.Cid;
using Xunit;

namespace Tests
{
    public class CidTests
    {
        [Fact]
        public void ReaderInitChoosesTheReaderByName()
        {
            var r = new Reader();
            r.Init("PAX Reader SP30");
            Assert.IsType<PaxReaderSP30>(r.ReaderObject);
            Assert.Equal("PAX Reader SP30", r.ReaderName);
            r.Init("PAX Reader SP300");
            Assert.IsType<PaxReaderSP300>(r.ReaderObject);
            r.SettingsRead();
            r.SettingsSet("/dev/ttyS9;9600;7;1");
            var pax = (PaxReaderSP300)r.ReaderObject;
            Assert.Equal("/dev/ttyS9;9600;7;1", pax.Parameter);
            Assert.Equal(7, pax.ReceiveTimeoutSeconds);
            Assert.True(pax.EnableFileLog);
        }

        [Fact]
        public void SettingsDialogRoundTripsTheParameterString()
        {
            using (var f = new frmCidSettingsSP300())
            {
                f.ParameterSet("/dev/pts/4;57600;12;1");
                Assert.Equal("/dev/pts/4;57600;12;1", f.ParameterGet());
                // The form does not keep a baud rate of 1234 or a zero timeout. It reads back
                // 57600 and 1, while the port and the log flag pass through unchanged.
                f.ParameterSet("/dev/pts/5;1234;0;0");
                Assert.Equal("/dev/pts/5;57600;1;0", f.ParameterGet());
            }
        }
    }
}
