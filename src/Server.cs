/*
 * Runs a game account server on Unity's low-level NetworkTransport, accepting UDP clients on one
 * host and WebSocket clients on another, and answers binary requests about login, friends, coins,
 * leaderboards and feedback. Update drains transport events each frame and hands every data
 * message in the shared receive buffer to ExecuteRequest, which dispatches on the first byte and
 * builds replies in one shared send buffer. A connection must pass the version check before any
 * other request is served. Sign-in state lives in three static maps: Listeners by user id,
 * OnlineUsers by host and connection, and a sorted list of checked connections per host. Logined
 * and Logout keep Listeners and OnlineUsers in step and tell online friends about presence
 * changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Networking.Types;
using Debug = UnityEngine.Debug;

public class Server : MonoBehaviour
{
    /// <summary>
    /// Build version that clients must echo in a CheckVersion request before the server answers
    /// anything else; it is serialized so it keeps its value in the scene.
    /// </summary>
    [SerializeField] private int _version;

    /// <summary>
    /// Transport host id for the UDP socket opened in Awake; it keys OnlineUsers and
    /// CheckedConnections.
    /// </summary>
    public static int Host { get; private set; }
    /// <summary>
    /// Transport host id for the WebSocket socket; both host ids get their own entries in the
    /// per-host maps.
    /// </summary>
    public static int WebHost { get; private set; }
    /// <summary>
    /// Set last in Awake, so Update never calls Receive before the transport and the per-host maps
    /// exist.
    /// </summary>
    public static bool IsInitilized { get; private set; }
    /// <summary>
    /// Channel id returned by AddChannel; most replies use this channel.
    /// </summary>
    public static byte ReliableChannel { get; private set; }
    /// <summary>
    /// Fragmented channel id, used for replies that may be larger than one fragment, such as user
    /// search results.
    /// </summary>
    public static byte ReliableFragmentedChannel { get; private set; }

    /// <summary>
    /// Receive buffer shared by every message. Handlers must read their fields before the next
    /// Receive overwrites it, so each async path reads everything it needs before its first await
    /// or callback.
    /// </summary>
    static byte[] buffer = new byte[65535];
    /// <summary>
    /// Single outgoing buffer reused by every reply and broadcast. Each writer starts again at
    /// offset 0 and passes its own byte count to Send, so bytes left over from a longer earlier
    /// message are never sent.
    /// </summary>
    static byte[] sendBuffer = new byte[65535];

    /// <summary>
    /// Signed-in users by id: host id, connection id and the server name the client last reported
    /// through ChangeServer, which starts empty.
    /// </summary>
    public static Dictionary<long, (int, int, string)> Listeners = new Dictionary<long, (int, int, string)>();
    /// <summary>
    /// Per host, connection id to signed-in user id; the reverse of Listeners, and both are updated
    /// together by Logined and Logout.
    /// </summary>
    public static Dictionary<int, Dictionary<int, long>> OnlineUsers = new Dictionary<int, Dictionary<int, long>>();
    /// <summary>
    /// Per host, connection ids that passed the version check, kept in ascending order so
    /// CheckConnection can binary search them.
    /// </summary>
    public static Dictionary<int, List<int>> CheckedConnections = new Dictionary<int, List<int>>();
    /// <summary>
    /// Base URL of the IP lookup service; the client address is appended and the JSON reply gives
    /// the country code for new guest accounts.
    /// </summary>
    public static string IpLookupAddress = "https://ipwhois.app/json/";

    #region MonoBehaviour

    /// <summary>
    /// Editor context-menu action that rolls a new random version, so clients built with the old
    /// value fail the version check.
    /// </summary>
    [ContextMenu("Change Version")]
    public void ChangeVersion()
    {
        // Unity's int Range excludes the maximum, so int.MaxValue itself is never chosen.
        _version = Random.Range(int.MinValue, int.MaxValue);
    }
    void Awake()
    {
        Application.targetFrameRate = 60;
        // The transport must be initialised before any channel or host is created below.
        NetworkTransport.Init(new GlobalConfig());

        var config = new ConnectionConfig();
        // Sets the fragment size in bytes used by the fragmented channel to split large messages.
        config.FragmentSize = 900;
        // AddChannel returns the channel's index within this config; the same config serves both
        // hosts, so the ids match on each.
        ReliableChannel = config.AddChannel(QosType.Reliable);
        ReliableFragmentedChannel = config.AddChannel(QosType.ReliableFragmented);

        // TLS settings are applied only when all three files are present in the working directory;
        // otherwise the hosts start without them.
        if (File.Exists("certificate.crt") && File.Exists("ca_bundle.crt") && File.Exists("private.key"))
        {
            config.SSLCertFilePath = "certificate.crt";
            config.SSLCAFilePath = "ca_bundle.crt";
            config.SSLPrivateKeyFilePath = "private.key";
        }

        // Allows up to 1000 simultaneous connections per host.
        var topology = new HostTopology(config, 1000);

        // Binds UDP port 8565 on every interface; the WebSocket host on the next line uses port
        // 8566.
        Host = NetworkTransport.AddHost(topology, 8565, "0.0.0.0");
        WebHost = NetworkTransport.AddWebsocketHost(topology, 8566, "0.0.0.0");

        // Creates the per-host maps here, so later indexing by a host id from Receive finds an
        // entry instead of throwing.
        OnlineUsers.Add(Host, new Dictionary<int, long>());
        OnlineUsers.Add(WebHost, new Dictionary<int, long>());
        CheckedConnections.Add(Host, new List<int>());
        CheckedConnections.Add(WebHost, new List<int>());

        IsInitilized = true;
    }
    /// <summary>
    /// Drains every pending transport event each frame; the loop ends when Receive reports Nothing.
    /// </summary>
    void Update()
    {
        if (!IsInitilized)
            return;

        int host, connection, channel, dataSize;
        NetworkEventType type;
        byte error;

        do
        {
            // Fills the shared buffer with up to 65535 bytes; dataSize is not checked, so handlers
            // read fixed offsets from whatever the buffer holds.
            type = NetworkTransport.Receive(out host, out connection, out channel, buffer, buffer.Length, out dataSize, out error);

            switch (type)
            {
                case NetworkEventType.Nothing:
                    {
                        // Returns instead of breaking, which also ends the do-while for this
                        // frame.
                        return;
                    }
                case NetworkEventType.DataEvent:
                    {
                        // Heartbeat messages only keep the connection alive and are dropped
                        // without any reply.
                        if (buffer[0] != (byte)ReceiveMessageType.Heartbeat)
                        {
                            // Leaderboard requests are not logged, presumably because clients send
                            // them often.
                            if(buffer[0] != (byte)ReceiveMessageType.GetLeaderboard)
                            {
                                Debug.Log($"Data: {(ReceiveMessageType)buffer[0]}");
                            }

                            // ExecuteRequest is async void and is not awaited; it runs
                            // synchronously up to its first await, so it reads the buffer before
                            // the next Receive here.
                            ExecuteRequest((ReceiveMessageType)buffer[0], host, connection);
                        }
                        break;
                    }
                case NetworkEventType.ConnectEvent:
                    {
                        Debug.Log($"Listener Connected {connection}");
                        break;
                    }
                case NetworkEventType.DisconnectEvent:
                    {
                        Debug.Log("Disconnected");
                        // On disconnect the connection's signed-in user is logged out, which tells
                        // friends and clears both sign-in maps.
                        Dictionary<int, long> onlineUsers = OnlineUsers[host];

                        if (onlineUsers.ContainsKey(connection))
                            Logout(onlineUsers[connection]);

                        List<int> checkedUsers = CheckedConnections[host];

                        // Removing the connection keeps the list sorted, and a reused connection
                        // id must pass the version check again.
                        if (checkedUsers.Contains(connection))
                            checkedUsers.Remove(connection);

                        break;
                    }
            }
        }
        while (type != NetworkEventType.Nothing);
    }

    #endregion
    #region Channel Request

    /// <summary>
    /// Dispatches one request by its first byte. Only CheckVersion is served for an unchecked
    /// connection; every other type is dropped silently until the connection is in
    /// CheckedConnections. Replies go back to the same host and connection unless a handler targets
    /// another user through Listeners.
    /// </summary>
    public async void ExecuteRequest(ReceiveMessageType msgType, int host, int connection)
    {
        if (msgType == ReceiveMessageType.CheckVersion)
        {
            // Request layout: [type][int32 version at offset 1], in the machine's native byte
            // order as used by BitConverter.
            int version = System.BitConverter.ToInt32(buffer, 1);

            sendBuffer[0] = (byte)SendMessageType.SetVersionResponse;

            if (version == _version)
            {
                // Only a matching version adds the connection to the sorted checked list; a
                // mismatch gets a false reply and stays unchecked.
                AddCheckedConnection(host, connection);
                sendBuffer[1] = System.Convert.ToByte(true);
            }
            else
            {
                sendBuffer[1] = System.Convert.ToByte(false);
            }

            // Reply is two bytes: response type, then 1 for a match and 0 for a mismatch.
            Send(sendBuffer, 2, host, connection, Server.ReliableChannel);
            return;
        }

        //If No Check
        if (!CheckConnection(host, connection))
            return;

        switch (msgType)
        {
            case ReceiveMessageType.Login:
                {
                    // Fetches the peer address here, before any await, so the guest branch can
                    // look up its country.
                    NetworkTransport.GetConnectionInfo(host, connection, out string ip,
                        out int port, out NetworkID network, out NodeID dstNode, out byte nError);

                    // Login layout starts [type][provider byte at offset 1]; the provider decides
                    // how the remaining bytes are read.
                    ProviderType provider = (ProviderType)buffer[1];

                    switch (provider)
                    {
                        case ProviderType.Auto:
                            Debug.Log("Auto Login");

                            // Auto login layout: int64 user id at 2, int32 password length at 10,
                            // UTF-8 password from 14. For example, a 5-byte password fills offsets
                            // 14 to 18.
                            long userid = System.BitConverter.ToInt64(buffer, 2);
                            int passwordLength = System.BitConverter.ToInt32(buffer, 10);
                            string password = Encoding.UTF8.GetString(buffer, 14, passwordLength);
                            Debug.Log($"{userid}");
                            var userData = UsersDatabase.Login(userid, password);

                            if (userData != null)
                            {
                                // Logined runs before the reply is built because it also writes
                                // sendBuffer, to broadcast presence to friends; building the reply
                                // first would be overwritten.
                                Logined(userData, host, connection);

                                int index = 0;
                                sendBuffer[index++] = (byte)SendMessageType.Login;
                                index = CopyBuffer(userData.Serialize(), sendBuffer, index);
                                Send(sendBuffer, index, host, connection, ReliableChannel);
                            }
                            else
                            {
                                // A failed auto login gets a two-byte error reply: error message
                                // type and the InvalidCredentials code.
                                sendBuffer[0] = (byte)SendMessageType.SendErrorMessage;
                                sendBuffer[1] = (byte)SignError.InvalidCredentials;
                                Send(sendBuffer, 2, host, connection, ReliableChannel);
                            }

                            break;
                        case ProviderType.Guest:
                            Debug.Log("Guest Login");

                            UserData user = new UserData();
                            // A guest account gets a generated password and nickname, so the
                            // client needs no input to start playing.
                            string password_2 = $"p_{UsersDatabase.GenerateCode(20)}";
                            string nickname = $"Guest_{UsersDatabase.GenerateCode(8)}";
                            // Suspends here until the IP lookup returns, so nothing after this
                            // line reads the shared receive buffer.
                            var response = await RequestAsync(IpLookupAddress + ip);
                            var ipInfo = JsonUtility.FromJson<IP_Info>(response);
                            // If the lookup's country code is not a CountryCode name, TryParse
                            // fails and leaves countryCode at the enum's default value.
                            System.Enum.TryParse(ipInfo.country_code, out CountryCode countryCode);

                            user.Init(UsersDatabase.GenerateID, ProviderType.Guest, "guest", password_2, nickname, countryCode);
                            // The new guest is stored before Logined, so Logout and friend lookups
                            // can later find it by id.
                            UsersDatabase.AddUser(user);
                            Debug.Log(user);

                            Logined(user, host, connection);

                            int index_2 = 0;
                            sendBuffer[index_2++] = (byte)SendMessageType.Login;
                            index_2 = CopyBuffer(user.Serialize(), sendBuffer, index_2);
                            Send(sendBuffer, index_2, host, connection, ReliableChannel);
                            break;
                        case ProviderType.Login:
                            Debug.Log("Login");

                            // Login by name and password works only on a connection that already
                            // has a signed-in account, such as a guest; otherwise nothing is sent
                            // back.
                            var onlineUsers = OnlineUsers[host];

                            if (onlineUsers.ContainsKey(connection))
                            {
                                int index_3 = 2;
                                int size_3;

                                // The current account id is kept so a guest account can be
                                // discarded after switching to the named one.
                                long previousId = onlineUsers[connection];

                                // Layout after the provider byte: int32 login length, login bytes,
                                // int32 password length, password bytes, with each string starting
                                // where the previous field ends.
                                size_3 = System.BitConverter.ToInt32(buffer, index_3);
                                index_3 += 4;
                                string login_1 = Encoding.UTF8.GetString(buffer, index_3, size_3);
                                index_3 += size_3;

                                size_3 = System.BitConverter.ToInt32(buffer, index_3);
                                index_3 += 4;
                                string password_3 = Encoding.UTF8.GetString(buffer, index_3, size_3);
                                index_3 += size_3;

                                UserData userData_2 = UsersDatabase.Login(login_1, password_3);

                                if (userData_2 != null)
                                {
                                    // Logined logs out the current account on this connection and
                                    // any other session of the target account before binding this
                                    // connection to it.
                                    Logined(userData_2, host, connection);

                                    index_3 = 0;
                                    sendBuffer[index_3++] = (byte)SendMessageType.Login;
                                    index_3 = CopyBuffer(userData_2.Serialize(), sendBuffer, index_3);
                                    Send(sendBuffer, index_3, host, connection, ReliableChannel);

                                    var previousUser = UsersDatabase.FindUser(previousId);

                                    // Only a guest account is deleted after the switch; a previous
                                    // non-guest account stays in the database.
                                    if (previousUser.Provider == ProviderType.Guest)
                                        UsersDatabase.RemoveUser(previousId);
                                }
                                else
                                {
                                    sendBuffer[0] = (byte)SendMessageType.SendErrorMessage;
                                    // A failed named login is answered with the InvalidProvider
                                    // error code.
                                    sendBuffer[1] = (byte)SignError.InvalidProvider;
                                    Send(sendBuffer, 2, host, connection, ReliableChannel);
                                }
                            }

                            break;
                        case ProviderType.Register:
                            Debug.Log("Register");

                            // Register layout: int64 user id at 2, then nickname, login and
                            // password, each as an int32 length followed by UTF-8 bytes.
                            int index_4 = 2;
                            int size_4;

                            long userid_3 = System.BitConverter.ToInt64(buffer, index_4);
                            index_4 += 8;

                            UserData user_2 = UsersDatabase.FindUser(userid_3);

                            // Registration upgrades the account already signed in on this
                            // connection in place; an id belonging to another connection is
                            // ignored with no reply.
                            if (user_2 != null && IsSignedIn(host, connection, userid_3))
                            {
                                size_4 = System.BitConverter.ToInt32(buffer, index_4);
                                index_4 += 4;
                                string nickname_2 = Encoding.UTF8.GetString(buffer, index_4, size_4);
                                index_4 += size_4;

                                size_4 = System.BitConverter.ToInt32(buffer, index_4);
                                index_4 += 4;
                                string login_2 = Encoding.UTF8.GetString(buffer, index_4, size_4);
                                index_4 += size_4;

                                size_4 = System.BitConverter.ToInt32(buffer, index_4);
                                index_4 += 4;
                                string password_4 = Encoding.UTF8.GetString(buffer, index_4, size_4);
                                index_4 += size_4;

                                // A false result from CheckLogin is answered with the UsedLogin
                                // error instead of changing the account.
                                if (UsersDatabase.CheckLogin(login_2))
                                {
                                    Logined(user_2, host, connection);

                                    // The same account id keeps its data and is switched to the
                                    // Login provider with the new credentials, then saved by
                                    // UpdateUser.
                                    user_2.Provider = ProviderType.Login;
                                    user_2.Nickname = nickname_2;
                                    user_2.Login = login_2;
                                    user_2.Password = password_4;
                                    Debug.Log(user_2);

                                    UsersDatabase.UpdateUser(user_2);

                                    index_4 = 0;
                                    sendBuffer[index_4++] = (byte)SendMessageType.Login;
                                    index_4 = CopyBuffer(user_2.Serialize(), sendBuffer, index_4);
                                    Send(sendBuffer, index_4, host, connection, ReliableChannel);
                                }
                                else
                                {
                                    sendBuffer[0] = (byte)SendMessageType.SendErrorMessage;
                                    sendBuffer[1] = (byte)SignError.UsedLogin;
                                    Send(sendBuffer, 2, host, connection, ReliableChannel);
                                }
                            }
                            break;
                        case ProviderType.Facebook:
                            {
                                Debug.Log("Facebook");
                                // Facebook sign-in also requires an account already signed in on
                                // this connection, which is either replaced or converted.
                                var onlineUsers_2 = OnlineUsers[host];

                                if (onlineUsers_2.ContainsKey(connection))
                                {
                                    int index_5 = 2;
                                    int size_5;

                                    long previousId = onlineUsers_2[connection];

                                    // Layout: int32 token length at 2, then the UTF-8 access
                                    // token.
                                    size_5 = System.BitConverter.ToInt32(buffer, index_5);
                                    index_5 += 4;
                                    string accessToken = Encoding.UTF8.GetString(buffer, index_5, size_5);
                                    index_5 += size_5;

                                    // The lookup reports back through a callback, which may run
                                    // later; it uses only the captured ids and token, never the
                                    // receive buffer.
                                    SignApi.Facebook.GetUserData(accessToken, (userResponse, signError) =>
                                    {
                                        // A failed token lookup is dropped without any reply to
                                        // the client.
                                        if (signError != null)
                                            return;

                                        // Facebook accounts are keyed by the login "fb" plus the
                                        // id the lookup returns; the same login finds the account
                                        // on a later sign-in.
                                        string login = $"fb{userResponse.id}";
                                        UserData user_3 = UsersDatabase.AlternateLogin(login);

                                        // An existing account for this Facebook id replaces the
                                        // current one on the connection, and a previous guest
                                        // account is removed.
                                        if (user_3 != null)
                                        {
                                            Logined(user_3, host, connection);

                                            index_5 = 0;
                                            sendBuffer[index_5++] = (byte)SendMessageType.Login;
                                            index_5 = CopyBuffer(user_3.Serialize(), sendBuffer, index_5);
                                            Send(sendBuffer, index_5, host, connection, ReliableChannel);

                                            var previousUser = UsersDatabase.FindUser(previousId);

                                            if (previousUser.Provider == ProviderType.Guest)
                                                UsersDatabase.RemoveUser(previousId);
                                        }
                                        else
                                        {
                                            // With no existing account, the current account is
                                            // converted in place: provider, login, a random
                                            // 12-character password and the first name as
                                            // nickname.
                                            user_3 = UsersDatabase.FindUser(previousId);
                                            if (user_3 != null)
                                            {
                                                user_3.Provider = ProviderType.Facebook;
                                                user_3.Login = login;
                                                user_3.Password = GenerateCode();
                                                user_3.Nickname = userResponse.first_name;
                                                UsersDatabase.UpdateUser(user_3);

                                                index_5 = 0;
                                                sendBuffer[index_5++] = (byte)SendMessageType.Login;
                                                index_5 = CopyBuffer(user_3.Serialize(), sendBuffer, index_5);
                                                Send(sendBuffer, index_5, host, connection, ReliableChannel);
                                            }
                                        }
                                    });
                                }
                                break;
                            }
                        case ProviderType.Google:
                            {
                                Debug.Log("Google");
                                // Mirrors the Facebook branch with an ID token, the "google" login
                                // prefix and the given name as nickname.
                                Dictionary<int, long> onlineUsers_2 = OnlineUsers[host];

                                if (onlineUsers_2.ContainsKey(connection))
                                {
                                    int index_5 = 2;
                                    int size_5;

                                    long previousId = onlineUsers_2[connection];

                                    size_5 = System.BitConverter.ToInt32(buffer, index_5);
                                    index_5 += 4;
                                    string idToken = Encoding.UTF8.GetString(buffer, index_5, size_5);
                                    index_5 += size_5;

                                    // The callback runs with the same captured host and
                                    // connection, so its reply reaches the client that sent the
                                    // token.
                                    SignApi.Google.GetUserData(idToken, (userResponse, signError) =>
                                    {
                                        if (signError != null)
                                            return;

                                        string login = $"google{userResponse.id}";
                                        UserData user_3 = UsersDatabase.AlternateLogin(login);

                                        if (user_3 != null)
                                        {
                                            Logined(user_3, host, connection);

                                            index_5 = 0;
                                            sendBuffer[index_5++] = (byte)SendMessageType.Login;
                                            index_5 = CopyBuffer(user_3.Serialize(), sendBuffer, index_5);
                                            Send(sendBuffer, index_5, host, connection, ReliableChannel);

                                            var previousUser = UsersDatabase.FindUser(previousId);

                                            if (previousUser.Provider == ProviderType.Guest)
                                                UsersDatabase.RemoveUser(previousId);
                                        }
                                        else
                                        {
                                            user_3 = UsersDatabase.FindUser(previousId);
                                            if (user_3 != null)
                                            {
                                                user_3.Provider = ProviderType.Google;
                                                user_3.Login = login;
                                                user_3.Password = GenerateCode();
                                                user_3.Nickname = userResponse.given_name;
                                                UsersDatabase.UpdateUser(user_3);

                                                index_5 = 0;
                                                sendBuffer[index_5++] = (byte)SendMessageType.Login;
                                                index_5 = CopyBuffer(user_3.Serialize(), sendBuffer, index_5);
                                                Send(sendBuffer, index_5, host, connection, ReliableChannel);
                                            }
                                        }
                                    });
                                }
                                break;
                            }
                        default:
                            break;
                    }

                    break;
                }
            case ReceiveMessageType.GetFreeCoin:
                {
                    Debug.Log("Get Free Coins");
                    // Layout: int64 user id at offset 1; the id must be the one signed in on this
                    // connection.
                    long userid = System.BitConverter.ToInt64(buffer, 1);
                    Debug.Log(userid);
                    UserData user = UsersDatabase.FindUser(userid);
                    Debug.Log(user);
                    if (user != null && IsSignedIn(host, connection, userid))
                    {
                        int index = 0;
                        sendBuffer[index++] = (byte)SendMessageType.GetFreeCoinResponse;
                        // Minutes since the last claim are rounded to the nearest whole number; 61
                        // minutes passes the check below and 60 does not.
                        int minutes = System.Convert.ToInt32((System.DateTime.Now - user.LastGetFreeCoinTime).TotalMinutes);
                        if (minutes > 60)
                        {
                            user.LastGetFreeCoinTime = System.DateTime.Now;
                            // A successful claim adds 10 coins and restarts the one-hour wait.
                            user.Coin += 10;
                        }

                        // The reply carries the full user record whether or not coins were
                        // granted, so the client can show the current balance.
                        index = Server.CopyBuffer(user.Serialize(), sendBuffer, 1);
                        Send(sendBuffer, index, host, connection, ReliableChannel);
                        UsersDatabase.UpdateUser(user);
                    }
                    break;
                }
            case ReceiveMessageType.GetFriendInfo:
                {
                    // Answers for any user id, with no sign-in check beyond the version check.
                    long userid = System.BitConverter.ToInt64(buffer, 1);
                    Debug.Log($"Get Friend Info {userid}");
                    UserData user = UsersDatabase.FindUser(userid);
                    if (user != null)
                    {
                        int index = 0;
                        byte[] _bytes;

                        sendBuffer[index++] = (byte)SendMessageType.GetFriendInfo;

                        // Reply layout: type, int64 id, int32 nickname length, nickname, level
                        // bytes, online flag, int32 server-name length, server name, country byte.
                        index = CopyBuffer(System.BitConverter.GetBytes(user.ID), sendBuffer, index);

                        _bytes = Encoding.UTF8.GetBytes(user.Nickname);
                        index = CopyBuffer(System.BitConverter.GetBytes(_bytes.Length), sendBuffer, index);
                        index = CopyBuffer(_bytes, sendBuffer, index);

                        index = CopyBuffer(System.BitConverter.GetBytes(user.Level), sendBuffer, index);

                        // The online flag and the server name come from Listeners; an offline user
                        // gets flag 0 and an empty name of length 0.
                        if (Listeners.ContainsKey(user.ID))
                        {
                            sendBuffer[index++] = System.Convert.ToByte(true);
                            _bytes = Encoding.UTF8.GetBytes(Listeners[user.ID].Item3);
                        }
                        else
                        {
                            sendBuffer[index++] = System.Convert.ToByte(false);
                            _bytes = Encoding.UTF8.GetBytes("");
                        }

                        index = CopyBuffer(System.BitConverter.GetBytes(_bytes.Length), sendBuffer, index);
                        index = CopyBuffer(_bytes, sendBuffer, index);
                        sendBuffer[index++] = (byte)user.CountryCode;
                        Send(sendBuffer, index, host, connection, ReliableChannel);
                    }

                    break;
                }
            case ReceiveMessageType.FriendshipOffer:
                {
                    Debug.Log("Friendship Offer");

                    // Friend requests carry two int64 ids: the sender at 1 and the other user at
                    // 9. The sender must be signed in on this connection.
                    long id1 = System.BitConverter.ToInt64(buffer, 1);
                    long id2 = System.BitConverter.ToInt64(buffer, 9);

                    UserData user1 = UsersDatabase.FindUser(id1);
                    UserData user2 = UsersDatabase.FindUser(id2);

                    // Friends lists use the sign of the id: a negative entry is a pending offer
                    // from that user and a positive one is an accepted friend. The checks reject
                    // self-offers, full lists, existing friends and repeated offers.
                    if (user1 != null && user2 != null && IsSignedIn(host, connection, id1)
                        && user1.Friends.Count < UserData.MaxFriendsCount
                        && user2.Friends.Count < UserData.MaxFriendsCount
                        && id1 != id2
                        && !user1.Friends.Contains(id2)
                        && !user2.Friends.Contains(-id1))
                    {
                        // Only the receiver's list changes; the sender's list gets nothing until
                        // the offer is accepted.
                        user2.Friends.Add(-id1);

                        // An online receiver is told at once; an offline one finds the pending
                        // entry in its stored friends list.
                        if (Listeners.ContainsKey(id2))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)SendMessageType.FriendshipOffer;
                            index = CopyBuffer(System.BitConverter.GetBytes(id1), sendBuffer, index);

                            var data = Listeners[id2];
                            Send(sendBuffer, index, data.Item1, data.Item2, ReliableChannel);
                        }

                        UsersDatabase.UpdateUser(user2);
                    }
                    break;
                }
            case ReceiveMessageType.FriendshipAccept:
                {
                    Debug.Log("Friendship Accept");

                    long id1 = System.BitConverter.ToInt64(buffer, 1);
                    long id2 = System.BitConverter.ToInt64(buffer, 9);

                    UserData user1 = UsersDatabase.FindUser(id1);
                    UserData user2 = UsersDatabase.FindUser(id2);

                    // The accepting user id1 must hold the pending entry -id2 from the sender, and
                    // the sender's list must still have room.
                    if (user1 != null && user2 != null && IsSignedIn(host, connection, id1)
                        && user1.Friends.Contains(-id2)
                        && user2.Friends.Count < UserData.MaxFriendsCount)
                    {
                        // The pending negative entry becomes the positive id, and the sender gets
                        // the accepter's id, so the friendship exists on both sides.
                        user1.Friends.Remove(-id2);
                        user1.Friends.Add(id2);
                        user2.Friends.Add(id1);

                        // Each online side is told the other's id, so both clients can add the new
                        // friend.
                        if (Listeners.ContainsKey(id1))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)SendMessageType.FriendshipAccept;
                            index = CopyBuffer(System.BitConverter.GetBytes(id2), sendBuffer, index);

                            var data = Listeners[id1];
                            Send(sendBuffer, index, data.Item1, data.Item2, ReliableChannel);
                        }

                        if (Listeners.ContainsKey(id2))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)SendMessageType.FriendshipAccept;
                            index = CopyBuffer(System.BitConverter.GetBytes(id1), sendBuffer, index);

                            var data = Listeners[id2];
                            Send(sendBuffer, index, data.Item1, data.Item2, ReliableChannel);
                        }

                        UsersDatabase.UpdateUser(user1);
                        UsersDatabase.UpdateUser(user2);
                    }

                    break;
                }
            case ReceiveMessageType.FriendshipReject:
                {
                    Debug.Log("Friendship Reject");

                    long id1 = System.BitConverter.ToInt64(buffer, 1);
                    long id2 = System.BitConverter.ToInt64(buffer, 9);

                    UserData user1 = UsersDatabase.FindUser(id1);
                    UserData user2 = UsersDatabase.FindUser(id2);

                    // A reject removes only the pending entry from the rejecting user's list; the
                    // sender's list and clients are not changed or notified.
                    if (user1 != null && IsSignedIn(host, connection, id1))
                    {
                        user1.Friends.Remove(-id2);
                        UsersDatabase.UpdateUser(user1);
                    }

                    break;
                }
            case ReceiveMessageType.RemoveFriend:
                {
                    Debug.Log("Remove Friend");

                    long id1 = System.BitConverter.ToInt64(buffer, 1);
                    long id2 = System.BitConverter.ToInt64(buffer, 9);

                    UserData user1 = UsersDatabase.FindUser(id1);
                    UserData user2 = UsersDatabase.FindUser(id2);

                    if (user1 != null && user2 != null && IsSignedIn(host, connection, id1))
                    {
                        // Removal is mutual: each id is taken out of the other's list, and both
                        // online sides are told.
                        user1.Friends.Remove(id2);
                        user2.Friends.Remove(id1);

                        if (Listeners.ContainsKey(id1))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)SendMessageType.RemoveFriend;
                            index = CopyBuffer(System.BitConverter.GetBytes(id2), sendBuffer, index);

                            var data = Listeners[id1];
                            Send(sendBuffer, index, data.Item1, data.Item2, ReliableChannel);
                        }

                        if (Listeners.ContainsKey(id2))
                        {
                            int index = 0;
                            sendBuffer[index++] = (byte)SendMessageType.RemoveFriend;
                            index = CopyBuffer(System.BitConverter.GetBytes(id1), sendBuffer, index);

                            var data = Listeners[id2];
                            Send(sendBuffer, index, data.Item1, data.Item2, ReliableChannel);
                        }

                        UsersDatabase.UpdateUser(user1);
                        UsersDatabase.UpdateUser(user2);
                    }
                    break;
                }
            case ReceiveMessageType.UpdateUser:
                {
                    // The client sends a full serialized user record starting at offset 1; it
                    // replaces the stored record when its id is signed in on this connection.
                    UserData user = UserData.Deserialize(buffer, 1);
                    var oldUser = UsersDatabase.FindUser(user.ID);
                    if (oldUser != null && IsSignedIn(host, connection, user.ID))
                    {
                        user.LastActionTime = System.DateTime.Now;
                        // The rating gain is the rise in kill count since the stored record; old
                        // 10 and new 13 kills add 3.
                        LeaderboardsDatabase.AddRatting(user.ID, user.Stats.KillCount - oldUser.Stats.KillCount);
                        UsersDatabase.UpdateUser(user);
                    }
                    break;
                }
            case ReceiveMessageType.GetUserInfo:
                {
                    // Layout: int64 user id at offset 1; any user can be looked up.
                    long userid = System.BitConverter.ToInt64(buffer, 1);
                    UserData user = UsersDatabase.FindUser(userid);

                    if (user != null)
                    {
                        int index = 0;
                        sendBuffer[index++] = (byte)SendMessageType.GetUserInfo;

                        bool online = Listeners.ContainsKey(userid);
                        string server = "";

                        if (online)
                            server = Listeners[userid].Item3;

                        // Reply layout: type, online flag, int32 server-name length, server name,
                        // then the serialized user record.
                        sendBuffer[index++] = System.Convert.ToByte(online);
                        byte[] serverBytes = Encoding.UTF8.GetBytes(server);
                        index = CopyBuffer(System.BitConverter.GetBytes(serverBytes.Length), sendBuffer, index);
                        index = CopyBuffer(serverBytes, sendBuffer, index);

                        // Login and password are blanked before serializing, so they are not sent
                        // in the reply.
                        user.Login = "";
                        user.Password = "";

                        index = CopyBuffer(user.Serialize(), sendBuffer, index);

                        Send(sendBuffer, index, host, connection, ReliableChannel);
                    }

                    break;
                }
            case ReceiveMessageType.GetLeaderboard:
                {
                    // Leaderboards are served only to a connection with a signed-in user, whose
                    // own rank is included.
                    var users = OnlineUsers[host];

                    if (users.ContainsKey(connection))
                    {
                        long userid = users[connection];
                        // Request layout: [type][leaderboard type byte at 1]; the type byte is
                        // echoed back at offset 1.
                        LeaderboardType type = (LeaderboardType)buffer[1];

                        sendBuffer[0] = (byte)SendMessageType.GetLeaderboard;
                        sendBuffer[1] = buffer[1];

                        // Outside Handle this ends as the reply length; inside Handle it first
                        // counts positions while searching for the caller.
                        int index = 0;

                        // Reply layout from offset 2: int32 rank, the caller's rating, int32 entry
                        // count at 10, then per entry int64 id, rating, int32 nickname length,
                        // nickname and a country byte. The leaderboard is walked once to find the
                        // caller and once to write the entries.
                        void Handle(Leaderboard leaderboard)
                        {
                            //User Info
                            CopyBuffer(System.BitConverter.GetBytes((long)0), sendBuffer, 2);
                            foreach (Leaderboard.Node node in leaderboard)
                            {
                                // Rank is the 1-based position in iteration order; a caller found
                                // third gets rank 3.
                                index++;
                                if (node.UserID == userid)
                                {
                                    CopyBuffer(System.BitConverter.GetBytes(index), sendBuffer, 2);
                                    CopyBuffer(System.BitConverter.GetBytes(node.ratting), sendBuffer, 6);
                                    break;
                                }
                            }

                            // The entry list always starts at offset 10, after the caller's rank
                            // and rating.
                            index = 10;
                            //Leaderboard
                            int count = Mathf.Min(leaderboard.Count, 50);
                            index = CopyBuffer(System.BitConverter.GetBytes(count), sendBuffer, index);

                            foreach (Leaderboard.Node node in leaderboard)
                            {
                                // Stops once the count reaches zero, which leaves index at the end
                                // of the last entry for the Send after Handle.
                                if (count < 1)
                                    return;

                                var u = UsersDatabase.FindUser(node.UserID);
                                index = CopyBuffer(System.BitConverter.GetBytes(u.ID), sendBuffer, index);
                                index = CopyBuffer(System.BitConverter.GetBytes(node.ratting), sendBuffer, index);
                                byte[] _bytes = Encoding.UTF8.GetBytes(u.Nickname);

                                index = CopyBuffer(System.BitConverter.GetBytes(_bytes.Length), sendBuffer, index);
                                index = CopyBuffer(_bytes, sendBuffer, index);

                                sendBuffer[index++] = (byte)u.CountryCode;
                                --count;
                            }
                        }

                        switch (type)
                        {
                            case LeaderboardType.Daily:
                                Handle(LeaderboardsDatabase.DailyLeaderboard);
                                break;
                            case LeaderboardType.Weakly:
                                Handle(LeaderboardsDatabase.WeeklyLeaderboard);
                                break;
                            case LeaderboardType.Seasonly:
                                Handle(LeaderboardsDatabase.SeasonlyLeaderboard);
                                break;
                            case LeaderboardType.AllTime:
                                Handle(LeaderboardsDatabase.AllTimeLeaderboard);
                                break;
                            default:
                                break;
                        }

                        Send(sendBuffer, index, host, connection, ReliableChannel);
                    }

                    break;
                }
            case ReceiveMessageType.ChangeServer:
                {
                    // Layout: int32 name length at 1, then the UTF-8 server name.
                    int index = 1;

                    int size = System.BitConverter.ToInt32(buffer, index);
                    index += 4;
                    string server = Encoding.UTF8.GetString(buffer, index, size);

                    if (OnlineUsers.ContainsKey(host))
                    {
                        var onlineUsers = OnlineUsers[host];

                        if (onlineUsers.ContainsKey(connection))
                        {
                            var userid = onlineUsers[connection];

                            // The new server name replaces the one in the user's Listeners entry,
                            // and GetFriendInfo and GetUserInfo report it to other users.
                            if (Listeners.ContainsKey(userid))
                            {
                                var data = Listeners[userid];
                                Listeners[userid] = (data.Item1, data.Item2, server);
                            }
                        }
                    }
                    break;
                }
            case ReceiveMessageType.SendFeedback:
                {
                    // Feedback is stored only for a connection with a signed-in, listed user; the
                    // sender's id comes from the connection, not from the message.
                    int index = 1;

                    if (OnlineUsers.ContainsKey(host))
                    {
                        var onlineUsers = OnlineUsers[host];

                        if (onlineUsers.ContainsKey(connection))
                        {
                            long userid = onlineUsers[connection];

                            if (Listeners.ContainsKey(userid))
                            {
                                // Layout: int32 star value at 1, int32 message length at 5, then
                                // the UTF-8 message from 9.
                                int star = System.BitConverter.ToInt32(buffer, index);
                                index += 4;

                                int size = System.BitConverter.ToInt32(buffer, index);
                                index += 4;

                                string message = Encoding.UTF8.GetString(buffer, index, size);
                                index += 4;

                                FeedbackData feedbackData = new FeedbackData().Init(FeedbacksDatabase.GenerateID, userid, star, message);
                                FeedbacksDatabase.AddFeedback(feedbackData);
                                Debug.Log(feedbackData);
                            }
                        }
                    }
                    break;
                }
            case ReceiveMessageType.FindUserByName:
                {
                    if (OnlineUsers.ContainsKey(host))
                    {
                        var onlineUsers = OnlineUsers[host];

                        if (onlineUsers.ContainsKey(connection))
                        {
                            long userid = onlineUsers[connection];

                            // Layout: int32 name length at 1, then the UTF-8 name; the caller's id
                            // is also passed to the search.
                            int index = 1;
                            int size;

                            size = System.BitConverter.ToInt32(buffer, index);
                            index += 4;
                            string name = Encoding.UTF8.GetString(buffer, index, size);
                            var users = UsersDatabase.FindUsersByName(name, userid);

                            index = 0;
                            sendBuffer[index++] = (byte)SendMessageType.FindUserResult;
                            // Reply layout: type, int32 result count, then each user's serialized
                            // record.
                            index = CopyBuffer(System.BitConverter.GetBytes(users.Count), sendBuffer, index);

                            foreach (var user in users)
                            {
                                // Credentials are blanked on each result before serializing, so
                                // they are not sent.
                                user.Login = "";
                                user.Password = "";
                                index = CopyBuffer(user.Serialize(), sendBuffer, index);
                            }

                            // Uses the fragmented channel because many serialized users may not
                            // fit one fragment.
                            Send(sendBuffer, index, host, connection, ReliableFragmentedChannel);
                        }
                    }

                    break;
                }
            default:
                break;
        }
    }

    /// <summary>
    /// Binds a user to a connection as signed in. It first logs out whatever account the connection
    /// held and any other session of this user, so the two Add calls below never meet an existing
    /// key; in between it tells the user's online friends that the user is now online.
    /// </summary>
    public void Logined(UserData user, int host, int conid)
    {
        var onlineUsers = OnlineUsers[host];

        if (onlineUsers.ContainsKey(conid))
            Logout(onlineUsers[conid]);

        if (Listeners.ContainsKey(user.ID))
            Logout(user.ID);

        if (user != null)
        {
            int index = 0;
            byte[] _bytes;

            // The presence message matches the GetFriendInfo layout: id, nickname, level, online
            // flag 1, an empty server name and country byte.
            sendBuffer[index++] = (byte)SendMessageType.UpdateUserInfo;

            index = CopyBuffer(System.BitConverter.GetBytes(user.ID), sendBuffer, index);

            _bytes = Encoding.UTF8.GetBytes(user.Nickname);
            index = CopyBuffer(System.BitConverter.GetBytes(_bytes.Length), sendBuffer, index);
            index = CopyBuffer(_bytes, sendBuffer, index);

            index = CopyBuffer(System.BitConverter.GetBytes(user.Level), sendBuffer, index);
            sendBuffer[index++] = System.Convert.ToByte(true);

            //User.Server
            _bytes = Encoding.UTF8.GetBytes("");
            index = CopyBuffer(System.BitConverter.GetBytes(_bytes.Length), sendBuffer, index);
            index = CopyBuffer(_bytes, sendBuffer, index);

            sendBuffer[index++] = (byte)user.CountryCode;

            //send to friends
            for (int i = 0; i < user.Friends.Count; i++)
            {
                // Only positive, accepted friend ids match a Listeners key; pending negative
                // entries never do, so only real friends get the update.
                if (Listeners.ContainsKey(user.Friends[i]))
                {
                    var data = Listeners[user.Friends[i]];
                    Send(sendBuffer, index, data.Item1, data.Item2, ReliableChannel);
                }
            }
        }

        // The server name starts empty until the client sends ChangeServer.
        Listeners.Add(user.ID, (host, conid, ""));
        onlineUsers.Add(conid, user.ID);
    }

    /// <summary>
    /// Ends a user's session: tells online friends the user is now offline, then removes the user
    /// from Listeners and its connection from OnlineUsers. The user must be in Listeners, since the
    /// indexer below throws for a missing key.
    /// </summary>
    public void Logout(long userid)
    {
        var user = UsersDatabase.FindUser(userid);

        if (user != null)
        {
            int index = 0;
            byte[] _bytes;

            sendBuffer[index++] = (byte)SendMessageType.UpdateUserInfo;

            index = CopyBuffer(System.BitConverter.GetBytes(user.ID), sendBuffer, index);

            _bytes = Encoding.UTF8.GetBytes(user.Nickname);
            index = CopyBuffer(System.BitConverter.GetBytes(_bytes.Length), sendBuffer, index);
            index = CopyBuffer(_bytes, sendBuffer, index);

            index = CopyBuffer(System.BitConverter.GetBytes(user.Level), sendBuffer, index);
            // Same layout as the online message in Logined, with the online flag set to 0.
            sendBuffer[index++] = System.Convert.ToByte(false);

            //User.Server
            _bytes = Encoding.UTF8.GetBytes("");
            index = CopyBuffer(System.BitConverter.GetBytes(_bytes.Length), sendBuffer, index);
            index = CopyBuffer(_bytes, sendBuffer, index);

            sendBuffer[index++] = (byte)user.CountryCode;

            //send to friends
            for (int i = 0; i < user.Friends.Count; i++)
            {
                if (Listeners.ContainsKey(user.Friends[i]))
                {
                    var data = Listeners[user.Friends[i]];
                    Send(sendBuffer, index, data.Item1, data.Item2, ReliableChannel);
                }
            }
        }

        var data2 = Listeners[userid];
        // Uses the host and connection stored in Listeners, so it clears the right host's map even
        // when called from another connection's login.
        OnlineUsers[data2.Item1].Remove(data2.Item2);
        Listeners.Remove(userid);
    }

    /// <summary>
    /// Copies fromBuffer from fromStart up to, not including, fromEnd into toBuffer at index, and
    /// returns the next write position for a whole-array copy. Copying 8 bytes at index 1 writes
    /// offsets 1 to 8 and returns 9.
    /// </summary>
    public static int CopyBuffer(byte[] fromBuffer, byte[] toBuffer, int index, int fromStart = 0, int fromEnd = -1)
    {
        if (fromEnd == -1)
            fromEnd = fromBuffer.Length;

        for (int i = fromStart; i < fromEnd; i++)
        {
            toBuffer[i + index - fromStart] = fromBuffer[i];
        }

        return index + fromBuffer.Length;
    }
    #endregion
    #region Util

    /// <summary>
    /// Pushes a user's full record to that user's own connection when online; an offline user is
    /// skipped.
    /// </summary>
    public static void SendUpdateUser(UserData user)
    {
        if (Listeners.ContainsKey(user.ID))
        {
            var data = Listeners[user.ID];

            int index = 0;
            sendBuffer[index++] = (byte)SendMessageType.UpdateUser;

            index = CopyBuffer(user.Serialize(), sendBuffer, index);
            Send(sendBuffer, index, data.Item1, data.Item2, ReliableChannel);
        }
    }

    /// <summary>
    /// Sends the first count bytes; a transport error is logged and not returned, so callers carry
    /// on either way.
    /// </summary>
    public static void Send(byte[] buffer, int count, int host, int connection, int channel)
    {
        byte error;
        NetworkTransport.Send(host, connection, channel, buffer, count, out error);
        if ((NetworkError)error != NetworkError.Ok)
            Debug.LogError((NetworkError)error);
    }

    /// <summary>
    /// Downloads a URL's whole response body as text, reading the stream in 1024-byte chunks and
    /// decoding each chunk as UTF-8.
    /// </summary>
    public async Task<string> RequestAsync(string url)
    {
        using var response = await WebRequest.Create(url).GetResponseAsync();
        var block = new byte[1024];
        int readbyte;

        var sb = new System.Text.StringBuilder();
        while ((readbyte = await response.GetResponseStream().ReadAsync(block, 0, block.Length)) > 0)
            sb.Append(Encoding.UTF8.GetString(block, 0, readbyte));

        return sb.ToString();
    }

    /// <summary>
    /// Returns a 12-character password from a cryptographic RNG; each character first picks digits,
    /// uppercase or lowercase, then a character in that ASCII range.
    /// </summary>
    internal static string GenerateCode()
    {
        StringBuilder password = new StringBuilder();
        using (var random = RandomNumberGenerator.Create())
        {
            byte[] bytes = new byte[4];

            int Range(int min, int max)
            {
                random.GetBytes(bytes);
                // Range's max is exclusive: Range(48, 58) gives 48 plus a random value modulo 10,
                // so ASCII digits '0' to '9'.
                return min + (int)(System.BitConverter.ToUInt32(bytes, 0) % (uint)(max - min));
            }

            for (int i = 0; i < 12; i++)
            {
                // Range(0, 3) only yields 0, 1 or 2, so the default case is never taken.
                int result = Range(0, 3);
                switch (result)
                {
                    case 0:
                        result = Range(48, 58);
                        break;
                    case 1:
                        result = Range(65, 91);
                        break;
                    case 2:
                        result = Range(97, 123);
                        break;
                    default:
                        break;
                }
                password.Append((char)result);
            }
        }

        return password.ToString();
    }

    /// <summary>
    /// Inserts a connection id into the host's checked list at its sorted position, using a binary
    /// search that finds the insertion index.
    /// </summary>
    public static void AddCheckedConnection(int host, int con)
    {
        List<int> list = CheckedConnections[host];

        int FindIndexForConID()
        {
            int left = 0;
            int right = list.Count - 1;

            // An empty list, or an id smaller than the first one, goes at the front; this also
            // keeps right from dropping below 0 in the search.
            if (list.Count < 1 || list[0] > con)
                return 0;

            while (left <= right)
            {
                int middle = (left + right) / 2;

                // An id already present returns its index, so a second check inserts a duplicate
                // next to it and the order still holds.
                if (con == list[middle])
                    return middle;
                else if (con < list[middle])
                    right = middle - 1;
                else
                    left = middle + 1;
            }

            // When the loop ends, left is right plus 1, and this expression equals left. For list
            // [2, 5, 9] and id 7 the search ends with left 2 and right 1, giving index 2 and the
            // list [2, 5, 7, 9].
            return (left + right) / 2 + 1;
        }

        list.Insert(FindIndexForConID(), con);
    }

    // Whether the account is the one signed in on this connection.
    static bool IsSignedIn(int host, int con, long userid)
    {
        // TryGetValue is false for a connection with no signed-in user, so such requests fail the
        // check; the host must be one of the two created in Awake.
        return OnlineUsers[host].TryGetValue(con, out long id) && id == userid;
    }

    /// <summary>
    /// Binary search for the connection in the host's checked list; correct only because
    /// AddCheckedConnection keeps the list sorted.
    /// </summary>
    static bool CheckConnection(int host, int con)
    {
        List<int> list = CheckedConnections[host];

        int left = 0;
        int right = list.Count - 1;

        while (left <= right)
        {
            int middle = (left + right) / 2;

            if (con == list[middle])
                return true;
            else if (con < list[middle])
                right = middle - 1;
            else
                left = middle + 1;
        }

        return false;
    }

    #endregion
}
