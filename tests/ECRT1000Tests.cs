/*
 * Checks that ECRMessage decodes what ECRCommand encodes. A message is a class byte and a function
 * byte, then fields made of a two-byte tag, a length and a value. Long lengths are written as 0x81
 * to 0x84 followed by one to four length bytes. Decoding pads numeric strings to their field
 * widths, skips unknown tags and stops at a field whose length runs past the data.
 */
using System.Collections.Generic;
using System.Linq;
using ECRT1000;
using Xunit;

namespace Tests
{
    public class ECRT1000Tests
    {
        [Fact]
        public void EncodedCommandReadsBackAsMessage()
        {
            var cmd = new ECRCommand(1);
            cmd.addField(ECRField.TransAmount, 12.34);
            cmd.addField(ECRField.ECRRefNo, "42");
            cmd.addField(ECRField.TraceNumber, "123");
            cmd.addField(ECRField.ISO8583Msg, new byte[300]);
            cmd.addField(ECRField.RRN, "777");
            byte[] data = cmd.encode();
            var msg = new ECRMessage(0, 5, data);
            Assert.Equal(ECRCommand.ClassType, msg.comClass);
            Assert.Equal(1, msg.comFunctionID);
            Assert.Equal(12.34, (double)msg.fields[ECRField.TransAmount]);
            Assert.Equal("0000000000000042", msg.fields[ECRField.ECRRefNo]);
            Assert.Equal("000123", msg.fields[ECRField.TraceNumber]);
            Assert.Equal(300, ((byte[])msg.fields[ECRField.ISO8583Msg]).Length);
            Assert.Equal("000000000777", msg.fields[ECRField.RRN]);
        }

        [Fact]
        public void UnknownTagsAreSkippedAndTruncatedFieldsStop()
        {
            // Class 1, then an unknown tag 0x0001 whose length 0x82 0x00 0x02 declares two bytes,
            // which the decoder skips.
            var data = new List<byte> { 1, ECRCommand.FN_ISO8583, 0x00, 0x01, 0x82, 0x00, 0x02, 9, 9 };
            data.AddRange(new byte[] { (byte)((int)ECRField.RespCode >> 8), (byte)((int)ECRField.RespCode & 0xFF), 2, (byte)'0', (byte)'0' });
            // RRN declares 50 bytes but only one follows, so decoding stops and RespCode is the
            // only field kept.
            data.AddRange(new byte[] { (byte)((int)ECRField.RRN >> 8), (byte)((int)ECRField.RRN & 0xFF), 0x81, 50, 1 });
            var msg = new ECRMessage(0, 1, data.ToArray());
            Assert.Equal(ECRCommand.FN_ISO8583, msg.comFunctionID);
            Assert.Single(msg.fields);
            Assert.Equal("00", msg.fields[ECRField.RespCode]);
        }

        [Fact]
        public void LongLengthsBcdAndCurrencyFields()
        {
            var cmd = new ECRCommand(1);
            cmd.addField(ECRField.QRCode, new string('q', 200));
            cmd.addField(ECRField.ISO8583Msg, new byte[70000]);
            cmd.addField(ECRField.PAN, "41111");
            cmd.addField(ECRField.Fee, 0.29);
            byte[] data = cmd.encode();
            // The QR field starts at offset 2, after the class and function bytes. The ISO8583
            // field starts at 2 + 4 + 200 = 206, and PAN starts at 206 + 6 + 70000 = 70212.
            Assert.Equal(new byte[] { 0xDF, 0x27, 0x81, 200 }, data.Skip(2).Take(4));
            // 70000 is 0x011170, so it needs three length bytes after 0x83.
            Assert.Equal(new byte[] { 0xDF, 0x16, 0x83, 0x01, 0x11, 0x70 }, data.Skip(206).Take(6));
            // PAN 41111 is packed BCD with an F filling the last nibble, and that F reads back as
            // an asterisk. The fee 0.29 becomes six BCD bytes in hundredths, ending 0x29.
            Assert.Equal(new byte[] { 0xDF, 0x20, 3, 0x41, 0x11, 0x1F, 0xDF, 0x11, 6, 0, 0, 0, 0, 0, 0x29 }, data.Skip(70212));
            var msg = new ECRMessage(0, 1, data);
            Assert.Equal("41111*", msg.fields[ECRField.PAN]);
            Assert.Equal(0.29, msg.fields[ECRField.Fee]);
            var rsp = new ECRMessage(0, 1, new byte[] { 1, 1, 0xDF, 0x29, 0x84, 0, 0, 0, 2, (byte)'0', (byte)'5' });
            Assert.Equal("05", rsp.fields[ECRField.RespCode]);
        }
    }
}
