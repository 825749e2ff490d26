/*
 * Holds account numbers, msisdn values, pin, pinEnc, pass and track2 as plain string
 * auto-properties; unlike the sibling classes it carries no Serializable attribute.
 */
namespace TORRIDOR.OTSApi.BUMM
{
    public class SecureData
    {

        public string dstAcntNo { get; set; }

        public string dstMsisdn { get; set; }

        public string loginName { get; set; }

        public string srcAcntNo { get; set; }

        public string srcMsisdn { get; set; }

        public string tan { get; set; }

        public string traceNo { get; set; }

        /// <summary>
        /// Nothing here checks that newPinPass1 and newPinPass2 match.
        /// </summary>
        public string newPinPass1 { get; set; }

        public string newPinPass2 { get; set; }

        public string pass { get; set; }

        public string pin { get; set; }

        public string pinEnc { get; set; }   

        public string track2 { get; set; }

    }
}
