using S2Access.Managers;
using System;
using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;

namespace S2Access.Plugin
{
    /// <summary>
    /// Implements the Access Control plugin for S2Access.
    /// </summary>
    public class S2AccessSystem : ACSystem, ISystem
    {
        private S2AccessConnectionManager _connectionManager;
        private S2AccessConfigurationManager _configurationManager;
        private S2AccessCredentialHolderManager _credentialHolderManager;
        private S2AccessCommandManager _commandManager;
        private S2AccessStateManager _stateManager;
        private S2AccessEventManager _eventManager;

        #region ACS common properties

        /// <summary>
        /// The 'ConnectionManager' is responsible for connection to this Access Control server.
        /// </summary>
        public override ACConnectionManager ConnectionManager
        {
            get { return _connectionManager; }
        }

        /// <summary>
        /// The 'ConfigurationManager' is responsible for handling the display of the Access Control network layout.
        /// </summary>
        public override ACConfigurationManager ConfigurationManager
        {
            get { return _configurationManager; }
        }

        /// <summary>
        /// The 'CredentialHolderManager' is responsible for handling of card holders for this Access Control server.
        /// </summary>
        public override ACCredentialHolderManager CredentialHolderManager
        {
            get { return _credentialHolderManager; }
        }

        /// <summary>
        /// The 'CommandManager' is responsible for sending commands from end user to the Access Control server.
        /// </summary>
        public override ACCommandManager CommandManager
        {
            get { return _commandManager; }
        }

        /// <summary>
        /// The 'StateManager' is responsible for retrieving initial list of states, and the subscribing to any state change events.
        /// </summary>
        public override ACStateManager StateManager
        {
            get { return _stateManager; }
        }

        /// <summary>
        /// The 'EventManager' is responsible for retrieving initial list of events (usually access control specific) and the subscribing to those events.
        /// Large amount of events can cause heavy traffic on servers.
        /// </summary>
        public override ACEventManager EventManager => _eventManager;

        /// <summary>
        /// The list of external commands provided by this plugin.
        /// </summary>
        public override IEnumerable<ACExternalCommand> ExternalCommands => _externalCommands;

        /// <summary>
        /// If true - the user will be able to impersonate credential holders (so use a pin code to authorize a selected credential holder).
        /// </summary>
        public override bool PersonalizedLoginSupported => true;

        #endregion

        #region private variables

        private List<ACExternalCommand> _externalCommands = new List<ACExternalCommand>();

        #endregion

        /// <summary>
        /// Called once when access control system is loaded from Management Application.
        /// </summary>
        /// <param name="configuration">Full configuration for this specific Access Control system.</param>
        public override void Init(ACConfiguration configuration)
        {
            ACUtil.Log(false, "ACSystem", "Init");

            // All managers are built here, so Init must run before SetProperties. SetProperties
            // writes to _configurationManager and would fail on null otherwise.
            _connectionManager = new S2AccessConnectionManager(this);
            // Only the configuration manager receives the full configuration; the other managers
            // get just the owning system.
            _configurationManager = new S2AccessConfigurationManager(this, configuration);
            _credentialHolderManager = new S2AccessCredentialHolderManager(this);
            _commandManager = new S2AccessCommandManager(this);
            _stateManager = new S2AccessStateManager(this);
            _eventManager = new S2AccessEventManager(this);
        }

        /// <summary>
        /// Called once when an Access Control plugin is unloaded from Management Application.
        /// </summary>
        public override void Close()
        {
        }

        /// <summary>
        /// Called when properties for AC system are read or modified in Management Application.
        /// </summary>
        /// <param name="properties">Properties used to configure this access control plugin.</param>
        public override void SetProperties(IEnumerable<ACProperty> properties)
        {
            ACUtil.Log(false, "ACSystem", "SetProperties");

            // Keys that match none of the branches are ignored without an error.
            foreach (ACProperty property in properties)
            {
                if (property.Key == "Address")
                {
                    _configurationManager.Address = property.Value;
                }
                else if (property.Key == "Username")
                {
                    _configurationManager.UserName = property.Value;
                }
                else if (property.Key == "Password")
                {
                    _configurationManager.Password = property.Value;
                }
                else if (property.Key == "EnableBeta")
                {
                    // Convert.ToBoolean accepts only "true" or "false", ignoring case and
                    // surrounding spaces. It returns false for null and throws FormatException for
                    // any other text.
                    _configurationManager.EnableBeta = Convert.ToBoolean(property.Value);
                }
            }

            // The list is cleared before the command is added, so repeated calls keep exactly one
            // command. Its URL is the Address at the time of this call.
            _externalCommands.Clear();
            // The URL is taken from the configuration manager rather than the property list. If no
            // Address was ever supplied, it keeps its previous value.
            _externalCommands.Add(new ACExternalCommand(
                S2Access.Resources.StringResources.ExternalCommand_AccessManagement,
                _configurationManager.Address,
                ACExternalCommandTypes.OpenUrlInExternalBrowser, 1));
        }

        #region Interface impl

        /// <summary>
        /// These explicit implementations give managers the concrete S2Access types, while the
        /// public overrides expose only the base types.
        /// </summary>
        S2AccessConnectionManager ISystem.ConnectionManager => _connectionManager;

        S2AccessConfigurationManager ISystem.ConfigurationManager => _configurationManager;

        S2AccessCredentialHolderManager ISystem.CredentialHolderManager => _credentialHolderManager;

        S2AccessCommandManager ISystem.CommandManager => _commandManager;

        S2AccessStateManager ISystem.StateManager => _stateManager;

        S2AccessEventManager ISystem.EventManager => _eventManager;

        #endregion
    }
}
