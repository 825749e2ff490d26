/*
 * Request body that CApi.SendRequest serializes for the Win32 execute endpoint. Null reference
 * properties such as param or sessionToken are left out of the JSON.
 */
using System;

namespace TORRIDOR.OTSApi.Win32
{
    [Serializable]
    public class Request
    {
        public int channel { get; set; }
        public int callerId { get; set; }
        public int txnCode { get; set; }
        public object[] param { get; set; }
        public string traceNo { get; set; }
        public string srcInstId { get; set; }
        public string sessionToken { get; set; }
        public int sessionType { get; set; }
    }
}
