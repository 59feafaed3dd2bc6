/*
 * Settable contact strings marked Serializable so runtime serializers accept the type; every field
 * starts as null.
 */
namespace ZALLENIX.S2API
{
    [System.Serializable()]
    public class S2Contact
    {
        public string phone { get; set; }
        public string cellPhone { get; set; }
        public string emailAddress { get; set; }
        public string smsEmailAddress { get; set; }
        public string location { get; set; }
    }
}
