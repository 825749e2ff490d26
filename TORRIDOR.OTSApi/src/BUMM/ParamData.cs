/*
 * One element of the list held by ResponseData.paramData; plain auto-properties with no logic, so
 * string members start null and the int status and order start at 0.
 */
using System;

namespace TORRIDOR.OTSApi.BUMM
{
    [System.Serializable()]
    public class ParamData
    {

        public string itemName { get; set; }

        public string itemName2 { get; set; }

        public string value { get; set; }

        public int status { get; set; }

        public int order { get; set; }

        public string extra { get; set; }

        public string extra2 { get; set; }

        public string extra3 { get; set; }

        public string extra4 { get; set; }

        public string extra5 { get; set; }

    }
}
