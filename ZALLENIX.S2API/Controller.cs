/*
 * Keeps an HTTP session with an S2 controller and builds an in-memory model of its configuration.
 * connect posts the credentials as a form, reads the session id from the JSON reply and sets it as
 * a cookie on one shared WebClient, so every later request reuses that login. getS2Config must
 * follow a successful connect; it walks partitions, nodes, portals and blades into dictionaries
 * keyed by prefixed ids ("n5", "p12", "i3", "o7") and maps each state machine id to one of those
 * ids. A BackgroundWorker runs the monitoring loop, and disconnect stops it before logging out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALLENIX.S2API {
	public partial class Controller {
		private string _username;
		private string _password;
		private logDelegate log;
		/// <summary>
		/// One client serves every request, so headers set on it persist between calls; that is how
		/// the session cookie reaches every request after login.
		/// </summary>
		private WebClient _client = new WebClient();
		private BackgroundWorker worker = new BackgroundWorker();
		private SessionInfo _sessionInfo = new SessionInfo();
		private bool _stop = true;

		private bool _S2APITrialLicense;
		private DateTime _S2APILicenseExpiration;

		// Keyed by state machine id, the value is the prefixed object id ("n1", "p2", ...)
		private Dictionary<string, string> _stateMachine = new Dictionary<string, string>();
		private Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
		private Dictionary<string, Portal> _portals = new Dictionary<string, Portal>();
		private Dictionary<string, Input> _inputs = new Dictionary<string, Input>();
		private Dictionary<string, Output> _outputs = new Dictionary<string, Output>();
		/// <summary>
		/// The four state dictionaries are exposed through the properties below but are not filled
		/// by the code shown here.
		/// </summary>
		private Dictionary<string, string> _portalStates = new Dictionary<string, string>();
		private Dictionary<string, string> _nodeStates = new Dictionary<string, string>();
		private Dictionary<string, string> _inputStates = new Dictionary<string, string>();
		private Dictionary<string, string> _outputStates = new Dictionary<string, string>();
		private Dictionary<string, string> _s2EventTypes = new Dictionary<string, string>();
		private Dictionary<int, S2AccessLevel> _accessLevels = new Dictionary<int, S2AccessLevel>();
		private Dictionary<int, S2CardFormat> _cardFormats = new Dictionary<int, S2CardFormat>();
		private Dictionary<int, S2CardStatus> _cardStatuses = new Dictionary<int, S2CardStatus>();
		private Dictionary<int, S2Location> _locations = new Dictionary<int, S2Location>();
		private Dictionary<int, S2ThreatLevel> _threatLevels = new Dictionary<int, S2ThreatLevel>();
		private Dictionary<int, Partition> _partitions = new Dictionary<int, Partition>();
		/// <summary>
		/// Portal ids accepted by getS2Config; a portal whose prefixed id is absent here is parsed
		/// but not stored.
		/// </summary>
		private List<string> _validPortalIds = new List<string>();
		/// <summary>
		/// Prefixed ids of inputs and outputs wired to portals, collected during the walk and
		/// removed from _inputs and _outputs once every node has been read.
		/// </summary>
		private List<string> _inputsOnPortals = new List<string>();
		private List<string> _outputsOnPortals = new List<string>();
		private S2PersonConfig _personConfig;

		public event EventHandler<StateEventArgs> StateEventReceived;
		public event EventHandler<EventReceivedArgs> EventReceived;

		public string Address { get; }
		public bool Connected { get; set; }
		public string S2LicenseID { get; private set; }
		public int S2MaxPortalsLicensed { get; private set; }
		public string S2SwVersion { get; private set; }

		public Dictionary<string, Node> Nodes => _nodes;
		public Dictionary<string, Portal> Portals => _portals;
		public Dictionary<string, Input> Inputs => _inputs;
		public Dictionary<string, Output> Outputs => _outputs;
		public Dictionary<string, string> NodeStates => _nodeStates;
		public Dictionary<string, string> PortalStates => _portalStates;
		public Dictionary<string, string> InputStates => _inputStates;
		public Dictionary<string, string> OutputStates => _outputStates;
		public Dictionary<string, string> S2EventTypes => _s2EventTypes;
		public ReadOnlyDictionary<string, ReadOnlyCollection<string>> S2EventTypeMappings => _s2EventTypeMappings;

		public Controller(string address, string username, string password, logDelegate log) {
			Address = address;
			_username = username;
			_password = password;
			this.log = log;
			worker.DoWork += stateMonitoringLoop;
			worker.RunWorkerCompleted += monitoringLoopStopped;
		}

		/// <summary>
		/// Logs in and puts the session on the shared headers. A refused login or an address that
		/// does not answer is logged and leaves Connected false.
		/// </summary>
		public void connect(bool restartMonitoring) {
			string response = "";
			try {
				// The old cookie is dropped before logging in, so a failed login also leaves no
				// stale session on the client.
				_client.Headers.Remove(HttpRequestHeader.Cookie);
				_client.Headers.Remove(HttpRequestHeader.ContentType);
				_client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
				// EscapeDataString encodes characters such as & and = so credentials cannot split
				// the form; a null username or password is sent as empty.
				response = _client.UploadString(Address + _loginPath, "POST",
					"username=" + Uri.EscapeDataString(_username ?? "") + "&password=" + Uri.EscapeDataString(_password ?? ""));
				// A reply of JSON null yields a null object, so the next line throws and the catch
				// marks the controller disconnected.
				_sessionInfo = JsonConvert.DeserializeObject<SessionInfo>(response);
				_client.Headers.Add(HttpRequestHeader.Cookie, "session_id=" + _sessionInfo.session_id);
				Connected = true;
				log("S2API: Connected to " + Address);
			} catch (Exception e) {
				Connected = false;
				log("S2API: Error during connect() - " + e.Message);
				log("S2API: **********" + Environment.NewLine + response + Environment.NewLine + "S2API: **********");
			}
			// Removed after login so later GET requests do not carry the form content type.
			_client.Headers.Remove(HttpRequestHeader.ContentType);

			// Runs whether or not the login succeeded.
			if (restartMonitoring) startStateMonitoring();
		}

		public void disconnect() {
			// Stopping first keeps monitoringLoopStopped from reconnecting.
			stopStateMonitoring();
			try {
				// Logout is requested only for a live session; Connected is cleared either way.
				if (Connected) _client.DownloadString(Address + _logoutPath);
			} catch (Exception e) {
				log("S2API: Error during disconnect() - " + e.Message);
			}
			Connected = false;
		}

		public void reconnect() {
			log("S2API: Reconnecting to " + Address);
			connect(true);
		}

		/// <summary>
		/// Checks credentials with a throwaway controller: connect(false) starts no monitoring, and
		/// disconnect logs the session out before the result is returned.
		/// </summary>
		public static bool authenticate(string address, string username, string password, logDelegate log) {
			Controller controller = new Controller(address, username, password, log);
			controller.connect(false);
			bool authenticated = controller.Connected;
			controller.disconnect();
			return authenticated;
		}

		public void getS2Config() {
			string rjson = "";
			try {
				// Thrown here so the catch below logs it instead of sending an unauthenticated
				// request.
				if (!Connected) throw new Exception("Not connected!");

				rjson = _client.DownloadString(Address + _configPath);

				// get configuration and put it in json. This is the bread and butter of getting the S2 stuff and formatting it
				dynamic deserialized = JsonConvert.DeserializeObject(rjson);
				// A missing "configuration" key reads as null through the dynamic JObject, so a
				// reply without it is rejected before any dictionary is touched.
				if (deserialized.configuration == null) throw new Exception("Invalid configuration JSON");

				// getting partitions
				GetPartitions();

				// gets all categories of portals
				getMyPortals();

				// Items are filled with Add and nothing is cleared in this method, so a second
				// call on the same controller hits duplicate keys; the ArgumentException lands in
				// the catch and the remaining steps are skipped.
				foreach (var item in deserialized.configuration) {
					if (item.type == "partition") {
						int partitionId = item.id;

						if (item.children != null) {
							// iterates through nodes category
							foreach (var node in item.children) {
								if (node.type == "node") {
									// Ids get a type prefix so one map can hold every kind of
									// object; node id 5 becomes "n5", portal id 12 becomes "p12".
									Node newNode = new Node($"n{node.id}", $"{node.name}");
									newNode._stateMachineId = node.statemachineid;
									newNode.partitionId = partitionId;
									_stateMachine.Add(newNode._stateMachineId, newNode._id);

									// iterates through within nodes to find portals
									if (node.children != null) {
										foreach (var portal in node.children) {
											if (portal.type == "portal") {
												Portal newPortal = new Portal($"p{portal.id}", $"{portal.name}");
												newPortal._stateMachineId = portal.statemachineid;
												newPortal.partitionId = partitionId;

												// validate portal IDs with config and manager
												if (_validPortalIds.Contains(newPortal._id)) {
													newNode.Portals.Add(newPortal._id, newPortal);
													_portals.Add(newPortal._id, newPortal);
													_stateMachine.Add(newPortal._stateMachineId, newPortal._id);
												}

												// get inputs and outputs
												if (portal.children != null)
													foreach (var ios in portal.children) {
														// to check id duplicates later down the line
														if (ios.type == "dsm" || ios.type == "rex")
															_inputsOnPortals.Add($"i{ios.id}");
														// dsm and rex children map to input ids, lock
														// children to output ids; for example, lock id 7
														// gives "o7", which must match an "o7" created from
														// some blade.
														if (ios.type == "lock")
															_outputsOnPortals.Add($"o{ios.id}");
													}
											}

											// get inputs and outputs on node
											if (portal.type == "blade" && portal.children != null) {
												foreach (var ios in portal.children) {
													if (ios.type == "input") {
														Input newInput = new Input($"i{ios.id}", $"{ios.name}");
														newInput._stateMachineId = ios.statemachineid;
														newInput.NodeId = newNode._id;
														newNode.Inputs.Add(newInput._id, newInput);
														_inputs.Add(newInput._id, newInput);
														_stateMachine.Add(newInput._stateMachineId, newInput._id);
													}
													if (ios.type == "output") {
														Output output = new Output($"o{ios.id}", $"{ios.name}");
														output._stateMachineId = ios.statemachineid;
														output.NodeId = newNode._id;
														newNode.Outputs.Add(output._id, output);
														_outputs.Add(output._id, output);
														_stateMachine.Add(output._stateMachineId, output._id);
													}
												}
											}
										}
									}

									// A node is stored whether or not it has children, like its
									// entry in _stateMachine.
									_nodes.Add(newNode._id, newNode);
								}
							}
						}
					}
				}

				// removes inputs and outputs on portals when outputting, this is bc they cant be used to activate/deactivate on portals
				foreach (string io in _inputsOnPortals) {
					// Each collected id must already exist in _inputs; otherwise the indexer
					// throws KeyNotFoundException and the catch skips every lookup below. Its
					// state machine entry is removed as well, so no map still points at it.
					_stateMachine.Remove(_inputs[io]._stateMachineId);
					_inputs.Remove(io);
				}
				foreach (string io in _outputsOnPortals) {
					// Same rule for outputs.
					_stateMachine.Remove(_outputs[io]._stateMachineId);
					_outputs.Remove(io);
				}

				// intialize config
				getS2EventTypes();
				getS2PossibleStates();
				GetCardFormats();
				GetCardStatuses();
				GetAccessLevels();
				GetThreatLevels();
				GetLocations();
				GetPersonConfig();
			} catch (Exception e) {
				// The raw reply is logged with the error, so a malformed configuration can be
				// inspected.
				log("S2API: Error during getS2Config() - " + e.Message);
				log("S2API: **********" + Environment.NewLine + rjson + Environment.NewLine + "S2API: **********");
			}
		}
	}
}
