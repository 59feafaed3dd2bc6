/*
 * Settable location record with its own id and name, plus a threat level given both as a number
 * and as text.
 */
using Newtonsoft.Json;

namespace ZALLENIX.S2API
{
    public class S2Location
    {
        public string description { get; set; }
        public int id { get; set; }
        public int parentlocationid { get; set; }
        public string name { get; set; }
        public int threatLevelId { get; set; }
        public string threatLevelName { get; set; }
    }
}
