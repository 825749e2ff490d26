/*
 * Groups ParamData entries under one paramName string; TT1219Res holds a list of these.
 */
using System;
using System.Collections.Generic;

namespace TORRIDOR.OTSApi.BUMM
{
    [System.Serializable()]
    public class ResponseData
    {
        public string paramName { get; set; }

        public List<ParamData> paramData { get; set; }

    }
}
