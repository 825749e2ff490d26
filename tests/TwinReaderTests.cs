/*
 * Tests TwinReader and the Native PC/SC wrappers against pcscd's virtual reader, whose card a bash
 * script inserts or removes. The tests cover reader choice, insert and eject status, identity
 * text, photo bytes and the raw T=0 exchange. All tests share that one reader, so each sets the
 * card it needs through Card, before or after Init as the case needs.
 */
using System;
using System.Diagnostics;
using System.IO;
using TORRIDOR.Cid;
using Xunit;

namespace Tests
{
    // pcscd with vpcd's virtual reader and the card stand-in stubs/vpcd_card.py, run by stubs/pcsc.sh
    public class TwinReaderTests
    {
        /// <summary>
        /// Climbs four directories from the test assembly's base directory and normalises the
        /// result. The trailing slash lets Card and ReadPictureGivesThePhotoBytes add file names by
        /// plain concatenation.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/"));

        static void Card(string file)
        {
            var p = Process.Start(new ProcessStartInfo("bash", $"{Stubs}pcsc.sh {(file == null ? "remove" : "insert " + Stubs + "data/" + file)}") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void InitWithAnEmptyNamePicksTheFirstReader()
        {
            Card("idcard1.txt");
            // An empty name makes Init take the first reader pcscd lists.
            using (var r = new TwinReader()) { r.Init(""); Assert.Equal("Virtual PCD 00 00", r.ReaderName); }
        }

        [Fact]
        public void GetReaderListListsTheVirtualReaderOnceInitialised()
        {
            Card("idcard1.txt");
            using (var r = new TwinReader())
            {
                // Before Init the list is null, not empty, so only Init fills it.
                Assert.Null(r.GetReaderList());
                r.Init("Virtual PCD 00 00");
                Assert.Contains("Virtual PCD 00 00", r.GetReaderList());
            }
        }

        [Fact]
        public void GetStatusFollowsTheCard()
        {
            // Init runs before any card is inserted, so GetStatus must read the reader's state on
            // each call rather than keep what it saw at Init.
            using (var r = new TwinReader())
            {
                r.Init("");
                Card("idcard1.txt");
                Assert.Equal(States.Inserted, r.GetStatus());
                Card(null);
                Assert.Equal(States.Ejected, r.GetStatus());
            }
        }

        [Fact]
        public void ReadTextGivesTheIdentityFieldsOfEachCard()
        {
            using (var r = new TwinReader())
            {
                r.Init("");
                Card("idcard1.txt");
                // 0 is the success status. The fields below are read only after it.
                Assert.Equal(0u, r.ReadText());
                Assert.Equal(("100200300", new DateTime(1985, 3, 14), "F", "Anna", "Berg", "N1234567"), (r.RegisterNo, r.BirthDate, r.Sex, r.GivenName, r.FamilyName, r.CardNo1));
                Card("idcard2.txt"); // its records span two READ BINARYs
                Assert.Equal(0u, r.ReadText());
                // The same reader reads a second card after a swap, and its fields replace the
                // first card's.
                Assert.Equal(("900800700", "Šimić", new DateTime(2028, 12, 31), "Z1122334"), (r.RegisterNo, r.FamilyName, r.ExpiryDate, r.CardNo2));
                Assert.EndsWith("Republika Hrvatska", r.Address);
            }
        }

        [Fact]
        public void EmptyRecordKeepsTheLaterFieldsInPlace()
        {
            Card("idcard3.txt"); // its Surname record is empty
            using (var r = new TwinReader())
            {
                r.Init("");
                Assert.Equal(0u, r.ReadText());
                // Surname comes back as "" and the following fields still land in their own
                // properties, so ReadText has to step over a zero-length record without stopping
                // or shifting the rest.
                Assert.Equal(("", "Ganbold", new DateTime(2034, 5, 5), "M5556667", "Peace Avenue 12, Ulaanbaatar"), (r.Surname, r.FamilyName, r.ExpiryDate, r.CardNo1, r.Address));
            }
        }

        [Fact]
        public void ReadPictureGivesThePhotoBytes()
        {
            Card("idcard2.txt");
            using (var r = new TwinReader())
            {
                r.Init("");
                Assert.Equal(0u, r.ReadPicture());
                Assert.Equal(File.ReadAllBytes(Stubs + "data/idcard2.png"), r.PictureData);
            }
        }

        [Fact]
        public void ReadTextWithNoCardGivesNoSmartcard()
        {
            Card(null);
            // 0x8010000C is PC/SC's no-smartcard status, and RegisterNo stays an empty string, not
            // null, when reading fails.
            using (var r = new TwinReader()) { r.Init(""); Assert.Equal(0x8010000Cu, r.ReadText()); Assert.Equal("", r.RegisterNo); }
        }

        [Fact]
        public void ConnectHandsBackT0AndReadBinaryFollowsTheT0StatusWords()
        {
            Card("idcard1.txt");
            // Skips TwinReader so the protocol and status words can be checked as the card sends
            // them.
            var ctx = Native.EstablishContext();
            nint card = 0; int proto = 0, le = 0xFF;
            Assert.Equal(0u, Native.Connect(ctx, "Virtual PCD 00 00", ref card, ref proto));
            // In PC/SC's protocol flags, 1 is T=0.
            Assert.Equal(1, proto);
            // SELECT (INS A4) in three steps: each triple is P1 followed by the two data bytes
            // sent with it, and each must answer 0.
            foreach (var sel in new[] { new byte[] { 0, 0x3F, 0 }, new byte[] { 4, 0x49, 0x44 }, new byte[] { 2, 1, 1 } })
                Assert.Equal(0u, Native.Transmit(card, proto, new byte[] { 0, 0xA4, sel[0], 0 }, new[] { sel[1], sel[2] }, ref le, out _, out _));
            byte[] data, sw;
            // READ BINARY at offset 5 with Le 0xFF. Under T=0 a wrong length comes back as 6C plus
            // the exact length, here 141, and is not retried by the wrapper.
            Native.Transmit(card, proto, new byte[] { 0, 0xB0, 0, 5 }, null, ref le, out data, out sw);
            Assert.Equal(new byte[] { 0x6C, 141 }, sw); // the records' length
            // Resends with Le set to the length the card named.
            le = 141;
            Native.Transmit(card, proto, new byte[] { 0, 0xB0, 0, 5 }, null, ref le, out data, out sw);
            Assert.Equal((141, 0x90, 1, 9), (data.Length, sw[0], data[0], data[2])); // tag 1, length 9: "100200300"
            // Offset 5 + 141 = 146 lies past the records' end, so the card answers 6B00.
            Native.Transmit(card, proto, new byte[] { 0, 0xB0, 0, 5 + 141 }, null, ref le, out data, out sw);
            Assert.Equal(new byte[] { 0x6B, 0 }, sw);
            // Disposition 0 leaves the card as it is.
            Native.SCardDisconnect(card, 0);
            Native.ReleaseContext(ctx);
        }
    }
}
