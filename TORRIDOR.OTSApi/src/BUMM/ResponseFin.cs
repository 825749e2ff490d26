/*
 * A reply that shares traceNo, refNo, responseCode, responseDesc, responseData, responseParam and
 * VatID with Response and adds three vat members; all are strings except the object responseData
 * and object[] responseParam.
 */
using System;

namespace TORRIDOR.OTSApi.BUMM
{
    [System.Serializable()]
    public class ResponseFin
    {

        public string traceNo { get; set; }

        public string refNo { get; set; }

        public string responseCode { get; set; }

        public object responseData { get; set; }

        public string responseDesc { get; set; }

        public object[] responseParam { get; set; }

        public string vatLottery { get; set; }

        public string vatQRCode { get; set; }

        public string vatSlipNo { get; set; }

        public string VatID { get; set; }
    }
}
