namespace S2Access.Plugin
{
    /// <summary>
    /// List of keys used for all internal dictionaries.
    /// </summary>
    static class IconKey
    {
        /// <summary>
        /// The empty string stands for an icon key that has no entry.
        /// </summary>
        public const string Missing = "";
    }
}
