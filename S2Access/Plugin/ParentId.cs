namespace S2Access.Plugin
{
    /// <summary>
    /// List of constants used for identification of detail level of child objects in the Access Control layout.
    /// </summary>
    static class ParentId
    {
        /// <summary>
        /// The empty string marks an object that has no parent.
        /// </summary>
        internal const string Empty = "";
    }
}
