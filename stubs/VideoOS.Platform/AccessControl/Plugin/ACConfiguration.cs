// Stand-in for the video management server's SDK (VideoOS.Platform.AccessControl.Plugin): the
// configuration the host builds from a plug-in's elements, with the host's consistency checks.
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform.AccessControl.Elements;

namespace VideoOS.Platform.AccessControl.Plugin
{
    public class ACConfigurationException : Exception
    {
        public ACConfigurationException(string message) : base(message)
        {
        }
    }

    public class ACConfiguration
    {
        private ACConfiguration(DateTime timestamp, List<ACElement> elements)
        {
            Timestamp = timestamp;
            Elements = elements;
            ACServer = elements.OfType<ACServer>().FirstOrDefault();
        }

        public DateTime Timestamp { get; }
        public List<ACElement> Elements { get; }
        public ACServer ACServer { get; }

        /// <summary>
        /// Throws ACConfigurationException when two elements share an id, or when a unit names a
        /// unit type or a parent unit that the elements lack.
        /// </summary>
        public static ACConfiguration CreateACConfiguration(DateTime timestamp, IEnumerable<ACElement> elements)
        {
            List<ACElement> list = elements.ToList();
            HashSet<string> ids = new HashSet<string>();
            foreach (ACElement element in list)
            {
                if (!ids.Add(element.Id))
                    throw new ACConfigurationException("Duplicate element id: " + element.Id);
            }
            foreach (ACUnit unit in list.OfType<ACUnit>())
            {
                if (!list.OfType<ACUnitType>().Any(t => t.Id == unit.UnitTypeId))
                    throw new ACConfigurationException("Unit " + unit.Id + " has an unknown unit type: " + unit.UnitTypeId);
                if (unit.ParentId != "" && !list.OfType<ACUnit>().Any(u => u.Id == unit.ParentId))
                    throw new ACConfigurationException("Unit " + unit.Id + " has an unknown parent: " + unit.ParentId);
            }
            return new ACConfiguration(timestamp, list);
        }
    }
}
