/*
 * Settable access level record with no behaviour or validation of its own.
 */
namespace ZALLENIX.S2API
{
    public class S2AccessLevel
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool roleRestricted { get; set; }
    }
}
