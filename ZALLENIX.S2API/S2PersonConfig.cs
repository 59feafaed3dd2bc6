/*
 * Settable boolean flags, a label and a list of S2Udf entries; udfs is null until assigned, so
 * readers should check before iterating.
 */
using System.Collections.Generic;

namespace ZALLENIX.S2API
{
    public class S2PersonConfig
    {
        public bool showContact { get; set; }
        public bool showOtherContact { get; set; }
        public bool showVehicles { get; set; }
        public bool showUdfs { get; set; }
        public bool showJournal { get; set; }
        public string udfLabel { get; set; }

        public List<S2Udf> udfs { get; set; }
    }
}
