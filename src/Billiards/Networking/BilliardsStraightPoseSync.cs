/*
 * Keeps one pool table consistent across networked players with Mirror: the player whose turn it
 * is runs the physics and streams every ball and cue pose, and everyone else applies those poses
 * to kinematic bodies. Turn ownership lives in a synced field, and each change re-decides which
 * side simulates. Game events such as score, pockets, calls, cue-ball grabs, finish and restart
 * follow a Send, Cmd, Rpc, Apply chain. On a dedicated server one instance serves each match: it
 * keeps shared statics untouched and relays only to connections mapped to that match. Scene
 * objects are bound once, lazily.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    /// <summary>
    /// We sync all 16 balls + cue stick so the opponent's shot animates
    /// without a local hit() reconstruction.
    /// </summary>
    public class BilliardsStraightPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// Sizes the pose arrays, the pocketed flags and the rack copy. Index i always refers to
        /// the object named in BallNames[i].
        /// </summary>
        public const int BallCount = 16;

        /// <summary>
        /// Looked up by exact name, so renaming a ball in the scene leaves its slot unbound and
        /// logs a warning.
        /// </summary>
        static readonly string[] BallNames =
        {
            "Ball 0", "Ball 1", "Ball 2", "Ball 3",
            "Ball 4", "Ball 5", "Ball 6", "Ball 7",
            "Ball 8", "Ball 9", "Ball 10", "Ball 11",
            "Ball 12", "Ball 13", "Ball 14", "Ball 15"
        };

        /// <summary>
        /// Name of the scene object whose pose and active flag travel alongside the balls.
        /// </summary>
        const string CueName = "CueStick";

        // Multi-match: one table per match index (dedicated server).
        public static BilliardsStraightPoseSync Instance { get; private set; }
        /// <summary>
        /// Stays -1 unless ServerConfigureMatchIndex is called. A negative value means
        /// OnStartServer uses the process-wide Instance instead of the per-match registry.
        /// </summary>
        public int MatchIndex { get; private set; } = -1;

        /// <summary>
        /// Server-side registry of dedicated-match instances, keyed by match index. Entries are
        /// added in OnStartServer and removed in OnStopServer only by the instance that owns the
        /// entry.
        /// </summary>
        static readonly Dictionary<int, BilliardsStraightPoseSync> s_byMatch =
            new Dictionary<int, BilliardsStraightPoseSync>();

        /// <summary>
        /// Returns null when no instance is registered for the index. TryGetValue leaves result at
        /// its default when the key is missing.
        /// </summary>
        public static BilliardsStraightPoseSync ForMatch(int matchIndex)
        {
            BilliardsStraightPoseSync result;
            s_byMatch.TryGetValue(matchIndex, out result);
            return result;
        }

        /// <summary>
        /// Has to run before the object starts on the server. OnStartServer reads MatchIndex to
        /// choose between the registry and Instance.
        /// </summary>
        public void ServerConfigureMatchIndex(int matchIndex)
        {
            MatchIndex = matchIndex;
        }

        /// <summary>
        /// True if either this process is a dedicated server or the server this client is connected
        /// to reported itself as dedicated through the synced flag.
        /// </summary>
        public bool ServerIsDedicated
        {
            get { return _serverIsDedicated || BilliardsOnlineMode.IsDedicatedServer; }
        }

        /// <summary>
        /// Clears the static call, pocket and score state shared by the Straight scripts so a
        /// reloaded scene starts from an open table. It runs on both server and client start.
        /// </summary>
        static void ResetOpenTableGroups()
        {
            Ball_Spin_Straight.allin1 = false;
            Ball_Spin_Straight.allin2 = false;
            Ball_Spin_Straight.selectedin = false;
            Ball_Spin_Straight.showpockets = false;
            Ball_Spin_Straight.hidepockets = "";
            Ball_Spin_Straight.pocketson = false;
            Ball_Spin_Straight.selectedpocket = 0;
            Ball_Spin_Straight.pocketedpocket = 0;
            Ball_Spin_Straight.selectedball = 0;

            UINavigation.validshot = false;
            UINavigation.ballpocketed = false;
            UINavigation.hits = 0;
            UINavigation.shotcount = 1;
            UINavigation.tempscore = 0;

            // Reallocates only when the array is missing or shorter than 16. A longer array is
            // kept and cleared in place, extra slots included.
            if (Ball_Control_Straight.pocketed == null ||
                Ball_Control_Straight.pocketed.Length < BallCount)
            {
                Ball_Control_Straight.pocketed = new bool[BallCount];
            }
            else
            {
                for (int i = 0; i < Ball_Control_Straight.pocketed.Length; i++)
                    Ball_Control_Straight.pocketed[i] = false;
            }

            Ball_Control_Straight.remoteselection = 0;
            Pocket_Selector.remoteselection = 0;

            Debug.Log("[BilliardsNetStraight] Open-table + call/pocket state reset for rematch");
        }

        public override void OnStartServer()
        {
            // Must ignore stale process-wide IsDedicatedServer when LocalClient later joins.
            bool dedicated = BilliardsNetworkBootstrap.RunningAsDedicatedServer;
            // Only a dedicated server with a configured match index registers per match. Host-mode
            // servers and unconfigured instances take the single Instance slot.
            if (dedicated && MatchIndex >= 0)
                s_byMatch[MatchIndex] = this;
            else
                Instance = this;
            // Static state is reset before binding and before authority is applied, so the first
            // kinematic decision sees a fresh open table.
            ResetOpenTableGroups();
            BindSceneObjects();
            _serverIsDedicated = dedicated;
            // A dedicated server always opens on player 1. A host opens on its local current
            // player, clamped so that 0 becomes 1 and 3 becomes 2.
            _syncedCurrentPlayer =
                dedicated ? 1 : Mathf.Clamp(UINavigation.currentplayer, 1, 2);

            // Checks the process mode here, which differs from the local dedicated flag above. The
            // two can disagree once a local client joins.
            if (BilliardsOnlineMode.IsDedicatedServer)
                BilliardsOnlineMode.ApplyAsDedicatedServer();

            // Makes the balls kinematic whenever the local side is not the one simulating.
            ApplySimulationAuthority();
        }

        /// <summary>
        /// Runs on every client, including the host's own client, so Instance always points at the
        /// client-side object.
        /// </summary>
        public override void OnStartClient()
        {
            Instance = this;
            ResetOpenTableGroups();
            BindSceneObjects();

            // Only a plain client announces the opening turn here. A client of a dedicated server
            // waits for its seat, and TargetAssignSeat speaks instead.
            bool speakOpeningTurn = false;
            // Picks the local role. A dedicated-server process, then a host, then a client that
            // learned from the synced flag that its server is dedicated (this one asks for a
            // seat), and finally an ordinary client.
            if (BilliardsOnlineMode.IsDedicatedServer)
                BilliardsOnlineMode.ApplyAsDedicatedServer();
            else if (NetworkServer.active)
                BilliardsOnlineMode.ApplyAsHost();
            else if (_serverIsDedicated)
                CmdRequestSeat();
            else
            {
                BilliardsOnlineMode.ApplyAsClient();
                speakOpeningTurn = true;
            }

            // Copies the synced turn into the UI so a late joiner sees the current player rather
            // than its own default.
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();
            if (speakOpeningTurn)
                SpeakOpeningTurn();
        }

        /// <summary>
        /// Sent only to the requesting connection. It locks the local seat and then recomputes who
        /// may simulate, using the already-synced turn.
        /// </summary>
        [TargetRpc]
        public void TargetAssignSeat(NetworkConnectionToClient conn, int seat)
        {
            // Read before ApplyAsSeat, so it reflects whether a seat was locked before this call.
            // Only then is the opening turn spoken.
            bool speakOpeningTurn = !BilliardsOnlineMode.IsDedicatedSeatLocked;
            BilliardsOnlineMode.ApplyAsSeat(seat);
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();
            if (speakOpeningTurn)
                SpeakOpeningTurn();
            Debug.Log("[BilliardsNetStraight] TargetAssignSeat P" + seat +
                      " (myturn=" + UISettings.myturn + " current=" +
                      UINavigation.currentplayer + ")");
        }

        /// <summary>
        /// Any client may call this because authority is not required. It does something only on a
        /// dedicated server that can identify the caller.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdRequestSeat(NetworkConnectionToClient sender = null)
        {
            if (!BilliardsOnlineMode.IsDedicatedServer || sender == null) return;

            int matchIndex;
            // Returns a seat number and fills matchIndex. A seat below 1 means the manager could
            // not place this connection.
            int seat = BilliardsNetworkManager.GetOrAllocateDedicatedAssignment(sender, out matchIndex);
            if (seat < 1)
            {
                Debug.LogWarning("[BilliardsNetStraight] CmdRequestSeat: no seat for conn=" +
                                 sender.connectionId);
                return;
            }

            // Each match has its own instance, so a request that reaches the wrong match's object
            // is refused and no seat is sent.
            if (matchIndex != MatchIndex)
            {
                Debug.LogWarning("[BilliardsNetStraight] CmdRequestSeat: conn=" +
                                 sender.connectionId + " match=" + matchIndex +
                                 " != PoseSync match=" + MatchIndex);
                return;
            }

            TargetAssignSeat(sender, seat);
            Debug.Log("[BilliardsNetStraight] CmdRequestSeat → match=" + MatchIndex +
                      " P" + seat + " conn=" + sender.connectionId);
        }

        /// <summary>
        /// Clears Instance only if it still points here, so a newer instance that already replaced
        /// it stays in place.
        /// </summary>
        public override void OnStopClient()
        {
            if (Instance == this)
                Instance = null;
            // Turns physics back on so the local scene is not left frozen after the network stops.
            SetAllBallsKinematic(false);
        }

        /// <summary>
        /// Mirrors the registration done in OnStartServer. The match entry is removed only when it
        /// is this object, so a replacement instance for the same match survives.
        /// </summary>
        public override void OnStopServer()
        {
            if (MatchIndex >= 0)
            {
                BilliardsStraightPoseSync registered;
                if (s_byMatch.TryGetValue(MatchIndex, out registered) && registered == this)
                    s_byMatch.Remove(MatchIndex);
            }
            if (Instance == this)
                Instance = null;
            SetAllBallsKinematic(false);
        }

        /// <summary>
        /// Mirror's Server attribute marks this as server-only. The explicit active check below
        /// keeps a non-server call to a logged warning and an early return.
        /// </summary>
        [Server]
        public void ServerSetCurrentPlayer(int player)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning(
                    "[Server] function 'System.Void Billiards.Networking.BilliardsStraightPoseSync::ServerSetCurrentPlayer(System.Int32)' called when server was not active");
                return;
            }

            // Clamped before anything else, so 0 becomes 1 and 5 becomes 2. Writing the synced
            // field sends the new value to clients, whose hook applies it.
            player = Mathf.Clamp(player, 1, 2);
            _syncedCurrentPlayer = player;
            // A dedicated server runs many matches in one process, so it leaves the static UI turn
            // alone. A host also updates its own UI immediately.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                UINavigation.currentplayer = player;
            ApplySimulationAuthority();
            Debug.Log("[BilliardsNetStraight] Turn -> P" + player + " (match=" + MatchIndex + ")");
        }

        /// <summary>
        /// Called after local game code has changed UINavigation.currentplayer. The server applies
        /// the change directly; a client asks the server through a command.
        /// </summary>
        public static void NotifyTurnChangedFromLocal()
        {
            if (Instance == null) return;

            int player = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            if (NetworkServer.active)
                Instance.ServerSetCurrentPlayer(player);
            else if (NetworkClient.active)
                Instance.CmdRequestTurnChange(player);
        }

        /// <summary>
        /// Any client may request a turn change. On a dedicated server the request counts only if
        /// the sender is mapped to this object's match.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdRequestTurnChange(int player, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            ServerSetCurrentPlayer(player);
        }

        /// <summary>
        /// Hook on the synced turn. It runs on clients when the value arrives and brings the local
        /// UI, physics authority and call state in line with it.
        /// </summary>
        void OnSyncedCurrentPlayerChanged(int oldValue, int newValue)
        {
            // A dedicated server has no local player UI to update, so it only re-applies
            // authority, which leaves the balls kinematic there.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                ApplySimulationAuthority();
                Debug.Log("[BilliardsNetStraight] Synced turn P" + oldValue + " -> P" +
                          newValue + " (dedicated match=" + MatchIndex + ")");
                return;
            }

            // The aim and any pocket or ball call from the previous turn are cleared, so nothing
            // leaks into the new shooter's turn.
            UINavigation.currentplayer = newValue;
            ApplySimulationAuthority();
            Ball_Control_Straight.ClearLocalCueAim();
            ClearStraightCallState();

            // When the turn passes to the opponent, release any local cue-ball grab.
            if (UISettings.myturn != newValue)
            {
                CameraControl.whitegrabbed = false;
                // Looks for the ball with mynumber 0 across all loaded scenes and clears its
                // kitchenstart flag, so the outgoing player can no longer place it.
                var balls = UnityEngine.Object.FindObjectsOfType<Ball_Control_Straight>();
                foreach (var b in balls)
                    if (b != null && b.mynumber == 0)
                        b.kitchenstart = false;
            }

            Debug.Log("[BilliardsNetStraight] Synced turn P" + oldValue + " -> P" + newValue +
                      " (myturn=" + UISettings.myturn + ")");
        }

        // ---- score / game RPCs ------------------------------------------

        public static void SendRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            // Every Send helper below follows the same routing. With no Instance the event is
            // dropped; a server broadcasts the Rpc; a client sends the command, and the server
            // applies and rebroadcasts it.
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetStraight] SendRemoteScore: missing Instance");
                return;
            }
            if (NetworkServer.active)
                Instance.RpcRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
            else if (NetworkClient.active)
                Instance.CmdRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2,
            NetworkConnectionToClient sender = null)
        {
            // Commands from a connection in another dedicated match are dropped before any relay.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            // The host applies the values itself; a dedicated server only forwards them. The Rpc
            // then reaches all clients, and because applying is plain assignment, receiving it
            // twice does no harm.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
            RpcRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        /// <summary>
        /// Clients receive this with the owner included, so the host's own client gets it too.
        /// </summary>
        [ClientRpc]
        void RpcRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        static void ApplyRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            UINavigation.turns1 = turns1;
            UINavigation.turns2 = turns2;
            UINavigation.score1 = score1;
            UINavigation.score2 = score2;
            UINavigation.rounds1 = rounds1;
            UINavigation.rounds2 = rounds2;
        }

        /// <summary>
        /// Announces the winner to every peer by the same server-broadcast or client-command route
        /// as the score.
        /// </summary>
        public static void SendRemoteFinishGame(string winner)
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetStraight] SendRemoteFinishGame: missing Instance");
                return;
            }
            if (NetworkServer.active)
                Instance.RpcRemoteFinishGame(winner);
            else if (NetworkClient.active)
                Instance.CmdRemoteFinishGame(winner);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteFinishGame(string winner, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemoteFinishGame(winner);
            RpcRemoteFinishGame(winner);
        }

        [ClientRpc]
        void RpcRemoteFinishGame(string winner)
        {
            ApplyRemoteFinishGame(winner);
        }

        static void ApplyRemoteFinishGame(string winner)
        {
            // Only the first finish is applied. A repeat, or a finish that arrives while a message
            // box is already open, leaves the current winner as it is.
            if (UINavigation.finished || UINavigation.messagenabler) return;
            UINavigation.winner = winner;
            UINavigation.finished = true;
            Debug.Log("[BilliardsNetStraight] RemoteFinishGame winner=" + winner);
        }

        /// <summary>
        /// Closes the end-of-game message on the other peers by clearing the message and finished
        /// flags.
        /// </summary>
        public static void SendCloseBox()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetStraight] SendCloseBox: missing Instance");
                return;
            }
            Debug.Log("[BilliardsNetStraight] SendCloseBox");
            if (NetworkServer.active) Instance.RpcCloseBox();
            else if (NetworkClient.active) Instance.CmdCloseBox();
        }

        [Command(requiresAuthority = false)]
        void CmdCloseBox(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyCloseBox();
            RpcCloseBox();
        }

        /// <summary>
        /// Leaves out the owning connection, if there is one. The sender has already closed its own
        /// box locally.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        void RpcCloseBox()
        {
            ApplyCloseBox();
        }

        static void ApplyCloseBox()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            Debug.Log("[BilliardsNetStraight] CloseBox applied");
        }

        /// <summary>
        /// Same routing as SendCloseBox. The apply step also resets the selection mode to 0.
        /// </summary>
        public static void SendStopGame()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetStraight] SendStopGame: missing Instance");
                return;
            }
            Debug.Log("[BilliardsNetStraight] SendStopGame");
            if (NetworkServer.active) Instance.RpcStopGame();
            else if (NetworkClient.active) Instance.CmdStopGame();
        }

        [Command(requiresAuthority = false)]
        void CmdStopGame(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyStopGame();
            RpcStopGame();
        }

        [ClientRpc(includeOwner = false)]
        void RpcStopGame()
        {
            ApplyStopGame();
        }

        static void ApplyStopGame()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UISettings.selectionMode = 0;
            Debug.Log("[BilliardsNetStraight] StopGame applied");
        }

        /// <summary>
        /// Tells the other peers to play the cue-strike sound with a volume factor sent by the
        /// shooter.
        /// </summary>
        public static void SendPlayHit(float volumen)
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetStraight] SendPlayHit: missing Instance");
                return;
            }
            if (NetworkServer.active) Instance.RpcPlayHit(volumen);
            else if (NetworkClient.active) Instance.CmdPlayHit(volumen);
        }

        [Command(requiresAuthority = false)]
        void CmdPlayHit(float volumen, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            RpcPlayHit(volumen);
        }

        [ClientRpc(includeOwner = false)]
        void RpcPlayHit(float volumen)
        {
            ApplyPlayHit(volumen);
        }

        /// <summary>
        /// Plays the sound on a spectating peer only. The shooter heard its own hit already.
        /// </summary>
        static void ApplyPlayHit(float volumen)
        {
            if (Instance != null && Instance.LocalPlayerSimulates()) return;

            var balls = UnityEngine.Object.FindObjectsOfType<Ball_Control_Straight>();
            if (balls == null || balls.Length == 0) return;
            AudioSource source = null;
            // Prefers the first ball AudioSource that has a clip. If none has one, it falls back
            // to the first AudioSource found at all.
            foreach (var ball in balls)
            {
                var audio = ball.GetComponent<AudioSource>();
                if (audio != null && audio.clip != null)
                {
                    source = audio;
                    break;
                }
                if (source == null && audio != null)
                    source = audio;
            }
            if (source == null) return;

            // The product is squared, so with volumeFX 0.8 and volumen 0.5 the volume is 0.4 and
            // then 0.16.
            source.volume = UISettings.volumeFX * volumen;
            source.volume *= source.volume;
            source.Play();
        }

        /// <summary>
        /// Asks the other peers to speak one line from the ball phrase list.
        /// </summary>
        public static void SendRemotePhrase()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNetStraight] SendRemotePhrase: missing Instance");
                return;
            }
            if (NetworkServer.active) Instance.RpcRemotePhrase();
            else if (NetworkClient.active) Instance.CmdRemotePhrase();
        }

        [Command(requiresAuthority = false)]
        void CmdRemotePhrase(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            RpcRemotePhrase();
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemotePhrase()
        {
            ApplyRemotePhrase();
        }

        /// <summary>
        /// Skipped on the peer that is simulating. Any Ball_Control_Straight instance found
        /// supplies the phrase list.
        /// </summary>
        static void ApplyRemotePhrase()
        {
            if (Instance != null && Instance.LocalPlayerSimulates()) return;

            var ball = UnityEngine.Object.FindObjectOfType<Ball_Control_Straight>();
            if (ball == null || ball.phrases == null || ball.phrases.Length < 2) return;

            // The integer overload of Random.Range excludes its upper bound, so index is 1 to 15.
            // RoundToInt leaves it unchanged, and the next lines clamp it into the array, so a
            // 4-entry list yields 1 to 3.
            int index = Mathf.RoundToInt(UnityEngine.Random.Range(1, 16));
            if (index < 0) index = 0;
            if (index >= ball.phrases.Length) index = ball.phrases.Length - 1;
            string sentence = ball.phrases[index];
            AudioPhrases.toSpeak = sentence;
            ball.SpeakString(sentence);
        }

        /// <summary>
        /// Sends the aim colour. The red channel also sets the length of the shot line on the
        /// receiving side.
        /// </summary>
        public static void SendRemoteColor(float rr, float gg, float bb, float aa)
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcRemoteColor(rr, gg, bb, aa);
            else if (NetworkClient.active) Instance.CmdRemoteColor(rr, gg, bb, aa);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteColor(float rr, float gg, float bb, float aa, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            RpcRemoteColor(rr, gg, bb, aa);
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemoteColor(float rr, float gg, float bb, float aa)
        {
            ApplyRemoteColor(rr, gg, bb, aa);
        }

        /// <summary>
        /// Rebuilds the shooter's aim line and cue offset on a peer that is only watching, using
        /// the cue ball in this instance's scene.
        /// </summary>
        static void ApplyRemoteColor(float rr, float gg, float bb, float aa)
        {
            if (Instance != null && Instance.LocalPlayerSimulates()) return;

            var cueBall = FindCueBall();
            if (cueBall == null || cueBall.shootingline == null) return;

            Color color = new Color(rr, gg, bb, aa);
            var renderer = cueBall.shootingline.GetComponent<Renderer>();
            if (renderer != null) renderer.enabled = true;
            // Both renderer lookups reach the same component, the first to enable it and the
            // second to recolour its material.
            var rend = (MeshRenderer)cueBall.shootingline.GetComponent("MeshRenderer");
            if (rend != null) rend.material.color = color;

            // The red value, up to 1, becomes a length of up to 210. With rr 0.5, sl is 105, the
            // line x scale is 10.5, the line end sits at x -10.5 and the stick is pulled back to x
            // 2.1.
            float sl = Mathf.Clamp(rr * 210f, 0f, 210f);
            Vector3 lineScale = cueBall.shootingline.transform.localScale;
            lineScale.x = sl / 10f;
            cueBall.shootingline.transform.localScale = lineScale;

            if (cueBall.shootinglineEnd != null)
            {
                var endRenderer = cueBall.shootinglineEnd.GetComponent<Renderer>();
                if (endRenderer != null) endRenderer.enabled = true;
                var endRend = (MeshRenderer)cueBall.shootinglineEnd.GetComponent("MeshRenderer");
                if (endRend != null) endRend.material.color = color;
                Vector3 endPos = cueBall.shootinglineEnd.transform.localPosition;
                // The end marker is placed at the negative of the new x scale so it tracks the tip
                // of the stretched line.
                endPos.x = -lineScale.x;
                cueBall.shootinglineEnd.transform.localPosition = endPos;
            }

            if (cueBall.stick != null)
            {
                Vector3 outpos = cueBall.stick.transform.localPosition;
                outpos.x = sl / 50f;
                cueBall.stick.transform.localPosition = outpos;
            }
        }

        /// <summary>
        /// Three cue-visibility events with identical routing: a delayed hide, an immediate hide
        /// and a show. Stick_Control carries out each one on the receivers.
        /// </summary>
        public static void SendHideYou()
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcHideYou();
            else if (NetworkClient.active) Instance.CmdHideYou();
        }

        // Immediate (undelayed) cue hide.
        public static void SendHideYouNow()
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcHideYouNow();
            else if (NetworkClient.active) Instance.CmdHideYouNow();
        }

        public static void SendShowYou()
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcShowYou();
            else if (NetworkClient.active) Instance.CmdShowYou();
        }

        [Command(requiresAuthority = false)]
        void CmdHideYou(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            RpcHideYou();
        }

        [Command(requiresAuthority = false)]
        void CmdHideYouNow(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            RpcHideYouNow();
        }

        [Command(requiresAuthority = false)]
        void CmdShowYou(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            RpcShowYou();
        }

        [ClientRpc(includeOwner = false)]
        void RpcHideYou()
        {
            Stick_Control.ApplyHideYou();
        }

        [ClientRpc(includeOwner = false)]
        void RpcHideYouNow()
        {
            Stick_Control.ApplyHideYouNow();
        }

        /// <summary>
        /// Leaves out the owning connection, if there is one. A peer that is simulating ignores the
        /// show, since it controls its own cue.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        void RpcShowYou()
        {
            if (LocalPlayerSimulates()) return;
            Stick_Control.ApplyShowYou();
        }

        /// <summary>
        /// Marks one ball as pocketed on the other peers. Unlike the selection events, the host
        /// applies it itself and also rebroadcasts it to everyone.
        /// </summary>
        public static void SendRemotePocketed(int pocketedballnumber)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemotePocketed(pocketedballnumber);
            else if (NetworkClient.active)
                Instance.CmdRemotePocketed(pocketedballnumber);
        }

        [Command(requiresAuthority = false)]
        void CmdRemotePocketed(int n, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemotePocketed(n);
            RpcRemotePocketed(n);
        }

        [ClientRpc]
        void RpcRemotePocketed(int n)
        {
            ApplyRemotePocketed(n);
        }

        /// <summary>
        /// Numbers outside the array are ignored. With a 16-slot array, 16 or -1 change nothing,
        /// and 0 marks the cue ball.
        /// </summary>
        static void ApplyRemotePocketed(int pocketedballnumber)
        {
            if (Ball_Control_Straight.pocketed == null || pocketedballnumber < 0 ||
                pocketedballnumber >= Ball_Control_Straight.pocketed.Length)
                return;
            Ball_Control_Straight.pocketed[pocketedballnumber] = true;
        }

        /// <summary>
        /// This event and the selection, un-pocket, player-change, respot and grab events use
        /// sender-excluding delivery. The host applies a client's event without echoing it back,
        /// and a dedicated server targets only the other same-match peers.
        /// </summary>
        public static void SendRemoteShowPockets()
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcRemoteShowPockets();
            else if (NetworkClient.active) Instance.CmdRemoteShowPockets();
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteShowPockets(NetworkConnectionToClient sender = null)
        {
            // A dedicated server never sets the statics itself. It forwards the event only to
            // connections that share the sender's match.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                RelayRemoteShowPocketsExcept(sender);
            }
            else
                ApplyRemoteShowPockets();
        }

        /// <summary>
        /// Walks every server connection and sends a targeted Rpc to each ready peer in the
        /// sender's match, the sender excluded.
        /// </summary>
        void RelayRemoteShowPocketsExcept(NetworkConnectionToClient sender)
        {
            foreach (var peer in NetworkServer.connections.Values)
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemoteShowPockets(peer);
        }

        [TargetRpc]
        void TargetRemoteShowPockets(NetworkConnectionToClient conn)
        {
            ApplyRemoteShowPockets();
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemoteShowPockets()
        {
            // When the host is the sender its own client is skipped, because the host already set
            // this state locally before broadcasting.
            if (NetworkServer.active) return;
            ApplyRemoteShowPockets();
        }

        static void ApplyRemoteShowPockets()
        {
            Ball_Spin_Straight.showpockets = true;
        }

        /// <summary>
        /// Shares the called pocket number with the other peers of the match.
        /// </summary>
        public static void SendRemotePocketSelection(int pocketNumber)
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcRemotePocketSelection(pocketNumber);
            else if (NetworkClient.active) Instance.CmdRemotePocketSelection(pocketNumber);
        }

        [Command(requiresAuthority = false)]
        void CmdRemotePocketSelection(int pocketNumber, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                RelayRemotePocketSelectionExcept(pocketNumber, sender);
            }
            else
                ApplyRemotePocketSelection(pocketNumber);
        }

        void RelayRemotePocketSelectionExcept(int pocketNumber, NetworkConnectionToClient sender)
        {
            foreach (var peer in NetworkServer.connections.Values)
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemotePocketSelection(peer, pocketNumber);
        }

        [TargetRpc]
        void TargetRemotePocketSelection(NetworkConnectionToClient conn, int pocketNumber)
        {
            ApplyRemotePocketSelection(pocketNumber);
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemotePocketSelection(int pocketNumber)
        {
            if (NetworkServer.active) return;
            ApplyRemotePocketSelection(pocketNumber);
        }

        /// <summary>
        /// Writes the same number into both the spin script's selection and the pocket selector's
        /// remote selection, so both show the opponent's call.
        /// </summary>
        static void ApplyRemotePocketSelection(int pocketNumber)
        {
            Ball_Spin_Straight.selectedpocket = pocketNumber;
            Pocket_Selector.remoteselection = pocketNumber;
            Debug.Log("[BilliardsNetStraight] Remote pocket selection → selectedpocket=" + pocketNumber);
        }

        /// <summary>
        /// Starts a new shot everywhere by clearing the pocket call and the provisional shot score.
        /// </summary>
        public static void SendRemoteInitShot()
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcRemoteInitShot();
            else if (NetworkClient.active) Instance.CmdRemoteInitShot();
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteInitShot(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender)) return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemoteInitShot();
            RpcRemoteInitShot();
        }

        [ClientRpc]
        void RpcRemoteInitShot()
        {
            ApplyRemoteInitShot();
        }

        /// <summary>
        /// Pocketed balls and turn counts are kept; only call state and tempscore are reset.
        /// </summary>
        static void ApplyRemoteInitShot()
        {
            ClearStraightCallState();
            UINavigation.tempscore = 0;
        }

        /// <summary>
        /// Clear pocket-call UI/selection state without clearing pocketed balls.
        /// </summary>
        public static void ClearStraightCallState()
        {
            // Unlike ResetOpenTableGroups, this leaves the pocketed flags, the score counters and
            // the open-table group flags untouched.
            Ball_Spin_Straight.selectedball = 0;
            Ball_Spin_Straight.selectedpocket = 0;
            Ball_Spin_Straight.selectedin = false;
            Ball_Spin_Straight.pocketedpocket = 0;
            Ball_Spin_Straight.pocketson = false;
            Ball_Spin_Straight.showpockets = false;
            Ball_Spin_Straight.hidepockets = "";
            Ball_Control_Straight.remoteselection = 0;
            Pocket_Selector.remoteselection = 0;
        }

        /// <summary>
        /// Sends a re-rack: 16 positions and whether they lie on the rack.
        /// </summary>
        public static void SendRemoteUnPocket(Vector3[] rack, bool onrack)
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcRemoteUnPocket(rack, onrack);
            else if (NetworkClient.active) Instance.CmdRemoteUnPocket(rack, onrack);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteUnPocket(Vector3[] rack, bool onrack, NetworkConnectionToClient sender = null)
        {
            // Same relay pattern as the pocket events. The rack array travels unchanged to each
            // same-match peer.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                RelayRemoteUnPocketExcept(sender, rack, onrack);
            }
            else
                ApplyRemoteUnPocket(rack, onrack);
        }

        void RelayRemoteUnPocketExcept(NetworkConnectionToClient sender, Vector3[] rack, bool onrack)
        {
            foreach (var peer in NetworkServer.connections.Values)
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemoteUnPocket(peer, rack, onrack);
        }

        [TargetRpc]
        void TargetRemoteUnPocket(NetworkConnectionToClient conn, Vector3[] rack, bool onrack)
        {
            ApplyRemoteUnPocket(rack, onrack);
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemoteUnPocket(Vector3[] rack, bool onrack)
        {
            if (NetworkServer.active) return;
            ApplyRemoteUnPocket(rack, onrack);
        }

        /// <summary>
        /// Nothing happens until the pocketed array exists. An absent or short rack still clears
        /// the pocketed flags but keeps the earlier stored positions.
        /// </summary>
        static void ApplyRemoteUnPocket(Vector3[] rack, bool onrack)
        {
            if (Ball_Control_Straight.pocketed == null) return;

            // The rack is copied element by element into temppos, which is grown to 16 when it is
            // shorter. Any rack entries past 16 are ignored.
            if (rack != null && rack.Length >= BallCount)
            {
                if (Ball_Spin_Straight.temppos == null ||
                    Ball_Spin_Straight.temppos.Length < BallCount)
                    Ball_Spin_Straight.temppos = new Vector3[BallCount];
                for (int i = 0; i < BallCount; i++)
                    Ball_Spin_Straight.temppos[i] = rack[i];
                Ball_Spin_Straight.onrack = onrack;
            }

            // Starts at 1, so the cue ball's pocketed flag survives the re-rack. The loop is
            // bounded by both the array length and 16.
            for (int i = 1; i < Ball_Control_Straight.pocketed.Length && i < BallCount; i++)
                Ball_Control_Straight.pocketed[i] = false;

            // The spin script's coroutine does the actual rack placement. Without that component
            // in the scene, only the flags change.
            var spinNav = UnityEngine.Object.FindObjectOfType<Ball_Spin_Straight>();
            if (spinNav != null)
                spinNav.StartCoroutine(spinNav.repeatrack(false));
        }

        /// <summary>
        /// Shares the opponent's called ball number.
        /// </summary>
        public static void SendRemoteBallSelection(int ballNumber)
        {
            if (Instance == null) return;
            if (NetworkServer.active) Instance.RpcRemoteBallSelection(ballNumber);
            else if (NetworkClient.active) Instance.CmdRemoteBallSelection(ballNumber);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteBallSelection(int ballNumber, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                RelayRemoteBallSelectionExcept(ballNumber, sender);
            }
            else
                ApplyRemoteBallSelection(ballNumber);
        }

        void RelayRemoteBallSelectionExcept(int ballNumber, NetworkConnectionToClient sender)
        {
            foreach (var peer in NetworkServer.connections.Values)
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemoteBallSelection(peer, ballNumber);
        }

        [TargetRpc]
        void TargetRemoteBallSelection(NetworkConnectionToClient conn, int ballNumber)
        {
            ApplyRemoteBallSelection(ballNumber);
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemoteBallSelection(int ballNumber)
        {
            if (NetworkServer.active) return;
            ApplyRemoteBallSelection(ballNumber);
        }

        static void ApplyRemoteBallSelection(int ballNumber)
        {
            Ball_Control_Straight.remoteselection = ballNumber;
            Debug.Log("[BilliardsNetStraight] Remote ball selection → remoteselection=" + ballNumber);
        }

        /// <summary>
        /// The new player is read from the local UI after local code has already switched turns,
        /// and is clamped to 1 or 2 before being sent.
        /// </summary>
        public static void SendChangeRemotePlayer(string initphrase)
        {
            if (Instance == null) return;
            int newPlayer = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            if (NetworkServer.active) Instance.RpcChangeRemotePlayer(initphrase, newPlayer);
            else if (NetworkClient.active) Instance.CmdChangeRemotePlayer(initphrase, newPlayer);
        }

        [Command(requiresAuthority = false)]
        void CmdChangeRemotePlayer(string initphrase, int newPlayer, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                RelayChangeRemotePlayerExcept(initphrase, newPlayer, sender);
            }
            else
                ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        void RelayChangeRemotePlayerExcept(string initphrase, int newPlayer, NetworkConnectionToClient sender)
        {
            foreach (var peer in NetworkServer.connections.Values)
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetChangeRemotePlayer(peer, initphrase, newPlayer);
        }

        [TargetRpc]
        void TargetChangeRemotePlayer(NetworkConnectionToClient conn, string initphrase, int newPlayer)
        {
            ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        [ClientRpc(includeOwner = false)]
        void RpcChangeRemotePlayer(string initphrase, int newPlayer)
        {
            if (NetworkServer.active) return;
            ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        /// <summary>
        /// Applies a turn handover that comes with a spoken phrase. If no cue ball is found, the
        /// current player is left unchanged as well.
        /// </summary>
        static void ApplyChangeRemotePlayer(string initphrase, int newPlayer)
        {
            var cueBall = FindCueBall();
            if (cueBall == null) return;

            newPlayer = Mathf.Clamp(newPlayer, 1, 2);
            UINavigation.currentplayer = newPlayer;
            // The incoming player's prompt is appended directly to the phrase, with no separator
            // added.
            cueBall.SpeakString(initphrase + (newPlayer == 1 ? "Your turn Player 1" : "Your turn Player 2"));

            // A "Relocate" phrase hands the cue ball to the incoming player.
            if (!string.IsNullOrEmpty(initphrase) &&
                initphrase.IndexOf("Relocate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // After a Relocate phrase, only the peer whose seat is the incoming player gets
                // ball in hand: the kitchen limit is cleared and the cue ball counts as grabbed.
                if (UISettings.myturn == newPlayer)
                {
                    cueBall.kitchenstart = false;
                    CameraControl.whitegrabbed = true;
                    Debug.Log("[BilliardsNetStraight] Foul Relocate → ball-in-hand for incoming player");
                }
            }
        }

        /// <summary>
        /// Puts the cue ball back on the table on the other peers, by the same sender-excluding
        /// relay.
        /// </summary>
        public static void SendRemoteRespotwhite()
        {
            if (Instance == null) return;
            Debug.Log("[BilliardsNetStraight] SendRemoteRespotwhite");
            if (NetworkServer.active) Instance.RpcRemoteRespotwhite();
            else if (NetworkClient.active) Instance.CmdRemoteRespotwhite();
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteRespotwhite(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                RelayRemoteRespotwhiteExcept(sender);
            }
            else
                ApplyRemoteRespotwhite();
        }

        /// <summary>
        /// True only for a ready peer, other than a non-null sender, whose dedicated match equals
        /// the sender's. An unmapped sender or peer gives false.
        /// </summary>
        static bool DedicatedSameMatchPeer(NetworkConnectionToClient sender, NetworkConnectionToClient peer)
        {
            if (peer == null || !peer.isReady) return false;
            if (sender != null && peer.connectionId == sender.connectionId) return false;
            if (sender == null) return false;

            int senderMatch, peerMatch, senderSeat;
            // Both lookups have to succeed; a connection without a dedicated assignment is never
            // treated as a peer.
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out senderMatch, out senderSeat))
                return false;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(peer.connectionId, out peerMatch, out senderSeat))
                return false;

            return senderMatch == peerMatch;
        }

        /// <summary>
        /// Rejects a null sender, an unmapped sender, and a sender mapped to a different match than
        /// this object's MatchIndex.
        /// </summary>
        bool DedicatedSenderIsThisMatch(NetworkConnectionToClient sender)
        {
            if (sender == null) return false;
            int matchIndex, seat;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out matchIndex, out seat))
                return false;
            return matchIndex == MatchIndex;
        }

        void RelayRemoteRespotwhiteExcept(NetworkConnectionToClient sender)
        {
            foreach (var peer in NetworkServer.connections.Values)
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemoteRespotwhite(peer);
        }

        [TargetRpc]
        void TargetRemoteRespotwhite(NetworkConnectionToClient conn)
        {
            ApplyRemoteRespotwhite();
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemoteRespotwhite()
        {
            if (NetworkServer.active) return;
            ApplyRemoteRespotwhite();
        }

        static void ApplyRemoteRespotwhite()
        {
            DoApplyRemoteRespotwhite();
        }

        /// <summary>
        /// Starts the cue ball's respot coroutine and clears its pocketed flag at once, without
        /// waiting for the coroutine to finish.
        /// </summary>
        static void DoApplyRemoteRespotwhite()
        {
            var cueBall = FindCueBall();
            if (cueBall == null)
            {
                Debug.LogWarning("[BilliardsNetStraight] RemoteRespotwhite: cue ball (mynumber==0) not found");
                return;
            }

            cueBall.StartCoroutine(cueBall.Respotwhite());

            // Slot 0 belongs to the cue ball, which is why the un-pocket loop leaves it alone and
            // this step clears it.
            if (Ball_Control_Straight.pocketed != null && Ball_Control_Straight.pocketed.Length > 0)
                Ball_Control_Straight.pocketed[0] = false;

            Debug.Log("[BilliardsNetStraight] RemoteRespotwhite applied (immediate, 2018-identical)");
        }

        /// <summary>
        /// Tells the other peers that the shooter has picked up the cue ball.
        /// </summary>
        public static void SendRemoteWhiteGrab()
        {
            if (Instance == null) return;
            Debug.Log("[BilliardsNetStraight] SendRemoteWhiteGrab");
            if (NetworkServer.active) Instance.RpcRemoteWhiteGrab();
            else if (NetworkClient.active) Instance.CmdRemoteWhiteGrab();
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteWhiteGrab(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender)) return;
                RelayRemoteWhiteGrabExcept(sender);
            }
            else
                ApplyRemoteWhiteGrab();
        }

        void RelayRemoteWhiteGrabExcept(NetworkConnectionToClient sender)
        {
            foreach (var peer in NetworkServer.connections.Values)
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemoteWhiteGrab(peer);
        }

        [TargetRpc]
        void TargetRemoteWhiteGrab(NetworkConnectionToClient conn)
        {
            ApplyRemoteWhiteGrab();
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemoteWhiteGrab()
        {
            if (NetworkServer.active) return;
            ApplyRemoteWhiteGrab();
        }

        static void ApplyRemoteWhiteGrab()
        {
            DoApplyRemoteWhiteGrab();
        }

        /// <summary>
        /// Sets the grab flag even when no cue ball is found. The kitchen limit is cleared only
        /// when a cue ball is found.
        /// </summary>
        static void DoApplyRemoteWhiteGrab()
        {
            var cueBall = FindCueBall();
            if (cueBall != null)
                cueBall.kitchenstart = false;
            CameraControl.whitegrabbed = true;
            Debug.Log("[BilliardsNetStraight] RemoteWhiteGrab applied (immediate, 2018-identical)");
        }

        /// <summary>
        /// Announces whose turn it is from the local current player. Any value other than 1 speaks
        /// the player 2 line.
        /// </summary>
        static void SpeakOpeningTurn()
        {
            var cueBall = FindCueBall();
            if (cueBall == null) return;
            if (UINavigation.currentplayer == 1)
                cueBall.SpeakString("Your turn Player 1");
            else
                cueBall.SpeakString("Your turn Player 2");
        }

        /// <summary>
        /// Returns the ball with mynumber 0. When an Instance exists, only a cue ball in that
        /// instance's scene qualifies, so a cue ball in another scene yields null.
        /// </summary>
        static Ball_Control_Straight FindCueBall()
        {
            // Without an Instance the default Scene is invalid, so the first cue ball found
            // anywhere is accepted.
            Scene preferredScene = default(Scene);
            if (Instance != null)
                preferredScene = Instance.gameObject.scene;

            var all = UnityEngine.Object.FindObjectsOfType<Ball_Control_Straight>();
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null || all[i].mynumber != 0) continue;
                if (!preferredScene.IsValid() || all[i].gameObject.scene == preferredScene)
                    return all[i];
            }
            return null;
        }

        // ---- restart rematch ---------------------------------------------

        public static void SendRestartGame()
        {
            // The local flags are reset before routing, so the requesting peer leaves the finished
            // state even if the request fails.
            Debug.Log("[BilliardsNetStraight] SendRestartGame");
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UINavigation.gamestate = "RESTART";

            // On a server, the active scene is reloaded through the network manager, which moves
            // every connected client into the reloaded scene.
            if (NetworkServer.active)
            {
                string sceneName = SceneManager.GetActiveScene().name;
                Debug.Log("[BilliardsNetStraight] RestartGame — ServerChangeScene " + sceneName);
                NetworkManager.singleton.ServerChangeScene(sceneName);
            }
            else if (NetworkClient.active && Instance != null)
                Instance.CmdRestartGame();
            else
            {
                // With no active network this falls back to reloading the current level locally.
                Debug.LogWarning("[BilliardsNetStraight] SendRestartGame: no network — local LoadLevel");
                Application.LoadLevel(Application.loadedLevelName);
            }
        }

        /// <summary>
        /// A client may ask for a rematch, but it carries no sender, so the command is not limited
        /// to one match.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdRestartGame()
        {
            // Reloading the active scene on a dedicated server would affect every match in the
            // process, so the request is refused there.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                Debug.LogWarning("[BilliardsNetStraight] CmdRestartGame ignored on dedicated server (match=" + MatchIndex + ")");
                return;
            }

            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UINavigation.gamestate = "RESTART";
            string sceneName = SceneManager.GetActiveScene().name;
            Debug.Log("[BilliardsNetStraight] CmdRestartGame — ServerChangeScene " + sceneName);
            NetworkManager.singleton.ServerChangeScene(sceneName);
        }

        // ---- pose sync ---------------------------------------------------

        void BindSceneObjects()
        {
            // Binding happens once per object. Objects missing at that moment stay null, and later
            // calls return here without searching again.
            if (_bound) return;

            // A dedicated server can hold several match scenes at once, so it searches only this
            // object's scene. Every other role uses a global name search.
            bool serverDedicated = NetworkServer.active && BilliardsOnlineMode.IsDedicatedServer;
            if (serverDedicated)
                BindSceneObjectsInScene(gameObject.scene);
            else
                BindSceneObjectsGlobalFind();

            _bound = true;
        }

        /// <summary>
        /// GameObject.Find returns the first active object with a given name anywhere, which suits
        /// a process that holds a single table.
        /// </summary>
        void BindSceneObjectsGlobalFind()
        {
            for (int i = 0; i < BallCount; i++)
            {
                var go = GameObject.Find(BallNames[i]);
                if (go == null)
                {
                    Debug.LogWarning("[BilliardsNetStraight] PoseSync missing '" +
                                     BallNames[i] + "'.");
                    continue;
                }
                _balls[i] = go.transform;
                _ballBodies[i] = go.GetComponent<Rigidbody>();
            }

            var cue = GameObject.Find(CueName);
            if (cue != null)
                _cue = cue.transform;
            else
                Debug.LogWarning("[BilliardsNetStraight] PoseSync missing 'CueStick'.");
        }

        /// <summary>
        /// Binds by searching only the given scene's hierarchy, so tables in other match scenes
        /// with the same names are never picked up.
        /// </summary>
        void BindSceneObjectsInScene(Scene scene)
        {
            if (!scene.IsValid())
            {
                Debug.LogWarning("[BilliardsNetStraight] BindSceneObjectsInScene: invalid scene (match=" +
                                 MatchIndex + ")");
                return;
            }

            for (int i = 0; i < BallCount; i++)
            {
                var go = FindInScene(scene, BallNames[i]);
                if (go == null)
                {
                    Debug.LogWarning("[BilliardsNetStraight] PoseSync match=" + MatchIndex +
                                     " missing '" + BallNames[i] + "' in scene.");
                    continue;
                }
                _balls[i] = go.transform;
                _ballBodies[i] = go.GetComponent<Rigidbody>();
            }

            var cue = FindInScene(scene, CueName);
            if (cue != null)
                _cue = cue.transform;
            else
                Debug.LogWarning("[BilliardsNetStraight] PoseSync match=" + MatchIndex +
                                 " missing '" + CueName + "' in scene.");
        }

        /// <summary>
        /// Depth-first: each root is checked before its descendants, and the first match in root
        /// order is returned.
        /// </summary>
        static GameObject FindInScene(Scene scene, string objectName)
        {
            var roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                if (roots[r] == null) continue;
                if (roots[r].name == objectName)
                    return roots[r];

                var child = FindChildRecursive(roots[r].transform, objectName);
                if (child != null)
                    return child.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Recursive pre-order search. A child's whole subtree is searched before its next sibling.
        /// </summary>
        static Transform FindChildRecursive(Transform parent, string objectName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child.name == objectName)
                    return child;
                var nested = FindChildRecursive(child, objectName);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Decides whether this peer runs the physics and sends poses. That requires a
        /// non-dedicated process with local human control and, on a dedicated-server client, a
        /// locked seat matching the current turn.
        /// </summary>
        bool LocalPlayerSimulates()
        {
            if (BilliardsOnlineMode.IsDedicatedServer) return false;
            if (!BilliardsOnlineMode.HasLocalHumanControl) return false;
            // A client of a dedicated server never simulates before its seat is locked, so in that
            // window it only receives poses.
            if (_serverIsDedicated && !BilliardsOnlineMode.IsDedicatedSeatLocked) return false;
            // For example, with myturn 2 and currentplayer 2 this peer simulates; once the turn
            // moves to 1 it becomes a receiver.
            return UISettings.myturn == UINavigation.currentplayer;
        }

        /// <summary>
        /// Exposes the simulation decision to other scripts, so input gating and pose authority
        /// always agree.
        /// </summary>
        public bool LocalPlayerMayControl()
        {
            return LocalPlayerSimulates();
        }

        /// <summary>
        /// Binds first if needed, then makes the balls kinematic on every peer that is not
        /// simulating, so that received poses rather than local physics move them.
        /// </summary>
        void ApplySimulationAuthority()
        {
            if (!_bound) BindSceneObjects();

            bool localMayMove = LocalPlayerSimulates();
            SetAllBallsKinematic(!localMayMove);
        }

        /// <summary>
        /// Skips unbound slots, so a missing ball never throws here.
        /// </summary>
        void SetAllBallsKinematic(bool kinematic)
        {
            for (int i = 0; i < _ballBodies.Length; i++)
                if (_ballBodies[i] != null)
                    _ballBodies[i].isKinematic = kinematic;
        }

        /// <summary>
        /// Runs each physics step. It re-asserts authority and, on the simulating peer, sends a
        /// full snapshot of the 16 balls plus the cue.
        /// </summary>
        void FixedUpdate()
        {
            if (!_bound) return;

            // A dedicated server only relays, so its own copies of the balls stay kinematic.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                SetAllBallsKinematic(true);
                return;
            }

            // Kinematic state is set again every step, so a turn change takes effect even if a
            // hook was missed.
            bool localMayMove = LocalPlayerSimulates();
            SetAllBallsKinematic(!localMayMove);
            if (!localMayMove) return;
            // New arrays are built every step. Unbound balls are sent as the origin with identity
            // rotation.
            Vector3[] positions = new Vector3[BallCount];
            Quaternion[] rotations = new Quaternion[BallCount];
            for (int i = 0; i < BallCount; i++)
            {
                positions[i] = _balls[i] ? _balls[i].position : Vector3.zero;
                rotations[i] = _balls[i] ? _balls[i].rotation : Quaternion.identity;
            }
            Vector3 cuePos = _cue ? _cue.position : Vector3.zero;
            Quaternion cueRot = _cue ? _cue.rotation : Quaternion.identity;
            // The cue's own active flag is sent, so receivers can show or hide the cue to match.
            bool cueActive = _cue && _cue.gameObject.activeSelf;

            // A host broadcasts to clients; a client sends to the server, which validates the
            // snapshot and forwards it.
            if (isServer)
                RpcApplyPoses(positions, rotations, cuePos, cueRot, cueActive);
            else if (NetworkClient.active)
                CmdApplyPoses(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// Unreliable delivery fits here: a lost snapshot is replaced by the next physics step's
        /// snapshot.
        /// </summary>
        [ClientRpc(channel = Channels.Unreliable)]
        void RpcApplyPoses(Vector3[] positions, Quaternion[] rotations, Vector3 cuePos,
            Quaternion cueRot, bool cueActive)
        {
            // The host's client already holds the authoritative poses, and a simulating peer must
            // not be overwritten by a stale snapshot.
            if (isServer || LocalPlayerSimulates()) return;
            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// Used by the dedicated relay. The relay sends to every same-match peer including the
        /// sender, which ignores its own snapshot here because it is the one simulating.
        /// </summary>
        [TargetRpc(channel = Channels.Unreliable)]
        void TargetApplyPoses(NetworkConnectionToClient conn, Vector3[] positions,
            Quaternion[] rotations, Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            if (LocalPlayerSimulates()) return;
            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// Any client may send poses. On a dedicated server a snapshot counts only if the sender's
        /// seat matches the synced turn in this match.
        /// </summary>
        [Command(channel = Channels.Unreliable, requiresAuthority = false)]
        void CmdApplyPoses(Vector3[] positions, Quaternion[] rotations, Vector3 cuePos,
            Quaternion cueRot, bool cueActive, NetworkConnectionToClient sender = null)
        {
            bool dedicated = BilliardsOnlineMode.IsDedicatedServer;
            // On a host, a client's snapshot is taken only while the synced turn is player 2, so
            // during player 1's turn the client stream is ignored.
            if (!dedicated && _syncedCurrentPlayer != 2) return;

            if (dedicated)
            {
                if (_syncedCurrentPlayer < 1 || _syncedCurrentPlayer > 2) return;
                if (sender == null) return;
                int senderMatch, senderSeat;
                if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out senderMatch, out senderSeat))
                    return;
                if (senderMatch != MatchIndex) return;
                // A snapshot from the player who is not on turn is discarded. This keeps two peers
                // from driving the same table.
                if (senderSeat != _syncedCurrentPlayer) return;

                // Forwards to every ready connection mapped to this match, regardless of seat.
                foreach (var conn in NetworkServer.connections.Values)
                {
                    if (conn == null || !conn.isReady) continue;
                    int peerMatch, peerSeat;
                    if (!BilliardsNetworkManager.TryGetDedicatedMatch(conn.connectionId, out peerMatch, out peerSeat))
                        continue;
                    if (peerMatch != MatchIndex) continue;
                    TargetApplyPoses(conn, positions, rotations, cuePos, cueRot, cueActive);
                }
                return;
            }

            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// Applies a received snapshot. It copies only as many balls as both arrays and 16 allow,
        /// then updates the cue.
        /// </summary>
        void ApplyAll(Vector3[] positions, Quaternion[] rotations, Vector3 cuePos,
            Quaternion cueRot, bool cueActive)
        {
            if (positions == null || rotations == null) return;
            // For example, 16 positions but 10 rotations update balls 0 through 9 and leave the
            // rest where they are.
            int count = Mathf.Min(BallCount, Mathf.Min(positions.Length, rotations.Length));
            for (int i = 0; i < count; i++)
                ApplyBall(i, positions[i], rotations[i]);

            if (_cue != null)
            {
                // Active state is changed only when it differs, avoiding repeated activation calls
                // every step.
                if (_cue.gameObject.activeSelf != cueActive)
                    _cue.gameObject.SetActive(cueActive);
                _cue.SetPositionAndRotation(cuePos, cueRot);
            }
        }

        /// <summary>
        /// Writes through the Rigidbody when one exists, and zeroes its velocities so leftover
        /// motion does not carry the ball away from the received pose between snapshots.
        /// </summary>
        void ApplyBall(int index, Vector3 pos, Quaternion rot)
        {
            if (_balls[index] == null) return;
            if (_ballBodies[index] != null)
            {
                _ballBodies[index].position = pos;
                _ballBodies[index].rotation = rot;
                _ballBodies[index].linearVelocity = Vector3.zero;
                _ballBodies[index].angularVelocity = Vector3.zero;
            }
            else
                _balls[index].SetPositionAndRotation(pos, rot);
        }

        /// <summary>
        /// Filled by the bind methods. Slot i holds the transform named in BallNames[i], or null if
        /// it was not found.
        /// </summary>
        readonly Transform[] _balls = new Transform[BallCount];
        /// <summary>
        /// Parallel to _balls. A slot is null when the ball is missing or has no Rigidbody, in
        /// which case its transform is moved directly.
        /// </summary>
        readonly Rigidbody[] _ballBodies = new Rigidbody[BallCount];
        /// <summary>
        /// Null when no cue object was bound; pose application then skips the cue.
        /// </summary>
        Transform _cue;
        /// <summary>
        /// Set after the first bind attempt, whether or not objects were found. FixedUpdate does
        /// nothing until it is set.
        /// </summary>
        bool _bound;

        /// <summary>
        /// The authoritative turn, written only on the server. Its hook updates clients, and the
        /// dedicated pose relay compares sender seats against it.
        /// </summary>
        [SyncVar(hook = nameof(OnSyncedCurrentPlayerChanged))]
        int _syncedCurrentPlayer = 1;

        /// <summary>
        /// Set by the server in OnStartServer. Clients read it to know whether to request a seat
        /// and to hold off simulating until one is locked.
        /// </summary>
        [SyncVar]
        bool _serverIsDedicated;
    }
}
