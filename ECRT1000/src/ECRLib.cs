/*
 * Drives a payment terminal over a serial port with framed request and reply messages, and passes
 * host traffic that the terminal asks for over TCP or TLS. Connect opens the port and starts a
 * background reader. The reader parses incoming frames, acknowledges each one, and puts it on a
 * lock-guarded queue along with bare ACK and NACK bytes. Each public transaction builds an
 * ECRCommand and sends it through sendMsg, which frames it with the shared static sequence number
 * and waits for an ACK. The transaction then polls the queue for a reply carrying that sequence
 * number, and replies marked ISO 8583 go to a host through isoSendReceive before waiting resumes.
 * Disconnect stops the reader before closing the port.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Ports;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace ECRT1000
{
	/// <summary>
	/// One instance owns one serial port, one reader thread and one reply queue. The sequence
	/// counter is static, so every instance in the process stamps its frames from the same value.
	/// </summary>
	public class ECRLib
	{
		/// <summary>
		/// Marks the start of a framed message, in both directions.
		/// </summary>
		public const byte SOH = 0x01;
		/// <summary>
		/// ACK and NACK travel as single bytes outside any frame. The reader turns each one into a
		/// message that has only a header.
		/// </summary>
		public const byte ACK = 0x06;
		public const byte NACK = 0x15;

		private SerialPort port;
		private Thread readThread;
		/// <summary>
		/// Filled by the reader thread and drained by receiveMsg(long). Every access goes through
		/// lock(rxMsgs), because the two run on different threads.
		/// </summary>
		private Queue<ECRMessage> rxMsgs;
		/// <summary>
		/// Written into byte 3 of every outgoing frame. Transactions read it before sending so that
		/// they can match the reply, which must carry the same value.
		/// </summary>
		private static byte comSeqNo = 0;

		/// <summary>
		/// Keeps the counter in 0..99: 98 becomes 99, and 99 steps to 100 and is reset to 0.
		/// </summary>
		private void IncSeqNo()
		{
			comSeqNo++;
			if (comSeqNo > 99)
				comSeqNo = 0;
		}

		/// <summary>
		/// Both timeouts are in milliseconds and apply until Connect replaces them with its
		/// second-based arguments.
		/// </summary>
		private long ACK_TIMEOUT = 5000;
		private long MSG_TIMEOUT = 200000;

		/// <summary>
		/// Checked on every pass of the reader loop. Disconnect clears it to end the thread.
		/// </summary>
		private bool readThreadContinue = true;

		public ECRLib()
		{
			port = new SerialPort();
			rxMsgs = new Queue<ECRMessage>();
		}

		/// <summary>
		/// A finalizer, so the reader is stopped and the port closed if the object is collected
		/// while still connected.
		/// </summary>
		~ECRLib()
		{
			this.Disconnect();
		}

		/// <summary>
		/// Reads whatever text is buffered and logs it at error level. Bytes taken here are gone
		/// from the port and can no longer reach backThreadPortRead.
		/// </summary>
		private static void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e) {

            SerialPort sp = (SerialPort)sender;
            string inData = sp.ReadExisting();
			ECRLogger.logError("DataReceivedHandler", inData);
        }


		/// <summary>
		/// Returns false when the port is already open, or when Open fails with one of the three
		/// caught exception types. Any other exception propagates to the caller.
		/// </summary>
		public bool Connect(
			string portName = "COM1",
			int BaudRate= 19200,
			int Data = 8,
			Parity ParityNone = Parity.None,
			int TimeOut = 60,
			int AckTimeOut = 5
		)
		{
			string func = "Connect";

			if (port == null || port.IsOpen == true)
				return false;

			try
			{
				// Converts seconds to milliseconds: the defaults 60 and 5 give 60000 and 5000.
				// These run before Open, so a failed open still leaves the new timeouts in place.
				MSG_TIMEOUT = TimeOut * 1000;
				ACK_TIMEOUT = AckTimeOut * 1000;

				port.BaudRate = BaudRate;
				port.DataBits = Data;
				// Stop bits are fixed at one. Only baud rate, data bits, parity and port name come
				// from the arguments.
				port.StopBits = StopBits.One;
				port.Parity = ParityNone;
				port.PortName = portName;
				port.Open();
			}
			catch (UnauthorizedAccessException ex) {
				ECRLogger.logError(func, ex.Message);
				return false;
			}
			catch (IOException ex) {
				ECRLogger.logError(func, ex.Message);
				return false;
			}
			catch (ArgumentException ex) {
				ECRLogger.logError(func, ex.Message);
				return false;
			}

			// A new reader starts only when none exists. Disconnect nulls the field, so connecting
			// again afterwards starts a fresh thread.
			if (readThread == null)
			{
				readThread = new Thread(backThreadPortRead);
				readThreadContinue = true;
				readThread.Start();

				ECRLogger.logDebug(func, string.Format("Port [{0}]/[{1}]", portName, BaudRate));
			}

			return true;
		}


		/// <summary>
		/// Stops the reader first so that it is no longer touching the port when the port closes.
		/// Join blocks until the loop sees the cleared flag, which it checks at least once per
		/// millisecond-long sleep.
		/// </summary>
		public void Disconnect()
		{
			string func = "Disconnect";

			if (readThread != null) {
				readThreadContinue = false;
				Thread.Sleep(100);
				readThread.Join();
				readThread = null;
			}

			if (port != null && port.IsOpen == true)
			{
				// Pending bytes in both directions are dropped before closing. When the port is
				// not open, only the thread shutdown above runs.
				port.DiscardInBuffer();
				port.DiscardOutBuffer();
				port.Close();

				ECRLogger.logDebug(func, "Closed");
			}
		}

		public bool isConnected()
		{
			return port != null && port.IsOpen ? true : false;
		}

		/// <summary>
		/// Captures the sequence number, sends command 1 with the amount and optional reference and
		/// merchant index, then waits for the matching reply. It returns that reply's field map, or
		/// null on send failure, relay failure or exception.
		/// </summary>
		public Dictionary<ECRField, object> Sale(double amount, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "Sale()";

			try {
				// Read before sending because sendMsg stamps the frame with this same value, and
				// receiveMsg uses it to discard replies that belong to other exchanges.
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(1);
				cmd.addField(ECRField.TransAmount, amount);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);
				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				// The terminal may answer with one or more ISO 8583 relay requests before the
				// final result. Each relay request is forwarded to the host, and the loop waits
				// again on the same sequence number until a reply of any other function id
				// arrives.
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				// The caller gets the field map of the last reply, the first one that was not a
				// relay request.
				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Sends command 15 and returns the first reply with the matching sequence number. It has
		/// no relay loop, so that reply is returned whatever its function id.
		/// </summary>
		public Dictionary<ECRField, object> UMoney(double amount, string ecrRefNo, string bCard = "0")
		{
			string func = "UMoney()";

			try
			{
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(15);
				cmd.addField(ECRField.TransAmount, amount);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);
				// Only the exact string "1" adds the entry-mode field. Any other value, including
				// the default "0", leaves it out.
				if (bCard == "1")
					cmd.addField(ECRField.EntryMode, "1");


				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false)
				{
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = receiveMsg(seqNo, MSG_TIMEOUT);

				return rsp.fields;
			}
			catch (Exception ex)
			{
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Sends command 17 with optional host index and reference, and returns the first matching
		/// reply without relaying.
		/// </summary>
		public Dictionary<ECRField, object> UMoneySettle(string hostIndex, string ecrRefNo)
		{
			string func = "UMoneySettle()";

			try
			{
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(17);
				if (hostIndex != null)
					cmd.addField(ECRField.HostIndex, hostIndex);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false)
				{
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = receiveMsg(seqNo, MSG_TIMEOUT);

				return rsp.fields;
			}
			catch (Exception ex)
			{
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Same flow as the other Sale overload, with a card-type field that is always sent: "F"
		/// when enableFoodCard is true, otherwise "N".
		/// </summary>
		public Dictionary<ECRField, object> Sale(double amount, bool enableFoodCard, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "Sale()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(1);
				cmd.addField(ECRField.TransAmount, amount);

				if (enableFoodCard)
					cmd.addField(ECRField.CardType, "F");
				else
					cmd.addField(ECRField.CardType, "N");

				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 13 with amount, optional reference and merchant index. It uses the relay loop
		/// like Sale.
		/// </summary>
		public Dictionary<ECRField, object> Deposit(double amount, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "Deposit()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(13);
				cmd.addField(ECRField.TransAmount, amount);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}
				
				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}
        
        /// <summary>
        /// Command 14 carries only the optional reference. The first matching reply is returned
        /// without relaying.
        /// </summary>
        public Dictionary<ECRField, object> IDCard(string ecrRefNo)
        {
            string func = "IDCard()";

            try
            {
                byte seqNo = comSeqNo;

                ECRCommand cmd = new ECRCommand(14);

                if (ecrRefNo != null)
                    cmd.addField(ECRField.ECRRefNo, ecrRefNo);

                byte[] hexMsg = cmd.encode();

                if (sendMsg(hexMsg) == false)
                {
                    ECRLogger.logError(func, "failed");
                    return null;
                }
		ECRMessage rsp = receiveMsg(seqNo, MSG_TIMEOUT);

                return rsp.fields;
            }
            catch (Exception ex)
            {
                ECRLogger.logException(func, ex);
                return null;
            }
        }

        /// <summary>
        /// Command 3, built and relayed exactly like Sale.
        /// </summary>
        public Dictionary<ECRField, object> CashAdv(double amount, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "CashAdv()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(3);
				cmd.addField(ECRField.TransAmount, amount);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);
				
				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 4, built and relayed exactly like Sale.
		/// </summary>
		public Dictionary<ECRField, object> Refund(double amount, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "Refund()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(4);
				cmd.addField(ECRField.TransAmount, amount);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);
				
				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 5 carries the total in TransAmount and the cash part in AdditionalAmount as two
		/// separate fields.
		/// </summary>
		public Dictionary<ECRField, object> CashBack(double totalAmount, double cashAmount, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "CashBack()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(5);
				cmd.addField(ECRField.TransAmount, totalAmount);
				cmd.addField(ECRField.AdditionalAmount, cashAmount);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					// A timed-out wait returns null here before the function id is read.
					if (rsp == null) return null;
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// The trace number is added unconditionally. Password, reference and merchant index are
		/// added only when non-null.
		/// </summary>
		public Dictionary<ECRField, object> Void(string traceNum, string passw, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "Void()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(6);
				cmd.addField(ECRField.TraceNumber, traceNum);
				if (passw != null)
					cmd.addField(ECRField.Password, passw);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);
				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 10 with the amount, relayed like Sale.
		/// </summary>
		public Dictionary<ECRField, object> PreAuthorization(double transAmount, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "PreAuthorization()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(10);
				cmd.addField(ECRField.TransAmount, transAmount);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 11. The host reference travels in the RRN field, and merchantIndex has no
		/// default here, unlike the other transactions.
		/// </summary>
		public Dictionary<ECRField, object> Completion(double transAmount, string hostRefNo, string ecrRefNo, string merchantIndex)
		{
			string func = "Completion()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(11);
				cmd.addField(ECRField.TransAmount, transAmount);
				if (hostRefNo != null)
					cmd.addField(ECRField.RRN, hostRefNo);
				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 16 with optional host, reference and merchant index, using the relay loop.
		/// </summary>
		public Dictionary<ECRField, object> Settlement(string hostIndex, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "settlement()";

			try
			{
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(16);
				if (hostIndex != null)
					cmd.addField(ECRField.HostIndex, hostIndex);

				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false)
				{
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;

				while (true)
				{
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex)
			{
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 7 is sent with no fields at all.
		/// </summary>
		public Dictionary<ECRField, object> BalanceInquiry()
		{
			string func = "BalanceInquiry()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(7);
				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}


		/// <summary>
		/// Command 9 with optional host, reference and merchant index, using the relay loop.
		/// </summary>
		public Dictionary<ECRField, object> Logon(string hostIndex, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "Logon()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(9);
				if (hostIndex != null)
					cmd.addField(ECRField.HostIndex, hostIndex);

				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 18. It differs from Logon only in the command number and the info log line
		/// written after the ACK.
		/// </summary>
		public Dictionary<ECRField, object> EwkDownload(string hostIndex, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "EwkDownload()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(18);
				if (hostIndex != null)
					cmd.addField(ECRField.HostIndex, hostIndex);

				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRLogger.logInfo(func, "Call from EwkDownload");
				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 19, the same shape as EwkDownload.
		/// </summary>
		public Dictionary<ECRField, object> KeyDownload(string hostIndex, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "KeyDownload()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(19);
				if (hostIndex != null)
					cmd.addField(ECRField.HostIndex, hostIndex);

				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRLogger.logInfo(func, "Call from KeyDownload");
				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 20, the same shape as EwkDownload.
		/// </summary>
		public Dictionary<ECRField, object> HSMDownload(string hostIndex, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "HSMDownload()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(20);
				if (hostIndex != null)
					cmd.addField(ECRField.HostIndex, hostIndex);

				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);
				
				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRLogger.logInfo(func, "Call from HSMDownload");
				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 21. The szJson text goes into the BinList field unchanged.
		/// </summary>
		public Dictionary<ECRField, object> CardAcquisition(string szJson, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "CardAcquisition()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(21);

				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);
				if (szJson != null)
					cmd.addField(ECRField.BinList, szJson);
				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRLogger.logInfo(func, "Call from CardAcquisition");
				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Command 22 with only the optional reference and merchant index.
		/// </summary>
		public Dictionary<ECRField, object> LastTransaction(string ecrRefNo, string merchantIndex = "0")
		{
			string func = "LastTransaction()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(22);

				if (ecrRefNo != null)
					cmd.addField(ECRField.ECRRefNo, ecrRefNo);
				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}
				ECRLogger.logInfo(func, "Call from LastTransaction");
				ECRMessage rsp = null;
				while (true)
				{
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}
				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Handles one relay request. It takes host address, port, connection type and outgoing
		/// bytes from the terminal's fields, falling back to the local defaults for any field that
		/// is absent. It exchanges the bytes with the host through StartClient and sends the host's
		/// answer back to the terminal.
		/// </summary>
		public bool isoSendReceive(ref ECRMessage msg) {
			string func = "ISO8583";

			string szHostIP = "192.168.1.4";    //IP của host
			string szHostPort = "4202";         //Port của host
			string szHostConType = "TCP";      //Kết nối host TCP or SSL
			string szMessageLength = "0";       //Chiều dài bản tin gửi đi

			byte[] hexSendMsg = new byte[4096]; //Chứa nội dung bản tin gửi đi
			byte[] hexReceiveMsg = new byte[4096];  //Chứa nội dung bản tin nhận về

			//Check and set config
			if (msg.fields.ContainsKey(ECRField.ISO8583HostIP)) {
				szHostIP = (string)msg.fields[ECRField.ISO8583HostIP];
				ECRLogger.logDebug(func, string.Format("Host IP {0}", szHostIP));
			}

			if (msg.fields.ContainsKey(ECRField.ISO8583Port)) {
				szHostPort = (string)msg.fields[ECRField.ISO8583Port];
				ECRLogger.logDebug(func, string.Format("Host Port {0}", szHostPort));
			}

			if (msg.fields.ContainsKey(ECRField.DDTD)) {
				szHostConType = (string)msg.fields[ECRField.DDTD];
				ECRLogger.logDebug(func, string.Format("Host ConType {0}", szHostConType));
			}

			if (msg.fields.ContainsKey(ECRField.ISO8583MsgLen)) {
				szMessageLength = (string)msg.fields[ECRField.ISO8583MsgLen];
				ECRLogger.logDebug(func, string.Format("Msg Len {0}", szMessageLength));
			}

			if (msg.fields.ContainsKey(ECRField.ISO8583Msg)) {
				hexSendMsg = (byte[])msg.fields[ECRField.ISO8583Msg];
				ECRLogger.logDebug(func, string.Format("hexSendMsg {0}", ECRHelper.bytesToHex(hexSendMsg)));
			}

			// int.Parse throws FormatException for a non-numeric port or length string, which also
			// propagates to the caller.
			int ret = StartClient(szHostIP, int.Parse(szHostPort), szHostConType, int.Parse(szMessageLength), hexSendMsg, hexReceiveMsg);

			// When StartClient returns 0 or -1, nothing goes to the terminal and the method still
			// returns true, so the caller's loop simply waits for the terminal's next message.
			if (ret > 0) {
				//Trả kết quả cho EDC
				byte[] ISO8583Msg = new byte[ret];
				// Trims the 4096-byte buffer to the received size; a 120-byte host reply becomes a
				// 120-byte field.
				Array.Copy(hexReceiveMsg, 0, ISO8583Msg, 0, ret);

				// Sent as an FN_ISO8583 command and framed with the current comSeqNo, the same
				// number the waiting transaction is matching on.
				ECRCommand cmd = new ECRCommand(ECRCommand.FN_ISO8583);
				cmd.addField(ECRField.ISO8583Msg, ISO8583Msg);

				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Command 33. Unlike the other transactions it always sends a host index.
		/// </summary>
		public Dictionary<ECRField, object> BatchTotal(string hostIndex, string merchantIndex = "0")
		{
			string func = "BatchTotal()";

			try {
				byte seqNo = comSeqNo;

				ECRCommand cmd = new ECRCommand(33);
				if (hostIndex != null)
					cmd.addField(ECRField.HostIndex, hostIndex);
				else {
					cmd.addField(ECRField.HostIndex, "0");
					cmd.addField(ECRField.HostName, "DEMOHOST");
				}

				if (merchantIndex != null)
					cmd.addField(ECRField.MerchantIndex, merchantIndex);
				
				byte[] hexMsg = cmd.encode();

				if (sendMsg(hexMsg) == false) {
					ECRLogger.logError(func, "failed");
					return null;
				}

				ECRMessage rsp = null;
				while (true) {
					rsp = receiveMsg(seqNo, MSG_TIMEOUT);
					if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
					if (isoSendReceive(ref rsp) == false)
						return null;
				}

				return rsp.fields;
			}
			catch (Exception ex) {
				ECRLogger.logException(func, ex);
				return null;
			}
		}

		/// <summary>
		/// Frames the payload as SOH, a two-byte big-endian length, the sequence byte, the payload
		/// and a trailing 0xFF, writes it, and then blocks until ACK, NACK or the ACK timeout.
		/// </summary>
		private bool sendMsg(byte[] msg)
		{
			string func = "WRITE";

			byte[] fullMsg = new byte[msg.Length + 5];

			// The length counts the sequence byte as well as the payload. A 10-byte payload gives
			// len 11, written as 0x00 0x0B, in a 15-byte frame.
			uint len = (uint)(msg.Length + 1);

			fullMsg[0] = SOH;
			fullMsg[1] = (byte)(len >> 8 & 0xFF);
			fullMsg[2] = (byte)(len & 0xFF);
			fullMsg[3] = comSeqNo;

			Array.Copy(msg, 0, fullMsg, 4, msg.Length);

			// The reader on the other side of this protocol expects exactly one byte after the
			// content, as backThreadPortRead does for incoming frames.
			fullMsg[fullMsg.Length - 1] = 0xFF;

			ECRLogger.logDebug(func, string.Format("HexData [{0}]", ECRHelper.bytesToHex(fullMsg)));

			// Clears unread input from the port buffer. Messages the reader already queued in
			// rxMsgs are not affected.
			port.DiscardInBuffer();
			port.DiscardOutBuffer();
			port.Write(fullMsg, 0, fullMsg.Length);


			// The send counts as successful only when an ACK is dequeued in time.
			return receiveACK();
		}


		/// <summary>
		/// Dequeues messages until it sees an ACK (true) or NACK (false), or until ACK_TIMEOUT
		/// milliseconds pass. Any framed message dequeued meanwhile is logged and dropped, so it is
		/// lost to later receiveMsg calls.
		/// </summary>
		private bool receiveACK()
		{
			string func = "READ";

			long elapsed = 0;
			long sTime = DateTime.Now.Ticks;
			while (elapsed < ACK_TIMEOUT)
			{
				ECRMessage rx = receiveMsg(ACK_TIMEOUT);

				if (rx == null) {
					Thread.Sleep(1);
				} else {
					if (rx.comType == ACK) {
						ECRLogger.logWarning(func, "ACK");
						return true;
					} else if (rx.comType == NACK) {
						ECRLogger.logWarning(func, "NACK");
						return false;
					}

					ECRLogger.logError(func, "skipping msg, ACK or NACK expected, seqNo = " + rx.comSeqNo.ToString());
				}

				// Ticks are 100 ns units, so dividing by TicksPerMillisecond (10000) gives
				// milliseconds: 50,000,000 ticks is 5000 ms.
				elapsed = (DateTime.Now.Ticks - sTime) / TimeSpan.TicksPerMillisecond;
			}

			ECRLogger.logError(func, "ACK timed out");

			return false;
		}


		/// <summary>
		/// Waits for a message with the given sequence number and drops any with a different
		/// number. The first match is returned whether it is an ACK, a NACK or a framed reply, and
		/// null is returned if none arrives in time.
		/// </summary>
		private ECRMessage receiveMsg(byte seqNo, long timeout)
		{
			string func = "receiveMsg";

			ECRMessage rx = null;
			long elapsed = 0;
			long sTime = DateTime.Now.Ticks;
			while (elapsed < timeout)
			{
				// Each inner wait is given the whole timeout, and elapsed time is checked only
				// between waits.
				rx = receiveMsg(timeout);

				if (rx == null) {
					Thread.Sleep(1);
				} else if (seqNo != rx.comSeqNo) {
					ECRLogger.logError(func, "seqNo mismatch: " + seqNo.ToString() + " != " + rx.comSeqNo.ToString() + ", skipping message");
					rx = null;
				} else if (rx.comType == ACK) {
					ECRLogger.logDebug(func, "received ACK");
					break;
				} else if (rx.comType == NACK) {
					ECRLogger.logError(func, "received NACK");
					break;
				} else
					break;

				elapsed = (DateTime.Now.Ticks - sTime) / TimeSpan.TicksPerMillisecond;
			}

			if (rx == null) {
				ECRLogger.logError(func, string.Format("timed out [{0}]", timeout));
			}

			return rx;
		}

		/// <summary>
		/// Opens a TCP connection, optionally wrapped in TLS, writes the whole message, and does a
		/// single read into hexResponse. It returns the byte count from that read, or -1 when any
		/// exception occurs; the exception is logged at debug level.
		/// </summary>
		int StartClient(string szHostIP, int inPortNum, string szConType, int inMsgLen, byte[] hexMessage, byte[] hexResponse)
		{
			int inLen = -1;

			try {
				// Only the exact string "SSL" selects TLS. Any other value, including "TCP" or
				// lower-case "ssl", uses plain TCP.
				if (szConType == "SSL") {
					TcpClient client = new TcpClient(szHostIP, inPortNum);

					NetworkStream stream = client.GetStream();

					// The client certificate path comes from the application's configuration. A
					// missing or empty value throws here, and the catch below turns it into a -1
					// result.
					string filePath = ConfigurationManager.AppSettings["SSL_CERT_PATH"];
					ECRLogger.logDebug("filePath ", filePath);
					if (string.IsNullOrEmpty(filePath)) {
						throw new ConfigurationErrorsException("SSL_CERT_PATH not specified in configuration file.");
					}


					X509Certificate cert = X509Certificate.CreateFromCertFile(filePath);
					ECRLogger.logDebug("StartClient", "Certificate created");

					X509CertificateCollection certcoll = new X509CertificateCollection();
					certcoll.Add(cert);

					SslStream ssl = new SslStream(stream, false, new RemoteCertificateValidationCallback(CertificateValidationCallback));
					// Authenticates with TLS 1.2 only, expects the server name "pos" and skips the
					// revocation check. The callback below decides whether the server certificate
					// is accepted.
					ssl.AuthenticateAsClient("pos", certcoll, SslProtocols.Tls12, false);
					ssl.Write(hexMessage, 0, hexMessage.Length);

					ECRLogger.logDebug("StartClient SSL", string.Format("Sent: {0}", hexMessage.Length));

					// Returns only the bytes delivered by this one read, at most the buffer's 4096
					// bytes.
					inLen = ssl.Read(hexResponse, 0, hexResponse.Length);

					ASCIIEncoding encoding = new ASCIIEncoding();
					encoding.GetString(hexResponse, 0, inLen);

					ECRLogger.logDebug("StartClient SSL", string.Format("Received: {0}", inLen));

					stream.Close();
					client.Close();
				} else {
					ECRLogger.logDebug("StartClient", "TCP");
					TcpClient client = new TcpClient(szHostIP, inPortNum);

					NetworkStream stream = client.GetStream();
					stream.Write(hexMessage, 0, hexMessage.Length);

					ECRLogger.logDebug("StartClient TCP", string.Format("Sent: {0}", hexMessage.Length));

					inLen = stream.Read(hexResponse, 0, hexResponse.Length);

					ASCIIEncoding encoding = new ASCIIEncoding();
					encoding.GetString(hexResponse, 0, inLen);

					ECRLogger.logDebug("StartClient TCP", string.Format("Received: {0}", inLen));

					stream.Close();
					client.Close();
				}
			} catch (Exception e) {
				ECRLogger.logDebug("StartClient", e.ToString());
			}
			return inLen;
		}

		/// <summary>
		/// Accepts the server certificate only when the platform reports no policy errors. For
		/// example, a name other than "pos" or an untrusted chain makes the handshake fail.
		/// </summary>
		private static bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Polls the shared queue once a millisecond and returns the first message found, or null
		/// after timeout milliseconds.
		/// </summary>
		private ECRMessage receiveMsg(long timeout)
		{
			string func = "READ";

			ECRMessage rx = null;
			long elapsed = 0;
			long sTime = DateTime.Now.Ticks;
			while (elapsed < timeout)
			{
				// The lock matters because the reader thread enqueues concurrently, and Queue is
				// not thread-safe by itself.
				lock (rxMsgs) {
					if (rxMsgs.Count > 0)
						rx = rxMsgs.Dequeue();
				}

				if (rx != null) break;

				Thread.Sleep(1);

				elapsed = (DateTime.Now.Ticks - sTime) / TimeSpan.TicksPerMillisecond;
			}

			if (rx == null) {
				ECRLogger.logError(func, string.Format("timed out [{0}]", timeout));
			}

			return rx;
		}

		/// <summary>
		/// Command 12 with amount, reference, invoice, account and merchant index, using the relay
		/// loop. There is no try/catch, so exceptions reach the caller instead of becoming null.
		/// </summary>
		public Dictionary<ECRField, object> Payment(double totalAmount, string szInvoice, string szAccount, string ecrRefNo, string merchantIndex = "0")
		{
			string func = "Payment";
			byte seqNo = comSeqNo;

			ECRCommand cmd = new ECRCommand(12);

			cmd.addField(ECRField.TransAmount, totalAmount);


			if (ecrRefNo != null)
				cmd.addField(ECRField.ECRRefNo, ecrRefNo);
			if (szInvoice != null)
				cmd.addField(ECRField.Invoice, szInvoice);
			if (szAccount != null) {
				cmd.addField(ECRField.Account, szAccount);
				// Writes the account value to the log at error level.
				ECRLogger.logError("szAccount", szAccount);
			}

			if (merchantIndex != null)
				cmd.addField(ECRField.MerchantIndex, merchantIndex);

			byte[] hexMsg = cmd.encode();

			if (sendMsg(hexMsg) == false) {
				ECRLogger.logError(func, "failed");
				return null;
			}

			ECRMessage rsp = null;
			while (true) {
				rsp = receiveMsg(seqNo, MSG_TIMEOUT);
				if (rsp == null) return null;
				if (rsp.comFunctionID != ECRCommand.FN_ISO8583) break;
				if (isoSendReceive(ref rsp) == false)
					return null;
			}

			return rsp.fields;
		}

		/// <summary>
		/// Sends an FN_PING command with a fixed field and returns true once a matching reply
		/// arrives. Every field of that reply is logged.
		/// </summary>
		private bool sendPing()
		{
			string func = "sendPing()";

			byte seqNo = comSeqNo;

			ECRCommand cmd = new ECRCommand(ECRCommand.FN_PING);
			cmd.addField(ECRField.PPPing, "0000");
			byte[] hexMsg = cmd.encode();

			if (sendMsg(hexMsg) == false) {
				ECRLogger.logError(func, "failed");
				return false;
			}

			ECRMessage rsp = receiveMsg(seqNo, MSG_TIMEOUT);
			if (rsp == null) return false;

			foreach (ECRField key in rsp.fields.Keys)
				ECRLogger.logDebug(func, key.ToString() + " = " + rsp.fields[key].ToString());

			return true;
		}

		/// <summary>
		/// Builds the same ping command as sendPing, but returns the raw matching reply or null.
		/// </summary>
		private ECRMessage sendPong()
		{
			string func = "sendPong()";

			byte seqNo = comSeqNo;

			ECRCommand cmd = new ECRCommand(ECRCommand.FN_PING);
			cmd.addField(ECRField.PPPing, "0000");
			byte[] hexMsg = cmd.encode();

			if (sendMsg(hexMsg) == false) {
				ECRLogger.logError(func, "failed");
				return null;
			}

			return receiveMsg(seqNo, MSG_TIMEOUT);
		}

		/// <summary>
		/// Runs on the reader thread right after each complete frame is queued, and writes the
		/// single ACK byte to the terminal.
		/// </summary>
		private void backThreadSendACK()
		{
			byte[] data = { ACK };
			port.Write(data, 0, 1);

			ECRLogger.logDebug("WRITE", "ACK sent");
		}

		private void backThreadSendNACK()
		{
			byte[] data = { NACK };
			port.Write(data, 0, 1);

			ECRLogger.logError("WRITE", "NACK sent");
		}

		/// <summary>
		/// A byte-driven state machine: header, then two length bytes, then the sequence byte, then
		/// the content, then one trailing byte. Each field holds -1 or null until read, so a partly
		/// received frame resumes on a later pass.
		/// </summary>
		private void backThreadPortRead()
		{
			string func = "READ";

			// These are method locals, so frame state lasts only for this thread's lifetime and
			// starts empty after a reconnect.
			int header = -1, length = -1, seqNo = -1, crc = -1;
			byte[] content = null;

			while (readThreadContinue == true)
			{
				if (port == null || port.IsOpen == false) {
					Thread.Sleep(1);
					continue;
				}

				// Every branch below runs only when at least one byte is waiting, including the
				// final branch, which needs the trailing byte.
				if (port.BytesToRead == 0) {
					Thread.Sleep(1);
					continue;
				}

				if (header == -1) {
					header = port.ReadByte();

					// Bare ACK and NACK are queued as header-only messages and leave the state at
					// "expect header".
					if (header == ACK || header == NACK) {
						lock (rxMsgs) {
							rxMsgs.Enqueue(new ECRMessage((byte)header));
						}
						header = -1;
					} else if (header != SOH) {
						ECRLogger.logError(func, "protocol error, invalid header byte: " + header.ToString());
						port.DiscardInBuffer();
						header = -1;
					}
				} else if (length == -1) {
					// Both length bytes must be present before reading, because they combine
					// big-endian: 0x00 then 0x0B gives 11.
					if (port.BytesToRead < 2) {
						Thread.Sleep(1);
						continue;
					}

					length = port.ReadByte();
					length = (length << 8) | port.ReadByte();
				} else if (seqNo == -1) {
					seqNo = port.ReadByte();
				} else if (content == null) {
					// The length already counts the sequence byte read above, so waiting for
					// length bytes means content plus trailing byte: for length 11, 10 content
					// bytes and 1 trailing byte.
					if (port.BytesToRead < length) {
						Thread.Sleep(1);
						continue;
					}

					// The content size is length minus the sequence byte, matching how sendMsg
					// computes the length.
					content = new byte[length - 1]; //deduct 1 for sequence byte
					port.Read(content, 0, content.Length);

				} else {
					// The trailing byte is consumed so that the next pass starts at a header.
					if (crc == -1)
						crc = port.ReadByte();

					ECRLogger.logWarning(func, string.Format("HexData [{0}]", ECRHelper.bytesToHex(content)));

					lock (rxMsgs) {
						rxMsgs.Enqueue(new ECRMessage((byte)header, (byte)seqNo, content));
					}

					// Each complete frame is acknowledged after it is queued, so the reply is
					// available before the terminal sends anything else.
					backThreadSendACK();

					// Resets every state field so that the next byte is treated as a header.
					header = -1;
					length = -1;
					seqNo = -1;
					crc = -1;
					content = null;
				}
			}
		}

		/// <summary>
		/// Command 37 with optional QR JSON, mobile, encrypted PAN, RRN and reference. It returns
		/// the first matching reply or null, with no relay loop and no try/catch.
		/// </summary>
		public Dictionary<ECRField, object> QRCode(string szJSon, string Mobile, string EncryptedPan, string szRRN, string ecrRefNo)
		{
			string func = "SendJSon()";

			byte seqNo = comSeqNo;

			ECRCommand cmd = new ECRCommand(37);
			if (szJSon != null) {
				cmd.addField(ECRField.QRCode, szJSon);
				// Only the JSON length is logged, at error level, not its content.
				ECRLogger.logError("szJSon : ", szJSon.Length.ToString());
			}


			if (Mobile != null)
				cmd.addField(ECRField.Mobile, Mobile);

			if (EncryptedPan != null)
				cmd.addField(ECRField.EncryptedPan, EncryptedPan);

			if (szRRN != null)
				cmd.addField(ECRField.RRN, szRRN);

			if (ecrRefNo != null)
				cmd.addField(ECRField.ECRRefNo, ecrRefNo);

			byte[] hexMsg = cmd.encode();

			if (sendMsg(hexMsg) == false) {
				ECRLogger.logError(func, "failed");
				return null;
			}

			ECRMessage rsp = receiveMsg(seqNo, MSG_TIMEOUT);
			if (rsp == null) return null;

			return rsp.fields;
		}

		/// <summary>
		/// Same fields and flow as QRCode, differing only in command number 38.
		/// </summary>
		public Dictionary<ECRField, object> VATMobile(string szJSon, string Mobile, string EncryptedPan, string szRRN, string ecrRefNo)
		{
			string func = "VATMobile()";

			byte seqNo = comSeqNo;

			ECRCommand cmd = new ECRCommand(38);
			if (szJSon != null) {
				cmd.addField(ECRField.QRCode, szJSon);
				ECRLogger.logError("szJSon : ", szJSon.Length.ToString());
			}


			if (Mobile != null)
				cmd.addField(ECRField.Mobile, Mobile);

			if (EncryptedPan != null)
				cmd.addField(ECRField.EncryptedPan, EncryptedPan);

			if (szRRN != null)
				cmd.addField(ECRField.RRN, szRRN);

			if (ecrRefNo != null)
				cmd.addField(ECRField.ECRRefNo, ecrRefNo);

			byte[] hexMsg = cmd.encode();

			if (sendMsg(hexMsg) == false) {
				ECRLogger.logError(func, "failed");
				return null;
			}

			ECRMessage rsp = receiveMsg(seqNo, MSG_TIMEOUT);
			if (rsp == null) return null;

			return rsp.fields;
		}

	}
}
