/*
 * Sends door commands and loads reference data (access levels, card formats, card statuses, person
 * config, locations, threat levels, partitions) from the server through the shared WebClient
 * _client, keeping most of the results in dictionaries keyed by id. Every loader catches any
 * exception, logs it and returns instead of throwing. Door commands and location loading call
 * setActivePartition first, so they rely on _partitions having been filled by GetPartitions. POST
 * methods put a Content-Type on the shared headers for the duration of one request, and the
 * form-encoded ones also carry the session's csrft token.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.ObjectModel;
using System.Security.Policy;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALLENIX.S2API
{
	public partial class Controller
    {
        //Classes
        public class SessionInfo
        {
            public string sessionId = "";
            public string session_id = "";
            /// <summary>
            /// Sent as the csrft form field in the form-encoded POSTs here (door commands and
            /// threat level changes); the JSON POST in AddPerson does not include it.
            /// </summary>
            public string csrft = "";
        }
        public class StateEventArgs : EventArgs
        {
            public string activity;
            public List<S2Object> updatedObjects = new List<S2Object>();
        }
        public class EventReceivedArgs : EventArgs
        {
            public string S2Event { get; set; }
            public List<S2Event> activityLog = new List<S2Event>();
        }


        //Private members
        private static readonly string _searchPeople = "{{\"EntityClause\":{{\"clauses\":[{{\"AttributeClause\":{{\"name\":\"{0}\",\"operator\":\"{1}\",\"value\":\"{2}\"}}}},{{\"AttributeClause\":{{\"name\":\"disabled\",\"operator\":\"EQ\",\"value\":false}}}},{{\"AttributeClause\":{{\"name\":\"partitionId\",\"operator\":\"IN\",\"value\":[1]}}}}],\"entityType\":\"person\",\"orderBys\":[{{\"attributeName\":\"lastName\",\"order\":\"ASC\"}}]}}}}";
        private static readonly string _searchPeoplePath = "/nbws/personapi/person/query?start=0&max=100";
        private static readonly string _configPath = "/activity/query/?query=partition&query=config&query=time&query=keepAlive&query=threatLevel&query=activityLog&query=alarms&query=alarms2&query=status&query=configuration&query=sysHealthInfo";
        private static readonly string _picPath = @"/upload/pics/";
        private static readonly string _aboutPath = "/nbws/ui/about";
        private static readonly string _stateValuesPath = "/stateValue/";           //returns all stateValues
        private static readonly string _personalPermissionsPath = "/permission/";   //returns all permissions
        private static readonly string _personalPortalPath = "/portal/";            //returns all portal
        private static readonly string _loginPath = "/login/";
        private static readonly string _logoutPath = "/logout/";
        private static readonly string _personPath = @"/nbws/personapi/person";
        private static readonly string _accessLevelPath = @"/nbws/personapi/ref/access-levels";
        private static readonly string _cardFormatsPath = @"/nbws/personapi/ref/card-formats";
        private static readonly string _cardStatusPath = @"/nbws/personapi/ref/card-statuses";
        private static readonly string _locationsPath = "/location/";
        private static readonly string _partitionsPath = "/partition/";
        /// <summary>
        /// Built from _partitionsPath, so it resolves to "/partition/switch/" and follows any
        /// change to that base path.
        /// </summary>
        private static readonly string _partitionSwitchPath = _partitionsPath + @"switch/";
        private static readonly string _threatLevelsPath = @"/threatLevel/";
        /// <summary>
        /// Ends with "?id=" so the caller appends a location id; GetCurrentThreatLevel(5) requests
        /// "/threatLevel/currentlevel/?id=5".
        /// </summary>
        private static readonly string _threatLevelCurrentValuePath = @"/threatLevel/currentlevel/?id=";
        private static readonly string _threatLevelChangePath = @"/threatLevel/change/insert";
        /// <summary>
        /// The response body is read as an integer, and only 1 counts as "password required" in
        /// IsThreatLevelPasswordRequired.
        /// </summary>
        private static readonly string _threatLevelChangeIsPasswordRequired = @"/threatLevel/passwordrequired";
        private static readonly string _personConfigPath = @"/nbws/personapi/ref/person-config";

        //Public members
        public static readonly List<string> PortalCommandList = new List<string>
        {
            "MomentaryUnlock",
            "Unlock",
            "Lock",
            "Disable",
            "Enable"
        };

        /// <summary>
        /// Maps each short key to a list of event type codes kept as strings; both the outer
        /// dictionary and each inner list are read-only once built.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, ReadOnlyCollection<string>> _s2EventTypeMappings = new ReadOnlyDictionary<string, ReadOnlyCollection<string>>(new Dictionary<string, ReadOnlyCollection<string>>
        {
            { "c", new List<string> { "23", "24" }.AsReadOnly() },
            { "n", new List<string> { "7", "13", "14", "15", "16", "17", "18", "19", "20", "42", "43" }.AsReadOnly() },
            { "p", new List<string> { "3", "4", "5", "9", "10", "11", "28", "30", "123", "124", "125", "126", "127", "128" }.AsReadOnly() },
            { "rp", new List<string> { "1", "2", "64" }.AsReadOnly() },
        });

        //Private methods
        private bool getNodeIdByName(string name, out string id)
        {
            // Linear scan in dictionary enumeration order with an exact, case-sensitive match; if
            // two nodes share a name, the first one enumerated wins.
            foreach (Node node in this._nodes.Values)
            {
                if (node._name == name)
                {
                    id = node._id;
                    return true;
                }
            }
            // No match gives false with an empty id, so callers must check the return value before
            // using id.
            id = "";
            return false;
        }

        //Public methods
        public int getPortalPartitionId(string portalId)
        {
            // Portals are keyed with a "p" prefix, so portal "12" is looked up as "p12"; an
            // unknown portal gives 0, which setDoorState treats as "do not switch partition".
            string id = "p" + portalId;
            return (this._portals.ContainsKey(id)) ? this._portals[id].partitionId : 0;
        }

        /// <summary>
        /// A partitionId of 0 skips the partition switch, so the command is sent in whichever
        /// partition is currently active.
        /// </summary>
        public bool setDoorState(string portalId, string command, int partitionId = 0)
        {
            if (partitionId != 0)
            {
                // The partition list is fetched only when empty; an id still missing from it fails
                // the command rather than being refreshed.
                if (this._partitions.Count == 0)
                    this.GetPartitions();
                if (!this._partitions.ContainsKey(partitionId))
                    return false;
                // Switches the active partition before the command is sent, so the door command is
                // made in that partition.
                this.setActivePartition(this._partitions[partitionId]);
            }

            // Overload resolution picks the private two-argument method, because it needs no
            // default argument, so this is not a recursive call.
            return this.setDoorState(portalId, command);
        }
        private bool setDoorState(string portalId, string command)
        {
            string cmdUrlAppend = "/portal";
            // Base form body: portal "7" gives "id=7&allPartitions=false&csrft=..."; each case
            // below adds its own path segment and extra field.
            string use_data = string.Format(@"id={0}&allPartitions=false&csrft={1}", portalId, this._sessionInfo.csrft);

            bool ret = false;
            // A command outside PortalCommandList matches no case: the path stays "/portal", the
            // body keeps only the base fields, and the POST is still sent.
            switch (command)
            {
                // MomentaryUnlock and Unlock post to the same path and differ only in persist
                // (false vs true).
                case "MomentaryUnlock":
                    cmdUrlAppend += "/unlock/";
                    use_data += "&persist=false";
                    break;
                case "Unlock":
                    cmdUrlAppend += "/unlock/";
                    use_data += "&persist=true";
                    break;
                case "Lock":
                    cmdUrlAppend += "/lock/";
                    break;
                // Disable and Enable share the "/disable/" path; the disable flag alone decides
                // which one happens.
                case "Disable":
                    cmdUrlAppend += "/disable/";
                    use_data += "&disable=true";
                    break;
                case "Enable":
                    cmdUrlAppend += "/disable/";
                    use_data += "&disable=false";
                    break;
            }
            var webclient = new WebClient();
            // The shared client's header collection object is assigned, not copied, so the
            // Content-Type added on the next line also lands on _client's headers, until the request
            // takes it off them again when it is sent.
            webclient.Headers = this._client.Headers;
            webclient.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");

            try
            {
                // Only a WebException is caught and logged, leaving ret false; a successful upload
                // is the only way to return true.
                webclient.UploadString(this.Address + cmdUrlAppend, "POST", use_data);
                ret = true;
            }
            catch (WebException error)
            {
                log("S2API: setDoorState error: " + error.Message);
            }
            webclient.Dispose();

            return ret;
        }


        //This method resets the internal _accessLevels dictionary.
        public void GetAccessLevels()
        {
            try
            {
                // The response must be a JSON object whose "rows" array holds the items; if "rows"
                // is missing, the exception is caught below and the dictionary is left as it was.
                dynamic JsonObject = JObject.Parse(_client.DownloadString(Address + _accessLevelPath));
                dynamic items = JsonConvert.DeserializeObject<S2AccessLevel[]>(JsonObject["rows"].ToString());
                // Cleared only after the download and parse succeed, so a failed request keeps the
                // previous entries; a duplicate id makes Add throw partway through, leaving the
                // dictionary partly refilled.
                _accessLevels.Clear();

                foreach (var item in items)
                {
                    _accessLevels.Add(item.id, item);
                }
                foreach (var accessLevel in _accessLevels.Values)
                {
                    // Logs each entry's id, name and roleRestricted flag.
                    log(string.Format("AccessLevel ({0}): {1} - {2}",
                        accessLevel.id, accessLevel.name, accessLevel.roleRestricted.ToString()));
                }
            }
            catch (Exception e)
            {
                log("S2API GetAccessLevels error: " + e.Message);
            }
        }

        //This method resets the internal _cardFormats dictionary.
        public void GetCardFormats()
        {
            try
            {
                // Same "rows" layout as access levels; the old _cardFormats entries survive any
                // failure that occurs before the Clear call.
                var JsonObject = JObject.Parse(_client.DownloadString(Address + _cardFormatsPath));
                var items = JsonConvert.DeserializeObject<S2CardFormat[]>(JsonObject["rows"].ToString());
                _cardFormats.Clear();

                foreach (var item in items)
                {
                    _cardFormats.Add(item.id, item);
                }
                foreach (var cardFormat in _cardFormats.Values)
                {
                    log(string.Format("CardFormat ({0}): {1} - {2}",
                        cardFormat.id, cardFormat.name, cardFormat.formatLength.ToString()));
                }
            }
            catch (Exception e)
            {
                log("S2API GetCardFormats error: " + e.Message);
            }
        }

        //This method resets the internal _cardStatuses dictionary.
        public void GetCardStatuses()
        {
            try
            {
                var JsonObject = JObject.Parse(_client.DownloadString(Address + _cardStatusPath));
                var items = JsonConvert.DeserializeObject<S2CardStatus[]>(JsonObject["rows"].ToString());
                // As with the other loaders, clearing waits until the new rows are parsed, and a
                // repeated id stops the refill partway.
                _cardStatuses.Clear();

                foreach (var item in items)
                {
                    _cardStatuses.Add(item.id, item);
                }
                foreach (var cardStatus in _cardStatuses.Values)
                {
                    log(string.Format("CardStatus ({0}): {1} - (selectable: {2}",
                        cardStatus.id, cardStatus.name, cardStatus.selectable));
                }
            }
            catch (Exception e)
            {
                log("S2API GetCardStatuses error: " + e.Message);
            }
        }

        public void GetPersonConfig()
        {
            try
            {
                // JObject.Parse rejects anything that is not a JSON object, and the object is
                // re-serialized to text for deserialization; on any failure _personConfig keeps
                // its previous value.
                JObject JsonObject = JObject.Parse(_client.DownloadString(Address + _personConfigPath));
                _personConfig = JsonConvert.DeserializeObject<S2PersonConfig>(JsonObject.ToString());
                // Logs the loaded config serialized back to JSON, showing what was actually bound
                // into S2PersonConfig.
                log("S2 PersonConfig: " + JsonConvert.SerializeObject(_personConfig));
            }
            catch (Exception e)
            {
                log("S2API GetPersonConfig error: "+ e.Message);
            }
        }

        //This method resets the internal _locations dictionary.
        public void GetLocations()
        {
            // Unlike the other loaders, this one clears before the try, so a failed download
            // leaves _locations empty or only partly filled.
            this._locations.Clear();
            try
            {
                // Uses whatever is in _partitions at the moment of the call; if GetPartitions has
                // not filled it, no request is made and _locations stays empty.
                foreach (Partition partition in _partitions.Values)
                {
                    // Each download is made with that partition active, and the loop ends with the
                    // last enumerated partition as the one last passed to setActivePartition.
                    this.setActivePartition(partition);
                    string responseBody = this._client.DownloadString(this.Address + _locationsPath);
                    JsonSerializerSettings settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    };
                    // The body must be a JSON array; null values are skipped, so the matching
                    // S2Location members keep their defaults.
                    S2Location[] locations = JsonConvert.DeserializeObject<S2Location[]>(JArray.Parse(responseBody).ToString(), settings);
                    foreach (S2Location location in locations)
                    {
                        // A location id repeated across partitions makes Add throw, which ends the
                        // loop, so later partitions are not loaded.
                        this._locations.Add(location.id, location);
                    }
                }

                foreach (S2Location location in this._locations.Values)
                {
                    log(string.Format("Location ({0}): {1}", location.id, location.name));
                }
            }
            catch (Exception e)
            {
                log("S2API GetLocations error: " + e.Message);
            }
        }

        //This method resets the internal _threatLevels dictionary.
        public void GetThreatLevels()
        {
            try
            {
                string responseBody = this._client.DownloadString(this.Address + _threatLevelsPath);
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                // The body is parsed before the Clear call, so a failed or malformed download
                // keeps the old threat levels.
                S2ThreatLevel[] threatlevels = JsonConvert.DeserializeObject<S2ThreatLevel[]>(JArray.Parse(responseBody).ToString(), settings);
                this._threatLevels.Clear();
                foreach (S2ThreatLevel threatlevel in threatlevels)
                {
                    this._threatLevels.Add(threatlevel.id, threatlevel);
                }

                foreach (S2ThreatLevel threatlevel in this._threatLevels.Values)
                {
                    log(string.Format("Threat Level: ({0}): {1}", threatlevel.id, threatlevel.name));
                }
            }
            catch (Exception e)
            {
                log("S2API GetThreatLevels error: " + e.Message);
            }
        }

        // This method resets the internal _partitions dictionary.
        public void GetPartitions()
        {
            try
            {
                string responseBody = this._client.DownloadString(this.Address + _partitionsPath);
                // Partitions are parsed from a JSON array without null-skipping settings;
                // _partitions is replaced only after this parse succeeds.
                Partition[] partitions = JsonConvert.DeserializeObject<Partition[]>(JArray.Parse(responseBody).ToString());
                this._partitions.Clear();
                foreach (Partition partition in partitions)
                {
                    this._partitions.Add(partition.id, partition);
                }

                // Logs from the parsed array rather than the dictionary; the contents are the same
                // once the loop above has completed.
                foreach (Partition partition in partitions)
                {
                    log(string.Format("Partition ({0}): {1}",partition.id, partition.name));
                }
            }
            catch (Exception e)
            {
                log("S2API GetPartitions error: " + e.Message);
            }
        }

        public int GetCurrentThreatLevel(int id)
        {
            int level = 0;
            try
            {
                // The whole response body must be an integer; a non-numeric body or a failed
                // request is caught, so 0 is returned both for level 0 and for any error.
                level = Convert.ToInt32(_client.DownloadString(Address + _threatLevelCurrentValuePath + id.ToString()));
                log(string.Format("Current threat level of location id {0}: {1}", id, level));
            }
            catch (Exception e)
            {
                log("S2API GetCurrentThreatLevel error: " + e.Message);
            }
            return level;
        }

        public bool IsThreatLevelPasswordRequired()
        {
            bool required = false;
            try
            {
                // Any value other than exactly 1, as well as any failed request or parse, leaves
                // required false.
                if (Convert.ToInt32(_client.DownloadString(Address + _threatLevelChangeIsPasswordRequired)) == 1)
                {
                    required = true;
                }
            }
            catch (Exception e)
            {
                log("S2API GetCurrentThreatLevel error: " + e.Message);
            }
            return required;
        }

        public void AddPerson(S2Person person)
        {
            string responseBody;
            // The whole S2Person is serialized as the JSON request body.
            var requestBody = JsonConvert.SerializeObject(person);
            // Set on the shared client's headers and removed after the request, so later GET calls
            // through _client are not sent with a JSON Content-Type.
            this._client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
            try
            {
                responseBody = this._client.UploadString(this.Address + _personPath, "POST", requestBody);
                // The server's response body is only logged, not parsed, so the caller gets no id
                // or status back.
                log(responseBody);
            }
            catch (WebException e)
            {
                log("S2API: CreatePerson error: " + e.Message);
            }
            this._client.Headers.Remove(HttpRequestHeader.ContentType);
        }

        public void ChangeThreatLevel(int locationId, int threatLevelId, bool applyToSublocations = false)
        {
            string responseBody;
            dynamic json = new ExpandoObject();
            // Makes a separate request first; the stored _password is added only when the server
            // reports that a password is required.
            if (IsThreatLevelPasswordRequired())
            {
                json.password = _password;
            }
            json.threatLevel = threatLevelId;
            json.location = locationId;
            // The ExpandoObject's member names become the JSON keys, e.g.
            // {"threatLevel":2,"location":5,"applytosublocations":false} when no password is
            // needed.
            json.applytosublocations = applyToSublocations;

            // The JSON is URL encoded, so characters such as & or + inside the password stay in the
            // json field.
            var use_data = string.Format(@"csrft={0}&json={1}", this._sessionInfo.csrft, Uri.EscapeDataString(JsonConvert.SerializeObject(json)));
            // Same temporary header pattern as AddPerson, but form-encoded, because the body is
            // "csrft=...&json=...".
            this._client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
            try
            {
                responseBody = this._client.UploadString(this.Address + _threatLevelChangePath, "POST", use_data);
                log(responseBody);
            }
            catch (WebException e)
            {
                log("S2API: CreatePerson error: " + e.Message);
            }
            // Removed after both success and a caught WebException, because the catch does not
            // rethrow.
            this._client.Headers.Remove(HttpRequestHeader.ContentType);
        }
    }
}
