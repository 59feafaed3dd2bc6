/*
 * Holds one constant label per manager, each formed as S2 plus the manager's role name, for
 * example S2EventManager.
 */
namespace S2Access.Plugin
{
    static class LogLocation
    {
        public const string CommandManager = "S2CommandManager";
        public const string ConfigurationManager = "S2ConfigurationManager";
        public const string ConnectionManager = "S2ConnectionManager";
        public const string EventManager = "S2EventManager";
        public const string StateManager = "S2StateManager";
        /// <summary>
        /// Follows the same pattern for the credential holder manager.
        /// </summary>
        public const string CredentialHolderManager = "S2CredentialHolderManager";
    }
}
