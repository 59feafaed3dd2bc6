/*
 * Provides one shared zero-length ACProperty sequence to represent an empty property set.
 */
using VideoOS.Platform.AccessControl.Plugin;
using System.Collections.Generic;

namespace S2Access.Plugin
{
    static class Properties
    {
        public static IEnumerable<ACProperty> Empty = new ACProperty[0];
    }
}
