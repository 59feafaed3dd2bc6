// Does the video management server's part: loads the S2Access plug-in, applies the properties given
// on the command line, prints every event the plug-in reports, and runs one host action for each
// line typed on standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using S2Access;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;

namespace S2AccessHost
{
    public static class Program
    {
        /// <summary>
        /// Set by the fetch handler only after a configuration is applied. "states" without ids
        /// reads it, so that command needs a completed fetch first.
        /// </summary>
        private static ACSystem _system;
        private static ACConfiguration _configuration;
        /// <summary>
        /// Tracks whether Disconnect is due at exit. It is set only after Connect returns, so a
        /// Connect that throws leaves it false.
        /// </summary>
        private static bool _connected;

        public static void Main(string[] args)
        {
            S2AccessACPluginDefinition definition = new S2AccessACPluginDefinition();
            definition.Init();
            // Single throws unless the definition offers exactly one plug-in.
            ACPlugin plugin = definition.ACPlugins.Single();
            plugin.Init();
            Console.WriteLine("Plug-in: {0}, {1}, version {2}", definition.Name, definition.Manufacturer, definition.VersionString);
            foreach (ACPropertyDefinition property in plugin.GetPropertyDefinitions())
                Console.WriteLine("Property: {0} ({1}, {2}, default \"{3}\")", property.Key, property.DisplayName, property.Type, property.DefaultValue);
            Console.WriteLine("Icons: " + string.Join(", ", plugin.GetIcons().Select(i => i.Key + " " + i.Icon.Width + "x" + i.Icon.Height)));

            string[] keys = { "Address", "Username", "Password", "EnableBeta" };
            // Arguments fill the keys in order. Missing ones become empty, except EnableBeta,
            // which becomes "false". For example, arguments "a b" give Address "a", Username "b",
            // Password "" and EnableBeta "false".
            List<ACProperty> properties = keys.Select((key, i) => new ACProperty(key, i < args.Length ? args[i] : key == "EnableBeta" ? "false" : "")).ToList();
            ACPropertyValidationResult validation = plugin.ValidateProperties(properties);
            // A failed validation is only printed; the host still builds and configures the
            // system.
            Console.WriteLine(validation.Success ? "Validation: OK" : "Validation: " + validation.Key + ": " + validation.Message);

            _system = plugin.GenerateAccessControlSystem();
            // Init runs before SetProperties, which receives the same list that was validated.
            _system.Init(null);
            _system.SetProperties(properties);
            foreach (ACExternalCommand command in _system.ExternalCommands)
                Console.WriteLine("External command: {0} -> {1}", command.Name, command.Url);

            _system.ConnectionManager.ACSystemConnectionStateChanged += (s, connected) => Console.WriteLine("Connection state: " + (connected ? "connected" : "disconnected"));
            // A null configuration means the fetch failed, so only the error is printed. Otherwise
            // the configuration is applied and kept for "states".
            _system.ConfigurationManager.FetchConfigurationStatusChanged += (s, e) =>
            {
                if (e.Configuration == null)
                {
                    Console.WriteLine("Fetch status: " + e.Error);
                    return;
                }
                _system.ConfigurationManager.ApplyConfiguration(e.Configuration);
                _configuration = e.Configuration;
                Console.WriteLine("Configuration applied:");
                Print(e.Configuration);
            };
            // Progress reports arrive with a null configuration. The final personalized
            // configuration is printed but neither applied nor stored.
            _system.ConfigurationManager.FetchPersonalizedConfigurationStatusChanged += (s, e) =>
            {
                if (e.Configuration == null)
                {
                    Console.WriteLine("Personalized fetch: {0:0%} {1} ({2})", e.Progress, e.Message ?? e.Error, e.Username);
                    return;
                }
                Console.WriteLine("Personalized configuration for {0} (version {1}):", e.Username, e.ConfigVersion);
                Print(e.Configuration);
            };
            _system.StateManager.StatesChanged += (s, states) => Print("State changed", states);
            _system.EventManager.EventsOccurred += (s, events) =>
            {
                foreach (ACEvent e in events)
                    Console.WriteLine("Event: {0} from {1}: {2} (credential holders: {3})", e.EventTypeId, e.SourceId, e.Message, string.Join(",", e.CredentialHolderIds));
            };

            string line;
            // Ends at end of input or on a line that reads "quit" after trimming. Words are split
            // on spaces with empty entries dropped, so blank lines are skipped.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    // Any exception, such as one from a missing argument, is printed and the loop
                    // continues.
                    Run(words);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.GetType().Name + ": " + e.Message);
                }
            }

            // Disconnects only if connected, then closes the system, plug-in and definition in the
            // reverse of their creation order.
            if (_connected)
                _system.ConnectionManager.Disconnect();
            _system.Close();
            plugin.Close();
            definition.Close();
        }

        private static void Run(string[] words)
        {
            switch (words[0])
            {
                case "fetch":
                    // With a user name and password the fetch is personalized for that user.
                    // Results arrive through the fetch handlers, not here.
                    if (words.Length >= 3)
                        _system.ConfigurationManager.StartFetchPersonalizedConfiguration(words[1], words[2], "");
                    else
                        _system.ConfigurationManager.StartFetchConfiguration();
                    break;
                case "cancel":
                    _system.ConfigurationManager.CancelFetchConfiguration();
                    Console.WriteLine("Fetch cancel requested");
                    break;
                case "connect":
                    _system.ConnectionManager.Connect();
                    _connected = true;
                    break;
                case "disconnect":
                    _system.ConnectionManager.Disconnect();
                    _connected = false;
                    Console.WriteLine("Disconnected");
                    break;
                case "states":
                    // Given ids are queried as typed, e.g. "states n1 p2". Without them, the AC
                    // server id and every ACUnit id from the stored configuration are queried.
                    IEnumerable<string> ids = words.Length > 1 ? words.Skip(1)
                        : new[] { _configuration.ACServer.Id }.Concat(_configuration.Elements.OfType<ACUnit>().Select(u => u.Id));
                    Print("State", _system.StateManager.GetStates(ids.ToList()));
                    break;
                case "command":
                    // Five words pass a user name and password as well, and every call passes the
                    // literal "host" last.
                    ACCommandResult result = words.Length >= 5
                        ? _system.CommandManager.ExecuteCommand(words[1], words[2], words[3], words[4], "host")
                        : _system.CommandManager.ExecuteCommand(words[1], words[2], "host");
                    Console.WriteLine("Command result: " + (result.Success ? "success" : "failure"));
                    break;
                case "login":
                    // With the beta option on, a valid login here also starts the credential
                    // handoff broadcasts.
                    Console.WriteLine("Credentials valid: " + _system.ConnectionManager.ValidateUserCredentials(words[1], words[2]).Success);
                    break;
                // The words after "search" are rejoined with single spaces, and the limit passed
                // is 100.
                case "search":
                    foreach (ACCredentialHolderSearchResult holder in _system.CredentialHolderManager.SearchCredentialHolders(string.Join(" ", words.Skip(1)), 100).Results)
                        Console.WriteLine("Credential holder: {0} {1}", holder.Id, holder.Name);
                    break;
                case "holder":
                    ACCredentialHolder details = _system.CredentialHolderManager.GetCredentialHolder(words[1]);
                    // Prints the picture size when the holder has one.
                    Console.WriteLine("Credential holder {0}: {1}, picture {2}", details.Id, details.Name, details.Image == null ? "none" : details.Image.Width + "x" + details.Image.Height);
                    foreach (ACProperty property in details.Properties)
                        Console.WriteLine("  {0} {1}", property.Key, property.Value);
                    break;
                default:
                    // Any unknown first word prints this usage line.
                    Console.WriteLine("Commands: fetch [<user> <password>], cancel, connect, disconnect, states [ids...], "
                                      + "command <unitId> <commandTypeId> [<user> <password>], login <user> <password>, search <text>, holder <id>, quit");
                    break;
            }
        }

        /// <summary>
        /// Units also show their parent id.
        /// </summary>
        private static void Print(ACConfiguration configuration)
        {
            foreach (ACElement element in configuration.Elements)
                Console.WriteLine("  {0} {1} \"{2}\"{3}", element.GetType().Name, element.Id, element.Name, element is ACUnit ? " parent \"" + ((ACUnit)element).ParentId + "\"" : "");
        }

        private static void Print(string title, IEnumerable<ACState> states)
        {
            foreach (ACState state in states)
                Console.WriteLine("{0}: {1} [{2}] icon {3}", title, state.Id, string.Join(",", state.StateTypeIds), state.IconKey);
        }
    }
}
