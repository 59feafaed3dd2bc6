/*
 * Provides one shared zero-length string sequence to represent no state type ids.
 */
using System.Collections.Generic;

namespace S2Access.Plugin
{
    static class StateTypeIds
    {
        public static IEnumerable<string> Empty = new string[0];
    }
}
