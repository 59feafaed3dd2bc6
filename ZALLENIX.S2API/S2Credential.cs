using System;

namespace ZALLENIX.S2API
{
    /// <summary>
    /// This class represents the JSON that must be sent to the endpoint to claim/unclaim a card/cards.
    /// </summary>
    [Serializable]
    public class S2Credential
    {
        public int cardFormatId { get; set; }
        public int cardStatusId { get; set; }
        public string encodedNumber { get; set; }
        public string expirationDate { get; set; }
        public string hotStamp { get; set; }

        /// <summary>
        /// Parameterless constructor lets JSON deserializers build the object before setting
        /// properties.
        /// </summary>
        public S2Credential()
        {
        }

        /// <summary>
        /// Status id defaults to 1 and expiration is always left null, so a new card carries no
        /// expiry date.
        /// </summary>
        public S2Credential(int cardFormatId, string encodedNumber, string hotStamp, int cardStatusId = 1)
        {
            this.encodedNumber = encodedNumber;
            this.hotStamp = hotStamp;
            this.cardFormatId = cardFormatId;
            this.cardStatusId = cardStatusId;
            this.expirationDate = null;
        }
    }
}
