/*
 * Settable S2Udf definition whose type is a free string and whose items list stays null unless
 * set; udfNumber has no range check.
 */
using System.Collections.Generic;

namespace ZALLENIX.S2API
{
    public class S2Udf
    {
        public string udfName { get; set; }
        public string udfType { get; set; }
        public bool required { get; set; }
        public bool unique { get; set; }
        public int displaySize { get; set; }
        public bool enabled { get; set; }
        public bool editable { get; set; }

        public List<string> items { get; set; }
        
        public int udfNumber { get; set; }
    }
}
