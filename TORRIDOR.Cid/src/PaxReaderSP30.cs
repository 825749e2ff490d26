/*
 * Drives a serial-port card terminal through a request/response protocol: each public operation
 * claims the reader, opens the port, sends one framed command, waits for the framed reply, and
 * closes the port again. Outgoing frames are an 8-byte header followed by a payload. Replies
 * arrive through the DataReceived event into a shared byte queue that SerialSendRead polls until a
 * 14-byte response header and its payload have arrived. The shared field err carries the most
 * recent result code. The _busy flag makes the public operations mutually exclusive, so a
 * second concurrent call gets ErrBusy instead of sharing the port.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Text;

namespace TORRIDOR.Cid
{
    public class PaxReaderSP30 : ICidReader, IDisposable
    {
        /// <summary>
        /// Result codes returned as uint alongside whatever errno the device itself reports, which
        /// SerialSendRead passes through unchanged (for example 1, which the read methods map to
        /// ErrNoCard).
        /// </summary>
        private const uint NoError = 0;
        private const uint ErrNotOpen = 6;
        private const uint ErrFatal = 0x80100001;
        private const uint ErrConfig = 0x80100003;
        private const uint ErrTimeOut = 0x8010000A;
        private const uint ErrBusy = 0x8010000B;
        private const uint ErrPortInUse = 0x80100010;
        private const uint ErrPortFailed = 0x80100017;
        private const uint ErrDuplicate = 0x8010001B;
        private const uint ErrNoCard = 0x80100069;

        /// <summary>
        /// Request header written before every payload; with Pack = 1 its four Int16 fields marshal
        /// to exactly 8 bytes, and size holds only the payload length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class StructHeader
        {
            public Int16 size;
            public Int16 type;
            public Int16 command;
            public Int16 traceno;
        }

        /// <summary>
        /// Response header decoded from the first 14 bytes of each reply (four Int16, one Int32,
        /// two bytes, packed); size is the payload length that follows it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class StructResp
        {
            public Int16 size;
            public Int16 type;
            public Int16 command;
            public Int16 traceno;
            public Int32 errno;
            public byte sw1;
            public byte sw2;
        }

        /// <summary>
        /// Written by Connect, SerialSendRead and most public methods, so LastError reflects
        /// whichever of these ran last, including raw device errno values.
        /// </summary>
        private uint err;
        private States _state;
        private string _parameter;
        private bool _enablefilelog;
        /// <summary>
        /// Busy flag: 0 means free. Each public operation claims it with CompareExchange(1, 0) and
        /// resets it to 0 when done.
        /// </summary>
        private int _busy;

        public uint LastError { get { return err; } }
        public States State { get { return _state; } }
        public string ReaderName { get { return _readername; } set { _readername = value; } }
        public string Parameter { get { return _parameter; } }
        /// <summary>
        /// Only 1 to 179 seconds are kept; 0, negative values and 180 or more become 5. SettingsSet
        /// sets it through this setter too.
        /// </summary>
        public int ReceiveTimeoutSeconds { get { return _receivetimeout; } set { _receivetimeout = ((value > 0) && (value < 180)) ? value : 5; } }
        public bool EnableFileLog { get { return _enablefilelog; } set { _enablefilelog = value; } }
        /// <summary>
        /// True only while no operation holds the busy flag.
        /// </summary>
        public bool IsReady { get { return _busy == 0; } }

        #region eid reader stuff
        /// <summary>
        /// Text fields filled by ReadText in the order they appear in the card reply; the
        /// properties below pick them by position and fall back to "" or DateTime.MinValue when the
        /// list is too short.
        /// </summary>
        List<string> values = new List<string>();
        public string RegisterNo { get { return ((values != null) && (values.Count > 0)) ? values[0] : ""; } }
        public DateTime BirthDate { get { return ((values != null) && (values.Count > 1)) ? Native.ToDateTime(values[1]) : DateTime.MinValue; } }
        public string Sex { get { return ((values != null) && (values.Count > 2)) ? values[2] : ""; } }
        public string GivenName { get { return ((values != null) && (values.Count > 3)) ? values[3] : ""; } }
        public string Surname { get { return ((values != null) && (values.Count > 4)) ? values[4] : ""; } }
        public string FamilyName { get { return ((values != null) && (values.Count > 5)) ? values[5] : ""; } }
        public DateTime ExpiryDate { get { return ((values != null) && (values.Count > 6)) ? Native.ToDateTime(values[6]) : DateTime.MinValue; } }
        public DateTime IssueDate { get { return ((values != null) && (values.Count > 7)) ? Native.ToDateTime(values[7]) : DateTime.MinValue; } }
        /// <summary>
        /// Positions 8 and 9 are read by ReadText but have no property.
        /// </summary>
        public string CardNo1 { get { return ((values != null) && (values.Count > 10)) ? values[10] : ""; } }
        public string CardNo2 { get { return ((values != null) && (values.Count > 11)) ? values[11] : ""; } }
        public string Address { get { return ((values != null) && (values.Count > 12)) ? values[12] : ""; } }

        /// <summary>
        /// Raw photo bytes from the last ReadPicture, replaced even when that call fails.
        /// </summary>
        byte[] _picturedata;
        public byte[] PictureData { get { return _picturedata; } }
        #endregion
        /// <summary>
        /// Folder that receives the log file; stays "C:" unless the constructor finds the
        /// assembly's folder.
        /// </summary>
        string _workingfolder = "C:";
        /// <summary>
        /// Filled by DataReceived on the serial event thread and drained by SerialSendRead on the
        /// caller's thread.
        /// </summary>
        ByteArray _queue = new ByteArray();
        IntPtr hContext = IntPtr.Zero;
        IntPtr hCard = IntPtr.Zero;

        string portname = "";
        int baudrate = 115200;

        string _readername = "PAX Reader SP30";
        int _receivetimeout = 30;

        /// <summary>
        /// Takes the directory of the assembly path on any platform, e.g. "D:\app\x.dll" gives
        /// "D:\app"; any exception keeps the default.
        /// </summary>
        public PaxReaderSP30()
        {
            try
            {
                string assemblyLocation = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(assemblyLocation))
                    _workingfolder = assemblyLocation;
            }
            catch { }
        }

        /// <summary>
        /// Closes the port if the object is collected while it is still open.
        /// </summary>
        ~PaxReaderSP30()
        {
            Dispose();
        }

        /// <summary>
        /// Opens a new SerialPort for the configured name and baud rate and returns the resulting
        /// code, which is also stored in err.
        /// </summary>
        private uint Connect()
        {
            // Nothing is configured until SettingsSet supplies a port name and a positive baud
            // rate.
            if ((portname == "") || (baudrate <= 0))
                return ErrConfig;

            if ((port != null) && (port.IsOpen))
            {
                if (_enablefilelog)
                    FileLog("CONN", "Port duplicate open");
                return ErrDuplicate;
            }

            // Drops bytes left over from an earlier session so they cannot be taken as the start
            // of the next reply.
            _queue.Clear();

            port = new SerialPort();
            port.ReadTimeout = 1000;    // milisecond
            port.WriteTimeout = 1000;   // milisecond
            port.DataReceived -= new SerialDataReceivedEventHandler(DataReceived);
            // Every byte the port receives from now on is appended to _queue by DataReceived.
            port.DataReceived += new SerialDataReceivedEventHandler(DataReceived);

            if ((portname != "") && (baudrate > 0))
            {
                // Access denied is retried: attempts 1 and 2 close the port, sleep 500 ms and
                // loop; a third failure gives ErrPortInUse after about one second. Any other
                // exception ends the loop at once with ErrPortFailed.
                int attempt = 0;
                while (true)
                {
                    try
                    {
                        attempt++;
                        port.PortName = portname;
                        port.BaudRate = baudrate;
                        port.Open();

                        err = NoError;
                        if (_enablefilelog)
                            FileLog("CONN", "Connected.");
                    }
                    catch (UnauthorizedAccessException exc)
                    {
                        if (attempt < 3)
                        {
                            port.Close();
                            System.Threading.Thread.Sleep(500);
                            continue;
                        }
                        else
                        {
                            if (_enablefilelog)
                                FileLog("CONN", string.Format("attempt={0} port={1} baudrate={2} \r\n{3}", attempt, portname, baudrate, exc.ToString()));
                            err = ErrPortInUse;
                        }
                    }
                    catch (Exception exc)
                    {
                        if (_enablefilelog)
                            FileLog("CONN", string.Format("port={0} baudrate={1} \r\n{2}", portname, baudrate, exc.ToString()));

                        err = ErrPortFailed;
                    }
                    break;
                }
            }

            return err;
        }

        /// <summary>
        /// Always returns NoError; exceptions raised while closing are swallowed, so callers may
        /// call it on a port that is already closed.
        /// </summary>
        private uint Disconnect()
        {
            try
            {
                if ((port != null) && (port.IsOpen))
                {
                    // Unsubscribing before Close stops DataReceived from adding bytes after the
                    // queue has been cleared.
                    port.DataReceived -= new SerialDataReceivedEventHandler(DataReceived);
                    port.Close();

                    // The 200 ms pause lets any event already in flight finish before the queue is
                    // emptied.
                    System.Threading.Thread.Sleep(200);
                    _queue.Clear();

                    if (_enablefilelog)
                        FileLog("CONN", "Disconnected.");
                }
            }
            catch { }

            return NoError;
        }

        /// <summary>
        /// Wraps an APDU-style request as the payload of command 1000: four bytes from ClaInsP1P2,
        /// then either the lcdata length and the data, or the expected length le alone. On success,
        /// le is set to the reply length.
        /// </summary>
        private uint Transmit(byte[] ClaInsP1P2, byte[] lcdata, ref int le, out byte[] ledata, out int sw1, out int sw2)
        {
            byte[] data = null;
            int ASW1 = 0;
            int ASW2 = 0;

            byte[] sendbuff = null;
            if ((lcdata != null) && (lcdata.Length > 0))
            {
                // With 3 bytes of lcdata the buffer is 8 bytes: the four header bytes, a length
                // byte of 3, then the data.
                sendbuff = new byte[5 + lcdata.Length];

                sendbuff[4] = (byte)lcdata.Length;
                Array.Copy(lcdata, 0, sendbuff, 5, lcdata.Length);
            }
            else
            {
                sendbuff = new byte[5];
                sendbuff[4] = (byte)le;
            }

            // The header bytes are copied last, over the first four zero bytes of either buffer.
            Array.Copy(ClaInsP1P2, 0, sendbuff, 0, 4);
            err = SerialSendRead(1000, sendbuff, out ASW1, out ASW2, out data);

            if (err == NoError)
                le = data.Length;

            ledata = data;
            sw1 = ASW1;
            sw2 = ASW2;

            return err;
        }

        /// <summary>
        /// Polls every 10 ms until the queue holds at least size bytes or ReceiveTimeoutSeconds has
        /// passed. It returns in both cases, so callers must check _queue.Count again.
        /// </summary>
        private void WaitForQueue(int size)
        {
            DateTime started = DateTime.Now;
            while (_queue.Count < size)
            {
                DataReceived(port, null); // takes in waiting bytes where DataReceived is never raised (Mono)
                if (DateTime.Now.Subtract(started).TotalSeconds > ReceiveTimeoutSeconds)
                    break;

                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Sends one command frame and collects its reply. The returned code is the device's errno
        /// when a full reply arrives, ErrTimeOut when it does not, ErrNotOpen when the port is
        /// closed, and ErrFatal on an exception. recv holds only the reply payload, without its
        /// header.
        /// </summary>
        private uint SerialSendRead(int command, byte[] data, out int sw1, out int sw2, out byte[] recv, short traceno = 0)
        {
            byte[] payload = null;
            byte[] sent = null;
            
            int tmpsw1 = 0;
            int tmpsw2 = 0;

            // PIN and key material must not reach the log file
            bool masked = (command == 3000) || (command == 4001) || (command == 4002) || (command == 5000);

            if (_enablefilelog)
                FileLog("SEND", "Begin...");

            // Stays ErrNotOpen when the port is not open, so the call sends nothing and returns
            // null data.
            err = ErrNotOpen;
            if ((port != null) && (port.IsOpen))
            {
                try
                {
                    StructHeader sh = new StructHeader();
                    sh.command = (short)command;
                    sh.type = 0;
                    sh.traceno = traceno;
                    // A null payload sends a header with size 0 and nothing after it.
                    sh.size = (data == null) ? (Int16)0 : (Int16)data.Length;

                    byte[] shbytes = Native.StructToByte(sh);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        ms.Write(shbytes, 0, shbytes.Length);

                        if (data != null)
                            ms.Write(data, 0, data.Length);

                        sent = ms.ToArray();
                    }

                    if (_enablefilelog)
                    {
                        if (masked)
                            FileLog("SEND", string.Format("{0} bytes", sent.Length));
                        else
                            FileLog("SEND", sent);
                    }

                    // Clearing before writing means only bytes that arrive after this request are
                    // parsed as its reply.
                    _queue.Clear();                
                    port.Write(sent, 0, sent.Length);

                    // 14 bytes, the packed size of StructResp.
                    int minresplen = System.Runtime.InteropServices.Marshal.SizeOf(typeof(StructResp));

                    // The header is decoded first because its size field tells how many more bytes
                    // to wait for; a reply header with size 30 waits for 44 bytes in total.
                    WaitForQueue(minresplen);
                    if (_queue.Count >= minresplen)
                    {
                        byte[] b = _queue.Get(minresplen);
                        StructResp sr;
                        if ((b != null) && (b.Length == minresplen))
                        {
                            sr = (StructResp)Native.ByteToStruct(b, typeof(StructResp));
                            int barelen = sr.size;  // get bare length only, exclude header
                            // The device's errno becomes the call's result; callers treat 0 as
                            // success.
                            err = (uint)sr.errno;
                            tmpsw1 = sr.sw1;
                            tmpsw2 = sr.sw2;

                            // The timeout window restarts here, so a full exchange can take up to
                            // twice ReceiveTimeoutSeconds.
                            WaitForQueue(minresplen + barelen);
                            if (_queue.Count >= (minresplen + barelen))
                            {
                                if (_enablefilelog)
                                {
                                    byte[] sredata = _queue.Get(minresplen + barelen);
                                    if (masked)
                                        FileLog("RECV", string.Format("{0} bytes", sredata.Length));
                                    else
                                        FileLog("RECV", sredata);
                                }

                                // The 14 header bytes are removed, then the next barelen bytes are
                                // taken as the payload.
                                _queue.Cut(minresplen);
                                payload = _queue.Cut(barelen);
                            }
                            else
                            {
                                // On a partial reply, the leftover bytes are discarded so they
                                // cannot disturb the next exchange.
                                err = ErrTimeOut;
                                _queue.Clear();
                            }
                        }
                        else
                        {
                            err = ErrTimeOut;
                            _queue.Clear();
                        }
                    }
                    else
                    {
                        err = ErrTimeOut;
                        _queue.Clear();
                    }
                }
                catch (Exception exc)
                {
                    // The message box blocks the calling thread until it is dismissed.
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }

            recv = payload;
            sw1 = tmpsw1;
            sw2 = tmpsw2;

            if (_enablefilelog)
            {
                FileLog("SEND", string.Format("err={0} sw1={1} sw2={2}", err, sw1, sw2));
            }

            return err;
        }

        /// <summary>
        /// Same exchange for callers that ignore the status bytes sw1 and sw2.
        /// </summary>
        private uint SerialSendRead(int command, byte[] data, out byte[] recv, short traceno = 0)
        {
            int sw1 = 0;
            int sw2 = 0;

            err = SerialSendRead(command, data, out sw1, out sw2, out recv, traceno);

            return err;
        }

        private SerialPort port;

        /// <summary>
        /// Reads everything currently buffered by the port. One reply may arrive across several
        /// events, which is why SerialSendRead waits on the queue count.
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int sz = port.BytesToRead;
            if (sz > 0)
            {
                byte[] b = new byte[sz];
                port.Read(b, 0, sz);

                _queue.Add(b);
            }
        }

        /// <summary>
        /// Writes the bytes as space-separated hex with a line break after every 16th byte, so 17
        /// bytes give one full line and a second line holding a space and the last byte.
        /// </summary>
        private void FileLog(string title, byte[] data)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                if (sb.Length > 0)
                    sb.Append(" ");

                sb.Append(data[i].ToString("X2"));

                if ((i % 16) == 15)
                    sb.Append("\r\n");
            }

            File.AppendAllText(string.Format("{0}\\torridor.cidlib.log", _workingfolder), string.Format("\r\n{0}: {1} {2} bytes\r\n{3}",
                DateTime.Now.ToString("HH:mm:ss.fff"), title, data.Length, sb.ToString()));
        }

        /// <summary>
        /// Appends one timestamped line (HH:mm:ss.fff) to the log file in the working folder.
        /// </summary>
        private void FileLog(string title, string text)
        {
            File.AppendAllText(string.Format("{0}\\torridor.cidlib.log", _workingfolder), string.Format("\r\n{0}: {1} {2} ",
                DateTime.Now.ToString("HH:mm:ss.fff"), title, text));
        }

        #region ICidReader implementations
        public string[] GetReaderList()
        {
            return new string[] { "PAX Reader SP30" };
        }

        public void Init(string readername)
        {
            _readername = readername;
        }

        public void Dispose()
        {
            try { Disconnect(); }
            catch { }
        }

        /// <summary>
        /// Returns NoReader when no port is configured or the port is absent from the system list,
        /// and Ejected when the port exists but no status reply says otherwise. Inserted is
        /// returned only when command 1000 succeeds with sw1 0.
        /// </summary>
        public States GetStatus()
        {
            States res = States.NoReader;

            if (!string.IsNullOrEmpty(portname))
            {
                // Mono lists only /dev/tty* devices, so a port named by an existing path (a pty) counts as found
                string[] portlist = File.Exists(portname) ? new string[] { portname } : SerialPort.GetPortNames();
                bool isnamefound = false;
                foreach (string t in portlist)
                {
                    // Port names are compared case-insensitively, so "com3" matches "COM3".
                    if (t.ToLower() == portname.ToLower())
                    {
                        isnamefound = true;
                        res = States.Ejected;
                        break;
                    }
                }

                if (isnamefound)
                {
                    // If another operation holds the port, the answer is Ejected at once rather
                    // than waiting.
                    if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                        return States.Ejected;

                    try
                    {
                        err = Connect();
                        if (err == NoError)
                        {
                            byte[] recv = null;
                            int sw1 = 0;
                            int sw2 = 0;

                            // The card state is read from sw1 of the status reply; other sw1
                            // values or errors leave the result at Ejected.
                            err = SerialSendRead(1000, null, out sw1, out sw2, out recv);
                            if ((err == NoError) && sw1 == 0)   // insert
                                res = States.Inserted;
                            else
                                if ((err == NoError) && sw1 == 1)   // eject
                                    res = States.Ejected;

                            Disconnect();
                        }
                    }
                    catch { }
                }

                // Released on every path after the busy check, including when Connect fails; with
                // the port not found this call claimed nothing and leaves the flag alone.
                if (isnamefound)
                    _busy = 0;
            }

            return res;
        }

        /// <summary>
        /// Sends command 1001 and splits the reply into the values list used by the identity
        /// properties. Returns the device code, ErrBusy, ErrNoCard or ErrFatal; the port is always
        /// closed before returning.
        /// </summary>
        public uint ReadText()
        {
            byte[] recv = null;
            int sw1, sw2;

            uint res = NoError;

            MemoryStream sm = new MemoryStream();
            byte[] buff = null;

            // A reader already in use gives ErrBusy without touching the port or the previous
            // values.
            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                res = ErrBusy;
            }
            else
            {
                try
                {
                    res = Connect();
                    if (res == NoError)
                    {
                        res = SerialSendRead(1001, null, out sw1, out sw2, out recv);
                        // A device errno of 1 is reported as ErrNoCard, while err keeps the raw 1.
                        if (res == 1)   // remove card
                            res = ErrNoCard;

                        if (res == NoError)
                        {
                            // Earlier card data is dropped only on success, so a failed read
                            // leaves the previous values in place.
                            values.Clear();
                            using (sm = new MemoryStream(recv))
                            {
                                sm.Position = 0;
                                // At most 20 fields are read. Each field is a non-zero tag byte,
                                // one skipped byte and a length byte, followed by that many UTF-8
                                // bytes. For example, 01 00 03 41 42 43 00 yields the single value
                                // "ABC".
                                for (int i = 0; i < 20; i++)
                                {
                                    // A zero tag ends the list. At the end of the stream ReadByte
                                    // returns -1, which does not stop the loop but adds nothing.
                                    if (sm.ReadByte() == 0)
                                        break;

                                    sm.ReadByte();

                                    int lth = sm.ReadByte();
                                    // A field with length 0 adds "", so every later field keeps
                                    // its position in values.
                                    if (lth >= 0)
                                    {
                                        buff = new byte[lth];
                                        sm.Read(buff, 0, lth);

                                        values.Add(Encoding.UTF8.GetString(buff));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    res = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            return res;
        }

        /// <summary>
        /// Sends command 1002 and stores the reply payload as the photo; the result is returned and
        /// also left in err.
        /// </summary>
        public uint ReadPicture()
        {
            byte[] recv = null;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        err = SerialSendRead(1002, null, out recv);
                        // A device errno of 1 becomes ErrNoCard, as in ReadText.
                        if (err == 1)   // remove card
                            err = ErrNoCard;

                        _picturedata = recv;
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            return err;
        }

        /// <summary>
        /// Sends command 2000 and returns the raw track payload; tracks is null unless the device
        /// reports 0.
        /// </summary>
        public uint ReadTrack(out byte[] tracks)
        {
            byte[] recv = null;
            byte[] ret = null;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        int sw1, sw2;
                        err = SerialSendRead(2000, null, out sw1, out sw2, out recv);
                        if (err == NoError)
                            ret = recv;
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            tracks = ret;
            return err;
        }

        /// <summary>
        /// Expects a reply of at least 300 bytes laid out as three 100-byte blocks, decoded with
        /// the system ANSI code page. On error, all three outputs are null.
        /// </summary>
        public uint ReadTrackString(out string track1, out string track2, out string track3)
        {
            string tmp1 = null;
            string tmp2 = null;
            string tmp3 = null;
            byte[] recv;

            err = ReadTrack(out recv);
            if (err == NoError)
            {
                // Offsets 0, 100 and 200 hold tracks 1, 2 and 3.
                tmp1 = Encoding.Default.GetString(recv, 0, 100);
                tmp2 = Encoding.Default.GetString(recv, 100, 100);
                tmp3 = Encoding.Default.GetString(recv, 200, 100);
            }

            track1 = tmp1;
            track2 = tmp2;
            track3 = tmp3;

            return err;
        }

        /// <summary>
        /// Returns null on any error, including ErrBusy.
        /// </summary>
        public string ReadTrackString(int trackno)
        {
            string track1 = null, track2 = null, track3 = null, ret = null;

            uint res = ReadTrackString(out track1, out track2, out track3);
            if (res == NoError)
            {
                // Only 1 and 3 pick those tracks; any other number, such as 0 or 5, returns track
                // 2.
                if (1 == trackno)
                    ret = track1;
                else
                    if (3 == trackno)
                        ret = track3;
                    else
                        ret = track2;
            }

            return ret;
        }

        /// <summary>
        /// Sends command 3000 and decodes the reply with the system ANSI code page; pin stays null
        /// unless the device reports 0.
        /// </summary>
        public uint ReadPIN(out string pin)
        {
            byte[] recv = null;
            string tmp = null;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        int sw1, sw2;
                        err = SerialSendRead(3000, null, out sw1, out sw2, out recv);
                        if (err == NoError)
                            tmp = Encoding.Default.GetString(recv);
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            pin = tmp;
            return err;
        }

        /// <summary>
        /// Shows the settings dialog pre-filled from the current parameter string.
        /// </summary>
        public DialogResult SettingsShow()
        {
            DialogResult res = DialogResult.OK;

            using (frmCidSettingsSP30 frm = new frmCidSettingsSP30())
            {
                frm.ParameterSet(_parameter);
                res = frm.ShowDialog();
                // Only the stored string changes here; port name, baud rate, timeout and logging
                // take effect only after SettingsSet is called with it.
                if (res == DialogResult.OK)
                    _parameter = frm.ParameterGet();
            }

            return res;
        }

        /// <summary>
        /// Parses "port;baud;timeout;log", so "COM3;115200;20;1" selects COM3 at 115200 baud with a
        /// 20 s timeout and logging on. parameter must not be null, because Split is called on it.
        /// </summary>
        public void SettingsSet(string parameter)
        {
            _parameter = parameter;
            // Empty fields are dropped, so later fields shift left: "COM3;;20" takes the baud rate
            // from "20".
            string[] sl = _parameter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if ((sl != null) && (sl.Length > 0))
                portname = sl[0];

            if ((sl != null) && (sl.Length > 1))
                baudrate = Native.ToInt(sl[1]);

            if ((sl != null) && (sl.Length > 2))
                ReceiveTimeoutSeconds = Native.ToInt(sl[2]);

            if ((sl != null) && (sl.Length > 3))
                _enablefilelog = (sl[3] == "1");
        }
        #endregion

        #region PED
        /// <summary>
        /// Sends command 4000 with no payload and returns the device result.
        /// </summary>
        public uint PEDKeyClear()
        {
            byte[] recv = null;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        int sw1, sw2;
                        err = SerialSendRead(4000, null, out sw1, out sw2, out recv);
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            return err;
        }

        // burn key
        public uint PEDKeySet(byte checkmode, byte srckeytype, byte srckeyindex, byte dstkeytype, byte dstkeyindex, byte[] dstkeyvalue)
        {
            // Sends command 4001 with the key-loading payload; its frames are logged only by size.
            byte[] recv = null;

            int sw1 = 0;
            int sw2 = 0;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        byte[] dataToSend = null;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // Layout: five single bytes, then a 4-byte length from BitConverter
                            // (machine byte order) and the key. A 16-byte key gives 5 + 4 + 16 =
                            // 25 bytes.
                            ms.WriteByte(checkmode);
                            ms.WriteByte(srckeytype);
                            ms.WriteByte(srckeyindex);
                            ms.WriteByte(dstkeytype);
                            ms.WriteByte(dstkeyindex);
                            if (dstkeyvalue != null)
                            {
                                ms.Write(BitConverter.GetBytes((uint)dstkeyvalue.Length), 0, 4);
                                ms.Write(dstkeyvalue, 0, dstkeyvalue.Length);
                            }
                            else
                                ms.Write(new byte[25], 0, 25);

                            dataToSend = ms.ToArray();
                        }

                        err = SerialSendRead(4001, dataToSend, out sw1, out sw2, out recv);
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            return err;
        }

        // setup key by xoring from master key
        public uint PEDKeyVarSet(byte keytype, byte srckeyindex, byte dstkeyindex, byte[] xorvar)
        {
            // Sends command 4002 with the source index, destination index and XOR bytes; its
            // frames are logged only by size.
            byte[] recv = null;

            int sw1 = 0;
            int sw2 = 0;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        byte[] dataToSend = null;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // ignore keytype!, no need
                            ms.WriteByte(srckeyindex);
                            // A null xorvar sends just the two index bytes.
                            ms.WriteByte(dstkeyindex);
                            if (xorvar != null)
                                ms.Write(xorvar, 0, xorvar.Length);

                            dataToSend = ms.ToArray();
                        }

                        err = SerialSendRead(4002, dataToSend, out sw1, out sw2, out recv);
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            return err;
        }

        // get encrypt of 8 bytes of 0 (zero)
        public uint PEDGetKcvInfo(byte keytype, byte keyindex, byte checkmode, out byte[] key)
        {
            // Sends command 4003 with key type, index and check mode, and returns the reply
            // payload as key, which is null when no full reply arrives.
            byte[] recv = null;

            int sw1 = 0;
            int sw2 = 0;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        byte[] dataToSend = null;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ms.WriteByte(keytype);
                            ms.WriteByte(keyindex);
                            ms.WriteByte(checkmode);

                            dataToSend = ms.ToArray();
                        }

                        err = SerialSendRead(4003, dataToSend, out sw1, out sw2, out recv);
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            key = recv;
            return err;
        }

        /// <summary>
        /// Sends command 5000 with key index, check mode and the PAN bytes, and returns the reply
        /// payload as key. The request header's traceno is 1 on the first call and 2 otherwise, and
        /// frames are logged only by size.
        /// </summary>
        public uint PEDGetPinBlock(byte keyindex, byte checkmode, byte[] pan, out byte[] key, bool firsttime = true)
        {
            byte[] recv = null;

            int sw1 = 0;
            int sw2 = 0;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        byte[] dataToSend = null;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ms.WriteByte(keyindex);
                            ms.WriteByte(checkmode);
                            if (pan != null)
                                ms.Write(pan, 0, pan.Length);

                            dataToSend = ms.ToArray();
                        }

                        err = SerialSendRead(5000, dataToSend, out sw1, out sw2, out recv, (short)(firsttime ? 1 : 2));
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            key = recv;
            return err;
        }
        #endregion

        #region EDC
        /// <summary>
        /// Sends command 6000 with no payload and returns the card information payload.
        /// </summary>
        public uint doTxn(out byte[] pCardInfo)
        {
            byte[] recv = null;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    // Closing first matters because Connect returns ErrDuplicate when the port is
                    // already open.
                    Disconnect();

                    err = Connect();
                    if (err == NoError)
                    {
                        int sw1 = 0;
                        int sw2 = 0;
                        err = SerialSendRead(6000, null, out sw1, out sw2, out recv);

                        pCardInfo = recv;

                        Disconnect();
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            pCardInfo = recv;

            return err;
        }

        /// <summary>
        /// Sends pResponse as the payload of command 6001; only the result code is returned, and
        /// the reply payload is dropped.
        /// </summary>
        public uint doTxnRespond(byte[] pResponse)
        {
            byte[] recv = null;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        int sw1 = 0;
                        int sw2 = 0;
                        err = SerialSendRead(6001, pResponse, out sw1, out sw2, out recv);

                        Disconnect();
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            return err;
        }

        /// <summary>
        /// Generic exchange: pMsgType is used directly as the command number, sw1 and sw2 receive
        /// the device's status bytes, and pRequest receives the reply payload. Log masking still
        /// applies to the four reserved command numbers.
        /// </summary>
        public uint doTxn(int pMsgType, byte[] pParameters, out byte[] pRequest, ref int sw1, ref int sw2)
        {
            byte[] recv = null;

            if (System.Threading.Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = ErrBusy;
            }
            else
            {
                try
                {
                    err = Connect();
                    if (err == NoError)
                    {
                        // sw1 and sw2 are overwritten only when Connect succeeds; otherwise the
                        // caller's values stay as they were.
                        err = SerialSendRead(pMsgType, pParameters, out sw1, out sw2, out recv);

                        pRequest = recv;

                        Disconnect();
                    }
                }
                catch (Exception exc)
                {
                    err = ErrFatal;
                    MessageBox.Show(exc.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    Disconnect();
                }

                _busy = 0;
            }

            pRequest = recv;
            return err;
        }
        #endregion
    }
}
