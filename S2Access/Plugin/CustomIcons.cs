namespace S2Access.Plugin
{
    /// <summary>
    /// List of plugin icon names (used when changing state to present icon visually).
    /// </summary>
    static class CustomIcons
    {
        // icon names must match the resources!
        public const string InputNormal = "InputNormal";
        /// <summary>
        /// Each value must equal a name registered in the S2AccessPlugin constructor; otherwise no
        /// icon is found for that state.
        /// </summary>
        public const string InputAlarm = "InputAlarm";
        public const string InputInit = "InputInit";
        public const string OutputNormal = "OutputNormal";
        public const string OutputAlarm = "OutputAlarm";
        public const string OutputInit = "OutputInit";
    }
}
