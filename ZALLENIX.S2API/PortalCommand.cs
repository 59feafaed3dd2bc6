/*
 * Named string constants for portal commands, so callers share one spelling instead of repeating
 * literals.
 */
namespace ZALLENIX.S2API
{
    public static class PortalCommand
    {
        public const string MomentaryUnlock = "MomentaryUnlock";
        public const string Unlock = "Unlock";
        public const string Lock = "Lock";
        public const string Disable = "Disable";
        public const string Enable = "Enable";
    }
}
