/*
 * Runs the Controller client against one StandIn per test, built with the class and released in
 * Dispose, since xUnit makes a new ControllerTests for every Fact. Each test opens a session, and
 * most then call getS2Config, because the Nodes, Portals, Inputs and Outputs maps and the
 * monitoring lookups read what it loads. Monitoring results arrive through StateEventReceived and
 * EventReceived on other threads, so handlers fill concurrent queues and assertions wait with
 * StandIn.Within. Results the Controller does not return are checked through the lines it writes
 * to _standIn.Log, found with Logged.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Xunit;
using ZALLENIX.S2API;

namespace S2Access.Tests
{
    public class ControllerTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn();

        public void Dispose() => _standIn.Dispose();

        /// <summary>
        /// Sends the controller's log to _standIn.Log and returns it even when connect fails, so
        /// tests that pass a wrong password check Connected themselves.
        /// </summary>
        private Controller Connected(string user = "admin", string password = "admin-pass")
        {
            Controller controller = new Controller(_standIn.Url, user, password, _standIn.Log);
            controller.connect(false);
            return controller;
        }

        [Fact]
        public void SessionConnectsDisconnectsAndAuthenticates()
        {
            Controller controller = Connected();
            Assert.True(controller.Connected);
            controller.disconnect();
            Assert.False(controller.Connected);

            // authenticate is static and checks one user's credentials without touching the
            // instance session: jsmith passes with op-pass and fails with any other password.
            Assert.True(Controller.authenticate(_standIn.Url, "jsmith", "op-pass", _standIn.Log));
            Assert.False(Controller.authenticate(_standIn.Url, "jsmith", "wrong", _standIn.Log));
        }

        [Fact]
        public void WrongPasswordOrDeadAddressLeavesDisconnectedAndIsLogged()
        {
            // A refused login is expected to leave Connected false and write the HTTP 401 message
            // to the log, not to throw.
            Assert.False(Connected("admin", "wrong").Connected);
            Assert.True(_standIn.Logged("Error during connect() - The remote server returned an error: (401)"));

            // An address where nothing answers must also make connect return normally, with
            // Connected still false.
            Controller controller = new Controller("http://127.0.0.1:1", "admin", "admin-pass", _standIn.Log);
            controller.connect(false);
            Assert.False(controller.Connected);
        }

        [Fact]
        public void ConfigurationLoadsNodesListedPortalsAndFreeInputsAndOutputs()
        {
            Controller controller = Connected();
            controller.getS2Config();

            // Keys carry a type prefix (n, p, i, o) and are sorted first because dictionary order
            // is not fixed; only i14 and i32 and o23 and o42 count as free inputs and outputs.
            Assert.Equal(new[] { "n1", "n2" }, controller.Nodes.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "p1", "p2", "p3" }, controller.Portals.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "i14", "i32" }, controller.Inputs.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "o23", "o42" }, controller.Outputs.Keys.OrderBy(k => k));
            Assert.Equal("n1", controller.Inputs["i14"].NodeId);
            Assert.Equal(2, controller.Portals["p3"].partitionId);
            // State maps are keyed by the numeric state code as a string and give its name, for
            // example portal state "0" is "Ready" and input state "1" is "Alarm".
            Assert.Equal("Ready", controller.PortalStates["0"]);
            Assert.Equal("Normal", controller.NodeStates["1"]);
            Assert.Equal("Alarm", controller.InputStates["1"]);
            Assert.Equal("Active", controller.OutputStates["1"]);
            Assert.True(controller.S2EventTypes.Count > 128);
            Assert.Equal("Access granted", controller.S2EventTypes["1"]);
        }

        [Fact]
        public void ConfigurationKeepsOnlyThePortalsTheUserIsListedFor()
        {
            Controller controller = Connected("jsmith", "op-pass");
            controller.getS2Config();

            Assert.Equal(new[] { "p1" }, controller.Portals.Keys);
            // The door I/O of the portals left out is still kept out of the free inputs.
            Assert.Equal(new[] { "i14", "i32" }, controller.Inputs.Keys.OrderBy(k => k));
        }

        [Fact]
        public void ConfigurationWhenNotConnectedLoadsNothing()
        {
            Controller controller = Connected("admin", "wrong");
            controller.getS2Config();

            // Nothing is loaded when the session is down; getS2Config logs "Not connected!"
            // instead of throwing.
            Assert.Empty(controller.Nodes);
            Assert.True(_standIn.Logged("Error during getS2Config() - Not connected!"));
        }

        [Fact]
        public void MonitoringReportsStateChangesAndActivity()
        {
            Controller controller = Connected();
            controller.getS2Config();
            var states = new ConcurrentQueue<S2Object>();
            var events = new ConcurrentQueue<S2Event>();
            // Handlers run off the test thread, so they only enqueue, and the queues are read
            // after Within has seen enough items.
            controller.StateEventReceived += (s, e) => e.updatedObjects.ForEach(states.Enqueue);
            controller.EventReceived += (s, e) => e.activityLog.ForEach(events.Enqueue);
            controller.startStateMonitoring();

            // The unlock on partition 1 must succeed, and its door activity, type 9 on portal 1,
            // is one of the three events awaited below.
            Assert.True(controller.setDoorState("1", PortalCommand.Unlock, 1));
            _standIn.Simulate("state", "statemachineid=1214&state=1");
            _standIn.Simulate("activity", "{\"typeid\":\"1\",\"portalid\":\"1\",\"personid\":\"2\",\"networknode\":\"Main Node\"}");
            _standIn.Simulate("activity", "{\"typeid\":\"14\",\"networknode\":\"Annex Node\"}");

            // Two state updates and three events are awaited: p1 ends in state "5" and i14 in
            // state "1".
            Assert.True(StandIn.Within(() => states.Count >= 2 && events.Count >= 3));
            Assert.Equal("5", states.OfType<Portal>().Single(p => p._id == "p1").State);
            Assert.Equal("1", states.OfType<Input>().Single(i => i._id == "i14").State);
            // Each event is traced back to its source: the door command gives prefix "p" and
            // portal "1", the read at portal 1 gives "rp" with node name "Main Node" resolved to
            // n1 and person "2", and the node event gives "n" with "Annex Node" resolved to n2.
            S2Event door = events.Single(e => e.EventTypeId == "9");
            Assert.Equal("p", door.SourceTypePrefix);
            Assert.Equal("1", door.PortalId);
            S2Event read = events.Single(e => e.EventTypeId == "1");
            Assert.Equal("rp", read.SourceTypePrefix);
            Assert.Equal("n1", read.NodeId);
            Assert.Equal("2", read.PersonId);
            S2Event node = events.Single(e => e.EventTypeId == "14");
            Assert.Equal("n", node.SourceTypePrefix);
            Assert.Equal("n2", node.NodeId);

            // Stopping the monitoring loop must log its stop yet keep the session connected and
            // never go down the reconnect path.
            controller.stopStateMonitoring();
            Assert.True(StandIn.Within(() => _standIn.Logged("Stopping stateMonitoringLoop()")));
            Assert.True(controller.Connected);
            Assert.False(_standIn.Logged("Reconnecting"));
        }

        [Fact]
        public void MonitoringDropsEventsOfUnknownPortalsAndTypes()
        {
            Controller controller = Connected("jsmith", "op-pass");
            controller.getS2Config();
            var events = new ConcurrentQueue<S2Event>();
            controller.EventReceived += (s, e) => e.activityLog.ForEach(events.Enqueue);
            controller.startStateMonitoring();

            // A state change with no state subscriber is passed over.
            _standIn.Simulate("state", "statemachineid=1214&state=1");
            // jsmith has only p1 loaded, so of these three activities only type 2 on portal 1 is
            // expected through: type 1 on portal 3 and type 6 are both dropped.
            _standIn.Simulate("activity", "{\"typeid\":\"1\",\"portalid\":\"3\"}");
            _standIn.Simulate("activity", "{\"typeid\":\"6\",\"portalid\":\"1\"}");
            _standIn.Simulate("activity", "{\"typeid\":\"2\",\"portalid\":\"1\"}");

            Assert.True(StandIn.Within(() => events.Count >= 1));
            Assert.Equal("2", events.Single().EventTypeId);
            // No loop error may be logged, which shows that neither the dropped records nor the
            // unhandled state change faulted the loop.
            Assert.False(_standIn.Logged("Error in stateMonitoringLoop()"));
            controller.disconnect();
        }

        [Fact]
        public void ReconnectLogsInAndRestartsMonitoring()
        {
            Controller controller = new Controller(_standIn.Url, "admin", "admin-pass", _standIn.Log);
            controller.connect(false);
            controller.getS2Config();
            var states = new ConcurrentQueue<S2Object>();
            controller.StateEventReceived += (s, e) => e.updatedObjects.ForEach(states.Enqueue);
            // Handlers are attached before disconnect, so the monitoring that reconnect restarts
            // has to deliver to them.
            controller.EventReceived += (s, e) => { };
            controller.disconnect();

            // The test never calls startStateMonitoring, so the node state change for state
            // machine 1001, which must arrive as n1, proves that reconnect both logged in and
            // restarted monitoring.
            controller.reconnect();
            Assert.True(controller.Connected);
            _standIn.Simulate("state", "statemachineid=1001&state=2");
            Assert.True(StandIn.Within(() => states.Any(o => o._id == "n1")));
            controller.disconnect();
        }

        [Fact]
        public void ExpiredTrialLicenceDisconnectsWithoutReconnect()
        {
            Controller controller = Connected();
            controller.StateEventReceived += (s, e) => { };
            controller.EventReceived += (s, e) => { };
            // Sets the private _S2APITrialLicense field through reflection, so renaming that field
            // breaks this test at run time, not at compile time.
            typeof(Controller).GetField("_S2APITrialLicense", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(controller, true);
            controller.startStateMonitoring();

            Assert.True(StandIn.Within(() => _standIn.Logged("Trial License Expired!")));
            Assert.True(StandIn.Within(() => !controller.Connected));
            // The pause gives any reconnect time to happen, and the assertions after it check that
            // the session stays down and that "Reconnecting" is never logged.
            System.Threading.Thread.Sleep(1500);
            Assert.False(controller.Connected);
            Assert.False(_standIn.Logged("Reconnecting"));
        }

        [Fact]
        public void DoorCommandSwitchesToThePortalsPartition()
        {
            Controller controller = Connected();
            controller.getS2Config();

            // The portal number is passed without its "p" prefix: "1" gives 1, "3" gives 2 (p3's
            // loaded partitionId), and an unknown "99" gives 0.
            Assert.Equal(1, controller.getPortalPartitionId("1"));
            Assert.Equal(2, controller.getPortalPartitionId("3"));
            Assert.Equal(0, controller.getPortalPartitionId("99"));
            // Loading the configuration leaves the last partition active, so without the switch the
            // stand-in refuses a door of the first.
            Assert.False(controller.setDoorState("1", PortalCommand.Lock));
            // The third argument names the partition to switch to before the command is sent,
            // which lets a door of partition 1 be locked.
            Assert.True(controller.setDoorState("1", PortalCommand.Lock, 1));
            Assert.True(controller.setDoorState("3", PortalCommand.Disable, 2));
        }

        [Fact]
        public void PeopleAreFoundReadChangedAndAdded()
        {
            Controller controller = Connected();

            // Search matches a last name, a first name, a whole employee id ("E1002") and a name
            // with an apostrophe, yet the partial id "E100" finds no one.
            Assert.Equal(new[] { 1 }, controller.searchPeople("smith").Select(p => p.id));
            Assert.Equal(new[] { 1 }, controller.searchPeople("Jan").Select(p => p.id));
            Assert.Equal(new[] { 2 }, controller.searchPeople("E1002").Select(p => p.id));
            Assert.Equal(new[] { 2 }, controller.searchPeople("O'Brien").Select(p => p.id));
            Assert.Empty(controller.searchPeople("E100"));

            S2Person person = controller.getPerson("1");
            Assert.Equal("Smith", person.lastName);
            Assert.Equal("1001", person.accessCards.Single().hotStamp);
            // getPicture loads the image at the person's pictureUrl, 20 pixels wide here, and
            // gives null for a path with no picture behind it.
            Assert.Equal(20, controller.getPicture(person.pictureUrl).Width);
            Assert.Null(controller.getPicture("/upload/pics/none.png"));

            person.firstName = "Janet";
            // Re-reading the person after modifyPerson shows the changed first name was stored.
            controller.modifyPerson(person);
            Assert.Equal("Janet", controller.getPerson("1").firstName);

            controller.AddPerson(new S2Person { employeeId = "E2000", firstName = "Max", middleName = "", lastName = "Mustermann", pictureUrl = "" });
            // The added person's id is not taken from AddPerson but found by searching the new
            // last name, and is then read back through getPerson.
            S2Person added = controller.searchPeople("Mustermann").Single();
            Assert.Equal("E2000", controller.getPerson(added.id.ToString()).employeeId);
        }

        [Fact]
        public void ThreatLevelChangesWithThePassword()
        {
            Controller controller = Connected();
            Assert.True(controller.IsThreatLevelPasswordRequired());

            // With the third argument true, setting location 1 to 3 also sets location 2. The
            // later change to 2 without it moves only location 1, so location 2 keeps 3.
            controller.ChangeThreatLevel(1, 3, true);
            Assert.Equal(3, controller.GetCurrentThreatLevel(1));
            Assert.Equal(3, controller.GetCurrentThreatLevel(2));
            controller.ChangeThreatLevel(1, 2);
            Assert.Equal(2, controller.GetCurrentThreatLevel(1));
            Assert.Equal(3, controller.GetCurrentThreatLevel(2));

            // GetThreatLevels is checked only through its log line, in the form "Threat Level:
            // (id): name".
            controller.GetThreatLevels();
            Assert.True(_standIn.Logged("Threat Level: (3): High"));

            // A password with form characters still reaches the server whole.
            Controller guard = Connected("guard", "gu&rd+1%");
            guard.ChangeThreatLevel(2, 1);
            Assert.Equal(1, guard.GetCurrentThreatLevel(2));
        }

        [Fact]
        public void ReferenceDataIsLoadedAndLogged()
        {
            Controller controller = Connected();
            // Only getS2About fills properties the test reads (S2LicenseID, S2MaxPortalsLicensed).
            // The other calls are checked by their log lines, such as "AccessLevel (2): Main
            // Building - True".
            controller.getS2About();
            controller.GetAccessLevels();
            controller.GetCardFormats();
            controller.GetCardStatuses();
            controller.GetPersonConfig();
            controller.GetPartitions();
            controller.GetLocations();

            Assert.Equal("S2-STANDIN-0001", controller.S2LicenseID);
            Assert.Equal(32, controller.S2MaxPortalsLicensed);
            Assert.True(_standIn.Logged("S2API: S2 Version = 5.6.1"));
            Assert.True(_standIn.Logged("AccessLevel (2): Main Building - True"));
            Assert.True(_standIn.Logged("CardFormat (2): 35 bit Corporate - 35"));
            Assert.True(_standIn.Logged("CardStatus (3): Expired - (selectable: False"));
            // The person configuration is checked by the raw JSON text it writes to the log.
            Assert.True(_standIn.Logged("\"udfLabel\":\"Details\""));
            Assert.True(_standIn.Logged("Partition (2): Annex"));
            Assert.True(_standIn.Logged("Location (1): Headquarters"));
            Assert.True(_standIn.Logged("Location (3): Annex"));
        }
    }
}
