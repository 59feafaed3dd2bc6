/*
 * Exposes each manager as its concrete S2Access type; S2AccessSystem implements this explicitly,
 * next to the ACSystem properties that return the base types.
 */
using S2Access.Managers;

namespace S2Access.Plugin
{
    interface ISystem
    {
        S2AccessCommandManager CommandManager { get; }
        S2AccessConfigurationManager ConfigurationManager { get; }
        S2AccessConnectionManager ConnectionManager { get; }
        S2AccessCredentialHolderManager CredentialHolderManager { get; }
        S2AccessEventManager EventManager { get; }
        S2AccessStateManager StateManager { get; }
    }
}
