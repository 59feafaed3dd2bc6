/*
 * Runs the plug-in end to end through the host's entry points against a controller served by
 * StandIn at its URL. Each test builds a system from the plug-in definition, then fetches
 * configuration, connects, issues commands or simulates controller changes, and checks what the
 * plug-in reports. Handlers attached in NewSystem collect the system's states and events into
 * thread-safe queues, and tests poll those queues with StandIn.Within. Connected fetches and
 * applies the configuration before it connects. Dispose disconnects a connected controller before
 * it releases the StandIn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using S2Access.Managers;
using VideoOS.Platform;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.Messaging;
using Xunit;
using ZALLENIX;
using ZALLENIX.S2API;

namespace S2Access.Tests
{
    /// <summary>
    /// The plug-in's jobs, joined as the example host joins them, against the controller stand-in.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own
        /// StandIn and its own empty queues.
        /// </summary>
        private readonly StandIn _standIn = new StandIn();
        /// <summary>
        /// Filled by the StatesChanged handler on whatever thread raises it; a concurrent queue
        /// lets that thread enqueue while the tests run LINQ reads.
        /// </summary>
        private readonly ConcurrentQueue<ACState> _states = new ConcurrentQueue<ACState>();
        /// <summary>
        /// Filled the same way by the EventsOccurred handler.
        /// </summary>
        private readonly ConcurrentQueue<ACEvent> _events = new ConcurrentQueue<ACEvent>();
        /// <summary>
        /// Set by NewSystem; when a test builds several systems, Dispose disconnects only the last
        /// one.
        /// </summary>
        private ACSystem _system;
        /// <summary>
        /// Holds the configuration from the latest Fetch, which is null after a failed fetch. Tests
        /// use its ACServer id as the source of server states and events.
        /// </summary>
        private ACConfiguration _configuration;

        public void Dispose()
        {
            // Disconnects only when a connection manager of the plug-in's own type holds a
            // controller, so tests that never connected, or failed to connect, skip Disconnect.
            // The StandIn is disposed in every case.
            if (_system?.ConnectionManager is S2AccessConnectionManager connection && connection.Controller != null)
                _system.ConnectionManager.Disconnect();
            _standIn.Dispose();
        }

        /// <summary>
        /// Builds the four system properties in the order the plug-in defines them. Username is
        /// always admin, and EnableBeta stays the string "false" unless a caller passes "true".
        /// </summary>
        private static List<ACProperty> Properties(string address, string password, string beta = "false")
        {
            return new List<ACProperty> { new ACProperty("Address", address), new ACProperty("Username", "admin"), new ACProperty("Password", password), new ACProperty("EnableBeta", beta) };
        }

        /// <summary>
        /// Follows the host's order: definition Init, plug-in Init, system generation, system Init,
        /// then properties. The state and event handlers are attached last, so anything raised
        /// before that point never reaches the queues.
        /// </summary>
        private ACSystem NewSystem(string password = "admin-pass", string beta = "false")
        {
            S2AccessACPluginDefinition definition = new S2AccessACPluginDefinition();
            definition.Init();
            // Single also asserts that Init produced exactly one plug-in.
            ACPlugin plugin = definition.ACPlugins.Single();
            plugin.Init();
            _system = plugin.GenerateAccessControlSystem();
            _system.Init(null);
            _system.SetProperties(Properties(_standIn.Url, password, beta));
            _system.StateManager.StatesChanged += (s, states) => { foreach (ACState state in states) _states.Enqueue(state); };
            _system.EventManager.EventsOccurred += (s, events) => { foreach (ACEvent e in events) _events.Enqueue(e); };
            return _system;
        }

        /// <summary>
        /// Subscribes before starting and keeps the most recent status reported. The configuration
        /// is applied only when one came back, so after a failed fetch nothing is applied.
        /// </summary>
        private ACFetchConfigurationStatusChangedEventArgs Fetch(ACSystem system)
        {
            ACFetchConfigurationStatusChangedEventArgs status = null;
            system.ConfigurationManager.FetchConfigurationStatusChanged += (s, e) => status = e;
            system.ConfigurationManager.StartFetchConfiguration();
            // If no status arrives, the assertion fails here instead of the next line throwing on
            // null.
            Assert.True(StandIn.Within(() => status != null));
            _configuration = status.Configuration;
            if (status.Configuration != null)
                system.ConfigurationManager.ApplyConfiguration(status.Configuration);
            return status;
        }

        private ACSystem Connected(string beta = "false")
        {
            ACSystem system = NewSystem("admin-pass", beta);
            Fetch(system);
            bool connected = false;
            // The handler is attached before Connect, and the assertion right after Connect
            // expects the state change to have been raised during the call itself.
            system.ConnectionManager.ACSystemConnectionStateChanged += (s, c) => connected = c;
            // Connect outside xunit's synchronization context, which would otherwise hold the test
            // open until the monitoring worker that Connect starts has finished.
            SynchronizationContext.SetSynchronizationContext(null);
            system.ConnectionManager.Connect();
            Assert.True(connected);
            return system;
        }

        /// <summary>
        /// Waits until any state with this id has been queued, then returns the latest one, because
        /// a unit can report several states as simulated changes arrive.
        /// </summary>
        private ACState StateOf(string id)
        {
            Assert.True(StandIn.Within(() => _states.Any(s => s.Id == id)));
            return _states.Last(s => s.Id == id);
        }

        /// <summary>
        /// Returns the first event of the type, so a test that triggers the same type twice checks
        /// the earliest one.
        /// </summary>
        private ACEvent EventOf(string typeId)
        {
            Assert.True(StandIn.Within(() => _events.Any(e => e.EventTypeId == typeId)));
            return _events.First(e => e.EventTypeId == typeId);
        }

        [Fact]
        public void RegistrationAndSystemSettings()
        {
            S2AccessACPluginDefinition definition = new S2AccessACPluginDefinition();
            Assert.Equal(new Guid("4c701c5e-27e2-45f9-aa8b-a5061955c965"), definition.Id);
            Assert.Equal("S2Access", definition.Name);
            Assert.Equal("ZALLENIX Group Inc", definition.Manufacturer);
            Assert.Equal("1.0", definition.VersionString);
            definition.Init();
            ACPlugin plugin = Assert.IsType<Plugin.S2AccessPlugin>(definition.ACPlugins.Single());
            plugin.Init();
            // The keys must come back in exactly this order, the same order Properties builds them
            // in.
            Assert.Equal(new[] { "Address", "Username", "Password", "EnableBeta" }, plugin.GetPropertyDefinitions().Select(d => d.Key));
            // Only the 20 by 20 icons are counted; icons of other sizes do not affect the count.
            Assert.Equal(6, plugin.GetIcons().Count(i => i.Icon.Width == 20 && i.Icon.Height == 20));

            // An empty address fails on the Address key. Any non-empty address passes even with
            // the password "x", so validation does not reject a wrong password.
            ACPropertyValidationResult empty = plugin.ValidateProperties(Properties("", "x"));
            Assert.Equal("Address", empty.Key);
            Assert.Equal("Address of my access control system cannot be empty.", empty.Message);
            Assert.True(plugin.ValidateProperties(Properties(_standIn.Url, "x")).Success);

            // The external command's URL is the configured address, so the command is read only
            // after SetProperties.
            ACSystem system = plugin.GenerateAccessControlSystem();
            system.Init(null);
            system.SetProperties(Properties(_standIn.Url, "x"));
            ACExternalCommand command = system.ExternalCommands.Single();
            Assert.Equal("ACM Integration", command.Name);
            Assert.Equal(_standIn.Url, command.Url);

            // Close empties the plug-in list.
            definition.Close();
            Assert.Empty(definition.ACPlugins);
        }

        [Fact]
        public void FetchReportsTheControllersConfiguration()
        {
            ACConfiguration configuration = Fetch(NewSystem()).Configuration;
            List<ACElement> elements = configuration.Elements;

            // The command types must match Controller.PortalCommandList in the same order.
            Assert.Equal(Controller.PortalCommandList, elements.OfType<ACCommandType>().Select(c => c.Id));
            Assert.Contains(elements.OfType<ACStateType>(), s => s.Id == "sp5" && s.Name == "Extended Unlock" && s.IconKey == ACBuiltInIconKeys.DoorClosedUnlocked);
            Assert.Contains(elements.OfType<ACStateType>(), s => s.Id == "si1" && s.IconKey == "InputAlarm");
            Assert.Contains(elements.OfType<ACEventType>(), e => e.Id == "e64" && e.Name == "Access denied: unknown card");
            Assert.Contains(elements.OfType<ACEventType>(), e => e.Id == "ei1");
            // The server element is named after the configured address.
            Assert.Equal(_standIn.Url, configuration.ACServer.Name);

            Dictionary<string, ACUnit> units = elements.OfType<ACUnit>().ToDictionary(u => u.Id);
            // The keys are sorted before comparing, so only the set of units matters, not the
            // order the plug-in emits them in. The ParentId checks that follow show inputs and
            // outputs under nodes and readers under portals.
            Assert.Equal(new[] { "i14", "i32", "n1", "n2", "o23", "o42", "p1", "p2", "p3", "rp1", "rp2", "rp3" }, units.Keys.OrderBy(k => k));
            Assert.Equal("n2", units["i32"].ParentId);
            Assert.Equal("n1", units["o23"].ParentId);
            Assert.Equal("Portal", units["p3"].UnitTypeId);
            Assert.Equal("p1", units["rp1"].ParentId);
            Assert.Equal("Front Door Reader", units["rp1"].Name);
        }

        [Fact]
        public void FailedFetchEndsInFetchConfigError()
        {
            // A wrong password and an unreachable address both end in the same error text, so
            // Error alone does not tell them apart.
            Assert.Equal("Fetch config error!", Fetch(NewSystem("wrong")).Error);

            ACSystem system = NewSystem();
            // SetProperties here replaces only the Address, pointing it at port 1 on the loopback
            // address; the rest come from NewSystem.
            system.SetProperties(new[] { new ACProperty("Address", "http://127.0.0.1:1") });
            Assert.Equal("Fetch config error!", Fetch(system).Error);
        }

        [Fact]
        public void CancelDuringAFetchEndsInFetchConfigCanceled()
        {
            // Subscribes directly instead of using Fetch, because Fetch blocks until a status
            // arrives and would leave no chance to cancel.
            ACSystem system = NewSystem();
            ACFetchConfigurationStatusChangedEventArgs status = null;
            system.ConfigurationManager.FetchConfigurationStatusChanged += (s, e) => status = e;
            system.ConfigurationManager.StartFetchConfiguration();
            // The fetch clears the flag when it starts, so the cancel is repeated until it ends.
            while (status == null)
            {
                system.ConfigurationManager.CancelFetchConfiguration();
                Thread.Sleep(1);
            }

            // A cancelled fetch reports no configuration and carries the cancel error.
            Assert.Null(status.Configuration);
            Assert.Equal("Fetch config cancelled!", status.Error);
        }

        [Fact]
        public void PersonalizedFetchReportsProgressThenTheOperatorsConfiguration()
        {
            ACSystem system = NewSystem();
            var reports = new ConcurrentQueue<ACFetchPersonalizedConfigurationStatusChangedEventArgs>();
            system.ConfigurationManager.FetchPersonalizedConfigurationStatusChanged += (s, e) => reports.Enqueue(e);
            // StartFetchPersonalizedConfiguration returns true when it starts, even if the login
            // later fails, as the second call below shows.
            Assert.True(system.ConfigurationManager.StartFetchPersonalizedConfiguration("jsmith", "op-pass", "0"));

            // Each fetch produces two reports: a progress report at 0.5 first, then a final one
            // carrying the username and configuration.
            Assert.True(StandIn.Within(() => reports.Count == 2));
            Assert.Equal(0.5, reports.First().Progress);
            Assert.Equal("jsmith", reports.Last().Username);
            // Only portal p1 is in jsmith's configuration, while the system's own configuration
            // holds p1, p2 and p3.
            Assert.Equal(new[] { "p1" }, reports.Last().Configuration.Elements.OfType<ACUnit>().Where(u => u.UnitTypeId == "Portal").Select(u => u.Id));

            // A failed login ends the operator's own fetch with an error.
            Assert.True(system.ConfigurationManager.StartFetchPersonalizedConfiguration("jsmith", "wrong", "0"));
            // The failed fetch adds two more reports, and the last one carries the error.
            Assert.True(StandIn.Within(() => reports.Count == 4));
            Assert.Equal("Fetch config error!", reports.Last().Error);
        }

        [Fact]
        public void ConnectWithAWrongPasswordReportsDisconnected()
        {
            // No Fetch runs first, and connected is nullable, so Assert.False fails both on true
            // and when no state change was raised at all.
            ACSystem system = NewSystem("wrong");
            bool? connected = null;
            system.ConnectionManager.ACSystemConnectionStateChanged += (s, c) => connected = c;
            system.ConnectionManager.Connect();
            Assert.False(connected);
        }

        [Fact]
        public void ConnectedStatesCarryTheirIcons()
        {
            ACSystem system = Connected();
            _standIn.Simulate("state", "statemachineid=1001&state=2");
            _standIn.Simulate("state", "statemachineid=1214&state=0");
            _standIn.Simulate("state", "statemachineid=1323&state=1");
            _standIn.Simulate("state", "statemachineid=1101&state=2");
            // The test waits only for o23 and then reads every unit's current state through
            // GetStates.
            Assert.Equal("OutputAlarm", StateOf("o23").IconKey);

            string server = _configuration.ACServer.Id;
            // The request also includes n9, p9 and i9, which are not in the configuration. Each
            // still gets a state (an init state type or an unknown-door icon), so ToDictionary
            // finds one state per id.
            Dictionary<string, ACState> states = system.StateManager.GetStates(new[] { server, "n1", "i14", "o23", "p1", "rp1", "n9", "p9", "i9" }).ToDictionary(s => s.Id);
            Assert.Equal(new[] { "S2Connected" }, states[server].StateTypeIds);
            Assert.Equal(ACBuiltInIconKeys.ServerConnected, states[server].IconKey);
            Assert.Equal(new[] { "sn2" }, states["n1"].StateTypeIds);
            Assert.Equal(ACBuiltInIconKeys.ControllerDisconnected, states["n1"].IconKey);
            Assert.Equal("InputNormal", states["i14"].IconKey);
            Assert.Equal(new[] { "so1" }, states["o23"].StateTypeIds);
            Assert.Equal(ACBuiltInIconKeys.DoorOpenLocked, states["p1"].IconKey);
            Assert.Equal(ACBuiltInIconKeys.DoorUnknown, states["rp1"].IconKey);
            Assert.Equal(new[] { "snInit" }, states["n9"].StateTypeIds);
            Assert.Equal(ACBuiltInIconKeys.DoorUnknown, states["p9"].IconKey);
            Assert.Equal(ACBuiltInIconKeys.DoorUnknown, states["i9"].IconKey);

            system.ConnectionManager.Disconnect();
            // The server's state is read straight after Disconnect with no waiting, so the change
            // is expected to happen within the call.
            Assert.Equal(ACBuiltInIconKeys.ServerDisconnected, system.StateManager.GetStates(new[] { server }).Single().IconKey);
        }
        [Fact]
        public void DoorCommandsWithTheSystemsAndAnOperatorsLogin()
        {
            ACSystem system = Connected();

            // With only the VMS user given, the command runs under the system's own login. The
            // extended-unlock state and event e9 that follow both point at p1.
            Assert.True(system.CommandManager.ExecuteCommand("p1", "Unlock", "vms").Success);
            Assert.Equal(new[] { "sp5" }, StateOf("p1").StateTypeIds);
            Assert.Equal("p1", EventOf("e9").SourceId);

            // jsmith is given door 1 only: the controller refuses the command on door 3.
            system.CommandManager.ExecuteCommand("p3", "Disable", "jsmith", "op-pass", "vms");
            // Results of the operator commands are not asserted; the test checks the queues
            // instead. Waiting for p1's e10 comes first, so the p3 checks that follow run after
            // the earlier Disable on p3 has been handled.
            system.CommandManager.ExecuteCommand("p1", "Lock", "jsmith", "op-pass", "vms");
            Assert.Equal("p1", EventOf("e10").SourceId);
            Assert.DoesNotContain(_states, s => s.Id == "p3");
            Assert.DoesNotContain(_events, e => e.SourceId == "p3");
        }

        [Fact]
        public void InputAlarmRaisesItsEvent()
        {
            Connected();
            // This one state change is expected to produce both the alarm icon on i14 and an ei1
            // event sourced at i14.
            _standIn.Simulate("state", "statemachineid=1214&state=1");

            Assert.Equal("InputAlarm", StateOf("i14").IconKey);
            Assert.Equal("i14", EventOf("ei1").SourceId);
        }

        [Fact]
        public void ActivityBecomesEventsOfTheirSource()
        {
            Connected();
            // The source follows from the fields present: a portal id alone gives portal p2; a
            // portal id with a person and a node gives reader rp1 and lists the person as
            // credential holder; a node name alone gives node n2; and no source field falls back
            // to the server.
            _standIn.Simulate("activity", "{\"typeid\":\"3\",\"portalid\":\"2\"}");
            _standIn.Simulate("activity", "{\"typeid\":\"1\",\"portalid\":\"1\",\"personid\":\"2\",\"networknode\":\"Main Node\"}");
            _standIn.Simulate("activity", "{\"typeid\":\"14\",\"networknode\":\"Annex Node\"}");
            _standIn.Simulate("activity", "{\"typeid\":\"23\"}");

            Assert.Equal("p2", EventOf("e3").SourceId);
            ACEvent read = EventOf("e1");
            Assert.Equal("rp1", read.SourceId);
            Assert.Equal("Access granted", read.Message);
            Assert.Equal(new[] { "2" }, read.CredentialHolderIds);
            Assert.Equal("n2", EventOf("e14").SourceId);
            Assert.Equal(_configuration.ACServer.Id, EventOf("e23").SourceId);
        }

        [Fact]
        public void OperatorLoginIsValidated()
        {
            ACSystem system = NewSystem();
            // The login is checked with neither Fetch nor Connect having run.
            Assert.True(system.ConnectionManager.ValidateUserCredentials("jsmith", "op-pass").Success);
            Assert.False(system.ConnectionManager.ValidateUserCredentials("jsmith", "wrong").Success);
        }

        [Fact]
        public void CredentialHoldersAreFoundAndDetailed()
        {
            ACSystem system = Connected();

            // "brien" finds "Sean O'Brien", so the match is on part of the name and ignores case.
            ACCredentialHolderSearchResult found = system.CredentialHolderManager.SearchCredentialHolders("brien", 10).Results.Single();
            Assert.Equal("2", found.Id);
            Assert.Equal("Sean O'Brien", found.Name);

            ACCredentialHolder holder = system.CredentialHolderManager.GetCredentialHolder("1");
            Assert.Equal("Jane Smith", holder.Name);
            // Holder 1's properties are an ID entry followed by one entry per card, numbered from
            // 1; holder 2's two cards follow its ID entry.
            Assert.Equal(new[] { "ID: =E1001", "Card 1=1001" }, holder.Properties.Select(p => p.Key + "=" + p.Value));
            Assert.Equal(20, holder.Image.Width);
            Assert.Equal(new[] { "Card 1=1002", "Card 2=2002" }, system.CredentialHolderManager.GetCredentialHolder("2").Properties.Skip(1).Select(p => p.Key + "=" + p.Value));
        }

        [Fact]
        public void BetaHandsTheOperatorsCredentialsOverEncrypted()
        {
            // With EnableBeta on, the filters below act as clients on the host's message channel.
            // They answer S2AccessAuthInit with a public key and username, receive an
            // RSA-encrypted AES key under S2AccessAuthKey, and receive AES-encrypted credentials
            // under S2AccessAuthCredentials.
            ACSystem system = Connected("true");
            string serverId = EnvironmentManager.Instance.MasterSite.ServerId;
            MessageCommunicationManager.Start(serverId);
            MessageCommunication channel = MessageCommunicationManager.Get(serverId);
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            // The key is made now: making it takes seconds under Mono, which the handshake's wait would not allow.
            string publicKey = rsa.ToXmlString(false);
            RSACryptoServiceProvider otherRsa = new RSACryptoServiceProvider(2048);
            string otherPublicKey = otherRsa.ToXmlString(false);
            bool otherGotAKey = false;
            S2MilestoneAuthKeys keys = null;
            S2MilestoneAuthInfo credentials = null;
            List<S2AccessActivityEvent> activity = null;
            channel.RegisterCommunicationFilter((message, destination, source) =>
            {
                // Answers only until a key has arrived, so a later AuthInit gets no second reply.
                // The message data is the handshake id, which the reply echoes back.
                if (keys == null)
                {
                    S2MilestoneAuthInfo init = new S2MilestoneAuthInfo { ID = (string)message.Data, PublicKey = publicKey, Username = "jsmith" };
                    channel.TransmitMessage(new Message("S2AccessAuthInitResponse", Utilities.ObjectToByteArray(init)), null, null, null);
                }
                return null;
            }, new CommunicationIdFilter("S2AccessAuthInit"));
            // Another operator's client answers every AuthInit too, and must get no key.
            channel.RegisterCommunicationFilter((message, destination, source) =>
            {
                S2MilestoneAuthInfo init = new S2MilestoneAuthInfo { ID = (string)message.Data, PublicKey = otherPublicKey, Username = "admin" };
                channel.TransmitMessage(new Message("S2AccessAuthInitResponse", Utilities.ObjectToByteArray(init)), null, null, null);
                return null;
            }, new CommunicationIdFilter("S2AccessAuthInit"));
            // Decrypt with false uses PKCS#1 v1.5 padding, so the plug-in must encrypt the key
            // message the same way; finding "AesKey" would mean this other client could read a
            // key.
            channel.RegisterCommunicationFilter((message, destination, source) => otherGotAKey |= Encoding.UTF8.GetString(otherRsa.Decrypt((byte[])message.Data, false)).Contains("AesKey"), new CommunicationIdFilter("S2AccessAuthKey"));
            channel.RegisterCommunicationFilter((message, destination, source) =>
            {
                // The key message decrypts to JSON holding the id, the AES key and the IV; the id
                // is sent back as the acknowledgement.
                keys = JsonConvert.DeserializeObject<S2MilestoneAuthKeys>(Encoding.UTF8.GetString(rsa.Decrypt((byte[])message.Data, false)));
                channel.TransmitMessage(new Message("S2AccessAuthKeyResponse", keys.ID), null, null, null);
                return null;
            }, new CommunicationIdFilter("S2AccessAuthKey"));
            channel.RegisterCommunicationFilter((message, destination, source) =>
            {
                // The credentials are decrypted with Aes defaults and the key and IV from the key
                // message, then turned back into the auth info object.
                using (Aes aes = Aes.Create())
                using (ICryptoTransform decryptor = aes.CreateDecryptor(keys.AesKey, keys.AesIV))
                {
                    byte[] data = (byte[])message.Data;
                    credentials = (S2MilestoneAuthInfo)Utilities.ByteArrayToObject(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
                return null;
            }, new CommunicationIdFilter("S2AccessAuthCredentials"));
            // Captures the activity events the plug-in forwards on the channel as a list.
            channel.RegisterCommunicationFilter((message, destination, source) => activity = (List<S2AccessActivityEvent>)message.Data, new CommunicationIdFilter("S2AccessActivityEvents"));

            // The plug-in opens its channel 90 s after Connect.
            S2AccessConnectionManager connection = (S2AccessConnectionManager)system.ConnectionManager;
            // Polls up to 12 times for the channel to appear; each wait lasts as long as Within
            // allows.
            for (int i = 0; i < 12 && connection._messageCommunication == null; i++)
                StandIn.Within(() => connection._messageCommunication != null);
            Assert.NotNull(connection._messageCommunication);

            // The credentials are awaited only after this validation of the operator's login.
            Assert.True(system.ConnectionManager.ValidateUserCredentials("jsmith", "op-pass").Success);
            Assert.True(StandIn.Within(() => credentials != null));
            Assert.Equal("jsmith", credentials.Username);
            Assert.Equal("op-pass", credentials.Password);
            // The credentials carry the same id as the keys, which ties them to this handshake.
            Assert.Equal(keys.ID, credentials.ID);
            Assert.False(otherGotAKey);

            // A portal id with no person is expected to arrive on the channel as a single denied
            // event sourced at reader rp1.
            _standIn.Simulate("activity", "{\"typeid\":\"2\",\"portalid\":\"1\"}");
            Assert.True(StandIn.Within(() => activity != null));
            Assert.Equal("rp1", activity.Single().sourceId);
            Assert.Equal("Access denied", activity.Single().message);
        }
    }
}
