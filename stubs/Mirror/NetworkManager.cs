// Stand-in for Mirror's NetworkManager, NetworkIdentity, NetworkBehaviour, NetworkManagerHUD and
// SceneInterestManagement (see Network.cs for how connections and messages go). Connection results arrive at once:
// StartClient runs OnStartClient, then OnClientConnect, or OnClientDisconnect when no server listens on the
// transport's port. ServerChangeScene loads the scene at the end of the frame (SceneManager.LoadScene), then calls
// OnServerSceneChanged and, for the client of this process, OnClientSceneChanged; a client of another process loads
// it on the SceneMessage and gets ready again.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }

        public Transport transport;
        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public bool autoCreatePlayer = true;
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        /// <summary>
        /// onlineScene and offlineScene are never read in this stub, unlike Mirror, whose
        /// NetworkManager switches to the online scene when the server starts and to the offline
        /// scene when it stops.
        /// </summary>
        public string offlineScene = "";
        public string onlineScene = "";

        public int numPlayers => NetworkServer.connections.Count(kv => kv.Value.identity != null);

        string serverLoadingScene;
        string clientLoadingScene;
        bool stoppingClient;

        /// <summary>
        /// Awake here only takes the singleton slot, so a later manager replaces an earlier one.
        /// Mirror's manager also keeps itself across scene loads and destroys a duplicate.
        /// </summary>
        public virtual void Awake()
        {
            singleton = this;
            SceneManager.sceneLoaded += OnSceneLoadedInternal;
        }

        public virtual void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoadedInternal;
            if (singleton == this) singleton = null;
        }

        void SetupServer()
        {
            Transport.active = transport;
            foreach (var prefab in spawnPrefabs.Append(playerPrefab).Where(p => p != null)) NetworkIdentity.MarkAsset(prefab);
            NetworkServer.Listen(maxConnections);
            NetworkServer.OnConnectedEvent = OnServerConnect;
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.ReplaceHandler<ReadyMessage>((conn, msg) => NetworkServer.SetClientReady(conn));
            NetworkServer.ReplaceHandler<AddPlayerMessage>(OnServerAddPlayerInternal);
            OnStartServer();
        }

        void SetupClient()
        {
            Transport.active = transport;
            foreach (var prefab in spawnPrefabs.Where(p => p != null)) NetworkClient.RegisterPrefab(prefab);
            if (playerPrefab != null) NetworkClient.RegisterPrefab(playerPrefab);
            NetworkClient.OnConnectedEvent = OnClientConnect;
            NetworkClient.OnDisconnectedEvent = OnClientDisconnect;
            NetworkClient.ReplaceHandler<NotReadyMessage>(msg => { NetworkClient.ready = false; NetworkClient.connection.isReady = false; });
            NetworkClient.ReplaceHandler<SceneMessage>(OnClientSceneInternal);
        }

        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            SetupServer();
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            SetupClient();
            NetworkClient.Connect(networkAddress);
            OnStartClient();
            NetworkClient.FinishConnect();
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or Client already started.");
                return;
            }
            SetupServer();
            SetupClient();
            NetworkClient.ConnectHost();
            OnStartHost();
            OnStartClient();
            NetworkClient.FinishConnectHost();
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            OnStopServer();
            NetworkServer.Shutdown();
            serverLoadingScene = null;
        }

        public void StopClient()
        {
            if (!NetworkClient.active || stoppingClient) return;
            stoppingClient = true;
            if (NetworkClient.activeHost) OnServerDisconnect(NetworkServer.localConnection);
            NetworkClient.Disconnect();
            OnStopClient();
            NetworkClient.Shutdown();
            clientLoadingScene = null;
            stoppingClient = false;
        }

        public virtual void ServerChangeScene(string newSceneName)
        {
            if (string.IsNullOrWhiteSpace(newSceneName))
            {
                Debug.LogError("ServerChangeScene empty scene name");
                return;
            }
            NetworkServer.SetAllClientsNotReady();
            serverLoadingScene = newSceneName;
            SceneManager.LoadScene(newSceneName);
            NetworkServer.SendToAll(new SceneMessage { sceneName = newSceneName });
        }

        void OnClientSceneInternal(SceneMessage msg)
        {
            // The server of this process loads the scene itself; only a client of another server loads it here.
            if (NetworkServer.active) return;
            clientLoadingScene = msg.sceneName;
            SceneManager.LoadScene(msg.sceneName);
        }

        void OnSceneLoadedInternal(Scene scene, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Single) return;
            if (serverLoadingScene != null && scene.name == serverLoadingScene)
            {
                serverLoadingScene = null;
                if (NetworkServer.active) OnServerSceneChanged(scene.name);
                if (NetworkClient.isConnected) OnClientSceneChanged();
            }
            else if (clientLoadingScene != null && scene.name == clientLoadingScene)
            {
                clientLoadingScene = null;
                if (NetworkClient.isConnected) OnClientSceneChanged();
            }
        }

        void OnServerAddPlayerInternal(NetworkConnectionToClient conn, AddPlayerMessage msg)
        {
            if (autoCreatePlayer && playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            if (autoCreatePlayer && playerPrefab.GetComponent<NetworkIdentity>() == null)
            {
                Debug.LogError("The PlayerPrefab does not have a NetworkIdentity. Please add a NetworkIdentity to the player prefab.");
                return;
            }
            if (conn.identity != null)
            {
                Debug.LogError("There is already a player for this connection.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartHost() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            GameObject player = Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnServerSceneChanged(string sceneName) { }

        public virtual void OnClientConnect()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            if (autoCreatePlayer) NetworkClient.AddPlayer();
        }

        public virtual void OnClientDisconnect()
        {
            StopClient();
        }

        public virtual void OnClientSceneChanged()
        {
            if (!NetworkClient.ready) NetworkClient.Ready();
            if (autoCreatePlayer && NetworkClient.localPlayer == null) NetworkClient.AddPlayer();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            singleton = null;
            Transport.active = null;
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        static uint nextNetId = 1;
        internal static uint NextNetId() { return nextNetId++; }

        internal static void MarkAsset(GameObject prefab)
        {
            var identity = prefab.GetComponent<NetworkIdentity>();
            // The asset ID here is the prefab's name, so two prefabs with the same name share one
            // ID. Mirror derives its asset ID from the prefab asset, not from its name.
            if (identity != null) identity.assetId = prefab.name;
        }

        public uint netId { get; internal set; }
        // the prefab a client makes its copy from (set on registered prefabs, copied to their instances)
        internal string assetId;
        internal Dictionary<string, object> syncVarsSent;
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        internal bool destroyCalled;

        NetworkBehaviour[] Behaviours => GetComponents<NetworkBehaviour>();

        internal void StartServer() { foreach (var b in Behaviours) b.OnStartServer(); }

        internal void StopServer()
        {
            foreach (var b in Behaviours) b.OnStopServer();
            isServer = false;
        }

        internal void StartClient()
        {
            if (isClient || destroyCalled) return;
            isClient = true;
            foreach (var b in Behaviours) b.OnStartClient();
        }

        internal void StopClient()
        {
            if (!isClient) return;
            foreach (var b in Behaviours) b.OnStopClient();
            isClient = false;
        }

        void OnDestroy()
        {
            if (netId != 0) NetworkServer.Unspawn(this);
        }
    }

    /// <summary>
    /// Only isServer and the start and stop hooks are imitated here. Mirror's NetworkBehaviour also
    /// offers isClient, isLocalPlayer, netId and SyncVar support.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public bool isServer => netIdentity != null && netIdentity.isServer;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
    }

    // Settings only: the game starts its matches itself and disables the HUD.
    public class NetworkManagerHUD : MonoBehaviour { }

    // Settings only: while a NetworkManager carries it, a client of another process observes the objects in its
    // player's scene (NetworkServer.Observes).
    public class SceneInterestManagement : MonoBehaviour { }
}
