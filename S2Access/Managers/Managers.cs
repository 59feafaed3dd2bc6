/*
 * Connects the video platform's access-control plug-in to a Controller and turns what it reports
 * into platform states, events and credential holders. The connection manager creates and starts
 * the Controller and subscribes the state and event managers to its callbacks. Those managers map
 * ids prefixed n, p, rp, i and o to state type ids, icon keys and events. The credential holder
 * manager reads people and cards through the same Controller. With the beta option on, each
 * validated login is handed to a client over the platform message channel in three exchanges (ID
 * broadcast, RSA-wrapped AES key, AES-encrypted credentials), tracked by ID in shared
 * dictionaries.
 */
using ZALLENIX;
using ZALLENIX.S2API;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VideoOS.Platform;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.Messaging;
using Utilities = ZALLENIX.Utilities;

namespace S2Access.Managers
{
    /// <summary>
    /// Holds the one Controller that the other managers reach through the system's
    /// ConnectionManager, plus the per-login state of the beta credential handoff.
    /// </summary>
    public class S2AccessConnectionManager : ACConnectionManager
    {
        /// <summary>
        /// Public because the event manager also transmits on it. It stays null until
        /// InitMessageCommunication runs, and every user checks for null before sending.
        /// </summary>
        public MessageCommunication _messageCommunication;

        private Plugin.ISystem _system;
        private Controller _controller;
        /// <summary>
        /// Connect builds a Controller only while this is still null, so a value assigned here
        /// first is the one used.
        /// </summary>
        public Controller Controller
        {
            get { return _controller; }
            set { _controller = value; }
        }
        /// <summary>
        /// Pending logins keyed by their decimal auth ID. An entry lives from a valid login until
        /// the client's credentials response removes it, or until a later SendAuthInit prunes it
        /// after five minutes.
        /// </summary>
        ConcurrentDictionary<string, S2MilestoneAuthInfo> _s2Creds = new ConcurrentDictionary<string, S2MilestoneAuthInfo>();
        /// <summary>
        /// One broadcast thread per pending ID. The atomic TryRemove in
        /// S2AccessAuthInitResponseHandler lets exactly one response claim each ID.
        /// </summary>
        ConcurrentDictionary<string, Thread> _AuthThreads = new ConcurrentDictionary<string, Thread>();
        /// <summary>
        /// Shared random source, read only by NextAuthId.
        /// </summary>
        RandomNumberGenerator rnd = RandomNumberGenerator.Create();

        private class S2Credential
        {
            public S2Credential(string username, string password)
            {
                Username = username;
                Password = password;
            }

            public string Username { get; }

            public string Password { get; }
        }

        internal S2AccessConnectionManager(Plugin.ISystem system)
        {
            _system = system;
        }

        public override void Connect()
        {
            // Later calls reuse the existing Controller, so address, user name and password are
            // read from the configuration only when it is first built.
            if (_controller == null)
                _controller = new Controller(_system.ConfigurationManager.Address, _system.ConfigurationManager.UserName, _system.ConfigurationManager.Password, S2AccessConfigurationManager.log);
            ACUtil.Log(false, "Connect", "Connecting to S2 - " + _controller.Address);
            _controller.connect(false);
            _controller.getS2Config();
            ACUtil.Log(false, "Connect", "Connected to S2 - " + _controller.Address);
            // Reports whatever Controller.Connected says once connect and getS2Config have
            // returned.
            FireACSystemConnectionStateChanged(_controller.Connected);
            // Handlers are attached before startStateMonitoring so the first monitored updates
            // already reach the state and event managers.
            _controller.StateEventReceived += _system.StateManager.StateEventReceived;
            _controller.EventReceived += _system.EventManager.EventReceived;
            _controller.startStateMonitoring();
            if (_system.ConfigurationManager.EnableBeta)
            {
                // The channel is set up on a background continuation 90 seconds later, and Connect
                // does not wait for it. Until then _messageCommunication is null, so logins skip
                // the handoff and activity events are not forwarded.
                Task.Delay(90000).ContinueWith((t) => InitMessageCommunication());
            }
            ACUtil.Log(false, "Connect", "Finished");
        }

        public override void Disconnect()
        {
            _controller.disconnect();
        }

        /// <summary>
        /// Any exception, including one from authenticate, is logged and returned as an invalid
        /// result instead of propagating.
        /// </summary>
        public override ACUserCredentialsValidationResult ValidateUserCredentials(string username, string password)
        {
            try
            {
                bool isValid = Controller.authenticate(_system.ConfigurationManager.Address, username, password, S2AccessConfigurationManager.log);
                if (_system.ConfigurationManager.EnableBeta)
                {
                    // The handoff starts only for a valid login with the beta option on and the
                    // channel ready. The returned result does not depend on whether it started.
                    if(isValid && _messageCommunication != null)
                    {
                        // The random ID travels as its decimal text, which is also the dictionary
                        // key; e.g. 12345 becomes "12345".
                        string ID = Convert.ToString(NextAuthId());
                        S2MilestoneAuthInfo obj = new S2MilestoneAuthInfo();
                        obj.ID = ID;
                        obj.Username = username;
                        obj.Password = password;
                        obj.LoginTime = DateTime.Now;
                        // TryAdd fails only if the same ID is already pending. No thread starts
                        // then, but the login is still reported valid.
                        if (_s2Creds.TryAdd(ID, obj))
                        {
                            ACUtil.Log(false, "ValidateUserCredentials", "Starting AuthInit Thread");
                            // Each login gets its own thread because SendAuthInit sleeps for about
                            // 100 seconds. The ID goes in as the start argument.
                            _AuthThreads.TryAdd(ID, new Thread(new ParameterizedThreadStart(SendAuthInit)));
                            _AuthThreads[ID].Start(ID);
                        }
                        else
                        {
                            ACUtil.Log(true, "ValidateUserCredentials", "Random authinfo.id already in s2Creds dictionary - SHOULD NEVER HAPPEN");
                        }
                    }
                }
                return new ACUserCredentialsValidationResult(isValid);
            }
            catch (Exception ex)
            {
                ACUtil.Log(true, "ValidateUserCredentials", "Error validating user credentials: " + ex.Message);
                return new ACUserCredentialsValidationResult(false);
            }
        }

        /// <summary>
        /// Reads four random bytes as an Int32 and masks with int.MaxValue to clear the sign bit,
        /// giving 0 to int.MaxValue. For example, bytes read as -5 (0xFFFFFFFB) give 0x7FFFFFFB =
        /// 2147483643.
        /// </summary>
        private int NextAuthId()
        {
            byte[] bytes = new byte[4];
            rnd.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
        }

        /// <summary>
        /// Starts message communication for the master site's server and registers one handler per
        /// response communication id. The three handlers together carry on the handoff that
        /// SendAuthInit opens.
        /// </summary>
        private void InitMessageCommunication()
        {
            MessageCommunicationManager.Start(EnvironmentManager.Instance.MasterSite.ServerId);
            _messageCommunication = MessageCommunicationManager.Get(EnvironmentManager.Instance.MasterSite.ServerId);
            _messageCommunication.RegisterCommunicationFilter(new MessageReceiver(S2AccessAuthInitResponseHandler), new CommunicationIdFilter("S2AccessAuthInitResponse"));
            _messageCommunication.RegisterCommunicationFilter(new MessageReceiver(S2AccessAuthKeyResponseHandler), new CommunicationIdFilter("S2AccessAuthKeyResponse"));
            _messageCommunication.RegisterCommunicationFilter(new MessageReceiver(S2AccessAuthCredentialsResponseHandler), new CommunicationIdFilter("S2AccessAuthCredentialsResponse"));
        }

        /// <summary>
        /// Runs on the thread that ValidateUserCredentials starts, with the auth ID as its
        /// argument.
        /// </summary>
        private void SendAuthInit(object ID)
        {
            string idString = ID as string;
            ACUtil.Log(false, "S2AccessAuthInit", $"Entering SendAuthInit to Smart Client ({idString}) ");

            // clear up from dictionary stale requests that may be hanging around
            foreach (S2MilestoneAuthInfo elem in _s2Creds.Values)
            {
                // Values of a ConcurrentDictionary is a snapshot, so removing entries inside the
                // loop is allowed. For example, a record whose login was six minutes ago is
                // dropped whenever any new login starts this method.
                if (elem.LoginTime.AddMinutes(5) < DateTime.Now)
                {
                    S2MilestoneAuthInfo removal;
                    _s2Creds.TryRemove(elem.ID, out removal);
                }
            }

            // Broadcasts only while this login's record is still present.
            if (_s2Creds.ContainsKey(idString))
            {
                // Ten rounds of sleep 5 s, send, sleep 5 s. The first broadcast goes out at about
                // 5 s, then one every 10 s, the last at about 95 s, and the thread ends near 100 s
                // unless the init-response handler stops it. The record itself stays until it is
                // confirmed or pruned.
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(5000);
                    ACUtil.Log(false, "S2AccessAuthInit", $"Sending AuthInit to Smart Client ({idString}) ");
                    // The ID is the only payload, so a client must answer with its own user name
                    // to pass the match in the response handler.
                    _messageCommunication.TransmitMessage(new Message("S2AccessAuthInit", idString ?? ""), null, null, null);
                    Thread.Sleep(5000);
                }
            }
            ACUtil.Log(false, "S2AccessAuthInit", $"Stopped init ({idString})");
        }

        /// <summary>
        /// First response: the data holds BinaryFormatter bytes of an S2MilestoneAuthInfo carrying
        /// the ID, the client's user name and its RSA public key as XML.
        /// </summary>
        private object S2AccessAuthInitResponseHandler(Message message, FQID dest, FQID source)
        {
            S2MilestoneAuthInfo s2Info = Utilities.ByteArrayToObject(message.Data as byte[]) as S2MilestoneAuthInfo;
            string idString = s2Info.ID;
            ACUtil.Log(false, "S2AccessAuthInitResponseHandler", $"Received S2AccessAuthInitResponse from Smart Client ({idString})");
            Thread removeThread;
            // Every client sees the AuthInit, so only the first answer with the user name of this
            // login stops it and is given a key.
            if (_messageCommunication != null && message.Data != null && _s2Creds.ContainsKey(idString) && s2Info.Username == _s2Creds[idString].Username
                && _AuthThreads.TryRemove(idString, out removeThread))
            {
                // Stops this ID's broadcasts. Because its thread entry is already removed, later
                // responses for the same ID fail the TryRemove check and are ignored.
                removeThread.Abort();
                //provide an AES key to the smart client over the secure channel
                Aes aes = Aes.Create();
                // A fresh AES key and IV per login are kept in the record because
                // S2AccessAuthKeyResponseHandler encrypts the credentials with them later.
                _s2Creds[idString].AesKey = aes.Key;
                _s2Creds[idString].AesIV = aes.IV;
                
                //convert public key to RSA
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                // The client's public key arrives as RSA XML parameters.
                rsa.FromXmlString(s2Info.PublicKey);

                //generate message in format that the client can ready
                S2MilestoneAuthKeys authKeys = new S2MilestoneAuthKeys();
                authKeys.ID = idString;
                authKeys.AesKey = aes.Key;
                authKeys.AesIV = aes.IV;
                // Json.NET writes the byte arrays as base64 strings inside the JSON, which is then
                // UTF-8 encoded.
                byte[] authKeyBytes = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(authKeys));

                //encrypt message with RSA key and return as byte array
                byte[] authKeyResponse = rsa.Encrypt(authKeyBytes, false);

                // The payload was encrypted with PKCS#1 v1.5 padding (the false argument), which
                // the client must also use. The JSON must fit in one RSA block, the key size in
                // bytes minus 11, or Encrypt throws.
                Message authKeyResponseMessage = new Message("S2AccessAuthKey", authKeyResponse);
                ACUtil.Log(false, "S2AccessAuthInitResponseHandler", $"Sending encrypted AES key to Smart Client ({idString})");
                _messageCommunication.TransmitMessage(authKeyResponseMessage, null, null, null);
            }
            // Always null. Responses that do not match a pending ID and user name are dropped
            // without a reply.
            return null;
        }

        /// <summary>
        /// Second response: the data is the plain ID string. It answers with the credentials under
        /// the AES key and IV stored by S2AccessAuthInitResponseHandler, so that step must have run
        /// for this ID.
        /// </summary>
        private object S2AccessAuthKeyResponseHandler(Message message, FQID dest, FQID source)
        {
            string idString = message.Data as string;
            ACUtil.Log(false, "S2AccessAuthKeyResponseHandler", $"Received S2AccessAuthKeyResponse from Smart Client ({idString})");
            if (_messageCommunication != null && _s2Creds.ContainsKey(idString))
            {
                // A new record carries only the ID, user name and password, which keeps the stored
                // AES key, IV and login time out of the payload.
                S2MilestoneAuthInfo authInfo = new S2MilestoneAuthInfo();
                authInfo.ID = idString;
                authInfo.Username = _s2Creds[idString].Username;
                authInfo.Password = _s2Creds[idString].Password;
                byte[] credMsg = Utilities.ObjectToByteArray(authInfo);
                // The BinaryFormatter bytes are AES-encrypted with this login's key and IV through
                // Utilities.Encrypt.
                byte[] credMsgEncrypted = Utilities.Encrypt(credMsg, _s2Creds[idString].AesKey, _s2Creds[idString].AesIV);
                Message credResponseMessage = new Message("S2AccessAuthCredentials", credMsgEncrypted);
                ACUtil.Log(false, "S2AccessAuthKeyResponseHandler", $"Sending encrypted credentials to Smart Client ({idString})");
                _messageCommunication.TransmitMessage(credResponseMessage, null, null, null);
            }
            return null;
        }

        /// <summary>
        /// Third response: the client confirms receipt, and removing the record ends the handoff
        /// for this ID. An unknown ID removes nothing.
        /// </summary>
        private object S2AccessAuthCredentialsResponseHandler(Message message, FQID dest, FQID source)
        {
            string idString = message.Data as string;
            ACUtil.Log(false, "S2AccessAuthCredentialsResponseHandler", $"Received S2AccessAuthCredentialsResponse from Smart Client ({idString})");
            S2MilestoneAuthInfo credRemove;
            _s2Creds.TryRemove(idString, out credRemove);
            return null;
        }
}

    /// <summary>
    /// Reads people, cards and pictures through the connection manager's Controller, so Connect
    /// must have created it first.
    /// </summary>
    public class S2AccessCredentialHolderManager : ACCredentialHolderManager
    {
        private Plugin.ISystem _system;

        public override bool CredentialHolderImageOverrideEnabled
        {
            get { return false; }
        }

        public override bool CredentialHolderSearchSupported
        {
            get { return true; }
        }

        internal S2AccessCredentialHolderManager(Plugin.ISystem system)
        {
            _system = system;
        }

        /// <summary>
        /// Builds a holder from one getPerson call plus one picture fetch by the person's
        /// pictureUrl.
        /// </summary>
        public override ACCredentialHolder GetCredentialHolder(string credentialHolderId)
        {
            Controller controller = _system.ConnectionManager.Controller;
            S2Person p = controller.getPerson(credentialHolderId);
            string url = p.pictureUrl;
            Image img = controller.getPicture(url);
            Bitmap imgmap = null;
            // The picture is copied into a Bitmap only when one came back; otherwise the holder
            // has no image.
            if (img != null)
            {
                imgmap = new Bitmap(img);
            }

            List<ACProperty> props = new List<ACProperty>();
            // The first property key is "ID: ", with colon and space as written, and it carries
            // employeeId.
            ACProperty prop = new ACProperty("ID: ", p.employeeId);
            
            props.Add(prop);

            // Cards are numbered from 1 in list order. Two cards give "Card 1" and "Card 2", each
            // valued with its hotStamp.
            int i = 1;
            foreach (S2PersonCredential card in p.accessCards)
            {
                prop = new ACProperty("Card " + i.ToString(), card.hotStamp);
                props.Add(prop);
                i++;
            }

            string displayName = p.firstName + " " + p.lastName;
            List<string> admins = new List<string>();

            // The holder id is p.id in text form, the same form SearchCredentialHolders returns,
            // so a search result id can be passed back here.
            return new ACCredentialHolder(p.id.ToString(), displayName, admins, imgmap, props);
        }

        public override ACCredentialHolderSearchResults SearchCredentialHolders(string searchString, int searchLimit)
        {
            ACUtil.Log(false, "SearchCredentialHolders()", $"Parameters: {searchString}, {searchLimit}");
            // searchString goes to the Controller as given, and each person found becomes one
            // result in the order returned.
            List<S2Person> people = _system.ConnectionManager.Controller.searchPeople(searchString);
            List<ACCredentialHolderSearchResult> results = new List<ACCredentialHolderSearchResult>();

            foreach (S2Person p in people)
            {
                // The display name is the first and last name joined by one space, as in
                // GetCredentialHolder.
                ACCredentialHolderSearchResult result = new ACCredentialHolderSearchResult(p.id.ToString(), p.firstName + " " + p.lastName, null);
                results.Add(result);
            }

            return new ACCredentialHolderSearchResults(results, false);
        }

    }

    public class S2AccessEventManager : ACEventManager
    {
        private Plugin.ISystem _system;

        internal S2AccessEventManager(Plugin.ISystem system)
        {
            _system = system;
        }

        /// <summary>
        /// Handles the Controller's EventReceived, attached in Connect. It turns each S2Event into
        /// one ACEvent and one S2AccessActivityEvent, then fires the batch.
        /// </summary>
        public void EventReceived(object sender, Controller.EventReceivedArgs args)
        {
            ACUtil.Log(false, "EventReceived", "Events:" + args.activityLog.Count.ToString());
            IList<ACEvent> events = new List<ACEvent>();
            List<S2AccessActivityEvent> s2Events = new List<S2AccessActivityEvent>();
            foreach (S2Event e in args.activityLog)
            {
                ACUtil.Log(false, "EventReceived", "Who: " + e.PersonId + " / Portal: " + e.PortalId + " / Node: " + e.NodeId + " / Partition: " + e.PartitionId + " / Type: " + e.EventTypeId);
                //Mandatory attributes: Event type id, source id, time stamp
                string sourceID = string.Empty;

                // The indexer lookup expects every event type id to be present in S2EventTypes.
                string eventName = _system.ConnectionManager.Controller.S2EventTypes[e.EventTypeId];

                string condition = null;
                List<string> sourceNames = new List<string>();
                List<ACProperty> ps = new List<ACProperty>();
                List<string> credIds = new List<string>();
                // The person id becomes the only credential holder id, and only when it is
                // non-empty.
                if (!string.IsNullOrEmpty(e.PersonId))
                {
                    credIds.Add(e.PersonId);
                }
                // Source ids use the forms GetStates accepts. PortalId "12" gives "p12" or "rp12",
                // and a node event uses NodeId (empty if null). "c" or any other prefix falls back
                // to the AC server id.
                switch (e.SourceTypePrefix)
                {
                    case "p":
                        sourceID = "p" + e.PortalId;
                        break;
                    case "rp":
                        sourceID = "rp" + e.PortalId;
                        break;
                    case "n":
                        sourceID = e.NodeId ?? "";
                        break;
                    case "c":
                    default:
                        sourceID = _system.ConfigurationManager._configuration.ACServer.Id;
                        break;
                }

                // Each event gets a new GUID and a type id of "e" plus EventTypeId, e.g. "7" gives
                // "e7". The time is when the batch was received, in UTC, not a time taken from the
                // S2 event.
                events.Add(new ACEvent(Guid.NewGuid().ToString(),
                                       "e" + e.EventTypeId,
                                       sourceID,
                                       DateTime.UtcNow,
                                       eventName,
                                       condition,
                                       credIds,
                                       sourceNames,
                                       ps));
                // Mirrors the type id, source, time and name for the message channel.
                s2Events.Add(new S2AccessActivityEvent(e.EventTypeId, sourceID, DateTime.UtcNow, eventName));
            }

            // An empty batch fires nothing. Otherwise all events go out in one FireEventsOccurred
            // call.
            if (events.Count > 0)
            {
                ACUtil.Log(false, "EventReceived", $"Processing {events.Count} events");
                FireEventsOccurred(events);
                if (_system.ConfigurationManager.EnableBeta)
                {
                    if (_system.ConnectionManager._messageCommunication != null)
                    {
                        // The whole list is sent as one message, and only when the channel exists.
                        _system.ConnectionManager._messageCommunication.TransmitMessage(new Message("S2AccessActivityEvents", s2Events), null, null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Builds and fires a single event with eventId as its type and inputId as its source, with
        /// no message and no credential holders. StateEventReceived calls it with "ei1".
        /// </summary>
        public void FireInputEvent(string inputId, string eventId)
        {
            List<ACEvent> events = new List<ACEvent>();
            string cond = null;
            string source = null;
            List<string> cred = new List<string>();
            List<ACProperty> ps = new List<ACProperty>();

            List<string> sources = new List<string>();
            events.Add(new ACEvent(Guid.NewGuid().ToString(), eventId, inputId, DateTime.UtcNow, source, cond, sources, cred, ps));

            FireEventsOccurred(events);
        }
    }

    public class S2AccessStateManager : ACStateManager
    {
        private Plugin.ISystem _system;

        internal S2AccessStateManager(Plugin.ISystem system)
        {
            _system = system;
        }

        /// <summary>
        /// Returns one ACState per recognised id, testing the AC server id first and then the
        /// prefix. Ids that match no branch are left out, so the result can be shorter than the
        /// input.
        /// </summary>
        public override IEnumerable<ACState> GetStates(IEnumerable<string> operationableInstanceIds)
        {
            ACUtil.Log(false, "GetStates", "Getting state for " + operationableInstanceIds.Count().ToString() + " elements");

            List<ACState> states = new List<ACState>();

            foreach (string unitID in operationableInstanceIds)
            {
                ACUtil.Log(false, "GetStates", "unitID: " + unitID);
                if (unitID == _system.ConfigurationManager._configuration.ACServer.Id)
                {
                    string message = "";
                    string iconKey = ACBuiltInIconKeys.Server;
                    // The server's state follows Controller.Connected: "S2Connected" with
                    // ServerConnected, otherwise "S2Disconnected" with ServerDisconnected.
                    if (_system.ConnectionManager.Controller.Connected)
                    {
                        message = "S2Connected";
                        iconKey = ACBuiltInIconKeys.ServerConnected;
                    }
                    else
                    {
                        message = "S2Disconnected";
                        iconKey = ACBuiltInIconKeys.ServerDisconnected;
                    }

                    ACUtil.Log(false, "system connection status: ", message);
                    ACState acstate = new ACState(unitID, new List<string> { message }, iconKey, Plugin.Properties.Empty);
                    states.Add(acstate);
                }
                else if (unitID.Substring(0, 1) == "n")
                {
                    ACState acstate;
                    // A known node reports "sn" plus its state code, e.g. "3" gives "sn3". An
                    // unknown node reports "snInit" with the icon for code "Init".
                    if (_system.ConnectionManager.Controller.Nodes.ContainsKey(unitID))
                    {
                        Node node = _system.ConnectionManager.Controller.Nodes[unitID];
                        List<string> state = new List<string> { "sn" + node.State };
                        string iconKey = getNodeStateIcon(node.State, _system.ConnectionManager.Controller);
                        acstate = new ACState(node._id, state, iconKey, Plugin.Properties.Empty);
                    }
                    else
                    {
                        ACUtil.Log(false, "GetStates", "UnitID: " + unitID + " state not found - defaulting to Init");
                        acstate = new ACState(unitID,
                                              new List<string> { "snInit" },
                                              getNodeStateIcon("Init", _system.ConnectionManager.Controller),
                                              Plugin.Properties.Empty);
                    }
                    states.Add(acstate);
                }
                else if (unitID.Substring(0, 1) == "p")
                {
                    ACState acstate;
                    // Portals report "sp" plus the code. An unknown portal gets no state type ids
                    // and DoorUnknown.
                    if (_system.ConnectionManager.Controller.Portals.ContainsKey(unitID))
                    {
                        Portal portal = _system.ConnectionManager.Controller.Portals[unitID];
                        List<string> state = new List<string> { "sp" + portal.State };
                        string iconKey = getPortalStateIcon(portal.State, _system.ConnectionManager.Controller);
                        acstate = new ACState(portal._id, state, iconKey, Plugin.Properties.Empty);
                    }
                    else
                    {
                        ACUtil.Log(false, "GetStates", "UnitID: " + unitID + " state not found - defaulting to Init");
                        acstate = new ACState(unitID,
                                              new List<string>(),
                                              ACBuiltInIconKeys.DoorUnknown,
                                              Plugin.Properties.Empty);
                    }
                    states.Add(acstate);
                }
                else if (unitID.Substring(0, 2) == "rp")
                {
                    // Reached only for ids starting with "r", since "p" is tested on the first
                    // character alone. "rp" portals always report DoorUnknown with no state types.
                    ACState acstate = new ACState(unitID,
                                      new List<string>(),
                                      ACBuiltInIconKeys.DoorUnknown,
                                      Plugin.Properties.Empty);
                    states.Add(acstate);
                }
                else if (unitID.Substring(0, 1) == "i")
                {
                    ACState acstate;
                    // Inputs report "si" plus the state code; unknown ones get no state types and
                    // DoorUnknown.
                    if (_system.ConnectionManager.Controller.Inputs.ContainsKey(unitID))
                    {
                        Input input = _system.ConnectionManager.Controller.Inputs[unitID];
                        List<string> state = new List<string> { "si" + input.State };
                        string iconKey = getInputStateIcon(input.State, _system.ConnectionManager.Controller);
                        acstate = new ACState(input._id, state, iconKey, Plugin.Properties.Empty);
                    }
                    else
                    {
                        ACUtil.Log(false, "GetStates", "UnitID: " + unitID + " state not found");
                        acstate = new ACState(unitID,
                                              new List<string>(),
                                              ACBuiltInIconKeys.DoorUnknown,
                                              Plugin.Properties.Empty);
                    }
                    states.Add(acstate);
                }
                else if (unitID.Substring(0, 1) == "o")
                {
                    ACState acstate;
                    // Outputs report "so" plus the state code, with the same fallback as inputs.
                    if (_system.ConnectionManager.Controller.Outputs.ContainsKey(unitID))
                    {
                        Output output = _system.ConnectionManager.Controller.Outputs[unitID];
                        List<string> state = new List<string> { "so" + output.State };
                        string iconKey = getOutputStateIcon(output.State, _system.ConnectionManager.Controller);
                        acstate = new ACState(output._id, state, iconKey, Plugin.Properties.Empty);
                    }
                    else
                    {
                        ACUtil.Log(false, "GetStates", "UnitID: " + unitID + " state not found");
                        acstate = new ACState(unitID,
                                              new List<string>(),
                                              ACBuiltInIconKeys.DoorUnknown,
                                              Plugin.Properties.Empty);
                    }
                    states.Add(acstate);
                }
            }

            return states;
        }

        /// <summary>
        /// Handles the Controller's StateEventReceived, attached in Connect. It builds one ACState
        /// per updated object, chosen by the first character of its id, and fires them all in one
        /// FireStatesChanged call. Ids with any other first character, including "rp", still yield
        /// a state, with no state type ids and an empty icon key.
        /// </summary>
        public void StateEventReceived(object sender, Controller.StateEventArgs e)
        {
            ACUtil.Log(false, "StateEventReceived", "Updated Objects: " + e.updatedObjects.Count.ToString());
            List<ACState> states = new List<ACState>();
            //add state for updated items;
            foreach (S2Object obj in e.updatedObjects)
            {
                string iconKey = "";
                List<string> stateTypeIds = new List<string>();
                switch (obj._id.Substring(0, 1))
                {
                    case "n":
                        stateTypeIds.Add("sn" + ((Node)obj).State);
                        iconKey = getNodeStateIcon(((Node)obj).State, _system.ConnectionManager.Controller);
                        break;
                    case "p":
                        stateTypeIds.Add("sp" + ((Portal)obj).State);
                        iconKey = getPortalStateIcon(((Portal)obj).State, _system.ConnectionManager.Controller);
                        break;
                    case "i":
                        string state = ((Input)obj).State;
                        stateTypeIds.Add("si" + state);
                        iconKey = getInputStateIcon(state, _system.ConnectionManager.Controller);
                        // The input state code must be numeric text. A value above zero also fires
                        // the "ei1" input event before the batch: "1" gives "si1" plus that event,
                        // while "0" gives only "si0".
                        if (Convert.ToInt32(state) > 0)
                        {
                            _system.EventManager.FireInputEvent(obj._id, "ei1");
                        }
                        break;
                    case "o":
                        stateTypeIds.Add("so" + ((Output)obj).State);
                        iconKey = getOutputStateIcon(((Output)obj).State, _system.ConnectionManager.Controller);
                        break;
                }

                ACState acstate = new ACState(obj._id, stateTypeIds, iconKey, Plugin.Properties.Empty);
                states.Add(acstate);
            }

            FireStatesChanged(states);
        }

        /// <summary>
        /// The four icon helpers share one scheme. The state code is looked up in a Controller
        /// table of state names, and the name picks the icon. A code missing from the table, or a
        /// name not listed, keeps the default set first. For example, a code whose name is "Forced"
        /// gives DoorOpenLocked.
        /// </summary>
        public static string getPortalStateIcon(string state, Controller controller)
        {
            string icon = ACBuiltInIconKeys.DoorUnknown;
            if (controller.PortalStates.ContainsKey(state))
            {
                switch (controller.PortalStates[state])
                {
                    // "Disabled" shares the closed-locked icon with "Ready".
                    case "Ready":
                    case "Disabled":
                        icon = ACBuiltInIconKeys.DoorClosedLocked;
                        break;
                    case "Forced":
                        icon = ACBuiltInIconKeys.DoorOpenLocked;
                        break;
                    case "Closed Card Read":
                    case "Shunted Closed":
                    case "Extended Unlock":
                        icon = ACBuiltInIconKeys.DoorClosedUnlocked;
                        break;
                    case "Held":
                    case "Shunted Open":
                        icon = ACBuiltInIconKeys.DoorOpen;
                        break;
                    case "Privacy":
                    default:
                        icon = ACBuiltInIconKeys.DoorUnknown;
                        break;
                }
            }
            return icon;
        }

        /// <summary>
        /// For example, a node code named "Tampered" gives ControllerDisconnected.
        /// </summary>
        public static string getNodeStateIcon(string state, Controller controller)
        {
            string icon = ACBuiltInIconKeys.ControllerUnknown;
            if (controller.NodeStates.ContainsKey(state))
            {
                switch (controller.NodeStates[state])
                {
                    case "Normal":
                    case "Connection Scheduled":
                        icon = ACBuiltInIconKeys.ControllerConnected;
                        break;
                    case "Disconnected":
                    case "Tampered":
                    case "Connection Overdue":
                    case "Overload recovery":
                        icon = ACBuiltInIconKeys.ControllerDisconnected;
                        break;
                    case "Init":
                    default:
                        icon = ACBuiltInIconKeys.ControllerUnknown;
                        break;
                }
            }
            return icon;
        }

        /// <summary>
        /// Names other than those listed keep InputInit, as an unknown code does.
        /// </summary>
        public static string getInputStateIcon(string state, Controller controller)
        {
            string icon = Plugin.CustomIcons.InputInit;
            if (controller.InputStates.ContainsKey(state))
            {
                switch (controller.InputStates[state])
                {
                    case "Normal":
                        icon = Plugin.CustomIcons.InputNormal;
                        break;
                    case "Shorted":
                    case "Open":
                    case "Alarm":
                        icon = Plugin.CustomIcons.InputAlarm;
                        break;
                }
            }
            return icon;
        }

        /// <summary>
        /// "Active Timed" counts as active and gives OutputAlarm, like "Active".
        /// </summary>
        public static string getOutputStateIcon(string state, Controller controller)
        {
            string icon = Plugin.CustomIcons.OutputInit;
            if (controller.OutputStates.ContainsKey(state))
            {
                switch (controller.OutputStates[state])
                {
                    case "Inactive":
                        icon = Plugin.CustomIcons.OutputNormal;
                        break;
                    case "Active":
                    case "Active Timed":
                        icon = Plugin.CustomIcons.OutputAlarm;
                        break;
                }
            }
            return icon;
        }
    }
}
