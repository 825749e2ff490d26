using System;
using System.IO;
using System.Linq;
using System.Text;
using EVTEVEX;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>EVTEVEX.API's terminal tool jobs: bpa.exe and the EMV converters (stand-ins, stubs/tools) run from the
    /// working directory against the PAX terminal stand-in's storage.</summary>
    public class TerminalToolTests : IDisposable
    {
        private readonly API api;
        private readonly string home = Directory.GetCurrentDirectory();

        public TerminalToolTests()
        {
            Stubs.Start();
            // the program's folder is the working directory, as the README runs it: start.sh put the tools there,
            // and NES downloads land there
            Directory.SetCurrentDirectory(CConst.GetWorkingFolder());
            Environment.SetEnvironmentVariable("RUN", Stubs.Run);
            api = new API("127.0.0.1", Stubs.HostPort, Stubs.DevicePort, false);
            api.Reset();    // the terminal stand-in writes its state
        }

        public void Dispose() { Directory.SetCurrentDirectory(home); }

        private static JObject Result(string json) { return JObject.Parse(json); }
        /// <summary>
        /// The state file is parsed on every access, so it reflects the latest job.
        /// </summary>
        private static JObject Storage { get { return (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Stubs.Run, "pax-state.json")))["storage"]; } }
        private static string Stored(string name) { return File.ReadAllText(Path.Combine(Stubs.Run, "storage", name)); }
        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        [Theory]
        [InlineData("updateBin", "IPPOS(v1.0)_sign.bin", "app")]
        [InlineData("updateFont", "S300_Font.bin", "font")]
        public void UpdateDownloadsTheFileOrSaysFileNotFound(string job, string file, string type)
        {
            // Calls the parameterless job by name, so both update jobs share one test.
            Func<JObject> run = () => Result((string)typeof(API).GetMethod(job).Invoke(api, null));
            File.Delete(file);
            // With the file absent, the job reports "File not found" instead of throwing.
            Assert.Equal("File not found", (string)run()["message"]);
            foreach (string content in new[] { "first image", "second image" })
            {
                // The second image must overwrite the first under the same name and type.
                File.WriteAllText(file, content);
                Assert.Equal("success", (string)run()["message"]);
                Assert.Equal(content, Stored(file));
                Assert.Equal(type, (string)Storage[file]["type"]);
            }
            File.Delete(file);
        }

        [Fact]
        public void FirmwareAndFontComeFromNes()
        {
            JObject nes = JObject.Parse(File.ReadAllText(Path.Combine(Stubs.Root, "stubs/data/nes_profiles.json")));
            COptions.Default.IpPosUrl = "http://127.0.0.1:" + (Stubs.BasePort + 7) + "/nesWeb/NesFront";
            COptions.Default.IpPosCookie = (string)nes["session"];
            foreach (string type in new[] { "300", "30" })
            {
                // Both terminal models download to the same file name, so each download replaces
                // the last.
                Assert.Equal("success", (string)Result(api.downloadPosBinFile(type))["message"]);
                Assert.Equal((string)nes["apps"][type], Stored("IPPOS(v1.0)_sign.bin"));
            }
            Assert.Equal("success", (string)Result(api.downloadFontBinFile())["message"]);
            Assert.Equal((string)nes["font"]["text"], Stored("S300_Font.bin"));
        }

        [Fact]
        public void RemoveAppsKeepsParameters()
        {
            File.WriteAllText("IPPOS(v1.0)_sign.bin", "app");
            api.updateBin();
            File.Delete("IPPOS(v1.0)_sign.bin");
            // Stores a licence as keep.dat, which removeApps must keep while deleting the app.
            api.downloadPosLicense("keep", "param");
            Assert.Equal(0, (int)Result(api.removeApps())["code"]);
            Assert.Null(Storage["IPPOS(v1.0)_sign.bin"]);
            Assert.NotNull(Storage["keep.dat"]);
        }

        [Theory]
        [InlineData("formatPos")]
        [InlineData("clearPosApp")]
        public void RebuildEmptiesTheStorage(string job)
        {
            api.downloadPosLicense("lic", "x");
            Assert.Equal("success", (string)Result((string)typeof(API).GetMethod(job).Invoke(api, null))["message"]);
            // Both jobs leave no stored entries and remove the storage folder itself.
            Assert.Empty(Storage);
            Assert.False(Directory.Exists(Path.Combine(Stubs.Run, "storage")));
        }

        [Fact]
        public void PicturesGoToTheTerminal()
        {
            // Each fileValue is Base64 and is stored decoded under its name.
            string res = "{\"res\":[{\"name\":\"logo.png\",\"fileValue\":\"" + B64("LOGO") + "\"},{\"name\":\"head_1.png\",\"fileValue\":\"" + B64("HEAD") + "\"}]}";
            Assert.Equal(0, (int)Result(api.downloadPosPictures(res))["code"]);
            Assert.Equal("LOGO", Stored("logo.png"));
            Assert.Equal("HEAD", Stored("head_1.png"));
        }

        [Fact]
        public void LicenceIsHandedToTheTerminalOnly()
        {
            foreach (string name in new[] { "lic1", "lic2" })
            {
                Assert.Equal("success", (string)Result(api.downloadPosLicense(name, "licence of " + name))["message"]);
                Assert.Equal("licence of " + name, Stored(name + ".dat"));
                // The licence goes only to the terminal's storage, with no copy left in the
                // working folder.
                Assert.False(File.Exists(name + ".dat"));
            }
        }

        [Fact]
        public void SerialNumberComesFromTheTerminal()
        {
            string path = Path.Combine(Stubs.Run, "pax-state.json");
            foreach (string serial in new[] { "SN777001", "PX000042" })
            {
                JObject state = JObject.Parse(File.ReadAllText(path));
                state["serial"] = serial;
                // Editing the state file between calls shows the serial is read from the terminal
                // on each request.
                File.WriteAllText(path, state.ToString());
                JObject r = Result(api.getPosSerialNo());
                Assert.Equal(0, (int)r["code"]);
                Assert.Equal(serial, (string)r["message"]);
            }
        }

        [Fact]
        public void ParametersAreConvertedAndDownloaded()
        {
            // One CAPK with a 352-hex-digit modulus and a 40-hex-digit checksum; the fixed field
            // widths below sum to 286 bytes for emvKey.dat.
            string capk = "[{\"rid\":\"A000000003\",\"ridIndex\":\"92\",\"modul\":\"" + new string('C', 352) + "\",\"exponent\":\"03\",\"expDate\":\"20301231\",\"checkSum\":\"" + new string('1', 40) + "\"}]";
            foreach (var (tid, types, kernels) in new[] { ("T0000001", "0", "ClssVisa"), ("T0000002", "1 2 9", "ClssMc ClssPboc") })
            {
                // Builds one clss entry per type, so the second round sends three.
                string clss = string.Join(",", types.Split(' ').Select(t => "{\"type\":\"" + t + "\",\"pinLimit\":\"100000\",\"floorLimit\":\"5000\"}"));
                string res = "{\"res\":{\"app\":[{\"appId\":\"A0000000031010\",\"name\":\"VISA\"},{\"appId\":\"A0000000041010\",\"name\":\"MC\"}],\"capk\":" + capk +
                             ",\"merch\":{\"terminalCode\":\"" + tid + "\",\"merchCode\":\"000000000000001\",\"name\":\"SHOP\"},\"clss\":[" + clss + "]}}";
                Assert.Equal(0, (int)Result(api.downloadParam(res))["code"]);
                // The EDC file starts with the terminal code followed by the merchant code, so
                // each round's tid must replace the last one.
                Assert.StartsWith(tid + "000000000000001", Stored("emvEdc.dat"));
                // The two applications give a 96-byte emvApp.dat.
                Assert.Equal(96, (int)Storage["emvApp.dat"]["size"]);
                Assert.Equal(5 + 1 + 1 + 1 + 2 + 248 + 1 + 3 + 4 + 20, (int)Storage["emvKey.dat"]["size"]);
                // Each named kernel gets a 13-byte file, and the round with three types is checked
                // for two kernels.
                Assert.All(kernels.Split(' '), k => Assert.Equal(13, (int)Storage[k + ".dat"]["size"]));
            }
        }
    }
}
