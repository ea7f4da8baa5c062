/*
 * Names a platform, such as the one an IMessagingManager handles.
 */
namespace CS.Platform.Systems
{
    public enum PlatformID
    {
        None,
        Steam,
    }
}
