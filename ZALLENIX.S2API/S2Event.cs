/*
 * Holds one event's identifiers as strings, with explicit backing fields behind plain get and set
 * properties. An instance can be built empty and filled through the setters, or built with the
 * three-argument constructor.
 */
namespace ZALLENIX.S2API
{
    public class S2Event
    {
        private string _eventTypeId;
        private string _personId;
        private string _portalId;
        private string _partitionId;
        private string _nodeId;
        private string _sourceTypePrefix;

        public string EventTypeId { get => _eventTypeId; set => _eventTypeId = value; }
        
        public string PersonId { get => _personId; set => _personId = value; }
        
        public string PortalId { get => _portalId; set => _portalId = value; }

        public string PartitionId { get => _partitionId; set => _partitionId = value; }

        public string NodeId { get => _nodeId; set => _nodeId = value; }

        public string SourceTypePrefix { get => _sourceTypePrefix; set => _sourceTypePrefix = value; }

        public S2Event()
        { }

        /// <summary>
        /// Sets only the event type, person and portal ids; partition, node and source prefix stay
        /// null until assigned.
        /// </summary>
        public S2Event(string eventTypeId, string personId, string portalId)
        {
            _eventTypeId = eventTypeId;
            _personId = personId;
            _portalId = portalId;
        }

    }
}
