/*
 * Plain data holder for an app record with its id, name, and creation and last-access details,
 * with datetimes kept as strings.
 */
namespace EVTEVEX.Entity
{
    public class IpposApp
    {
        public string appId { get; set; }
        public string name { get; set; }
        public string createdDatetime { get; set; }
        public string createdBy { get; set; }
        public string lastAccessDatetime { get; set; }
        public string lastAccessBy { get; set; }
    }
}
