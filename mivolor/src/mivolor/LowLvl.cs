/*
 * Adapts the terminal API to the XML driver. The constructor reads connection settings from a
 * Parameters element and builds the EVTEVEX.API client. Purchase, Void and Settlement each call
 * that client, log the raw JSON reply, parse it and keep its data in TransactionData or
 * SettlementData. Each of these calls clears its data property first, so the property stays null
 * after an exception. TransactionUnfiscal and SettlementUnfiscal turn the kept data into receipt
 * text lines, so they belong after the matching operation; they return null when no data is kept.
 */
using System;
using System.Net;
using System.Xml.Linq;
using JsonFormatter;
using Serilog;


namespace mivolor
{
    public class LowLvl
    {
        private readonly EVTEVEX.API api;
        public TransactionData TransactionData { get; set; }
        public SettlementData  SettlementData { get; set; }

        /// <summary>
        /// Throws on a missing or empty DevicePort, Host or Port, and on a Port that is not an
        /// integer in IPEndPoint's 0 to 65535 range. The caller reports that throw as an init
        /// error.
        /// </summary>
        public LowLvl(XElement Parameters)
        {
            api = null;
            TransactionData = null;
            SettlementData = null;

            // Get Parameters
            string DevicePort = Parameters?.Element("DevicePort")?.Value;
            if (String.IsNullOrEmpty(DevicePort)) throw new Exception("Driver settings madatory parameter DevicePort is empty or absent");
            string Host = Parameters?.Element("Host")?.Value;
            if (String.IsNullOrEmpty(Host)) throw new Exception("Driver settings madatory parameter Host is empty or absent");
            string _Port = Parameters?.Element("Port")?.Value;
            if (String.IsNullOrEmpty(_Port)) throw new Exception("Driver settings madatory parameter Port is empty or absent");
            int Port;
            if (!Int32.TryParse(_Port, out Port) || Port < IPEndPoint.MinPort || Port > IPEndPoint.MaxPort)
                throw new Exception("Driver settings parameter Port has invalid value " + _Port);
            // UseSSL defaults to true and only an integer value changes it: "0" turns it off, "2"
            // keeps it on, and a non-numeric value such as "yes" leaves the default.
            bool UseSSL = true;
            string _UseSSL = Parameters?.Element("UseSSL")?.Value;
            int int_UseSSL;
            if (!String.IsNullOrEmpty(_UseSSL) && Int32.TryParse(_UseSSL, out int_UseSSL))
                UseSSL = (int_UseSSL != 0);

            string MerchantID = Parameters?.Element("MerchantID")?.Value;
            string TerminalID = Parameters?.Element("TerminalID")?.Value;
            // The merchant-aware client is chosen only when both the MerchantID and TerminalID
            // elements exist and at least one of them is non-empty. If either element is missing,
            // or both are empty, the host-and-port constructor is used and TerminalNoSend is never
            // read.
            if (MerchantID != null && TerminalID != null && (MerchantID != "" || TerminalID != ""))
            {
                // TerminalNoSend follows the same integer rule as UseSSL but defaults to false.
                bool TerminalNoSend = false;
                string _TerminalNoSend = Parameters?.Element("TerminalNoSend")?.Value;
                int int_TerminalNoSend;
                if (!String.IsNullOrEmpty(_TerminalNoSend) && Int32.TryParse(_TerminalNoSend, out int_TerminalNoSend))
                    TerminalNoSend = (int_TerminalNoSend != 0);

                api = new EVTEVEX.API(
                    MerchantID, TerminalID,
                    DevicePort,
                    Host, Port, TerminalNoSend, UseSSL
                );
            }
            else
                api = new EVTEVEX.API(
                    Host, Port,
                    DevicePort, UseSSL
                );
        }

        private void AddTextLine(XElement xmlUnfiscal, string Text)
        {
            xmlUnfiscal.Add(new XElement("TextLine", new XAttribute("Text", Text)));
        }

        /// <summary>
        /// Reads the text as whole seconds since the Unix epoch in UTC and formats the result in
        /// the machine's local time. Non-numeric text gives an empty string, and a count beyond the
        /// DateTime range makes AddSeconds throw. Example: "86400" is 02.01.1970 00:00:00 UTC
        /// before the local conversion.
        /// </summary>
        private string DateTimePrepare(string UnixTimeStamp)
        {
            Int64 fromUnix;
            if (!Int64.TryParse(UnixTimeStamp, out fromUnix))
                return "";
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dt = dt.AddSeconds(fromUnix).ToLocalTime();
            return dt.ToString("dd.MM.yyyy HH:mm:ss");
        }

        /// <summary>
        /// Builds the five-line card receipt from the last transaction's data. Amount is printed as
        /// the raw integer from the reply, with no decimal formatting.
        /// </summary>
        public XElement TransactionUnfiscal()
        {
            if (TransactionData == null) return null;
            XElement xmlUnfiscal = new XElement("Unfiscal");
            AddTextLine(xmlUnfiscal, "   Card Code    Auth Code Terminal ID ");
            AddTextLine(xmlUnfiscal, TransactionData.Pan + " " + TransactionData.ApprovalCode + " " + TransactionData.TerminalId);
            AddTextLine(xmlUnfiscal, $"             Amount: {TransactionData.Amount}");
            AddTextLine(xmlUnfiscal, "           RRN: " + TransactionData.Rrn);
            AddTextLine(xmlUnfiscal, "   " + DateTimePrepare(TransactionData.DateTime));
            return xmlUnfiscal;
        }

        private void AddSettlementCardTypeData(XElement xmlUnfiscal, SettlementCardTypeData Data)
        {
            AddTextLine(xmlUnfiscal, Data.CardType ?? "");
            AddTextLine(xmlUnfiscal, $"Saled : {Data.Count} {Data.Amount}");
            AddTextLine(xmlUnfiscal, $"Voided: {Data.VoidCnt} {Data.VoidAmt}");
        }

        /// <summary>
        /// Builds the settlement receipt: a heading, the date, the overall sold and voided counts
        /// and amounts, then three lines for each card-type entry in Data.
        /// </summary>
        public XElement SettlementUnfiscal()
        {
            if (SettlementData == null) return null;
            XElement xmlUnfiscal = new XElement("Unfiscal");
            AddTextLine(xmlUnfiscal, $"      Settlement");
            AddTextLine(xmlUnfiscal, "   " + DateTimePrepare(SettlementData.DateTime));
            AddTextLine(xmlUnfiscal, $"Saled : {SettlementData.SettledCount} {SettlementData.SettledAmnt}");
            AddTextLine(xmlUnfiscal, $"Voided: {SettlementData.TotalVoidCnt} {SettlementData.TotalVoidAmt}");
            foreach (var data in SettlementData.Data)
                AddSettlementCardTypeData(xmlUnfiscal, data);
            return xmlUnfiscal;
        }

        /// <summary>
        /// Returns an empty string when the code is marked OK. Otherwise it returns "code
        /// (description) message", which callers pass on as their error text.
        /// </summary>
        private string CheckResponseCode(Response response)
        {
            if (!response.Code.IsOk())
            {
                string Error = $"{response.Code} ({response.Code.Description()}) {response.Message}";
                Log.Warning($"Response code: {Error}");
                return Error;
            }
            return "";
        }

        /// <summary>
        /// Sends a sale for the amount and returns "" on an OK reply, or the error text otherwise.
        /// Exceptions from the client call or from JSON parsing are logged and rethrown to the
        /// request handler. TransactionData is stored even when the code is not OK, so a receipt
        /// can still be printed if the reply carried data.
        /// </summary>
        public string Purchase(decimal amount)
        {
            string strTransactionResponse;
            TransactionData = null;

            Log.Information($"ENTER Purchase({amount})");
            try
            {
                strTransactionResponse = api.Purchase(amount, "", "");
            }
            catch (Exception Ex)
            {
                Log.Warning($"LEAVE Purchase -> EXCEPTION({Ex})");
                throw;
            }
            Log.Information("LEAVE Purchase => " + strTransactionResponse);

            TransactionResponse transactionResponse;
            try
            {
                transactionResponse = strTransactionResponse.FromJson<TransactionResponse>();
            }
            catch (Exception Ex)
            {
                Log.Warning($"Purchase response {strTransactionResponse} parse EXCEPTION({Ex})");
                throw;
            }
            TransactionData = transactionResponse.Data;
            return CheckResponseCode(transactionResponse);
        }

        /// <summary>
        /// Follows the same flow as Purchase but reverses the transaction identified by RRN. An
        /// empty RRN is passed to the client unchanged.
        /// </summary>
        public string Void(string RRN)
        {
            string strTransactionResponse;
            TransactionData = null;

            Log.Information("ENTER Void(" + RRN + ")");
            try
            {
                strTransactionResponse = api.Void(RRN);
            }
            catch (Exception Ex)
            {
                Log.Warning($"LEAVE Void -> EXCEPTION({Ex})");
                throw;
            }
            Log.Information("LEAVE Void => " + strTransactionResponse);

            TransactionResponse transactionResponse;
            try
            {
                transactionResponse = strTransactionResponse.FromJson<TransactionResponse>();
            }
            catch (Exception Ex)
            {
                Log.Warning($"Void response {strTransactionResponse} parse EXCEPTION({Ex})");
                throw;
            }
            TransactionData = transactionResponse.Data;
            return CheckResponseCode(transactionResponse);
        }

        /// <summary>
        /// Follows the same flow for closing the batch. The parsed data goes to SettlementData,
        /// which SettlementUnfiscal reads.
        /// </summary>
        public string Settlement()
        {
            string strSettlementResponse;
            SettlementData = null;

            Log.Information("ENTER Settlement");
            try
            {
                strSettlementResponse = api.Settlement();
            }
            catch (Exception Ex)
            {
                Log.Warning($"LEAVE Settlement -> EXCEPTION({Ex})");
                throw;
            }
            Log.Information("LEAVE Settlement => " + strSettlementResponse);

            SettlementResponse settlementResponse;
            try
            {
                settlementResponse = strSettlementResponse.FromJson<SettlementResponse>();
            }
            catch (Exception Ex)
            {
                Log.Warning($"Settlement response {strSettlementResponse} parse EXCEPTION({Ex})");
                throw;
            }
            SettlementData = settlementResponse.Data;
            return CheckResponseCode(settlementResponse);
        }
    }
}
