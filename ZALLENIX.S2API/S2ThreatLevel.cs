/*
 * Settable threat level record; colorcode is a plain int, and image and uidisplay are unparsed
 * strings, none validated.
 */
namespace ZALLENIX.S2API
{
    public class S2ThreatLevel
    {
        public string description { get; set; }
        public int seqnum { get; set; }
        public string image { get; set; }
        public int colorcode { get; set; }
        public string uidisplay { get; set; }
        public int id { get; set; }
        public string name { get; set; }
    }
}
