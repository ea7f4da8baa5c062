/*
 * Resolves a Steam peer's network endpoint for a named connection code by exchanging small request
 * and reply packets over Steam P2P. GetConnection sends a REQUEST carrying the code and parks the
 * task in _waitingConnections. The peer's InfoCheck poll reads that request, looks the code up in
 * its own port table and answers with a RETURN holding the port and, when it has one, its first
 * IPv4 address. Back on this side, InfoCheck hands the reply to CheckEndPoint, which completes or
 * fails every parked task for that user and code. All sends and reads share one fixed 68-byte
 * buffer with a single stream, reader and writer, so every use of it is serialized under
 * _messageLocker.
 */
using CS.Platform.Systems;
using CS.Platform.Systems.Online;
using CS.Platform.Systems.User;
using CS.Platform.Utils;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PlatformID = CS.Platform.Systems.PlatformID;

namespace CS.Platform.Steam
{
    public class Connections : IConnectionsManager
    {
        /// <summary>
        /// Kept in fields so the finalizer can dispose both registrations.
        /// </summary>
        protected Callback<P2PSessionRequest_t> _callbackOnP2PSessionRequest;
        protected Callback<P2PSessionConnectFail_t> _callbackOnP2PSessionConnectFail;

        /// <summary>
        /// First byte of every packet; InfoCheck picks the handler from it.
        /// </summary>
        private const byte REQUEST = 0;
        private const byte RETURN = 1;

        /// <summary>
        /// _messageLocker guards the shared buffer, stream, reader and writer; _waitingLock guards
        /// _waitingConnections. When both are held, _messageLocker is taken first, both in
        /// GetConnection and in InfoCheck through ReadReturn into CheckEndPoint, so the lock order
        /// stays consistent.
        /// </summary>
        private object _messageLocker = new object();
        private object _endPointLocker = new object();

        private Dictionary<UserInfo, EndPoint> _endpoints = new Dictionary<UserInfo, EndPoint>();
        /// <summary>
        /// Maps connection codes to local ports; a port of 0 is treated as not set, both by
        /// GetLocalPort and by the reply path, which then sends no address.
        /// </summary>
        private IDictionary<string, int> _portCodes;

        private object _waitingLock = new object();
        /// <summary>
        /// Tasks waiting for a RETURN: Result1 is the peer, Result2 the code, and Result3 receives
        /// the endpoint.
        /// </summary>
        private List<TaskResult<UserInfo, string, EndPoint>> _waitingConnections = new List<TaskResult<UserInfo, string, EndPoint>>();

        private int _channelID;
        private byte[] _rawArray;//Important for channels, should be as big as the packet we expect to recieve
        private MemoryStream _messageStream;
        private BinaryReader _messageReader;
        private BinaryWriter _messageWriter;


        public Connections(IDictionary<string, int> portCodes, int channelID = 1)
        {
            _portCodes = portCodes;
            _channelID = channelID;
            _callbackOnP2PSessionRequest = Callback<P2PSessionRequest_t>.Create(OnP2PSessionRequest);
            _callbackOnP2PSessionConnectFail = Callback<P2PSessionConnectFail_t>.Create(OnP2PSessionConnectFail);

            // 8+8+8+44 gives 68 bytes. The MemoryStream wraps this array without growing, so no
            // message longer than 68 bytes can be written. For example, a RETURN for code "game"
            // with an IPv4 address takes 1 flag + 5 string + 4 port + 1 length + 4 address = 15
            // bytes.
            _rawArray = new byte[8 + 8 + 8 + 44];
            _messageStream = new MemoryStream(_rawArray);
            _messageReader = new BinaryReader(_messageStream);
            _messageWriter = new BinaryWriter(_messageStream);
            // Registers InfoCheck as a polling update; the finalizer removes it.
            Core.AddOffThreadUpdate(InfoCheck);
        }

        ~Connections()
        {
            Core.RemoveOffThreadUpdate(InfoCheck);
            _callbackOnP2PSessionRequest?.Dispose();
            _callbackOnP2PSessionConnectFail?.Dispose();
            _callbackOnP2PSessionRequest = null;
            _callbackOnP2PSessionConnectFail = null;
        }

        /// <summary>
        /// Accepts every incoming session request without checking the remote user, which lets
        /// peers deliver REQUEST packets on the channel.
        /// </summary>
        protected void OnP2PSessionRequest(P2PSessionRequest_t message)
        {
            Debug.LogErro("[STEAM:CONNECTIONS] OnP2PSessionRequest: Requested from | User: {0}", message.m_steamIDRemote);
            SteamNetworking.AcceptP2PSessionWithUser(message.m_steamIDRemote);
        }
        protected void OnP2PSessionConnectFail(P2PSessionConnectFail_t message)
        {
            Debug.LogErro("[STEAM:CONNECTIONS] OnP2PSessionConnectFail: Failed | User: {0} | Error: {1}", message.m_steamIDRemote, message.m_eP2PSessionError);
        }

        /// <summary>
        /// Reads at most one packet per call on _channelID and dispatches on its first byte: a
        /// REQUEST gets an immediate RETURN reply, and a RETURN resolves the matching waiting
        /// tasks.
        /// </summary>
        private void InfoCheck()
        {
            // Overwritten by IsP2PPacketAvailable with the size of the pending packet.
            uint pSize = 65535;
            if (SteamNetworking.IsP2PPacketAvailable(out pSize, _channelID))
            {
                lock (_messageLocker)
                {
                    try
                    {
                        // Rewinds so the reader starts at the flag byte, since ReadP2PPacket fills
                        // the array from index 0.
                        _messageStream.Position = 0;
                        uint bytesRead = 0;
                        CSteamID pSteamIDRemote;
                        if (SteamNetworking.ReadP2PPacket(_rawArray, (uint)_rawArray.Length, out bytesRead, out pSteamIDRemote, _channelID))
                        {
                            UserInfo userInfo = new UserInfo(PlatformID.Steam, (OnlineID)pSteamIDRemote.m_SteamID);

                            // The adjusted size only feeds the log lines; it does not limit how
                            // much the reader consumes.
                            if (bytesRead != pSize)
                            {
                                Debug.LogWarn("[STEAM:CONNECTIONS] InfoCheck: Size change | User: {0} | Size: {1} vs {2} | Channel: {3}", pSteamIDRemote, pSize, bytesRead, _channelID);
                                pSize = Math.Min(bytesRead, pSize);
                            }
                            else
                                Debug.LogInfo("[STEAM:CONNECTIONS] InfoCheck: ReadP2PPacket | User: {0} | Size: {1} | Channel: {2}", pSteamIDRemote, pSize, _channelID);

                            Byte flag = _messageReader.ReadByte();
                            switch (flag)
                            {
                                case REQUEST:
                                    ReadRequest(userInfo);
                                    break;
                                case RETURN:
                                    ReadReturn(userInfo);
                                    break;
                                default:
                                    Debug.LogWarn("[STEAM:CONNECTIONS] InfoCheck: Failed unknown flag | User: {0} | Size: {1} | Flag: {2}", pSteamIDRemote, pSize, flag);
                                    break;
                            }
                        }
                        else
                            Debug.LogWarn("[STEAM:CONNECTIONS] InfoCheck: Failed ReadP2PPacket | User: {0} | Size: {1} | Channel: {2}", pSteamIDRemote, pSize, _channelID);
                    }
                    catch (Exception e)
                    {
                        // Errors such as a packet ending before the reader finishes are logged
                        // here instead of propagating out of InfoCheck.
                        Debug.LogExce("[STEAM:CONNECTIONS] InfoCheck | ", e, " | Size: {0} | Channel: {1}", pSize, _channelID);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the flag and the length-prefixed code at the start of the buffer, then sends
        /// exactly the bytes written, using _messageStream.Position as the length. Callers must
        /// hold _messageLocker. If the send fails, the task is failed here, and returning false
        /// keeps it out of the waiting list.
        /// </summary>
        private bool SendRequest(TaskResult<UserInfo, string, EndPoint> task)
        {
            _messageStream.Position = 0;
            _messageWriter.Write(REQUEST);
            _messageWriter.Write(task.Result2);

            if (SteamNetworking.SendP2PPacket(new CSteamID((ulong)task.Result1.OnlineID), _rawArray, (uint)_messageStream.Position, EP2PSend.k_EP2PSendReliableWithBuffering, _channelID))
            {
                Debug.LogInfo("[STEAM:CONNECTIONS] SendRequest: Sent SendP2PPacket | User: {0} | Size: {1} | Channel: {2}", task.Result1, _messageStream.Position, _channelID);
                return true;
            }
            else
            {
                Debug.LogErro("[STEAM:CONNECTIONS] SendRequest: Failed SendP2PPacket | User: {0} | Size: {1} | Channel: {2}", task.Result1, _messageStream.Position, _channelID);
                task.Fail(4294967288);
                return false;
            }
        }

        /// <summary>
        /// Replies -1 for a code missing from this side's table, otherwise the mapped port, which
        /// may be 0.
        /// </summary>
        private void ReadRequest(UserInfo userInfo)
        {
            int port = -1;
            string code = _messageReader.ReadString();
            if (_portCodes.ContainsKey(code))
                port = _portCodes[code];
            else
                port = -1;

            SendReturn(userInfo, code, port);
        }

        /// <summary>
        /// Reply layout is the flag, the code and an Int32 port. A length byte and the address
        /// bytes follow only when the port is positive and an IPv4 address was found. A positive
        /// port with no address becomes -2, so the receiver never expects address bytes that are
        /// absent.
        /// </summary>
        private void SendReturn(UserInfo userInfo, string code, int port)
        {
            IPAddress ipAddress = null;

            _messageStream.Position = 0;
            _messageWriter.Write(RETURN);
            _messageWriter.Write(code);

            if (0 < port)
            {
                ipAddress = GetIP4Address();
                if (ipAddress == null)
                    port = -2;
            }

            _messageWriter.Write(port);
            if (ipAddress != null)
            {
                byte[] bytes = ipAddress.GetAddressBytes();
                _messageWriter.Write((byte)bytes.Length);
                _messageWriter.Write(bytes);
            }

            if (SteamNetworking.SendP2PPacket(new CSteamID((ulong)userInfo.OnlineID), _rawArray, (uint)_messageStream.Position, EP2PSend.k_EP2PSendReliableWithBuffering, _channelID))
                Debug.LogInfo("[STEAM:CONNECTIONS] SendReturn: Sent SendP2PPacket | User: {0} | Size: {1} | Channel: {2}", userInfo, _messageStream.Position, _channelID);
            else
                Debug.LogErro("[STEAM:CONNECTIONS] SendReturn: Failed SendP2PPacket | User: {0} | Size: {1} | Channel: {2}", userInfo, _messageStream.Position, _channelID);
        }

        /// <summary>
        /// Returns the first IPv4 entry from a DNS lookup of the local host name, skipping other
        /// address families; returns null if there is none.
        /// </summary>
        private IPAddress GetIP4Address()
        {
            IPAddress[] ipAddresses = Dns.GetHostAddresses(Dns.GetHostName());

            if (ipAddresses != null)
                for (int i = 0; i < ipAddresses.Length; i++)
                {
                    if (ipAddresses[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ipAddresses[i];
                    }
                }

            return null;
        }

        /// <summary>
        /// Mirrors SendReturn: address bytes are read only for a positive port. A port of 0, -1 or
        /// -2 leaves endPoint null, so the task fails with 4294901758 when the port was 0 and with
        /// 4294967292 otherwise.
        /// </summary>
        private void ReadReturn(UserInfo userInfo)
        {
            string code = _messageReader.ReadString();
            int port = _messageReader.ReadInt32();
            IPEndPoint endPoint = null;

            if (0 < port)
            {
                byte numOfIPBytes = _messageReader.ReadByte();
                IPAddress ip = new IPAddress(_messageReader.ReadBytes(numOfIPBytes));
                endPoint = new IPEndPoint(ip, port);
            }

            CheckEndPoint(userInfo, code, endPoint, port == 0 ? 4294901758u : 4294967292u);
        }
        /// <summary>
        /// Every waiting task matching both user and code gets the endpoint and is completed, or is
        /// failed with failReason when the endpoint is null, and is then removed. When nothing
        /// matches, nothing happens.
        /// </summary>
        public void CheckEndPoint(UserInfo user, string code, EndPoint endPoint, uint failReason = 4294967292u)
        {
            lock (_waitingLock)//For task completion and locking _waitingConnections
            {
                for (int i = 0; i < _waitingConnections.Count; i++)
                    if (_waitingConnections[i].Result1 == user && _waitingConnections[i].Result2 == code)
                    {
                        _waitingConnections[i].Result3 = endPoint;
                        if (endPoint != null)
                            _waitingConnections[i].Complete(0);
                        else
                            _waitingConnections[i].Fail(failReason);

                        _waitingConnections.RemoveAt(i);

                        // Steps back after RemoveAt so the element shifted into slot i is still
                        // checked.
                        i--;
                    }
            }
        }
        public ConnectionStatus ConnectionStatus(UserInfo user, string code)
        {
            return CS.Platform.Systems.Online.ConnectionStatus.Unknown;
        }

        public uint DestroyConnection(UserInfo user, string code)
        {
            // Passing a null endpoint fails and drops any waiting task for this user and code.
            CheckEndPoint(user, code, null, 4294901759u);
            return ErroCode.Ok;
        }

        /// <summary>
        /// Fails the task at once for an invalid or non-Steam user, or for a code unknown locally.
        /// The peer's table must also contain the code for its reply to carry a port.
        /// </summary>
        public void GetConnection(UserInfo user, string code, TaskResult<UserInfo, string, EndPoint> taskResult)
        {
            if (!user.IsValid() || user.PlatformID != PlatformID.Steam)
            {
                Debug.LogErro("[STEAM:CONNECTIONS] GetConnection: Invalid user | User: {0} | Code: {1}", user, code);
                taskResult.Fail(4294967291u);
                return;
            }
            if (!_portCodes.ContainsKey(code))
            {
                Debug.LogErro("[STEAM:CONNECTIONS] GetConnection: Invalid connection code | User: {0} | Code: {1}", user, code);
                taskResult.Fail(4294967291u);
                return;
            }

            // Holding _messageLocker through both the send and the Add means InfoCheck cannot
            // process the RETURN before the task is in the list. It also protects the shared
            // buffer that SendRequest writes into.
            lock (_messageLocker) //For sending
            lock (_waitingLock)
                {
                    // The same task object may not wait twice; it is failed instead of being
                    // queued again.
                    if (_waitingConnections.Contains(taskResult))//If already contained...
                    {
                        Debug.LogErro("[STEAM:CONNECTIONS] GetConnection: Task already active | User: {0} | Code: {1}", user, code);
                        taskResult.Fail(4294967291u);
                        return;
                    }
                    else if (SendRequest(taskResult))
                        _waitingConnections.Add(taskResult);
                }
        }

        /// <summary>
        /// Reports this side's own port for a code without any network traffic. A port of 0 fails
        /// as not set, and an unknown code fails with a different reason.
        /// </summary>
        public void GetLocalPort(string code, TaskResult<string, int> taskResult)
        {
            if (_portCodes.ContainsKey(code))
            {
                taskResult.Result2 = _portCodes[code];
                if (taskResult.Result2 == 0)
                {
                    Debug.LogWarn("[STEAM:CONNECTIONS] GetLocalPort: Port not set | Code: {0} | Port: {1}", code, taskResult.Result2);
                    taskResult.Fail(4294901758u);
                }
                else
                {
                    Debug.LogInfo("[STEAM:CONNECTIONS] GetLocalPort: Got | Code: {0} | Port: {1}", code, taskResult.Result2);
                    taskResult.Complete(ErroCode.Ok);
                }
            }
            else
            {
                Debug.LogErro("[STEAM:CONNECTIONS] GetLocalPort: Invalid code | Code: {0}", code);
                taskResult.Fail(4294967292u);
            }
        }
    }
}
