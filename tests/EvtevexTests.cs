/*
 * Checks the terminal field helpers: hex conversion, short parsing, Cyrillic-to-Latin
 * transliteration, and CUtil's marshalling of a packed struct to bytes and back.
 */
using System.Runtime.InteropServices;
using EVTEVEX;
using TORRIDOR.OTSApi;
using Xunit;

namespace Tests
{
    public class EvtevexTests
    {
        /// <summary>
        /// Pack = 1 leaves no padding between the arrays, so the struct marshals to 8 + 400 = 408
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Fields
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Filled;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 400)]
            public byte[] Unset;
        }

        [Fact]
        public void TerminalFieldConversions()
        {
            Assert.Equal("B4", Func.DecToHex(180));
            Assert.Equal(new byte[] { 0xB4 }, CUtil.HexToByteArray(Func.DecToHex(180)));
            Assert.Equal((short)496, Func.ToShort("496"));
            Assert.Equal("Sain baina uu", Func.Cyr2Lat("Сайн байна уу"));

            // Unset is left null, and its 400 bytes come out as zeros.
            byte[] bytes = CUtil.StructToByte(new Fields { Filled = CUtil.GetBytes("12345678") });
            Assert.Equal(408, bytes.Length);
            for (int i = 8; i < bytes.Length; i++) Assert.Equal(0, bytes[i]);
            var back = (Fields)CUtil.ByteToStruct(bytes, typeof(Fields));
            Assert.Equal("12345678", CUtil.GetStr(back.Filled));
            Assert.Equal("", CUtil.GetStr(back.Unset));
            // GetStr stops at the first zero byte, so the 0x43 after it is dropped.
            Assert.Equal("AB", CUtil.GetStr(new byte[] { 0x41, 0x42, 0, 0x43 }));
            Assert.Equal(32, CUtil.CipherSize(17));
        }
    }
}
