using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALLENIX.S2API {
	public partial class Controller {
		public void getS2Config() {
			string rjson = "";
			try {
				if (!Connected) throw new Exception("Not connected!");

				rjson = _client.DownloadString(Address + _configPath);

				// get configuration and put it in json. This is the bread and butter of getting the S2 stuff and formatting it
				dynamic deserialized = JsonConvert.DeserializeObject(rjson);
				// Checking for the configuration key first fails early instead of partway through
				// the loop.
				if (deserialized.configuration == null) throw new Exception("Invalid configuration JSON");

				JObject jobject = JObject.Parse(rjson);

				// getting partitions
				GetPartitions();

				// gets all categories of portals
				getMyPortals();

				foreach (var item in deserialized.configuration) {
					if (item.type == "partition") {
						int partitionId = item.id;

						if (item.children != null) {
							// iterates through nodes category
							foreach (var node in item.children) {
								if (node.type == "node") {
									// Prefixes n, p, i and o keep ids from different kinds of
									// object apart, so node 5 and portal 5 become "n5" and "p5".
									Node newNode = new Node($"n{node.id}", $"{node.name}");
									newNode._stateMachineId = node.statemachineid;
									newNode.partitionId = partitionId;
									// Dictionary.Add throws on a repeated state machine id, which
									// aborts the whole load through the catch below.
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
													// Only portals known to the manager are stored, but
													// their door inputs and outputs are still collected
													// below whether or not the portal passed.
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

										// A node is stored only when it has children; a childless
										// node is registered in _stateMachine but never in _nodes.
										_nodes.Add(newNode._id, newNode);
									}
								}
							}
						}
					}
				}

				// removes inputs and outputs on portals when outputting, this is bc they cant be used to activate/deactivate on portals
				foreach (string io in _inputsOnPortals) {
					// Door-bound inputs and outputs were collected from blade children, so they
					// sit in _inputs and _outputs before this runs; an id with no blade entry
					// makes the indexer throw and the rest of the load is skipped.
					_stateMachine.Remove(_inputs[io]._stateMachineId);
					_inputs.Remove(io);
				}
				foreach (string io in _outputsOnPortals) {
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
				// Any failure is logged together with the raw response, and whatever was loaded up
				// to that point stays in the tables.
				log("S2API: Error during getS2Config() - " + e.Message);
				log("S2API: **********" + Environment.NewLine + rjson + Environment.NewLine + "S2API: **********");
			}
		}
	}
}
