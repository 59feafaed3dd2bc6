/*
 * Settable card format record; none of its values are validated.
 */
namespace ZALLENIX.S2API
{
    public class S2CardFormat
    {
        public int id { get; set; }
        public string name { get; set; }
        public int formatLength { get; set; }
    }
}
