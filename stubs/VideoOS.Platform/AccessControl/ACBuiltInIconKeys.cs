// Stand-in for the video management server's SDK (VideoOS.Platform.AccessControl): the host's
// built-in icon keys.
namespace VideoOS.Platform.AccessControl
{
    public static class ACBuiltInIconKeys
    {
        public const string AccessPoint = "AccessPoint";
        public const string Command = "Command";
        public const string Controller = "Controller";
        public const string ControllerConnected = "ControllerConnected";
        public const string ControllerDisconnected = "ControllerDisconnected";
        public const string ControllerUnknown = "ControllerUnknown";
        public const string Door = "Door";
        public const string DoorClosedLocked = "DoorClosedLocked";
        public const string DoorClosedUnlocked = "DoorClosedUnlocked";
        public const string DoorOpen = "DoorOpen";
        public const string DoorOpenLocked = "DoorOpenLocked";
        public const string DoorUnknown = "DoorUnknown";
        public const string Server = "Server";
        public const string ServerConnected = "ServerConnected";
        public const string ServerDisconnected = "ServerDisconnected";
    }
}
