using System.Collections.Generic;

namespace ZALLENIX.S2API
{
    /// <summary>
    /// Person record as the person API returns it; property names match the server's JSON keys.
    /// </summary>
    public class S2Person
    {
        public int id { get; set; }
        public string employeeId { get; set; }
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
        public string pictureUrl { get; set; }

        public List<S2PersonCredential> accessCards { get; set; }
    }
}
