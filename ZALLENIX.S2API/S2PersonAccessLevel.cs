/*
 * Pairs a person id with an access level id; its dates are raw strings, so nothing here parses or
 * checks them.
 */
namespace ZALLENIX.S2API
{
    public class S2PersonAccessLevel
    {
        public int personId { get; set; }
        public int accessLevelId { get; set; }
        public string startDate { get; set; }
        public string expirationDate { get; set; }
        public bool autoRemove { get; set; }
        public bool disabled { get; set; }
        public bool expired { get; set; }
    }
}
