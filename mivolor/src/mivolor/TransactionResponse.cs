/*
 * Maps the reply to a sale or a void: the shared code and message plus card and transaction
 * details. LowLvl keeps Data after each operation. Program copies Trace, PAN, ApprovalCode and
 * CardHolder into the operation result, and copies the RRN into its extra info.
 */
using Newtonsoft.Json;


namespace mivolor
{
    public class TransactionData
    {
        [JsonProperty("PAN")]
        public string Pan { get; set; }

        [JsonProperty("CardHolder")]
        public string CardHolder { get; set; }

        [JsonProperty("Trace")]
        public long Trace { get; set; }

        /// <summary>
        /// Unix seconds as text, formatted the same way as the settlement date.
        /// </summary>
        [JsonProperty("DateTime")]
        public string DateTime { get; set; }

        [JsonProperty("Amount")]
        public long Amount { get; set; }

        [JsonProperty("Currency")]
        public string Currency { get; set; }

        [JsonProperty("ApprovalCode")]
        public string ApprovalCode { get; set; }

        [JsonProperty("TerminalID")]
        public string TerminalId { get; set; }

        [JsonProperty("MerchantID")]
        public string MerchantId { get; set; }

        /// <summary>
        /// Needed later to void this transaction; Program returns it in the reply with the "RRN="
        /// prefix.
        /// </summary>
        [JsonProperty("RRN")]
        public string Rrn { get; set; }

        [JsonProperty("ExpireDate")]
        public string ExpireDate { get; set; }

        [JsonProperty("BatchNo")]
        public string BatchNo { get; set; }

        [JsonProperty("ReqRefNo")]
        public string ReqRefNo { get; set; }

        [JsonProperty("ExtraData")]
        public string ExtraData { get; set; }

        [JsonProperty("MobileNo")]
        public string MobileNo { get; set; }

        [JsonProperty("VatId")]
        public string VatId { get; set; }
    }

    public class TransactionResponse : Response
    {
        [JsonProperty("data")]
        public TransactionData Data { get; set; }
    }
}
