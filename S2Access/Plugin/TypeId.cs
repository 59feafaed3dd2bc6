namespace S2Access.Plugin
{
    /// <summary>
    /// List of type ids used to identify all levels of object names (ie controller, node, portal, input and output).
    /// </summary>
    static class TypeId
    {
        /// <summary>
        /// These strings identify object levels in the layout. Renaming one changes the type of
        /// objects stored under the old value.
        /// </summary>
        internal const string Controller = "Controller";
        internal const string Node = "Node";
        internal const string Portal = "Portal";
        internal const string Reader = "Reader";
        internal const string Input = "Input";
        internal const string Output = "Output";
    }
}
