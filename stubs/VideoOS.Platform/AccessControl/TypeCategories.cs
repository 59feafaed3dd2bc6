// Stand-in for the video management server's SDK (VideoOS.Platform.AccessControl.TypeCategories):
// the host's built-in type categories.
namespace VideoOS.Platform.AccessControl.TypeCategories
{
    public static class ACBuiltInStateTypeCategories
    {
        public const string ServerStatusConnectionConnected = "ServerStatusConnectionConnected";
        public const string ServerStatusConnectionNotConnected = "ServerStatusConnectionNotConnected";
    }

    public static class ACBuiltInUnitTypeCategories
    {
        public const string AccessPoint = "AccessPoint";
        public const string Door = "Door";
    }
}
