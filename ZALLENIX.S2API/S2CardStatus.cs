/*
 * Holds one card status with its numeric id, name and selectable flag.
 */
using System;

namespace ZALLENIX.S2API
{
    [Serializable]
    public class S2CardStatus
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool selectable { get; set; }

        public S2CardStatus()
        {
        }
    }
}
