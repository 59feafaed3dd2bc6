// Stand-in for the video management server's SDK (VideoOS.Platform.AccessControl.Elements): the
// elements of an access control configuration, which keep what they are given.
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;

namespace VideoOS.Platform.AccessControl.Elements
{
    public abstract class ACElement
    {
        protected ACElement(string id, string name, string iconKey, IEnumerable<ACProperty> properties)
        {
            Id = id;
            Name = name;
            IconKey = iconKey;
            Properties = properties;
        }

        public string Id { get; }
        public string Name { get; }
        public string IconKey { get; }
        public IEnumerable<ACProperty> Properties { get; }
    }

    public class ACCommandType : ACElement
    {
        public ACCommandType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories, int sortIndex)
            : base(id, name, iconKey, properties)
        {
            Categories = categories;
            SortIndex = sortIndex;
        }

        public IEnumerable<string> Categories { get; }
        public int SortIndex { get; }
    }

    public class ACStateType : ACElement
    {
        public ACStateType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories)
            : base(id, name, iconKey, properties)
        {
            Categories = categories;
        }

        public IEnumerable<string> Categories { get; }
    }

    public class ACEventType : ACElement
    {
        public ACEventType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories)
            : base(id, name, iconKey, properties)
        {
            Categories = categories;
        }

        public IEnumerable<string> Categories { get; }
    }

    public class ACServerType : ACElement
    {
        public ACServerType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories,
                            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties)
        {
            Categories = categories;
            StateTypeIds = stateTypeIds;
            CommandTypeIds = commandTypeIds;
            EventTypeIds = eventTypeIds;
        }

        public IEnumerable<string> Categories { get; }
        public IEnumerable<string> StateTypeIds { get; }
        public IEnumerable<string> CommandTypeIds { get; }
        public IEnumerable<string> EventTypeIds { get; }
    }

    public class ACServer : ACElement
    {
        public ACServer(string id, string name, string iconKey, IEnumerable<ACProperty> properties, string serverTypeId)
            : base(id, name, iconKey, properties)
        {
            ServerTypeId = serverTypeId;
        }

        public string ServerTypeId { get; }
    }

    public class ACUnitType : ACServerType
    {
        public ACUnitType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories,
                          IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    public class ACUnit : ACElement
    {
        public ACUnit(string id, string name, string iconKey, IEnumerable<ACProperty> properties, string unitTypeId, string parentId)
            : base(id, name, iconKey, properties)
        {
            UnitTypeId = unitTypeId;
            ParentId = parentId;
        }

        public string UnitTypeId { get; }
        public string ParentId { get; }
    }
}
