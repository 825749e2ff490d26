/*
 * Connects a calling program to a card payment terminal and to the host services around it. Most
 * public methods return a JSON string built by Response2Json. Settings live in the option object,
 * which constructors and setters change and save; its OTS URL and key are also copied into the
 * static OTSApi.CApi fields. The card field carries host messages, and dev talks to the terminal
 * on the selected serial port. Most card operations follow one pattern: a first device call
 * returns host-bound data, card.Send forwards it, and the host reply goes back to the device under
 * a follow-up code. Provisioning methods write files in the working folder and run bpa.exe or
 * converter tools, while the QR and VAT methods call CTran and report to the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EVTEVEX.Entity;
using System.IO;
using System.IO.Ports;
using System.IO.Compression;
using EVTEVEX.QRPayment;
using Newtonsoft.Json.Serialization;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;
using OTSApi = TORRIDOR.OTSApi;

namespace EVTEVEX
{
    /// <summary>
    /// An instance owns a device handle, a card-host client and a settings object. Every
    /// transaction method uses the dev and card fields, so a constructor, setDevice or Init must
    /// have set them first. Results are built as Response objects and only turned into text at the
    /// end of each method, which keeps logging in one place.
    /// </summary>
    public class API
    {

        /// <summary>
        /// Static, so it is shared by all instances. The private constructor that reads Log.txt
        /// changes it for everyone, setDevice passes it to the device and card-host objects, and
        /// Response2Json and ErrorEx check it before writing their dated log files.
        /// </summary>
        private static bool flagLog = true ;

        /// <summary>
        /// Terminal link. It stays null until setDevice, Init or a device-taking constructor runs,
        /// and every device call dereferences it. isDeviceSet reports whether it exists.
        /// </summary>
        private Device dev;
        /// <summary>
        /// Card-host client. It is rebuilt whenever host, port or SSL changes (useSSL, setHostIp,
        /// DownloadProfile), because host, port and SSL are fixed when a CardHost is constructed.
        /// </summary>
        private CardHost card;
        /// <summary>
        /// Set by setDevice. While it is true, autoDeviceSelect ignores port-change events, so a
        /// port the user chose by hand is not replaced by the first port in a new list.
        /// </summary>
        bool setDevicesManually = false;
        /// <summary>
        /// Port name last passed to setDevice or the main constructor. The bpa.exe helpers build
        /// their "com=" argument from its digits, so it must be non-null before any of them runs.
        /// </summary>
        string selectedPort;
        /// <summary>
        /// When true, the constructors that take it push the stored terminal number to the device
        /// through setTermNo right after the device is opened.
        /// </summary>
        bool sendTermNo;

        /// <summary>
        /// Appends one line to the named file in the user's temp folder and creates the file if it
        /// is absent. Any I/O error is caught and turned into a false result, so a logging problem
        /// never interrupts the caller.
        /// </summary>
        public static bool WriteLog(String strFileName, String strMessage)
        {
            try
            {
                // FileMode.Append opens at the end of an existing file or creates a new one, so
                // repeated calls add lines instead of overwriting earlier ones.
                FileStream fs = new FileStream( string.Format("{0}\\{1}", Path.GetTempPath(), strFileName), FileMode.Append, System.IO.FileAccess.Write);
                StreamWriter strmWriter = new StreamWriter(fs);

                strmWriter.WriteLine(strMessage);
                // Closing the writer flushes the buffered line to the file.
                strmWriter.Close();
                fs.Close();
                return true;
            }
            catch (Exception objException)
            {
                // The exception object is not used; callers only learn of the failure through the
                // false result.
                return false;
            }
        }



        /// <summary>
        /// Used only by downloadPosBinFile and downloadFontBinFile, which call it before running
        /// updateBin or updateFont.
        /// </summary>
        private Ippos pos = new Ippos();
        /// <summary>
        /// Starts from COptions.Default. Save persists changes, and constructors and setters copy
        /// its OTS fields into the static OTSApi.CApi values.
        /// </summary>
        private COptions option = COptions.Default;
        /// <summary>
        /// Default SSL choice for card-host clients that are built without an explicit flag; the
        /// constructors that take useSSL and the useSSL method overwrite it.
        /// </summary>
        private bool SSL = true;


        /// <summary>
        /// Uses the stored defaults for OTS and the card host. No device is opened and no port
        /// events are watched, so setDevice must be called before any terminal operation.
        /// </summary>
        public API()
        {
            // These OTSApi.CApi fields are static, so constructing any instance repoints every OTS
            // call in the process to the values in option.
            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;
            card = new CardHost(option.CardHostIp, option.CardHostPort, SSL);
        }

        /// <summary>
        /// Overrides and saves the card host address, builds the client with the given SSL flag,
        /// and opens the device only when a port name is given. This overload does not subscribe to
        /// port-change events.
        /// </summary>
        public API(string host, int port, string devPort, bool useSSL)
        {
            SSL = useSSL;
            option.CardHostIp = host;
            option.CardHostPort = port;
            // Save runs before the client is built, so the stored settings and the new CardHost
            // agree.
            option.Save();
            card = new CardHost(option.CardHostIp, option.CardHostPort, useSSL);
            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;
            
            // A null or empty devPort leaves dev null. Otherwise setDevice is called with manual
            // false, which marks the choice as automatic.
            if (devPort != null && devPort.Length > 0)
                setDevice(devPort, false);
        }


        /// <summary>
        /// Stores merchant and terminal numbers, saves them, watches for port changes, and can read
        /// Log.txt to switch logging on or off for all instances.
        /// </summary>
        private API(string merchId, string termNo, bool termNoSend = false)
        {
            sendTermNo = termNoSend;

            // Built from whatever host and port option currently holds, with the SSL field's
            // default of true.
            card = new CardHost(option.CardHostIp, option.CardHostPort, SSL);

            //Ots
            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;

            option.CardHostMI = merchId;
            option.CardHostTN = termNo;

            // Persists the new merchant and terminal numbers so that later DownloadProfile calls
            // and restarts see them.
            option.Save();

            if (selectedPort != null && selectedPort.Length > 0)
                setDevice(selectedPort, false);

            // Each PortsChanged event passes the current port list to autoDeviceSelect, so the
            // device can follow a terminal that is plugged in later.
            SerialPortService.PortsChanged += (sender1, changedArgs) => { autoDeviceSelect(changedArgs.SerialPorts); };

            // Sends the saved terminal number to the device. The bool result of setTermNo is
            // discarded, and a missing device only makes that call return false.
            if (sendTermNo == true)
                setTermNo(option.CardHostTN);

            // Log.txt is read from the current directory. If its first line contains the character
            // '1', logging is switched on; any other first line switches it off. The setting
            // applies to all instances because flagLog is static.
            if (File.Exists("Log.txt"))
            {
               string[] lines = File.ReadAllLines("Log.txt",System.Text.Encoding.UTF8);

                if (lines[0].Contains('1'))
                    flagLog = true;
                else
                    flagLog = false;
            }

        }


        /// <summary>
        /// Stores merchant, terminal, host and port, saves them, and subscribes to port changes;
        /// the card client uses the SSL field default.
        /// </summary>
        private API(string merchId, string termNo, string host, int port, bool termNoSend = false)
        {
            option.CardHostMI = merchId;
            option.CardHostTN = termNo;
            option.CardHostIp = host;
            option.CardHostPort = port;

            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;

            // Saved before the CardHost is created, so the client is built from values that are
            // already persisted.
            option.Save();

            sendTermNo = termNoSend;

            // Built after the settings are saved, using the SSL field's current value.
            card = new CardHost(option.CardHostIp, option.CardHostPort, SSL);

            if (selectedPort != null && selectedPort.Length > 0)
                setDevice(selectedPort, false);
            // The lambda captures this instance, so port changes keep calling its autoDeviceSelect
            // while the subscription exists.
            SerialPortService.PortsChanged += (sender1, changedArgs) => { autoDeviceSelect(changedArgs.SerialPorts); };
            
            
            // Runs last so that any device opened above is used; without a device setTermNo fails
            // internally and returns false.
            if (sendTermNo == true)
                setTermNo(option.CardHostTN);
        }


        
        /// <summary>
        /// Main public entry. It stores and saves merchant, terminal and host, opens the device on
        /// devPort when given, subscribes to port changes, and can send the terminal number. SSL is
        /// assigned first so that the CardHost below is built with the caller's choice.
        /// </summary>
        public API(string merchId, string termNo, string devPort, string host, int port, bool termNoSend = false, bool useSSL = true)
        {
            SSL = useSSL;

            option.CardHostMI = merchId;
            option.CardHostTN = termNo;
            option.CardHostIp = host;
            option.CardHostPort = port;

            // The CardHost takes host, port and SSL at construction, so it must come after the
            // three option assignments and the SSL assignment.
            card = new CardHost(option.CardHostIp, option.CardHostPort, SSL);

            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;

            
            // Saves merchant, terminal, host and port together so that DownloadProfile reads
            // consistent values later.
            option.Save();

            sendTermNo = termNoSend;
            // Assigned before the check so that setDevice and the bpa.exe helpers see the same
            // port name.
            selectedPort = devPort;
            if (selectedPort != null && selectedPort.Length > 0)
                setDevice(selectedPort, false);
            // Later PortsChanged events switch to the first listed port unless setDevice has since
            // been called with manual true.
            SerialPortService.PortsChanged += (sender1, changedArgs) => { autoDeviceSelect(changedArgs.SerialPorts); };

            // Runs after setDevice, so dev exists whenever devPort was given.
            if (sendTermNo == true)
                setTermNo(option.CardHostTN);
        }



        /// <summary>
        /// Opens a device of the given type directly, without going through setDevice, so
        /// selectedPort stays unset and flagLog is not passed to the new objects.
        /// </summary>
        private API(string host, int port, DeviceType devType, string devPort)
        {
            // This overload always uses SSL for the card host, whatever the SSL field holds.
            bool useSSL = true;

            dev = new Device(devType, devPort);
            card = new CardHost(host, port, useSSL);

            option.CardHostIp = host;
            option.CardHostPort = port;
            option.Save();

            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;
        }


        /// <summary>
        /// Same as the overload above, but the SSL choice comes from the caller. The SSL field is
        /// left unchanged, so later rebuilds of card use the field value.
        /// </summary>
        private API(string host, int port, DeviceType devType, string devPort, bool useSSL = true)
        {
            dev = new Device(devType, devPort);
            card = new CardHost(host, port, useSSL);

            option.CardHostIp = host;
            option.CardHostPort = port;
            option.Save();

            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;
        }

        /// <summary>
        /// Rebuilds the client from the stored host and port, because the SSL choice is fixed when
        /// a CardHost is built. option is not saved here.
        /// </summary>
        public void useSSL(bool ssl)
        {
            SSL = ssl;
            card = new CardHost(option.CardHostIp, option.CardHostPort, ssl);
        }

        /// <summary>
        /// Changes only the in-memory setting. It reaches storage when a later call runs
        /// option.Save, and it is sent with the next DownloadProfile request.
        /// </summary>
        public void setMerchId(string merchId)
        {
            option.CardHostMI = merchId;
        }

        /// <summary>
        /// Picks the first reported port unless the user chose one by hand. An empty list leaves
        /// the current device in place, so unplugging does not clear dev.
        /// </summary>
        private void autoDeviceSelect(string[] devices)
        {
            if (devices.Length > 0 && setDevicesManually == false)
                setDevice(devices[0], false);
        }


        /// <summary>
        /// Replaces dev with a new SP300 link on devPort, whatever device type was used before. It
        /// records the port and whether it was chosen manually, then passes the logging flag to
        /// both the device and the card-host client.
        /// </summary>
        public void setDevice(string devPort, bool manual = true)
        {
            selectedPort = devPort;
            setDevicesManually = manual;
            dev = new Device(DeviceType.SP300, devPort);
            dev.setFlagLog(flagLog);
            card.setFlagLog(flagLog);
        }

        /// <summary>
        /// Returns null until a port has been set through setDevice or the main constructor.
        /// </summary>
        public string getSelectedPortName()
        {
            return selectedPort;
        }

        /// <summary>
        /// Reports only whether a device object exists; it does not check that the port is open or
        /// that a terminal answers.
        /// </summary>
        public bool isDeviceSet()
        {
            if (dev == null)
                return false;

            return true;
        }


        #region  Pos Api

        //dll init
        string Init( string host, int port, int devType, string devPort)
        {
            // A devType of 300 selects SP300; every other value selects S90. This setup always
            // uses SSL for the card host, saves the host settings, and returns the fixed text
            // "success".
            DeviceType device = (devType == 300) ?  DeviceType.SP300:DeviceType.S90;

            dev = new Device(device, devPort);
            card = new CardHost(host, port, true);

            option.CardHostIp = host;
            option.CardHostPort = port;
            option.Save();

            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;

            return "success";
        }
        /// <summary>
        /// Stores all connection and profile settings, saves them, then requests the rest of the
        /// profile without uploading files to the device. A successful profile replaces the host,
        /// port, IpPos and QR values that were just stored.
        /// </summary>
        public string SetOption(string host, int port, string url, string cookie, string company, string role, string merchantNo, string terminalNo, string payeeCode, string posNo)
        {
            option.CardHostIp = host;
            option.CardHostPort = port;
            option.IpPosUrl = url;
            option.IpPosCookie = cookie;
            option.IpPosCompany = company;
            option.IpPosRole = role;
            option.CardHostMI = merchantNo;
            option.CardHostTN = terminalNo;
            option.QrPayeeCode = payeeCode;
            option.QrPosNo = posNo;

            option.Save();

            // The OTS fields are re-pushed so that the profile download and later QR calls use the
            // saved values even if another instance changed the static fields.
            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;

            // Passing false returns the profile object instead of uploading its files.
            return DownloadProfile(false);
        }

        private bool CheckIPValid(string strIP)
        {
            char seperator = '.';
            string[] strArr = strIP.Split(seperator);
            if (strArr.Length != 4)
                return false;

            short maxOctet = 255;
            foreach (string str in strArr)
            {
                if (str.Length > 3)
                    return false;

                if (int.Parse(str) > maxOctet)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sends device code 4000 with an empty request. On success the device's data text becomes
        /// the message; a failure code is passed through Error1, and no screen reset follows it.
        /// </summary>
        public string deleteKey()
        {
            Response response = new Response();
            try
            {
                // default(PAXRequest1) sends a request with every field at its default value,
                // because this command carries no arguments.
                PAXResponse1 pAXResponse1 = dev.Send1(4000, default(PAXRequest1));

                response.code = pAXResponse1.ResponseCode;

                if (pAXResponse1.ResponseCode == 0)
                {//success
                    response.message = CUtil.GetStr(pAXResponse1.Data); ;
                }
                else
                {
                    response = Error1(pAXResponse1);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            // Both branches and the exception path end in Response2Json, so the outcome is logged
            // once.
            return Response2Json(response);
        }

        /// <summary>
        /// Loads a key through device code 7204. ExtraSize tells the device how many of the 64
        /// NUL-padded ExtraData bytes are key text.
        /// </summary>
        public string updateTPK(string tmpKey)
        {
            Response response = new Response();
            // Null or empty input is rejected with code -1 before the device is touched.
            if (string.IsNullOrEmpty(tmpKey))
            {
                response.code = -1;
                response.message = "Please input key";
                return Response2Json(response);
            }
            PAXRequest1 pAXRequest1 = new PAXRequest1()
            {
                ExtraSize = (ushort)tmpKey.Length,
                ExtraData = CUtil.GetBytes(tmpKey.PadRight(64, '\0')),
            };

            try
            {
                // The device's data text is returned as the message on success.
                PAXResponse1 pAXResponse1 = dev.Send1(7204, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    response.message = CUtil.GetStr(pAXResponse1.Data); ;
                }
                else
                {
                    response = Error1(pAXResponse1);
                    // A device error is followed by DevScrReset, which sends code 0 to the
                    // terminal and ignores any failure of that call.
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                // ErrorEx logs the exception and also resets the screen by default.
                response = ErrorEx(ex);
            }
           
            return Response2Json(response);
        }

 

        /// <summary>
        /// Same flow as updateTPK but with device code 7202. The key text is NUL-padded to 64
        /// bytes, and its real length goes in ExtraSize.
        /// </summary>
        public string updateTMK(string tmpKey)
        {
            Response response = new Response();
            if (string.IsNullOrEmpty(tmpKey))
            {
                response.code = -1;
                response.message = "Please input key";
                return Response2Json(response);
            }
            PAXRequest1 pAXRequest1 = new PAXRequest1()
            {
                ExtraSize = (ushort)tmpKey.Length,
                ExtraData = CUtil.GetBytes(tmpKey.PadRight(64, '\0')),
            };

            try
            {
                // The device answers with a PAXResponse1 whose Data holds a status text on
                // success.
                PAXResponse1 pAXResponse1 = dev.Send1(7202, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    response.message = CUtil.GetStr(pAXResponse1.Data); ;
                }
                else
                {
                    response = Error1(pAXResponse1);
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }

            return Response2Json(response);
        }



        /// <summary>
        /// Flashes the application image from the working folder by running bpa.exe on the selected
        /// port. Success is judged only by the text exit_done on the tool's standard output; the
        /// exit code is not read.
        /// </summary>
        public string updateBin()
        {

            Response response = new Response();

            // Both file names are relative, so they are looked up in the current directory of the
            // process.
            string binName = "IPPOS(v1.0)_sign.bin";
            string exeName = "bpa.exe";


            // Missing image or tool returns code -1 before any process is started.
            if (!File.Exists(binName) || !File.Exists(exeName))
            {
                response.code = -1;
                response.message = "File not found";
                return Response2Json(response);
            }

            string arg1 = "file1type=app";

            string arg = "com=";
            // Keeps only the digits of the port name, so "COM12" gives "com=12". selectedPort must
            // be set, because its Length is read here.
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];
            }
            // The finished command line reads: com=12 baud=115200 type=s30 act=download
            // file1name=IPPOS(v1.0)_sign.bin file1type=app.
            arg += " baud=115200 type=s30 act=download file1name=";
            arg += binName;
            arg += " ";
            arg += arg1;

            // UseShellExecute false is required for redirecting the output streams, and
            // CreateNoWindow keeps the console hidden.
            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            Process p = new Process();
            p.StartInfo = start;
            p.Start();
            p.BeginErrorReadLine();   // drained, so that a tool writing much to it never blocks

            // ReadToEnd blocks until the tool closes its output, which ties this call to the
            // length of the flash.
            string std_out = p.StandardOutput.ReadToEnd();
            if (std_out.Contains("exit_done"))
            {
                response.message = "success";
                response.code = 0;
            }
            else
            {
                response.message = "failed";
                // Code 99 marks a run whose output lacked exit_done, whatever the tool's exit code
                // was.
                response.code = 99;
            }
            // Waiting after the output is drained lets Close release the finished process.
            p.WaitForExit();
            p.Close();

            return Response2Json(response);
        }



        /// <summary>
        /// Runs bpa.exe with act=removeapps on the selected port. Only the tool has to exist, and
        /// the success rule is the same exit_done check as in updateBin.
        /// </summary>
        public string removeApps()
        {
            Response response = new Response();

            string exeName = "bpa.exe";

            
            if (!File.Exists(exeName))
            {
                response.code = -1;
                response.message = "File not found";
                return Response2Json(response);
            }

            // Builds "com=" plus the digits of the port name; "COM3" gives "com=3".
            string arg = "com=";
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];
            }
            arg += " baud=115200 type=s300 act=removeapps";
            
            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            Process p = new Process();
            p.StartInfo = start;
            p.Start();
            p.BeginErrorReadLine();   // drained, so that a tool writing much to it never blocks

            // The whole output is read before waiting, so the tool can never stall on a full
            // output pipe.
            string std_out = p.StandardOutput.ReadToEnd();
            if (std_out.Contains("exit_done"))
            {
                response.message = "success";
                response.code = 0;
            }
            else
            {
                response.message = "failed";
                response.code = 99;
            }
            p.WaitForExit();
            p.Close();

            return Response2Json(response);
        }



        /// <summary>
        /// Runs bpa.exe with act=apprebsys on the selected port and reports code 0 when exit_done
        /// appears in the output, 99 otherwise.
        /// </summary>
        public string formatPos()
        {
            Response response = new Response();

            string exeName = "bpa.exe";


            if (!File.Exists(exeName))
            {
                response.code = -1;
                response.message = "File not found";
                return Response2Json(response);
            }

            string arg = "com=";
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];
            }
            arg += " baud=115200 type=s300 act=apprebsys";

            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            Process p = new Process();
            p.StartInfo = start;
            p.Start();
            p.BeginErrorReadLine();   // drained, so that a tool writing much to it never blocks

            // Only the standard output is examined; error text is drained but not read.
            string std_out = p.StandardOutput.ReadToEnd();
            if (std_out.Contains("exit_done"))
            {
                response.message = "success";
                response.code = 0;
            }
            else
            {
                response.message = "failed";
                response.code = 99;
            }
            p.WaitForExit();
            p.Close();

            return Response2Json(response);
        }



        /// <summary>
        /// Issues the same bpa.exe command as formatPos, act=apprebsys, with the same success rule.
        /// </summary>
        public string clearPosApp()
        {
            Response response = new Response();

            string exeName = "bpa.exe";


            if (!File.Exists(exeName))
            {
                response.code = -1;
                response.message = "File not found";
                return Response2Json(response);
            }

            string arg = "com=";
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];
            }
            arg += " baud=115200 type=s300 act=apprebsys";

            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            Process p = new Process();
            p.StartInfo = start;
            p.Start();
            p.BeginErrorReadLine();   // drained, so that a tool writing much to it never blocks

            // The presence of exit_done anywhere in the output counts as success.
            string std_out = p.StandardOutput.ReadToEnd();
            if (std_out.Contains("exit_done"))
            {
                response.message = "success";
                response.code = 0;
            }
            else
            {
                response.message = "failed";
                response.code = 99;
            }
            p.WaitForExit();
            p.Close();

            return Response2Json(response);
        }



        /// <summary>
        /// Flashes the font file S300_Font.bin with file1type=font through bpa.exe. Both the font
        /// file and the tool must exist in the current directory.
        /// </summary>
        public string updateFont()
        {
            Response response = new Response();

            string binName = "S300_Font.bin";
            string exeName = "bpa.exe";


            if (!File.Exists(binName) || !File.Exists(exeName))
            {
                response.code = -1;
                response.message = "File not found";
                return Response2Json(response);
            }

            string arg1 = "file1type=font";

            string arg = "com=";
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];
            }
            // Produces, for example: com=3 baud=115200 type=s300 act=download
            // file1name=S300_Font.bin file1type=font.
            arg += " baud=115200 type=s300 act=download file1name=";
            arg += binName;
            arg += " ";
            arg += arg1;

            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            Process p = new Process();
            p.StartInfo = start;
            p.Start();
            p.BeginErrorReadLine();   // drained, so that a tool writing much to it never blocks

            string std_out = p.StandardOutput.ReadToEnd();
            if (std_out.Contains("exit_done"))
            {
                response.message = "success";
                response.code = 0;
            }
            else
            {
                response.message = "failed";
                response.code = 99;
            }

            p.WaitForExit();
            p.Close();

            return Response2Json(response);
        }




        /// <summary>
        /// Serializes any object to JSON with default settings and returns its UTF-8 bytes.
        /// </summary>
        private byte[] ToByteArray(object source)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(source));
        }

        /// <summary>
        /// bpa.exe arguments are joined into one unquoted command line, so a space, tab or double
        /// quote in a name would split or end an argument. A null value counts as acceptable.
        /// </summary>
        private static bool IsSafeArg(string value)
        {
            return value == null || value.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0;
        }

        /// <summary>
        /// Resolves both paths to absolute form and requires the target to lie under the current
        /// directory. Any exception, such as invalid path characters, counts as outside.
        /// </summary>
        private static bool IsInWorkingFolder(string path)
        {
            try
            {
                string baseDir = Path.GetFullPath(".");
                // The trailing separator stops "C:\work" from matching "C:\workother\x", which
                // shares the same leading characters.
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                // The comparison ignores case, so a base "C:\Work\" accepts "c:\work\a.dat". A
                // name like "..\x" resolves to the parent folder and is rejected.
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // GetFullPath throws on malformed paths; treating that as outside keeps such names
                // from being written.
                return false;
            }
        }

       

        /// <summary>
        /// Takes a JSON envelope whose "res" object holds "app", "capk", "merch" and "clss"
        /// sections, and pushes each section to the device in that order. Nothing here catches
        /// errors, so a missing key or failing step throws to the caller; otherwise the result is
        /// always code 0.
        /// </summary>
        public string downloadParam(string data)
        {
            Response response = new Response();

            JObject jsonObj = JObject.Parse(data);

            // Re-serializes only the "res" object; each helper parses that text again and picks
            // its own section.
            data = jsonObj["res"].ToString();

            // Application list first, then keys, merchant data and contactless settings. Each
            // helper converts and sends its own file before the next starts.
            downloadEmvAppList(data);
            downloadEmvCapList(data);
            downloadEmvEdc(data);
            downloadEmvClss(data);


            response.code = 0;
            return Response2Json(response);
        }


        /// <summary>
        /// Calls pos.getBinFile for the given type and then flashes through updateBin. If the
        /// expected image is still absent, updateBin reports "File not found".
        /// </summary>
        public string downloadPosBinFile(string posType)
        {

            pos.getBinFile(posType);

            return updateBin();
            
        }

        /// <summary>
        /// Calls pos.getFontFile and then flashes through updateFont, returning that method's JSON.
        /// </summary>
        public string downloadFontBinFile()
        {

            pos.getFontFile();

            return updateFont();

        }


        /// <summary>
        /// Decodes each picture from base64 into the working folder and sends it to the device as a
        /// parameter file. Pictures with unsafe names or paths outside the folder are skipped
        /// silently, and the result is code 0 even when nothing was sent.
        /// </summary>
        public string downloadPosPictures(string data)
        {
            Response response = new Response();

            JObject jsonObj = JObject.Parse(data);

            data = jsonObj["res"].ToString();

            // The "res" value must be a JSON array of objects with "name" and "fileValue" members.
            List<IpposPicture> pictures = JsonConvert.DeserializeObject<List<IpposPicture>>(data);

            for (int i = 0; i < pictures.Count; i++)
            {
                // Checked first because the name becomes part of the bpa.exe command line.
                if (!IsSafeArg(pictures[i].name))
                    continue;

                string datPath = "." + Path.DirectorySeparatorChar; // Mono's Process.Start drops backslashes from arguments
                // For example "logo.bmp" becomes ".\logo.bmp" on Windows.
                datPath += pictures[i].name;
                // Stops names such as "..\x.bmp" from being written outside the working folder.
                if (!IsInWorkingFolder(datPath))
                    continue;
                // File.Create overwrites any existing file of the same name.
                using (FileStream fs = File.Create(datPath))
                {
                    // Invalid base64 throws FormatException here, and nothing in this method
                    // catches it.
                    Byte[] fileBytes = Convert.FromBase64String(pictures[i].fileValue);
                    fs.Write(fileBytes, 0, fileBytes.Length);
                }
                // Each file is sent right after it is written and is left in the folder
                // afterwards.
                sendPicToPos(datPath);
            }

            response.code = 0;
            return Response2Json(response);

        }


        /// <summary>
        /// Uploads one file with file1appid=0 and file1type=param over the selected port and waits
        /// for bpa.exe to exit. The tool's output and exit code are not examined.
        /// </summary>
        private void sendPicToPos(string datPath)
        {
            //send to pos

            string exeName = "bpa.exe";
            // "COM5" gives "com=5"; letters and other characters in the port name are dropped.
            string arg = "com=";
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];

            }
            arg += " baud=115200 type=s300 act=download file1appid=0 file1type=param file1name=";
            arg += datPath;

            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            Process p = new Process();
            p.StartInfo = start;
            p.Start();
            p.BeginOutputReadLine();   // both pipes drained: a tool that writes much never blocks on a full one
            p.BeginErrorReadLine();
            // Blocks until the upload ends, so the caller's loop sends files one at a time.
            p.WaitForExit();
            p.Close();
        }




        /// <summary>
        /// Writes the merchant and terminal section as emvEdc.in, one value per line: terminal
        /// code, merchant code, two fixed "0496" lines, then the name. It then runs emvEdc.exe and
        /// sends emvEdc.dat.
        /// </summary>
        private void downloadEmvEdc(string data)
        {
            JObject jsonObj = JObject.Parse(data);

            string emvEdc = "emvEdc";

            // The "merch" value must be a single object, not an array.
            data = jsonObj["merch"].ToString();

            IpposMerchTerminal idata = JsonConvert.DeserializeObject<IpposMerchTerminal>(data);

            //convert txt 2 dat
            string emvEdcPath = ".\\" + emvEdc + ".in";
            string exeName = "emvEdc.exe";

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(idata.terminalCode);
            sb.AppendLine(idata.merchCode);
            sb.AppendLine("0496");                          //monngol
            sb.AppendLine("0496");                          //monngol
            sb.AppendLine(idata.name);

            // Created in the current directory through a literal backslash path, replacing any
            // earlier input file.
            using (FileStream fs = File.Create(emvEdcPath))
            {
                Byte[] fileBytes = Encoding.UTF8.GetBytes(sb.ToString());
                fs.Write(fileBytes, 0, fileBytes.Length);
            }


            // The converter runs with no arguments and must finish before sendParamToPos reads
            // emvEdc.dat.
            createDatFile(exeName);

            sendParamToPos(emvEdc);
        }

        /// <summary>
        /// Each CAPK entry becomes ten lines in emvKey.in: RID, index, two fixed "01" lines,
        /// modulus length in bytes, modulus, a fixed "01", exponent, expiry date and checksum.
        /// </summary>
        private void downloadEmvCapList(string data)
        {
            JObject jsonObj = JObject.Parse(data);

            string emvKey = "emvKey";

            // The "capk" value must be a JSON array; an empty array writes an empty input file.
            data = jsonObj["capk"].ToString();

            List<IpposCapk> capk = JsonConvert.DeserializeObject<List<IpposCapk>>(data);

            //convert txt 2 dat

            string emvKeyPath = ".\\";
            emvKeyPath += emvKey;
            emvKeyPath += ".in";

            string exeName = "emvKey.exe";

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < capk.Count; i++)
            {
                sb.AppendLine(capk[i].rid);
                sb.AppendLine(capk[i].ridIndex);
                sb.AppendLine("01");//sig
                sb.AppendLine("01");//encItem

                // The modulus arrives as hex text with two characters per byte, so 256 characters
                // give 128.
                int modul = capk[i].modul.Length / 2;
                sb.AppendLine(modul.ToString());
                sb.AppendLine(capk[i].modul);
                sb.AppendLine("01");//exponent
                sb.AppendLine(capk[i].exponent);
                sb.AppendLine(capk[i].expDate);
                sb.AppendLine(capk[i].checkSum);
            }

            // UTF-8 bytes of all entries are written in one piece, so a partial file is never
            // handed to the converter.
            using (FileStream fs = File.Create(emvKeyPath))
            {
                Byte[] fileBytes = Encoding.UTF8.GetBytes(sb.ToString());
                fs.Write(fileBytes, 0, fileBytes.Length);
            }


            // Conversion must finish before the send, because sendParamToPos uploads emvKey.dat
            // right away.
            createDatFile(exeName);
            sendParamToPos(emvKey);
        }


        /// <summary>
        /// Writes two lines per application, its ID and name, to emvApp.in, then runs emvApp.exe
        /// and sends emvApp.dat.
        /// </summary>
        private void downloadEmvAppList(string data)
        {
            JObject jsonObj = JObject.Parse(data);

            string emvApp = "emvApp";

            data = jsonObj["app"].ToString();

            // The "app" value must be a JSON array of objects with appId and name.
            List<IpposApp> app = JsonConvert.DeserializeObject<List<IpposApp>>(data);

            //convert txt 2 dat

            string emvAppPath = ".\\";
            emvAppPath += emvApp;
            emvAppPath += ".in";

            string exeName = "emvApp.exe";

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < app.Count; i++)
            {
                sb.AppendLine(app[i].appId);
                sb.AppendLine(app[i].name);

            }
            
            using (FileStream fs = File.Create(emvAppPath))
            {
                Byte[] fileBytes = Encoding.UTF8.GetBytes(sb.ToString());
                fs.Write(fileBytes, 0, fileBytes.Length);
            }


            // emvApp.exe is started from the current directory and waited for.
            createDatFile(exeName);
            
            sendParamToPos(emvApp);
        }


        /// <summary>
        /// Writes three lines per contactless entry (type, PIN limit, floor limit) to emvClss.in
        /// and runs emvClss.exe. It then sends one output file for each kind found: ClssPboc for
        /// type "2", ClssVisa for "0" and ClssMc for "1", always in that order.
        /// </summary>
        private void downloadEmvClss(string data)
        {
            JObject jsonObj = JObject.Parse(data);
            data = jsonObj["clss"].ToString();
            
            string emvClss = "emvClss";
            string clssPboc = "ClssPboc";
            string clssVisa = "ClssVisa";
            string clssMc = "ClssMc";

            // The "clss" value must be a JSON array; a null type member throws at the Equals calls
            // below.
            List<IpposClss> clss = JsonConvert.DeserializeObject<List<IpposClss>>(data);

            //convert txt 2 dat

            string emvClssPath = ".\\";
            emvClssPath += emvClss;
            emvClssPath += ".in";

            string exeName = "emvClss.exe";

            bool isPboc = false;
            bool isVisa = false;
            bool isMc = false;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < clss.Count; i++)
            {
                // Types other than "0", "1" and "2" still contribute their three lines but send no
                // extra file.
                if (clss[i].type.Equals("0"))
                    isVisa = true;
                else if (clss[i].type.Equals("1"))
                    isMc = true;
                else if (clss[i].type.Equals("2"))
                    isPboc = true;


                    // This line is not part of the else-if chain. It runs for every entry,
                    // whatever its type.
                    sb.AppendLine(clss[i].type);
                sb.AppendLine(clss[i].pinLimit);
                sb.AppendLine(clss[i].floorLimit);
            }

            using (FileStream fs = File.Create(emvClssPath))
            {
                Byte[] fileBytes = Encoding.UTF8.GetBytes(sb.ToString());
                fs.Write(fileBytes, 0, fileBytes.Length);
            }

            // A single conversion produces the input for all three contactless sends that follow.
            createDatFile(exeName);

            // Each kind is sent at most once, even when several entries share a type.
            if (isPboc == true)
                sendParamToPos(clssPboc);
            if (isVisa == true)
                sendParamToPos(clssVisa);
            if (isMc == true)
                sendParamToPos(clssMc);
        }


        /// <summary>
        /// Runs a converter from the current directory with no arguments and no visible window,
        /// then waits for it to end. Its output and exit code are not examined.
        /// </summary>
        private void createDatFile(string exePath)
        {
            Process p = new Process();
            ProcessStartInfo start = new ProcessStartInfo(exePath);
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            p.StartInfo = start;
            p.Start();
            p.BeginOutputReadLine();   // both pipes drained: a tool that writes much never blocks on a full one
            p.BeginErrorReadLine();

            // Blocking here guarantees the .dat file is complete before the caller uploads it.
            p.WaitForExit();
            p.Close();

        }


        /// <summary>
        /// Sends &lt;fileName&gt;.dat from the working folder to the device as a parameter file
        /// through bpa.exe. For example "emvKey" with port "COM3" yields com=3 baud=115200
        /// type=s300 act=download file1appid=0 file1type=param file1name=.\emvKey.dat.
        /// </summary>
        private void sendParamToPos( string fileName)
        {

            string exeName = "bpa.exe";
            string arg1 = "." + Path.DirectorySeparatorChar; // Mono's Process.Start drops backslashes from arguments

            arg1 += fileName;
            arg1 += ".dat";

            string arg = "com=";
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];

            }
            arg += " baud=115200 type=s300 act=download file1appid=0 file1type=param file1name=";
            arg += arg1;

            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            Process p = new Process();
            p.StartInfo = start;
            p.Start();
            p.BeginOutputReadLine();   // both pipes drained: a tool that writes much never blocks on a full one
            p.BeginErrorReadLine();
            // Waits for the upload to finish so that the next file is not sent over the same port
            // at the same time.
            p.WaitForExit();
            p.Close();
        }

        /// <summary>
        /// Writes the license text to &lt;fileName&gt;.dat, uploads it with bpa.exe, and deletes
        /// it. The result is code 0 with message "success" or "failed", depending on whether
        /// exit_done appeared.
        /// </summary>
        public string downloadPosLicense(string fileName, string fileValue)
        {

            Response response = new Response();

            // Checked before the path is built, because the name becomes part of bpa.exe's command
            // line.
            if (!IsSafeArg(fileName))
            {
                response.code = -1;
                response.message = "Invalid file name";
                return Response2Json(response);
            }

            Process p = new Process();

            string datPath = "." + Path.DirectorySeparatorChar; // Mono's Process.Start drops backslashes from arguments
            datPath += fileName;
            datPath += ".dat";

            // Rejects names such as "..\x" that would place the file outside the working folder.
            if (!IsInWorkingFolder(datPath))
            {
                response.code = -1;
                response.message = "Invalid file name";
                return Response2Json(response);
            }

            using (FileStream fs = File.Create(datPath))
            {
                // The license text is written as UTF-8 bytes.
                Byte[] fileBytes = new UTF8Encoding(true).GetBytes(fileValue);
                fs.Write(fileBytes, 0, fileBytes.Length);
            }

            string exeName = "bpa.exe";

            string arg = "com=";
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];

            }
            arg += " baud=115200 type=s300 act=download file1appid=0 file1type=param file1name=";
            arg += datPath;

            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);

            p.StartInfo.CreateNoWindow = false;
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            // This assignment replaces the process's earlier StartInfo, so the settings on start
            // are the ones that apply.
            p.StartInfo = start;
            p.Start();
            p.BeginErrorReadLine();   // drained, so that a tool writing much to it never blocks

            string std_out = p.StandardOutput.ReadToEnd();

            p.WaitForExit();

            // Removed once the tool has exited, whatever the outcome.
            File.Delete(datPath);

            if ( std_out.Contains("exit_done") )
                response.message = "success";
            else
                response.message = "failed";

            // The code stays 0 in both cases; callers must read the message to tell success from
            // failure.
            response.code = 0;

            p.Close();

            return Response2Json(response);
        }

        /// <summary>
        /// Queries the device monitor through bpa.exe and extracts the eight characters after
        /// "SN=". For example, output "...SN=12345678 ...exit_done" gives "12345678".
        /// </summary>
        public string getPosSerialNo()
        {
            Response response = new Response();

            Process p = new Process();
           
            string exeName = "bpa.exe";
            string arg = "com=";
            for (int i = 0; i < selectedPort.Length; i++)
            {
                if (selectedPort[i] >= '0' && selectedPort[i] <= '9')
                    arg += selectedPort[i];

            }
            // act=querymonitor makes the tool print device information, which is scanned below.
            arg += " baud=115200 type=s300 act=querymonitor ";

            ProcessStartInfo start = new ProcessStartInfo(exeName, arg);

            p.StartInfo.CreateNoWindow = false;
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WindowStyle = ProcessWindowStyle.Minimized;
            p.StartInfo = start;
            p.Start();
            p.BeginErrorReadLine();   // drained, so that a tool writing much to it never blocks

            string std_out = p.StandardOutput.ReadToEnd();

            p.WaitForExit();

            // exit_done must appear first; otherwise the query counts as failed with code 99.
            if ( std_out.Contains("exit_done") )
            {
                if(std_out.Contains("SN="))
                {
                    int posShow = std_out.IndexOf("SN=");
                    response.code = 0;
                    // Takes exactly eight characters. If fewer remain after the marker, Substring
                    // throws, and nothing in this method catches it.
                    response.message = std_out.Substring(posShow+3, 8);
                }
                else
                {
                    // The run succeeded, but no serial marker was printed.
                    response.message = "not found";
                    response.code = 99;
                }
            }
            else
            {
                response.message = "failed";
                response.code = 99;
            }

            p.Close();

            return  Response2Json(response);
        }


        /// <summary>
        /// Shows a modal "Process Ended" box. Its parameters match the Process.Exited handler
        /// signature.
        /// </summary>
        void p_Exited(object sender, EventArgs e)
        {
            System.Windows.Forms.MessageBox.Show("Process Ended");
        }

        /// <summary>                                                                                                                                                                                                           
        ///Кэш авансын гүйлгээ
        ///0xF3 0xFB “6042” T4 PAXRequest1 PAXResponse1 (7 + extra) (262 + 6 + extra) API Тоглоомонд пос хүсэлт явуулах
        ///0xF3 0xFB “6006” 0 PAXResponse1 PAXRequest2 262 516 Тоглоомноос пос руу
        ///0x03 0xFB “6007” T2 PAXResponse2 PAXRequest2 2 519 Тоглоомноос картын дата авч пос руу явуулна
        ///0xF3 0xFB “6043” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// </summary>
        public string cashAdvance(decimal amount, string data)
        {
            // Cash advance: reads "extra", "curr" and "TraceNo" from the JSON in data and
            // validates them. It then sends device code 6042, performs an optional preliminary
            // exchange, forwards the card data to the host, and returns the host reply with 6043.
            Response response = new Response();
            JObject param = JObject.Parse(data); ;

            // The extra text must fit the 64-byte ExtraData field. A missing key throws here,
            // before the try block.
            if (param["extra"].ToString().Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }
            // An empty currency falls back to 496.
            if (param["curr"].ToString().Length == 0)
            {
                param["curr"] = "496";
            }
            if (param["extra"].ToString().Length == 0)
            {
                // Assigning an empty string keeps the value empty; the field is padded with NUL
                // bytes below.
                param["extra"] = "";
            }

            string extra = param["extra"].ToString();
            // The parsed currency is used for the packed digits written into the RRN field below.
            short cur = OTSApi.Func.ToShort(param["curr"]);

            // Both range checks feed one response; if either fails, the request is never built.
            if (amount < 0)
            {
                response = Response.GetError(Error.SmallAmount);
            }

            // 9999999999.99 is the largest value whose digits, without the point, fit the
            // 12-character Amount field.
            if (amount > 9999999999.99m)
            {
                response = Response.GetError(Error.LargeAmount);
            }
            // A fresh Response counts as valid here, so only the two checks above can stop the
            // request.
            if (response.code != 0)
                return Response2Json(response);


            PAXRequest1 pAXRequest1 = new PAXRequest1()
            {
                Amount = CUtil.GetBytes(amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").PadLeft(12, '0')),
                RRN = CUtil.GetBytes(param["curr"].ToString().PadRight(12, '\0')),
                TraceNo = CUtil.GetBytes(param["TraceNo"].ToString().PadRight(12, '\0')),
                ExtraSize = (ushort)(extra.Length),
                ExtraData = CUtil.GetBytes(param["extra"].ToString().PadRight(64, '\0'))
            };

            // The first two RRN bytes are overwritten with the currency as packed BCD. For 496,
            // byte 0 is 496 / 100 = 4, and the loop turns the remainder 96 into 0x96: 6 goes in
            // the low nibble, then 9 is shifted into the high one.
            pAXRequest1.RRN[0] = (byte)((cur) / 100);
            int bcd = 0;
            int offset = 0;

            // The loop stops at zero, so a remainder of 0 leaves byte 1 as 0x00, and a single
            // digit such as 5 gives 0x05.
            for (int digits = (cur % 100); digits > 0; digits /= 10)
            {
                int v = digits % 10;
                if (v < 0 || v > 9) throw new ArgumentException();

                bcd += v << (4 * offset);
                offset++;
            }
            pAXRequest1.RRN[1] = (byte)(bcd);


            try
            {
                // First leg: the device reads the card and either returns host-bound data or asks
                // for a preliminary exchange.
                PAXResponse1 pAXResponse1 = dev.Send1(6042, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    // RequestType 6006 asks for a preliminary host exchange. Its data goes to the
                    // host, the reply is delivered with MsgType 6007, and on success the original
                    // request is sent again.
                    if (pAXResponse1.RequestType == 6006)
                    {
                        // card.Send forwards only the first DataSize bytes of the device data and
                        // returns the host's reply.
                        byte[] reqBytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                        PAXRequest2 pAXRequest2 = new PAXRequest2()
                        {
                            MsgType = 6007,
                            DataSize = (ushort)(reqBytes.Length),
                            Data = new byte[512]
                        };
                        // Buffer.BlockCopy throws if the host reply exceeds the 512-byte Data
                        // buffer, and the catch below turns that into an error response.
                        Buffer.BlockCopy(reqBytes, 0, pAXRequest2.Data, 0, reqBytes.Length);

                        // The preliminary reply goes to the device under the transaction's own
                        // completion code 6043, while MsgType marks it as 6007.
                        PAXResponse2 logonResponse = dev.Send2(6043, pAXRequest2);
                        if (logonResponse.ResponseCode == 0)
                        {
                            // The resend replaces pAXResponse1, so the code below continues with
                            // the transaction data from the second answer.
                            pAXResponse1 = dev.Send1(6042, pAXRequest1);
                        }
                        else
                        {
                            // A failed preliminary exchange ends the call with the device's error
                            // and a screen reset.
                            response = Error2(logonResponse);
                            DevScrReset();
                            return Response2Json(response);
                        }
                    }

                    // Second leg: the transaction data goes to the card host, and its reply is
                    // handed back to the device.
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6043,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    // The device checks the host reply and produces the final result record.
                    PAXResponse2 pAXResponse2 = dev.Send2(6043, pAXRequest);
                    // The final device code decides the result: 0 yields the full
                    // ResponsePurchase, anything else a ResponseError with the device's message.
                    response.code = pAXResponse2.ResponseCode;
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = CUtil.GetStr(pAXResponse2.Trace),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = CUtil.GetStr(pAXResponse2.Amount),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                            ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                            BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                            ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                            MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                            VatID = CUtil.GetStr(pAXResponse2.VatID),
                            ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                        };

                        // Every field is converted from its fixed-size byte array to text.
                        response.data = responsePurchase;
                        response.message = "";
                        
                    }
                    else
                    {
                        ResponseError responseError = new ResponseError()
                        {
                            responseCode = pAXResponse2.ResponseCode.ToString(),
                            dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                            merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                        };
                        // The error data keeps the code as text, together with date, terminal and
                        // merchant, so the caller can log the decline.
                        response.data = responseError;
                        response.message = CUtil.GetStr(pAXResponse2.ErrorMessage);
                    }
                }
                else
                {
                    // A first-leg failure is reported through Error1, and the device screen is
                    // reset.
                    response = Error1(pAXResponse1);
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                // ErrorEx logs the exception and, by default, resets the screen.
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        ///Кэш зарлагын гүйлгээ
        //0xF3 0xFB “6044” T4 PAXRequest1 PAXResponse1 (7 + extra) (262 + 6 + extra) API Тоглоомонд пос хүсэлт явуулах
        //0xF3 0xFB “6006” 0 PAXResponse1 PAXRequest2 262 516 Тоглоомноос пос руу
        //0x03 0xFB “6007” T2 PAXResponse2 PAXRequest2 2 519 Тоглоомноос картын дата авч пос руу явуулна
        //0xF3 0xFB “6045” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// </summary>
        public string cashDeposit(decimal amount, string data)
        {
            // Cash deposit: the same request layout and validation as cashAdvance, using device
            // codes 6044 and 6045.
            Response response = new Response();
            JObject param = JObject.Parse(data); ;

            // The same 64-character limit on extra as cashAdvance, checked before any other field.
            if (param["extra"].ToString().Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }
            if (param["curr"].ToString().Length == 0)
            {
                // Default currency 496 when the caller leaves "curr" empty.
                param["curr"] = "496";
            }
            if (param["extra"].ToString().Length == 0)
            {
                param["extra"] = "";
            }

            string extra = param["extra"].ToString();
            short cur = OTSApi.Func.ToShort(param["curr"]);

            if (amount < 0)
            {
                response = Response.GetError(Error.SmallAmount);
            }

            // Same 12-digit ceiling as the other amount-based requests.
            if (amount > 9999999999.99m)
            {
                response = Response.GetError(Error.LargeAmount);
            }
            if (response.code != 0)
                return Response2Json(response);

            PAXRequest1 pAXRequest1 = new PAXRequest1()
            {
                Amount = CUtil.GetBytes(amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").PadLeft(12, '0')),
                RRN = CUtil.GetBytes(param["curr"].ToString().PadRight(12, '\0')),
                TraceNo = CUtil.GetBytes(param["TraceNo"].ToString().PadRight(12, '\0')),
                ExtraSize = (ushort)(extra.Length),
                ExtraData = CUtil.GetBytes(param["extra"].ToString().PadRight(64, '\0'))
            };
            // Currency packed into the first two RRN bytes, for example 496 gives 0x04 0x96.
            pAXRequest1.RRN[0] = (byte)((cur) / 100);
            int bcd = 0;
            int offset = 0;

            for (int digits = (cur % 100); digits > 0; digits /= 10)
            {
                int v = digits % 10;
                if (v < 0 || v > 9) throw new ArgumentException();

                bcd += v << (4 * offset);
                offset++;
            }
            pAXRequest1.RRN[1] = (byte)(bcd);

            try
            {
                // The first leg uses 6044.
                PAXResponse1 pAXResponse1 = dev.Send1(6044, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    // The same preliminary exchange as cashAdvance, with the reply sent under
                    // 6045.
                    if (pAXResponse1.RequestType == 6006)
                    {
                        byte[] reqBytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                        PAXRequest2 pAXRequest2 = new PAXRequest2()
                        {
                            MsgType = 6007,
                            DataSize = (ushort)(reqBytes.Length),
                            Data = new byte[512]
                        };
                        Buffer.BlockCopy(reqBytes, 0, pAXRequest2.Data, 0, reqBytes.Length);

                        // Sent under the completion code 6045, although MsgType marks it as the
                        // preliminary reply.
                        PAXResponse2 logonResponse = dev.Send2(6045, pAXRequest2);
                        if (logonResponse.ResponseCode == 0)
                        {
                            // The same request is sent again once the preliminary step succeeds.
                            pAXResponse1 = dev.Send1(6044, pAXRequest1);
                        }
                        else
                        {
                            response = Error2(logonResponse);
                            DevScrReset();
                            return Response2Json(response);
                        }
                    }

                    // The host reply is limited to 512 bytes by the Data buffer below.
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6045,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    // The final device answer determines the returned code and data.
                    PAXResponse2 pAXResponse2 = dev.Send2(6045, pAXRequest);

                    response.code = pAXResponse2.ResponseCode;
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = CUtil.GetStr(pAXResponse2.Trace),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = CUtil.GetStr(pAXResponse2.Amount),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                            ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                            BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                            ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                            MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                            VatID = CUtil.GetStr(pAXResponse2.VatID),
                            ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),
                        };

                        response.data = responsePurchase;
                        response.message = "";


                    }
                    else
                    {
                        ResponseError responseError = new ResponseError()
                        {
                            responseCode = pAXResponse2.ResponseCode.ToString(),
                            dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                            merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                        };
                        response.data = responseError;
                        response.message = CUtil.GetStr(pAXResponse2.ErrorMessage);
                    }
                }
                else
                {
                    // The first leg failed: report the device error and reset its screen.
                    response = Error1(pAXResponse1);
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }


        public string posPayment(decimal amount, string data)
        {
            // Card payment with a larger request layout (vendor, userNo, extra) sent as a raw
            // struct with code 7100. The device data goes to the card host, and the host reply is
            // returned to the device with 7101. There is no preliminary-exchange branch.
            Response response = new Response();
            JObject param = JObject.Parse(data); ;


            // Each text limit leaves room in its fixed field: vendor up to 30 characters in 32
            // bytes, userNo up to 860 in 900, and extra up to 995 in 1000.
            if (param["vendor"].ToString().Length == 0)
            {
                response.code = -1;
                response.message = "vendor дутуу";
                return Response2Json(response);
            }
            if (param["vendor"].ToString().Length > 30)
            {
                response.code = -1;
                response.message = "vendor 30 с их байхгүй ";
                return Response2Json(response);
            }


            if (param["userNo"].ToString().Length == 0)
            {
                response.code = -1;
                response.message = "userNo дутуу";
                return Response2Json(response);
            }
            if (param["userNo"].ToString().Length > 860)
            {
                response.code = -1;
                response.message = "userNo 860 с их байхгүй ";
                return Response2Json(response);
            }

            if (param["extra"].ToString().Length > 995)
            {
                response.code = -1;
                response.message = "extra 995 с их байхгүй ";
                return Response2Json(response);
            }
            // Currency defaults to 496 as in the card methods.
            if (param["curr"].ToString().Length == 0)
            {
                param["curr"] = "496";
            }
            if (param["extra"].ToString().Length == 0)
            {
                param["extra"] = "";
            }

            short cur = OTSApi.Func.ToShort(param["curr"]);

            // The currency field starts as twelve '0' characters; only its first two bytes are
            // replaced by the packed digits below.
            string curr = "0000";

            curr = curr.PadRight(12, '0');

            posPaymentRequest pAXRequest1 = new posPaymentRequest()
            {
                curr = CUtil.GetBytes(curr.PadRight(12, '0')),
                Amount = CUtil.GetBytes(amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").PadLeft(12, '0')),
                vendor = CUtil.GetBytes(param["vendor"].ToString().PadRight(32, '\0')),
                userNo = CUtil.GetBytes(param["userNo"].ToString().PadRight(900, '\0')),
                extra = CUtil.GetBytes(param["extra"].ToString().PadRight(1000, '\0')),
                TraceNo = CUtil.GetBytes(param["TraceNo"].ToString().PadRight(12, '\0'))
            };
            // Same packed-BCD layout as cashAdvance: 496 becomes 0x04 0x96.
            pAXRequest1.curr[0] = (byte)((cur) / 100);
            int bcd = 0;
            int offset = 0;

            for (int digits = (cur % 100); digits > 0; digits /= 10)
            {
                int v = digits % 10;
                if (v < 0 || v > 9) throw new ArgumentException();

                bcd += v << (4 * offset);
                offset++;
            }
            pAXRequest1.curr[1] = (byte)(bcd);

            try
            {
                // StructToByte flattens the request for SendPosPayment, and the reply bytes are
                // mapped back onto posPaymentResponse1.
                byte[] bytes = CUtil.StructToByte(pAXRequest1);
                posPaymentResponse1 pAXResponse1 = (posPaymentResponse1)CUtil.ByteToStruct(dev.SendPosPayment(7100, bytes), typeof(posPaymentResponse1));

                if (pAXResponse1.ResponseCode == 0)
                {
                    // The device data goes to the host unchanged; the reply size decides DataSize
                    // below.
                    byte[] reqBytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                    posPaymentRequest2 pAXRequest2 = new posPaymentRequest2()
                    {
                        MsgType = 7101,
                        DataSize = (ushort)(reqBytes.Length),
                        Data = new byte[2048]
                    };
                    // A host reply over 2048 bytes makes this copy throw, which ends in ErrorEx.
                    Buffer.BlockCopy(reqBytes, 0, pAXRequest2.Data, 0, reqBytes.Length);

                    // The second leg returns a typed posPaymentResponse2 directly, with no byte
                    // mapping here.
                    posPaymentResponse2 paymentResponse = dev.SendPosPayment2(7101, pAXRequest2);
                    response.code = paymentResponse.ResponseCode;
                    if (paymentResponse.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(paymentResponse.PAN),
                            CardHolder = CUtil.GetStr(paymentResponse.CardHolder),
                            Trace = CUtil.GetStr(paymentResponse.Trace),
                            DateTime = CUtil.GetStr(paymentResponse.DateTime),
                            Amount = CUtil.GetStr(paymentResponse.Amount),
                            Currency = CUtil.GetStr(paymentResponse.Currency),
                            ApprovalCode = CUtil.GetStr(paymentResponse.ApprovalCode),
                            TerminalID = CUtil.GetStr(paymentResponse.TerminalID),
                            MerchantID = CUtil.GetStr(paymentResponse.MerchantID),
                            RRN = CUtil.GetStr(paymentResponse.RRN),
                            MobileNo = CUtil.GetStr(paymentResponse.MobileNo),
                            VatID = CUtil.GetStr(paymentResponse.VatID),
                            ExtraData = CUtil.GetStr(paymentResponse.ExtraData),
                        };

                        // The payment result has no ExpireDate, BatchNo or ReqRefNo, so those
                        // members are left unset.
                        response.data = responsePurchase;
                        response.message = "";
                    }
                    else
                    {
                        ResponseError responseError = new ResponseError()
                        {
                            responseCode = paymentResponse.ResponseCode.ToString(),
                            dateTime = CUtil.GetStr(paymentResponse.DateTime),
                            terminalId = CUtil.GetStr(paymentResponse.TerminalID),
                            merchantId = CUtil.GetStr(paymentResponse.MerchantID)
                        };
                        response.data = responseError;
                        response.message = CUtil.GetStr(paymentResponse.ErrorMessage);
                    }
                }
                else
                {
                    // Uses the posPayment-specific error mapper because the reply struct differs
                    // from PAXResponse1.
                    response = ErrorPosPayment1(pAXResponse1);
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// Accepts whatever double.TryParse accepts with NumberStyles.Any under the invariant
        /// culture, for example "8080", " 8080 " or "1,000". A null argument converts to an empty
        /// string and fails.
        /// </summary>
        static public bool IsNumeric(object Expression)
        {
            double retNum;
            bool isNum = Double.TryParse(Convert.ToString(Expression), System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);
            return isNum;
        }

        /// <summary>
        /// Sends the terminal number in the Amount field with device code 7102, right-padded with
        /// '0' to 12 characters ("1234" becomes "123400000000"). Any exception, including a missing
        /// device, yields false.
        /// </summary>
        bool setTermNo(string TermNo)
        {
            PAXRequest1 pAXReq1 = new PAXRequest1();

            pAXReq1.Amount = CUtil.GetBytes(TermNo.PadRight(12, '0'));


            try
            {
                // Only the response code matters here; the returned data is ignored.
                PAXResponse1 pAXResponse1 = dev.Send1(7102, pAXReq1); //Төхөөрөмжөөс гүйлгээний хариу хүлээнэ
                if (pAXResponse1.ResponseCode == 0)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies and saves a new host only when the address passes CheckIPValid and the port
        /// passes IsNumeric. Otherwise nothing changes, and no error is reported.
        /// </summary>
        public void setHostIp(string host, string port)
        {
            if (CheckIPValid(host) && API.IsNumeric(port))
            {
                // The new client is created with the current SSL setting.
                card = new CardHost(host, int.Parse(port), SSL);

                option.CardHostIp = host;
                option.CardHostPort = int.Parse(port);

                option.Save();
            }
        }



        public string ShowHostIp()
        {
            string ipPort = option.CardHostIp + ":" + option.CardHostPort;

            Response response = new Response()
            {
                message = ipPort,
                code = 0,
            };
            return Response2Json(response);
        }

        /// <summary>
        /// Терминалын дугаар лавлана
        /// 7,10 Терминалын дугаар лавлана
        /// </summary>
        /// <returns></returns>
        public string ShowTerminalNo()
        {
            // Asks the device for its terminal number with code 7010 and an empty request. On
            // success the TerminalID text is wrapped in ResponseTermNo.
            Response response = new Response();

            try
            {
                PAXResponse2 pAXResponse2 = dev.Send2(7010, default(PAXRequest2));
                response.code = pAXResponse2.ResponseCode;
                if (pAXResponse2.ResponseCode == 0)
                {
                    ResponseTermNo responseTermNo = new ResponseTermNo()
                    {
                        TerminalNo = CUtil.GetStr(pAXResponse2.TerminalID),
                    };
                    response.data = responseTermNo;
                }
                else
                {
                    // Error2 puts the PAN text in data, even though this query involves no card.
                    response = Error2(pAXResponse2);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }

            return Response2Json(response);
        }


        /// <summary>
        /// VATPS дугаар лавлана
        /// 7,20 VATPS жиросны дугаар лавлана
        /// </summary>
        /// <returns></returns>
        public string ShowSerialNo()
        {
            // Asks the device with code 7020; the VatID field of the answer is returned as
            // SerialNo.
            Response response = new Response();

            try
            {
                PAXResponse2 pAXResponse2 = dev.Send2(7020, new PAXRequest2());
                response.code = pAXResponse2.ResponseCode;
                if (pAXResponse2.ResponseCode == 0)
                {
                    ResponseSerialNo responseSerialNo = new ResponseSerialNo()
                    {
                        SerialNo = CUtil.GetStr(pAXResponse2.VatID),
                    };
                    response.data = responseSerialNo;
                }
                else
                {
                    response = Error2(pAXResponse2);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }

            return Response2Json(response);
        }

        public string UpdateTermNo(string termNo)
        {
            // Same encoding and device code as setTermNo, but the result is returned as JSON with
            // the device's data text as message. No screen reset follows a failure.
            Response response = new Response();

            try
            {
                PAXRequest1 pAXRequest1 = new PAXRequest1()
                {
                    Amount = CUtil.GetBytes(termNo.PadRight(12, '0'))
                };
                PAXResponse1 pAXResponse1 = dev.Send1(7102, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    response.message = CUtil.GetStr(pAXResponse1.Data); ;
                }
                else
                    response = Error1(pAXResponse1);
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// PIN солих
        ///           0xF3 0xFB 0x6038 API
        /// 
        /// </summary>
        /// <param name="TraceNumber"></param>
        /// <param name="extra"></param>
        /// <returns></returns>
        public string PinChangeOnline(string TraceNumber, string extra)
        {
            // Two-leg exchange with codes 6038 and 6039 and no preliminary branch. extra is padded
            // with '0' characters rather than NUL bytes, so ExtraSize is what gives the device the
            // real length.
            Response response = new Response();

            if (extra.Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }

            // TraceNo is NUL-padded to 12 bytes, while ExtraData is padded with '0' to 64.
            PAXRequest1 pAXRequest1 = new PAXRequest1()
            {
                TraceNo = CUtil.GetBytes(TraceNumber.PadRight(12, '\0')),
                ExtraSize = (ushort)(extra.Length),
                ExtraData = CUtil.GetBytes(extra.PadRight(64, '0'))
            };

            try
            {
                PAXResponse1 pAXResponse1 = dev.Send1(6038, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    // The device data is sent to the card host, and its reply completes the PIN
                    // operation on the device.
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6039,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    PAXResponse2 pAXResponse2 = dev.Send2(6039, pAXRequest);
                    // A non-zero code goes through Error2, which carries the PAN as data; this
                    // method does no screen reset.
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        if (pAXResponse2.ResponseCode == 0)
                        {
                            ResponsePurchase responsePurchase = new ResponsePurchase()
                            {
                                PAN = CUtil.GetStr(pAXResponse2.PAN),
                                CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                                Trace = CUtil.GetStr(pAXResponse2.Trace),
                                DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                                Amount = CUtil.GetStr(pAXResponse2.Amount),
                                Currency = CUtil.GetStr(pAXResponse2.Currency),
                                ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                                TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                                MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                                RRN = CUtil.GetStr(pAXResponse2.RRN),
                                ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                                BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                                ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                                MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                                VatID = CUtil.GetStr(pAXResponse2.VatID),
                                ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),
                            };

                            response.data = responsePurchase;
                            response.message = "";
                        }
                    }
                    else
                    {
                        response = Error2(pAXResponse2);
                    }
                }
                else
                {
                    // A first-leg failure also returns without a screen reset.
                    response = Error1(pAXResponse1);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }

            return Response2Json(response);
        }

        /// <summary>
        /// PIN хадгалум
        ///           0xF3 0xFB 0x6046 API
        /// 
        /// </summary>
        /// <param name="TraceNumber"></param>
        /// <param name="extra"></param>
        /// <returns></returns>
        public string PinSet(string TraceNumber, string extra)
        {
            // Starts with code 6046 but finishes with the same 6039 completion code as
            // PinChangeOnline.
            Response response = new Response();

            if (extra.Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }

            PAXRequest1 pAXRequest1 = new PAXRequest1()
            {
                TraceNo = CUtil.GetBytes(TraceNumber.PadRight(12, '\0')),
                ExtraSize = (ushort)(extra.Length),
                ExtraData = CUtil.GetBytes(extra.PadRight(64, '0'))
            };

            try
            {
                // The first leg uses 6046; the rest of the flow matches PinChangeOnline.
                PAXResponse1 pAXResponse1 = dev.Send1(6046, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6039,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    PAXResponse2 pAXResponse2 = dev.Send2(6039, pAXRequest);
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        if (pAXResponse2.ResponseCode == 0)
                        {
                            ResponsePurchase responsePurchase = new ResponsePurchase()
                            {
                                PAN = CUtil.GetStr(pAXResponse2.PAN),
                                CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                                Trace = CUtil.GetStr(pAXResponse2.Trace),
                                DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                                Amount = CUtil.GetStr(pAXResponse2.Amount),
                                Currency = CUtil.GetStr(pAXResponse2.Currency),
                                ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                                TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                                MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                                RRN = CUtil.GetStr(pAXResponse2.RRN),
                                ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                                BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                                ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                                MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                                VatID = CUtil.GetStr(pAXResponse2.VatID),
                                ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),
                            };

                            response.data = responsePurchase;
                            response.message = "";
                        }
                    }
                    else
                    {
                        response = Error2(pAXResponse2);
                    }
                }
                else
                {
                    response = Error1(pAXResponse1);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }

            return Response2Json(response);
        }

        /// <summary>
        /// Stores and saves the merchant and terminal numbers, then runs the full profile download,
        /// including file uploads to the device.
        /// </summary>
        public string SetOption(string merchantNo, string terminalNo)
        {
            option.CardHostMI = merchantNo;
            option.CardHostTN = terminalNo;
            option.Save();
            OTSApi.CApi.gUrlOts = option.OtsUrl;
            OTSApi.CApi.gPbKA = option.OtsKey;

            return DownloadProfile(true);
        }

        /// <summary>
        /// Returns ten values in a fixed order: host, port, IpPos URL, cookie, company, role,
        /// merchant, terminal, payee code and POS number. Callers read them by position.
        /// </summary>
        public string[] GetOption()
        {
            return new string[] {
                option.CardHostIp,
                option.CardHostPort.ToString(),

                option.IpPosUrl,
                option.IpPosCookie,
                option.IpPosCompany,
                option.IpPosRole,
                
                option.CardHostMI,
                option.CardHostTN,
                
                option.QrPayeeCode,
                option.QrPosNo,
            };
        }

        /// <summary>
        /// The float is cast to decimal before validation, as in the public PurchaseF.
        /// </summary>
        private string PurchaseF(float amount, string extra, string TraceNo)
        {
            return Purchase((decimal)amount, extra, TraceNo);
        }
        
        /// <summary>
        /// Картын гүүлгээ
        /// 0xF3 0xFB “6000” 0 PAXResponse1 PAXRequest2 262 516 Тоглоомноос пос руу
        /// 0x03 0xFB “6007” T2 PAXResponse2 PAXRequest2 2 519 Тоглоомноос картын дата авч пос руу явуулна
        /// 0xF3 0xFB “6001” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// </summary>
        /// <param name="amount"></param>
        /// <returns></returns>
        public string PurchaseF(float amount)
        {
            // The cast keeps at most seven significant digits, so large amounts lose cents:
            // 123456.78f arrives as 123456.8.
            return Purchase((decimal)amount, "", "");
        }

        private string Purchase(decimal amount, byte[] extra, byte[] traceNum)
        {
            // Forwards with empty extra and trace values.
            return Purchase(amount, "", "");
        }
        private string Purchase(decimal amount)
        {
            return Purchase(amount, "", "");
        }
        private string Purchase(decimal amount, string extra)
        {
            return Purchase(amount, extra, "");
        }
        /// <summary>
        /// Card sale: validates the extra length and the amount, then sends 6000. It performs the
        /// preliminary exchange when the device answers with RequestType 6006, forwards the card
        /// data to the host, and completes with 6001.
        /// </summary>
        public string Purchase(decimal amount, string extra, string TraceNumber)
        {
            Response response = new Response();


            // Extra must fit the 64-byte ExtraData field.
            if (extra.Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }

            try
            {
                if (amount < 0)
                {
                    response = Response.GetError(Error.SmallAmount);
                }

                if (amount > 9999999999.99m)
                {
                    response = Response.GetError(Error.LargeAmount);
                }

                // Only a valid amount reaches the device; otherwise the error from the checks is
                // returned as it is.
                if (response.code.Equals(0))
                {
                    PAXRequest1 pAXRequest1 = new PAXRequest1()
                    {
                        Amount = CUtil.GetBytes(amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").PadLeft(12, '0')),
                        TraceNo = CUtil.GetBytes(TraceNumber.PadRight(12, '\0')),
                        ExtraSize = (ushort)extra.Length,
                        ExtraData = CUtil.GetBytes(extra.PadRight(64, '\0')),
                    };

                    // The first leg carries amount, trace and extra; the device then reads the
                    // card.
                    PAXResponse1 pAXResponse1 = dev.Send1(6000, pAXRequest1);

                    if (pAXResponse1.ResponseCode == 0)
                    {
                        // The device asks for a preliminary exchange first; its result decides
                        // whether the sale request is sent again.
                        if (pAXResponse1.RequestType == 6006)
                        {
                            byte[] reqBytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                            PAXRequest2 pAXRequest2 = new PAXRequest2()
                            {
                                MsgType = 6007,
                                DataSize = (ushort)(reqBytes.Length),
                                Data = new byte[512]
                            };
                            Buffer.BlockCopy(reqBytes, 0, pAXRequest2.Data, 0, reqBytes.Length);

                            // The preliminary reply is delivered with completion code 6001 and
                            // MsgType 6007.
                            PAXResponse2 logonResponse = dev.Send2(6001, pAXRequest2);
                            if (logonResponse.ResponseCode == 0)
                            {
                                // The second answer replaces the first, and its data is what the
                                // host receives below.
                                pAXResponse1 = dev.Send1(6000, pAXRequest1);
                            }
                            else
                            {
                                response = Error2(logonResponse);
                                DevScrReset();
                                return Response2Json(response);
                            }
                        }


                        // The transaction data goes to the card host; the reply must fit in 512
                        // bytes.
                        byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                        PAXRequest2 pAXRequest = new PAXRequest2()
                        {
                            MsgType = 6001,
                            DataSize = (ushort)(bytes.Length),
                            Data = new byte[512]
                        };
                        Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                        PAXResponse2 pAXResponse2 = dev.Send2(6001, pAXRequest);

                        // The final device code becomes the result code, with purchase details on
                        // 0 and error details otherwise.
                        response.code = pAXResponse2.ResponseCode;
                        if (pAXResponse2.ResponseCode == 0)
                        {
                            ResponsePurchase responsePurchase = new ResponsePurchase()
                            {
                                PAN = CUtil.GetStr(pAXResponse2.PAN),
                                CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                                Trace = CUtil.GetStr(pAXResponse2.Trace),
                                DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                                Amount = CUtil.GetStr(pAXResponse2.Amount),
                                Currency = CUtil.GetStr(pAXResponse2.Currency),
                                ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                                TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                                MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                                RRN = CUtil.GetStr(pAXResponse2.RRN),
                                ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                                BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                                ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                                MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                                VatID = CUtil.GetStr(pAXResponse2.VatID),
                                ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                            };

                            response.data = responsePurchase;
                            response.message = "";
                        }
                        else
                        {
                            ResponseError responseError = new ResponseError()
                            {
                                responseCode = pAXResponse2.ResponseCode.ToString(),
                                dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                                terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                                merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                            };
                            response.data = responseError;
                            response.message = CUtil.GetStr(pAXResponse2.ErrorMessage);
                        }
                    }
                    else
                    {
                        // A first-leg failure returns the device error without a screen reset.
                        response = Error1(pAXResponse1);
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions from the device, the host or the copy all end here and reset the
                // screen.
                response = ErrorEx(ex);
            }

            return Response2Json(response);
        }

        /// <summary>
        /// Буцаалт
        /// 0xF3 0xFB “6002” T0 PAXRequest1 PAXResponse1 262 7 Тоглоомноос пос руу
        /// 0xF3 0xFB “6003” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// 
        ///         
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="extra"></param>
        /// <param name="TraceNumber"></param>
        /// <returns></returns>
        public string RefundF(float amount, string extra, string TraceNumber)
        {
            // The float is converted to decimal with at most seven significant digits before the
            // refund runs.
            return Refund((decimal)amount, extra, TraceNumber);
        }
        /// <summary>
        /// Буцаалт
        /// 0xF3 0xFB “6002” T0 PAXRequest1 PAXResponse1 262 7 Тоглоомноос пос руу
        /// 0xF3 0xFB “6003” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// 
        /// </summary> 
        /// <param name="amount"></param>
        /// <returns></returns>
        public string Refund(decimal amount)
        {
            // Refund with empty extra and trace values.
            return Refund(amount, "", "");
        }
        /// <summary>
        /// Буцаалт
        /// 0xF3 0xFB “6002” T0 PAXRequest1 PAXResponse1 262 7 Тоглоомноос пос руу
        /// 0xF3 0xFB “6003” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// 
        /// </summary> 
        /// <param name="amount"></param>
        /// <param name="extra"></param>
        /// <param name="TraceNumber"></param>
        /// <returns></returns>
        public string Refund(decimal amount, string extra, string TraceNumber)
        {
            // Refund in two legs, 6002 then 6003, with no preliminary branch. The amount is
            // formatted into the same twelve-digit field as Purchase.
            Response response = new Response();

            // Same 64-character limit on extra as the other card requests.
            if (extra.Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }

            try
            {
                PAXRequest1 pAXRequest1 = new PAXRequest1()
                {
                    Amount = CUtil.GetBytes(amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").PadLeft(12, '0')),
                    TraceNo = CUtil.GetBytes(TraceNumber.PadRight(12, '\0')),
                    ExtraSize = (ushort)extra.Length,
                    ExtraData = CUtil.GetBytes(extra.PadRight(64, '\0')),
                };

                // The device answers the first leg with data for the card host.
                PAXResponse1 pAXResponse1 = dev.Send1(6002, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6003,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    // The host reply is returned to the device, which produces the refund result.
                    PAXResponse2 pAXResponse2 = dev.Send2(6003, pAXRequest);

                    response.code = pAXResponse2.ResponseCode;
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = CUtil.GetStr(pAXResponse2.Trace),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = CUtil.GetStr(pAXResponse2.Amount),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                            ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                            BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                            ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                            MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                            VatID = CUtil.GetStr(pAXResponse2.VatID),
                            ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                        };

                        response.data = responsePurchase;
                        response.message = "";
                    }
                    else
                    {
                        ResponseError responseError = new ResponseError()
                        {
                            responseCode = pAXResponse2.ResponseCode.ToString(),
                            dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                            merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                        };
                        response.data = responseError;
                        response.message = CUtil.GetStr(pAXResponse2.ErrorMessage);
                    }
                }
                else
                {
                    // Device error: report it and reset the screen.
                    response = Error1(pAXResponse1);
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// 
        ///0xF3 0xFB “6004” T0 PAXRequest1 PAXResponse1 21 7 Тоглоомноос пос руу
        ///0xF3 0xFB “6005” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// </summary>
        /// <param name="RRN"></param>
        /// <returns></returns>
        public string Void(string RRN)
        {
            // Voids with empty trace and extra values.
            return Void(RRN, "", "");
        }
        /// <summary>
        /// Гүйлгээ буцаах, засах
        ///0xF3 0xFB “6004” T0 PAXRequest1 PAXResponse1 21 7 Тоглоомноос пос руу
        ///0xF3 0xFB “6005” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// </summary>
        /// <param name="RRN"></param>
        /// <param name="TraceNumber"></param>
        /// <param name="extra"></param>
        /// <returns></returns>
        public string Void(string RRN, string TraceNumber, string extra)
        {
            // Identifies the original transaction by RRN, left-padded with '0' to 12 characters
            // ("123" becomes "000000000123"), and uses codes 6004 and 6005.
            Response response = new Response();

            if (extra.Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }

            // An empty RRN is rejected before the device is touched.
            if (string.IsNullOrEmpty(RRN))
            {
                response.code = -1;
                response.message = "Please input RRN";
                return Response2Json(response);
            }

            try
            {
                PAXRequest1 pAXRequest1 = new PAXRequest1()
                {
                    RRN = CUtil.GetBytes(RRN.PadLeft(12, '0')),
                    TraceNo = CUtil.GetBytes(TraceNumber.PadRight(12, '\0')),
                    ExtraSize = (ushort)extra.Length,
                    ExtraData = CUtil.GetBytes(extra.PadRight(64, '\0')),
                };

                // The first leg carries the RRN so the device can find the original transaction.
                PAXResponse1 pAXResponse1 = dev.Send1(6004, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6005,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    // The host reply completes the void on the device.
                    PAXResponse2 pAXResponse2 = dev.Send2(6005, pAXRequest);

                    response.code = pAXResponse2.ResponseCode;
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = CUtil.GetStr(pAXResponse2.Trace),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = CUtil.GetStr(pAXResponse2.Amount),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                            ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                            BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                            ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                            MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                            VatID = CUtil.GetStr(pAXResponse2.VatID),
                            ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                        };

                        response.data = responsePurchase;
                        response.message = "";
                    }
                    else
                    {
                        ResponseError responseError = new ResponseError()
                        {
                            responseCode = pAXResponse2.ResponseCode.ToString(),
                            dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                            merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                        };
                        response.data = responseError;
                        // On a device decline the message is left empty; the code and the
                        // ResponseError carry the details.
                        response.message = "";
                    }
                }
                else
                {
                    response = Error1(pAXResponse1);
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// Гүүлгээний төлбөрийн баримт
        /// 0xF3 0xFB “6040” T0 PAXRequest1 PAXResponse2 25 516 Тоглоомноос пос руу
        /// </summary>
        /// <param name="RRN"></param>
        /// <returns></returns>
        public string PrintReceipt(string RRN)
        {
            // Single exchange: Send3 sends a PAXRequest1 carrying only the padded RRN with code
            // 6040 and returns a PAXResponse2 directly.
            Response response = new Response();

            // The RRN is required, because it selects the receipt to print.
            if (string.IsNullOrEmpty(RRN))
            {
                response.code = -1;
                response.message = "Please input RRN";
                return Response2Json(response);
            }

            try
            {

                PAXRequest1 pAXRequest1 = new PAXRequest1()
                {
                    RRN = CUtil.GetBytes(RRN.PadLeft(12, '0')),
                };

                // No host is involved; the device answers from its own records.
                PAXResponse2 pAXResponse2 = dev.Send3(6040, pAXRequest1);
                if (pAXResponse2.ResponseCode == 0)
                {
                    ResponsePurchase responsePurchase = new ResponsePurchase()
                    {
                        PAN = CUtil.GetStr(pAXResponse2.PAN),
                        CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                        Trace = CUtil.GetStr(pAXResponse2.Trace),
                        DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                        Amount = CUtil.GetStr(pAXResponse2.Amount),
                        Currency = CUtil.GetStr(pAXResponse2.Currency),
                        ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                        TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                        MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                        RRN = CUtil.GetStr(pAXResponse2.RRN),
                        ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                        BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                        ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                        MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                        VatID = CUtil.GetStr(pAXResponse2.VatID),
                        ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                    };

                    response.data = responsePurchase;
                    response.message = "";
                }
                else
                {
                    response = Error2(pAXResponse2);
                    // A device error is returned through Error2, followed by a screen reset.
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }
        /// <summary>
        /// Баланс лавлах
        /// 0xF3 0xFB “6022” T0 PAXRequest1 PAXResponse1 23 7 Тоглоомноос пос руу
        /// 0x03 0xFB “6023” T0 PAXRequest2 PAXResponse2 24 517 Тоглоомноос пос руу
        /// </summary>
        /// <returns></returns>
        public string Balance()
        {
            // Balance query with the default currency and empty trace and extra values.
            return Balance("", "", "");
        }
        /// <summary>
        /// Баланс лавлах
        /// 0xF3 0xFB “6022” T0 PAXRequest1 PAXResponse1 23 7 Тоглоомноос пос руу
        /// 0x03 0xFB “6023” T0 PAXRequest2 PAXResponse2 24 517 Тоглоомноос пос руу
        /// </summary>
        /// <param name="TraceNumber"></param>
        /// <param name="cur"></param>
        /// <param name="extra"></param>
        /// <returns></returns>
        public string Balance(string TraceNumber, string cur, string extra)
        {
            // Legs 6022 and 6023. The currency defaults to 496 when empty and is written into the
            // RRN field as packed BCD, as in cashAdvance.
            Response response = new Response();

            if (extra.Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }

            try
            {
                // Only the empty string triggers the default; a null currency throws at the
                // padding below.
                if (cur == "") cur = "496";
                short ccyTmp = OTSApi.Func.ToShort(cur);

                PAXRequest1 pAXRequest1 = new PAXRequest1()
                {
                    RRN = CUtil.GetBytes(cur.PadRight(12, '\0')),
                    TraceNo = CUtil.GetBytes(TraceNumber.PadRight(12, '\0')),
                    ExtraSize = (ushort)extra.Length,
                    ExtraData = CUtil.GetBytes(extra.PadRight(64, '\0')),
                };
                // 496 gives byte 0 = 4 and byte 1 = 0x96.
                pAXRequest1.RRN[0] = (byte)((ccyTmp) / 100);
                int bcd = 0;
                int offset = 0;

                for (int digits = (ccyTmp % 100); digits > 0; digits /= 10)
                {
                    int v = digits % 10;
                    if (v < 0 || v > 9) throw new ArgumentException();

                    bcd += v << (4 * offset);
                    offset++;
                }
                pAXRequest1.RRN[1] = (byte)(bcd);

                // The first leg returns the data the card host needs for the balance request.
                PAXResponse1 pAXResponse1 = dev.Send1(6022, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);
                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6023,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    // The device turns the host reply into the balance result record.
                    PAXResponse2 pAXResponse2 = dev.Send2(6023, pAXRequest);

                    response.code = pAXResponse2.ResponseCode;
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = CUtil.GetStr(pAXResponse2.Trace),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = CUtil.GetStr(pAXResponse2.Amount),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                            ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                            BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                            ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                            MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                            VatID = CUtil.GetStr(pAXResponse2.VatID),
                            ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                        };

                        response.data = responsePurchase;
                        response.message = "";
                    }
                    else
                    {
                        ResponseError responseError = new ResponseError()
                        {
                            responseCode = pAXResponse2.ResponseCode.ToString(),
                            dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                            merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                        };
                        response.data = responseError;
                        response.message = CUtil.GetStr(pAXResponse2.ErrorMessage);
                    }
                }
                else
                {
                    response = Error1(pAXResponse1);
                    // Device error on the first leg: report and reset the screen.
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// Хаалт хийх
        /// 0xF3 0xFB “6020” T0 PAXRequest1 PAXResponse1 7 7 Тоглоомноос пос руу
        /// 0x03 0xFB “6021” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// </summary>
        /// <returns></returns>
        public string Settlement()
        {
            // Settlement with empty trace and extra values.
            return Settlement("", "");
        }
        /// <summary>
        /// Хаалт хийх
        /// 0xF3 0xFB “6020” T0 PAXRequest1 PAXResponse1 7 7 Тоглоомноос пос руу
        /// 0x03 0xFB “6021” T0 PAXRequest2 PAXResponse2 21 517 Тоглоомноос пос руу
        /// </summary>
        /// <param name="TraceNumber"></param>
        /// <param name="extra"></param>
        /// <returns></returns>
        public string Settlement(string TraceNumber, string extra)
        {
            //Master Debit, International	"5"
            //VISA Debit International		"4"
            //Union Pay, International		"62" and "81"
            //JCB, International			"35"
            //Diners, International			"36 and "644"
            
            Card TalnevanDebit = new Card { cardType = "T Card" };
            // Each card bucket is paired with a list of PAN prefixes. The prefix lists are tried
            // in the fixed order T Card, VISA, Union Pay, JCB, Diners.
            List<string> TalnevanDebitPan = new List<string> { "9496"};
            Card Visa = new Card { cardType = "VISA" };
            List<string> VisaPan = new List<string> { "4" };
            Card unionPay = new Card { cardType = "Union Pay" };
            List<string> unionPayPan = new List<string> { "62", "81" };
            Card jcbCard = new Card { cardType = "JCB" };
            List<string> jcbCardPan = new List<string> { "35" };
            Card diners = new Card { cardType = "Diners" };
            List<string> dinersPan = new List<string> { "36", "644" };
            Card master = new Card { cardType = "Master Card" };
            // The Master Card bucket takes every record that none of the earlier prefix lists
            // matched; its own list is not consulted.
            List<string> masterPan = new List<string> {"5"};


            // The device's settlement log is read first, even before the extra check below. A
            // failure returns that JSON unchanged.
            string logMessage = settleTranLog();
            // The JSON is parsed back into a Response so its code and data can be used.
            Response rm = Json2Response(logMessage);
            if (rm.code != 0)
            {
                return logMessage;
            }

            Response response = new Response();
            ResponseSettlement settle = new ResponseSettlement();
            

            // The extra limit is checked only after the log has been read from the device.
            if (extra.Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }

            // TranType 0 counts as a sale and 1 as a void. Other types, and records with an empty
            // RRN, are dropped without being counted.
            int successTran = 0;
            int voidTran = 1;

            if (rm.code == 0)
            {
                // The log's data array is converted into ResponseSettle records for bucketing.
                List<ResponseSettle> tranLogs = JArray.FromObject(rm.data).ToObject<List<ResponseSettle>>();

                // Consumes the list from its head. Each pass tests the current first record
                // against every prefix list in turn, and a match removes it, so one pass can
                // consume several records in a row.
                while (tranLogs.Count > 0)
                {
                    bool flagMatch = false;

                    for (int ti = 0; ti < TalnevanDebitPan.Count; ti++)
                    {
                        // Compares the first n PAN characters with an n-character prefix, for
                        // example "9496..." against "9496". A PAN shorter than the prefix makes
                        // Substring throw.
                        if (tranLogs.Count > 0 && tranLogs.ElementAt(0).PAN.Substring(0, TalnevanDebitPan.ElementAt(ti).Length).Equals(TalnevanDebitPan.ElementAt(ti)))
                        {
                            if (tranLogs.ElementAt(0).TranType == successTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    TalnevanDebit.amount += tranLogs.ElementAt(0).Amount;
                                    TalnevanDebit.count++;
                                    settle.settledAmnt += tranLogs.ElementAt(0).Amount;
                                    settle.settledCount++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }

                            else if (tranLogs.Count > 0 && tranLogs.ElementAt(0).TranType == voidTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    TalnevanDebit.voidAmt += tranLogs.ElementAt(0).Amount;
                                    TalnevanDebit.voidCnt++;
                                    settle.totalVoidAmt += tranLogs.ElementAt(0).Amount;
                                    settle.totalVoidCnt++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }
                        }
                    }

                    // VISA records start with "4".
                    for (int vi = 0; vi < VisaPan.Count; vi++)
                    {
                        if (tranLogs.Count > 0 && tranLogs.ElementAt(0).PAN.Substring(0, VisaPan.ElementAt(vi).Length).Equals(VisaPan.ElementAt(vi)))
                        {
                            if (tranLogs.ElementAt(0).TranType == successTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    Visa.amount += tranLogs.ElementAt(0).Amount;
                                    Visa.count++;
                                    settle.settledAmnt += tranLogs.ElementAt(0).Amount;
                                    settle.settledCount++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }

                            else if (tranLogs.Count > 0 && tranLogs.ElementAt(0).TranType == voidTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    Visa.voidAmt += tranLogs.ElementAt(0).Amount;
                                    Visa.voidCnt++;
                                    settle.totalVoidAmt += tranLogs.ElementAt(0).Amount;
                                    settle.totalVoidCnt++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }
                        }
                    }

                    // Union Pay is tried with both "62" and "81".
                    for (int ui = 0; ui < unionPayPan.Count; ui++)
                    {
                        if (tranLogs.Count > 0 && tranLogs.ElementAt(0).PAN.Substring(0, unionPayPan.ElementAt(ui).Length).Equals(unionPayPan.ElementAt(ui)))
                        {
                            if (tranLogs.ElementAt(0).TranType == successTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    unionPay.amount += tranLogs.ElementAt(0).Amount;
                                    unionPay.count++;
                                    settle.settledAmnt += tranLogs.ElementAt(0).Amount;
                                    settle.settledCount++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }

                            else if (tranLogs.Count > 0 && tranLogs.ElementAt(0).TranType == voidTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    unionPay.voidAmt += tranLogs.ElementAt(0).Amount;
                                    unionPay.voidCnt++;
                                    settle.totalVoidAmt += tranLogs.ElementAt(0).Amount;
                                    settle.totalVoidCnt++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }
                        }
                    }

                    // JCB records start with "35".
                    for (int ji = 0; ji < jcbCardPan.Count; ji++)
                    {
                        if (tranLogs.Count > 0 && tranLogs.ElementAt(0).PAN.Substring(0, jcbCardPan.ElementAt(ji).Length).Equals(jcbCardPan.ElementAt(ji)))
                        {
                            if (tranLogs.ElementAt(0).TranType == successTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    jcbCard.amount += tranLogs.ElementAt(0).Amount;
                                    jcbCard.count++;
                                    settle.settledAmnt += tranLogs.ElementAt(0).Amount;
                                    settle.settledCount++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }
                            else if (tranLogs.Count > 0 && tranLogs.ElementAt(0).TranType == voidTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    jcbCard.voidAmt += tranLogs.ElementAt(0).Amount;
                                    jcbCard.voidCnt++;
                                    settle.totalVoidAmt += tranLogs.ElementAt(0).Amount;
                                    settle.totalVoidCnt++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }
                        }
                    }

                    // Diners is tried with both "36" and "644".
                    for (int di = 0; di < dinersPan.Count; di++)
                    {
                        if (tranLogs.Count > 0 && tranLogs.ElementAt(0).PAN.Substring(0, dinersPan.ElementAt(di).Length).Equals(dinersPan.ElementAt(di)))
                        {
                            if (tranLogs.ElementAt(0).TranType == successTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    diners.amount += tranLogs.ElementAt(0).Amount;
                                    diners.count++;
                                    settle.settledAmnt += tranLogs.ElementAt(0).Amount;
                                    settle.settledCount++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }

                            else if (tranLogs.Count > 0 && tranLogs.ElementAt(0).TranType == voidTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    diners.voidAmt += tranLogs.ElementAt(0).Amount;
                                    diners.voidCnt++;
                                    settle.totalVoidAmt += tranLogs.ElementAt(0).Amount;
                                    settle.totalVoidCnt++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }
                        }
                    }

                    // No prefix matched in this pass. The head record goes to the last bucket if
                    // it is a sale or void with an RRN; otherwise it is discarded, so the list
                    // always shrinks.
                    if (flagMatch == false)
                    {
                        if (tranLogs.Count > 0)
                        {
                            if (tranLogs.ElementAt(0).TranType == successTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    master.amount += tranLogs.ElementAt(0).Amount;
                                    master.count++;
                                    settle.settledAmnt += tranLogs.ElementAt(0).Amount;
                                    settle.settledCount++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }
                            else if (tranLogs.Count > 0 && tranLogs.ElementAt(0).TranType == voidTran)
                            {
                                if (tranLogs.ElementAt(0).RRN.Length > 0)
                                {
                                    master.voidAmt += tranLogs.ElementAt(0).Amount;
                                    master.voidCnt++;
                                    settle.totalVoidAmt += tranLogs.ElementAt(0).Amount;
                                    settle.totalVoidCnt++;
                                    tranLogs.RemoveAt(0);
                                    flagMatch = true;
                                }
                            }
                        }
                        // Removing an uncountable record here guarantees the while loop ends.
                        if (tranLogs.Count > 0 && flagMatch == false)
                            tranLogs.RemoveAt(0);
                    }
                }
        
                // Void totals are subtracted to give net figures. Two VISA sales of 100.00 and
                // 50.00 plus one VISA void of 50.00 leave VISA at 100.00 with count 1, and the
                // same subtraction applies to the overall totals.
                settle.settledAmnt = settle.settledAmnt - settle.totalVoidAmt;
                settle.settledCount = settle.settledCount - settle.totalVoidCnt;

                TalnevanDebit.amount = TalnevanDebit.amount - TalnevanDebit.voidAmt;
                TalnevanDebit.count = TalnevanDebit.count - TalnevanDebit.voidCnt;
                Visa.amount = Visa.amount - Visa.voidAmt;
                Visa.count = Visa.count - Visa.voidCnt;
                unionPay.amount = unionPay.amount - unionPay.voidAmt;
                unionPay.count = unionPay.count - unionPay.voidCnt;
                jcbCard.amount = jcbCard.amount - jcbCard.voidAmt;
                jcbCard.count = jcbCard.count - jcbCard.voidCnt;
                diners.amount = diners.amount - diners.voidAmt;
                diners.count = diners.count - diners.voidCnt;
                master.amount = master.amount - master.voidAmt;
                master.count = master.count - master.voidCnt;

                // Buckets are added in a fixed order, so callers can rely on their positions in
                // data.
                settle.data.Add(TalnevanDebit);
                settle.data.Add(Visa);
                settle.data.Add(unionPay);
                settle.data.Add(jcbCard);
                settle.data.Add(diners);
                settle.data.Add(master);
             
                try
                {
                    // The request carries only trace and extra; the totals above stay on this side
                    // and are not sent to the device.
                    PAXRequest1 pAXRequest1 = new PAXRequest1()
                    {
                        TraceNo = CUtil.GetBytes(TraceNumber.PadRight(12, '\0')),
                        ExtraSize = (ushort)extra.Length,
                        ExtraData = CUtil.GetBytes(extra.PadRight(64, '\0')),
                    };


                    

                    // The host settlement exchange uses codes 6020 and 6021; the totals computed
                    // above are returned only if it succeeds.
                    PAXResponse1 pAXResponse1 = dev.Send1(6020, pAXRequest1);



                    if (pAXResponse1.ResponseCode == 0)
                    {
                        byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);
                        PAXRequest2 pAXRequest = new PAXRequest2()
                        {
                            MsgType = 6021,
                            DataSize = (ushort)(bytes.Length),
                            Data = new byte[512]
                        };
                        Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);
                        PAXResponse2 pAXResponse2 = dev.Send2(6021, pAXRequest);
                        response.code = pAXResponse2.ResponseCode;
                        if (pAXResponse2.ResponseCode == 0)
                        {
                            // Date, merchant and terminal come from the device's final answer,
                            // while the amounts are the ones computed here.
                            settle.DateTime = CUtil.GetStr(pAXResponse2.DateTime);
                            settle.merchantId = CUtil.GetStr(pAXResponse2.MerchantID);
                            settle.terminalId = CUtil.GetStr(pAXResponse2.TerminalID);
                            response.data = settle;
                            response.message = "";

                        }
                        else
                        {
                            ResponseError responseError = new ResponseError()
                            {
                                responseCode = pAXResponse2.ResponseCode.ToString(),
                                dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                                terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                                merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                            };
                            response.data = responseError;
                            response.message = CUtil.GetStr(pAXResponse2.ErrorMessage);
                        }
                    }
                    else
                    {
                        // A first-leg failure returns the device error and resets the screen.
                        response = Error1(pAXResponse1);
                        DevScrReset();
                    }

                }
                catch (Exception ex)
                {
                    response = ErrorEx(ex);
                }
            }
            return Response2Json(response);

        }

        /// <summary>
        ///  Холболтоо шалгана уу
        ///0xF3 0xF1 Device
        ///0xF3 0xFB “6024” 0 PAXResponse1 PAXRequest2 1 514 Тоглоомнос пос руу
        ///0xF3 0x01   Device
        ///0x03 0xFB “6025” T1 PAXResponse2 PAXRequest2 256 514 Тоглоомноос картын дата авч пос руу явуулна
        ///0xF3 0xF2 Device
        /// </summary> 
        /// <returns></returns>
        public string Echo()
        {
            // Connection test: 6024 sends an empty request, the device data goes to the card host
            // and back, and 6025 returns the result.
            Response response = new Response();

            try
            {
                PAXRequest1 pAXRequest1;

                pAXRequest1 = new PAXRequest1()
                {

                };

                PAXResponse1 pAXResponse1 = dev.Send1(6024, pAXRequest1);

                if (pAXResponse1.ResponseCode == 0)
                {
                    // The echo data makes a full round trip through the card host, so success
                    // shows that both the device and the host answer.
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);
                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6025,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    PAXResponse2 pAXResponse2 = dev.Send2(6025, pAXRequest);


                    response.code = pAXResponse2.ResponseCode;

                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = CUtil.GetStr(pAXResponse2.Trace),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = CUtil.GetStr(pAXResponse2.Amount),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                            ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                            ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                            MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                            VatID = CUtil.GetStr(pAXResponse2.VatID),
                            ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),
                            BatchNo = CUtil.GetStr(pAXResponse2.BatchNo)
                        };

                        response.data = responsePurchase;
                        response.message = "";
                    }
                    else
                    {
                        ResponseError responseError = new ResponseError()
                        {
                            responseCode = pAXResponse2.ResponseCode.ToString(),
                            dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                            merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                        };
                        response.data = responseError;
                        response.message = CUtil.GetStr(pAXResponse2.ErrorMessage);
                    }
                }
                else
                {
                    //terminalId,merchantId,serialNo
                    response.code = pAXResponse1.ResponseCode;
                    // A first-leg failure reports the terminal, merchant and originator codes from
                    // the device instead of calling Error1, and does not reset the screen.
                    ResponseError responseError = new ResponseError()
                    {
                        terminalId = CUtil.GetStr(pAXResponse1.TerminalCode),
                        merchantId = CUtil.GetStr(pAXResponse1.MerchantCode),
                        serialNo = CUtil.GetStr(pAXResponse1.OrginatorNo)
                    };
                    response.data = responseError;
                    response.message = CUtil.GetStr(pAXResponse1.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        ///  Холболтоо шалгана уу
        ///0xF3 0xF1 Device
        /// 0xF3 0xFB “7200” 0 PAXResponse1 PAXRequest2 1 514 Тоглоомноос пос руу
        /// 0xF3 0x01   Device
        /// 0x03 0xFB “7201” T1 PAXResponse2 PAXRequest2 256 514 Тоглоомноос картын дата авч пос руу явуулна
        /// 0xF3 0xF2 Device
        /// </summary> 
        /// <returns></returns>
        public string EchoWithKey()
        {
            // Same round trip as Echo, but with codes 7200 and 7201 and a default-valued first
            // request.
            Response response = new Response();

            try
            {
                PAXResponse1 pAXResponse1 = dev.Send1(7200,default(PAXRequest1));

                if (pAXResponse1.ResponseCode == 0)
                {
                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);
                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 7201,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    PAXResponse2 pAXResponse2 = dev.Send2(7201, pAXRequest);


                    response.code = pAXResponse2.ResponseCode;

                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = CUtil.GetStr(pAXResponse2.Trace),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = CUtil.GetStr(pAXResponse2.Amount),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                            ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                            BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                            ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                            MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                            VatID = CUtil.GetStr(pAXResponse2.VatID),
                            ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                        };

                        response.data = responsePurchase;
                        response.message = "";
                    }
                    else
                    {
                        ResponseError responseError = new ResponseError()
                        {
                            responseCode = pAXResponse2.ResponseCode.ToString(),
                            dateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            terminalId = CUtil.GetStr(pAXResponse2.TerminalID),
                            merchantId = CUtil.GetStr(pAXResponse2.MerchantID)
                        };
                        response.data = responseError;
                        response.message = CUtil.GetStr(pAXResponse2.ErrorMessage);
                    }
                }
                else
                {
                    //terminalId,merchantId,serialNo
                    response.code = pAXResponse1.ResponseCode;
                    // A failure here also returns device identifiers with the error code and
                    // message.
                    ResponseError responseError = new ResponseError()
                    {
                        terminalId = CUtil.GetStr(pAXResponse1.TerminalCode),
                        merchantId = CUtil.GetStr(pAXResponse1.MerchantCode),
                        serialNo = CUtil.GetStr(pAXResponse1.OrginatorNo)
                    };
                    response.data = responseError;
                    response.message = CUtil.GetStr(pAXResponse1.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// Хамгийн сүүлд хийсэн гүйлгээ
        //    0xF3 0xFB “6026” T0 PAXReques2 PAXResponse2 0 6 Тоглоомноос пос руу
        /// </summary>
        /// <returns></returns>
        public string LastReceipt()
        {
            // Asks the device for its last transaction with code 6026 and an empty request. No
            // host is contacted.
            Response response = new Response();

            try
            {
                PAXResponse2 pAXResponse2 = dev.Send2(6026, default(PAXRequest2));
                response.code = pAXResponse2.ResponseCode;
                if (pAXResponse2.ResponseCode == 0)
                {
                    ResponsePurchase responsePurchase = new ResponsePurchase()
                    {
                        PAN = CUtil.GetStr(pAXResponse2.PAN),
                        CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                        Trace = CUtil.GetStr(pAXResponse2.Trace),
                        DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                        Amount = CUtil.GetStr(pAXResponse2.Amount),
                        Currency = CUtil.GetStr(pAXResponse2.Currency),
                        ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                        TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                        MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                        RRN = CUtil.GetStr(pAXResponse2.RRN),
                        ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                        BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                        ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                        MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                        VatID = CUtil.GetStr(pAXResponse2.VatID),
                        ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),
                    };

                    response.data = responsePurchase;
                    response.message = "";
                }
                else
                {
                    // Error2 carries the device message and PAN text.
                    response = Error2(pAXResponse2);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        public string ClearBatch(string extra)
        {
            // The extra text is not passed on; the parameterless overload does the work.
            return ClearBatch();
        }

        public string ClearBatch()
        {
            // Sends code 6028 with an empty request and returns the device's answer as a
            // purchase-shaped record.
            Response response = new Response();

            try
            {
                PAXResponse2 pAXResponse2 = dev.Send2(6028, default(PAXRequest2));
                response.code = pAXResponse2.ResponseCode;
                if (pAXResponse2.ResponseCode == 0)
                {
                    ResponsePurchase responsePurchase = new ResponsePurchase()
                    {
                        PAN = CUtil.GetStr(pAXResponse2.PAN),
                        CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                        Trace = CUtil.GetStr(pAXResponse2.Trace),
                        DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                        Amount = CUtil.GetStr(pAXResponse2.Amount),
                        Currency = CUtil.GetStr(pAXResponse2.Currency),
                        ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                        TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                        MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                        RRN = CUtil.GetStr(pAXResponse2.RRN),
                        ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                        BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                        ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                        MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                        VatID = CUtil.GetStr(pAXResponse2.VatID),
                        ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                    };

                    response.data = responsePurchase;
                    response.message = "";
                }
                else
                {
                    response = Error2(pAXResponse2);
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }


        /// <summary>
        /// PIN солих (зөвхөн картанд хадгалагдна.)
        /// 	0xF3 0xFB “6032” API
        /// </summary>
        /// <param name="TraceNumber"></param>
        /// <param name="extra"></param>
        /// <returns></returns>
        public string PinChangeOffline(string TraceNumber, string extra)
        {
            // Two legs, 6032 then 6033, with the same extra limit and NUL padding as the sale
            // requests.
            Response response = new Response();

            if (extra.Length > 64)
            {
                response.code = -1;
                response.message = "extra 64 с их байхгүй ";
                return Response2Json(response);
            }

            try
            {
                PAXRequest1 pAXRequest1 = new PAXRequest1()
                {
                    TraceNo = CUtil.GetBytes(TraceNumber.PadRight(12, '\0')),
                    ExtraSize = (ushort)extra.Length,
                    ExtraData = CUtil.GetBytes(extra.PadRight(64, '\0'))
                };
                // The device starts the PIN change and returns data for the card host.
                PAXResponse1 pAXResponse1 = dev.Send1(6032, pAXRequest1);
                if (pAXResponse1.ResponseCode == 0)
                {

                    byte[] bytes = card.Send(pAXResponse1.Data, pAXResponse1.DataSize);

                    PAXRequest2 pAXRequest = new PAXRequest2()
                    {
                        MsgType = 6033,
                        DataSize = (ushort)(bytes.Length),
                        Data = new byte[512]
                    };
                    Buffer.BlockCopy(bytes, 0, pAXRequest.Data, 0, bytes.Length);

                    // The host reply is handed back to finish the change on the card.
                    PAXResponse2 pAXResponse2 = dev.Send2(6033, pAXRequest);

                    response.code = pAXResponse2.ResponseCode;
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponsePurchase responsePurchase = new ResponsePurchase()
                        {
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = CUtil.GetStr(pAXResponse2.Trace),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = CUtil.GetStr(pAXResponse2.Amount),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                            ExpireDate = CUtil.GetStr(pAXResponse2.ExpireDate),
                            BatchNo = CUtil.GetStr(pAXResponse2.BatchNo),
                            ReqRefNo = CUtil.GetStr(pAXResponse2.ReqRefNo),
                            MobileNo = CUtil.GetStr(pAXResponse2.MobileNo),
                            VatID = CUtil.GetStr(pAXResponse2.VatID),
                            ExtraData = CUtil.GetStr(pAXResponse2.ExtraData),

                        };

                        response.data = responsePurchase;
                        response.message = "";
                    }
                    else
                    {
                        response = Error2(pAXResponse2);
                    }
                }
                else
                {
                    response = Error1(pAXResponse1);
                    // A first-leg failure is followed by a screen reset.
                    DevScrReset();
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// Пос төхөөрөмжийн тохируулагийг татаж авна DownloadProfile
        /// Профайл файлуудыг татаж авалгүй ном, кассын программ руу хариу өгөхөд DownloadProfile гэж дуудна(a.s.l)
        /// </summary>
        /// <returns></returns>
        public string DownloadProfile(bool isUploadFile2Device = true)
        {
            // Fetches the terminal profile through CTran.Excute2Nes, copies its settings into
            // option, and saves them. It can also push each included file to the device with
            // UploadProfile.
            Response response = new Response();
            // One row per profile file, holding its file name, upload code and message. Rows stay
            // null for files the profile did not include.
            object[,] uploads = new object[13, 3];
            try
            {
                // Requests the profile with the stored IpPos settings and the merchant and
                // terminal numbers. A non-zero code is returned as it came.
                response = CTran.Excute2Nes(option.IpPosUrl, option.IpPosCookie, option.IpPosCompany, option.IpPosOper, option.IpPosRole, option.CardHostMI, option.CardHostTN);

                if (response.code.Equals(0))
                {
                    ResponseProfile responseProfile = response.data as ResponseProfile;

                    if (responseProfile != null)
                    {
                        // Profile values replace the card host, the OTS key and URL (also pushed
                        // into the static OTSApi.CApi fields), the QR polling settings, the VAT
                        // credentials and the IpPos settings. All are saved before any file is
                        // touched.
                        option.CardHostIp = responseProfile.cardHostIp;
                        option.CardHostPort = OTSApi.Func.ToInt(responseProfile.cardHostPort);
                        OTSApi.CApi.gPbKA = option.OtsKey = responseProfile.qrHostPublicKey;
                        OTSApi.CApi.gUrlOts = option.OtsUrl = responseProfile.qrHostUrl;
                        option.QrCheckCount = OTSApi.Func.ToInt(responseProfile.qrCheckCount);
                        option.QrCheckInterval = OTSApi.Func.ToInt(responseProfile.qrCheckWaitSeconds);
                        option.QrTimeOut = OTSApi.Func.ToInt(responseProfile.qrDisplayTimeOut);
                        option.TalnevanVatPass = responseProfile.cardVatPassword;
                        option.TalnevanVatUrl = responseProfile.cardVatUrl;
                        option.TalnevanVatUser = responseProfile.cardVatUserName;

                        option.IpPosUrl = responseProfile.settingUrl;
                        option.IpPosRole = responseProfile.settingRole;
                        option.IpPosCookie = responseProfile.settingSession;
                        option.IpPosCompany = responseProfile.settingComp;
                        option.QrPayeeCode = responseProfile.payeeCode;
                        option.QrPosNo = responseProfile.posNo;
                        option.Save();

                        // Rebuilt so that later card calls use the host and port just received.
                        card = new CardHost(option.CardHostIp, option.CardHostPort, SSL);

                        if (isUploadFile2Device)
                        {
                            // binFile is only written to the working folder as binFile.bin; it is
                            // not sent to the device here.
                            if (!string.IsNullOrEmpty(responseProfile.binFile) && !string.IsNullOrEmpty(responseProfile.binFileName))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.binFile);
                                File.WriteAllBytes(CConst.GetWorkingFolder()+"\\binFile.bin" , fileBytes);
                            }

                            if (!string.IsNullOrEmpty(responseProfile.appFile) && !string.IsNullOrEmpty(responseProfile.appFileName))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.appFile);
                                // Each upload's outcome goes into its row. The response variable
                                // is overwritten each time, so a failed upload does not stop the
                                // rest.
                                response = Json2Response(UploadProfile(CConst.FILE_EMV_APPS, fileBytes));
                     
                                uploads[0, 0] = CConst.FILE_EMV_APPS;
                                uploads[0, 1] = response.code;
                                uploads[0, 2] = response.message;

                            }

                            if (!string.IsNullOrEmpty(responseProfile.keyFile) && !string.IsNullOrEmpty(responseProfile.keyFileName))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.keyFile);
                                response = Json2Response(UploadProfile(CConst.FILE_EMV_CAPK, fileBytes));
                      
                                uploads[1, 0] = CConst.FILE_EMV_CAPK;
                                uploads[1, 1] = response.code;
                                uploads[1, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.errMsgHostFile) && !string.IsNullOrEmpty(responseProfile.errMsgHostFileName))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.errMsgHostFile);
                                response = Json2Response(UploadProfile(CConst.FILE_ERR_HOST, fileBytes));
                              
                                uploads[2, 0] = CConst.FILE_ERR_HOST;
                                uploads[2, 1] = response.code;
                                uploads[2, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.curFile) && !string.IsNullOrEmpty(responseProfile.curFileName))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.curFile);
                                response = Json2Response(UploadProfile(CConst.FILE_CFG_CURR, fileBytes));
                                uploads[4, 0] = CConst.FILE_CFG_CURR;
                                uploads[4, 1] = response.code;
                                uploads[4, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.tranFile) && !string.IsNullOrEmpty(responseProfile.tranFileName))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.tranFile);
                                response = Json2Response(UploadProfile(CConst.FILE_CFG_TRAN, fileBytes));
                                uploads[5, 0] = CConst.FILE_CFG_TRAN;
                                uploads[5, 1] = response.code;
                                uploads[5, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.edcInfoFile) && !string.IsNullOrEmpty(responseProfile.edcInfoFileName))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.edcInfoFile);
                                // EdcInfo is both saved locally as EdcInfo.dat and uploaded to the
                                // device.
                                File.WriteAllBytes(CConst.GetWorkingFolder()+"\\EdcInfo.dat" , fileBytes);
                                response = Json2Response(UploadProfile(CConst.FILE_EDC_INFO, fileBytes));
                           
                                uploads[6, 0] = CConst.FILE_EDC_INFO;
                                uploads[6, 1] = response.code;
                                uploads[6, 2] = response.message;
                            }

                            // Picture files need only their content to be present; no file name is
                            // checked.
                            if (!string.IsNullOrEmpty(responseProfile.picLogoFile))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.picLogoFile);
                                response = Json2Response(UploadProfile(CConst.FILE_LOGO_PIC, fileBytes));
                                uploads[7, 0] = CConst.FILE_LOGO_PIC;
                                uploads[7, 1] = response.code;
                                uploads[7, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.picProcessingFile))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.picProcessingFile);
                                response = Json2Response(UploadProfile(CConst.FILE_PROCESSING_PIC, fileBytes));
                          
                                uploads[8, 0] = CConst.FILE_PROCESSING_PIC;
                                uploads[8, 1] = response.code;
                                uploads[8, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.picErrorFile))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.picErrorFile);
                                response = Json2Response(UploadProfile(CConst.FILE_ERROR_PIC, fileBytes));
                       
                                uploads[9, 0] = CConst.FILE_ERROR_PIC;
                                uploads[9, 1] = response.code;
                                uploads[9, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.picHeadInsertFile))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.picHeadInsertFile);
                                response = Json2Response(UploadProfile(CConst.FILE_HEAD1_PIC, fileBytes));
                             
                                uploads[10, 0] = CConst.FILE_HEAD1_PIC;
                                uploads[10, 1] = response.code;
                                uploads[10, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.picHeadMainFile))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.picHeadMainFile);
                                response = Json2Response(UploadProfile(CConst.FILE_HEADMAIN_PIC, fileBytes));
                               
                                uploads[11, 0] = CConst.FILE_HEADMAIN_PIC;
                                uploads[11, 1] = response.code;
                                uploads[11, 2] = response.message;
                            }

                            if (!string.IsNullOrEmpty(responseProfile.picHeadHolderFile))
                            {
                                byte[] fileBytes = Convert.FromBase64String(responseProfile.picHeadHolderFile);
                                response = Json2Response(UploadProfile(CConst.FILE_HEAD2_PIC, fileBytes));
                                
                                uploads[12, 0] = CConst.FILE_HEAD2_PIC;
                                uploads[12, 1] = response.code;
                                uploads[12, 2] = response.message;
                            }
                            // The overall result is code 0 "Successful" even if some uploads
                            // failed, so callers must inspect the rows.
                            response = new Response(0, "Successful", uploads);
                        }
                        else
                        {
                            // Without uploads, the whole profile object is returned; Response2Json
                            // leaves it out of the log.
                            response = new Response(0, "Successful", responseProfile);
                        }
                    }
                    else
                    {
                        // A success code with no profile payload is reported as code 1.
                        response = new Response(1, "Profile data is null!!!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Invalid base64 or a failing download lands here, which also resets the device
                // screen.
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }


        /// <summary>
        /// Sends EmvKey.dat with code 6056 as a 16-byte zero-padded name followed by the raw file.
        /// Unlike UploadProfile, it adds no digest and has no try block, so device exceptions reach
        /// the caller.
        /// </summary>
        public string uploadEmvKeyToPos()
        {

            string datSrc = "EmvKey.dat";
            string fileName = "EmvKey.dat";

            Response response = new Response();

            // The file is read from the current directory; a missing file returns code -1.
            if ( !File.Exists(datSrc) )
            {
                response.code = -1;
                response.message = "File not found";
                return Response2Json(response);
            }
            
            byte[] _buffer = File.ReadAllBytes(datSrc);
            using (MemoryStream tmpStream = new MemoryStream())
            {
                byte[] fileBuffer = Encoding.ASCII.GetBytes(fileName);
                tmpStream.Write(fileBuffer, 0, fileBuffer.Length);
                // Names of 16 bytes or more are written whole, so only shorter names are padded.
                // "EmvKey.dat" is 10 bytes and gets 6 zeros.
                if (fileBuffer.Length < 16)
                {//pad 16 bytes
                    byte[] pad = new byte[16 - fileBuffer.Length];
                    tmpStream.Write(pad, 0, pad.Length);
                }
                tmpStream.Write(_buffer, 0, _buffer.Length);

                // The raw reply bytes are mapped onto PAXResponse2 to read the result code.
                PAXResponse2 pAXResponse2 = (PAXResponse2)CUtil.ByteToStruct(dev.Send(6056, tmpStream.ToArray()), typeof(PAXResponse2));
                response.code = pAXResponse2.ResponseCode;
                if (pAXResponse2.ResponseCode == 0)
                {
                    ResponseClear responseClear = new ResponseClear();

                    response.data = responseClear;
                    response.message = String.Format("{0} файл амжиллтай шарж дууслаа.", fileName);
                }
                else
                {
                    response = Error2(pAXResponse2);
                    response.message = String.Format("{0} файл шархад алдаа гарлаа: {1}", fileName, response.message);

                }
            }

            return Response2Json(response);




        }


        /// <summary>
        /// Same framing and code as uploadEmvKeyToPos, for EmvAppList.dat. That name is 14 bytes,
        /// so 2 zero bytes follow it.
        /// </summary>
        public string uploadEmvAppListToPos()
        {

            string datSrc = "EmvAppList.dat";
            string fileName = "EmvAppList.dat";

            Response response = new Response();

            if (!File.Exists(datSrc))
            {
                response.code = -1;
                response.message = "File not found";
                return Response2Json(response);
            }
            byte[] _buffer = File.ReadAllBytes(datSrc);
            using (MemoryStream tmpStream = new MemoryStream())
            {
                byte[] fileBuffer = Encoding.ASCII.GetBytes(fileName);
                tmpStream.Write(fileBuffer, 0, fileBuffer.Length);
                if (fileBuffer.Length < 16)
                {//pad 16 bytes
                    byte[] pad = new byte[16 - fileBuffer.Length];
                    tmpStream.Write(pad, 0, pad.Length);
                }
                tmpStream.Write(_buffer, 0, _buffer.Length);

                // No try block surrounds this call, so a device failure throws to the caller.
                PAXResponse2 pAXResponse2 = (PAXResponse2)CUtil.ByteToStruct(dev.Send(6056, tmpStream.ToArray()), typeof(PAXResponse2));
                response.code = pAXResponse2.ResponseCode;
                if (pAXResponse2.ResponseCode == 0)
                {
                    ResponseClear responseClear = new ResponseClear();

                    response.data = responseClear;
                    response.message = String.Format("{0} файл амжиллтай шарж дууслаа.", fileName);
                }
                else
                {
                    response = Error2(pAXResponse2);
                    response.message = String.Format("{0} файл шархад алдаа гарлаа: {1}", fileName, response.message);

                }
            }

            return Response2Json(response);




        }

        /// <summary>
        /// 
        ///    0xF3 0xFB 0x6052 API fileName+data
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public string UploadProfile(string fileName, byte[] data)
        {
            // Builds the 6052 payload as the file name (zero-padded to 16 bytes when shorter),
            // then CUtil.Hash of the data, then the data itself, and reads the reply as a
            // PAXResponse2.
            Response response = new Response();

            try
            {
                using (MemoryStream tmpStream = new MemoryStream())
                {
                    byte[] fileBuffer = Encoding.ASCII.GetBytes(fileName);
                    tmpStream.Write(fileBuffer, 0, fileBuffer.Length);
                    if (fileBuffer.Length < 16)
                    {//pad 16 bytes
                        byte[] pad = new byte[16 - fileBuffer.Length];
                        tmpStream.Write(pad, 0, pad.Length);
                    }
                    // The digest is computed over the data alone, not the name, and is placed
                    // between the name and the content.
                    byte[] digest = CUtil.Hash(data);
                    tmpStream.Write(digest, 0, digest.Length);
                    tmpStream.Write(data, 0, data.Length);

                    PAXResponse2 pAXResponse2 = (PAXResponse2)CUtil.ByteToStruct(dev.Send(6052, tmpStream.ToArray()), typeof(PAXResponse2));
                    response.code = pAXResponse2.ResponseCode;
                    if (pAXResponse2.ResponseCode == 0)
                    {
                        ResponseClear responseClear = new ResponseClear();

                        response.data = responseClear;
                        response.message = string.Format("{0} файл амжиллтай шарж дууслаа.", fileName);
                    }
                    else
                    {
                        // On failure Error2 supplies the device message, which is then wrapped
                        // with the file name.
                        response = Error2(pAXResponse2);
                        response.message = string.Format("{0} файл шархад алдаа гарлаа: {1}", fileName, response.message);
                    }
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// 
        /// Төхөөрөмж дээр байгаа гүйлгээг уншуулна
        /// </summary>
        /// <returns></returns>  
        public string TranLog()
        {
            // Reads every transaction stored on the device and returns them as an array of
            // ResponseReceipt records.
            Response response = new Response();

            try
            {

                // Code 6034 with ten zero bytes returns all stored records back to back.
                byte[] pAXResponse2Bytes = dev.Send(6034, new byte[10]);
                // Each record occupies the struct size plus three bytes, and only the struct part
                // is copied. With a 100-byte struct, a 420-byte reply gives 4 records and the last
                // 8 bytes are ignored.
                int length = Marshal.SizeOf(typeof(PAXResponse2Lite));

                ResponseReceipt[] receiptArray = new ResponseReceipt[pAXResponse2Bytes.Length / (length + 3)];

                for (int index = 0; index < pAXResponse2Bytes.Length / (length + 3); index++)
                {
                    byte[] bytes = new byte[length + 3];
                    Array.Copy(pAXResponse2Bytes, index * (length + 3), bytes, 0, length);

                    PAXResponse2Lite pAXResponse2 = (PAXResponse2Lite)CUtil.ByteToStruct(bytes, typeof(PAXResponse2Lite));

                    // The first record with a non-zero code ends the read and reports that no
                    // transaction is available; records already parsed are discarded.
                    if (pAXResponse2.ResponseCode != 0)
                    {
                        response.code = pAXResponse2.ResponseCode;
                        response.message = "No transaction is available";
                        return Response2Json(response);
                    }
                    else
                    {
                        // Amount text has two implied decimals: "000000012345" becomes
                        // "0000000123.45", that is 123.45. An empty string gives 0, and a
                        // one-character string makes Substring throw, which ends in the catch.
                        string amount = CUtil.GetStr(pAXResponse2.Amount);

                        ResponseReceipt receipt = new ResponseReceipt()
                        {
                            TranType = pAXResponse2.TranType,
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            CardHolder = CUtil.GetStr(pAXResponse2.CardHolder),
                            Trace = uint.Parse(CUtil.GetStr(pAXResponse2.Trace)),
                            DateTime = CUtil.GetStr(pAXResponse2.DateTime),
                            Amount = string.IsNullOrEmpty(amount) ? 0 : decimal.Parse(string.Format("{0}.{1}", amount.Substring(0, amount.Length - 2), amount.Substring(amount.Length - 2, 2)), System.Globalization.CultureInfo.InvariantCulture),
                            Currency = CUtil.GetStr(pAXResponse2.Currency),
                            ApprovalCode = CUtil.GetStr(pAXResponse2.ApprovalCode),
                            TerminalID = CUtil.GetStr(pAXResponse2.TerminalID),
                            MerchantID = CUtil.GetStr(pAXResponse2.MerchantID),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                        };

                        receiptArray[index] = receipt;
                    }
                }

                // Success is reported only after every record has parsed with code 0.
                response.code = 0;
                response.data = receiptArray;

            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }

            return Response2Json(response);
        }


        /// <summary>
        /// Reads the device's settlement records with code 6070 and returns them as ResponseReceipt
        /// entries with type, PAN, amount and RRN. Settlement builds its totals from this result.
        /// </summary>
        public string settleTranLog()
        {
            Response response = new Response();

            try
            {

                byte[] pAXResponse2Bytes = dev.Send(6070, new byte[10]);
                // Records are spaced at the struct size plus two bytes; record i starts at i *
                // (length + 2), as the copy offset shows.
                int length = Marshal.SizeOf(typeof(settleResponse));

                ResponseReceipt[] receiptArray = new ResponseReceipt[pAXResponse2Bytes.Length / (length + 2)];
                // Writes a start entry to a dated Settle log in the working folder, whatever
                // flagLog holds.
                OTSApi.Func.WriteLog(CConst.GetWorkingFolder() + "\\Settle" + DateTime.Now.ToString("_yyyyMMdd") + ".log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": total txn:" +  receiptArray);

                for (int index = 0; index < pAXResponse2Bytes.Length / (length + 2); index++)
                {
                    byte[] bytes = new byte[length];
                    Array.Copy(pAXResponse2Bytes, index * length + index * 2, bytes, 0, length);

                    // Each slice is mapped onto settleResponse to read its code and fields.
                    settleResponse pAXResponse2 = (settleResponse)CUtil.ByteToStruct(bytes, typeof(settleResponse));

                    // The first non-zero record ends the read with "No transaction is available",
                    // so an empty log reaches Settlement as a failure.
                    if (pAXResponse2.ResponseCode != 0)
                    {
                        response.code = pAXResponse2.ResponseCode;
                        response.message = "No transaction is available";
                        return Response2Json(response);
                    }
                    else
                    {
                        // The same two-implied-decimals rule as TranLog: "000000050000" gives
                        // 500.00.
                        string amount = CUtil.GetStr(pAXResponse2.Amount);

                        ResponseReceipt receipt = new ResponseReceipt()
                        {
                            TranType = pAXResponse2.TranType,
                            PAN = CUtil.GetStr(pAXResponse2.PAN),
                            Amount = string.IsNullOrEmpty(amount) ? 0 : decimal.Parse(string.Format("{0}.{1}", amount.Substring(0, amount.Length - 2), amount.Substring(amount.Length - 2, 2)), System.Globalization.CultureInfo.InvariantCulture),
                            RRN = CUtil.GetStr(pAXResponse2.RRN),
                        };

                        receiptArray[index] = receipt;
                    }
                }
                response.code = 0;
                response.data = receiptArray;
                
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            // The JSON result is also logged to the Settle file, independent of flagLog.
            OTSApi.Func.WriteLog(CConst.GetWorkingFolder()+"\\Settle" + DateTime.Now.ToString("_yyyyMMdd") + ".log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": \njson:\n" +  Response2Json(response));

            return Response2Json(response);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="amount">Төлбөр төлөх дүн.</param>
        /// <param name="extra"></param>
        /// <param name="isOk">0-Төлбөр төлөгдсөн тэст хийх үед ашиглана. Дандаа 1 гэж дуудах</param>
        /// <returns></returns>
        public string PurchaseQR(decimal amount, string extra, bool isOk = false)
        {
            // Creates a QR payment, shows it on the device with code 7000, then polls both the
            // device and the payment service until the QR is paid, cancelled or the rounds run
            // out.
            Response response = new Response();
            // The trace number is 16 digits of local time: year, month, day, hour, minute, second
            // and hundredths.
            string traceNo = DateTime.Now.ToString("yyyyMMddHHmmssff");
            try
            {
                // Asks the QR service for a code in MNT with the stored payee, POS number,
                // description and color.
                OTSApi.MAPI.Response otsResponse = CTran.CreateQr(
                   traceNo,
                    option.QrPayeeCode,
                   option.QrPosNo,
                   amount,
                   option.TranDesc,
                   option.QrColor,
                   "MNT",
                   0,
                   "",
                   "",
                   "");
                // Only a "0" response code continues; any other code is returned with its
                // description.
                if (otsResponse.responseCode.Equals("0"))
                {

                    // Missing members in the service data are ignored rather than set to null.
                    ResponseQrPurchase data = JsonConvert.DeserializeObject<ResponseQrPurchase>(
                      otsResponse.responseData.ToString(),
                      new JsonSerializerSettings
                      {
                          NullValueHandling = NullValueHandling.Ignore
                      });
                    // Packet for code 7000: 1 timeout byte, 12 amount characters, 3 currency
                    // characters ("496"), then the QR image bytes, for a 16-byte header in total.
                    PAX7000 pAX7000 = new PAX7000()
                    {
                        TimeOut = CUtil.HexToByteArray(OTSApi.Func.DecToHex(option.QrTimeOut)),
                        Amount = CUtil.GetBytes(amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "").PadLeft(12, '0')),
                        Currency = CUtil.GetBytes("496"),
                        QrData = CUtil.String2Image(data.qr_image),
                    };

                    byte[] _buffer = new byte[16 + pAX7000.QrData.Length];
                    // Only the first byte of the converted timeout is copied into the packet.
                    System.Buffer.BlockCopy(pAX7000.TimeOut, 0, _buffer, 0, 1);
                    System.Buffer.BlockCopy(pAX7000.Amount, 0, _buffer, 1, 12);
                    System.Buffer.BlockCopy(pAX7000.Currency, 0, _buffer, 13, 3);
                    System.Buffer.BlockCopy(pAX7000.QrData, 0, _buffer, 16, pAX7000.QrData.Length);

                    //send data to pos
                    dev.Send(7000, _buffer);

                    // Polls up to QrCheckCount times. Each round makes two quick device-state
                    // checks and one full check, sleeping half of QrCheckInterval seconds before
                    // each of the first two.
                    for (int i = 0; i < option.QrCheckCount; i++)
                    {
                        // Integer division: an interval of 5 gives 2 * 1000 = 2000 ms per half,
                        // and an interval of 1 gives no wait at all.
                        Thread.Sleep(option.QrCheckInterval / 2 * 1000);
                        string rm = CheckQR(data.qr_code, extra, false, isOk, true);

                        // With checkState true, CheckQR returns "0" when the device reply starts
                        // with "1", "1" when it starts with "0", and JSON otherwise. "0" maps to
                        // code 55 below, and "1" means keep polling.
                        if (rm.Equals("0"))
                        {
                            response.code = 55;
                            break;
                        }
                        else if (!rm.Equals("1"))
                        {//signed ? cancel : error / code!=0
                            // Any JSON answer ends polling with the parsed result, whatever its
                            // code.
                            response = Json2Response(rm);
                            break;
                        }

                        Thread.Sleep(option.QrCheckInterval / 2 * 1000);
                        rm = CheckQR(data.qr_code, extra, false, isOk, true);
                        if (rm.Equals("0"))
                        {
                            response.code = 55;
                            break;
                        }
                        else if (!rm.Equals("1"))
                        {//signed ? cancel : error / code!=0 
                            response = Json2Response(rm);
                            break;
                        }

                        //последняя итерация цикла
                        rm = CheckQR(data.qr_code, extra, (i == option.QrCheckCount - 1), isOk, false);
                        response = Json2Response(rm);

                        // Code 0 is a paid QR, and code 1 comes from CheckQR's default or an
                        // exception; both stop polling. Any other code keeps the QR data and
                        // continues.
                        if (response.code == 0 || response.code == 1)
                            break;

                        response.data = data;
                    }

                    // Maps the final state. Code 0 merges the payment data with the QR data, 55
                    // and 1 report cancellation, 60001983 merges when data exists, and anything
                    // else, including running out of rounds, returns 7001 with the QR data for a
                    // manual check.
                    switch (response.code)
                    {
                        case 0:
                            string qrJson = JsonConvert.SerializeObject(data, Formatting.None,
                            new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            });

                            string resultJson = JsonConvert.SerializeObject(response.data, Formatting.None,
                                new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Ignore
                                });

                            // Splices the QR object into the serialized result by dropping its
                            // closing brace: {"a":1} becomes {"a":1, "qrData": {...}}. This needs
                            // response.data to serialize as a JSON object.
                            resultJson = resultJson.Substring(0, resultJson.Length - 1) + ", \"qrData\": " + qrJson + "}";

                            JObject result = JObject.Parse(resultJson);

                            response = new Response(OTSApi.Func.ToInt(response.code), response.message, result);
                            return Response2Json(response);

                        // Code 55 returns the QR data so that the caller still has the code it
                        // showed.
                        case 55: return Response2Json(new Response(55, "QR цуцлав.", data));
                        // Code 1 is reported to the caller as 97.
                        case 1: return Response2Json(new Response(97, "QR цуцлагдлаа."));
                        case 60001983:

                            string qrJson2 = JsonConvert.SerializeObject(data, Formatting.None,
                            new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            });

                            string resultJson2;
                            if (response.data != null)
                            {
                                resultJson2 = JsonConvert.SerializeObject(response.data, Formatting.None,
                                new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Ignore
                                });

                                resultJson2 = resultJson2.Substring(0, resultJson2.Length - 1) + ", \"qrData\": " + qrJson2 + "}";
                            }
                            else
                            {
                                // Without payment data, the QR object alone becomes the result.
                                resultJson2 = qrJson2;
                            }

                            JObject result2 = JObject.Parse(resultJson2);

                            response = new Response(OTSApi.Func.ToInt(response.code), response.message, result2);
                            return Response2Json(response);
                        default: return Response2Json(new Response(7001, "Гүйлгээний хариу хүлээх хугацаа дууссан тул та төлбөр төлөгсдсөн эсхийг гараар шалгана уу?", data));
                    }
                }
                // Reached only when QR creation did not return "0".
                response = new Response(OTSApi.Func.ToInt(otsResponse.responseCode), otsResponse.responseDesc);
            }
            catch (Exception ex)
            {
                // Passing false skips the device screen reset.
                response = ErrorEx(ex, false);
            }
            return Response2Json(response);

        }


        /// <summary>
        /// Caller-facing check. It tells the device with code "2" and always returns the JSON
        /// result, never the bare "0" or "1".
        /// </summary>
        public string CheckQR(string qrCode, string extra, bool isOk = false)
        {
            return CheckQR(qrCode, extra, true, isOk, false);
        }
        //EVTEVEX send to Ipos "callDev" if need and send state to OTS "checkStete" to send state info to ots
        /// <summary>
        /// 
        /// </summary>
        /// <param name="qrCode"></param>
        /// <param name="extra"></param>
        /// <param name="callDev"></param>
        /// <param name="isOk">0-Төлбөр төлөгдсөн тэст хийх үед ашиглана. Дандаа 1 гэж дуудах</param>
        /// <param name="checkState"></param>
        /// <returns></returns>
        public string CheckQR(string qrCode, string extra, bool callDev, bool isOk = false, bool checkState = false)
        {//QrSign
            // Default result when no OTS answer arrives: code 1 with message "255".
            Response response = new Response(1, "255");
            OTSApi.MAPI.Response otsResponse = null;

            try
            {
                // Queries the QR payment state in check mode for the stored payee and POS number.
                otsResponse = CTran.CheckQr(
                   option.QrPayeeCode,
                   option.QrPosNo,
                   qrCode,
                   (int)CConst.e3065Mode.eCheck,
                   1,
                   "",
                   "",
                   "");
                // The device is contacted when callDev is set, when the payment succeeded, or
                // whenever checkState is set.
                if ((callDev || otsResponse.responseCode.Equals("0")) | checkState)
                {
                    PAX7001 message = new PAX7001();//mobileNo + " " + VatID
                    //if success
                    if (otsResponse.responseCode.Equals("0"))
                    {//success
                        message.Code = CUtil.GetBytes("0");
                        // Success sends "mobile;VatID", with eight spaces standing in for an empty
                        // part, for example "88001122;        ".
                        message.Data = CUtil.GetBytes((string.IsNullOrEmpty(otsResponse.mobileNo) ? "        " : otsResponse.mobileNo) + ";" + (string.IsNullOrEmpty(otsResponse.VatID) ? "        " : otsResponse.VatID));
                    }
                    else
                    {
                        message.Code = CUtil.GetBytes("1");
                        // Failure sends the OTS description after converting it with Cyr2Lat.
                        string st = OTSApi.Func.Cyr2Lat(otsResponse.responseDesc);
                        message.Data = CUtil.GetBytes(st);
                    }

                    // isOk replaces the OTS answer with fixed literal values and a success
                    // message, whatever the real payment state.
                    if (isOk)
                    {
                        otsResponse = new OTSApi.MAPI.Response()
                        {
                            responseCode = "0",
                            responseDesc = "Төлбөр амжилттай",
                            traceNo = DateTime.Now.ToString("yyyyMMddHHmmssff"),
                            refNo = "1730",
                            tranDate = DateTime.Now.ToString("yyyy.MM.dd"),
                            tranAmount = "999.99",
                            mobileNo = "99112233",
                            VatID = "87654321"
                        };
                        message.Code = CUtil.GetBytes("0");
                        message.Data = CUtil.GetBytes("99112233;87654321");
                    }

                    // Later assignments win: callDev forces code "2" over the success or failure
                    // code.
                    if (callDev)
                    {
                        //Холболтоо шалгах хэсэг
                        message.Code = CUtil.GetBytes("2");
                    }
                    // Code "3" is applied only to state checks whose OTS code is 41601026.
                    if (checkState & !callDev & otsResponse.responseCode.Equals("41601026"))
                    {
                        message.Code = CUtil.GetBytes("3");
                    }

                    // The frame holds one code byte and at most ten data bytes, so
                    // "12345678;87654321" is cut to "12345678;8", giving an 11-byte buffer.
                    byte[] bufferSend = new byte[message.Code.Length + (message.Data.Length > 10 ? 10 : message.Data.Length)];
                    Buffer.BlockCopy(message.Code, 0, bufferSend, 0, 1);
                    Buffer.BlockCopy(message.Data, 0, bufferSend, 1, message.Data.Length > 10 ? 10 : message.Data.Length);

                    //send data to pos
                    byte[] QrSign = dev.Send(7001, bufferSend);

                    // A null reply skips all reply handling, and the OTS result is returned.
                    if (QrSign != null)
                    {
                        string sr = CUtil.GetStr(QrSign);
                        // For state checks the first character of the device reply decides: "1"
                        // returns "0", and "0" returns "1". The finally block still runs but
                        // cannot change that return value.
                        if (!string.IsNullOrEmpty(sr) && sr.Substring(0, 1).Equals("1"))
                        {
                            if (checkState)
                            {
                                return "0";
                            }
                        }
                        if (!string.IsNullOrEmpty(sr) && sr.Substring(0, 1).Equals("0"))
                        {
                            if (checkState)
                            {
                                return "1";
                            }
                        }
                        // Outside state checks, a "0" reply may carry "mobile;VatID" entered on
                        // the device. With GetVatpsUserDev on, each part that parses to a positive
                        // number replaces the OTS value.
                        if (!string.IsNullOrEmpty(sr) && sr.Substring(0, 1).Equals("0") && option.GetVatpsUserDev)
                        {
                            string vatData = sr.Substring(1, sr.Length - 1);
                            if (!string.IsNullOrEmpty(vatData) && vatData.Contains(";"))
                            {

                                string[] vatSub = vatData.Split(';');
                                if (!string.IsNullOrEmpty(vatSub[0]) && OTSApi.Func.ToInt(vatSub[0]) > 0)
                                {
                                    otsResponse.mobileNo = vatSub[0].ToString();
                                }
                                if (!string.IsNullOrEmpty(vatSub[1]) && OTSApi.Func.ToInt(vatSub[1]) > 0)
                                {
                                    otsResponse.VatID = vatSub[1].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex, false);
            }
            finally
            {
                // Runs on every path. When an OTS answer exists it becomes the response,
                // overriding an exception result; code "0" carries the full answer as data, all
                // other codes only code and description.
                if (otsResponse != null)
                {
                    switch (otsResponse.responseCode)
                    {
                        case "0": response = new Response(OTSApi.Func.ToInt(otsResponse.responseCode), otsResponse.responseDesc, otsResponse); break;
                        case "41601026":
                        case "41601029":
                        case "10011":
                        default:
                            response = new Response(OTSApi.Func.ToInt(otsResponse.responseCode), otsResponse.responseDesc);
                            break;
                    }
                }
            }

            return Response2Json(response);
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="rrn"></param>
        /// <param name="mobileNo"></param>
        /// <param name="VatID"></param>
        /// <param name="vatQrData"></param>
        /// <param name="htmlSlip"></param>
        /// <param name="extra"></param>
        /// <param name="flag">1 - OTS VATPS API, 2 - card VATPS API</param>
        /// <returns></returns>
        public string RegisterPurchase(string rrn, string mobileNo, string VatID, string vatQrData, string htmlSlip, string extra, int flag)
        {
            // Registers a finished purchase for VAT through one of two services chosen by flag,
            // and returns a ResponseVatps with the service's code, message and email details.
            Response response = new Response();
            ResponseVatps vatps = null;
            try
            {
                // flag 1 registers through CTran.RegisterVatps2MOST. responseData may arrive as
                // ResponseVatOts or as a JObject, and both are converted; for any other shape
                // vatps stays null.
                if (flag.Equals(1))
                {
                    OTSApi.MAPI.Response resMonpay = CTran.RegisterVatps2MOST(
                        rrn,
                        mobileNo,
                        VatID,
                        vatQrData,
                        htmlSlip,
                        extra,
                        0,
                        "",
                        "",
                        "");

                    if (resMonpay.responseCode.Equals("0"))
                    {
                        ResponseVatOts vatOts = new ResponseVatOts();
                        if (resMonpay.responseData != null)
                        {
                            if (resMonpay.responseData.GetType().Equals(typeof(ResponseVatOts)))
                            {
                                vatOts = resMonpay.responseData as ResponseVatOts;

                            }
                            else if (resMonpay.responseData.GetType().Equals(typeof(JObject)))
                            {
                                JObject jsonObj = (JObject)resMonpay.responseData;
                                if (jsonObj != null)
                                    vatOts = jsonObj.ToObject<ResponseVatOts>();

                            }
                            if (vatOts != null)
                                vatps = new ResponseVatps()
                                {
                                    rrn = rrn,
                                    code = vatOts.code,
                                    msg = vatOts.msg,
                                    email = vatOts.email,
                                    isSendEmail = OTSApi.Func.ToInt(vatOts.isSendEmail)
                                };

                        }

                    }
                    // The OTS code and description are returned even when no VAT data was parsed.
                    response = new Response(OTSApi.Func.ToInt(resMonpay.responseCode), resMonpay.responseDesc, vatps);
                }
                else if (flag.Equals(2))
                {
                    // flag 2 uses the stored VAT credentials and URL with
                    // CTran.RegisterVatps2TALNEVAN, and the service's numeric code becomes the
                    // response code.
                    ResponseVatTalnevan vatTalnevan = CTran.RegisterVatps2TALNEVAN(new RequestVatTalnevan()
                    {
                        username = option.TalnevanVatUser,
                        password = option.TalnevanVatPass,
                        rrn = rrn,
                        mobileno = mobileNo,
                        VatID = VatID,
                        qrdata = vatQrData,
                        htmldata = htmlSlip,
                        extra = extra
                    }, option.TalnevanVatUrl);
                    vatps = new ResponseVatps()
                    {
                        rrn = rrn,
                        code = OTSApi.Func.ToStr(vatTalnevan.code),
                        msg = vatTalnevan.msg,
                        email = vatTalnevan.email,
                        isSendEmail = vatTalnevan.issendmail
                    };

                    response = new Response(vatTalnevan.code, vatTalnevan.msg, vatps);
                }
                else
                {
                    // Any other flag is rejected with code 9.
                    response = new Response(9, "Бүртгэлийн флаг = " + flag.ToString() + " буруу байна.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either service are logged and reset the device screen.
                response = ErrorEx(ex);
            }

            return Response2Json(response);
        }

        /// <summary>
        /// Same call as flag 2 of RegisterPurchase, but with the credentials and URL passed in.
        /// There is no try block, so failures reach the caller.
        /// </summary>
        public string RegisterVat2TalnevanTest(string username, string pswd, string rrn, string mobileNo, string VatID, string vatQrData, string htmlSlip, string extra, string vatApiUrl)
        {
            Response response = new Response();
            ResponseVatps vatps = null;

            ResponseVatTalnevan vatTalnevan = CTran.RegisterVatps2TALNEVAN(new RequestVatTalnevan()
            {
                username = username,
                password = pswd,
                rrn = rrn,
                mobileno = mobileNo,
                VatID = VatID,
                qrdata = vatQrData,
                htmldata = htmlSlip,
                extra = extra
            }, vatApiUrl);
            vatps = new ResponseVatps()
            {
                rrn = rrn,
                code = OTSApi.Func.ToStr(vatTalnevan.code),
                msg = vatTalnevan.msg,
                email = vatTalnevan.email,
                isSendEmail = vatTalnevan.issendmail
            };

            response = new Response(vatTalnevan.code, vatTalnevan.msg, vatps);

            return Response2Json(response);
        }

        #endregion





        /// <summary>
        ///  Package Payload Encrypt
        /// </summary>
        /// <param name="plain"></param>
        /// <returns></returns>
        public byte[] Encrypt(byte[] plain)
        {
            byte[] key = System.Text.Encoding.ASCII.GetBytes("YOUR_AES_256_KEY_32_BYTES_HERE!!");

            // The output is a two-byte length prefix followed by the encrypted 16-byte blocks. The
            // buffer size is CUtil.CipherSize of the input plus the prefix.
            byte[] ciphers = new byte[CUtil.CipherSize(plain.Length) + 2];
            // The plain length is stored as a UInt16 in the machine's byte order.
            System.Array.Copy(BitConverter.GetBytes((UInt16)plain.Length), ciphers, 2);
            for (int i = 0; i < plain.Length; i += 16)
            {
                byte[] tmpPlain = new byte[16];
                // The last block is zero-padded: 20 bytes give one full block at offset 2 and a
                // second block of 4 data bytes and 12 zeros at offset 18.
                System.Array.Copy(plain, i, tmpPlain, 0, (i + 16 > plain.Length) ? (plain.Length - i) : 16);
                byte[] tmpCipher = CUtil.AESEncrypt(tmpPlain, key);
                System.Array.Copy(tmpCipher, 0, ciphers, 2 + i, tmpCipher.Length);
            }
            return ciphers;
        }

        public byte[] Decrypt(byte[] cipher, int size)
        {
            byte[] key = System.Text.Encoding.ASCII.GetBytes("YOUR_KEY_16BYTES");

            // size must be a multiple of 16, and cipher must hold at least size bytes, otherwise
            // the block copies throw. The output keeps any padding zeros, and no length prefix is
            // read here.
            byte[] plains = new byte[size];
            for (int i = 0; i < size; i += 16)
            {
                byte[] tmpCipher = new byte[16];
                System.Array.Copy(cipher, i, tmpCipher, 0, 16);
                System.Array.Copy(CUtil.AESDecrypt(tmpCipher, key), 0, plains, i, 16);
            }
            return plains;
        }


        /// <summary>
        /// Sends device code 0 with an empty request and ignores every failure, so it can run
        /// inside error paths without replacing the original error.
        /// </summary>
        private void DevScrReset()
        {
            try
            {
                dev.Send1(0, default(PAXRequest1));
            }
            catch (System.Exception ex)
            {
                ex.ToString();//just catch
            }
        }

        /// <summary>
        /// Same device call as DevScrReset, but it reports the outcome: on success the device's
        /// data text is the message.
        /// </summary>
        public string Reset()
        {
            Response response = new Response();

            try
            {
                PAXResponse1 res1 = dev.Send1(0, default(PAXRequest1));
                if (res1.ResponseCode == 0)
                {//success
                    response.message = CUtil.GetStr(res1.Data); ;
                }
                else
                    response = Error1(res1);
            }
            catch (Exception ex)
            {
                response = ErrorEx(ex);
            }
            return Response2Json(response);
        }

        /// <summary>
        /// Returns a fixed string and touches no device.
        /// </summary>
        public string demo()
        {
            return "Hi baby! I'm demo()";
        }

        #region Utilities







        /// <summary>
        /// Parses a JSON string produced by Response2Json back into a Response. Settlement and
        /// DownloadProfile use it to read results of other methods of this class.
        /// </summary>
        private static Response Json2Response(string json)
        {
            return JsonConvert.DeserializeObject<Response>(json, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Serializes without null members, then, when flagLog is on, logs the text to
        /// MainRes_yyyyMMdd.log for code 0 or to MainResError_yyyyMMdd.log otherwise. A
        /// ResponseProfile payload is reduced to code and message in the log only.
        /// </summary>
        private static string Response2Json(Response response)
        {
            string resStr = JsonConvert.SerializeObject(response, Formatting.None,
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            string logStr = resStr;
            // Profile data holds base64 files and settings, so only the code and message are
            // logged.
            if (response.data is ResponseProfile)
                logStr = JsonConvert.SerializeObject(new Response(response.code, response.message), Formatting.None,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

            if (response.code == 0)
            {
                if (flagLog == true)
                    OTSApi.Func.WriteLog(CConst.GetWorkingFolder() + "\\MainRes" + DateTime.Now.ToString("_yyyyMMdd") + ".log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + logStr);
            }
            else
            {
                if (flagLog == true)
                    OTSApi.Func.WriteLog(CConst.GetWorkingFolder() + "\\MainResError" + DateTime.Now.ToString("_yyyyMMdd") + ".log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + logStr);
            }

            // The caller always gets the full text, including profile data.
            return resStr;
        }
        /// <summary>
        /// Turns a first-leg device failure into code plus message.
        /// </summary>
        private static Response Error1(PAXResponse1 response)
        {
            return new Response(response.ResponseCode, CUtil.GetStr(response.ErrorMessage));
        }
        /// <summary>
        /// Also attaches the PAN text as data, so card declines keep the card number visible to the
        /// caller.
        /// </summary>
        private static Response Error2(PAXResponse2 response)
        {
            return new Response(response.ResponseCode, CUtil.GetStr(response.ErrorMessage), CUtil.GetStr(response.PAN));
        }
        /// <summary>
        /// The posPayment second-leg version of Error2, with the same code, message and PAN.
        /// </summary>
        private static Response ErrorPosPayment2(posPaymentResponse2 response)
        {
            return new Response(response.ResponseCode, CUtil.GetStr(response.ErrorMessage), CUtil.GetStr(response.PAN));
        }
        /// <summary>
        /// The posPayment first-leg version of Error1.
        /// </summary>
        private static Response ErrorPosPayment1(posPaymentResponse1 response)
        {
            return new Response(response.ResponseCode, CUtil.GetStr(response.ErrorMessage));
        }
        /// <summary>
        /// Logs the full exception text to Exception_Error_yyyyMMdd.log when flagLog is on, resets
        /// the device screen unless told not to, and returns code 1 with the exception message.
        /// </summary>
        private Response ErrorEx(Exception ex, bool withDevScrReset = true)
        {
            if (flagLog == true)
                OTSApi.Func.WriteLog(CConst.GetWorkingFolder() + "\\Exception_Error" + DateTime.Now.ToString("_yyyyMMdd") + ".log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + ex.ToString());

            if (withDevScrReset)
                DevScrReset();

            return new Response(1, ex.Message);
        }


        #endregion
    }

}
