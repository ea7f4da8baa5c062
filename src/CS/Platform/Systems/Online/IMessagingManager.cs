using CS.Platform.Systems.User;

namespace CS.Platform.Systems.Online
{
    /// <summary>
    /// Sends and reads messages between users of one platform. Callers lock on the lockers.
    /// </summary>
    public interface IMessagingManager
    {
        object MessageSendLocker { get; }
        object MessageRecvLocker { get; }
        PlatformID PlatformHandled { get; }
        uint ReadMessage(out UserInfo userInfo, out byte[] data, out uint size);
        uint SendMessage(UserInfo userInfo, byte[] data, uint size);
    }
}
