/*
 * A reply whose responseData is a typed List<ResponseData>, so results nest as ResponseData groups
 * of ParamData entries; the list may be null.
 */
using System;
using System.Collections.Generic;

namespace TORRIDOR.OTSApi.BUMM
{
    [System.Serializable()]
    public class TT1219Res
    {

        public string responseCode { get; set; }

        public List<ResponseData> responseData { get; set; }

        public string responseDesc { get; set; }

        public string traceNo { get; set; }

    }
}
