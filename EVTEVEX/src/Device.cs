/*
 * Wraps a card reader driven through the TORRIDOR.Cid Reader class and exchanges request and reply
 * blocks with it. The constructor picks the reader model name, initialises the reader and applies
 * the port setting. Each Send method then checks ReaderName to cast ReaderObject to the SP300 or
 * SP30 class and calls its doTxn with a transaction type and the request bytes. The struct-based
 * methods convert the request with CUtil.StructToByte and the reply with CUtil.ByteToStruct, while
 * Send and SendPosPayment pass raw bytes both ways. A nonzero doTxn result becomes an exception,
 * and optional logging writes requests, replies and timings to files in the working folder.
 */
using System;
using TORRIDOR.Cid;
using EVTEVEX.Entity;
using TORRIDOR.OTSApi;

namespace EVTEVEX
{
    class Device
    {
        /// <summary>
        /// Created with the object; the constructor runs Init on it before any Send method reads
        /// ReaderName or ReaderObject.
        /// </summary>
        private Reader reader = new Reader();
        /// <summary>
        /// Per instance and off by default, unlike the static flag in CardHost.
        /// </summary>
        private bool flagLog = false;

        public void setFlagLog(bool flag)
        {
            this.flagLog = flag;
        }

        public Device(DeviceType devType, string port)
        {
            string type = null;

            // Only SP30 and SP300 are mapped. Any other DeviceType leaves type null, and that null
            // is passed to Init unchanged.
            switch (devType)
            {
                case DeviceType.SP30:
                    type = "PAX Reader SP30";
                    break;
                case DeviceType.SP300:
                    type = "PAX Reader SP300";
                    break;
            }

            // Create a reader
            reader.Init(type);

            // Read settings
            reader.SettingsRead();

            // Modify settings to choosen interface, port, baud rate, IP etc.
            reader.SettingsSet(port);
        }

        /// <summary>
        /// Sends a PAXRequest1 and returns the reply as PAXResponse1. On success with logging on,
        /// the Data field of the reply is written to ISO8583Req_.log. A nonzero result throws an
        /// exception whose message is the matching Errors member name, or the number itself when
        /// Errors has no member with that value.
        /// </summary>
        public PAXResponse1 Send1(int type, PAXRequest1 request)
        {
            int sw1 = 0, sw2 = 0;
            byte[] baIn = null;
            // Marshal.SizeOf gives the unmanaged size of the struct. Because baOut is then passed
            // as an out argument, the array that doTxn assigns replaces this one, so this size
            // does not bound the reply.
            byte[] baOut = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(PAXResponse1))];

            baIn = CUtil.StructToByte(request);

            if (flagLog)
            {
                Func.WriteBytesToFile(CConst.GetWorkingFolder() + "\\Send1Req_.log", baIn);
                Func.WriteLog(CConst.GetWorkingFolder() + "\\Send1ReqTime.log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + type.ToString());   // Log
            }

            // The model is chosen by comparing ReaderName with the exact strings set in the
            // constructor. A name matching neither falls through to the "Unknown device!"
            // exception.
            if (reader.ReaderName.Equals("PAX Reader SP300"))
            {
                PaxReaderSP300 reader2 = (PaxReaderSP300)reader.ReaderObject;

                // doTxn fills sw1 and sw2 through ref. Send1 and Send2 do not use them, while
                // Send3, SendPosPayment2, Send and SendPosPayment pass them to DeviceLog.
                uint res = reader2.doTxn(type, baIn, out baOut, ref sw1, ref sw2);

                // Zero is the only success result, and the reply bytes are converted to the struct
                // only in that case.
                if (res == 0)
                {
                    PAXResponse1 response = (PAXResponse1)CUtil.ByteToStruct(baOut, typeof(PAXResponse1));

                    if (flagLog)
                    {
                        Func.WriteBytesToFile(CConst.GetWorkingFolder() + "\\ISO8583Req_.log", response.Data); // Log
                        Func.WriteLog(CConst.GetWorkingFolder() + "\\Send1ResTime.log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + type.ToString());
                    }

                    return response;
                }
                else
                {
                    // Enum.GetName returns null when no Errors member has this value. For example,
                    // an undefined code 1234 produces the message "1234".
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }

                }
            }
            else if (reader.ReaderName.Equals("PAX Reader SP30"))
            {
                // This branch logs only the reply Data on success, with no timing line for the
                // reply.
                PaxReaderSP30 reader2 = (PaxReaderSP30)reader.ReaderObject;
                baIn = CUtil.StructToByte(request);
                uint uiRes = reader2.doTxn(type, baIn, out baOut, ref sw1, ref sw2);

                if (uiRes == 0)
                {
                    PAXResponse1 response = (PAXResponse1)CUtil.ByteToStruct(baOut, typeof(PAXResponse1));

                    if (flagLog)
                        Func.WriteBytesToFile(CConst.GetWorkingFolder() + "\\ISO8583Req_.log", response.Data); // Log

                    return response;
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), uiRes);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(uiRes.ToString());
                    }
                }
            }
            else
            {
                throw new Exception("Unknown device!");
            }
        }

        /// <summary>
        /// Same exchange as Send1, but with PAXRequest2 and PAXResponse2. On the SP300 branch the
        /// reply time and raw reply bytes are logged before the result is checked, so a failed
        /// exchange is logged too. The SP30 branch logs nothing after the call.
        /// </summary>
        public PAXResponse2 Send2(int type, PAXRequest2 request)
        {
            int sw1 = 0, sw2 = 0;
            byte[] baIn = null;
            byte[] baOut = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(PAXResponse2))];

            baIn = CUtil.StructToByte(request);
            if (flagLog)
            {
                Func.WriteLog(CConst.GetWorkingFolder() + "\\Send2ReqTime.log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + type.ToString());   // Log
                Func.WriteBytesToFile(CConst.GetWorkingFolder() + "\\Send2Req_.log", baIn);
            }

            if (reader.ReaderName.Equals("PAX Reader SP300"))
            {
                PaxReaderSP300 reader2 = (PaxReaderSP300)reader.ReaderObject;

                uint res = reader2.doTxn(type, baIn, out baOut, ref sw1, ref sw2);

                if (flagLog)
                {
                    Func.WriteLog(CConst.GetWorkingFolder() + "\\Send2ResTime.log", DateTime.Now.ToString("HH:mm:ss:ffff") + ": " + type.ToString());   // Log
                    Func.WriteBytesToFile(CConst.GetWorkingFolder() + "\\send2Res.log", baOut);
                }

                if (res == 0)
                {
                    return (PAXResponse2)CUtil.ByteToStruct(baOut, typeof(PAXResponse2));
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }

                }
            }
            else if (reader.ReaderName.Equals("PAX Reader SP30"))
            {
                PaxReaderSP30 reader2 = (PaxReaderSP30)reader.ReaderObject;
                baIn = CUtil.StructToByte(request);
                uint uiRes = reader2.doTxn(type, baIn, out baOut, ref sw1, ref sw2);

                if (uiRes == 0)
                {
                    return (PAXResponse2)CUtil.ByteToStruct(baOut, typeof(PAXResponse2));
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), uiRes);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(uiRes.ToString());
                    }
                }
            }
            else
            {
                throw new Exception("Unknown device!");
            }
        }

        /// <summary>
        /// Sends a PAXRequest1 and reads the reply as PAXResponse2. Both branches pass type,
        /// request, reply, result and status words to DeviceLog before the result is checked, so
        /// failed exchanges are logged as well.
        /// </summary>
        public PAXResponse2 Send3(int type, PAXRequest1 request)
        {
            int sw1 = 0, sw2 = 0;
            byte[] baIn = null;

            if (reader.ReaderName.Equals("PAX Reader SP300"))
            {
                PaxReaderSP300 reader2 = (PaxReaderSP300)reader.ReaderObject;

                // The request is converted only after the model is known, so an unrecognised
                // reader throws without converting it.
                byte[] baOut = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(PAXResponse2))];

                baIn = CUtil.StructToByte(request);
                
                uint res = reader2.doTxn(type, baIn, out baOut, ref sw1, ref sw2);

                if (flagLog)
                    DeviceLog(type, baIn, baOut, res, sw1, sw2);

                if (res == 0)
                {
                    return (PAXResponse2)CUtil.ByteToStruct(baOut, typeof(PAXResponse2));
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }

                }
            }
            else if (reader.ReaderName.Equals("PAX Reader SP30"))
            {
                PaxReaderSP30 reader2 = (PaxReaderSP30)reader.ReaderObject;

                byte[] baOut = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(PAXResponse2))];

                baIn = CUtil.StructToByte(request);
                
                uint res = reader2.doTxn(type, baIn, out baOut, ref sw1, ref sw2);

                if (flagLog)
                    DeviceLog(type, baIn, baOut, res, sw1, sw2);

                if (res == 0)
                {
                    return (PAXResponse2)CUtil.ByteToStruct(baOut, typeof(PAXResponse2));
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }
                }
            }
            else
            {
                throw new Exception("Unknown device!");
            }
        }

        /// <summary>
        /// Same pattern as Send3, for the posPaymentRequest2 and posPaymentResponse2 structs.
        /// </summary>
        public posPaymentResponse2 SendPosPayment2(int type, posPaymentRequest2 request)
        {
            int sw1 = 0, sw2 = 0;
            byte[] baIn = null;

            if (reader.ReaderName.Equals("PAX Reader SP300"))
            {
                PaxReaderSP300 reader2 = (PaxReaderSP300)reader.ReaderObject;

                byte[] baOut = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(posPaymentResponse2))];

                baIn = CUtil.StructToByte(request);
                
                uint res = reader2.doTxn(type, baIn, out baOut, ref sw1, ref sw2);

                if (flagLog)
                    DeviceLog(type, baIn, baOut, res, sw1, sw2);

                if (res == 0)
                {
                    return (posPaymentResponse2)CUtil.ByteToStruct(baOut, typeof(posPaymentResponse2));
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }

                }
            }
            else if (reader.ReaderName.Equals("PAX Reader SP30"))
            {
                PaxReaderSP30 reader2 = (PaxReaderSP30)reader.ReaderObject;

                byte[] baOut = new byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(posPaymentResponse2))];

                baIn = CUtil.StructToByte(request);
                
                uint res = reader2.doTxn(type, baIn, out baOut, ref sw1, ref sw2);

                // null is passed as the request here, so for the SP30 only the summary line and
                // the reply dump are written.
                if (flagLog)
                    DeviceLog(type, null, baOut, res, sw1, sw2);

                if (res == 0)
                {
                    return (posPaymentResponse2)CUtil.ByteToStruct(baOut, typeof(posPaymentResponse2));
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }
                }
            }
            else
            {
                throw new Exception("Unknown device!");
            }
        }

        /// <summary>
        /// Passes request bytes that are already built and returns the reply bytes unconverted. The
        /// 512-byte array is replaced by the one doTxn assigns through out, so callers receive
        /// whatever length the reader returns.
        /// </summary>
        public byte[] Send(int type, byte[] data)
        {
            int sw1 = 0, sw2 = 0;

            if (reader.ReaderName.Equals("PAX Reader SP300"))
            {
                PaxReaderSP300 reader2 = (PaxReaderSP300)reader.ReaderObject;

                byte[] baOut = new byte[512];

                uint res = reader2.doTxn(type, data, out baOut, ref sw1, ref sw2);
                
                if (flagLog)
                    DeviceLog(type, data, baOut, res, sw1, sw2);

                if (res == 0)
                {
                    // Returned as is. Any struct conversion is up to the caller.
                    return baOut;
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }

                }
            }
            else if (reader.ReaderName.Equals("PAX Reader SP30"))
            {
                PaxReaderSP30 reader2 = (PaxReaderSP30)reader.ReaderObject;

                byte[] baOut = new byte[512];

                uint uiRes = reader2.doTxn(type, data, out baOut, ref sw1, ref sw2);

                if (flagLog)
                    DeviceLog(type, data, baOut, uiRes, sw1, sw2);

                if (uiRes == 0)
                {
                    return baOut;
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), uiRes);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(uiRes.ToString());
                    }
                }
            }
            else
            {
                throw new Exception("Unknown device!");
            }
        }

        /// <summary>
        /// Raw-byte exchange like Send, used for payment messages. The reply is returned as bytes
        /// for the caller to convert.
        /// </summary>
        public byte[] SendPosPayment(int type, byte[] data)
        {
            int sw1 = 0, sw2 = 0;

            if (reader.ReaderName.Equals("PAX Reader SP300"))
            {
                PaxReaderSP300 reader2 = (PaxReaderSP300)reader.ReaderObject;

                byte[] baOut = new byte[2048];

                uint res = reader2.doTxn(type, data, out baOut, ref sw1, ref sw2);

                if (flagLog)
                    DeviceLog(type, data, baOut, res, sw1, sw2);

                if (res == 0)
                {
                    if (flagLog)
                    {
                        // Used only for logging: the reply is converted to posPaymentResponse1 to
                        // write its Data field, and the unconverted bytes are still what is
                        // returned. The SP30 branch does not write this file.
                        posPaymentResponse1 response = (posPaymentResponse1)CUtil.ByteToStruct(baOut, typeof(posPaymentResponse1));

                        Func.WriteBytesToFile(CConst.GetWorkingFolder() + "\\ISO8583Res.log", response.Data); // Log
                    }

                    return baOut;
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }

                }
            }
            else if (reader.ReaderName.Equals("PAX Reader SP30"))
            {
                PaxReaderSP30 reader2 = (PaxReaderSP30)reader.ReaderObject;

                byte[] baOut = new byte[2048];

                uint res = reader2.doTxn(type, data, out baOut, ref sw1, ref sw2);
                
                if (flagLog)
                    DeviceLog(type, data, baOut, res, sw1, sw2);

                if (res == 0)
                {
                    return baOut;
                }
                else
                {
                    string errInfo = Enum.GetName(typeof(Errors), res);
                    if (errInfo != null)
                    {
                        throw new Exception(errInfo);
                    }
                    else
                    {
                        throw new Exception(res.ToString());
                    }
                }
            }
            else
            {
                throw new Exception("Unknown device!");
            }
        }

        /// <summary>
        /// Appends one summary line per exchange to a daily file. It also appends hex dumps of the
        /// request and reply to per-type daily files when they are non-empty. For example, type 7
        /// with 120 request bytes and 300 reply bytes writes "... Send: type=7, res=0, sw1=0,
        /// sw2=0, data[120], result[300]" and adds to the EVTEVEX_Device_7_data and
        /// EVTEVEX_Device_7_result files for that day.
        /// </summary>
        private static void DeviceLog(int type, byte[] data, byte[] result, uint res, int sw1, int sw2)        
        {
            // A null array counts as length 0, which also skips its hex dump below.
            int nSendLen = data != null ? data.Length : 0;
            int nRecvLen = result != null ? result.Length : 0;

            string sResult = string.Format("{0} Send: type={1}, res={2}, sw1={3}, sw2={4}, data[{5}], result[{6}]"
                                            , DateTime.Now.ToString("HH:mm:ss:ffff")
                                            , type, res, sw1, sw2
                                            , nSendLen, nRecvLen);

            // The yyyyMMdd suffix starts a new file each day, so entries from different days are
            // kept apart.
            Func.WriteLog(CConst.GetWorkingFolder() + "\\EVTEVEX_Device" + DateTime.Now.ToString("_yyyyMMdd") + ".log", sResult);
            if (nSendLen > 0)
            {
                Func.WriteBytesToHex(CConst.GetWorkingFolder() + "\\EVTEVEX_Device_" + type.ToString() + "_data" + DateTime.Now.ToString("_yyyyMMdd") + ".log", data);
            }
            if (nRecvLen > 0)
            {
                Func.WriteBytesToHex(CConst.GetWorkingFolder() + "\\EVTEVEX_Device_" + type.ToString() + "_result" + DateTime.Now.ToString("_yyyyMMdd") + ".log", result);
            }
        }
    }
}
