/*
 * Gives game scenes networking and clears it away on other scenes, all through static state that
 * lasts for the whole process. After the first scene loads, Unity calls HookSceneLoaded, which
 * routes that scene and every later loaded scene through HandleScene. On game scenes,
 * EnsureBootstrap keeps the current NetworkManager if its replication setup fits, or else builds a
 * new one, then starts a pending dedicated server or a pending LAN host or client. Three flags
 * decide what each scene load does: SuppressGameSceneBootstrap, DedicatedServerPending and
 * RunningAsDedicatedServer. The slot array maps each dedicated match index to the scene that room
 * plays in.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using kcp2k;

namespace Billiards.Networking
{
    /// <summary>
    /// Attaches a NetworkManager with the matching replication component whenever a
    /// game scene (3-Balls, 9-Ball, 8-Ball, Straight, Snooker) loads, and tears it
    /// down when a non-game scene loads.
    /// </summary>
    /// <remarks>
    /// A dedicated server is requested through <see cref="RequestDedicatedServer"/>,
    /// which sets a static flag; the bootstrap picks it up on the next bootstrap pass
    /// and starts the server instead of a LAN host or client.
    /// </remarks>
    public static class BilliardsNetworkBootstrap
    {
        /// <summary>
        /// The transport listens on this port. Clients also connect to it, unless their address is
        /// the dedicated host, which uses BilliardsLanMatch.DedicatedServerPort instead.
        /// </summary>
        public const ushort LanPort = 7777;
        public const string Game3BallsScene = "Game_3Balls";
        public const string Game9BallScene = "Game_9Ball";
        public const string Game8BallScene = "Game_8Ball";
        public const string GameStraightScene = "Game_Straight";
        public const string GameSnookerScene = "Game_Snooker";

        /// <summary>
        /// This also caps connections on a LAN manager, so a LAN match accepts exactly one host
        /// plus one client.
        /// </summary>
        public const int PlayersPerMatch = 2;
        public const int DedicatedMaxMatchesDefault = 4;

        /// <summary>Max simultaneous 2-player rooms on one dedicated process (1–16).</summary>
        public static int DedicatedMaxMatches { get; private set; } = DedicatedMaxMatchesDefault;

        /// <summary>Connections with every room occupied (2 players per room).</summary>
        public static int DedicatedMaxConnections => DedicatedMaxMatches * PlayersPerMatch;

        /// <summary>
        /// Indexed by match index. A default Scene is invalid, so a default entry counts as an
        /// empty room. The array starts at the default size and is resized only by
        /// SetDedicatedMaxMatches.
        /// </summary>
        static Scene[] _dedicatedMatchSlots = new Scene[DedicatedMaxMatchesDefault];

        /// <summary>Clamps the room count to 1–16 and resets the match slots.</summary>
        public static void SetDedicatedMaxMatches(int max)
        {
            // Example: 0 becomes 1 and 20 becomes 16. Either branch below leaves every slot empty,
            // because a reallocated array also starts with default scenes.
            if (max < 1) max = 1;
            if (max > 16) max = 16;
            DedicatedMaxMatches = max;
            if (_dedicatedMatchSlots == null || _dedicatedMatchSlots.Length != max)
                _dedicatedMatchSlots = new Scene[max];
            else
                ClearAllDedicatedMatchSlots();
        }

        /// <summary>
        /// BeginDedicatedServerBoot sets this. CancelDedicatedServerBoot and
        /// FinishDedicatedOnDemandBootstrap clear it. While it is set, scene loads neither build
        /// nor tear down the manager.
        /// </summary>
        static bool SuppressGameSceneBootstrap;

        /// <summary>True after <see cref="RequestDedicatedServer"/> until the dedicated server start is attempted.</summary>
        public static bool DedicatedServerPending { get; private set; }

        /// <summary>True while this process runs as the dedicated server.</summary>
        public static bool RunningAsDedicatedServer { get; private set; }

        /// <summary>
        /// Call before loading game scenes for the per-match dedicated server.
        /// Blocks <see cref="HandleScene"/> / NetworkManager bootstrap until <see cref="FinishDedicatedOnDemandBootstrap"/>.
        /// </summary>
        public static void BeginDedicatedServerBoot()
        {
            SuppressGameSceneBootstrap = true;
            ClearAllDedicatedMatchSlots();
        }

        /// <summary>Clears boot suppression without LAN auto-connect (fallback if scene I/O fails).</summary>
        public static void CancelDedicatedServerBoot()
        {
            SuppressGameSceneBootstrap = false;
            ClearAllDedicatedMatchSlots();
        }

        /// <summary>Attach NetworkManager + kcp2k after dedicated match slots are loaded.</summary>
        public static void FinishDedicatedOnDemandBootstrap()
        {
            SuppressGameSceneBootstrap = false;
            // The 9-Ball name is passed whatever scene is loaded, so this manager always carries
            // 9-Ball replication. A server starts only if DedicatedServerPending is still set;
            // otherwise a pending LAN match may start instead.
            EnsureBootstrap(Game9BallScene);
        }

        /// <summary>True if this match index has a loaded game scene (2 players share one scene).</summary>
        public static bool TryGetDedicatedMatchScene(int matchIndex, out Scene scene)
        {
            // The out value stays default, which is an invalid scene, when the index is out of
            // range. The bounds use DedicatedMaxMatches rather than the array length.
            scene = default;
            if (matchIndex < 0 || matchIndex >= DedicatedMaxMatches) return false;
            scene = _dedicatedMatchSlots[matchIndex];
            // A scene stored earlier and since unloaded reports false, because isLoaded is then
            // false.
            return scene.IsValid() && scene.isLoaded;
        }

        /// <summary>Stores the loaded scene for a match index.</summary>
        public static void SetDedicatedMatchScene(int matchIndex, Scene scene)
        {
            if (matchIndex < 0 || matchIndex >= DedicatedMaxMatches) return;
            _dedicatedMatchSlots[matchIndex] = scene;
        }

        /// <summary>
        /// Uses the same range check as the setter; an out-of-range index does nothing.
        /// </summary>
        public static void ClearDedicatedMatchSlot(int matchIndex)
        {
            if (matchIndex < 0 || matchIndex >= DedicatedMaxMatches) return;
            _dedicatedMatchSlots[matchIndex] = default;
        }

        /// <summary>
        /// Walks the real array length, so every slot is cleared even if it differs from
        /// DedicatedMaxMatches.
        /// </summary>
        public static void ClearAllDedicatedMatchSlots()
        {
            for (var i = 0; i < _dedicatedMatchSlots.Length; i++)
                _dedicatedMatchSlots[i] = default;
        }

        public static int CountActiveDedicatedMatches()
        {
            var n = 0;
            // A null array counts as zero. Only valid, loaded scenes are counted.
            for (var i = 0; i < (_dedicatedMatchSlots?.Length ?? 0); i++)
            {
                var s = _dedicatedMatchSlots[i];
                if (s.IsValid() && s.isLoaded) n++;
            }

            return n;
        }

        /// <summary>
        /// Marks the next bootstrap pass to start a dedicated server.
        /// </summary>
        public static void RequestDedicatedServer()
        {
            // HandleScene and EnsureBootstrap read this flag. TryStartDedicatedServer clears it as
            // soon as it runs, even when it then returns without starting.
            DedicatedServerPending = true;
        }

        public static void ClearDedicatedServerPending()
        {
            DedicatedServerPending = false;
        }

        /// <summary>
        /// True only in the Editor when the given flag is set.
        /// </summary>
        public static bool ShouldRunAsServer(bool runAsServerInEditorFlag)
        {
            // Outside the Editor this is always false, whatever the flag.
            return Application.isEditor && runAsServerInEditorFlag;
        }

        /// <summary>
        /// With AfterSceneLoad, this runs after the first scene has already loaded, so that load
        /// never raised sceneLoaded for this handler. The direct HandleScene call below covers it.
        /// Removing the handler before adding it keeps a single subscription if this runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void HookSceneLoaded()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            HandleScene(SceneManager.GetActiveScene());
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            HandleScene(scene);
        }

        static bool IsGameScene(string name)
        {
            return name == Game3BallsScene || name == Game9BallScene || name == Game8BallScene
                || name == GameStraightScene || name == GameSnookerScene;
        }

        /// <summary>
        /// Bootstraps networking on game scenes. On non-game scenes the NetworkManager is
        /// torn down, except during dedicated boot or while running or pending as dedicated server.
        /// </summary>
        static void HandleScene(Scene scene)
        {
            // Non-game scenes keep the manager while a dedicated boot is under way, pending or
            // running, so the server is not torn down when it loads other scenes.
            if (!IsGameScene(scene.name))
            {
                if (SuppressGameSceneBootstrap || RunningAsDedicatedServer || DedicatedServerPending)
                    return;
                TeardownNetworkManagerIfAny();
                return;
            }

            // Game scenes loaded during a dedicated boot wait until
            // FinishDedicatedOnDemandBootstrap bootstraps them once.
            if (SuppressGameSceneBootstrap)
            {
                return;
            }

            // A running dedicated server loads one game scene per room; these loads must not
            // rebuild or replace its manager.
            if (RunningAsDedicatedServer)
            {
                return;
            }

            EnsureBootstrap(scene.name);
        }

        static void TeardownNetworkManagerIfAny()
        {
            if (NetworkManager.singleton == null)
            {
                return;
            }

            Debug.Log("[BilliardsNet] Tearing down NetworkManager (left game scene).");
            var managerObject = NetworkManager.singleton.gameObject;
            // The host is stopped only when something is active, so a manager that was never
            // started is simply destroyed.
            if (NetworkServer.active || NetworkClient.active)
            {
                NetworkManager.singleton.StopHost();
            }

            // Resets the dedicated state along with the manager, so the next game scene bootstraps
            // as LAN unless a dedicated server is requested again.
            RunningAsDedicatedServer = false;
            BilliardsOnlineMode.ClearDedicatedSeatLock();
            Object.Destroy(managerObject);
        }

        static void EnsureBootstrap(string sceneName)
        {
            var is9Ball = sceneName == Game9BallScene;
            var is8Ball = sceneName == Game8BallScene;
            var isStraight = sceneName == GameStraightScene;
            var isSnooker = sceneName == GameSnookerScene;
            // 3-Balls is the fallback, so any name other than the four others, including
            // Game_3Balls, gets 3-Balls replication.
            var is3Balls = !is9Ball && !is8Ball && !isStraight && !isSnooker;

            if (NetworkManager.singleton != null)
            {
                // The manager is reused only when it has the mode's replication component and none
                // of the other four. Example: a manager built for 8-Ball fails this check on
                // entering a 9-Ball scene, so it is stopped and rebuilt.
                var okReplication =
                    (is9Ball && NetworkManager.singleton.GetComponent<Billiards9BallReplication>() != null
                        && NetworkManager.singleton.GetComponent<Billiards8BallReplication>() == null
                        && NetworkManager.singleton.GetComponent<Billiards3BallsReplication>() == null
                        && NetworkManager.singleton.GetComponent<BilliardsStraightReplication>() == null
                        && NetworkManager.singleton.GetComponent<BilliardsSnookerReplication>() == null)
                    || (is8Ball && NetworkManager.singleton.GetComponent<Billiards8BallReplication>() != null
                        && NetworkManager.singleton.GetComponent<Billiards9BallReplication>() == null
                        && NetworkManager.singleton.GetComponent<Billiards3BallsReplication>() == null
                        && NetworkManager.singleton.GetComponent<BilliardsStraightReplication>() == null
                        && NetworkManager.singleton.GetComponent<BilliardsSnookerReplication>() == null)
                    || (isStraight && NetworkManager.singleton.GetComponent<BilliardsStraightReplication>() != null
                        && NetworkManager.singleton.GetComponent<Billiards9BallReplication>() == null
                        && NetworkManager.singleton.GetComponent<Billiards8BallReplication>() == null
                        && NetworkManager.singleton.GetComponent<Billiards3BallsReplication>() == null
                        && NetworkManager.singleton.GetComponent<BilliardsSnookerReplication>() == null)
                    || (isSnooker && NetworkManager.singleton.GetComponent<BilliardsSnookerReplication>() != null
                        && NetworkManager.singleton.GetComponent<Billiards9BallReplication>() == null
                        && NetworkManager.singleton.GetComponent<Billiards8BallReplication>() == null
                        && NetworkManager.singleton.GetComponent<Billiards3BallsReplication>() == null
                        && NetworkManager.singleton.GetComponent<BilliardsStraightReplication>() == null)
                    || (is3Balls && NetworkManager.singleton.GetComponent<Billiards3BallsReplication>() != null
                        && NetworkManager.singleton.GetComponent<Billiards9BallReplication>() == null
                        && NetworkManager.singleton.GetComponent<Billiards8BallReplication>() == null
                        && NetworkManager.singleton.GetComponent<BilliardsStraightReplication>() == null
                        && NetworkManager.singleton.GetComponent<BilliardsSnookerReplication>() == null);

                if (okReplication)
                {
                    // The built-in HUD is not used; matches start automatically.
                    var hud = NetworkManager.singleton.GetComponent<NetworkManagerHUD>();
                    if (hud != null)
                    {
                        hud.enabled = false;
                    }

                    // A reused manager can still pick up a pending dedicated or LAN start that was
                    // requested after it was built.
                    if (DedicatedServerPending)
                    {
                        TryStartDedicatedServer(NetworkManager.singleton);
                    }
                    else if (BilliardsLanMatch.IsAutoMatchPending)
                    {
                        TryStartPendingLanMatch(NetworkManager.singleton);
                    }

                    return;
                }

                Debug.Log($"[BilliardsNet] Rebuilding NetworkManager for {sceneName}");
                var managerObject = NetworkManager.singleton.gameObject;
                if (NetworkServer.active || NetworkClient.active)
                {
                    NetworkManager.singleton.StopHost();
                }

                // DestroyImmediate removes the old manager object before the replacement is
                // created below in this same call. Destroy would leave it alive until the end of
                // the frame.
                Object.DestroyImmediate(managerObject);
            }

            // If the player prefab is missing or has no NetworkIdentity, the method returns with
            // no manager at all, and nothing starts for this scene.
            var prefab = Resources.Load<GameObject>("NetworkPlayer");
            if (prefab == null)
            {
                Debug.LogError("[BilliardsNet] Missing Resources/NetworkPlayer prefab (needs NetworkIdentity).");
                return;
            }

            if (prefab.GetComponent<NetworkIdentity>() == null)
            {
                Debug.LogError("[BilliardsNet] NetworkPlayer prefab is missing NetworkIdentity.");
                return;
            }

            var go = new GameObject("BilliardsNetworkManager");
            Object.DontDestroyOnLoad(go);
            var kcp = go.AddComponent<KcpTransport>();
            kcp.Port = LanPort;
            // DualMode off means the socket is not dual-stack. The timeout, window sizes and
            // retransmit limit are set explicitly instead of using the transport defaults.
            kcp.DualMode = false;
            kcp.Timeout = 30_000;
            kcp.SendWindowSize = 4096;
            kcp.ReceiveWindowSize = 4096;
            kcp.MaxRetransmit = 40;

            // Exactly one replication component is added. This keeps the reuse check above true
            // for this scene on the next load.
            if (is9Ball)
            {
                go.AddComponent<Billiards9BallReplication>();
            }
            else if (is8Ball)
            {
                go.AddComponent<Billiards8BallReplication>();
            }
            else if (isStraight)
            {
                go.AddComponent<BilliardsStraightReplication>();
            }
            else if (isSnooker)
            {
                go.AddComponent<BilliardsSnookerReplication>();
            }
            else
            {
                go.AddComponent<Billiards3BallsReplication>();
            }

            // The manager is added after the transport and replication components and is then
            // wired to the transport explicitly.
            var nmComponent = go.AddComponent<BilliardsNetworkManager>();
            nmComponent.transport = kcp;
            nmComponent.networkAddress = "localhost"; // overridden on client
            nmComponent.playerPrefab = prefab;
            // Register the mode's pose sync prefab so Mirror can spawn it on clients.
            var poseSyncPrefab = Resources.Load<GameObject>(is9Ball ? "Billiards9BallPoseSync" : (is8Ball ? "Billiards8BallPoseSync" : (isStraight ? "BilliardsStraightPoseSync" : (isSnooker ? "BilliardsSnookerPoseSync" : "Billiards3BallsPoseSync"))));
            if (poseSyncPrefab != null && !nmComponent.spawnPrefabs.Contains(poseSyncPrefab))
            {
                nmComponent.spawnPrefabs.Add(poseSyncPrefab);
            }
            // Empty online and offline scenes stop Mirror from switching scenes on start or stop;
            // this class handles scene loads itself.
            nmComponent.offlineScene = string.Empty;
            nmComponent.onlineScene = string.Empty;
            nmComponent.autoCreatePlayer = true;
            // Dedicated cap is rooms times two plus two. With the default 4 rooms that is 10
            // connections; a LAN manager allows 2.
            nmComponent.maxConnections = DedicatedServerPending
                ? DedicatedMaxConnections + 2
                : PlayersPerMatch;

            // Scene interest management limits visibility per scene, so players in one room's
            // scene do not see another room's objects.
            if (DedicatedServerPending && go.GetComponent<SceneInterestManagement>() == null)
            {
                go.AddComponent<SceneInterestManagement>();
            }

            // Captured before the start calls, because TryStartDedicatedServer clears
            // DedicatedServerPending and the log must report the path actually taken.
            var isDedicatedPath = DedicatedServerPending;
            var hasMatch = !isDedicatedPath && BilliardsLanMatch.IsAutoMatchPending;
            if (isDedicatedPath)
            {
                TryStartDedicatedServer(nmComponent);
            }
            else if (hasMatch)
            {
                TryStartPendingLanMatch(nmComponent);
            }

            Debug.Log($"[BilliardsNet] Bootstrap in {sceneName} — Kcp port {LanPort}. DedicatedServer={isDedicatedPath} AutoLAN={hasMatch} NetworkManagerHUD disabled.");
        }

        static void TryStartDedicatedServer(NetworkManager nm)
        {
            if (nm == null) return;
            // Pending is cleared before the active check, so a start that is skipped here is not
            // retried on later scene loads.
            ClearDedicatedServerPending();
            if (NetworkServer.active || NetworkClient.active)
            {
                return;
            }

            nm.networkAddress = "localhost";
            // A LAN manager reused for this start still has the LAN cap and no room isolation.
            nm.maxConnections = DedicatedMaxConnections + 2;
            if (nm.GetComponent<SceneInterestManagement>() == null)
                nm.gameObject.AddComponent<SceneInterestManagement>();
            RunningAsDedicatedServer = true;
            // Every slot is emptied as the server starts, so it begins with zero tables and rooms
            // are filled in after the start.
            ClearAllDedicatedMatchSlots();
            BilliardsOnlineMode.ApplyAsDedicatedServer();
            Debug.Log($"[BilliardsNet] Dedicated StartServer on-demand (0 tables, cap={DedicatedMaxMatches}, Kcp {LanPort}, myturn=0).");
            nm.StartServer();
        }

        static void ApplyClientPort(NetworkManager nm)
        {
            if (nm == null) return;
            if (nm.transport is not KcpTransport kcp) return;
            // Only an exact match with the dedicated host address switches to the dedicated port;
            // every other address uses the LAN port.
            kcp.Port = nm.networkAddress == BilliardsLanMatch.DedicatedServerHost
                ? BilliardsLanMatch.DedicatedServerPort
                : LanPort;
        }

        static void TryStartPendingLanMatch(NetworkManager nm)
        {
            if (nm == null) return;
            // Something is already running, so the pending request is dropped instead of starting
            // a second session.
            if (NetworkServer.active || NetworkClient.active)
            {
                BilliardsLanMatch.ClearPending();
                return;
            }

            if (BilliardsLanMatch.HostPending)
            {
                // If listen hosting is not allowed, or the LAN port is already bound on this
                // machine, the inviter joins the dedicated server as a client instead of hosting.
                if (!BilliardsLanMatch.AllowLanListenHost || BilliardsLanMatch.IsLanPortBound())
                {
                    var joinHost = BilliardsLanMatch.DedicatedJoinAddress();
                    nm.networkAddress = joinHost;
                    ApplyClientPort(nm);
                    BilliardsLanMatch.ClearPending();
                    RunningAsDedicatedServer = false;
                    Debug.Log($"[BilliardsNet] HostPending killed — StartClient → dedicated {joinHost}.");
                    nm.StartClient();
                    return;
                }

                nm.networkAddress = "localhost";
                BilliardsLanMatch.ClearPending();
                RunningAsDedicatedServer = false;
                Debug.Log("[BilliardsNet] Auto LAN StartHost (inviter).");
                nm.StartHost();
            }
            else if (BilliardsLanMatch.ClientPending)
            {
                var host = BilliardsLanMatch.PendingAddress;
                // An empty or null address falls back to localhost. Surrounding whitespace is
                // trimmed before it is used for the port choice and the connection.
                if (string.IsNullOrEmpty(host)) host = "localhost";
                nm.networkAddress = host.Trim();
                ApplyClientPort(nm);
                BilliardsLanMatch.ClearPending();
                Debug.Log($"[BilliardsNet] Auto LAN StartClient → {nm.networkAddress}");
                nm.StartClient();
            }
        }
    }
}
