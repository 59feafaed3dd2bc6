/*
 * Serializable record of a name and two phone strings, all null until set.
 */
namespace ZALLENIX.S2API
{
    [System.Serializable()]
    public class S2OtherContact
    {
        public string name { get; set; }
        public string phone1 { get; set; }
        public string phone2 { get; set; }
    }
}
