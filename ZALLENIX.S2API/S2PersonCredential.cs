using System;

namespace ZALLENIX.S2API
{
    /// <summary>
    /// This class represents the JSON that must be sent to the endpoint to have a set of credentials changed for a person
    /// </summary>
    [Serializable]
    public class S2PersonCredential
    {
        public S2PersonCredential()
        {
        }

        /// <summary>
        /// Unlike S2Credential this carries the id of an existing credential, so the server can
        /// tell which card to change.
        /// </summary>
        public int id { get; set; }
        public string hotStamp { get; set; }
        public string encodedNumber { get; set; }
        public int cardFormatId { get; set; }
        public int cardStatusId { get; set; }
        public string expirationDate { get; set; }
    }
}
