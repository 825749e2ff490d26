using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TORRIDOR.Cid;
using Xunit;

namespace Tests
{
    /// <summary>TORRIDOR.Cid's PAX readers, SP30 and SP300, on the PAX terminal stand-in: ID card, stripe, PIN pad, PED keys, card job.</summary>
    public class PaxReaderTests
    {
        public static readonly object[][] Models = { new object[] { typeof(PaxReaderSP30) }, new object[] { typeof(PaxReaderSP300) } };
        private const string Pan1 = "4111111111111111", Pan2 = "9496000011112222";
        private static readonly byte[] Key1 = Hex("0123456789ABCDEFFEDCBA9876543210"), Key2 = Hex("89ABCDEF0123456776543210FEDCBA98");
        private static readonly string Data = Path.Combine(Stubs.Root, "stubs", "data");

        /// <summary>A reader of the type on the stand-in's port, with a card (null: first card, fresh terminal state) and an ID card.</summary>
        private static ICidReader Open(Type t, string pan = Pan1, string idcard = "idcard1")
        {
            // A null pan resets the terminal state and presents the default card. Any other value
            // only swaps the card, so trace numbers and keys carry over.
            Stubs.Terminal(pan);
            File.WriteAllText(Path.Combine(Stubs.Run, "pax-idcard"), idcard);
            var r = (ICidReader)Activator.CreateInstance(t);
            // The fields are port, 115200, the receive timeout in seconds, and a log flag; 0
            // leaves the file log off.
            r.SettingsSet(Stubs.DevicePort + ";115200;5;0");
            return r;
        }

        /// <summary>Runs a job both readers declare alike, outside ICidReader; out values come back in a.</summary>
        private static object[] Job(object r, uint code, string job, params object[] a)
        {
            // Reflection writes out parameters back into a, which is why returning a yields them.
            // The job must return a uint, because a boxed int would not equal the boxed code. The
            // first method with a matching parameter count is the one called.
            Assert.Equal(code, r.GetType().GetMethods().First(m => m.Name == job && m.GetParameters().Length == a.Length).Invoke(r, a));
            return a;
        }

        /// <summary>
        /// Reads two hex digits per byte, so "0F10" gives {15, 16}.
        /// </summary>
        private static byte[] Hex(string s) { return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray(); }

        /// <summary>
        /// Two-key triple DES in ECB mode without padding, so data must be whole 8-byte blocks.
        /// Encrypting eight zero bytes gives a key's check value.
        /// </summary>
        private static byte[] Des(byte[] key, byte[] data, bool encrypt = true)
        {
            using (var d = TripleDES.Create())
            {
                d.Key = key; d.Mode = CipherMode.ECB; d.Padding = PaddingMode.None;
                using (var x = encrypt ? d.CreateEncryptor() : d.CreateDecryptor()) return x.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Mode 0 asks for the full eight-byte check value, which comes back at index 3 of the
        /// arguments. The code argument lets a test expect an error, such as a missing key.
        /// </summary>
        private static byte[] Kcv(object r, byte type, byte index, uint code = 0)
        {
            return (byte[])Job(r, code, "PEDGetKcvInfo", type, index, (byte)0, null)[3];
        }

        [Theory, MemberData(nameof(Models))]
        public void ReadsTheIdCardsTextAndPhoto(Type t)
        {
            // The log is written beside the reader's assembly. Its length is taken now and must
            // have grown by the end; a missing file counts as 0.
            string log = Path.Combine(Path.GetDirectoryName(t.Assembly.Location), "torridor.cidlib.log");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;
            foreach (string name in new[] { "idcard1", "idcard2" })
            {
                ICidReader r = Open(t, idcard: name);
                r.SettingsSet(Stubs.DevicePort + ";115200;5;1");   // file log on, beside the assembly
                string[] lines = File.ReadAllLines(Path.Combine(Data, name + ".txt"), Encoding.UTF8);
                // Returns the value of a "key=value" line in the data file; First throws if the
                // key is absent, which fails the test.
                Func<string, string> f = k => lines.First(l => l.StartsWith(k + "=")).Substring(k.Length + 1);
                Assert.Equal(States.Inserted, r.GetStatus());
                Assert.Equal(0u, r.ReadText());
                Assert.Equal(new[] { "RegisterNo", "Sex", "GivenName", "Surname", "FamilyName", "CardNo1", "CardNo2", "Address" }.Select(f),
                             new[] { r.RegisterNo, r.Sex, r.GivenName, r.Surname, r.FamilyName, r.CardNo1, r.CardNo2, r.Address });
                Assert.Equal(new[] { "BirthDate", "ExpiryDate", "IssueDate" }.Select(f), new[] { r.BirthDate, r.ExpiryDate, r.IssueDate }.Select(d => d.ToString("yyyyMMdd")));
                Assert.Equal(0u, r.ReadPicture());
                Assert.Equal(File.ReadAllBytes(Path.Combine(Data, f("Photo"))), r.PictureData);
            }
            Assert.True(new FileInfo(log).Length > before);
        }

        [Theory, MemberData(nameof(Models))]
        public void RemovedIdCardGivesNoCard(Type t)
        {
            ICidReader r = Open(t, idcard: "none");
            Assert.Equal(States.Ejected, r.GetStatus());
            Assert.Equal(0x80100069u, r.ReadText());
            Assert.Equal(0x80100069u, r.ReadPicture());
        }

        [Theory, MemberData(nameof(Models))]
        public void EmptyRecordKeepsTheLaterFieldsInPlace(Type t)
        {
            ICidReader r = Open(t, idcard: "idcard3");   // its Surname record is empty
            Assert.Equal(0u, r.ReadText());
            // The empty Surname comes back as "", and the later fields keep their own values
            // instead of shifting forward.
            Assert.Equal(new[] { "Temuulen", "", "Ganbold", "M5556667", "S7776665", "Peace Avenue 12, Ulaanbaatar" },
                         new[] { r.GivenName, r.Surname, r.FamilyName, r.CardNo1, r.CardNo2, r.Address });
            Assert.Equal(new DateTime(2034, 5, 5), r.ExpiryDate);
        }

        [Theory, MemberData(nameof(Models))]
        public void ReadsTheMagneticStripe(Type t)
        {
            object r = Open(t);
            // The lone out argument is wrapped in an array, so params does not take null as the
            // whole argument list.
            byte[] raw = (byte[])Job(r, 0, "ReadTrack", new object[] { null })[0];
            // The result is three zero-padded 100-byte slots: track 1 at offset 0, and the slot at
            // 200 checked by its start.
            Assert.Equal(300, raw.Length);
            Assert.Equal("%B4111111111111111^ERDENE/BAT^2812201?", Encoding.ASCII.GetString(raw, 0, 100).TrimEnd('\0'));
            Assert.StartsWith(";0159411111", Encoding.ASCII.GetString(raw, 200, 100));

            r = Open(t, Pan2);
            object[] s = Job(r, 0, "ReadTrackString", null, null, null);
            Assert.Equal(new[] { "%B9496000011112222^DORJ/SARNAI^2906120?", ";9496000011112222=2906120?", "" }, s.Select(x => ((string)x).TrimEnd('\0')));
            // The overload taking a track number returns only that track, here matching the second
            // out string.
            Assert.Equal(";9496000011112222=2906120?", ((string)r.GetType().GetMethod("ReadTrackString", new[] { typeof(int) }).Invoke(r, new object[] { 2 })).TrimEnd('\0'));
        }

        [Theory, MemberData(nameof(Models))]
        public void ReadsThePinTheHolderKeys(Type t)
        {
            Assert.Equal("1234", Job(Open(t), 0, "ReadPIN", new object[] { null })[0]);
            Assert.Equal("98765", Job(Open(t, Pan2), 0, "ReadPIN", new object[] { null })[0]);
        }

        [Theory, MemberData(nameof(Models))]
        public void CheckValuesOfTheHeldKeysAndClear(Type t)
        {
            // The reset state holds Key1 at type 1, index 1, and Key2 at type 0, index 2.
            object r = Open(t, null);
            Assert.Equal(Des(Key1, new byte[8]), Kcv(r, 1, 1));
            // Mode 1 returns only the first four bytes of the check value.
            Assert.Equal(Des(Key2, new byte[8]).Take(4), (byte[])Job(r, 0, "PEDGetKcvInfo", (byte)0, (byte)2, (byte)1, null)[3]);
            Job(r, 0, "PEDKeyClear");
            Assert.Empty(Kcv(r, 1, 1, 2));   // the terminal's errno 2: no such key
            Assert.Empty(Kcv(r, 0, 2, 2));
        }

        [Theory, MemberData(nameof(Models))]
        public void SetsKeysClearUnderTheMasterKeyAndByVariant(Type t)
        {
            object r = Open(t, null);
            byte[] k3 = Hex("1F2E3D4C5B6A79880102030405060708"), k4 = Hex("A1B2C3D4E5F60718293A4B5C6D7E8F90"), x = Hex("00000000000000FF00000000000000FF");
            // k3 is loaded in the clear, while k4 arrives encrypted under Key1, so the terminal
            // must decrypt it. Each check value must still match the plain key.
            Job(r, 0, "PEDKeySet", (byte)0, (byte)0, (byte)0, (byte)0, (byte)3, k3);
            Job(r, 0, "PEDKeySet", (byte)0, (byte)1, (byte)1, (byte)0, (byte)4, Des(Key1, k4));
            Job(r, 0, "PEDKeyVarSet", (byte)0, (byte)3, (byte)5, x);
            Assert.Equal(Des(k3, new byte[8]), Kcv(r, 0, 3));
            Assert.Equal(Des(k4, new byte[8]), Kcv(r, 0, 4));
            // The variant is k3 XORed with x, so only bytes 7 and 15 change: 0x88 becomes 0x77 and
            // 0x08 becomes 0xF7.
            Assert.Equal(Des(k3.Select((b, i) => (byte)(b ^ x[i])).ToArray(), new byte[8]), Kcv(r, 0, 5));
        }

        [Theory, MemberData(nameof(Models))]
        public void PinBlocksOfTheKeyedPinAndAgainWithoutKeying(Type t)
        {
            // Resets the terminal once. The Open calls inside block pass a card, so the trace
            // number and the keyed PIN carry over between blocks.
            Open(t, null);
            Func<string, string, bool, byte[]> block = (pan, pin, first) =>
            {
                // The SP300 takes an extra PIN-length byte. In both shapes the out block is second
                // to last, just before the first-time flag.
                object[] a = t == typeof(PaxReaderSP300) ? new object[] { (byte)2, (byte)0, Encoding.ASCII.GetBytes(pan), (byte)pin.Length, null, first }
                                                         : new object[] { (byte)2, (byte)0, Encoding.ASCII.GetBytes(pan), null, first };
                // Decrypting with Key2 only matches if the terminal encrypted the block under that
                // key.
                byte[] clear = Des(Key2, (byte[])Job(Open(t, pan), 0, "PEDGetPinBlock", a)[a.Length - 2], false);
                // This is ISO 9564 format 0. For Pan1 and "1234", pinf is 041234FFFFFFFFFF and
                // panf is 0000111111111111 (the 12 digits before the check digit), and the block
                // is their XOR. For Pan2 those digits are 600001111222.
                byte[] pinf = Hex(("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F')), panf = Hex("0000" + pan.Substring(pan.Length - 13, 12));
                Assert.Equal(pinf.Select((b, i) => (byte)(b ^ panf[i])), clear);
                return clear;
            };
            block(Pan1, "1234", true);
            block(Pan2, "98765", true);
            block(Pan1, "98765", false);   // not the first time (traceno 2): the PIN keyed before, card 2's
        }

        [Theory, MemberData(nameof(Models))]
        public void CardJobWithTheCardHost(Type t)
        {
            Stubs.Terminal(null);
            foreach (string pan in new[] { Pan1, Pan2 })
            {
                object r = Open(t, pan);
                byte[] info = (byte[])Job(r, 0, "doTxn", new object[] { null })[0];
                // The message length is a little-endian Int16 at offset 120, and the ASCII message
                // starts at offset 122.
                string msg = Encoding.ASCII.GetString(info, 122, BitConverter.ToInt16(info, 120));
                Assert.Contains("|2=" + pan + "|", msg);
                var reply = new MemoryStream();
                // The test plays the link to the card host: it sends the message and reads until
                // the host closes the connection.
                using (var c = new TcpClient("127.0.0.1", Stubs.HostPort))
                {
                    c.GetStream().Write(Encoding.ASCII.GetBytes(msg), 0, msg.Length);
                    c.GetStream().CopyTo(reply);
                }
                // The reply length goes at offset 2 and the reply bytes from offset 4, leaving
                // room for 512 reply bytes.
                byte[] req = new byte[516];
                BitConverter.GetBytes((short)reply.Length).CopyTo(req, 2);
                reply.ToArray().CopyTo(req, 4);
                // For Pan2 on the SP300, the variant with a result buffer is checked: code 0 at
                // offset 0 and the PAN as 16 ASCII bytes at offset 62.
                if (pan == Pan2 && r is PaxReaderSP300 sp300)
                {
                    Assert.Equal(0u, sp300.doTxnRespond1(req, out byte[] result));
                    Assert.Equal(0, BitConverter.ToInt16(result, 0));
                    Assert.Equal(pan, Encoding.ASCII.GetString(result, 62, 16));
                }
                else
                    Job(r, 0, "doTxnRespond", req);
                Assert.Contains(pan, File.ReadAllText(Path.Combine(Stubs.Run, "pax-state.json")));
            }
            byte[] none = (byte[])Job(Open(t, "none"), 0, "doTxn", new object[] { null })[0];
            Assert.Equal(1004, BitConverter.ToInt16(none, 0));   // ResponseCode: no card in the reader
        }

        [Theory, MemberData(nameof(Models))]
        public void JobsNeedSettingsFirst(Type t)
        {
            var r = (ICidReader)Activator.CreateInstance(t);
            Job(r, 0x80100003, "ReadPIN", new object[] { null });   // no port set
            Stubs.Terminal(Pan1);
            r.SettingsSet(Stubs.DevicePort + ";115200;5;0");
            // Parameter keeps the settings string as given, and its third field sets
            // ReceiveTimeoutSeconds.
            Assert.Equal(Stubs.DevicePort + ";115200;5;0", r.Parameter);
            Assert.Equal(5, r.ReceiveTimeoutSeconds);
            Job(r, 0, "ReadPIN", new object[] { null });
        }
    }
}
