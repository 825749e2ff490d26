/*
 * Checks the Func string helpers that CApi relies on, and that CApi.Encrypt1 pads a short key so
 * "key" encrypts the same as that key padded with spaces.
 */
using System.Text;
using TORRIDOR.OTSApi;
using Xunit;

namespace Tests
{
    public class OTSApiTests
    {
        [Fact]
        public void FuncConversionsAsCApiUsesThem()
        {
            Assert.Equal(0, Func.ToInt(null));
            Assert.Equal(0, Func.ToInt("x1"));
            // ToInt skips a leading space, while a leading letter as in "x1" gives 0, like null
            // does.
            Assert.Equal(105, Func.ToInt(" 105"));
            Assert.Equal("", Func.ToStr(null));
            Assert.Equal("1234567890123456", Func.SubStr("1234567890123456789", 0, 16));
            Assert.Equal("ab", Func.SubStr("ab", 0, 16));
            // the AES key: short keys are padded, then cut to 16 characters
            byte[] a = CApi.Encrypt1(Encoding.UTF8.GetBytes("x"), "key");
            byte[] b = CApi.Encrypt1(Encoding.UTF8.GetBytes("x"), "key             ");
            Assert.Equal(a, b);
        }
    }
}
