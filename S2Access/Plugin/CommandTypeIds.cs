/*
 * Provides one shared zero-length string sequence to represent no command type ids.
 */
using System.Collections.Generic;

namespace S2Access.Plugin
{
    static class CommandTypeIds
    {
        public static IEnumerable<string> Empty = new string[0];
    }
}
