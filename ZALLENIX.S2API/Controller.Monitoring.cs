/*
 * Polls a configuration endpoint once per second on a background worker while the controller stays
 * connected, turning returned status changes and activity-log entries into object state updates
 * and event records. Each status change is matched through the state-machine map to a portal,
 * node, input or output object, whose State is overwritten in place. Activity-log items are
 * classified by event type, filled with ids, filtered by known portal and delivered through the
 * two events. Stopping is cooperative: the loop checks _stop after each sleep, and a failed poll
 * either exits while stopping or clears Connected.
 */
using System;
using System.Net;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;

using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

using Microsoft.CSharp.RuntimeBinder;


namespace ZALLENIX.S2API {
	public partial class Controller {
		#region stateMonitoringLoop() Background Worker Thread
		public void stateMonitoringLoop(object sender, DoWorkEventArgs e) {
			log("S2API: Entering stateMonitoringLoop()");

			WebClient client = new WebClient();
			// Reuses the headers of _client so these requests are sent with the same headers.
			client.Headers = _client.Headers;

			EventHandler<StateEventArgs> stateEventReceived;
			EventHandler<EventReceivedArgs> eventReceived;
			// The handlers are read once, before the loop, so subscribers added or removed later
			// are not seen here; one with no subscriber is skipped.
			stateEventReceived = StateEventReceived;
			eventReceived = EventReceived;

			while(Connected) {
				// The sleep comes before the stop check, so a stop request can take up to a second
				// to be noticed.
				Thread.Sleep(1000);
				
				if(_stop) {
					log("S2API: Stopping stateMonitoringLoop()");
					client.Dispose();
					return;
				}

				string result = "";
				try {
					// Check for trial license expiration
					if(_S2APITrialLicense && DateTime.Now > _S2APILicenseExpiration) {
						log("S2API: Trial License Expired!");
						// Breaking here leaves the loop, and the client is disposed after it.
						disconnect();
						break;
					}

					StateEventArgs sArgs = new StateEventArgs();
					EventReceivedArgs eventArgs = new EventReceivedArgs();

					//
					// Get statuses for objects under S2 Control
					//
					result = client.DownloadString(Address + _configPath);
					dynamic json = JObject.Parse(result);
					// The response is parsed twice: the dynamic view is used for member null
					// checks and the JObject for walking properties by name.
					JObject jo = JObject.Parse(result);

					if(json.statusChanges != null) {
						foreach (JProperty statusChange in jo["statusChanges"].ToList()) {
							string stateMachineId = statusChange.Name;
							// Each status change is a property named by state-machine id whose
							// first child holds a state field.
							string state = statusChange.Children().FirstOrDefault()["state"].ToString();

							if(_stateMachine.ContainsKey(stateMachineId)) {
								S2Object s2Object = null;
								// The first letter of the mapped object id picks the collection;
								// for example "p12" is looked up in _portals. Any other letter
								// leaves s2Object null, so nothing is reported for it.
								switch (_stateMachine[stateMachineId].Substring(0,1)) {
								case "p":
									s2Object = _portals[_stateMachine[stateMachineId]];
									((Portal) s2Object).State = state;
									break;
								case "n":
									s2Object = _nodes[_stateMachine[stateMachineId]];
									((Node) s2Object).State = state;
									break;
								case "i":
									s2Object = _inputs[_stateMachine[stateMachineId]];
									((Input) s2Object).State = state;
									break;
								case "o":
									s2Object = _outputs[_stateMachine[stateMachineId]];
									((Output) s2Object).State = state;
									break;
								default:
									break;
								}
								if(s2Object != null) {
									sArgs.updatedObjects.Add(s2Object);
								}
							}
						}
					}

					//
					// Get events from the activity log
					//
					bool eventsAdded = false;
					dynamic activityLog = JsonConvert.DeserializeObject<Dictionary<string, object>>(json.activityLog.ToString());
					foreach (dynamic logGroup in activityLog) {
						foreach (dynamic item in logGroup.Value.added) {
							if (item.typeid != null) {
								S2Event s2Event = new S2Event();
								s2Event.EventTypeId = (string) item.typeid;

								// The checks run in order, so a type id listed under several
								// prefixes keeps the last match, c over n over rp over p.
								if (S2EventTypeMappings["p"].Contains(s2Event.EventTypeId)) {
									s2Event.SourceTypePrefix = "p";
								}
								if (S2EventTypeMappings["rp"].Contains(s2Event.EventTypeId)) {
									s2Event.SourceTypePrefix = "rp";
								}
								if (S2EventTypeMappings["n"].Contains(s2Event.EventTypeId)) {
									s2Event.SourceTypePrefix = "n";
								}
								if (S2EventTypeMappings["c"].Contains(s2Event.EventTypeId)) {
									s2Event.SourceTypePrefix = "c";
								}

								// Items whose type id matches no mapping are dropped without a log
								// entry.
								if(!String.IsNullOrEmpty(s2Event.SourceTypePrefix)) {
									//
									// Extract object Ids 
									//

									// Look up node ID by node name
									string nodeId = string.Empty;
									if(item.networknode != null && getNodeIdByName((string) item.networknode, out nodeId)) {
										s2Event.NodeId = nodeId;
									}

									// Get ID from event string
									if(item.personid != null) {
										s2Event.PersonId = (string) item.personid;
									}
									if(item.partitionid != null) {
										s2Event.PartitionId = (string) item.partitionid;
									}
									if (item.portalid != null) {
										s2Event.PortalId = (string)item.portalid;
									}

									// Only keep events whose portal is known
									if(String.IsNullOrEmpty(s2Event.PortalId) || _validPortalIds.Contains("p"+s2Event.PortalId)) {
										eventsAdded = true;
										eventArgs.activityLog.Add(s2Event);
									}
								} 
							} else {
								log("S2API: Event occured with null typeid!");
							}
						}
					}
					// Fire off NodeStateChanged Event
					if(sArgs.updatedObjects.Count > 0) {
						stateEventReceived?.Invoke(this, sArgs);
					}
					// Fire off if you got an event!
					if(eventsAdded) {
						eventReceived?.Invoke(this, eventArgs);
					}
				} catch (Exception ex) {
					// An exception raised while stopping ends the loop without logging.
					if(_stop) {
						break;
					}
					// Clearing Connected ends the while loop, so a single failed poll stops
					// monitoring.
					this.Connected = false;
					log("S2API: Error in stateMonitoringLoop() - " + ex.Message);
					// The raw response is logged for diagnosis; it stays empty when the download
					// itself failed.
					log("S2API: **********" + Environment.NewLine + result + Environment.NewLine + "S2API: **********");
				}
			}
			client.Dispose();
		}
		#endregion
	}
}
