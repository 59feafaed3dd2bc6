/*
 * Provides one shared zero-length string sequence to represent an empty category set.
 */
using System.Collections.Generic;

namespace S2Access.Plugin
{
    static class Categories
    {
        public static IEnumerable<string> Empty = new string[0];
    }
}
