/*
 * Drives a card terminal over a serial port. Each command code is sent as an 8-byte header plus
 * payload, and the reply is collected through a receive event that appends bytes to a shared
 * queue. Every public operation follows the same order: claim the _busy flag with
 * Interlocked.CompareExchange, open the port with Connect, run one SerialSendRead exchange, close
 * the port with Disconnect in a finally block, then release the flag. SerialSendRead polls the
 * queue through WaitForQueue until a 14-byte response header and its declared payload arrive or
 * ReceiveTimeoutSeconds passes. Parsed ID text lands in values, which the property getters read by
 * index. Settings come from a semicolon-separated parameter string, and FileLog appends hex or
 * text traces in the assembly's folder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO.Ports;
using System.Threading;


namespace TORRIDOR.Cid
{
    /// <summary>
    /// Holds one serial session at a time. The port, the receive queue, the last error and the
    /// parsed values are instance state shared by all operations, so _busy turns away a second
    /// concurrent command with 0x8010000B instead of letting it share the port.
    /// </summary>
    public class PaxReaderSP300 : ICidReader, IDisposable
    {
        /// <summary>
        /// Replaced by a new SerialPort on every Connect and closed and disposed by Disconnect, so
        /// it is open only for the span of one public call.
        /// </summary>
        private SerialPort port;
        /// <summary>
        /// Last result code, overwritten by Connect, SerialSendRead and each public operation, and
        /// LastError reports whichever ran last. ReadText returns its own local result, so after it
        /// maps a device code of 1, LastError still holds 1.
        /// </summary>
        private uint err = 0;

        /// <summary>
        /// 작업 폴더
        /// </summary>
        private string _workingfolder = "C:";

        /// <summary>
        /// 수신 데이터 임시 보관용 버퍼 
        /// </summary>
        private ByteArray _queue = new ByteArray();

        /// <summary>
        /// 마지막 API 오류 번호
        /// </summary>
        public uint LastError { get { return err; } }

        #region [설정 파라미터]
        /// <summary>
        /// 망 카드 리더기 현 상태
        /// </summary>
        private States _state = States.NoReader;

        /// <summary>
        /// 현재 파라미터
        /// </summary>
        private string _parameter = "";

        /// <summary>
        /// 화일 로그 기능 사용 여부
        /// </summary>
        private bool _enablefilelog = false;

        /// <summary>
        /// 카드 전산기 사용 중 여부 : 0 사용 가능, 1 사용 중
        /// </summary>
        private int _busy = 0;

        /// <summary>
        /// 마지막 사진 데이터
        /// </summary>
        private byte[] _picturedata = null;
        #endregion

        #region [통신을 위한 리소스]
        private IntPtr hContext = IntPtr.Zero;
        private IntPtr hCard = IntPtr.Zero;
        #endregion [통신을 위한 리소스]

        /// <summary>
        /// 카드 판독기 전원 상태
        /// </summary>
        public States State { get { return _state; } }

        /// <summary>
        /// 카드 단말기 명
        /// </summary>
        public string ReaderName { get { return _readername; } set { _readername = value; } }

        /// <summary>
        /// 카드 단말기 파라미터
        /// </summary>
        public string Parameter { get { return _parameter; } }

        /// <summary>
        /// 응답자료 최대 대기 초 
        /// </summary>
        public int ReceiveTimeoutSeconds
        {
            get { return _receivetimeout; }
            // Values from 1 to 179 are kept, and anything else, such as 0, -3 or 200, becomes 5.
            // The getter is what WaitForQueue compares elapsed seconds against.
            set { _receivetimeout = value > 0 && value < 180 ? value : 5; }
        }

        /// <summary>
        /// 화일 로그 기능 사용 유무
        /// </summary>
        public bool EnableFileLog { get { return _enablefilelog; } set { _enablefilelog = value; } }

        /// <summary>
        /// 카드 전산기의 현재 사용 가능 여부
        /// </summary>
        public bool IsReady { get { return _busy == 0; } }

        /// <summary>
        /// 주민 등록 번호
        /// </summary>
        public string RegisterNo { get { return values == null || values.Count <= 0 ? "" : values[0]; } }

        /// <summary>
        /// 생년월일
        /// </summary>
        public DateTime BirthDate { get { return values == null || values.Count <= 1 ? DateTime.MinValue : Native.ToDateTime(values[1]); } }

        /// <summary>
        /// 성별
        /// </summary>
        public string Sex { get { return values == null || values.Count <= 2 ? "" : values[2]; } }

        /// <summary>
        /// 성별+성+이름
        /// </summary>
        public string GivenName { get { return values == null || values.Count <= 3 ? "" : values[3]; } }

        /// <summary>
        /// 성
        /// </summary>
        public string Surname { get { return values == null || values.Count <= 4 ? "" : values[4]; } }

        /// <summary>
        /// 이름
        /// </summary>
        public string FamilyName { get { return values == null || values.Count <= 5 ? "" : values[5]; } }
        
        /// <summary>
        /// 만기 일자
        /// </summary>
        public DateTime ExpiryDate { get { return values == null || values.Count <= 6 ? DateTime.MinValue : Native.ToDateTime(values[6]); } }
        
        /// <summary>
        /// 발급 일자
        /// </summary>
        public DateTime IssueDate { get { return values == null || values.Count <= 7 ? DateTime.MinValue : Native.ToDateTime(values[7]); } }

        /// <summary>
        /// 일련 번호
        /// </summary>
        public string CardNo1 { get { return values == null || values.Count <= 10 ? "" : values[10]; } }

        /// <summary>
        /// 칩 일련 번호
        /// </summary>
        public string CardNo2 { get { return values == null || values.Count <= 11 ? "" : values[11]; } }

        /// <summary>
        /// 거주지 주소
        /// </summary>
        public string Address { get { return values == null || values.Count <= 12 ? "" : values[12]; } }

        /// <summary>
        /// 마지막 사진 데이터
        /// </summary>
        public byte[] PictureData { get { return _picturedata; } }

        /// <summary>
        /// 마지막 읽기 결과 자료 
        /// </summary>
        List<string> values = new List<string>();

        /// <summary>
        /// 포트 이름 : COM[1~99]
        /// </summary>
        private string portname = "";
        
        /// <summary>
        /// 포트 통신 속도 : 9600, 57600, 115200
        /// </summary>
        private int baudrate = 115200;

        /// <summary>
        /// 카드 판독기 이름
        /// </summary>
        private string _readername = "PAX Reader SP300";

        /// <summary>
        /// 응답자료 최대 대기 시간
        /// </summary>
        private int _receivetimeout = 30;


        /// <summary>
        /// 카드단말기 API 생성자
        /// </summary>
        public PaxReaderSP300()
        {
            // Points the log folder at the directory holding this assembly, on any platform. If the
            // location cannot be read or has no directory, the folder stays "C:" and FileLog writes there.
            try
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(path))
                {
                    _workingfolder = path;
                }
            }
            catch { }
        }

        /// <summary>
        /// 카드단말기 API 소멸자
        /// </summary>
        ~PaxReaderSP300()
        {
            // Runs Dispose from the finalizer thread, which only closes the port through
            // Disconnect; any exception there is swallowed by Dispose.
            this.Dispose();
        }


        #region [핵심 : Serial Port 제어]
        /// <summary>
        /// [핵심] 설정 포트에 연결한다.
        /// </summary>
        /// <returns>오류 번호 : 0이면 성공</returns>
        private uint Connect()
        {
            // 포트 설정 체크
            if (string.IsNullOrEmpty(portname) || baudrate <= 0)
            {
                // Fails before any port object is created when SettingsSet has not supplied a port
                // name or the baud rate parsed to zero or less.
                return (uint)Errors.ErrConfig;	// 포트 설정 오류
            }

            // 열려 있으면 닫기
            if (port != null && port.IsOpen)
            {
                // A port still open from an earlier call is closed first, so the new SerialPort
                // below never competes with this instance's own handle.
                if (_enablefilelog)
                    FileLog("CONN", "Port duplicate open");

                this.Disconnect();
            }

            // 버퍼 리셋
            _queue.Clear();

            // 포트 초기화 및 초기 설정
            this.port = new SerialPort();
            // These one-second limits apply to the port.Write and port.Read calls. Waiting for a
            // reply is governed separately by WaitForQueue and ReceiveTimeoutSeconds.
            this.port.ReadTimeout = 1000;
            this.port.WriteTimeout = 1000;
            // Removing before adding keeps exactly one DataReceived subscription on this fresh
            // port, so each received chunk is queued once.
            this.port.DataReceived -= new SerialDataReceivedEventHandler(this.DataReceived);
            this.port.DataReceived += new SerialDataReceivedEventHandler(this.DataReceived);

            if (!string.IsNullOrEmpty(portname) && baudrate > 0)
            {
                int count = 0;
                // The loop runs once unless opening throws UnauthorizedAccessException. Attempts 1
                // and 2 close the port, sleep 500 ms and retry, and a third failure records
                // 0x80100010, so the worst case waits about one second. Any other exception ends
                // the loop at once with 0x80100017.
                while (true)
                {
                    try
                    {
                        ++count;

                        port.PortName = portname;
                        port.BaudRate = baudrate;
                        port.Open();

                        err = 0;

                        if (_enablefilelog)
                            FileLog("CONN", "Connected.");
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        // Thread.Sleep 으로 제어권이 넘어간 사이에 다른 프로세스가 잡아먹는 경우 대비
                        if (count < 3)
                        {
                            // Closing before the sleep lets the retry start again from a closed
                            // port with the same name and baud rate.
                            port.Close();
                            Thread.Sleep(500);
                            continue;
                        }

                        if (_enablefilelog)
                            FileLog("CONN", string.Format("attempt={0} port={1} baudrate={2} \r\n{3}", count, portname, baudrate, e.ToString()));

                        err = (uint)Errors.ErrPortInUse;	// unable to open serial port
                    }
                    catch (Exception e)
                    {
                        if (_enablefilelog)
                            FileLog("CONN", string.Format("port={0} baudrate={1} \r\n{2}", portname, baudrate, e.ToString()));

                        err = (uint)Errors.ErrPortFailed;	// serial port error
                    }
                    // Reached after success or after any failure that is not retried, so the loop
                    // never runs a fourth time.
                    break;
                }
            }
            // Returns the field, which is 0 after a successful Open and otherwise the code set by
            // the matching catch.
            return err;
        }

        /// <summary>
        /// [핵심] 연결 포트를 닫아 에코 작업 준비
        /// </summary>
        private uint Disconnect()
        {
            try
            {
                if (port != null && port.IsOpen)
                {
                    // Unsubscribing before Close stops the handler from adding new bytes to _queue
                    // while the port is torn down.
                    this.port.DataReceived -= new SerialDataReceivedEventHandler(this.DataReceived);
                    this.port.Close();

                    // 나머지 쓰레드 처리 기다림 200ms
                    Thread.Sleep(200);
                    // Dispose follows the 200 ms pause so that a DataReceived call already in
                    // progress can finish reading. The queue is then cleared so leftover bytes
                    // never reach the next exchange.
                    this.port.Dispose();

                    // 버퍼 초기화
                    _queue.Clear();

                    if (_enablefilelog)
                        FileLog("CONN", "Disconnected.");
                }
            }
            catch { }
            // Always returns 0, even when closing threw, because failures are swallowed. Calling
            // it again once the port is closed does nothing, since IsOpen is then false.
            return 0;
        }

        /// <summary>
        /// [핵심] 카드 단말기와 APDU 형식으로 통신한다.
        /// </summary>
        /// <param name="ClaInsP1P2">cla{1}+ins{1}+P1{1}+P2{1}</param>
        /// <param name="lcdata">데이터 전송일 경우 데이터 * 0면 Le 작업</param>
        /// <param name="le">수신 가능 자료 길이</param>
        /// <param name="ledata">수신 자료</param>
        /// <param name="sw1">상태 코드 1</param>
        /// <param name="sw2">상태 코드 2</param>
        /// <returns>0이면 성공</returns>
        private uint Transmit(byte[] ClaInsP1P2, byte[] lcdata, ref int le, out byte[] ledata, out int sw1, out int sw2)
        {
            byte[] recv = null;
            int sw1v, sw2v;

            byte[] sends = null;
            if (lcdata != null && lcdata.Length > 0)
            {
                // The frame is CLA, INS, P1 and P2 followed by one length byte. With lcdata that
                // byte is Lc and the data follows at offset 5, so 3 data bytes give an 8-byte
                // frame; without data it is a 5-byte frame whose last byte is le.
                sends = new byte[5 + lcdata.Length];
                // The cast keeps only the low 8 bits, so a length of 300 is sent as 44.
                sends[4] = (byte)lcdata.Length;
                Buffer.BlockCopy(lcdata, 0, sends, 5, lcdata.Length);
            }
            else
            {
                sends = new byte[5];
                sends[4] = (byte)le;
            }
            // cla,ins,p1,p2 + lc
            Buffer.BlockCopy(ClaInsP1P2, 0, sends, 0, 4);
            // The whole frame is carried as the payload of device command 1000, the same code
            // GetStatus sends with no payload.
            err = SerialSendRead(1000, sends, out sw1v, out sw2v, out recv);
            if (err == 0)
            {
                // le is updated to the received length only on success. On failure it keeps the
                // caller's value, while ledata may be null.
                le = recv.Length;
            }
            ledata = recv;
            sw1 = sw1v;
            sw2 = sw2v;

            return err;
        }

        /// <summary>
        /// 수신 자료 대기
        /// </summary>
        /// <param name="size"></param>
        private void WaitForQueue(int size)
        {
            DateTime started = DateTime.Now;
            // Polls every 10 ms until the queue holds at least size bytes or more than
            // ReceiveTimeoutSeconds have passed since this call began, and it returns silently
            // either way, so callers recheck the count. Each call restarts the clock, so the
            // header wait and the payload wait in SerialSendRead can together take up to twice the
            // timeout.
            while (this._queue.Count < size)
            {
                DataReceived(port, null); // takes in waiting bytes where DataReceived is never raised (Mono)
                if (DateTime.Now.Subtract(started).TotalSeconds > this.ReceiveTimeoutSeconds)
                {
                    break;
                }

                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// [핵심] 단말기와 상호 응답
        /// </summary>
        /// <param name="command">명령코드</param>
        /// <param name="data">전송 형식</param>
        /// <param name="sw1">상태코드 1</param>
        /// <param name="sw2">상태코드 2</param>
        /// <param name="recv">수신 형식</param>
        /// <returns>오류번호. 성공시 0</returns>
        private uint SerialSendRead(int command, byte[] data, out int sw1, out int sw2, out byte[] recv, short traceno = 0)
        {
            byte[] buffer = null;
            byte[] sendmsg = null;
            int buffersw1 = 0;
            int buffersw2 = 0;

            // PIN 및 키 자료는 로그에 남기지 않음
            bool secret = command >= 3000 && command < 6000;

            // Begin and the final err/sw line are logged for every command. Only the frame dumps
            // are skipped for commands 3000 to 5999, which covers ReadPIN (3000), the key commands
            // 4000 to 4003 and PEDGetPinBlock (5000).
            if (_enablefilelog)
                FileLog("SEND", "Begin...");
            
            // Returned unchanged when the port is not open, so a caller that reaches here without
            // a successful Connect gets 6.
            err = (uint)Errors.ErrNotOpen;

            if (port != null && port.IsOpen)
            {
                try
                {
                    // StructHeader has sequential layout with Pack = 1, giving 8 bytes in the
                    // order size, type, command, traceno. type is always sent as 0, and the
                    // payload is appended right after the header.
                    StructHeader header = new StructHeader();
                    header.command = (short)command;
                    header.type = 0;
                    header.traceno = traceno;
                    // The payload length is cast to short, so lengths above 32767 wrap. For a
                    // 3-byte payload the frame is 8 + 3 = 11 bytes.
                    header.size = data == null ? (short)0 : (short)data.Length;

                    byte[] bheader = Native.StructToByte(header);                    
                    using (MemoryStream ms = new MemoryStream())
                    {
                        ms.Write(bheader, 0, bheader.Length);
                        
                        if (data != null)
                        {
                            ms.Write(data, 0, data.Length);
                        }
                        sendmsg = ms.ToArray();
                    }

                    // After the optional dump of a non-secret frame, the queue is cleared before
                    // writing, so bytes left from earlier traffic are not parsed as this reply's
                    // header.
                    if (_enablefilelog && !secret)
                        FileLog("SEND", sendmsg);

                    // Clear
                    _queue.Clear();

                    // Send
                    port.Write(sendmsg, 0, sendmsg.Length);

                    // Recv header
                    int headersize = Marshal.SizeOf(typeof(StructResp));
                    // StructResp packs to 14 bytes: size, type, command and traceno as shorts,
                    // then a 4-byte errno and one byte each for sw1 and sw2. Nothing is parsed
                    // until all 14 are queued.
                    this.WaitForQueue(headersize);
                    if (this._queue.Count < headersize)
                    {
                        // A short queue after the wait means timeout. Clearing and jumping to
                        // __catch returns a null recv with both status bytes still 0.
                        err = (uint)Errors.ErrTimeOut;   // timeout on header
                        _queue.Clear();
                        goto __catch;
                    }

                    // Recv header
                    byte[] bresp = this._queue.Get(headersize);

                    // Check header
                    if (bresp == null || bresp.Length != headersize)
                    {
                        err = (uint)Errors.ErrTimeOut;   // Invalid Header
                        _queue.Clear();
                        goto __catch;
                    }
                    // Only size, errno, sw1 and sw2 are used from the reply; the echoed command
                    // and traceno are not compared with the request.
                    StructResp resp = (StructResp)Native.ByteToStruct(bresp, typeof(StructResp));
                    int size = resp.size;
                    // The device's errno becomes the return value even when a payload follows, so
                    // a nonzero code can arrive with data. ReadText and ReadPicture treat 1 as a
                    // removed card.
                    err = (uint)resp.errno;
                    buffersw1 = resp.sw1;
                    buffersw2 = resp.sw2;

                    // size 길이 만큼 응답이 없을 경우 시간 초과
                    this.WaitForQueue(headersize + size);
                    // This second wait counts the header still in the queue, so a size of 20 needs
                    // 34 queued bytes. Fewer after the timeout discards everything and returns
                    // 0x8010000A with no payload.
                    if (this._queue.Count < headersize + size)
                    {
                        err = (uint)Errors.ErrTimeOut;   // timeout on data
                        _queue.Clear();
                        goto __catch;
                    }

                    if (_enablefilelog && !secret)
                    {
                        // For non-secret commands the header and payload are dumped together
                        // before the header is cut off and the payload is taken.
                        byte[] s = _queue.Get(headersize + size);
                        FileLog("RECV", s);
                    }
                    
                    // 버퍼의 자료 제거
                    _queue.Cut(headersize);

                    // 응답 자료 획득
                    buffer = _queue.Cut(size);
                }
                catch (Exception e)
                {
                    // Any exception during framing, writing or queue handling becomes 0x80100001
                    // and is shown in a modal MessageBox, which blocks this call until the box is
                    // dismissed.
                    err = (uint)Errors.ErrFatal;	// communication error

                    MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

        // Every path meets here. recv is null unless the payload was cut, and sw1 and sw2 stay 0
        // unless a full header was parsed.
        __catch:
            // 응답 -> 반환 변수에 대입
            recv = buffer;
            sw1 = buffersw1;
            sw2 = buffersw2;

            if (_enablefilelog)
                FileLog("SEND", string.Format("err={0} sw1={1} sw2={2}", err, buffersw1, buffersw2));

            return err;
        }

        /// <summary>
        /// [편의사항] 단말기와 통신한다.
        /// </summary>
        /// <param name="command">명령코드</param>
        /// <param name="data">전송 형식</param>
        /// <param name="recv">수신 형식</param>
        /// <returns>오류번호. 0:성공</returns>
        private uint SerialSendRead(int command, byte[] data, out byte[] recv, short traceno = 0)
        {
            int sw1, sw2;	// dummy reference for protection from null exception

            // Drops sw1 and sw2 but still forwards traceno; the locals exist only because the full
            // overload requires out arguments.
            err = this.SerialSendRead(command, data, out sw1, out sw2, out recv, traceno);
            return err;
        }

        /// <summary>
        /// [편의사항] 수신 이벤트 핸들러
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Try to read. If BytesToRead is 0, don't call Read.
            int n = port.BytesToRead;
            // Runs on the SerialPort event thread, not the caller's. It reads exactly the bytes
            // available now and appends them to _queue, which WaitForQueue polls from the calling
            // thread. One reply may arrive over several events, so framing is left to
            // SerialSendRead.
            if (n > 0)
            {
                byte[] data = new byte[n];
                port.Read(data, 0, n);

                // 버퍼에 보관
                _queue.Add(data);
            }
        }
        #endregion [핵심 : Serial Port 제어]


        #region [편의사항 : 화일 로그]
        /// <summary>
        /// [편의사항] 수신 자료 표시
        /// </summary>
        /// <param name="data">응답 자료</param>
        private void FileLog(string title, byte[] data)
        {
            // Writes each byte as two hex digits separated by spaces and breaks the line after
            // every 16th byte. For example, 20 bytes give a full line of 16 and a second line of
            // 4, under a heading with the time in milliseconds, the title and the byte count.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; ++i)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" ");
                }
                sb.Append(data[i].ToString("X2"));

                if (i % 16 == 15)
                    sb.Append("\r\n");
            }

            // Appends to torridor.cidlib.log in _workingfolder. File.AppendAllText opens and
            // closes the file on each call and creates it if it is absent.
            File.AppendAllText(string.Format(@"{0}\{1}", _workingfolder, @"torridor.cidlib.log")
                , string.Format("\r\n{0}: {1} {2} bytes\r\n{3}"
                , System.DateTime.Now.ToString("HH:mm:ss.fff")
                , title
                , data.Length
                , sb.ToString()));
        }

        /// <summary>
        /// [편의사항] 텍스트 출력
        /// </summary>
        /// <param name="text">응답 자료</param>
        private void FileLog(string title, string text)
        {
            // Uses the same log file as the hex overload, writing the text after a line break, the
            // time and the title, with no byte count.
            File.AppendAllText(string.Format(@"{0}\{1}", _workingfolder, @"torridor.cidlib.log")
                , string.Format("\r\n{0}: {1} {2} "
                , System.DateTime.Now.ToString("HH:mm:ss.fff")
                , title
                , text));
        }
        #endregion [편의사항 : 화일 로그]

        #region [PSCSAPI 96 완료 항목]

        /// <summary>
        /// [0.5.1] 지원 카드 단말기 이름 배열을 획득한다.
        /// </summary>
        /// <returns>카드 단말기 이름의 배열</returns>
        public string[] GetReaderList()
        {
            // Only this one name is ever reported, whatever ports are present.
            return new string[] 
            {
                "PAX Reader SP300"
            };
        }

        /// <summary>
        /// [0.5.2] 카드 단말기 API을 초기화 한다.
        /// </summary>
        /// <param name="readername">카드 단말기 이름</param>
        public void Init(string readername)
        {
            // Stores the name only; no port is opened until an operation calls Connect.
            _readername = readername;
        }

        /// <summary>
        /// [0.5.3] 카드 단말기 API를 해제 한다.
        /// </summary>
        public void Dispose()
        {
            // Only closes the port. The object stays usable because every operation reopens the
            // port through Connect.
            try
			{
                // 포트 닫기
                this.Disconnect();
			}
			catch { }
        }

        /// <summary>
        /// [0.5.4] 카드 단말기 API 상태를 획득 한다.
        /// </summary>
        /// <returns>카드 단말기 API 상태</returns>
        public States GetStatus()
        {
            // The result stays NoReader when no port name is set or the name is not among
            // SerialPort.GetPortNames.
            States state = States.NoReader;

            if (!string.IsNullOrEmpty(this.portname))
            {
                // Mono lists only /dev/tty* devices, so a port named by an existing path (a pty) counts as found
                string[] portnames = File.Exists(portname) ? new string[] { portname } : SerialPort.GetPortNames();

                bool bfound = false;
                foreach (string val in portnames)
                {
                    // Names are compared after lower-casing, so "com3" matches "COM3".
                    if (val.ToLower() == this.portname.ToLower())
                    {
                        bfound = true;
                        
                        // 포트가 있으면 일단 탈착
                        state = States.Ejected;
                        break;
                    }
                }

                // With the port present the default becomes Ejected. If another operation holds
                // _busy, Ejected is returned at once without touching the port, and the flag is
                // left as that operation set it.
                if (bfound)
                {
                    // 카드 전산기 사용 체크
                    if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                    {
                        state = States.Ejected;
                        return state;
                    }

                    try
                    {
                        // 포트 확인
                        err = Connect();
                        // A failed Connect jumps to __catch with the state still Ejected; the port
                        // never opened, so no Disconnect is needed.
                        if (err != 0) goto __catch;
                        
                        // 카드 삽입 상태 확인
                        byte[] recvmsg = null;
                        int sw1, sw2;
                        // Command 1000 with no payload asks for the card state. sw1 0 gives
                        // Inserted and sw1 1 gives Ejected, while any error or other sw1 leaves
                        // Ejected.
                        err = SerialSendRead(1000, null, out sw1, out sw2, out recvmsg);
                        if (err == 0 && sw1 == 0)
                        {
                            state = States.Inserted;
                        }
                        else if (err == 0 && sw1 == 1)
                        {
                            state = States.Ejected;
                        }

                        // 포트 닫기
                        this.Disconnect();
                    }
                    catch { }
                }

            // Reached from the goto and from normal completion but not from the busy return, and
            // with no port found nothing was claimed, so the flag is released only when this call
            // claimed it.
            __catch:
                // 카드 전산기 사용 상태 해제
                if (bfound) _busy = 0;
            }

            return state;
        }

        /// <summary>
        /// [0.5.5] 텍스트 정보만을 읽는다.
        /// </summary>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint ReadText()
        {
            // 응답 메시지 변수
            byte[] recvmsg = null;
            int sw1 = 0;
            int sw2 = 0;
            uint result = 0;
            MemoryStream ms = new MemoryStream();
            byte[] buffer = null;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                // A held flag returns at once without opening the port or changing values.
                result = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS
                
                return result;
            }

            try
            {
                // 포트 확인
                result = Connect();
                // The goto leaves the try block, so the finally's Disconnect runs before __catch
                // releases the flag. The other operations below follow the same pattern.
                if (result != 0) goto __catch;

                result = this.SerialSendRead(1001, null, out sw1, out sw2, out recvmsg);
                // A device errno of 1 is reported as 0x80100069 only in the returned result.
                if (result == 1) result = (uint)Errors.ErrNoCard;	// ERR_CARD_REMOVED
                if (result == 0)
                {
                    // values is cleared only when the exchange succeeded, so after a failure the
                    // identity properties keep returning the previous card's data.
                    values.Clear();
                    using (ms = new MemoryStream(recvmsg))
                    {
                        ms.Position = 0;
                        // Each record is a nonzero first byte, one skipped byte, a length byte and
                        // that many UTF-8 bytes, and at most 20 records are read. For the bytes 01
                        // 05 03 41 42 43 the loop adds "ABC"; a leading 0 ends the list early.
                        for (int i = 0; i < 20; i++)
                        {
                            if (ms.ReadByte()==0) break;
                            ms.ReadByte();
                            // Past the end ReadByte returns -1, which neither matches the 0
                            // terminator nor passes the length test, so the loop simply runs out
                            // its 20 turns.
                            int valuelen = ms.ReadByte();
                            if (valuelen >= 0)
                            {
                                buffer = new byte[valuelen];
                                ms.Read(buffer, 0, valuelen);
                                // Zero-length records add "", so every value keeps its index. The
                                // properties read fixed indexes, such as 2 for Sex and 12 for
                                // Address.
                                values.Add(Encoding.UTF8.GetString(buffer));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from parsing are reported the same way as transport errors, with
                // 0x80100001 and a modal MessageBox.
                result = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            /// 카드 전산기 사용 상태 해제
            _busy = 0;
            
            return result;
        }

        /// <summary>
        /// [0.5.6] 사진 정보값만을 읽는다.
        /// </summary>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint ReadPicture()
        {
            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                byte[] recvmsg = null;
                int sw1;
                int sw2;

                err = this.SerialSendRead(1002, null, out sw1, out sw2, out recvmsg);
                // The payload is stored in _picturedata whatever the code. A timeout therefore
                // replaces the last picture with null, and a nonzero device code can still leave
                // image bytes.
                if (err == 1) err = (uint)Errors.ErrNoCard;	// ERR_CARD_REMOVED

                // 사진 이미지 보관
                _picturedata = recvmsg;
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            return err;
        }

        /// <summary>
        /// [0.5.7] 자기띠(track1,2,3) 정보만을 읽는다.
        /// </summary>
        /// <param name="tracks">자기띠 자료</param>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint ReadTrack(out byte[] tracks)
        {
            byte[] track = null;
            byte[] outmsg = null;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                tracks = null;
                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                int sw1;
                int sw2;

                // Command 2000 returns all three tracks in one payload; ReadTrackString expects at
                // least 300 bytes laid out as three 100-byte fields.
                err = this.SerialSendRead(2000, null, out sw1, out sw2, out track);
                if (err != 0) goto __catch;

                outmsg = track;
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            // tracks is null on any failure, including the busy case, because outmsg is set only
            // after a zero result.
            tracks = outmsg;

            return err;
        }

        /// <summary>
        /// [0.5.8] 자기띠(track1,2,3) 정보만을 읽는다.
        /// </summary>
        /// <param name="track1">track1</param>
        /// <param name="track2">track2</param>
        /// <param name="track3">track3</param>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint ReadTrackString(out string track1, out string track2, out string track3)
        {
            string t1 = null;
            string t2 = null;
            string t3 = null;
            byte[] tracks = null;
            err = this.ReadTrack(out tracks);
            if (err == 0)
            {
                // Encoding.Default is the system ANSI code page. Bytes 0 to 99 form track 1, 100
                // to 199 track 2 and 200 to 299 track 3, and no trimming is done.
                t1 = Encoding.Default.GetString(tracks, 0, 100);
                t2 = Encoding.Default.GetString(tracks, 100, 100);
                t3 = Encoding.Default.GetString(tracks, 200, 100);
            }
            track1 = t1;
            track2 = t2;
            track3 = t3;

            return err;
        }

        /// <summary>
        /// [0.5.9] 자기띠(track1,2,3) 중 지정한 트랙 정보를 읽는다.
        /// </summary>
        /// <param name="trackno">트랙 번호</param>
        /// <returns>트랙 자료. 실패시 null</returns>
        public string ReadTrackString(int trackno)
        {
            string track1 = null;
            string track2 = null;
            string track3 = null;
            string result = null;
            if (this.ReadTrackString(out track1, out track2, out track3) == 0)
            {
                // Only 1 and 3 are matched, so any other number, such as 0, 2 or 9, returns track
                // 2. On failure null is returned and the code is left in LastError.
                if (1 == trackno)
                {
                    result = track1;
                }
                else if (3 == trackno)
                {
                    result = track3;
                }
                else
                {
                    result = track2;
                }
            }
            return result;
        }

        /// <summary>
        /// [0.5.10] 카드 보유자의 PIN 정보에 대한 PIN 블록을 생성 및 반환 한다.
        /// </summary>
        /// <param name="pin">Pin 블록</param>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint ReadPIN(out string pin)
        {
            byte[] outmsg = null;
            string sOutmsg = null;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                pin = null;
                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                int sw1;
                int sw2;

                // Command 3000 falls in the range whose frames are never dumped to the log.
                err = this.SerialSendRead(3000, null, out sw1, out sw2, out outmsg);
                if (err != 0) goto __catch;

                // Runs only after a zero code and turns the reply into text with the system ANSI
                // code page; pin stays null on any failure.
                sOutmsg = Encoding.Default.GetString(outmsg);
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            pin = sOutmsg;

            return err;
        }

        /// <summary>
        /// [0.5.11] 화면을 이용해 카드단말기API의 설정을 수정한다.
        /// </summary>
        /// <returns>호출부 Dialog 결과</returns>
        public DialogResult SettingsShow()
        {
            DialogResult result = DialogResult.OK;
            
            // The dialog is seeded with the current parameter string and disposed by the using
            // block.
            using (frmCidSettingsSP300 f = new frmCidSettingsSP300())
            {
                // 대화 상자 초기 데이터
                f.ParameterSet(_parameter);

                // 대화 상자 표시
                result = f.ShowDialog();

                // Only the parameter string is stored here. portname, baudrate, the timeout and
                // logging change only when SettingsSet parses a string.
                if (result == DialogResult.OK)
                {
                    // [추가됨] 설정 결과 보관
                    _parameter = f.ParameterGet();
                }
            }

            return result;
        }

        /// <summary>
        /// [0.5.12] 카드단말기API 설정 파라미터를 설정한다.
        /// </summary>
        /// <param name="parameter">설정 파라미터</param>
        public void SettingsSet(string parameter)
        {
            _parameter = parameter;
            // The expected order is port;baud;timeout;log, as in "COM3;115200;30;1". Empty entries
            // are removed, so "COM3;;30" yields two tokens and 30 becomes the baud rate. Missing
            // trailing tokens leave the earlier settings untouched.
            string[] tok = _parameter.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // 포트 설정
            if (tok != null && tok.Length > 0)
            {
                portname = tok[0];
            }

            // 통신 속도
            if (tok != null && tok.Length > 1)
            {
                // Whatever Native.ToInt returns is stored; if that is zero or less, Connect
                // refuses to open the port.
                baudrate = Native.ToInt(tok[1]);
            }

            // 최대 전송 대기 시간
            if (tok != null && tok.Length > 2)
            {
                // Goes through the ReceiveTimeoutSeconds setter, so a value outside 1 to 179, such
                // as 0 or a token that is not a number, becomes 5.
                ReceiveTimeoutSeconds = Native.ToInt(tok[2]);
            }

            // 로그 화일 사용 여부
            if (tok != null && tok.Length > 3)
            {
                // Logging is enabled only by exactly "1"; any other fourth token turns it off.
                _enablefilelog = tok[3] == "1";
            }
        }

         /// <summary>
        /// [0.5.8] 지정된 카드판독기의 지정된 키 저장소의 키를 폐기 한다.
        /// </summary>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint PEDKeyClear()
        {
            byte[] outmsg = null;
            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                int sw1;
                int sw2;

                // Command 4000 carries no payload. The device's errno is returned as it is, and
                // any reply bytes are dropped.
                err = this.SerialSendRead(4000, null, out sw1, out sw2, out outmsg);
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            return err;
        }

        /// <summary>
        /// [0.5.14] 지정된 카드판독기의 지정된 키 저장소의 키를 Clear TMK Key Index, Clear TMK Value로 지정된다.
        /// <para>PEDKeySet(1, 1, 0, 2, index, keyvalue)</para>
        /// </summary>
        /// <param name="checkmode">체크 모드</param>
        /// <param name="srckeytype">소스 키 타입[0:WorkingKey, 1:MasterKey, 2:DataEncKey]</param>
        /// <param name="srckeyindex">소스 키 인덱스 번호</param>
        /// <param name="dstkeytype">목적 키 타입[0:WorkingKey, 1:MasterKey, 2:DataEncKey]</param>
        /// <param name="dstkeyindex">목적 키 인덱스 번호</param>
        /// <param name="dstkeyvalue">입력 키 값(암호화 된 키 값임)</param>
        /// <returns>성공시 0</returns>
        public uint PEDKeySet(byte checkmode, byte srckeytype, byte srckeyindex, byte dstkeytype, byte dstkeyindex, byte[] dstkeyvalue)
        {
            byte[] outmsg = null;
            int sw1 = 0;
            int sw2 = 0;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                byte[] keyvalue = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    // The payload order is checkmode, source type, source index, destination type,
                    // destination index, then the key block. A 16-byte key gives 5 + 4 + 16 = 25
                    // bytes.
                    ms.WriteByte(checkmode);

                    ms.WriteByte(srckeytype);
                    ms.WriteByte(srckeyindex);

                    ms.WriteByte(dstkeytype);
                    ms.WriteByte(dstkeyindex);

                    if (dstkeyvalue != null)
                    {
                        // The 4-byte length comes from BitConverter and so follows the machine's
                        // byte order.
                        ms.Write(BitConverter.GetBytes((uint)dstkeyvalue.Length), 0, 4);
                        ms.Write(dstkeyvalue, 0, dstkeyvalue.Length);
                    }
                    else
                    {
                        // With no key, a block of 25 zero bytes is written where the length and
                        // value would go, making a 30-byte payload.
                        ms.Write(new byte[25], 0, 25);
                    }

                    keyvalue = ms.ToArray();
                }

                err = this.SerialSendRead(4001, keyvalue, out sw1, out sw2, out outmsg);
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            return err;
        }

        /// <summary>
        /// [0.5.16] 지정된 카드판독기의 지정된 키 저장소의 키를 xor 계산한 값을 카드판독기에 업로드 한다.
        /// <para>PEDKeyVarSet(0, 1, xx, xorValue)</para>
        /// </summary>
        /// <param name="keytype">키 타입[0:WorkingKey, 1:MasterKey, 2:DataEncKey]</param>
        /// <param name="srckeyindex">원본 키 인덱스 번호</param>
        /// <param name="dstkeyindex">목적 키 인덱스 번호</param>
        /// <param name="xorvar">xor값</param>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint PEDKeyVarSet(byte keytype, byte srckeyindex, byte dstkeyindex, byte[] xorvar)
        {
            byte[] outmsg = null;
            int sw1 = 0;
            int sw2 = 0;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                byte[] keyvalue = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    // The payload is the source index, the destination index and then the xor
                    // bytes, so 16 xor bytes make an 18-byte payload for command 4002.
                    ms.WriteByte(srckeyindex);
                    ms.WriteByte(dstkeyindex);

                    if (xorvar != null)
                    {
                        ms.Write(xorvar, 0, xorvar.Length);
                    }

                    keyvalue = ms.ToArray();
                }

                err = this.SerialSendRead(4002, keyvalue, out sw1, out sw2, out outmsg);
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            return err;
        }

        /// <summary>
        /// [0.5.18] 단말기가 가지고 있는 IPEK 또는 KEY 업로드 리턴.
        /// <para>PEDGetKcvInfo(0, 0, 1)</para>
        /// </summary>
        /// <param name="keytype">키 타입[0:WorkingKey, 1:MasterKey, 2:DataEncKey]</param>
        /// <param name="keyindex">키 인덱스 번호</param>
        /// <param name="checkmode">체크 모드</param>
        /// <param name="key">응답 데이터</param>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint PEDGetKcvInfo(byte keytype, byte keyindex, byte checkmode, out byte[] key)
    {
            byte[] outmsg = null;
            int sw1 = 0;
            int sw2 = 0;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                key = null;
                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;
                
                byte[] keyvalue = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    // Three bytes in the order keytype, keyindex, checkmode go to command 4003,
                    // and key receives the reply bytes, which are null on timeout or when busy.
                    ms.WriteByte(keytype);
                    ms.WriteByte(keyindex);
                    ms.WriteByte(checkmode);

                    keyvalue = ms.ToArray();
                }

                err = this.SerialSendRead(4003, keyvalue, out sw1, out sw2, out outmsg);
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            key = outmsg;

            return err;
        }

        /// <summary>
        /// [0.5.21] PEDGetPinBlock(keyindex, checkmode, pan, pinLen)
        /// </summary>
        /// <param name="keyindex">키 인덱스</param>
        /// <param name="checkmode">체크 모드</param>
        /// <param name="pan">pan</param>
        /// <param name="pinLen">pin 길이</param>
        /// <param name="key">응답 데이터</param>
        /// <param name="firsttime">최초 호출 여부</param>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint PEDGetPinBlock(byte keyindex, byte checkmode, byte[] pan, byte pinLen, out byte[] key, bool firsttime = true)
        {
            byte[] outmsg = null;
            int sw1 = 0;
            int sw2 = 0;
            
            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                key = null;
                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                byte[] keyvalue = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    // The payload is keyindex, checkmode, the PAN bytes as given, then pinLen. An
                    // 8-byte PAN makes 11 bytes, and a null PAN makes 3.
                    ms.WriteByte(keyindex);
                    ms.WriteByte(checkmode);

                    if (pan != null)
                    {
                        ms.Write(pan, 0, pan.Length);
                    }

                    ms.WriteByte(pinLen);

                    keyvalue = ms.ToArray();
                }

                // firsttime travels in the header's traceno as 1 or 2, and command 5000 lies in
                // the range kept out of the log.
                err = this.SerialSendRead(5000, keyvalue, out sw1, out sw2, out outmsg, firsttime ? (short)1 : (short)2);
                
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            key = outmsg;

            return err;
        }


        #region [SAM 카드 인식 기능]
        /// <summary>
        /// [0.5.39] SAM 카드 인식 거래
        /// </summary>
        public uint doTxn(out byte[] pCardInfo)
        {
            byte[] outmsg = null;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                pCardInfo = null;
                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                int sw1 = 0, sw2 = 0;
                // Command 6000 sends no payload and is outside 3000 to 5999, so its frames are
                // logged.
                err = this.SerialSendRead(6000, null, out sw1, out sw2, out outmsg);
                // The port is closed right after the reply, and the finally's second Disconnect
                // then finds it closed and does nothing.
                pCardInfo = outmsg;

                // [추가됨] 단말기가 해당 명령에서만 포트 닫기 통지
                this.Disconnect();
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            pCardInfo = outmsg;

            return err;
        }

        /// <summary>
        /// [0.5.39-1] 운전통계정보를 단말기에 전송
        /// </summary>
        public uint doTxnRespond(byte[] pResponse)
        {
            byte[] outmsg = null;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                int sw1 = 0, sw2 = 0;
                // Same pattern as doTxn, with command 6001 and the caller's bytes as payload;
                // reply bytes are dropped and only the code is returned.
                err = this.SerialSendRead(6001, pResponse, out sw1, out sw2, out outmsg);

                // [추가됨] 단말기가 해당 명령에서만 포트 닫기 통지
                this.Disconnect();
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            return err;
        }
        #endregion [SAM 카드 인식 기능]

        #region [PAX Transit API 지원]
        /// <summary>
        /// [3.2.5.1] 거래 API정 [카드단말기API]
        /// </summary>
        /// <param name="pMsgType">명령어</param>
        /// <param name="pParameters">요청 정보</param>
        /// <param name="pRequest">응답 정보</param>
        /// <param name="sw1">응답 코드 1</param>
        /// <param name="sw2">응답 코드 2</param>
        /// <returns>오류 번호. 0이면 성공</returns>
        public uint doTxn(int pMsgType, byte[] pParameters, out byte[] pRequest, ref int sw1, ref int sw2)
        {
            byte[] outmsg = null;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                pRequest = null;
                return err;
            }

            try
            {
                // 포트 확인
                Disconnect();
                // Disconnect first closes any port left open, which Connect would also do.
                // pMsgType goes out unchanged as the command code, so values from 3000 to 5999
                // also suppress frame logging.
                err = Connect();

                if (err != 0) goto __catch;

                // sw1 and sw2 are passed as out, so the incoming values are replaced by the
                // reply's status bytes, or 0 on timeout. On a busy or connect failure they keep
                // the caller's values.
                err = this.SerialSendRead(pMsgType, pParameters, out sw1, out sw2, out outmsg);
                pRequest = outmsg;

                // [추가됨] 단말기가 해당 명령에서만 포트 닫기 통지
                this.Disconnect();
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            pRequest = outmsg;

            return err;
        }

        /// <summary>
        /// [3.2.5.2] 거래결과 전송 API (PAX Transit API)
        /// </summary>
        /// <param name="pResponseData"></param>
        /// <param name="pResult"></param>
        /// <returns></returns>
        public uint doTxnRespond1(byte[] pResponseData, out byte[] pResult)
        {
            byte[] outmsg = null;

            // 카드 전산기 사용 체크
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                err = (uint)Errors.ErrBusy;	// ACTIVE SESSION EXISTS

                pResult = null;
                return err;
            }

            try
            {
                // 포트 확인
                err = Connect();
                if (err != 0) goto __catch;

                int sw1 = 0, sw2 = 0;
                // The same exchange as doTxnRespond, except that the reply payload is returned
                // through pResult.
                err = this.SerialSendRead(6001, pResponseData, out sw1, out sw2, out outmsg);
                pResult = outmsg;

                // [추가됨] 단말기가 해당 명령에서만 포트 닫기 통지
                this.Disconnect();
            }
            catch (Exception e)
            {
                err = (uint)Errors.ErrFatal;
                MessageBox.Show(e.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 포트 닫기
                this.Disconnect();
            }

        __catch:
            // 카드 전산기 사용 상태 해제
            _busy = 0;

            pResult = outmsg;

            return err;
        }

        #endregion [PAX Transit API 지원]

        //[추가됨]
        #region [편의사항 : 구조체 정의]

        /// <summary>
        /// 직렬화 문제 회피용
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        class StructHeader
        {
            // 데이터 크기
            public short size;

            // 명령어 종류 : 0 (라이트), 1 (라이브러리 처리 명령), 2 (펌웨어 처리 명령))
            public short type;   

            // 명령코드
            public short command;

            // 통신 번호
            public short traceno;
        };

        /// <summary>
        /// 직렬화 문제 회피용
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        class StructResp
        {
            // 데이터 크기
            public short size;

            // 명령어 종류 : 0 (플랜 라이브러리 명령어), 1 (라이브러리 처리 명령), 2 (펌웨어 처리 명령))
            public short type;

            // 명령코드
            public short command;

            // 통신 번호
            public short traceno;

            // 오류 번호
            public int errno;

            // 상태 코드 1
            public byte sw1;

            // 상태 코드 2
            public byte sw2;
        };
        #endregion [편의사항 : 구조체 정의]

        #endregion
    }
}
