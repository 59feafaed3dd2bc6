/*
 * Holds the plain data types that travel with the S2 API controller. It declares a logging
 * delegate that takes one string, a partition record, and two Milestone authentication holders.
 * One of these holds a session's AES key and IV together with its login time, public key and
 * credentials, and the other holds only the ID, key and IV. It also declares an access-activity
 * event whose four fields are all set by its one constructor.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace ZALLENIX.S2API
{
    public partial class Controller
    {
        /// <summary>
        /// Any method that takes a single string and returns nothing can be passed as this
        /// delegate.
        /// </summary>
        public delegate void logDelegate(string s);
    }

    [Serializable]
    public class Partition
    {
        public int id;
        public string name;
        public string description;

        public Partition()
        {
        }

        /// <summary>
        /// If only an id is given, name becomes an empty string and description stays null.
        /// </summary>
        public Partition(int id, string name = "", string description = null)
        {
            this.id = id;
            this.name = name;
            this.description = description;
        }
    }

    [Serializable]
    public class S2MilestoneAuthInfo
    {
        public string ID { get; set; }
        public DateTime LoginTime { get; set; }
        public string PublicKey { get; set; }
        public byte[] AesKey { get; set; }
        public byte[] AesIV { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Carries only the ID, AES key and IV of the authentication info, without login time, public
    /// key, username or password.
    /// </summary>
    [Serializable]
    public class S2MilestoneAuthKeys
    {
        public string ID { get; set; }
        public byte[] AesKey { get; set; }
        public byte[] AesIV { get; set; }
    }


    [Serializable]
    public class S2AccessActivityEvent
    {
        [DataMember(Name = "EventTypeId")]
        public string eventTypeId;

        [DataMember(Name = "SourceId")]
        public string sourceId;

        [DataMember(Name = "TimeStamp")]
        public DateTime timeStamp;

        [DataMember(Name = "Message")]
        public string message;

        /// <summary>
        /// This is the only constructor, so every event must be created with all four values.
        /// </summary>
        public S2AccessActivityEvent(string _eventTypeId, string _sourceId, DateTime _timeStamp, string _message)
        {
            eventTypeId = _eventTypeId;
            sourceId = _sourceId;
            timeStamp = _timeStamp;
            message = _message;
        }
    }
}
