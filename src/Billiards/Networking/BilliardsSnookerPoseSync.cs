/*
 * Replicates a networked snooker match between a host or dedicated server and its clients, and
 * carries the match events that accompany the ball poses. A sync object registers under a room
 * index on a dedicated server, or as the single Instance on hosts and clients; it binds scene
 * objects and then applies simulation authority for the synced current player. Static Send methods
 * choose a route by role: a host broadcasts a ClientRpc, a client sends a Command that the server
 * relays, and a process with neither active sends nothing. Receivers write the result into the
 * shared UINavigation and UISettings statics, or into cue-ball visuals and audio.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Billiards.Networking
{
    /// <summary>Host owns simulation (authority); clients render replicated ball poses.</summary>
    public partial class BilliardsSnookerPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// Holds one entry per index from 0 to BallCount - 1; the BallNames table below has the
        /// same 22 entries, so the two must change together.
        /// </summary>
        public const int BallCount = 22;
        private static readonly string[] BallNames = new[]
        {
            "Ball 0", "Ball 1", "Ball 2", "Ball 3", "Ball 4", "Ball 5", "Ball 6", "Ball 7",
            "Ball 8", "Ball 9", "Ball 10", "Ball 11", "Ball 12", "Ball 13", "Ball 14", "Ball 15",
            "Ball 16", "Ball 17", "Ball 18", "Ball 19", "Ball 20", "Ball 21"
        };

        private const string CueName = "CueStick";

        /// <summary>Dedicated: one sync per room index.</summary>
        private static readonly Dictionary<int, BilliardsSnookerPoseSync> s_byMatch =
            new Dictionary<int, BilliardsSnookerPoseSync>();

        /// <summary>Local client / host: current match only.</summary>
        public static BilliardsSnookerPoseSync Instance { get; private set; }

        /// <summary>
        /// Returns null when no sync is registered for the index. Only dedicated-server syncs with
        /// MatchIndex &gt;= 0 are ever registered.
        /// </summary>
        public static BilliardsSnookerPoseSync ForMatch(int matchIndex)
        {
            s_byMatch.TryGetValue(matchIndex, out BilliardsSnookerPoseSync sync);
            return sync;
        }

        /// <summary>Assign room index before Mirror starts client on this object (dedicated server).</summary>
        public void ServerConfigureMatchIndex(int matchIndex)
        {
            // This must run before OnStartServer, because registration in s_byMatch reads
            // MatchIndex there; an index still below zero sends the sync to Instance instead.
            MatchIndex = matchIndex;
        }

        /// <summary>
        /// These fields are set per instance; only Instance and s_byMatch are shared across every
        /// sync in the process.
        /// </summary>
        private Transform _cue;
        private bool _bound;
        private float _poseSendTimer;
        /// <summary>
        /// Measured in seconds, so 0.05 works out to 20 sends per second.
        /// </summary>
        private const float PoseSendInterval = 0.05f;
        private Vector3[] _lastSentPos;
        /// <summary>
        /// Stored as a squared value, so it matches a distance of 0.01 units and can be compared
        /// without a square root.
        /// </summary>
        private const float PoseMoveEpsilonSq = 0.0001f;

        /// <summary>
        /// Copied from the server so that clients know whether they are attached to a dedicated
        /// server; OnStartClient branches on it.
        /// </summary>
        [SyncVar]
        private bool _serverIsDedicated;

        /// <summary>
        /// This is true when either the replicated flag or the local process mode reports
        /// dedicated. The server side can therefore answer before the SyncVar has reached anyone.
        /// </summary>
        public bool ServerIsDedicated => _serverIsDedicated || BilliardsOnlineMode.IsDedicatedServer;

        public override void OnStartServer()
        {
            // A dedicated server keeps one sync per room, so it registers by index and leaves
            // Instance alone; a host has just one match and uses Instance.
            bool dedicated = BilliardsNetworkBootstrap.RunningAsDedicatedServer;
            if (dedicated && MatchIndex >= 0)
                s_byMatch[MatchIndex] = this;
            else
                Instance = this;

            BindSceneObjects();
            _serverIsDedicated = dedicated;
            // A dedicated server always opens on player 1. A host uses its local value clamped to
            // 1..2, so a stale 0 becomes 1 and 3 becomes 2.
            _syncedCurrentPlayer = dedicated ? 1 : Mathf.Clamp(UINavigation.currentplayer, 1, 2);

            if (BilliardsOnlineMode.IsDedicatedServer)
                BilliardsOnlineMode.ApplyAsDedicatedServer();

            // This runs after binding and after the turn is set, because authority depends on both
            // the scene objects and the current player.
            ApplySimulationAuthority();
        }

        public override void OnStartClient()
        {
            // On a host, this runs after OnStartServer and sets Instance to the same object again.
            Instance = this;
            BindSceneObjects();

            bool needsPlayerSeat = false;
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                BilliardsOnlineMode.ApplyAsDedicatedServer();
            }
            else if (NetworkServer.active)
            {
                BilliardsOnlineMode.ApplyAsHost();
            }
            else if (_serverIsDedicated)
            {
                // A client of a dedicated server asks the server for a seat rather than assigning
                // a local client mode itself.
                CmdRequestSeat();
            }
            else
            {
                BilliardsOnlineMode.ApplyAsClient();
                needsPlayerSeat = true;
            }

            // This mirrors the synced turn into the UI static, so a late-joining client starts
            // with the server's current player.
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();
            // Only a client of a host speaks the opening turn here; the host, the dedicated server
            // and dedicated-server clients skip it.
            if (needsPlayerSeat)
                SpeakOpeningTurn();
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestSeat(NetworkConnectionToClient sender = null)
        {
            UserCode_CmdRequestSeat__NetworkConnectionToClient(sender);
        }

        public override void OnStopClient()
        {
            // Instance is cleared only when it still points at this object, so a newer sync that
            // has already taken over is left intact.
            if (Instance == this) Instance = null;
            // This hands the balls back to local physics once replication stops.
            SetAllBallsKinematic(false);
        }

        public override void OnStopServer()
        {
            // The entry is removed only when it is still this object, so a replacement registered
            // under the same index survives this object's shutdown.
            if (MatchIndex >= 0 && s_byMatch.TryGetValue(MatchIndex, out var current) && current == this)
                s_byMatch.Remove(MatchIndex);
            if (Instance == this) Instance = null;
            SetAllBallsKinematic(false);
        }

        [Server]
        public void ServerSetCurrentPlayer(int player)
        {
            // Out-of-range requests are clamped, not rejected: 0 becomes 1 and 5 becomes 2.
            player = Mathf.Clamp(player, 1, 2);
            _syncedCurrentPlayer = player;

            // UINavigation is process-wide and a dedicated server runs several matches at once, so
            // the UI value is written only on a host.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                UINavigation.currentplayer = player;

            ApplySimulationAuthority();
            Debug.Log($"[BilliardsNetSnooker] Turn -> P{player} (match={MatchIndex})");
        }

        /// <summary>
        /// Call this after local code has already changed UINavigation.currentplayer. A host
        /// applies the change directly, a client asks the server, and a process with neither active
        /// does nothing.
        /// </summary>
        public static void NotifyTurnChangedFromLocal()
        {
            if (Instance == null) return;
            int next = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            if (NetworkServer.active)
                Instance.ServerSetCurrentPlayer(next);
            else if (NetworkClient.active)
                Instance.CmdRequestTurnChange(next);
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestTurnChange(int player, NetworkConnectionToClient sender = null)
        {
            // Requests from connections that fail the match check are dropped with no reply.
            if (!TurnChangeSenderInMatch(sender)) return;

            UserCode_CmdRequestTurnChange__Int32(player);
        }

        /// <summary>
        /// This is the SyncVar hook for the current player. It runs when a client receives a new
        /// turn value.
        /// </summary>
        private void OnSyncedCurrentPlayerChanged(int oldValue, int newValue)
        {
            // A dedicated server holds no local player UI, so it only recomputes authority and
            // logs the change.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                ApplySimulationAuthority();
                Debug.Log(
                    $"[BilliardsNetSnooker] Synced turn P{oldValue} -> P{newValue} (dedicated match={MatchIndex})");
                return;
            }

            UINavigation.currentplayer = newValue;
            ApplySimulationAuthority();
            // Any aim left over from the previous turn is cleared, so a stale cue direction cannot
            // carry over into the new turn.
            Ball_Control_Snooker.ClearLocalCueAim();

            // When the turn passes to the other seat, a grabbed cue ball is released. Ball number
            // 0 also has kitchenstart turned off, so the waiting player cannot keep placing the
            // cue ball.
            if (UISettings.myturn != newValue)
            {
                CameraControl.whitegrabbed = false;
                foreach (Ball_Control_Snooker ball in Object.FindObjectsOfType<Ball_Control_Snooker>())
                {
                    if (ball != null && ball.mynumber == 0)
                        ball.kitchenstart = false;
                }
            }
        }

        // ── Dedicated match relay ─────────────────────────────────
        // Client → server with explicit recipients.

        private static bool DedicatedSameMatchPeer(NetworkConnectionToClient sender, NetworkConnectionToClient peer)
        {
            // Peers that are null or not ready, and the sender's own connection, are excluded
            // first.
            if (peer == null || !peer.isReady) return false;
            if (sender != null && peer.connectionId == sender.connectionId) return false;

            // Sender must be in a pair; peer must be the other seat in that pair.
            if (sender == null) return false;
            // Both connections must map to a dedicated match, and the indices must match. For
            // example, sender 7 in match 2 with peer 9 in match 2 gives true; peer 9 in match 3,
            // or a peer with no match, gives false.
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out int senderMatch, out _))
                return false;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(peer.connectionId, out int peerMatch, out _))
                return false;
            return senderMatch == peerMatch;
        }

        private bool DedicatedSenderIsThisMatch(NetworkConnectionToClient sender)
        {
            if (sender == null) return false;
            // Unlike DedicatedSameMatchPeer, this compares the sender against this sync's own room
            // index rather than against another peer.
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out int m, out _))
                return false;
            return m == MatchIndex;
        }

        private List<NetworkConnectionToClient> DedicatedOthers(NetworkConnectionToClient sender)
        {
            // A new list is built on every call, and it is empty when the sender has no match or
            // no other ready peer shares it.
            var list = new List<NetworkConnectionToClient>();
            foreach (NetworkConnectionToClient peer in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, peer))
                    list.Add(peer);
            }
            return list;
        }

        // --- remote score (add turns / any ball potted) ---

        public static void SendRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            // Without an Instance there is no object to send through, so the update is dropped and
            // a warning is logged.
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetSnooker] SendRemoteScore: missing Instance");
                return;
            }
            // A host broadcasts the scores, and a client sends them to the server for relaying.
            if (NetworkServer.active)
                Instance.RpcRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
            else if (NetworkClient.active)
                Instance.CmdRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2,
            NetworkConnectionToClient sender = null)
        {
            UserCode_CmdRemoteScore__Int32__Int32__Int32__Int32__Int32__Int32__NetworkConnectionToClient(
                turns1, turns2, score1, score2, rounds1, rounds2, sender);
        }

        [TargetRpc]
        private void TargetRemoteScore(NetworkConnectionToClient conn, int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        /// <summary>
        /// With includeOwner = false, Mirror skips the connection that owns this object when
        /// broadcasting.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        private void RpcRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            UserCode_RpcRemoteScore__Int32__Int32__Int32__Int32__Int32__Int32(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        /// <summary>
        /// All six counters are overwritten together, so the last message received wins and no
        /// deltas are merged.
        /// </summary>
        private static void ApplyRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            UINavigation.turns1 = turns1;
            UINavigation.turns2 = turns2;
            UINavigation.score1 = score1;
            UINavigation.score2 = score2;
            UINavigation.rounds1 = rounds1;
            UINavigation.rounds2 = rounds2;
        }

        // --- remote finish game (match won) ---

        public static void SendRemoteFinishGame(string winner)
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetSnooker] SendRemoteFinishGame: missing Instance");
                return;
            }
            if (NetworkServer.active)
                Instance.RpcRemoteFinishGame(winner);
            else if (NetworkClient.active)
                Instance.CmdRemoteFinishGame(winner);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteFinishGame(string winner, NetworkConnectionToClient sender = null)
        {
            UserCode_CmdRemoteFinishGame__String__NetworkConnectionToClient(winner, sender);
        }

        [TargetRpc]
        private void TargetRemoteFinishGame(NetworkConnectionToClient conn, string winner)
        {
            ApplyRemoteFinishGame(winner);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteFinishGame(string winner)
        {
            UserCode_RpcRemoteFinishGame__String(winner);
        }

        private static void ApplyRemoteFinishGame(string winner)
        {
            // This is ignored while a finish or message is already showing, so a duplicate finish
            // message cannot replace the winner already set.
            if (UINavigation.finished || UINavigation.messagenabler) return;
            UINavigation.winner = winner;
            UINavigation.finished = true;
            Debug.Log("[BilliardsNetSnooker] RemoteFinishGame winner=" + winner);
        }

        // --- remote close box (end match dialog → back to menu) ---

        public static void SendCloseBox()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetSnooker] SendCloseBox: missing Instance");
                return;
            }
            Debug.Log("[BilliardsNetSnooker] SendCloseBox");
            if (NetworkServer.active)
                Instance.RpcCloseBox();
            else if (NetworkClient.active)
                Instance.CmdCloseBox();
        }

        [Command(requiresAuthority = false)]
        private void CmdCloseBox(NetworkConnectionToClient sender = null)
        {
            UserCode_CmdCloseBox__NetworkConnectionToClient(sender);
        }

        [TargetRpc]
        private void TargetCloseBox(NetworkConnectionToClient conn)
        {
            ApplyCloseBox();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcCloseBox()
        {
            UserCode_RpcCloseBox();
        }

        private static void ApplyCloseBox()
        {
            // This clears both end-of-match flags so that the dialog closes on the receiving side.
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            Debug.Log("[BilliardsNetSnooker] CloseBox applied");
        }

        // --- remote stop game (stop button) ---

        public static void SendStopGame()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetSnooker] SendStopGame: missing Instance");
                return;
            }
            Debug.Log("[BilliardsNetSnooker] SendStopGame");
            if (NetworkServer.active)
                Instance.RpcStopGame();
            else if (NetworkClient.active)
                Instance.CmdStopGame();
        }

        [Command(requiresAuthority = false)]
        private void CmdStopGame(NetworkConnectionToClient sender = null)
        {
            UserCode_CmdStopGame__NetworkConnectionToClient(sender);
        }

        [TargetRpc]
        private void TargetStopGame(NetworkConnectionToClient conn)
        {
            ApplyStopGame();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcStopGame()
        {
            UserCode_RpcStopGame();
        }

        /// <summary>
        /// This does everything ApplyCloseBox does and also resets UISettings.selectionMode to 0.
        /// </summary>
        private static void ApplyStopGame()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UISettings.selectionMode = 0;
            Debug.Log("[BilliardsNetSnooker] StopGame applied");
        }

        // --- remote hit sound ---

        public static void SendPlayHit(float volumen)
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetSnooker] SendPlayHit: missing Instance");
                return;
            }
            if (NetworkServer.active)
                Instance.RpcPlayHit(volumen);
            else if (NetworkClient.active)
                Instance.CmdPlayHit(volumen);
        }

        /// <summary>
        /// The command takes no sender and relays the volume straight to every client except the
        /// owner.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPlayHit(float volumen)
        {
            RpcPlayHit(volumen);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcPlayHit(float volumen)
        {
            UserCode_RpcPlayHit__Single(volumen);
        }

        private static void ApplyPlayHit(float volumen)
        {
            // A player who simulates locally already hears their own hit, so the replicated sound
            // is skipped to avoid playing it twice.
            if (Instance != null && Instance.LocalPlayerSimulates()) return;
            Ball_Control_Snooker[] balls = Object.FindObjectsOfType<Ball_Control_Snooker>();
            if (balls == null || balls.Length == 0) return;

            // Prefer a ball that still has a clip.
            AudioSource src = null;
            // The first AudioSource that has a clip wins. Failing that, the first AudioSource
            // found is kept, even with no clip.
            foreach (Ball_Control_Snooker b in balls)
            {
                AudioSource candidate = b.GetComponent<AudioSource>();
                if (candidate != null && candidate.clip != null) { src = candidate; break; }
                if (src == null && candidate != null) src = candidate;
            }
            if (src == null) return;

            src.volume = UISettings.volumeFX * volumen;
            // The volume is squared after scaling. For example, volumeFX 0.8 with volumen 0.5
            // gives 0.4, which is then played at 0.16.
            src.volume = src.volume * src.volume;
            src.Play();
        }

        public static void SendRemotePhrase()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetSnooker] SendRemotePhrase: missing Instance");
                return;
            }
            if (NetworkServer.active)
                Instance.RpcRemotePhrase();
            else if (NetworkClient.active)
                Instance.CmdRemotePhrase();
        }

        [Command(requiresAuthority = false)]
        private void CmdRemotePhrase()
        {
            RpcRemotePhrase();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemotePhrase()
        {
            UserCode_RpcRemotePhrase();
        }

        private static void ApplyRemotePhrase()
        {
            // As with the hit sound, a player who simulates locally skips this phrase, because
            // they produce their own.
            if (Instance != null && Instance.LocalPlayerSimulates()) return;
            Ball_Control_Snooker ball = Object.FindObjectOfType<Ball_Control_Snooker>();
            if (ball == null || ball.phrases == null || ball.phrases.Length < 2) return;
            // Random.Range with int arguments returns 1 to 15, so index 0 is never picked. Values
            // past the end are clamped, so with 5 phrases a roll of 9 becomes index 4.
            int r = Mathf.RoundToInt(Random.Range(1, 16));
            if (r < 0) r = 0;
            if (r >= ball.phrases.Length) r = ball.phrases.Length - 1;
            string phrase = ball.phrases[r];
            AudioPhrases.toSpeak = phrase;
            ball.SpeakString(phrase);
        }

        public static void SendRemoteColor(float rr, float gg, float bb, float aa)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteColor(rr, gg, bb, aa);
            else if (NetworkClient.active)
                Instance.CmdRemoteColor(rr, gg, bb, aa);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteColor(float rr, float gg, float bb, float aa)
        {
            RpcRemoteColor(rr, gg, bb, aa);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteColor(float rr, float gg, float bb, float aa)
        {
            UserCode_RpcRemoteColor__Single__Single__Single__Single(rr, gg, bb, aa);
        }

        private static void ApplyRemoteColor(float rr, float gg, float bb, float aa)
        {
            // This redraws the aim line on the cue ball for a player who is only watching.
            // Simulating players draw their own line.
            if (Instance != null && Instance.LocalPlayerSimulates()) return;
            Ball_Control_Snooker cue = FindCueBall();
            if (cue == null || cue.shootingline == null) return;
            Color col = new Color(rr, gg, bb, aa);
            Renderer r = cue.shootingline.GetComponent<Renderer>();
            if (r != null) r.enabled = true;
            MeshRenderer mr = (MeshRenderer)cue.shootingline.GetComponent("MeshRenderer");
            if (mr != null) mr.material.color = col;
            // Only the red channel sets the line length. For example, rr 0.5 gives scale 105, a
            // line x-scale of 10.5, an end marker at x -10.5 and the stick at x 2.1; rr above 1
            // clamps to 210.
            float scale = Mathf.Clamp(rr * 210f, 0f, 210f);
            Vector3 ls = cue.shootingline.transform.localScale;
            ls.x = scale / 10f;
            cue.shootingline.transform.localScale = ls;
            if (cue.shootinglineEnd != null)
            {
                Renderer endRend = cue.shootinglineEnd.GetComponent<Renderer>();
                if (endRend != null) endRend.enabled = true;
                MeshRenderer endMesh = (MeshRenderer)cue.shootinglineEnd.GetComponent("MeshRenderer");
                if (endMesh != null) endMesh.material.color = col;
                Vector3 lp = cue.shootinglineEnd.transform.localPosition;
                // The end marker is placed at the negative of the line's x-scale, so it sits at
                // the far end of the stretched line.
                lp.x = -ls.x;
                cue.shootinglineEnd.transform.localPosition = lp;
            }
            if (cue.stick != null)
            {
                Vector3 sp = cue.stick.transform.localPosition;
                sp.x = scale / 50f;
                cue.stick.transform.localPosition = sp;
            }
        }

        /// <summary>
        /// Each of the three visibility senders follows the same host-Rpc or client-Command split
        /// and returns silently when there is no Instance.
        /// </summary>
        public static void SendHideYou()
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcHideYou();
            else if (NetworkClient.active)
                Instance.CmdHideYou();
        }

        public static void SendHideYouNow()
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcHideYouNow();
            else if (NetworkClient.active)
                Instance.CmdHideYouNow();
        }

        public static void SendShowYou()
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcShowYou();
            else if (NetworkClient.active)
                Instance.CmdShowYou();
        }

        /// <summary>
        /// The request is relayed to every client except the owner, with no sender or match check.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdHideYou()
        {
            RpcHideYou();
        }
    }
}
