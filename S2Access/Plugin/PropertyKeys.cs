namespace S2Access.Plugin
{
    /// <summary>
    /// List of keys used when saving configuration properties for the AC system.
    /// </summary>
    static class PropertyKeys
    {
        /// <summary>
        /// Only Address matches a key used in SetProperties. User and Pass differ from "Username"
        /// and "Password".
        /// </summary>
        public const string Address = "Address";
        public const string User = "User";
        public const string Pass = "Pass";
    }
}
