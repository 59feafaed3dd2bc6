/*
 * Builds the access-control element list (command, state and event types, the server, units) from
 * an S2 controller and hands it to the configuration client through status-changed events. The
 * constructor takes connection settings from the stored server properties. StartFetchConfiguration
 * and StartFetchPersonalizedConfiguration each start a background worker: a thread or a Task. That
 * worker connects a Controller, loads its S2 configuration, turns it into elements with
 * FetchConfig, and raises a completed, error or canceled event. Both workers share the cancel
 * flag, clearing it at start and checking it after FetchConfig returns, and each disconnects its
 * controller in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using S2Access.Plugin;
using VideoOS.Platform.AccessControl;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.AccessControl.TypeCategories;
using ZALLENIX.S2API;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Globalization;
using S2Access.Resources;
using System.Xml.Schema;

namespace S2Access.Managers
{
    using Properties = S2Access.Plugin.Properties;

    public class S2AccessConfigurationManager : ACConfigurationManager
    {
        private ISystem _system;
        /// <summary>
        /// Written by CancelFetchConfiguration on the caller's thread and read by the worker
        /// without locking. Each worker resets it to false before connecting, so a cancel issued
        /// before that reset is lost.
        /// </summary>
        private bool _cancelFetchConfiguration = false;

        private ReaderWriterLockSlim _configRWLock = new ReaderWriterLockSlim();

        // Guid for this instance of the Configuration Manager.
        private string _serverId = System.Guid.NewGuid().ToString();

        // Current configuration.
        internal ACConfiguration _configuration;

        /// <summary>
        /// Filled from the server properties in the constructor. Passed to Controller as the host
        /// and also used as the display name of the fetched ACServer.
        /// </summary>
        internal string Address { get; set; }
        internal int Port { get; set; }
        internal string UserName { get; set; }
        internal string Password { get; set; }
        internal bool EnableBeta { get; set; }

        /// <summary>
        /// Controller used only by Fetch. Each Fetch replaces it with a new one, and Fetch
        /// disconnects it in its finally block. The personalized fetch keeps its own local
        /// controller and never touches this field.
        /// </summary>
        private Controller _controller;

        /// <summary>
        /// With a null configuration no property is read, so Address, UserName and Password stay
        /// null until set through the internal setters. Keys are matched exactly, and a repeated
        /// key overwrites the earlier value.
        /// </summary>
        internal S2AccessConfigurationManager(ISystem system, ACConfiguration configuration)
        {
            _system = system;
            _configuration = configuration;

            if (configuration != null)
            {
                foreach (var acProperty in configuration.ACServer.Properties)
                {
                    if (acProperty.Key == PropertyKeys.User)
                        UserName = acProperty.Value;

                    if (acProperty.Key == PropertyKeys.Pass)
                        Password = acProperty.Value;

                    if (acProperty.Key == PropertyKeys.Address)
                        Address = acProperty.Value;

                    // Convert.ToBoolean accepts only "True" or "False" (case-insensitive). Any
                    // other text throws FormatException here, inside the constructor.
                    if (acProperty.Key == "EnableBeta")
                        EnableBeta = Convert.ToBoolean(acProperty.Value);
                }
            }
        }

        /// <summary>
        /// Called by the configuration client in order to cause this configuration manager to apply the specified configuration.
        /// </summary>
        /// <param name="configuration"></param>
        public override void ApplyConfiguration(ACConfiguration configuration)
        {
            // Only stores the configuration. FetchConfig later reads its ACServer.Id, so a refetch
            // after this call keeps the same server id.
            _configuration = configuration;
        }

        /// <summary>
        /// Calld by the configuration client (Administrator) when the configuration is about to be refetched from the plugin. 
        /// 
        /// By implementing this method the plugin can respond and interrupt the process. 
        /// 
        /// The fetching of configuration has to implement FetchConfigurationStatusChanged. The process is async.
        /// </summary>
        public override void StartFetchConfiguration()
        {
            // Returns at once, and the result arrives only through
            // FireFetchConfigurationStatusChanged. A new Thread is a foreground thread by default,
            // so it keeps the process alive until the fetch ends.
            Thread fetchThread = new Thread(Fetch);
            fetchThread.Start();
        }

        public override bool StartFetchPersonalizedConfiguration(string username, string password, string configVersion)
        {
            // Call FetchPersonalized without awaiting for Xprotect to unfreeze
            Task.Run(() => FetchPersonalizedConfiguration(username, password)
            );
            // True is returned before any connection is tried. Success or failure is reported
            // later by the worker through FireFetchPersonalizedConfigurationStatusChanged.
            return true;
        }
        /// <summary>
        /// Called when the user decides to cancel the fetching of Configuration.
        /// </summary>
        public override void CancelFetchConfiguration()
        {
            // This only sets a flag. Each fetch reads it once the controller's configuration is
            // loaded, and a set flag ends that fetch as canceled instead of reporting it.
            _cancelFetchConfiguration = true;
        }

        public static void log(String s)
        {
            // Passed to each Controller as its logging callback and logs as a non-error entry
            // under the "S2Access" source.
            ACUtil.Log(false, "S2Access", s);
        }

        /// <summary>
        /// Needs a controller whose getS2Config has already run, since it only reads the
        /// controller's dictionaries. Ids get a prefix per kind: "sn", "sp", "si" and "so" for
        /// node, portal, input and output states, "e" for events, and "r" for readers. The unit
        /// types rebuild the same prefixed ids from the dictionary keys, so both places must use
        /// the same prefixes.
        /// </summary>
        private List<ACElement> FetchConfig(Controller controller)
        {

            var result = new List<ACElement>();

            // Portal command types
            int i = 1;
            // The sort index starts at 1 and follows PortalCommandList order, so the third command
            // gets index 3.
            foreach (string pcm in Controller.PortalCommandList)
            {
                result.Add(new ACCommandType(pcm, pcm, ACBuiltInIconKeys.Command, Properties.Empty, Categories.Empty, i++));
            }

            // S2 possible states
            controller.getS2PossibleStates();
            // These two fixed state ids are the only states listed for the controller server type
            // added further down.
            result.Add(new ACStateType("S2Connected", "S2 System Connected", ACBuiltInIconKeys.ControllerConnected, Properties.Empty, new string[] { ACBuiltInStateTypeCategories.ServerStatusConnectionConnected }));
            result.Add(new ACStateType("S2Disconnected", "S2 System Disconnected", ACBuiltInIconKeys.ControllerDisconnected, Properties.Empty, new string[] { ACBuiltInStateTypeCategories.ServerStatusConnectionNotConnected }));


            // Node states
            foreach (var ns in controller.NodeStates)
            {
                string icon = S2AccessStateManager.getNodeStateIcon(ns.Key, controller);
                // For example, node state key 3 becomes state type "sn3". The node unit type below
                // lists "sn3" through the same prefix.
                result.Add(new ACStateType("sn" + ns.Key, ns.Value, icon, Properties.Empty, Categories.Empty));
            }
            
            // Portal states
            foreach (var ps in controller.PortalStates)
            {
                string icon = S2AccessStateManager.getPortalStateIcon(ps.Key, controller);
                result.Add(new ACStateType("sp" + ps.Key, ps.Value, icon, Properties.Empty, Categories.Empty));
            }
          
            // Input states
            foreach (var iss in controller.InputStates)
            {
                string icon = S2AccessStateManager.getInputStateIcon(iss.Key, controller);
                result.Add(new ACStateType("si" + iss.Key, iss.Value, icon, Properties.Empty, Categories.Empty));
            }

             // Output states
            foreach (var os in controller.OutputStates)
            {
                string icon = S2AccessStateManager.getOutputStateIcon(os.Key, controller);
                result.Add(new ACStateType("so" + os.Key, os.Value, icon, Properties.Empty, Categories.Empty));
            }

            // S2 event types
            var controllerEventList = new List<ACEventType>();
            // Event types are grouped by the keys "c" (controller), "n" (node), "p" (portal) and
            // "rp" (reader). Indexing a missing key throws KeyNotFoundException, which both
            // fetch paths report as FetchConfigError. Each entry must also exist in S2EventTypes.
            foreach (var et in controller.S2EventTypeMappings["c"])
            {
                // Each mapped key becomes an id such as "e20", and its display name is looked up
                // in S2EventTypes under that key.
                controllerEventList.Add(new ACEventType("e" + et, controller.S2EventTypes[et], "", Properties.Empty, Categories.Empty));
            }

            var nodeEventList = new List<ACEventType>();
            foreach (var et in controller.S2EventTypeMappings["n"])
            {
                nodeEventList.Add(new ACEventType("e" + et, controller.S2EventTypes[et], "", Properties.Empty, Categories.Empty));
            }

            var portalEventList = new List<ACEventType>();
            foreach (var et in controller.S2EventTypeMappings["p"])
            {
                portalEventList.Add(new ACEventType("e" + et, controller.S2EventTypes[et], "", Properties.Empty, Categories.Empty));
            }

            var readerEventList = new List<ACEventType>();
            foreach (var et in controller.S2EventTypeMappings["rp"])
            {
                readerEventList.Add(new ACEventType("e" + et, controller.S2EventTypes[et], "", Properties.Empty, Categories.Empty));
            }

            var inputEventList = new List<ACEventType>();
            // The only input event is this fixed "ei1", not taken from the controller. The input
            // unit type below lists just this id.
            inputEventList.Add(new ACEventType("ei1", "InputAlarm", "", Properties.Empty, Categories.Empty));

            // Each group list is added in full here and is also referenced by id from its server
            // or unit type, so one list feeds both.
            result.AddRange(controllerEventList);
            result.AddRange(nodeEventList);
            result.AddRange(portalEventList);
            result.AddRange(readerEventList);
            result.AddRange(inputEventList);

            // Controller
            result.Add(new ACServerType(TypeId.Controller, StringResources.Type_Controller, ACBuiltInIconKeys.Server, Properties.Empty, Categories.Empty,
                                        new List<string>() { "S2Connected", "S2Disconnected" }, CommandTypeIds.Empty, controllerEventList.Select(e => e.Id)));


            string acsId;
            // Reusing the applied configuration's server id keeps the server identity across
            // refetches. With no configuration, a new GUID is made on every fetch.
            if (this._configuration == null)
            {
                acsId = System.Guid.NewGuid().ToString();
            } else
            {
                acsId = this._configuration.ACServer.Id;
            }
            
            var acs = new ACServer(acsId, Address, ACBuiltInIconKeys.Server, Properties.Empty, TypeId.Controller);
            
            result.Add(acs);


            // Node
            result.Add(new ACUnitType(TypeId.Node, StringResources.Type_Node, ACBuiltInIconKeys.Controller, Properties.Empty, Categories.Empty,
                                        controller.NodeStates.Keys.Select(value => "sn" + value).ToList(), CommandTypeIds.Empty, nodeEventList.Select(e => e.Id)));

            // Nodes are top-level units with no parent. Inputs and outputs below take their NodeId
            // as parent, so they nest under nodes.
            foreach (var node in controller.Nodes.Values)
            {
                result.Add(new ACUnit(node._id, node._name, ACBuiltInIconKeys.Controller, Properties.Empty, TypeId.Node, ParentId.Empty));
            }
            
            // Input
            result.Add(new ACUnitType(TypeId.Input, StringResources.Type_Input, CustomIcons.InputNormal, Properties.Empty, Categories.Empty,
                                controller.InputStates.Keys.Select(value => "si" + value).ToList(), CommandTypeIds.Empty, inputEventList.Select(e => e.Id)));


            foreach (var input in controller.Inputs.Values)
            {
                // Inputs, outputs and portals each carry their controller state machine id as a
                // "stateMachineId" property.
                var stateMachine = new ACProperty("stateMachineId", input._stateMachineId);
                result.Add(new ACUnit(input._id, input._name, ACBuiltInIconKeys.Controller, new List<ACProperty>() { stateMachine }, TypeId.Input, input.NodeId));
            }           

            // Output
            result.Add(new ACUnitType(TypeId.Output, StringResources.Type_Output, CustomIcons.OutputNormal, Properties.Empty, Categories.Empty,
                                        controller.OutputStates.Keys.Select(value => "so" + value).ToList(), CommandTypeIds.Empty, EventTypeIds.Empty));


            foreach (var output in controller.Outputs.Values)
            {
                var stateMachine = new ACProperty("stateMachineId", output._stateMachineId);
                result.Add(new ACUnit(output._id, output._name, ACBuiltInIconKeys.Controller, new List<ACProperty>() { stateMachine }, TypeId.Output, output.NodeId));
            }
            
            // Portal
            result.Add(new ACUnitType(TypeId.Portal, StringResources.Type_Door, ACBuiltInIconKeys.Door, Properties.Empty,
                                      new string[] { ACBuiltInUnitTypeCategories.Door },
                                      controller.PortalStates.Keys.Select(value => "sp" + value).ToList(),
                                      Controller.PortalCommandList, portalEventList.Select( e => e.Id)));

            // Reader
            result.Add(new ACUnitType(TypeId.Reader, StringResources.Type_Reader, ACBuiltInIconKeys.AccessPoint, Properties.Empty,
                                      new string[] { ACBuiltInUnitTypeCategories.AccessPoint },
                                      StateTypeIds.Empty,
                                      CommandTypeIds.Empty,
                                       readerEventList.Select(e => e.Id)));

            // Each portal yields two units: the door and a reader child whose parent is the door.
            // For example, portal "12" named "Lobby" gives door "12" and reader "r12" named "Lobby
            // Reader".
            foreach (var portal in controller.Portals.Values)
            {
                var stateMachine = new ACProperty("stateMachineId", portal._stateMachineId);
                result.Add(new ACUnit(portal._id, portal._name, ACBuiltInIconKeys.Door, new List<ACProperty>() { stateMachine }, TypeId.Portal, ParentId.Empty));
                result.Add(new ACUnit($"r{portal._id}", $"{portal._name} Reader", ACBuiltInIconKeys.AccessPoint, Properties.Empty, TypeId.Reader, portal._id));
            }
            // Elements come out in a fixed order: command types, state types, event types, the
            // server type and server, then each unit type followed by its units. The portal and
            // reader unit types both come before the portal loop.
            return result;
        }

        #region private methods

        /// <summary>
        /// Background processing of Fetching Configuration. Will indicate progress and completed.
        /// </summary>
        private void Fetch()
        {
            // The filter on the first catch sends OperationCanceledException past it to the second
            // handler. So every outcome raises exactly one status event, apart from a failure
            // inside that event raise itself.
            try
            {
                ACUtil.Log(false, LogLocation.ConfigurationManager, "Fetching configuration...");
                _cancelFetchConfiguration = false;

                // Uses the stored credentials from the constructor, unlike the personalized fetch,
                // which uses the caller's.
                _controller = new Controller(Address, UserName, Password, log);
                _controller.connect(false);
                _controller.getS2Config();

                List<ACElement> config =  FetchConfig(_controller);
                // Cancellation is checked only once connect, getS2Config and FetchConfig have all
                // finished. A cancel therefore cannot cut those calls short; it only stops the
                // result from being reported.
                if (_cancelFetchConfiguration)
                    throw new OperationCanceledException();

                foreach (var el in config)
                {
                    ACUtil.Log(false, "FetchConfig", "Element: " + el.Id + " - " + el.Name);
                }

                // Fetched elements reach the admin tool only through this event, raised on the
                // background thread. Disconnect runs after the event, or after a failure.
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(ACConfiguration.CreateACConfiguration(DateTime.Now, config)));
                ACUtil.Log(false, LogLocation.ConfigurationManager, "Fetching configuration complete.");

            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // The exception text goes only to the log. The client gets just the generic
                // FetchConfigError string.
                string message = string.Format(CultureInfo.InvariantCulture,
                                               "Error creating configuration: {0}", ex.Message);
                ACUtil.Log(true, LogLocation.ConfigurationManager, message);
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(StringResources.FetchConfigError));
            }
            catch (OperationCanceledException)
            {
                string message = string.Format(CultureInfo.InvariantCulture,
                                               "Fetching configuration canceled.");
                ACUtil.Log(false, LogLocation.ConfigurationManager, message);
                FireFetchConfigurationStatusChanged(new ACFetchConfigurationStatusChangedEventArgs(StringResources.FetchConfigCanceled));
            }
            finally
            {
                // The null-conditional covers the case where no controller was ever assigned.
                // Disconnect runs after the completion, error or cancel event has been raised.
                _controller?.disconnect();
            }
        }

        /// <summary>
        /// Follows the same steps as Fetch but uses the supplied credentials and a local
        /// controller, so it can run beside a normal fetch without replacing _controller. Every
        /// event it raises carries the username.
        /// </summary>
        private void FetchPersonalizedConfiguration(string username, string password)
        {
            Controller controller = null;
            try
            {
                ACUtil.Log(false, LogLocation.ConfigurationManager, "Fetching personalized (" + username + ") configuration...");
                _cancelFetchConfiguration = false;

                // Reports progress 0.5 before connecting. No other progress value is sent before
                // the final event.
                FireFetchPersonalizedConfigurationStatusChanged(new ACFetchPersonalizedConfigurationStatusChangedEventArgs(.5, "Retrieving S2 configuration", username));

                controller = new Controller(Address, username, password, log);
                controller.connect(false);
                // getS2Config must finish before FetchConfig, which only reads what the controller
                // has loaded.
                controller.getS2Config();

                List<ACElement> config = FetchConfig(controller);
                if (_cancelFetchConfiguration)
                    throw new OperationCanceledException();

                foreach (var el in config)
                {
                    ACUtil.Log(false, "FetchPersonalConfig", "Element: " + el.Id + " - " + el.Name);
                }

                // The configuration version reported is always "1", whatever configVersion was
                // passed to StartFetchPersonalizedConfiguration.
                FireFetchPersonalizedConfigurationStatusChanged(new ACFetchPersonalizedConfigurationStatusChangedEventArgs(ACConfiguration.CreateACConfiguration(DateTime.Now, config), username, "1"));
                ACUtil.Log(false, LogLocation.ConfigurationManager, "Fetching personalized (" + username + ") configuration complete.");

            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                string message = string.Format(CultureInfo.InvariantCulture,
                                               "Error creating configuration: {0}", ex.Message);
                ACUtil.Log(true, LogLocation.ConfigurationManager, message);
                // Same handling as in Fetch: the details are logged, and the client receives
                // FetchConfigError together with the username.
                FireFetchPersonalizedConfigurationStatusChanged(new ACFetchPersonalizedConfigurationStatusChangedEventArgs(StringResources.FetchConfigError, username));

            }
            catch (OperationCanceledException)
            {
                string message = string.Format(CultureInfo.InvariantCulture,
                                               "Fetching configuration canceled.");
                ACUtil.Log(false, LogLocation.ConfigurationManager, message);
                FireFetchPersonalizedConfigurationStatusChanged(new ACFetchPersonalizedConfigurationStatusChangedEventArgs(StringResources.FetchConfigCanceled, username));
            }
            finally
            {
                // Runs after any of the three outcomes. It is skipped by the null-conditional when
                // the Controller constructor threw before assignment.
                controller?.disconnect();
            }
        }
        #endregion

        
    }
}
