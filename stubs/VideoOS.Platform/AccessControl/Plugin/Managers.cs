// Stand-in for the video management server's SDK (VideoOS.Platform.AccessControl.Plugin): the bases
// that a plug-in derives from. Each Fire... method raises a public event that the host subscribes to.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.AccessControl.Plugin
{
    public abstract class ACPluginDefinition
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract string Manufacturer { get; }
        public abstract string VersionString { get; }
        public abstract List<ACPlugin> ACPlugins { get; }
        public abstract void Init();
        public abstract void Close();
    }

    public abstract class ACPlugin
    {
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract Version Version { get; }
        public abstract Image Icon { get; }
        public abstract string VersionText { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract IEnumerable<ACIconInfo> GetIcons();
        public abstract IEnumerable<ACCategoryInfo> GetCategories();
        public abstract IEnumerable<ACPropertyDefinition> GetPropertyDefinitions();
        public abstract ACSystem GenerateAccessControlSystem();
        public abstract ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties);
    }

    public abstract class ACSystem
    {
        public abstract ACConnectionManager ConnectionManager { get; }
        public abstract ACConfigurationManager ConfigurationManager { get; }
        public abstract ACCredentialHolderManager CredentialHolderManager { get; }
        public abstract ACCommandManager CommandManager { get; }
        public abstract ACStateManager StateManager { get; }
        public abstract ACEventManager EventManager { get; }
        public abstract IEnumerable<ACExternalCommand> ExternalCommands { get; }
        public abstract bool PersonalizedLoginSupported { get; }
        public abstract void Init(ACConfiguration configuration);
        public abstract void Close();
        public abstract void SetProperties(IEnumerable<ACProperty> properties);
    }

    public abstract class ACConnectionManager
    {
        public event EventHandler<bool> ACSystemConnectionStateChanged;

        public abstract void Connect();
        public abstract void Disconnect();
        public abstract ACUserCredentialsValidationResult ValidateUserCredentials(string username, string password);

        protected void FireACSystemConnectionStateChanged(bool connected)
        {
            ACSystemConnectionStateChanged?.Invoke(this, connected);
        }
    }

    public abstract class ACConfigurationManager
    {
        public event EventHandler<ACFetchConfigurationStatusChangedEventArgs> FetchConfigurationStatusChanged;
        public event EventHandler<ACFetchPersonalizedConfigurationStatusChangedEventArgs> FetchPersonalizedConfigurationStatusChanged;

        public abstract void ApplyConfiguration(ACConfiguration configuration);
        public abstract void StartFetchConfiguration();
        public abstract bool StartFetchPersonalizedConfiguration(string username, string password, string configVersion);
        public abstract void CancelFetchConfiguration();

        protected void FireFetchConfigurationStatusChanged(ACFetchConfigurationStatusChangedEventArgs args)
        {
            FetchConfigurationStatusChanged?.Invoke(this, args);
        }

        protected void FireFetchPersonalizedConfigurationStatusChanged(ACFetchPersonalizedConfigurationStatusChangedEventArgs args)
        {
            FetchPersonalizedConfigurationStatusChanged?.Invoke(this, args);
        }
    }

    public abstract class ACCredentialHolderManager
    {
        public abstract bool CredentialHolderImageOverrideEnabled { get; }
        public abstract bool CredentialHolderSearchSupported { get; }
        public abstract ACCredentialHolder GetCredentialHolder(string credentialHolderId);
        public abstract ACCredentialHolderSearchResults SearchCredentialHolders(string searchString, int searchLimit);
    }

    public abstract class ACCommandManager
    {
        public abstract ACCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId, string vmsUsername);
        public abstract ACCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId, string username, string password, string vmsUsername);
    }

    public abstract class ACStateManager
    {
        public event EventHandler<IEnumerable<ACState>> StatesChanged;

        public abstract IEnumerable<ACState> GetStates(IEnumerable<string> operationableInstanceIds);

        protected void FireStatesChanged(IEnumerable<ACState> states)
        {
            StatesChanged?.Invoke(this, states);
        }
    }

    public abstract class ACEventManager
    {
        public event EventHandler<IEnumerable<ACEvent>> EventsOccurred;

        protected void FireEventsOccurred(IEnumerable<ACEvent> events)
        {
            EventsOccurred?.Invoke(this, events);
        }
    }
}
