/*
 * Maps the terminal's settlement reply: the shared code and message plus a data object with
 * overall settled and voided totals and a per-card-type list. LowLvl parses it from JSON and
 * prints the data on the settlement receipt.
 */
using Newtonsoft.Json;


namespace mivolor
{
    public class SettlementCardTypeData
    {
        [JsonProperty("cardType")]
        public string CardType { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("voidAmt")]
        public decimal VoidAmt { get; set; }

        [JsonProperty("voidCnt")]
        public int VoidCnt { get; set; }
    }

    public class SettlementData
    {
        /// <summary>
        /// Seconds since the Unix epoch, as text, formatted by LowLvl.DateTimePrepare.
        /// </summary>
        [JsonProperty("DateTime")]
        public string DateTime { get; set; }

        [JsonProperty("settledCount")]
        public int SettledCount { get; set; }

        [JsonProperty("settledAmnt")]
        public decimal SettledAmnt { get; set; }

        [JsonProperty("TotalVoidCnt")]
        public int TotalVoidCnt { get; set; }

        [JsonProperty("TotalVoidAmt")]
        public decimal TotalVoidAmt { get; set; }

        /// <summary>
        /// Each entry adds three receipt lines: card type, sold count and amount, and voided count
        /// and amount.
        /// </summary>
        [JsonProperty("data")]
        public SettlementCardTypeData[] Data { get; set; }
    }

    public class SettlementResponse : Response
    {
        [JsonProperty("data")]
        public SettlementData Data { get; set; }
    }
}
