/*
 * Runs a billiards game over Mirror as a host, a plain client, or a dedicated server that holds
 * several tables at once. On the client, the first connect or scene change with a live connection
 * sends a single MatchJoinMessage. That message carries the pending match id, the inviter flag and
 * the active scene name. A ServerFullMessage, or a failed connect in selection mode 2, sends the
 * player back to the Settings scene with a dialog. On a dedicated server, join messages are stored
 * per connection and a coroutine started from OnServerAddPlayer does the rest: it resolves a match
 * id to a table index, loads that game's scene additively, waits for the table's replication,
 * spawns the player, gives seat 1 or 2, moves the player into the table scene and assigns the
 * seat. Static maps keyed by connection id, match id and table index hold this state; disconnects
 * and failures release seats and unload tables that no seat or connecting player still needs.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    /// <summary>
    /// Mirror network manager for host, client and dedicated-server roles.
    /// </summary>
    [AddComponentMenu("Billiards/Billiards Network Manager")]
    public class BilliardsNetworkManager : NetworkManager
    {
        /// <summary>
        /// Makes sure a client sends at most one MatchJoin per session. It is reset in
        /// OnStartClient and OnStopClient.
        /// </summary>
        private static bool _matchJoinSent;
        /// <summary>
        /// Set by the ServerFullMessage handler. OnClientDisconnect reads it and clears it to
        /// choose the "limit reached" dialog.
        /// </summary>
        private static bool _serverFull;
        /// <summary>
        /// True from OnClientConnect until the next disconnect. A disconnect while it is still
        /// false means the connection was never established.
        /// </summary>
        private static bool _connected;
        /// <summary>
        /// The table index and seat (1 or 2) held by one connection. matchId is empty for seats
        /// handed out by GetOrAllocateDedicatedAssignment.
        /// </summary>
        private struct DedicatedAssignment
        {
            public int matchIndex;
            public int seat;
            public string matchId;
        }

        /// <summary>
        /// Keyed by connection id. A table counts as occupied while any entry points at its index,
        /// and a table's taken seats are found by scanning every entry.
        /// </summary>
        private static readonly Dictionary<int, DedicatedAssignment> DedicatedSeats = new Dictionary<int, DedicatedAssignment>();
        /// <summary>
        /// The latest MatchJoin per connection, consumed by the add-player coroutine. A second
        /// message from the same connection overwrites the first.
        /// </summary>
        private static readonly Dictionary<int, MatchJoinMessage> PendingJoins = new Dictionary<int, MatchJoinMessage>();
        /// <summary>
        /// Reserves a table index for a match id as soon as the first player asks for it, before
        /// the table's scene exists.
        /// </summary>
        private static readonly Dictionary<string, int> MatchIdToTable = new Dictionary<string, int>();
        /// <summary>
        /// Table indices whose scene load is under way. These indices are neither handed out again
        /// by FindFreeDedicatedTableIndex nor unloaded by TryReleaseEmptyMatchReservation.
        /// </summary>
        private static readonly HashSet<int> TablesLoading = new HashSet<int>();
        /// <summary>
        /// The match id each connection is waiting on before it holds a seat. This keeps a freshly
        /// loaded table from being unloaded while its player is still on the way.
        /// </summary>
        private static readonly Dictionary<int, string> ConnectingMatchIds = new Dictionary<int, string>();
        /// <summary>
        /// Connections whose add-player coroutine is running. A second AddPlayer request for such a
        /// connection is dropped.
        /// </summary>
        private static readonly HashSet<int> AddPlayerInProgress = new HashSet<int>();
        /// <summary>
        /// The game scene name loaded, or being loaded, on each table index. ReplicationForTable
        /// uses it to pick the replication component.
        /// </summary>
        private static readonly Dictionary<int, string> TableGames = new Dictionary<int, string>();
        /// <summary>
        /// The game scene each connection asked for. Late-join allocation uses it to match only
        /// tables of the same game.
        /// </summary>
        private static readonly Dictionary<int, string> ConnGames = new Dictionary<int, string>();
        /// <summary>
        /// Per game scene, the generated match id that is currently open for a second player who
        /// joined without a match id.
        /// </summary>
        private static readonly Dictionary<string, string> NoidOpenByGame = new Dictionary<string, string>();
        /// <summary>
        /// Makes generated ids unique within one server run. It is reset only when a dedicated
        /// server starts.
        /// </summary>
        private static int _noidCounter;

        public override void OnStartHost()
        {
            base.OnStartHost();
            BilliardsOnlineMode.ApplyAsHost();
            Debug.Log("[BilliardsNet] Host started (server + local client).");
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Registered for every server role, but OnServerMatchJoinMessage ignores the message
            // unless this is a dedicated server.
            NetworkServer.RegisterHandler<MatchJoinMessage>(OnServerMatchJoinMessage);
            if (BilliardsNetworkBootstrap.RunningAsDedicatedServer)
            {
                // These maps are static and outlive the manager instance, so each dedicated start
                // begins with no tables, seats or open ids.
                DedicatedSeats.Clear();
                PendingJoins.Clear();
                MatchIdToTable.Clear();
                TablesLoading.Clear();
                ConnectingMatchIds.Clear();
                AddPlayerInProgress.Clear();
                TableGames.Clear();
                ConnGames.Clear();
                NoidOpenByGame.Clear();
                _noidCounter = 0;
                BilliardsOnlineMode.ApplyAsDedicatedServer();
            }
            // Spawns the replication object that matches the active scene, if that scene is one of
            // the five game scenes.
            SpawnPoseSyncForActiveScene();
        }

        public override void OnStopServer()
        {
            // Pairs with the registration in OnStartServer so the handler is not left registered
            // after the server stops.
            NetworkServer.UnregisterHandler<MatchJoinMessage>();
            PendingJoins.Clear();
            MatchIdToTable.Clear();
            TablesLoading.Clear();
            ConnectingMatchIds.Clear();
            AddPlayerInProgress.Clear();
            TableGames.Clear();
            ConnGames.Clear();
            NoidOpenByGame.Clear();
            base.OnStopServer();
        }

        public override void OnServerSceneChanged(string sceneName)
        {
            base.OnServerSceneChanged(sceneName);
            Debug.Log($"[BilliardsNet] OnServerSceneChanged {sceneName} — re-spawn PoseSync");
            // Spawn guards are reset before re-spawning so the new scene gets fresh replication
            // objects.
            ClearReplicationSpawnGuards();
            SpawnPoseSyncForActiveScene();
            if (BilliardsNetworkBootstrap.RunningAsDedicatedServer)
            {
                BilliardsOnlineMode.ApplyAsDedicatedServer();
                return;
            }
            BilliardsOnlineMode.ApplyAsHost();
        }

        public override void OnClientSceneChanged()
        {
            // Tried before the base call as well as in OnClientConnect. Whichever runs first with
            // a live connection sends the join, and it reports the scene active at that moment as
            // the game.
            TrySendDedicatedMatchJoin();
            base.OnClientSceneChanged();
            // A host's local client keeps host mode; only a pure client switches to client mode.
            if (!NetworkServer.active)
            {
                BilliardsOnlineMode.ApplyAsClient();
            }
            Debug.Log($"[BilliardsNet] OnClientSceneChanged role P{UISettings.myturn}");
        }

        /// <summary>
        /// Resets the spawn state of each of the five replication components present on this
        /// object. Components that are absent are skipped.
        /// </summary>
        private void ClearReplicationSpawnGuards()
        {
            var r9 = GetComponent<Billiards9BallReplication>();
            if (r9 != null)
            {
                r9.ResetSpawnState();
            }
            var r8 = GetComponent<Billiards8BallReplication>();
            if (r8 != null)
            {
                r8.ResetSpawnState();
            }
            var r3 = GetComponent<Billiards3BallsReplication>();
            if (r3 != null)
            {
                r3.ResetSpawnState();
            }
            var rs = GetComponent<BilliardsStraightReplication>();
            if (rs != null)
            {
                rs.ResetSpawnState();
            }
            var rn = GetComponent<BilliardsSnookerReplication>();
            if (rn != null)
            {
                rn.ResetSpawnState();
            }
        }

        /// <summary>
        /// Compares the active scene name against the five game scenes and adds the matching
        /// replication component on first use. Only that one component spawns; a scene matching
        /// none of them spawns nothing.
        /// </summary>
        private void SpawnPoseSyncForActiveScene()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (scene == BilliardsNetworkBootstrap.Game9BallScene)
            {
                var r = GetComponent<Billiards9BallReplication>();
                if (r == null)
                {
                    r = gameObject.AddComponent<Billiards9BallReplication>();
                }
                r.SpawnOnServer();
                return;
            }
            if (scene == BilliardsNetworkBootstrap.Game8BallScene)
            {
                var r = GetComponent<Billiards8BallReplication>();
                if (r == null)
                {
                    r = gameObject.AddComponent<Billiards8BallReplication>();
                }
                r.SpawnOnServer();
                return;
            }
            if (scene == BilliardsNetworkBootstrap.GameStraightScene)
            {
                var r = GetComponent<BilliardsStraightReplication>();
                if (r == null)
                {
                    r = gameObject.AddComponent<BilliardsStraightReplication>();
                }
                r.SpawnOnServer();
                return;
            }
            if (scene == BilliardsNetworkBootstrap.GameSnookerScene)
            {
                var r = GetComponent<BilliardsSnookerReplication>();
                if (r == null)
                {
                    r = gameObject.AddComponent<BilliardsSnookerReplication>();
                }
                r.SpawnOnServer();
                return;
            }
            if (scene == BilliardsNetworkBootstrap.Game3BallsScene)
            {
                var r = GetComponent<Billiards3BallsReplication>();
                if (r == null)
                {
                    r = gameObject.AddComponent<Billiards3BallsReplication>();
                }
                r.SpawnOnServer();
            }
        }

        public override void OnStartClient()
        {
            // Clears the previous session's flags so an earlier full or connected state cannot
            // affect this session's disconnect handling.
            _matchJoinSent = false;
            _serverFull = false;
            _connected = false;
            // ReplaceHandler is used so that starting the client again swaps in the handler
            // instead of adding a second one.
            NetworkClient.ReplaceHandler<ServerFullMessage>(OnClientServerFull);
            base.OnStartClient();
            if (!NetworkServer.active)
            {
                BilliardsOnlineMode.ApplyAsClient();
            }
            Debug.Log($"[BilliardsNet] Client starting toward {networkAddress}.");
        }

        public override void OnClientConnect()
        {
            // Set before anything else so OnClientDisconnect can tell a dropped session from a
            // connection that never succeeded.
            _connected = true;
            TrySendDedicatedMatchJoin();
            base.OnClientConnect();
            if (!NetworkServer.active)
            {
                BilliardsOnlineMode.ApplyAsClient();
            }
            Debug.Log($"[BilliardsNet] Client connected as P{UISettings.myturn}.");
        }

        /// <summary>
        /// Skipped in host mode, after a first send, and while there is no live client connection.
        /// Each send reads the pending match data and then clears it.
        /// </summary>
        private void TrySendDedicatedMatchJoin()
        {
            if (NetworkServer.active) return;
            if (_matchJoinSent) return;
            if (!NetworkClient.active || NetworkClient.connection == null) return;

            var join = new MatchJoinMessage
            {
                matchId = BilliardsLanMatch.PendingMatchId ?? "",
                isInviter = BilliardsLanMatch.PendingIsInviter,
                gameScene = SceneManager.GetActiveScene().name
            };
            NetworkClient.connection.Send(join);
            _matchJoinSent = true;
            Debug.Log($"[BilliardsNet] Sent MatchJoin matchId={join.matchId} inviter={join.isInviter} game={join.gameScene}");
            BilliardsLanMatch.ClearMatchJoin();
        }

        private static void OnClientServerFull(ServerFullMessage msg)
        {
            // Stopping the client triggers OnClientDisconnect, which sees this flag and shows the
            // server-limit dialog.
            _serverFull = true;
            Debug.Log("[BilliardsNet] Server full — returning to gameroom.");
            if (NetworkManager.singleton != null)
            {
                NetworkManager.singleton.StopClient();
            }
        }

        public override void OnClientDisconnect()
        {
            base.OnClientDisconnect();
            // Example: the server is unreachable, so OnClientConnect never ran and _connected is
            // false; with selectionMode 2 this gives "Server not available". A disconnect after a
            // successful connect returns early and leaves the UI untouched.
            bool connectFailed = !_connected && UISettings.selectionMode == 2;
            _connected = false;
            if (!_serverFull && !connectFailed)
            {
                return;
            }

            // Captured before the flag is cleared because it picks the dialog text below.
            bool fromFullMessage = _serverFull;
            _serverFull = false;
            // Resets the invite and status fields, leaves online mode, drops pending match data
            // and then loads the Settings scene with the chosen message.
            GUIQuabetix.invited = "";
            GUIQuabetix.invitedby = "";
            GUIQuabetix.opponent = "";
            GUIQuabetix.msgstring = "";
            GUIQuabetix.hidesome = false;
            GUIQuabetix.status = "available#";
            UISettings.onlinemode = false;
            BilliardsLanMatch.ClearPending();
            BilliardsLanMatch.ClearMatchJoin();
            UISettings.selectionMode = 2;
            UISettings.serverDialog = fromFullMessage
                ? "The server has reached its limit. Please wait until there are fewer simultaneous matches."
                : "Server not available";
            SceneManager.LoadScene("Settings");
        }

        public override void OnStopClient()
        {
            _matchJoinSent = false;
            // Clears the dedicated seat lock so the next session does not start with the previous
            // seat.
            BilliardsOnlineMode.ClearDedicatedSeatLock();
            base.OnStopClient();
        }

        public override void OnServerConnect(NetworkConnectionToClient conn)
        {
            base.OnServerConnect(conn);
            Debug.Log($"[BilliardsNet] Server: client connected id={conn.connectionId}. players={numPlayers}");
        }

        /// <summary>
        /// Only stores the message. DedicatedAddPlayerWhenJoinReady polls PendingJoins for it,
        /// because the join can arrive before or after AddPlayer.
        /// </summary>
        private void OnServerMatchJoinMessage(NetworkConnectionToClient conn, MatchJoinMessage msg)
        {
            if (conn == null) return;
            if (!BilliardsOnlineMode.IsDedicatedServer) return;

            PendingJoins[conn.connectionId] = msg;
            Debug.Log($"[BilliardsNet] MatchJoin from conn={conn.connectionId} matchId={msg.matchId} inviter={msg.isInviter} game={msg.gameScene}");
        }

        /// <summary>
        /// Returns false with seat 0 when the connection has no assignment.
        /// </summary>
        public static bool TryGetDedicatedSeat(int connectionId, out int seat)
        {
            if (DedicatedSeats.TryGetValue(connectionId, out var assignment))
            {
                seat = assignment.seat;
                return true;
            }
            seat = 0;
            return false;
        }

        /// <summary>
        /// Returns false with matchIndex -1 and seat 0 when the connection has no assignment.
        /// </summary>
        public static bool TryGetDedicatedMatch(int connectionId, out int matchIndex, out int seat)
        {
            if (DedicatedSeats.TryGetValue(connectionId, out var assignment))
            {
                matchIndex = assignment.matchIndex;
                seat = assignment.seat;
                return true;
            }
            matchIndex = -1;
            seat = 0;
            return false;
        }

        public static int GetOrAllocateDedicatedSeat(NetworkConnectionToClient conn)
            => GetOrAllocateDedicatedAssignment(conn, out _);

        /// <summary>
        /// Returns an existing assignment unchanged. Otherwise it seats the connection on the first
        /// loaded table of the same game that has a free seat, giving P1 before P2. Example: table
        /// 0 has only seat 1 taken and table 1 is empty, so the connection gets table 0, seat 2.
        /// With no match it returns 0 and matchIndex -1.
        /// </summary>
        public static int GetOrAllocateDedicatedAssignment(NetworkConnectionToClient conn, out int matchIndex)
        {
            matchIndex = -1;
            if (conn == null) return 0;
            if (DedicatedSeats.TryGetValue(conn.connectionId, out var existing))
            {
                matchIndex = existing.matchIndex;
                return existing.seat;
            }

            // A connection with no recorded game, which means it has not passed the add-player
            // checks, gets no seat.
            if (!ConnGames.TryGetValue(conn.connectionId, out var gameName))
            {
                return 0;
            }

            // Late join: first loaded table of the same game with a free seat
            int maxMatches = BilliardsNetworkBootstrap.DedicatedMaxMatches;
            for (int idx = 0; idx < maxMatches; idx++)
            {
                // Only tables whose scene is registered as loaded are considered; tables still
                // loading are skipped.
                if (!BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(idx, out _)) continue;
                if (!TableGames.TryGetValue(idx, out var tableGame) || tableGame != gameName) continue;
                bool hasP1 = false, hasP2 = false;
                foreach (var kv in DedicatedSeats)
                {
                    if (kv.Value.matchIndex != idx) continue;
                    if (kv.Value.seat == 1) hasP1 = true;
                    else if (kv.Value.seat == 2) hasP2 = true;
                }
                // Example: seat 1 taken and seat 2 free gives 2; both taken gives 0, and the loop
                // moves to the next table.
                int freeSeat = !hasP1 ? 1 : (!hasP2 ? 2 : 0);
                if (freeSeat >= 1)
                {
                    // The empty matchId makes UnloadDedicatedMatchTable look up the table's id
                    // through MatchIdToTable instead.
                    DedicatedSeats[conn.connectionId] = new DedicatedAssignment
                    {
                        matchIndex = idx,
                        seat = freeSeat,
                        matchId = ""
                    };
                    matchIndex = idx;
                    return freeSeat;
                }
            }

            return 0;
        }

        /// <summary>
        /// The inviter gets seat 1 and anyone else gets seat 2. Example: two non-inviters arrive
        /// with the same id; the first gets seat 2, and the second gets 0 and is disconnected by
        /// the caller.
        /// </summary>
        private static int AllocateSeatForMatchId(NetworkConnectionToClient conn, string matchId, bool isInviter, out int matchIndex)
        {
            matchIndex = -1;
            if (conn == null) return 0;
            if (DedicatedSeats.TryGetValue(conn.connectionId, out var existing))
            {
                matchIndex = existing.matchIndex;
                return existing.seat;
            }
            if (string.IsNullOrEmpty(matchId)) return 0;
            if (!MatchIdToTable.TryGetValue(matchId, out int idx)) return 0;
            // Set even when no seat is given, so the caller can still release the table
            // reservation.
            matchIndex = idx;

            int seat = isInviter ? 1 : 2;
            foreach (var kv in DedicatedSeats)
            {
                if (kv.Value.matchIndex == idx && kv.Value.seat == seat)
                {
                    Debug.LogWarning($"[BilliardsNet] Dedicated: seat P{seat} already taken for matchId={matchId}");
                    return 0;
                }
            }

            DedicatedSeats[conn.connectionId] = new DedicatedAssignment
            {
                matchIndex = idx,
                seat = seat,
                matchId = matchId
            };
            return seat;
        }

        /// <summary>
        /// Returns the first index below DedicatedMaxMatches that is not loading, not reserved by a
        /// match id and has no loaded scene; otherwise -1. Example: with a maximum of 3, table 0
        /// loaded and table 1 loading, the result is 2. A result of -1 becomes the server-full
        /// path.
        /// </summary>
        private static int FindFreeDedicatedTableIndex()
        {
            int maxMatches = BilliardsNetworkBootstrap.DedicatedMaxMatches;
            for (int idx = 0; idx < maxMatches; idx++)
            {
                bool inUse = TablesLoading.Contains(idx);
                if (!inUse)
                {
                    foreach (var kv in MatchIdToTable)
                    {
                        if (kv.Value == idx)
                        {
                            inUse = true;
                            break;
                        }
                    }
                }
                if (!inUse && BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(idx, out _))
                {
                    inUse = true;
                }
                if (!inUse) return idx;
            }
            return -1;
        }

        /// <summary>When MatchJoin has no matchId: open table (P2) or new table (P1).</summary>
        private static void ResolveMatchId(ref string matchId, ref bool isInviter, string gameScene)
        {
            // A supplied match id is kept together with the client's own inviter flag.
            if (!string.IsNullOrEmpty(matchId)) return;

            // The open id is reused only while it still maps to a table, and only if that table's
            // seat 2 is free.
            if (NoidOpenByGame.TryGetValue(gameScene, out var openId) && MatchIdToTable.ContainsKey(openId))
            {
                // Skip tables whose P2 seat is already taken
                int t = MatchIdToTable[openId];
                bool hasP2 = false;
                foreach (var kv in DedicatedSeats)
                {
                    if (kv.Value.matchIndex == t && kv.Value.seat == 2) hasP2 = true;
                }
                if (!hasP2)
                {
                    matchId = openId;
                    isInviter = false;
                    return;
                }
                // The table is full, so its open id is dropped and a new one is generated below.
                NoidOpenByGame.Remove(gameScene);
            }

            // Example: with the counter at 0, the first idless join for a scene gets
            // "noid-<scene>-0" as inviter (seat 1). The next idless join for that scene gets the
            // same id as non-inviter (seat 2).
            string newId = $"noid-{gameScene}-{_noidCounter++}";
            NoidOpenByGame[gameScene] = newId;
            matchId = newId;
            isInviter = true;
        }

        public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (conn == null) return;
                // HashSet.Add returns false when a coroutine for this connection is already
                // running, so repeated AddPlayer requests are ignored.
                if (!AddPlayerInProgress.Add(conn.connectionId))
                {
                    Debug.Log($"[BilliardsNet] Dedicated: skip duplicate AddPlayer conn={conn.connectionId}");
                    return;
                }
                StartCoroutine(DedicatedAddPlayerWhenJoinReady(conn));
                return;
            }

            // Host and non-dedicated servers spawn the player immediately through Mirror's
            // default.
            base.OnServerAddPlayer(conn);
        }

        /// <summary>
        /// Returns null when no game is recorded for the table.
        /// </summary>
        private IDedicatedMatchReplication ReplicationForTable(int matchIndex)
        {
            if (!TableGames.TryGetValue(matchIndex, out var game)) return null;
            return BilliardsDedicatedGames.GetOrAddReplication(gameObject, game);
        }

        /// <summary>
        /// A table is ready only once its game's replication reports that this match index is
        /// ready.
        /// </summary>
        private bool DedicatedPoseReady(int matchIndex)
        {
            var rep = ReplicationForTable(matchIndex);
            return rep != null && rep.IsDedicatedMatchReady(matchIndex);
        }

        /// <summary>
        /// Every exit path removes the connection from AddPlayerInProgress. Exits after
        /// ConnectingMatchIds was set also remove the connection from that map, so a later
        /// AddPlayer for the same connection can start again.
        /// </summary>
        private IEnumerator DedicatedAddPlayerWhenJoinReady(NetworkConnectionToClient conn)
        {
            // If conn is null, connId is -1, which is never in the connections map, so the loop
            // and the next check end the coroutine at once.
            int connId = conn != null ? conn.connectionId : -1;
            float waited = 0f;
            // Waits up to 2 seconds of unscaled time for the MatchJoin. If none arrives, it
            // continues with an empty match id and game, which fall back below.
            while (NetworkServer.connections.ContainsKey(connId) && !PendingJoins.ContainsKey(conn.connectionId) && waited < 2.0f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!NetworkServer.connections.ContainsKey(connId))
            {
                AddPlayerInProgress.Remove(connId);
                yield break;
            }
            // A player object already exists for this connection — never double-spawn.
            if (conn.identity != null)
            {
                AddPlayerInProgress.Remove(connId);
                yield break;
            }

            string matchId = "";
            bool isInviter = false;
            string gameScene = "";
            if (PendingJoins.TryGetValue(conn.connectionId, out var join))
            {
                matchId = join.matchId ?? "";
                isInviter = join.isInviter;
                gameScene = join.gameScene ?? "";
                PendingJoins.Remove(conn.connectionId);
            }
            // A missing game scene falls back to the default game, so a client that sent no join
            // still gets a table.
            if (string.IsNullOrEmpty(gameScene))
            {
                gameScene = BilliardsDedicatedGames.FallbackScene;
                Debug.Log($"[BilliardsNet] Dedicated: conn={conn.connectionId} sent no game — fallback {gameScene}");
            }
            if (!BilliardsDedicatedGames.IsSupported(gameScene))
            {
                Debug.LogWarning($"[BilliardsNet] Dedicated: reject conn={conn.connectionId} — unsupported game '{gameScene}'");
                AddPlayerInProgress.Remove(connId);
                conn.Disconnect();
                yield break;
            }
            // Recorded before the match id is resolved so late-join allocation can match this
            // connection's game.
            ConnGames[conn.connectionId] = gameScene;
            ResolveMatchId(ref matchId, ref isInviter, gameScene);

            // Registered before any waiting so neither the end of the table load nor
            // TryReleaseEmptyMatchReservation unloads the table while this player waits.
            ConnectingMatchIds[conn.connectionId] = matchId;
            int matchIndex = -1;
            // A known match id reuses its table. Its game must equal the one requested, because
            // the table's loaded scene cannot change.
            if (MatchIdToTable.TryGetValue(matchId, out matchIndex))
            {
                // Table already hosts this game — do not reload another scene
                if (TableGames.TryGetValue(matchIndex, out var existingGame) && existingGame != gameScene)
                {
                    Debug.LogWarning($"[BilliardsNet] Dedicated: reject conn={conn.connectionId} — game '{gameScene}' != table {matchIndex} game '{existingGame}' (matchId={matchId})");
                    ConnectingMatchIds.Remove(conn.connectionId);
                    AddPlayerInProgress.Remove(connId);
                    conn.Disconnect();
                    yield break;
                }
            }
            else
            {
                // An unknown match id reserves a new table, records its game and starts the load
                // unless that table is already loading or loaded.
                matchIndex = FindFreeDedicatedTableIndex();
                if (matchIndex < 0)
                {
                    Debug.LogWarning($"[BilliardsNet] Dedicated: reject conn={conn.connectionId} — {BilliardsNetworkBootstrap.DedicatedMaxMatches} matches full (matchId={matchId})");
                    ConnectingMatchIds.Remove(conn.connectionId);
                    // The client gets ServerFullMessage and one real-time second before the
                    // disconnect, so it can react with the server-full dialog; the connection may
                    // have closed during the wait.
                    conn.Send(new ServerFullMessage(), Channels.Reliable);
                    yield return new WaitForSecondsRealtime(1.0f);
                    AddPlayerInProgress.Remove(connId);
                    if (conn != null && NetworkServer.connections.ContainsKey(connId)) conn.Disconnect();
                    yield break;
                }
                // The reservation is made before the load starts, so a second player with the same
                // id finds this table instead of reserving another.
                MatchIdToTable[matchId] = matchIndex;
                TableGames[matchIndex] = gameScene;
                if (!TablesLoading.Contains(matchIndex)
                    && !BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(matchIndex, out _))
                {
                    TablesLoading.Add(matchIndex);
                    StartCoroutine(LoadDedicatedMatchTable(matchIndex, matchId));
                }
            }

            // Waits up to 60 seconds for both the scene and its replication to be ready, checking
            // each frame whether the player is still connected.
            float elapsed = 0f;
            while (elapsed < 60.0f)
            {
                if (!NetworkServer.connections.ContainsKey(connId))
                {
                    AddPlayerInProgress.Remove(connId);
                    yield break;
                }
                bool sceneReady = BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(matchIndex, out _);
                bool poseReady = DedicatedPoseReady(matchIndex);
                if (sceneReady && poseReady) break;
                // After FailLoad removes the mapping and the loading flag, the table will never
                // become ready, so the wait ends early.
                if (!MatchIdToTable.ContainsKey(matchId) && !TablesLoading.Contains(matchIndex))
                {
                    Debug.LogWarning($"[BilliardsNet] Dedicated: load aborted for matchId={matchId}");
                    ConnectingMatchIds.Remove(conn.connectionId);
                    AddPlayerInProgress.Remove(connId);
                    conn.Disconnect();
                    yield break;
                }
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!NetworkServer.connections.ContainsKey(connId))
            {
                AddPlayerInProgress.Remove(connId);
                yield break;
            }
            // On timeout, the reservation is released if no one else needs the table.
            if (!BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(matchIndex, out _) || !DedicatedPoseReady(matchIndex))
            {
                Debug.LogWarning($"[BilliardsNet] Dedicated: scene/PoseSync timeout match={matchIndex} matchId={matchId}");
                ConnectingMatchIds.Remove(conn.connectionId);
                AddPlayerInProgress.Remove(connId);
                TryReleaseEmptyMatchReservation(matchIndex, matchId);
                conn.Disconnect();
                yield break;
            }
            // Checked again because a player object could have been created during the waits.
            if (conn.identity != null)
            {
                AddPlayerInProgress.Remove(connId);
                yield break;
            }

            // Mirror creates the player object first and the seat is allocated afterwards, so a
            // seat failure disconnects a player that was already spawned.
            base.OnServerAddPlayer(conn);
            int seat = AllocateSeatForMatchId(conn, matchId, isInviter, out matchIndex);
            ConnectingMatchIds.Remove(conn.connectionId);
            if (seat < 1)
            {
                Debug.LogWarning($"[BilliardsNet] Dedicated: no free seat for conn={conn.connectionId} matchId={matchId}");
                TryReleaseEmptyMatchReservation(matchIndex, matchId);
                AddPlayerInProgress.Remove(connId);
                conn.Disconnect();
                yield break;
            }

            // Stop handing out the open id once this match has both P1 and P2.
            if (NoidOpenByGame.TryGetValue(gameScene, out var noidForGame) && matchId == noidForGame)
            {
                // Scans every seat on this table for both P1 and P2.
                bool hasP1 = false, hasP2 = false;
                foreach (var kv in DedicatedSeats)
                {
                    if (kv.Value.matchIndex != matchIndex) continue;
                    if (kv.Value.seat == 1) hasP1 = true;
                    if (kv.Value.seat == 2) hasP2 = true;
                }
                if (hasP1 && hasP2) NoidOpenByGame.Remove(gameScene);
            }

            // The player moves into the table scene first; seat assignment is then retried over
            // the following frames.
            MovePlayerToDedicatedMatchScene(conn, matchIndex);
            StartCoroutine(AssignDedicatedSeatWhenReady(conn, matchIndex, seat));
            Debug.Log($"[BilliardsNet] Dedicated: conn={conn.connectionId} → table={matchIndex} game={gameScene} seat=P{seat} matchId={matchId} inviter={isInviter}");
            AddPlayerInProgress.Remove(connId);
        }

        /// <summary>
        /// Loads the game scene additively with its own 3D physics scene, so each table simulates
        /// separately from the others. Any failure calls FailLoad, which makes the waiting joins
        /// give up.
        /// </summary>
        private IEnumerator LoadDedicatedMatchTable(int matchIndex, string matchId)
        {
            if (BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(matchIndex, out _))
            {
                TablesLoading.Remove(matchIndex);
                yield break;
            }
            // Added here as well so the table stays blocked from reuse for the whole load.
            TablesLoading.Add(matchIndex);

            string gameScene;
            if (!TableGames.TryGetValue(matchIndex, out gameScene) || !BilliardsDedicatedGames.IsSupported(gameScene))
            {
                Debug.LogError($"[BilliardsNet] Dedicated: no game for table {matchIndex} (matchId={matchId})");
                FailLoad(matchIndex, matchId);
                yield break;
            }
            Debug.Log($"[BilliardsNet] Dedicated: loading table {matchIndex} for matchId={matchId} game={gameScene}");

            LoadSceneParameters parameters = new LoadSceneParameters(LoadSceneMode.Additive, LocalPhysicsMode.Physics3D);
            // Several tables can have scenes with the same name loaded. The snapshot lets
            // FindNewScene pick the one instance that did not exist before this load.
            HashSet<Scene> before = SnapshotSceneHandles();
            AsyncOperation op = SceneManager.LoadSceneAsync(gameScene, parameters);
            if (op == null)
            {
                Debug.LogError($"[BilliardsNet] Dedicated: LoadSceneAsync failed match={matchIndex}");
                FailLoad(matchIndex, matchId);
                yield break;
            }
            yield return op;

            Scene newScene = FindNewScene(before, gameScene);
            if (!newScene.IsValid() || !newScene.isLoaded)
            {
                Debug.LogError($"[BilliardsNet] Dedicated: scene not found after load match={matchIndex}");
                FailLoad(matchIndex, matchId);
                yield break;
            }

            // Each table scene ships its own AudioListener; Unity allows only one enabled listener.
            bool hasActiveListener = false;
            int sceneCount = SceneManager.sceneCount;
            for (int si = 0; si < sceneCount && !hasActiveListener; si++)
            {
                Scene other = SceneManager.GetSceneAt(si);
                if (!other.IsValid() || !other.isLoaded || other.handle == newScene.handle) continue;
                foreach (var root in other.GetRootGameObjects())
                {
                    foreach (var listener in root.GetComponentsInChildren<AudioListener>(true))
                    {
                        if (listener != null && listener.enabled)
                        {
                            hasActiveListener = true;
                            break;
                        }
                    }
                    if (hasActiveListener) break;
                }
            }
            // New-scene listeners are disabled only when another loaded scene already has an
            // enabled one, so the first table keeps its own listener.
            if (hasActiveListener)
            {
                foreach (var root in newScene.GetRootGameObjects())
                {
                    foreach (var listener in root.GetComponentsInChildren<AudioListener>(true))
                    {
                        listener.enabled = false;
                    }
                }
            }

            BilliardsNetworkBootstrap.SetDedicatedMatchScene(matchIndex, newScene);
            // The first active table becomes the active scene; later tables leave the active scene
            // unchanged.
            if (BilliardsNetworkBootstrap.CountActiveDedicatedMatches() == 1)
            {
                SceneManager.SetActiveScene(newScene);
            }

            var rep = BilliardsDedicatedGames.GetOrAddReplication(gameObject, gameScene);
            // A null result, whether the replication or the spawn is missing, rolls back the
            // reservation and unloads the new scene.
            var pose = rep?.SpawnDedicatedMatch(matchIndex, newScene);
            if (pose == null)
            {
                Debug.LogError($"[BilliardsNet] Dedicated: PoseSync spawn failed match={matchIndex}");
                FailLoad(matchIndex, matchId);
                if (newScene.IsValid() && newScene.isLoaded) SceneManager.UnloadSceneAsync(newScene);
                BilliardsNetworkBootstrap.ClearDedicatedMatchSlot(matchIndex);
                yield break;
            }

            TablesLoading.Remove(matchIndex);
            Debug.Log($"[BilliardsNet] Dedicated: table {matchIndex} ready (matchId={matchId}, handle={newScene.handle})");

            // If every player waiting on this table left during the load, the table is unloaded
            // right away. TryReleaseEmptyMatchReservation skips tables that are still loading.
            bool stillNeeded = false;
            foreach (var kv in DedicatedSeats)
            {
                if (kv.Value.matchIndex == matchIndex)
                {
                    stillNeeded = true;
                    break;
                }
            }
            if (!stillNeeded)
            {
                foreach (var kv in ConnectingMatchIds)
                {
                    if (kv.Value == matchId)
                    {
                        stillNeeded = true;
                        break;
                    }
                }
            }
            if (!stillNeeded)
            {
                StartCoroutine(UnloadDedicatedMatchTable(matchIndex, matchId));
            }
        }

        /// <summary>
        /// Removes the mapping only if it still points at this table, so the same id mapped to
        /// another table is untouched.
        /// </summary>
        private void FailLoad(int matchIndex, string matchId)
        {
            TablesLoading.Remove(matchIndex);
            TableGames.Remove(matchIndex);
            if (!string.IsNullOrEmpty(matchId) && MatchIdToTable.TryGetValue(matchId, out var existingIdx) && existingIdx == matchIndex)
            {
                MatchIdToTable.Remove(matchId);
            }
            BilliardsNetworkBootstrap.ClearDedicatedMatchSlot(matchIndex);
        }

        /// <summary>
        /// Scene values compare by handle, so the set identifies scene instances rather than scene
        /// names.
        /// </summary>
        private static HashSet<Scene> SnapshotSceneHandles()
        {
            var set = new HashSet<Scene>();
            int count = SceneManager.sceneCount;
            for (int i = 0; i < count; i++)
            {
                set.Add(SceneManager.GetSceneAt(i));
            }
            return set;
        }

        /// <summary>
        /// Returns an invalid default Scene when no new scene with that name is loaded.
        /// </summary>
        private static Scene FindNewScene(HashSet<Scene> beforeHandles, string sceneName)
        {
            int count = SceneManager.sceneCount;
            for (int i = 0; i < count; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                if (!s.IsValid() || !s.isLoaded) continue;
                if (s.name != sceneName) continue;
                if (!beforeHandles.Contains(s)) return s;
            }
            return default;
        }

        private void MovePlayerToDedicatedMatchScene(NetworkConnectionToClient conn, int matchIndex)
        {
            if (!BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(matchIndex, out var matchScene))
            {
                Debug.LogWarning($"[BilliardsNet] Dedicated: cannot move player — match scene {matchIndex} missing");
                return;
            }
            if (conn.identity == null)
            {
                Debug.LogWarning($"[BilliardsNet] Dedicated: conn={conn.connectionId} has no player NetworkIdentity after AddPlayer");
                return;
            }
            GameObject playerObject = conn.identity.gameObject;
            // Unity moves only root objects between scenes, so the player is unparented first
            // while its world position is kept.
            if (playerObject.transform.parent != null)
            {
                playerObject.transform.SetParent(null, true);
            }
            SceneManager.MoveGameObjectToScene(playerObject, matchScene);
            Debug.Log($"[BilliardsNet] Dedicated: moved player conn={conn.connectionId} → match {matchIndex} ({matchScene.name})");
        }

        /// <summary>
        /// Retries for up to 90 frames until the table's replication accepts the seat, and stops
        /// early if the connection closes.
        /// </summary>
        private IEnumerator AssignDedicatedSeatWhenReady(NetworkConnectionToClient conn, int matchIndex, int seat)
        {
            const int maxFrames = 90;
            for (int i = 0; i < maxFrames; i++)
            {
                if (!NetworkServer.connections.ContainsKey(conn.connectionId)) yield break;
                var rep = ReplicationForTable(matchIndex);
                if (rep != null && rep.TryAssignDedicatedSeat(conn, matchIndex, seat))
                {
                    Debug.Log($"[BilliardsNet] Dedicated: assign match={matchIndex} seat P{seat} → conn={conn.connectionId}");
                    yield break;
                }
                yield return null;
            }
            Debug.LogWarning($"[BilliardsNet] Dedicated: PoseSync missing for match={matchIndex}; cannot assign seat P{seat} to conn={(conn != null ? conn.connectionId : -1)}");
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            // Clears every per-connection entry. Then it releases a table the player was still
            // waiting for, and unloads the table the player sat at if no seat on it remains.
            if (conn != null)
            {
                int matchIndex = -1;
                string matchId = null;
                if (DedicatedSeats.TryGetValue(conn.connectionId, out var left))
                {
                    matchIndex = left.matchIndex;
                    matchId = left.matchId;
                }
                DedicatedSeats.Remove(conn.connectionId);
                PendingJoins.Remove(conn.connectionId);
                ConnGames.Remove(conn.connectionId);
                AddPlayerInProgress.Remove(conn.connectionId);
                if (ConnectingMatchIds.TryGetValue(conn.connectionId, out var pendingMatchId))
                {
                    ConnectingMatchIds.Remove(conn.connectionId);
                    if (MatchIdToTable.TryGetValue(pendingMatchId, out var pendingIdx))
                    {
                        TryReleaseEmptyMatchReservation(pendingIdx, pendingMatchId);
                    }
                }
                if (matchIndex >= 0)
                {
                    bool stillNeeded = false;
                    foreach (var kv in DedicatedSeats)
                    {
                        if (kv.Value.matchIndex == matchIndex) { stillNeeded = true; break; }
                    }
                    if (!stillNeeded)
                    {
                        StartCoroutine(UnloadDedicatedMatchTable(matchIndex, matchId));
                    }
                }
                Debug.Log($"[BilliardsNet] Server: client disconnected id={conn.connectionId}.");
            }
            base.OnServerDisconnect(conn);
        }

        /// <summary>
        /// Unloads only when no seat is on the table, no connecting player is waiting for the match
        /// id, and no load is under way.
        /// </summary>
        private void TryReleaseEmptyMatchReservation(int matchIndex, string matchId)
        {
            foreach (var kv in DedicatedSeats)
            {
                if (kv.Value.matchIndex == matchIndex) return;
            }
            foreach (var kv in ConnectingMatchIds)
            {
                if (kv.Value == matchId) return;
            }
            if (TablesLoading.Contains(matchIndex)) return;
            StartCoroutine(UnloadDedicatedMatchTable(matchIndex, matchId));
        }

        /// <summary>
        /// Runs deferred, so seats are checked again first: a player seated in the meantime keeps
        /// the table.
        /// </summary>
        private IEnumerator UnloadDedicatedMatchTable(int matchIndex, string matchIdHint)
        {
            foreach (var kv in DedicatedSeats)
            {
                if (kv.Value.matchIndex == matchIndex)
                    yield break;
            }

            // Late-join seats carry an empty id, so the id is found by reverse lookup in
            // MatchIdToTable.
            string removeId = matchIdHint;
            if (string.IsNullOrEmpty(removeId))
            {
                foreach (var kv in MatchIdToTable)
                {
                    if (kv.Value == matchIndex)
                    {
                        removeId = kv.Key;
                        break;
                    }
                }
            }
            if (!string.IsNullOrEmpty(removeId))
            {
                MatchIdToTable.Remove(removeId);
            }

            // Removes the open id as well, so idless joins stop being sent to a table that is
            // going away.
            string openIdRemove = null;
            foreach (var kv in NoidOpenByGame)
            {
                if (kv.Value == removeId) { openIdRemove = kv.Key; break; }
            }
            if (openIdRemove != null) NoidOpenByGame.Remove(openIdRemove);

            var rep = ReplicationForTable(matchIndex);
            if (rep != null)
            {
                rep.DestroyDedicatedMatch(matchIndex);
            }
            TableGames.Remove(matchIndex);

            // Waits one frame after the replication is destroyed before switching or unloading
            // scenes.
            yield return null;
            if (BilliardsNetworkBootstrap.TryGetDedicatedMatchScene(matchIndex, out var matchScene))
            {
                Scene active = SceneManager.GetActiveScene();
                if (active.handle == matchScene.handle)
                {
                    // Picks a loaded scene other than the table. It stops at "Splash" if one is
                    // found; otherwise it ends on the last such scene in order.
                    Scene fallback = default;
                    int count = SceneManager.sceneCount;
                    for (int i = 0; i < count; i++)
                    {
                        Scene s = SceneManager.GetSceneAt(i);
                        if (!s.IsValid() || !s.isLoaded) continue;
                        if (s.handle == matchScene.handle) continue;
                        fallback = s;
                        if (s.name == "Splash") break;
                    }
                    if (fallback.IsValid())
                    {
                        SceneManager.SetActiveScene(fallback);
                    }
                }
                var op = SceneManager.UnloadSceneAsync(matchScene);
                if (op != null) yield return op;
            }
            // The slot and loading flag are cleared last, so FindFreeDedicatedTableIndex cannot
            // reuse the index until the unload has finished.
            BilliardsNetworkBootstrap.ClearDedicatedMatchSlot(matchIndex);
            TablesLoading.Remove(matchIndex);
            Debug.Log($"[BilliardsNet] Dedicated: table {matchIndex} unloaded (matchId={removeId})");
        }
    }
}
