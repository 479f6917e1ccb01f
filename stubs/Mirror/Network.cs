// Stand-in for Mirror's connections, NetworkServer and NetworkClient. A server's connections are the host's own
// client (id 0), a client of this process that joined it with StartClient, a client of another process over a socket
// (Transport.sockets, see Transport.cs), or a stand-in client that the host's part adds with
// NetworkServer.ConnectLocalClient (the messages sent to it are kept in its Received list). In this process messages
// travel in memory: Send delivers at once, the receiving side's handler runs before Send returns; over a socket they
// are handled on the receiver's frame. A client connects to the server of this process listening on its transport's
// port, else to RemoteServer if the host's part listens there, else (with sockets) to the server of another process.
// Objects the server spawns are the same objects for the client of this process (Spawn calls OnStartServer, and
// OnStartClient once that client is ready); each other ready client that observes an object (all do, or with
// SceneInterestManagement those whose player is in the object's scene) gets a SpawnMessage and makes its own copy
// from the registered prefab with the same netId, and an ObjectDestroyMessage when it goes. Each frame (Broadcast)
// the server spawns and destroys objects on the clients as they observe them, then sends the SyncVars that changed;
// a remote call for an object spawns it first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isReady;
        public NetworkIdentity identity { get; internal set; }

        protected NetworkConnection(int networkConnectionId) { connectionId = networkConnectionId; }

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage { Deliver(message); }
        internal abstract void Deliver(NetworkMessage message);
        public abstract void Disconnect();
        public override string ToString() { return $"connection({connectionId})"; }
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        // true when the client is the one of this process (host or StartClient); false for a stand-in client or one
        // of another process (link)
        internal readonly bool inProcess;
        internal Link link;
        // the netIds spawned on this client (not for the client of this process, which shares the server's objects)
        internal readonly HashSet<uint> observing = new HashSet<uint>();

        // Host-facing view of a stand-in client (ConnectLocalClient).
        public bool ClientConnected { get; internal set; } = true;
        public readonly List<NetworkMessage> Received = new List<NetworkMessage>();

        internal NetworkConnectionToClient(int networkConnectionId, bool inProcess) : base(networkConnectionId) { this.inProcess = inProcess; }

        internal override void Deliver(NetworkMessage message)
        {
            if (!ClientConnected) return;
            if (inProcess) { NetworkClient.Receive(message); return; }
            if (link != null) link.Send(message);
            else Received.Add(message);
        }

        public override void Disconnect()
        {
            if (!ClientConnected) return;
            ClientConnected = false;
            link?.Close();
            NetworkServer.Disconnected(this);
            if (inProcess) NetworkClient.Dropped();
        }

        public void ClientSend<T>(T message) where T : struct, NetworkMessage
        {
            if (ClientConnected && !inProcess) NetworkServer.Receive(this, message);
        }

        // What a client does once connected with autoCreatePlayer: ready, then ask for its player.
        public void ClientAddPlayer()
        {
            ClientSend(new ReadyMessage());
            ClientSend(new AddPlayerMessage());
        }

        public void ClientDisconnect()
        {
            if (!ClientConnected || inProcess) return;
            ClientConnected = false;
            NetworkServer.Disconnected(this);
        }
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        public NetworkConnectionToServer() : base(0) { }

        internal override void Deliver(NetworkMessage message)
        {
            if (!NetworkClient.isConnected) return;
            if (NetworkClient.serverSide != null) NetworkServer.Receive(NetworkClient.serverSide, message);
            else if (NetworkClient.link != null) NetworkClient.link.Send(message);
            else RemoteServer.Receive(message);
        }

        public override void Disconnect() { NetworkClient.Disconnect(); }
    }

    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static int maxConnections;
        public static ushort listenPort { get; private set; }
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static Action<NetworkConnectionToClient> OnConnectedEvent;
        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;

        static readonly Dictionary<Type, Action<NetworkConnectionToClient, NetworkMessage>> handlers = new Dictionary<Type, Action<NetworkConnectionToClient, NetworkMessage>>();
        static int nextConnectionId = 1;
        static TcpListener listener;
        static UdpClient portHolder;

        public static void Listen(int maxConns)
        {
            maxConnections = maxConns;
            listenPort = Transport.active is PortTransport p ? p.Port : (ushort)0;
            active = true;
            if (Transport.sockets) ListenOnSockets();
        }

        static void ListenOnSockets()
        {
            try
            {
                portHolder = new UdpClient(new IPEndPoint(IPAddress.Loopback, listenPort));
                listener = new TcpListener(IPAddress.Loopback, listenPort);
                listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError($"Server could not listen on port {listenPort}: {e.Message}");
                StopSockets();
                return;
            }
            var l = listener;
            var accepting = new Thread(() =>
            {
                try { while (true) { var tcp = l.AcceptTcpClient(); NetworkLoop.Post(() => AcceptRemote(l, tcp)); } }
                catch (Exception) { }
            }) { IsBackground = true, Name = "Mirror accept" };
            accepting.Start();
            Debug.Log($"Server listening on 127.0.0.1:{listenPort} (TCP, UDP port held)");
        }

        static void AcceptRemote(TcpListener from, TcpClient tcp)
        {
            if (from != listener || !active) { tcp.Close(); return; }
            var conn = Accept(false, tcp);
            if (!conn.ClientConnected) conn.link.Close();
        }

        static void StopSockets()
        {
            listener?.Stop();
            portHolder?.Close();
            listener = null;
            portHolder = null;
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler) where T : struct, NetworkMessage
        {
            if (handlers.ContainsKey(typeof(T)))
                Debug.LogWarning($"NetworkServer.RegisterHandler replacing handler for {typeof(T).FullName}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            ReplaceHandler(handler);
        }

        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler) where T : struct, NetworkMessage
        {
            handlers[typeof(T)] = (conn, msg) => handler(conn, (T)msg);
        }

        public static bool UnregisterHandler<T>() where T : struct, NetworkMessage { return handlers.Remove(typeof(T)); }

        internal static void Receive(NetworkConnectionToClient conn, NetworkMessage message)
        {
            if (!active || !connections.ContainsKey(conn.connectionId)) return;
            if (message is CommandMessage command) { RemoteCalls.OnCommand(conn, command); return; }
            if (handlers.TryGetValue(message.GetType(), out var handler)) handler(conn, message);
            else Debug.LogWarning($"Unknown message {message.GetType().FullName} for connection: {conn}. This can happen if no handler was registered for this message.");
        }

        // A client reaches the listening server: refused (not added, disconnected) when maxConnections are in use.
        internal static NetworkConnectionToClient Accept(bool inProcess, TcpClient tcp = null)
        {
            var conn = new NetworkConnectionToClient(nextConnectionId++, inProcess);
            if (tcp != null)
                conn.link = new Link(tcp, m => Receive(conn, m), () => { if (conn.ClientConnected) { conn.ClientConnected = false; Disconnected(conn); } });
            if (connections.Count >= maxConnections)
            {
                Debug.LogWarning($"Server full, kicked client {conn.connectionId}");
                conn.ClientConnected = false;
                return conn;
            }
            connections[conn.connectionId] = conn;
            OnConnectedEvent?.Invoke(conn);
            return conn;
        }

        internal static void ConnectHostClient()
        {
            localConnection = new NetworkConnectionToClient(0, true);
            connections[0] = localConnection;
        }

        internal static void RemoveLocalConnection()
        {
            if (localConnection == null) return;
            localConnection.ClientConnected = false;
            connections.Remove(0);
            localConnection = null;
        }

        // Stand-in only: a client of another process joins this server; null when no server listens.
        public static NetworkConnectionToClient ConnectLocalClient()
        {
            return active ? Accept(false) : null;
        }

        // The callback runs while the connection is still in connections; it is removed afterwards.
        internal static void Disconnected(NetworkConnectionToClient conn)
        {
            if (!connections.ContainsKey(conn.connectionId)) return;
            conn.isReady = false;
            if (OnDisconnectedEvent != null) OnDisconnectedEvent(conn);
            else DestroyPlayerForConnection(conn);
            connections.Remove(conn.connectionId);
            if (conn == localConnection) localConnection = null;
        }

        public static void SendToAll<T>(T message) where T : struct, NetworkMessage
        {
            foreach (var conn in connections.Values.ToList()) conn.Send(message);
        }

        public static void SetClientReady(NetworkConnection conn)
        {
            conn.isReady = true;
            if (conn is NetworkConnectionToClient c && c.inProcess)
                foreach (var identity in spawned.Values.ToList()) identity.StartClient();
        }

        public static void SetClientNotReady(NetworkConnection conn)
        {
            conn.isReady = false;
            if (conn is NetworkConnectionToClient c) c.observing.Clear();
            conn.Send(new NotReadyMessage());
        }

        // Whether a client of another process sees the object: every ready one, or with SceneInterestManagement
        // those whose player is in the object's scene.
        internal static bool Observes(NetworkConnectionToClient conn, NetworkIdentity identity)
        {
            if (!conn.isReady || !conn.ClientConnected || conn.inProcess || identity == null || identity.destroyCalled) return false;
            var manager = NetworkManager.singleton;
            if (manager == null || manager.GetComponent<SceneInterestManagement>() == null) return true;
            return conn.identity != null && conn.identity.gameObject.scene == identity.gameObject.scene;
        }

        // Spawns the object on the client if it observes it and has not got it yet.
        internal static void Show(NetworkConnectionToClient conn, NetworkIdentity identity)
        {
            if (!Observes(conn, identity) || !conn.observing.Add(identity.netId)) return;
            conn.Send(new SpawnMessage { netId = identity.netId, isOwner = identity.connectionToClient == conn, assetId = identity.assetId, payload = RemoteCalls.PackSyncVars(identity) });
        }

        static void RefreshObservers(NetworkConnectionToClient conn)
        {
            foreach (var identity in spawned.Values.ToList())
            {
                if (Observes(conn, identity)) Show(conn, identity);
                else if (conn.observing.Remove(identity.netId)) conn.Send(new ObjectDestroyMessage { netId = identity.netId });
            }
        }

        // Each frame: what each client observes, then the SyncVars changed since they were last sent.
        internal static void Broadcast()
        {
            if (!active) return;
            var remote = connections.Values.Where(c => !c.inProcess).ToList();
            foreach (var conn in remote) RefreshObservers(conn);
            foreach (var identity in spawned.Values.ToList())
                foreach (var change in RemoteCalls.ChangedSyncVars(identity))
                    foreach (var conn in remote)
                        if (conn.observing.Contains(identity.netId)) conn.Send(change);
        }

        public static void SetAllClientsNotReady()
        {
            foreach (var conn in connections.Values.ToList()) SetClientNotReady(conn);
        }

        static bool InProcessClientReady => NetworkClient.serverSide != null && NetworkClient.serverSide.isReady;

        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            var identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            if (identity.netId != 0 && spawned.ContainsKey(identity.netId)) return;
            identity.netId = NetworkIdentity.NextNetId();
            identity.isServer = true;
            identity.connectionToClient = ownerConnection as NetworkConnectionToClient;
            spawned[identity.netId] = identity;
            identity.StartServer();
            RemoteCalls.ChangedSyncVars(identity).ToList();
            if (InProcessClientReady && spawned.ContainsKey(identity.netId)) identity.StartClient();
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var identity = player.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogWarning($"AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            identity.connectionToClient = conn;
            if (conn.inProcess)
            {
                NetworkClient.localPlayer = identity;
                if (NetworkClient.connection != null) NetworkClient.connection.identity = identity;
            }
            SetClientReady(conn);
            Spawn(player, conn);
            return true;
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            if (conn.identity != null) Destroy(conn.identity.gameObject);
            conn.identity = null;
        }

        public static void Destroy(GameObject obj)
        {
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy() called without an active server.");
                return;
            }
            if (obj == null) return;
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null) Unspawn(identity);
            UnityEngine.Object.Destroy(obj);
        }

        // Also run by NetworkIdentity.OnDestroy when a spawned object goes away with its scene.
        internal static void Unspawn(NetworkIdentity identity)
        {
            if (identity.destroyCalled) return;
            identity.destroyCalled = true;
            identity.StopClient();
            if (identity.isServer)
            {
                identity.StopServer();
                foreach (var conn in connections.Values.ToList())
                    if (conn.observing.Remove(identity.netId)) conn.Send(new ObjectDestroyMessage { netId = identity.netId });
            }
            spawned.Remove(identity.netId);
            NetworkClient.spawned.Remove(identity.netId);
            if (identity.connectionToClient != null && identity.connectionToClient.identity == identity) identity.connectionToClient.identity = null;
            if (NetworkClient.localPlayer == identity) NetworkClient.localPlayer = null;
            if (NetworkClient.connection != null && NetworkClient.connection.identity == identity) NetworkClient.connection.identity = null;
        }

        // Connections are dropped without OnServerDisconnect; spawned objects are destroyed.
        public static void Shutdown()
        {
            foreach (var conn in connections.Values.ToList())
            {
                conn.ClientConnected = false;
                conn.link?.Close();
                if (conn.inProcess && conn != localConnection) NetworkClient.Dropped();
            }
            StopSockets();
            connections.Clear();
            localConnection = null;
            foreach (var identity in spawned.Values.ToList())
            {
                Unspawn(identity);
                if (identity != null) UnityEngine.Object.Destroy(identity.gameObject);
            }
            spawned.Clear();
            handlers.Clear();
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            active = false;
            listenPort = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            connections.Clear();
            spawned.Clear();
            handlers.Clear();
            localConnection = null;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            active = false;
            listenPort = 0;
            StopSockets();
            EngineHost.EarlyUpdate = NetworkLoop.EarlyUpdate;
        }
    }

    public static class NetworkClient
    {
        public static NetworkConnectionToServer connection { get; private set; }
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        public static bool activeHost => connection != null && serverSide != null && serverSide == NetworkServer.localConnection;
        public static bool ready { get; internal set; }
        public static string serverAddress { get; private set; } = "";
        public static NetworkIdentity localPlayer { get; internal set; }
        public static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        // objects spawned for this client by RemoteServer or the server of another process (a server of this process
        // keeps its own in NetworkServer.spawned)
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static Action OnConnectedEvent;
        public static Action OnDisconnectedEvent;

        // the server's side of this client's connection when the server is in this process
        internal static NetworkConnectionToClient serverSide;
        // the socket to the server of another process
        internal static Link link;
        static bool disconnectReported;
        static readonly Dictionary<Type, Action<NetworkMessage>> handlers = new Dictionary<Type, Action<NetworkMessage>>();

        public static void ReplaceHandler<T>(Action<T> handler) where T : struct, NetworkMessage
        {
            handlers[typeof(T)] = msg => handler((T)msg);
        }

        internal static void Receive(NetworkMessage message)
        {
            if (!isConnected) return;
            switch (message)
            {
                case SpawnMessage m: RemoteCalls.OnSpawn(m); return;
                case ObjectDestroyMessage m: RemoteCalls.OnDestroy(m); return;
                case SyncVarMessage m: RemoteCalls.OnSyncVar(m); return;
                case RpcMessage m: RemoteCalls.OnRpc(m); return;
            }
            if (handlers.TryGetValue(message.GetType(), out var handler)) handler(message);
            else Debug.LogWarning($"Unknown message {message.GetType().FullName}. This can happen if no handler was registered for this message.");
        }

        public static void RegisterPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                Debug.LogError("Could not register prefab because it was null");
                return;
            }
            prefabs[prefab.name] = prefab;
            NetworkIdentity.MarkAsset(prefab);
        }

        // Starts connecting; FinishConnect, run after OnStartClient, reports the outcome.
        public static void Connect(string address)
        {
            serverAddress = address;
            connection = new NetworkConnectionToServer();
            active = true;
            isConnected = false;
            disconnectReported = false;
        }

        internal static void FinishConnect()
        {
            ushort port = Transport.active is PortTransport p ? p.Port : (ushort)0;
            if (NetworkServer.active && NetworkServer.listenPort == port)
            {
                serverSide = NetworkServer.Accept(true);
                if (!serverSide.ClientConnected) { serverSide = null; Dropped(); return; }
            }
            else if (Transport.sockets && !(RemoteServer.listening && RemoteServer.port == port))
            {
                if (!ConnectSocket(port)) { Dropped(); return; }
            }
            else if (!RemoteServer.listening || RemoteServer.port != port)
            {
                Debug.LogWarning($"Client could not connect to {serverAddress}:{port}: no server listens there.");
                Dropped();
                return;
            }
            isConnected = true;
            OnConnectedEvent?.Invoke();
        }

        static bool ConnectSocket(ushort port)
        {
            IPAddress ip = Transport.ThisMachine(serverAddress);
            if (ip == null)
            {
                Debug.LogWarning($"Client could not connect to {serverAddress}:{port}: not this machine (the stand-in's sockets stay on loopback).");
                return false;
            }
            var tcp = new TcpClient();
            try { tcp.Connect(ip, port); }
            catch (SocketException)
            {
                tcp.Close();
                Debug.LogWarning($"Client could not connect to {serverAddress}:{port}: no server listens there.");
                return false;
            }
            Link l = null;
            l = link = new Link(tcp, m => { if (link == l) Receive(m); }, () => { if (link == l) Dropped(); });
            Debug.Log($"Client connected to {serverAddress}:{port} over 127.0.0.1");
            return true;
        }

        public static void ConnectHost()
        {
            Connect("localhost");
            NetworkServer.ConnectHostClient();
            serverSide = NetworkServer.localConnection;
        }

        internal static void FinishConnectHost()
        {
            NetworkServer.OnConnectedEvent?.Invoke(serverSide);
            isConnected = true;
            OnConnectedEvent?.Invoke();
        }

        public static bool Ready()
        {
            if (ready)
            {
                Debug.LogError("NetworkClient is already ready. It shouldn't be called twice.");
                return false;
            }
            if (connection == null)
            {
                Debug.LogError("Ready() called with invalid connection object: conn=null");
                return false;
            }
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
            return true;
        }

        public static bool AddPlayer()
        {
            if (!ready)
            {
                Debug.LogError("AddPlayer() requires a ready NetworkClient.");
                return false;
            }
            if (connection.identity != null)
            {
                Debug.LogError("NetworkClient.AddPlayer: a PlayerController was already added. Did you call AddPlayer twice?");
                return false;
            }
            connection.Send(new AddPlayerMessage());
            return true;
        }

        public static void Disconnect()
        {
            if (!active) return;
            if (isConnected && serverSide != null)
            {
                var s = serverSide;
                if (s == NetworkServer.localConnection) NetworkServer.RemoveLocalConnection();
                else { s.ClientConnected = false; NetworkServer.Disconnected(s); }
            }
            link?.Close();
            Dropped();
        }

        // The connection ended (or never came up): OnDisconnectedEvent runs once per connection.
        internal static void Dropped()
        {
            isConnected = false;
            ready = false;
            if (disconnectReported || !active) return;
            disconnectReported = true;
            OnDisconnectedEvent?.Invoke();
        }

        public static void Shutdown()
        {
            foreach (var identity in NetworkServer.spawned.Values.ToList()) identity.StopClient();
            foreach (var identity in spawned.Values.ToList())
            {
                identity.destroyCalled = true;
                identity.StopClient();
                if (identity != null) UnityEngine.Object.Destroy(identity.gameObject);
            }
            ResetStatics();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            spawned.Clear();
            handlers.Clear();
            link?.Close();
            link = null;
            connection = null;
            serverSide = null;
            localPlayer = null;
            active = false;
            isConnected = false;
            ready = false;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
        }
    }

    // Stand-in only: the server of another process, played by the host's part, for the client of this process
    // to join when no server of this process listens on its port. It keeps what the client sends, sends it
    // messages, spawns objects on it (as a server's spawn message would), updates their SyncVars and can drop it.
    public static class RemoteServer
    {
        public static bool listening { get; private set; }
        public static ushort port { get; private set; }
        public static bool clientConnected => NetworkClient.isConnected && NetworkClient.serverSide == null;
        public static readonly List<NetworkMessage> Received = new List<NetworkMessage>();

        public static void Listen(ushort listenPort)
        {
            port = listenPort;
            listening = true;
        }

        public static void Stop()
        {
            DisconnectClient();
            listening = false;
            Received.Clear();
        }

        internal static void Receive(NetworkMessage message)
        {
            Received.Add(message);
        }

        public static void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (clientConnected) NetworkClient.Receive(message);
        }

        public static void DisconnectClient()
        {
            if (clientConnected) NetworkClient.Dropped();
        }

        // Spawns a prefab registered on the client (NetworkClient.RegisterPrefab or NetworkManager.spawnPrefabs),
        // by name; beforeStart sets what the server's spawn state would carry, then OnStartClient runs.
        public static GameObject Spawn(string prefabName, Action<GameObject> beforeStart = null)
        {
            if (!clientConnected) return null;
            if (!NetworkClient.prefabs.TryGetValue(prefabName, out var prefab))
            {
                Debug.LogError($"Failed to spawn server object, did you forget to add it to the NetworkManager? assetId={prefabName}");
                return null;
            }
            var go = UnityEngine.Object.Instantiate(prefab);
            var identity = go.GetComponent<NetworkIdentity>() ?? go.AddComponent<NetworkIdentity>();
            identity.netId = NetworkIdentity.NextNetId();
            NetworkClient.spawned[identity.netId] = identity;
            beforeStart?.Invoke(go);
            identity.StartClient();
            return go;
        }

        // A SyncVar change reaching the client (the server's state update): sets the [SyncVar] field of a behaviour of
        // obj and, if the value changed, calls its hook(old, new) as Mirror does on a client.
        public static void SetSyncVar(GameObject obj, string field, object value)
        {
            foreach (var behaviour in obj.GetComponents<NetworkBehaviour>())
            {
                var f = behaviour.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var attr = f?.GetCustomAttribute<SyncVarAttribute>();
                if (attr == null) continue;
                RemoteCalls.SetSyncVar(behaviour, f, value);
                return;
            }
            Debug.LogError($"No SyncVar {field} on {obj}");
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            listening = false;
            Received.Clear();
        }
    }
}
