using System.Net;
using CS.Platform.Systems.User;

namespace CS.Platform.Systems.Online
{
    /// <summary>
    /// Finds the network end point that another user offers under a connection code.
    /// </summary>
    public interface IConnectionsManager
    {
        ConnectionStatus ConnectionStatus(UserInfo user, string code);
        uint DestroyConnection(UserInfo user, string code);
        void GetConnection(UserInfo user, string code, TaskResult<UserInfo, string, EndPoint> taskResult);
        void GetLocalPort(string code, TaskResult<string, int> taskResult);
        void CheckEndPoint(UserInfo user, string code, EndPoint endPoint, uint failReason);
    }
}
