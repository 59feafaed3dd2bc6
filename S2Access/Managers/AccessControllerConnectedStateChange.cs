/*
 * Defines a callback signature that reports a controller URI and whether it is now connected.
 */
namespace S2Access.Managers
{
    public delegate void AccessControllerConnectedStateChange(System.Uri uri, bool connected);
}
