/*
 * Extends S2Person with string id and partition id, both null until set.
 */
namespace ZALLENIX.S2API
{
    public class S2NewPerson : S2Person
    {
        public string id { get; set; }
        public string partitionId { get; set; }

    }
}
