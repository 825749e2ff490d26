/*
 * Reads the text fields and the picture of an ID card through a PC/SC smart-card reader. Init
 * creates the resource-manager context that connecting, listing readers and GetStatus all need.
 * ReadText and ReadPicture each connect, select files on the card with APDU commands, read the
 * target file in blocks and disconnect in a finally block. A busy flag set with
 * Interlocked.CompareExchange turns away a second read while one is running. ReadText parses its
 * data into the values list that the field properties read by position, while ReadPicture keeps
 * the raw bytes for PictureData; ByteArray is a separate growable byte buffer guarded by its own
 * lock.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TORRIDOR.Cid
{
    /// <summary>
    /// 接受Byte[]数据的动态数组
    /// </summary>
    /// <remarks>
    /// 本类为线程安全类
    /// </remarks>
    class ByteArray
    {
        /// <summary>
        /// 同步锁
        /// </summary>
        public readonly object SyncRoot = new object();

        /// <summary>
        /// 数据加入时间
        /// </summary>
        private DateTime _addedtime = DateTime.Now;

        /// <summary>
        /// 缓存
        /// </summary>
        private Byte[] _buffer;

        /// <summary>
        /// 缓存长度
        /// </summary>
        private int _count;

        /// <summary>
        /// 初始化BytesArray类的新实例。
        /// </summary>
        public ByteArray()
        {
            // Starting with an empty array lets Add, Get and Cut read _buffer.Length without a
            // null check; every method that replaces the array also sets _count to its new length.
            this._buffer = new byte[0];
        }

        /// <summary>
        /// 获取缓存长度
        /// </summary>
        public int Count
        {
            get
            {
                int result = 0;
                // Count is read under SyncRoot, the lock Add, Cut and Clear hold while swapping
                // the array, so the length seen always matches a completed update.
                Monitor.Enter(this.SyncRoot);
                try
                {

                    result = this._count;
                }
                finally
                {
                    Monitor.Exit(this.SyncRoot);
                }
                return result;
            }
        }

        /// <summary>
        /// 获取最后加入时间
        /// </summary>
        public DateTime LastAddedTime
        {
            get
            {
                // Read without the lock. It only changes on a non-empty Add and keeps the
                // construction time until then; Cut and Clear leave it as it is.
                return this._addedtime;
            }
        }

        /// <summary>
        /// 以数组形式加入数据块
        /// </summary>
        /// <param name="source">源数组</param>
        public void Add(Byte[] source)
        {
            // if input array is null, return;
            if (source == null || source.Length == 0)
                return;

            Monitor.Enter(this.SyncRoot);
            try
            {
                // Every Add allocates a new array of old plus new length and copies both parts, so
                // appending costs time linear in the total size; a 4-byte buffer plus a 3-byte
                // block gives a 7-byte array with the new bytes at positions 4 to 6.
                Byte[] buffer = new byte[this._buffer.Length + source.Length];
                //拷贝原缓存
                Array.Copy(this._buffer, buffer, this._buffer.Length);
                //拷贝新缓存
                Array.Copy(source, 0, buffer, this._buffer.Length, source.Length);

                //应用
                this._buffer = buffer;
                this._count = this._buffer.Length;

                //设定加入时间
                this._addedtime = DateTime.Now;
            }
            finally
            {
                Monitor.Exit(this.SyncRoot);
            }
        }

        /// <summary>
        /// 从缓存中读取某一长度的数据
        /// </summary>
        /// <param name="startindex">开始位置</param>
        /// <param name="length">长度</param>
        /// <returns>如果长度正确，则返回数据块否则返回null</returns>
        public Byte[] Get(int startindex, int length)
        {
            Monitor.Enter(this.SyncRoot);
            try
            {
                // The range must end inside the buffer: with 10 bytes, Get(8, 2) returns bytes 8
                // and 9 while Get(8, 3) returns null; the buffer itself is never changed here.
                if (startindex + length > this._buffer.Length)
                    return null;
                byte[] ret = new byte[length];
                Array.Copy(this._buffer, startindex, ret, 0, length);
                return ret;
            }
            finally
            {
                Monitor.Exit(this.SyncRoot);
            }
        }

        /// <summary>
        /// 从起始位置读取某一长度的数据
        /// </summary>
        /// <param name="length">长度</param>
        /// <returns>如果长度正确，则返回byte数组否则返回null</returns>
        public Byte[] Get(int length)
        {
            // Reads from the front without removing anything; Cut(length) is the removing
            // counterpart.
            return this.Get(0, length);
        }

        /// <summary>
        /// 截取缓存中某一区块的数据并删除它
        /// </summary>
        /// <param name="startindex">开始位置</param>
        /// <param name="length">长度</param>
        /// <returns>如果长度正确，则返回截取到的byte数组否则返回null</returns>
        public Byte[] Cut(int startindex, int length)
        {
            Monitor.Enter(this.SyncRoot);
            try
            {
                // Same end-of-range rule as Get; when null is returned the buffer is left
                // untouched.
                if (startindex + length > this._buffer.Length)
                    return null;
                //截取目标数组
                byte[] ret = new byte[length];
                Array.Copy(this._buffer, startindex, ret, 0, length);

                //计算截取后数组位置
                int postindex = startindex + length;

                //截取剩余数组
                byte[] newbuffer = new byte[this._buffer.Length - length];
                // Bytes before the cut keep their positions and bytes after postindex move down by
                // length; with 10 bytes, Cut(2, 3) returns bytes 2 to 4 and the new 7-byte buffer
                // holds old bytes 0 and 1, then old bytes 5 to 9 at positions 2 to 6.
                Array.Copy(this._buffer, 0, newbuffer, 0, startindex);
                Array.Copy(this._buffer, postindex, newbuffer, startindex, this._buffer.Length - postindex);

                //应用
                this._buffer = newbuffer;
                this._count = this._buffer.Length;
                return ret;
            }
            finally
            {
                Monitor.Exit(this.SyncRoot);
            }
        }

        /// <summary>
        /// 截取起始位置某一长度的数据并删除它
        /// </summary>
        /// <param name="length">长度</param>
        /// <returns>如果长度正确，则返回截取到的byte数组否则返回null</returns>
        public Byte[] Cut(int length)
        {
            // Removing from the front lets Add and Cut(length) work as a queue, handing out bytes
            // in the order they arrived.
            return this.Cut(0, length);
        }

        /// <summary>
        /// 清空缓存
        /// </summary>
        public void Clear()
        {
            Monitor.Enter(this.SyncRoot);
            try
            {
                // The last added time is not reset here.
                this._buffer = new byte[0];
                this._count = 0;
            }
            finally
            {
                Monitor.Exit(this.SyncRoot);
            }
        }

        /// <summary>
        /// 转换缓存为数组
        /// </summary>
        /// <returns>返回byte数组</returns>
        public Byte[] ToArray()
        {
            // The length is read first and the copy of the whole buffer is then made through Get,
            // which takes the lock for the copy itself.
            return this.Get(this._buffer.Length);
        }
    }

    /// <summary>
    /// One instance holds the PC/SC handles for a single reader plus the fields of the last card
    /// read; Init must have made a context before connect, list or status calls can return data.
    /// </summary>
    public class TwinReader : ICidReader, IDisposable
    {
        #region 定义

        private IntPtr hContext = IntPtr.Zero; // PC/SC resource manager handle
        private IntPtr hCard = IntPtr.Zero; // PC/SC card handle
        /// <summary>
        /// Starts as T0 and is replaced by the protocol negotiated in Connect; Transmit passes it
        /// with every command.
        /// </summary>
        private Int32 nProtocol = (int)Native.CardProtocols.T0; // protocol (SCARD_PROTOCOL_T0)
        /// <summary>
        /// Filled by ReadText with one string per parsed record in card order; entries 8 and 9 are
        /// kept but no property here exposes them.
        /// </summary>
        private List<string> values = new List<string>(); // 卡内容参数

        private string _readername = ""; // 当前操作的读卡器
        private int _receivetimeout = 30; // 接收超时
        #endregion

        #region Property
        /// <summary>
        /// Only Connect assigns err, so LastError reports the last connection attempt rather than
        /// any later transmit.
        /// </summary>
        UInt32 err = 0;
        public UInt32 LastError { get { return err; } }

        private States _state = States.NoReader;
        public States State { get { return _state; } }

        public string ReaderName
        {
            get { return _readername; }
            set { _readername = value; }
        }

        /// <summary>
        /// 读取本卡卡号
        /// </summary>
        public string RegisterNo
        {
            // Every field getter falls back to an empty string or DateTime.MinValue when ReadText
            // produced too few entries; with 3 entries Sex returns values[2] while GivenName
            // returns an empty string.
            get { if ((values == null) || (values.Count <= 0)) return ""; else return values[0]; }
        }

        /// <summary>
        /// 读取本卡出生日期
        /// </summary>
        public DateTime BirthDate
        {
            // The date is kept as text and converted with Native.ToDateTime on every read of the
            // property.
            get { if ((values == null) || (values.Count <= 1)) return DateTime.MinValue; else return Native.ToDateTime(values[1]); }
        }

        /// <summary>
        /// 读取本卡性别
        /// </summary>
        public string Sex
        {
            get { if ((values == null) || (values.Count <= 2)) return ""; else return values[2]; }
        }

        /// <summary>
        /// 读取本卡名字
        /// </summary>
        public string GivenName
        {
            get { if ((values == null) || (values.Count <= 3)) return ""; else return values[3]; }
        }

        /// <summary>
        /// 读取本卡名字
        /// </summary>
        public string Surname
        {
            get { if ((values == null) || (values.Count <= 4)) return ""; else return values[4]; }
        }

        /// <summary>
        /// 读取本卡姓氏
        /// </summary>
        public string FamilyName
        {
            get { if ((values == null) || (values.Count <= 5)) return ""; else return values[5]; }
        }

        /// <summary>
        /// 读取本卡有效期
        /// </summary>
        public DateTime ExpiryDate
        {
            get { if ((values == null) || (values.Count <= 6)) return DateTime.MinValue; else return Native.ToDateTime(values[6]); }
        }

        /// <summary>
        /// 读取本卡签发日期
        /// </summary>
        public DateTime IssueDate
        {
            get { if ((values == null) || (values.Count <= 7)) return DateTime.MinValue; else return Native.ToDateTime(values[7]); }
        }

        /// <summary>
        /// 读取本卡证件号码
        /// </summary>
        public string CardNo1
        {
            get { if ((values == null) || (values.Count <= 10)) return ""; else return values[10]; }
        }

        /// <summary>
        /// 读取本卡证件号码2
        /// </summary>
        public string CardNo2
        {
            get { if ((values == null) || (values.Count <= 11)) return ""; else return values[11]; }
        }

        /// <summary>
        /// 读取本卡住址
        /// </summary>
        public string Address
        {
            get { if ((values == null) || (values.Count <= 12)) return ""; else return values[12]; }
        }

        /// <summary>
        /// Set by each ReadPicture that gets past file selection, including one that stops partway;
        /// null before that.
        /// </summary>
        private Byte[] _picturedata;
        /// <summary>
        /// 读取本卡照片
        /// </summary>
        public Byte[] PictureData
        {
            get { return _picturedata; }
        }


        /// <summary>
        /// 启动接受超时
        /// </summary>
        /// <remarks>
        /// 默认为30
        /// </remarks>
        public int ReceiveTimeoutSeconds
        {
            get { return _receivetimeout; }
            // Keeps values from 1 to 179; anything else, such as 0 or 200, becomes 5 rather than
            // the default of 30.
            set { _receivetimeout = (value > 0 && value < 180) ? value : 5; }
        }

        /// <summary>
        /// 0 while idle and 1 while ReadText or ReadPicture runs; each sets it with CompareExchange
        /// on entry and clears it in its finally block.
        /// </summary>
        private int _busy;
        /// <summary>
        /// 指示是否处于空闲状态
        /// </summary>
        public bool IsReady
        {
            get
            {
                return _busy == 0;
            }
        }

        private bool _enablefilelog;
        /// <summary>
        /// 启动或停止文件日志,默认为false
        /// </summary>
        public bool EnableFileLog
        {
            get { return _enablefilelog; }
            set { _enablefilelog = value; }
        }

        /// <summary>
        /// 设置参数
        /// </summary>
        public string Parameter
        {
            get { return ""; }
        }

        #endregion

        /// <summary>
        /// 连接阅读器和卡片
        /// </summary>
        /// <returns></returns>
        private UInt32 Connect()
        {
            //如果未初始化
            if (hContext == IntPtr.Zero)
                return 0x80100003; // SCARD_E_INVALID_HANDLE

            //如果已连接
            if (hCard != IntPtr.Zero)
                Disconnect();

            //如果阅读器为空，取第一个
            if (string.IsNullOrEmpty(_readername))
            {
                // The chosen reader is stored in _readername, so later connects reuse it instead
                // of listing readers again.
                string[] rs = GetReaderList();
                if (rs != null && rs.Length > 0)
                    _readername = rs[0];
            }

            //如果阅读器任无法获取，则报错
            if (string.IsNullOrEmpty(_readername))
                return 0x80100017; // SCARD_E_READER_UNAVAILABLE

            // 连接阅读器
            Int32 ActiveProtocol = 0;
            // Native.Connect fills hCard and the negotiated protocol; whatever code it returns
            // becomes both err and this method's result.
            err = Native.Connect(hContext, _readername, ref this.hCard, ref ActiveProtocol);
            // The ErrNoCard code is handled like success here: the protocol is saved and a
            // transaction is begun for that case too.
            if (err == 0 || err == (uint)Errors.ErrNoCard) // SCARD_S_SUCCESS, SCARD_W_REMOVED_CARD
            {
                // 保存连接协议
                nProtocol = ActiveProtocol;
                // 连接成功后开始事务处理
                Native.SCardBeginTransaction(hCard);
            }
            return err;
        }

        /// <summary>
        /// 断开阅读器和卡片
        /// </summary>
        /// <returns></returns>
        private UInt32 Disconnect()
        {
            IntPtr result = IntPtr.Zero;
            if (hCard != IntPtr.Zero)
            {
                // The same disposition is passed both when ending the transaction and when
                // disconnecting.
                IntPtr nDisposition = (IntPtr)2; // SCARD_UNLOAD_CARD

                // 事务处理
                Native.SCardEndTransaction(hCard, nDisposition);

                // 断开卡
                result = Native.SCardDisconnect(hCard, nDisposition);
                // hCard is cleared only when disconnecting succeeds; otherwise the handle is kept
                // and the next Connect tries to disconnect it again.
                if (result == IntPtr.Zero)
                    hCard = IntPtr.Zero;
            }
            // Returns 0 when no card handle was open.
            return (uint)result.ToInt32();
        }

        /// <summary>
        /// 传送指令
        /// </summary>
        /// <param name="ClaInsP1P2">CLAINSP1P2的Byte[4]数组</param>
        /// <param name="lcdata">要传送的数据，可以为空</param>
        /// <param name="le">终了响应期待值</param>
        /// <param name="ledata">当正确回应时，得到的内容</param>
        /// <param name="sw1sw2">当正确回应时，得到的状态内容</param>
        /// <returns>操作是否正确</returns>
        private uint Transmit(Byte[] ClaInsP1P2, Byte[] lcdata, ref Int32 le, out Byte[] ledata, out Byte[] sw1sw2)
        {
            // Connects first when a reader is named but no card handle exists; that connect's
            // result is not returned, and the transmit runs on whatever handle Connect left
            // behind.
            if (!string.IsNullOrEmpty(ReaderName) && hCard == IntPtr.Zero)
                Connect();
            return Native.Transmit(hCard, nProtocol, ClaInsP1P2, lcdata, ref le, out ledata, out sw1sw2);
        }

        public string[] GetReaderList()
        {
            // Returns null without a context from Init; Connect and Init treat null the same as an
            // empty list.
            if (hContext == IntPtr.Zero)
                return null;
            else
                return Native.ListReaders(hContext);
        }


        public void Init(String readername)
        {
            try
            {
                // If EstablishContext throws, hContext keeps its previous value and the catch
                // below takes over.
                hContext = Native.EstablishContext(0); // SCARD_SCOPE_USER
                // 如果读卡器为空，则读取第一个
                if (string.IsNullOrEmpty(readername))
                {
                    string[] rs = GetReaderList();
                    if (rs != null && rs.Length > 0)
                        readername = rs[0];
                }
                // A name passed in is stored as given; an empty name stays empty when no reader is
                // listed, and Connect then tries the lookup again.
                _readername = readername;
            }
            catch (Exception ex)
            {
                // Errors are only shown to the user and not rethrown, so the caller cannot tell
                // that Init failed; a later Connect then returns the invalid-handle code if no
                // context exists.
                MessageBox.Show(ex.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Disconnect runs first so the card and its transaction are released before the context
        /// they belong to.
        /// </summary>
        public void Dispose()
        {
            //关闭连接
            Disconnect();
            //释放上下文
            if (hContext != IntPtr.Zero)
                Native.ReleaseContext(hContext);
        }

        public States GetStatus()
        {
            // NoReader is also the result whenever the status call returns a nonzero code.
            States ret = States.NoReader;
            // only one reader
            UInt32 nreaders = 1;

            // Each element of the array provides information about a single reader
            Native.SCard_ReaderState[] sta = new Native.SCard_ReaderState[nreaders];
            for (int i = 0; i < nreaders; i++)
            {
                //必要设置szReader,dwCurrentState
                sta[0].szReader = _readername;
                sta[0].pvUserData = IntPtr.Zero;
                // With the current state set to unaware, the call reports the reader's present
                // state instead of waiting for a change; the 1000 ms timeout bounds the wait.
                sta[0].dwCurrentState = 0; // SCARD_STATE_UNAWARE
                sta[0].dwEventState = 0; // SCARD_STATE_UNAWARE
                sta[0].cbAtr = 0;
                sta[0].rgbAtr = new byte[33];
            }

            // 设置超时为1000毫秒
            IntPtr dwTimeout = (IntPtr)1000;
            IntPtr cReaders = (IntPtr)nreaders;

            // 获取状态更改信息
            IntPtr nReaderStatus = Native.SCardGetStatusChange(hContext, dwTimeout, sta, cReaders);

            // 如果成功则判断卡片状态
            if (nReaderStatus == IntPtr.Zero)
            {
                // Empty is checked before Present, so a state word with both bits set reads as
                // Ejected, and one with neither bit gives NoReader.
                if ((sta[0].dwEventState & (nint)Native.CardState.Empty) == (nint)Native.CardState.Empty) // SCARD_STATE_EMPTY
                    ret = States.Ejected;
                else if ((sta[0].dwEventState & (nint)Native.CardState.Present) == (nint)Native.CardState.Present) // SCARD_STATE_PRESENT
                    ret = States.Inserted;
                else
                    ret = States.NoReader;
            }

            return ret;
        }


        /// <summary>
        /// 读取照片
        /// </summary>
        /// <remarks>
        /// 读取完成后请调用状态提取函数
        /// </remarks>
        public UInt32 ReadPicture()
        {
            Byte[] inbuff = null;
            Byte[] swbuff = null;
            uint ret = 0;
            int le = 0;
            // Block reads start at offset 5 of the selected file and advance by each block's
            // length.
            int offset = 5;
            byte BHi = 0;
            byte BLo = 0;
            //这是个同步锁，用于确认来自多个线程的数据解释操作只能一个进行
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                return (uint)Errors.ErrBusy; // SCARD_E_SHARING_VIOLATION
            }

            try
            {
                // 连接阅读器
                ret = this.Connect();
                // Each select runs only if every step before it returned 0, so the method returns
                // the first failing code.
                if (ret == 0)
                    ret = Transmit(new byte[] { 0x00, 0xA4, 0x00, 0x00 }, new byte[] { 0x3F, 0x00 }, ref le, out inbuff, out swbuff); //要求选MF
                if (ret == 0)
                    ret = Transmit(new byte[] { 0x00, 0xA4, 0x04, 0x00 }, new byte[] { 0x49, 0x44 }, ref le, out inbuff, out swbuff);//选ID目录
                if (ret == 0)
                    ret = Transmit(new byte[] { 0x00, 0xA4, 0x02, 0x00 }, new byte[] { 0x01, 0x01 }, ref le, out inbuff, out swbuff);				//0101 2-Files
                if (ret == 0)
                    ret = Transmit(new byte[] { 0x00, 0xA4, 0x02, 0x00 }, new byte[] { 0x01, 0x02 }, ref le, out inbuff, out swbuff);				//0102,Data

                if (ret == 0)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // At most 60 blocks are read; with le at 0xFF (255) for every block, that
                        // caps the picture at 15300 bytes.
                        for (byte i = 0; i < 60; i++)
                        {
                            inbuff = null; le = 0xFF;
                            // The offset is split into a high byte for P1 and a low byte for P2;
                            // offset 260 gives BHi 1 and BLo 4.
                            BHi = (byte)(offset / 256);
                            BLo = (byte)(offset % 256);
                            ret = Transmit(new byte[] { 0x00, 0xB0, BHi, BLo }, null, ref le, out inbuff, out swbuff); //读图象 
                            // A 6C status word means the requested length was wrong: SW2 holds the
                            // length to use, and the same offset is read again with it.
                            while (ret == 0 && swbuff[0] == 0x6C)				//重发命令
                            {
                                le = (swbuff[1] & 0x0000ff);
                                ret = Transmit(new byte[] { 0x00, 0xB0, BHi, BLo }, null, ref le, out inbuff, out swbuff);
                            }
                            if (ret != 0)
                                break;

                            // On success the block is appended; a response shorter than le marks
                            // the end of the file and stops the loop.
                            if (swbuff[0] == 0x90)
                            {
                                ms.Write(inbuff, 0, le);
                                if (inbuff.Length < le)
                                    break;
                            }
                            else if (swbuff[0] == 0x6B)
                            {
                                // A 6B status ends the loop, and the blocks read so far are kept.
                                break;
                            }
                            // Reached after full successful blocks and after any other status
                            // word; in both cases the offset moves forward by le.
                            offset += le;
                        }
                        // Whatever was gathered is stored even when the loop broke on a failed
                        // transmit, so PictureData can hold a partial picture while the method
                        // returns a nonzero code.
                        _picturedata = ms.ToArray();
                    }
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Any exception turns the result into ErrFatal and is shown in a message box
                // instead of being thrown to the caller.
                ret = (uint)Errors.ErrFatal; // SCARD_F_INTERNAL_ERROR
                MessageBox.Show(ex.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Disconnect(); // also after a failed transmit or an exception: releases the card and its transaction
                // Clearing the flag here lets the next ReadText or ReadPicture start, whether or
                // not this call succeeded.
                _busy = 0;
            }
            return ret;
        }

        /// <summary>
        /// 读取身份证文本
        /// </summary>
        public UInt32 ReadText()
        {
            Byte[] inbuff = null;
            Byte[] swbuff = null;
            uint ret = 0;
            int le = 0;
            int offset = 5;
            byte BHi = 0;
            byte BLo = 0;
            // The stream is created before the busy check, so the busy path has to dispose it
            // before returning.
            MemoryStream ms = new MemoryStream();

            //这是个同步锁，用于确认来自多个线程的数据解释操作只能一个进行
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                ms.Dispose();
                return (uint)Errors.ErrBusy; // SCARD_E_SHARING_VIOLATION
            }
            try
            {
                ret = this.Connect();
                if (ret == 0)
                    ret = Transmit(new byte[] { 0x00, 0xA4, 0x00, 0x00 }, new byte[] { 0x3F, 0x00 }, ref le, out inbuff, out swbuff); //要求选MF
                if (ret == 0)
                    ret = Transmit(new byte[] { 0x00, 0xA4, 0x04, 0x00 }, new byte[] { 0x49, 0x44 }, ref le, out inbuff, out swbuff);//选ID目录
                if (ret == 0)
                    ret = Transmit(new byte[] { 0x00, 0xA4, 0x02, 0x00 }, new byte[] { 0x01, 0x01 }, ref le, out inbuff, out swbuff);				//0101 2-Files

                if (ret == 0)
                {
                    // At most 3 blocks, up to 765 bytes at 255 each; the retry, end-of-file and 6B
                    // rules are the same as in ReadPicture.
                    for (byte i = 0; i < 3; i++)
                    {
                        inbuff = null; le = 0xFF;
                        BHi = (byte)(offset / 256);
                        BLo = (byte)(offset % 256);
                        ret = Transmit(new byte[] { 0x00, 0xB0, BHi, BLo }, null, ref le, out inbuff, out swbuff); //读文本 
                        while (ret == 0 && swbuff[0] == 0x6C)				//重发命令
                        {
                            le = (swbuff[1] & 0x0000ff);
                            ret = Transmit(new byte[] { 0x00, 0xB0, BHi, BLo }, null, ref le, out inbuff, out swbuff);
                        }
                        if (ret != 0)
                            break;

                        if (swbuff[0] == 0x90)
                        {
                            ms.Write(inbuff, 0, le);
                            if (inbuff.Length < le)
                                break;
                        }
                        else if (swbuff[0] == 0x6B)
                        {
                            break;
                        }
                        offset += le;
                    }
                }

                // Parsing runs only when every transmit succeeded; after a failure values keeps
                // the previous card's fields.
                if (ret == 0)
                {
                    //结果写入
                    values.Clear();
                    ms.Position = 0;
                    // Each record is a marker byte, one skipped byte, a length byte and that many
                    // UTF-8 bytes; a zero marker ends the list and at most 20 records are read.
                    // For example 01, any byte, 03 and then three text bytes add one three-byte
                    // string.
                    for (int i = 0; i < 20; i++)
                    {
                        if (ms.ReadByte() == 0)
                            break;
                        ms.ReadByte();
                        int nLength = ms.ReadByte();
                        // At the end of the stream ReadByte returns -1; that is not 0 and fails
                        // this test, so the remaining passes add nothing.
                        if (nLength >= 0)
                        {
                            inbuff = new byte[nLength];
                            ms.Read(inbuff, 0, nLength);
                            values.Add(Encoding.UTF8.GetString(inbuff));
                        }
                    }
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                ret = (uint)Errors.ErrFatal; // SCARD_F_INTERNAL_ERROR
                MessageBox.Show(ex.ToString(), "TORRIDOR.Cid.dll", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Disconnect(); // also after a failed transmit or an exception: releases the card and its transaction
                _busy = 0;
            }

            // Disposed after the try, on both the success path and the caught-exception path.
            ms.Dispose();
            return ret;
        }

        public DialogResult SettingsShow()
        {
            DialogResult ret = DialogResult.OK;
            // Shows the settings form modally and returns the result it closed with; the form is
            // disposed once it closes.
            using (frmCidSettingsNone frm = new frmCidSettingsNone())
            {
                ret = frm.ShowDialog();
            }
            return ret;
        }

        public void SettingsSet(string parameter)
        {

        }
    }
}
