/*
 * Connection states an IConnectionsManager reports; only Unknown is defined.
 */
namespace CS.Platform.Systems.Online
{
    public enum ConnectionStatus
    {
        Unknown,
    }
}
