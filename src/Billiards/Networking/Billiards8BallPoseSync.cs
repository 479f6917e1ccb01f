/*
 * Keeps a two-player 8-ball table in step over Mirror, with one instance per match scene. On each
 * physics step, the client whose seat holds the turn reads ball and cue poses and sends them on.
 * Every other copy keeps its balls kinematic and only writes the poses it receives. Whose turn it
 * is lives in a SyncVar, and its hook rewrites the local turn and works out again which side
 * simulates. Game events such as score, pots, groups, pockets, cue-ball respot and restart go
 * through a static Send method: it calls a ClientRpc when on a server and a Command relay when on
 * a client. A dedicated server checks each Command against the sender's match and forwards it only
 * to that match's connections.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    /// <summary>
    /// Per-match 8-ball sync (Mirror): ball/cue poses from the shooting player,
    /// turn ownership, and relays of game-state events between the two players.
    /// </summary>
    public class Billiards8BallPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// Sizes every per-ball array here and in the pose messages. Slot 0 is the cue ball:
        /// FindCueBall looks for mynumber 0, and a respot clears pocketed[0].
        /// </summary>
        public const int BallCount = 16;
        /// <summary>
        /// Exact scene object names bound to slots 0 to 15. The order sets each ball's index in the
        /// pose arrays, so sender and receiver must bind the same name to the same slot.
        /// </summary>
        private static readonly string[] BallNames =
        {
            "Ball 0", "Ball 1", "Ball 2", "Ball 3", "Ball 4", "Ball 5", "Ball 6", "Ball 7",
            "Ball 8", "Ball 9", "Ball 10", "Ball 11", "Ball 12", "Ball 13", "Ball 14", "Ball 15"
        };

        /// <summary>
        /// Name of the stick object whose pose and active flag travel with the ball poses.
        /// </summary>
        private const string CueName = "CueStick";
        /// <summary>
        /// Used only on a dedicated server, which holds several match scenes at once. Being static,
        /// it is shared by every instance in the process. An entry is added in OnStartServer and
        /// removed in OnStopServer only while it still points at the stopping instance.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Billiards8BallPoseSync> s_byMatch =
            new System.Collections.Generic.Dictionary<int, Billiards8BallPoseSync>();

        /// <summary>
        /// The instance that the static Send and Apply helpers route through on a host or client.
        /// While it is null, those helpers drop the event, some with a warning. A dedicated server
        /// instance with a match index registers in s_byMatch instead and does not set this.
        /// </summary>
        public static Billiards8BallPoseSync Instance { get; private set; }

        /// <summary>
        /// -1 means no match was configured. OnStartServer then treats the instance as the single
        /// Instance rather than registering it by index.
        /// </summary>
        public int MatchIndex { get; private set; } = -1;

        /// <summary>
        /// Returns null when no instance is registered, because TryGetValue leaves the out value at
        /// its default on a miss.
        /// </summary>
        public static Billiards8BallPoseSync ForMatch(int matchIndex)
        {
            Billiards8BallPoseSync s;
            s_byMatch.TryGetValue(matchIndex, out s);
            return s;
        }

        /// <summary>
        /// Only the value present when OnStartServer runs decides registration in s_byMatch. Later
        /// match checks in the Commands and relays read whatever value is current.
        /// </summary>
        public void ServerConfigureMatchIndex(int matchIndex)
        {
            MatchIndex = matchIndex;
        }

        /// <summary>
        /// Clients learn the server's kind through the synced flag; the server also answers true
        /// from its own mode.
        /// </summary>
        public bool ServerIsDedicated
        {
            get { return _serverIsDedicated || BilliardsOnlineMode.IsDedicatedServer; }
        }

        /// <summary>
        /// Filled by the Bind methods; slots whose object was not found stay null and are skipped
        /// when applying or changing kinematic state.
        /// </summary>
        private Transform[] _balls = new Transform[BallCount];
        private Rigidbody[] _ballBodies = new Rigidbody[BallCount];
        private Transform _cue;
        /// <summary>
        /// Set after the first binding attempt even if objects were missing, so binding is never
        /// retried for this instance.
        /// </summary>
        private bool _bound;

        /// <summary>
        /// Server-written turn, always kept in 1..2 by ServerSetCurrentPlayer. Its hook applies the
        /// new turn locally when the value changes.
        /// </summary>
        [SyncVar(hook = nameof(OnSyncedCurrentPlayerChanged))]
        private int _syncedCurrentPlayer = 1;
        /// <summary>
        /// Lets a client know that its seat will come from TargetAssignSeat rather than from a host
        /// or client role.
        /// </summary>
        [SyncVar]
        private bool _serverIsDedicated;

        /// <summary>Open-table + pocket/all-in bootstrap for a fresh rack.</summary>
        private static void ResetOpenTableGroups()
        {
            // Puts the table back to open: no group assigned and no pending group distribution.
            Ball_Spin_8Ball.groupballs1 = "None";
            Ball_Spin_8Ball.distributeflag = false;
            Ball_Spin_8Ball.allin1 = false;
            Ball_Spin_8Ball.allin2 = false;

            // Pocket calling starts hidden with no pocket chosen.
            Ball_Spin_8Ball.showpockets = false;
            Ball_Spin_8Ball.pocketson = false;
            Ball_Spin_8Ball.selectedpocket = 0;

            Ball_Spin_8Ball.pocketedpocket = 0;
            // Per-shot counters restart at shot 1 with no hits and no pot.
            UINavigation.validshot = false;
            UINavigation.ballpocketed = false;
            UINavigation.hits = 0;
            UINavigation.shotcount = 1;

            // A missing array, or one shorter than 16, is replaced so that ApplyRemotePocketed can
            // index balls 0 to 15. An existing array of sufficient length is cleared in place, so
            // other holders of that reference see the cleared flags.
            if (Ball_Control_8Ball.pocketed == null || Ball_Control_8Ball.pocketed.Length < BallCount)
            {
                Ball_Control_8Ball.pocketed = new bool[BallCount];
            }
            else
            {
                for (int i = 0; i < Ball_Control_8Ball.pocketed.Length; i++)
                    Ball_Control_8Ball.pocketed[i] = false;
            }

            Pocket_Selector.remoteselection = 0;
            UnityEngine.Debug.Log("[BilliardsNet8] Open-table + pocket/all-in state reset for rematch");
        }

        /// <summary>
        /// On a host this runs before OnStartClient, so the reset and binding run first here, and
        /// the client side then sees _bound already set.
        /// </summary>
        public override void OnStartServer()
        {
            bool dedicated = BilliardsNetworkBootstrap.RunningAsDedicatedServer;
            // A dedicated server with a configured index registers by match. A listen host, or a
            // dedicated server without an index, becomes the single Instance.
            if (dedicated && MatchIndex >= 0)
            {
                s_byMatch[MatchIndex] = this;
            }
            else
            {
                Instance = this;
            }
            ResetOpenTableGroups();
            BindSceneObjects();
            // Set before the turn so clients receive both together and know to request a seat.
            _serverIsDedicated = dedicated;
            // A dedicated server always opens on P1. A listen host carries over its local turn,
            // clamped: 0 becomes 1 and 3 becomes 2.
            _syncedCurrentPlayer = dedicated ? 1 : Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            if (BilliardsOnlineMode.IsDedicatedServer)
                BilliardsOnlineMode.ApplyAsDedicatedServer();
            // Runs after the turn is set because LocalPlayerSimulates compares the local seat with
            // UINavigation.currentplayer; on a dedicated server it always leaves every ball
            // kinematic.
            ApplySimulationAuthority();
        }

        public override void OnStartClient()
        {
            // On a host this overwrites the Instance set by OnStartServer with the same object.
            Instance = this;
            ResetOpenTableGroups();
            BindSceneObjects();

            // Only a plain client announces the opening turn here. A dedicated client does it once
            // its seat arrives in TargetAssignSeat.
            bool shouldSpeakTurn = false;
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
                // Dedicated server assigns the seat via TargetAssignSeat.
                CmdRequestSeat();
            }
            else
            {
                BilliardsOnlineMode.ApplyAsClient();
                shouldSpeakTurn = true;
            }

            // Adopts the server's turn so that myturn comparisons in LocalPlayerSimulates agree
            // with the server.
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();

            if (shouldSpeakTurn)
                SpeakOpeningTurn();
        }

        /// <summary>
        /// Server → exactly one client: assigns this client's seat on a dedicated match.
        /// </summary>
        [TargetRpc]
        public void TargetAssignSeat(NetworkConnectionToClient conn, int seat)
        {
            // Captured before ApplyAsSeat, so the turn is spoken only when no seat was locked
            // before this call, and a repeated assignment stays silent.
            bool shouldSpeakTurn = !BilliardsOnlineMode.IsDedicatedSeatLocked;
            BilliardsOnlineMode.ApplyAsSeat(seat);
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();
            if (shouldSpeakTurn)
                SpeakOpeningTurn();
            UnityEngine.Debug.Log($"[BilliardsNet8] TargetAssignSeat P{seat} (myturn={UISettings.myturn} current={UINavigation.currentplayer})");
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestSeat(NetworkConnectionToClient sender = null)
        {
            // Seats are handed out only by a dedicated server, and the sender is needed to know
            // whom to answer.
            if (!BilliardsOnlineMode.IsDedicatedServer || sender == null)
                return;

            int matchIdx;
            // Returns the seat number and, through matchIdx, the match it belongs to. A seat below
            // 1 means none could be given.
            int seat = BilliardsNetworkManager.GetOrAllocateDedicatedAssignment(sender, out matchIdx);
            if (seat < 1)
            {
                UnityEngine.Debug.LogWarning($"[BilliardsNet8] CmdRequestSeat: no seat for conn={sender.connectionId}");
                return;
            }
            // This PoseSync's scene must match the connection's match.
            if (matchIdx != MatchIndex)
            {
                UnityEngine.Debug.LogWarning($"[BilliardsNet8] CmdRequestSeat: conn={sender.connectionId} " +
                    $"match={matchIdx} != PoseSync match={MatchIndex}");
                return;
            }
            TargetAssignSeat(sender, seat);
            UnityEngine.Debug.Log($"[BilliardsNet8] CmdRequestSeat → match={MatchIndex} P{seat} conn={sender.connectionId}");
        }

        public override void OnStopClient()
        {
            if (Instance == this)
                Instance = null;
            // Releases the balls so local physics runs again once this object is gone.
            SetAllBallsKinematic(false);
        }

        public override void OnStopServer()
        {
            Billiards8BallPoseSync registered;
            // Checks the registered entry first, so a newer instance that took the same index is
            // not removed.
            if (MatchIndex >= 0 && s_byMatch.TryGetValue(MatchIndex, out registered) && registered == this)
                s_byMatch.Remove(MatchIndex);
            if (Instance == this)
                Instance = null;
            SetAllBallsKinematic(false);
        }

        /// <summary>
        /// Server: sets whose turn it is (1 or 2) and updates simulation authority.
        /// </summary>
        [Server]
        public void ServerSetCurrentPlayer(int player)
        {
            // Any value is forced into range: 0 becomes 1 and 5 becomes 2.
            player = UnityEngine.Mathf.Clamp(player, 1, 2);
            _syncedCurrentPlayer = player;
            // A dedicated server has no local player, so only the SyncVar changes there.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                UINavigation.currentplayer = player;
            // The host's own seat may have gained or lost the turn, so kinematic state is set
            // again.
            ApplySimulationAuthority();
            UnityEngine.Debug.Log(string.Format("[BilliardsNet8] Turn -> P{0} (match={1})", player, this.MatchIndex));
        }

        /// <summary>
        /// Client/host → server: the local game changed
        /// <c>UINavigation.currentplayer</c>.
        /// </summary>
        public static void NotifyTurnChangedFromLocal()
        {
            if (Instance == null)
                return;
            // Read from the local game state the caller has just changed, and clamped the same way
            // the server will clamp it.
            int p = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            // A host writes the SyncVar directly; a client must ask the server, which then pushes
            // the value to everyone.
            if (NetworkServer.active)
                Instance.ServerSetCurrentPlayer(p);
            else if (NetworkClient.active)
                Instance.CmdRequestTurnChange(p);
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestTurnChange(int player, NetworkConnectionToClient sender = null)
        {
            // On a dedicated server a turn change is accepted only from a connection bound to this
            // instance's match.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            ServerSetCurrentPlayer(player);
        }

        private void OnSyncedCurrentPlayerChanged(int oldValue, int newValue)
        {
            // A dedicated server does not simulate, so it only keeps its balls kinematic and logs.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                // Server is non-player: never copy syncedCurrentPlayer into UINavigation here.
                ApplySimulationAuthority();
                UnityEngine.Debug.Log(string.Format(
                    "[BilliardsNet8] Synced turn P{0} -> P{1} (dedicated match={2})",
                    oldValue, newValue, this.MatchIndex));
                return;
            }
            // The received turn becomes the local turn before authority is worked out, because
            // LocalPlayerSimulates reads it.
            UINavigation.currentplayer = newValue;
            ApplySimulationAuthority();
            // Any half-drawn aim from the previous turn is cleared on every client.
            Ball_Control_8Ball.ClearLocalCueAim();
            // myturn is this client's seat; when it differs from the new turn, this client must
            // not keep the cue ball in hand.
            if (UISettings.myturn != newValue)
            {
                // Not our turn: drop any local ball-in-hand state.
                CameraControl.whitegrabbed = false;
                // Scans all ball controls in loaded scenes and clears the kitchen-start flag only
                // on the cue ball, which is number 0.
                foreach (Ball_Control_8Ball b in UnityEngine.Object.FindObjectsOfType<Ball_Control_8Ball>())
                {
                    if (b != null && b.mynumber == 0)
                        b.kitchenstart = false;
                }
            }
            UnityEngine.Debug.Log(string.Format(
                "[BilliardsNet8] Synced turn P{0} -> P{1} (myturn={2})",
                oldValue, newValue, UISettings.myturn));
        }

        // ------------------------------------------------------------------
        // HUD / turn-end score feedback
        // ------------------------------------------------------------------

        /// <summary>
        /// Send the six score counter values to the other clients (server: ClientRpc,
        /// client: via Command relay).
        /// </summary>
        public static void SendRemoteScore(int turns1, int turns2,
                                            int score1,  int score2,
                                            int rounds1, int rounds2)
        {
            // Without an Instance there is no network object to send through, so the update is
            // dropped with a warning.
            if (Instance == null)
            {
                UnityEngine.Debug.LogWarning("[BilliardsNet8] SendRemoteScore: missing Instance");
                return;
            }
            // A server calls the Rpc directly, which also reaches a host's own client. A client
            // goes through the Command, and Mirror fills in the sender.
            if (NetworkServer.active)
                Instance.RpcRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
            else if (NetworkClient.active)
                Instance.CmdRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2, null);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteScore(int turns1, int turns2, int score1, int score2,
                                    int rounds1, int rounds2,
                                    NetworkConnectionToClient sender = null)
        {
            // A dedicated server applies nothing itself and only relays, and only when the sender
            // belongs to this match.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            // A listen host applies first so its own HUD updates. The Rpc then reaches every
            // client, including the sender, which reapplies the same six values with no change.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
            RpcRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        [ClientRpc]
        private void RpcRemoteScore(int turns1, int turns2, int score1, int score2,
                                     int rounds1, int rounds2)
        {
            ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        /// <summary>
        /// Plain overwrite of all six HUD counters, so repeated or echoed calls leave the same
        /// result.
        /// </summary>
        private static void ApplyRemoteScore(int turns1, int turns2, int score1, int score2,
                                              int rounds1, int rounds2)
        {
            UINavigation.turns1  = turns1;
            UINavigation.turns2  = turns2;
            UINavigation.score1  = score1;
            UINavigation.score2  = score2;
            UINavigation.rounds1 = rounds1;
            UINavigation.rounds2 = rounds2;
        }

        // ------------------------------------------------------------------
        // Broadcast: win box text + game-end flag
        // ------------------------------------------------------------------

        /// <summary>Broadcast the winner text and game-end flag to all clients.</summary>
        public static void SendRemoteFinishGame(string winner)
        {
            // Same routing as SendRemoteScore: Rpc when running as a server, Command when running
            // as a client.
            if (Instance == null)
            {
                UnityEngine.Debug.LogWarning("[BilliardsNet8] SendRemoteFinishGame: missing Instance");
                return;
            }
            if (NetworkServer.active)
                Instance.RpcRemoteFinishGame(winner);
            else if (NetworkClient.active)
                Instance.CmdRemoteFinishGame(winner, null);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteFinishGame(string winner, NetworkConnectionToClient sender = null)
        {
            // Rejects finish messages from connections that are not bound to this match.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemoteFinishGame(winner);
            RpcRemoteFinishGame(winner);
        }

        [ClientRpc]
        private void RpcRemoteFinishGame(string winner)
        {
            ApplyRemoteFinishGame(winner);
        }

        private static void ApplyRemoteFinishGame(string winner)
        {
            // The first winner shown sticks. Once finished or a message box is up, later calls,
            // including the Rpc echo back to the sender, change nothing.
            if (UINavigation.finished || UINavigation.messagenabler)
                return;
            UINavigation.winner = winner;
            UINavigation.finished = true;
            UnityEngine.Debug.Log("[BilliardsNet8] RemoteFinishGame winner=" + winner);
        }

        /// <summary>
        /// Broadcast message box dismiss + game-end-state clear.
        /// </summary>
        public static void SendCloseBox()
        {
            if (Instance == null)
            {
                UnityEngine.Debug.LogWarning("[BilliardsNet8] SendCloseBox: missing Instance");
                return;
            }
            UnityEngine.Debug.Log("[BilliardsNet8] SendCloseBox");
            // Clears the box locally through the Rpc on a server; a client asks the server to
            // relay.
            if (NetworkServer.active)
                Instance.RpcCloseBox();
            else if (NetworkClient.active)
                Instance.CmdCloseBox(null);
        }

        [Command(requiresAuthority = false)]
        private void CmdCloseBox(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            // A listen host clears its own box here because the Rpc below leaves out the owner
            // connection, if there is one.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyCloseBox();
            RpcCloseBox();
        }

        /// <summary>
        /// includeOwner false skips the connection that owns this object, if any.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        private void RpcCloseBox()
        {
            ApplyCloseBox();
        }

        /// <summary>
        /// Sets both flags to false only, so running it more than once is the same as running it
        /// once.
        /// </summary>
        private static void ApplyCloseBox()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UnityEngine.Debug.Log("[BilliardsNet8] CloseBox applied");
        }

        /// <summary>
        /// Broadcast STOP GAME: clears the message box state and selection mode
        /// on the other clients.
        /// </summary>
        public static void SendStopGame()
        {
            if (Instance == null)
            {
                UnityEngine.Debug.LogWarning("[BilliardsNet8] SendStopGame: missing Instance");
                return;
            }
            UnityEngine.Debug.Log("[BilliardsNet8] SendStopGame");
            // Same routing as the other broadcasts; the sender's own stop state is expected to be
            // set by the caller.
            if (NetworkServer.active)
                Instance.RpcStopGame();
            else if (NetworkClient.active)
                Instance.CmdStopGame(null);
        }

        [Command(requiresAuthority = false)]
        private void CmdStopGame(NetworkConnectionToClient sender = null)
        {
            // Only connections bound to this match may stop this match's game.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyStopGame();
            RpcStopGame();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcStopGame()
        {
            ApplyStopGame();
        }

        /// <summary>
        /// Like ApplyCloseBox but also leaves selection mode by setting it to 0.
        /// </summary>
        private static void ApplyStopGame()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UISettings.selectionMode = 0;
            UnityEngine.Debug.Log("[BilliardsNet8] StopGame applied");
        }

        // ------------------------------------------------------------------
        // Broadcast: cue hit sound
        // ------------------------------------------------------------------
        public static void SendPlayHit(float volumen)
        {
            if (Instance == null)
            {
                UnityEngine.Debug.LogWarning("[BilliardsNet8] SendPlayHit: missing Instance");
                return;
            }
            // volumen is passed through unchanged; the receiver scales it with its own effects
            // volume.
            if (NetworkServer.active)
                Instance.RpcPlayHit(volumen);
            else if (NetworkClient.active)
                Instance.CmdPlayHit(volumen);
        }

        [Command(requiresAuthority = false)]
        private void CmdPlayHit(float volumen)
        {
            // Relayed to every client without any match check, unlike the game-state Commands
            // above.
            RpcPlayHit(volumen);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcPlayHit(float volumen)
        {
            ApplyPlayHit(volumen);
        }

        /// <summary>
        /// Plays the hit sound on a ball's AudioSource for the non-shooting player.
        /// </summary>
        private static void ApplyPlayHit(float volumen)
        {
            // Owning client simulates the shot; skip to avoid double audio.
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;
            // Finds ball controls in every loaded scene, not only this instance's scene.
            Ball_Control_8Ball[] all = UnityEngine.Object.FindObjectsOfType<Ball_Control_8Ball>();
            if (all == null || all.Length == 0)
                return;
            // Pick any ball with a clip assigned; fall back to the first AudioSource found.
            UnityEngine.AudioSource src = null;
            // The first ball that has a clip wins at once. If none has one, the first AudioSource
            // seen is kept as a fallback and played with no clip.
            foreach (Ball_Control_8Ball b in all)
            {
                UnityEngine.AudioSource candidate = b.GetComponent<UnityEngine.AudioSource>();
                if (candidate != null && candidate.clip != null) { src = candidate; break; }
                if (src == null && candidate != null) src = candidate;
            }
            if (src == null)
                return;
            // The volume is squared after scaling. For example, volumeFX 0.8 and volumen 0.5 give
            // 0.4 and then 0.16, so quiet hits fade faster than linearly.
            src.volume = UISettings.volumeFX * volumen;
            src.volume = src.volume * src.volume;
            src.Play();
        }

        // ------------------------------------------------------------------
        // Broadcast: random spoken phrase
        // ------------------------------------------------------------------
        public static void SendRemotePhrase()
        {
            if (Instance == null)
            {
                UnityEngine.Debug.LogWarning("[BilliardsNet8] SendRemotePhrase: missing Instance");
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
            ApplyRemotePhrase();
        }

        private static void ApplyRemotePhrase()
        {
            // The shooter speaks its own phrase locally; only viewers use this path.
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;
            Ball_Control_8Ball any = UnityEngine.Object.FindObjectOfType<Ball_Control_8Ball>();
            // At least two entries are needed because the pick starts at index 1.
            if (any == null || any.phrases == null || any.phrases.Length < 2)
                return;
            // Index 0 is skipped by the random pick.
            int idx = Mathf.RoundToInt(UnityEngine.Random.Range(1, 16));
            if (idx < 0) idx = 0;
            // Caps the index to the last phrase. With ten phrases, a pick of 13 becomes 9.
            if (idx >= any.phrases.Length) idx = any.phrases.Length - 1;
            string phrase = any.phrases[idx];
            AudioPhrases.toSpeak = phrase;
            any.SpeakString(phrase);
        }

        // ------------------------------------------------------------------
        // Broadcast: cue aim colour / power
        // ------------------------------------------------------------------
        /// <summary>
        /// Broadcast the shooting line RGBA so viewers see the same live aim.
        /// </summary>
        public static void SendRemoteColor(float rr, float gg, float bb, float aa)
        {
            // Sent many times while aiming, so a missing Instance is dropped quietly without a
            // warning.
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcRemoteColor(rr, gg, bb, aa);
            else if (NetworkClient.active)
                Instance.CmdRemoteColor(rr, gg, bb, aa);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteColor(float rr, float gg, float bb, float aa)
        {
            // Forwarded to all clients with no match check.
            RpcRemoteColor(rr, gg, bb, aa);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteColor(float rr, float gg, float bb, float aa)
        {
            ApplyRemoteColor(rr, gg, bb, aa);
        }

        /// <summary>
        /// Recolours the cue ball's shooting line and its end marker, scales the line
        /// by the aim power (<c>rr * 210</c>) and pulls the stick back accordingly.
        /// </summary>
        private static void ApplyRemoteColor(float rr, float gg, float bb, float aa)
        {
            // The shooting player draws its own aim locally.
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;
            // Both the line and the stick live on the cue ball control, so nothing is drawn if it
            // or its line is missing.
            Ball_Control_8Ball cue = FindCueBall();
            if (cue == null || cue.shootingline == null)
                return;
            // The red channel also serves as the aim power below, so colour and length move
            // together.
            Color col = new Color(rr, gg, bb, aa);
            // 1) Shooting line: make visible and paint.
            Renderer shootingRend = cue.shootingline.GetComponent<Renderer>();
            if (shootingRend != null)
                shootingRend.enabled = true;
            MeshRenderer shootingMesh = cue.shootingline.GetComponent<MeshRenderer>();
            if (shootingMesh != null)
                shootingMesh.material.color = col;
            // 2) Line length by aim power, end marker follows.
            float scaled = Mathf.Clamp(rr * 210f, 0f, 210f);
            Vector3 ls = cue.shootingline.transform.localScale;
            // The line's x scale is a tenth of the power: 105 gives 10.5, and the 210 cap gives
            // 21.
            ls.x = scaled / 10f;
            cue.shootingline.transform.localScale = ls;
            if (cue.shootinglineEnd != null)
            {
                Renderer endRend = cue.shootinglineEnd.GetComponent<Renderer>();
                if (endRend != null)
                    endRend.enabled = true;
                MeshRenderer endMesh = cue.shootinglineEnd.GetComponent<MeshRenderer>();
                if (endMesh != null)
                    endMesh.material.color = col;
                Vector3 lp = cue.shootinglineEnd.transform.localPosition;
                // The end marker sits at minus the line's x scale, for example -10.5, so it
                // follows the line as it stretches.
                lp.x = -ls.x;
                cue.shootinglineEnd.transform.localPosition = lp;
            }
            // 3) Stick pull-back.
            if (cue.stick != null)
            {
                Vector3 cp = cue.stick.transform.localPosition;
                // The stick is pulled back by a fiftieth of the power: 105 gives 2.1, and the cap
                // gives 4.2.
                cp.x = scaled / 50f;
                cue.stick.transform.localPosition = cp;
            }
        }

        /// <summary>
        /// Hide, hide-now and show all use the same routing: Rpc on a server, Command relay on a
        /// client.
        /// </summary>
        public static void SendHideYou()
        {
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcHideYou();
            else if (NetworkClient.active)
                Instance.CmdHideYou();
        }

        /// <summary>
        /// Immediate variant of <see cref="SendHideYou"/>.
        /// </summary>
        public static void SendHideYouNow()
        {
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcHideYouNow();
            else if (NetworkClient.active)
                Instance.CmdHideYouNow();
        }

        public static void SendShowYou()
        {
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcShowYou();
            else if (NetworkClient.active)
                Instance.CmdShowYou();
        }

        [Command(requiresAuthority = false)]
        private void CmdHideYou()
        {
            // Each of these Commands simply rebroadcasts to all clients, with no sender or match
            // check.
            RpcHideYou();
        }

        [Command(requiresAuthority = false)]
        private void CmdHideYouNow()
        {
            RpcHideYouNow();
        }

        [Command(requiresAuthority = false)]
        private void CmdShowYou()
        {
            RpcShowYou();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcHideYou()
        {
            // Hides are applied on every receiving client, including the one that shoots.
            Stick_Control.ApplyHideYou();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcHideYouNow()
        {
            Stick_Control.ApplyHideYouNow();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcShowYou()
        {
            // The shooter's stick is driven by its own input, so only viewers are shown the stick
            // on command.
            if (LocalPlayerSimulates())
                return;
            Stick_Control.ApplyShowYou();
        }

        // ------------------------------------------------------------------
        // Broadcast: per-ball pot notification
        // ------------------------------------------------------------------
        /// <summary>
        /// Marks a ball as pocketed on every client.
        /// </summary>
        public static void SendRemotePocketed(int pocketedballnumber)
        {
            if (Instance == null)
                return;
            // Marks the pot on every copy so that all-in flags can be worked out again the same
            // way everywhere.
            if (NetworkServer.active)
                Instance.RpcRemotePocketed(pocketedballnumber);
            else if (NetworkClient.active)
                Instance.CmdRemotePocketed(pocketedballnumber);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemotePocketed(int n, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            // A listen host applies here too. The plain ClientRpc below then reaches all clients,
            // and setting the same flag to true again changes nothing.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemotePocketed(n);
            RpcRemotePocketed(n);
        }

        [ClientRpc]
        private void RpcRemotePocketed(int n)
        {
            ApplyRemotePocketed(n);
        }

        private static void ApplyRemotePocketed(int pocketedballnumber)
        {
            // Numbers outside the array, such as -1 or 16 with 16 slots, are ignored.
            if (Ball_Control_8Ball.pocketed == null ||
                pocketedballnumber < 0 || pocketedballnumber >= Ball_Control_8Ball.pocketed.Length)
                return;
            Ball_Control_8Ball.pocketed[pocketedballnumber] = true;
            // Runs after each pot so that the all-in flags reflect the updated pocketed array.
            Ball_Control_8Ball.RecomputeAllInFlags();
        }

        // ------------------------------------------------------------------
        // Broadcast: group assignment (solids / stripes)
        // ------------------------------------------------------------------
        public static void SendRemoteAssignGroup(string group1)
        {
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcRemoteAssignGroup(group1);
            else if (NetworkClient.active)
                Instance.CmdRemoteAssignGroup(group1);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteAssignGroup(string group1, NetworkConnectionToClient sender = null)
        {
            // Group assignment is accepted on a dedicated server only from a connection bound to
            // this match.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemoteAssignGroup(group1);
            RpcRemoteAssignGroup(group1);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteAssignGroup(string group1)
        {
            ApplyRemoteAssignGroup(group1);
        }

        /// <summary>
        /// Stores player 1's group and sets the distribution flag so the rest of the game spreads
        /// the groups.
        /// </summary>
        private static void ApplyRemoteAssignGroup(string group1)
        {
            Ball_Spin_8Ball.groupballs1    = group1;
            Ball_Spin_8Ball.distributeflag = true;
        }

        // ------------------------------------------------------------------
        // Broadcast: pocket selection arm
        // ------------------------------------------------------------------
        public static void SendRemoteShowPockets()
        {
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcRemoteShowPockets();
            else if (NetworkClient.active)
                Instance.CmdRemoteShowPockets();
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteShowPockets(NetworkConnectionToClient sender = null)
        {
            // Dedicated: forward only to the other connections of the sender's match.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayRemoteShowPocketsExcept(sender);
            }
            else
                ApplyRemoteShowPockets();
        }

        private void RelayRemoteShowPocketsExcept(NetworkConnectionToClient sender)
        {
            // Sends one TargetRpc to each ready peer of the sender's match, leaving out the sender
            // itself.
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, conn))
                    TargetRemoteShowPockets(conn);
            }
        }

        [TargetRpc]
        private void TargetRemoteShowPockets(NetworkConnectionToClient conn)
        {
            ApplyRemoteShowPockets();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteShowPockets()
        {
            // A host has already applied its own change when it sent, so its local client skips
            // the echo.
            if (NetworkServer.active)
                return;
            ApplyRemoteShowPockets();
        }

        private static void ApplyRemoteShowPockets()
        {
            Ball_Spin_8Ball.showpockets = true;
        }

        // ------------------------------------------------------------------
        // Broadcast: confirmed pocket selection
        // ------------------------------------------------------------------
        public static void SendRemotePocketSelection(int pocketNumber)
        {
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcRemotePocketSelection(pocketNumber);
            else if (NetworkClient.active)
                Instance.CmdRemotePocketSelection(pocketNumber);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemotePocketSelection(int pocketNumber, NetworkConnectionToClient sender = null)
        {
            // Same split as pocket arming: a dedicated server relays to the sender's same-match
            // peers, while a listen host applies locally.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayRemotePocketSelectionExcept(pocketNumber, sender);
            }
            else
                ApplyRemotePocketSelection(pocketNumber);
        }

        private void RelayRemotePocketSelectionExcept(int pocketNumber, NetworkConnectionToClient sender)
        {
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, conn))
                    TargetRemotePocketSelection(conn, pocketNumber);
            }
        }

        [TargetRpc]
        private void TargetRemotePocketSelection(NetworkConnectionToClient conn, int pocketNumber)
        {
            ApplyRemotePocketSelection(pocketNumber);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemotePocketSelection(int pocketNumber)
        {
            if (NetworkServer.active)
                return;
            ApplyRemotePocketSelection(pocketNumber);
        }

        /// <summary>
        /// Writes the chosen pocket both to the game state and to the selector's remote field, so
        /// both show the same pocket.
        /// </summary>
        private static void ApplyRemotePocketSelection(int pocketNumber)
        {
            Ball_Spin_8Ball.selectedpocket = pocketNumber;
            Pocket_Selector.remoteselection = pocketNumber;
            UnityEngine.Debug.Log($"[BilliardsNet8] Remote pocket selection → selectedpocket={pocketNumber}");
        }

        // ------------------------------------------------------------------
        // Broadcast: turn change announcement (with optional foul phrase)
        // ------------------------------------------------------------------
        public static void SendChangeRemotePlayer(string initphrase)
        {
            if (Instance == null)
                return;
            // The new turn is read from local state when the call is made, so the caller must
            // update currentplayer first.
            int newPlayer = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            if (NetworkServer.active)
                Instance.RpcChangeRemotePlayer(initphrase, newPlayer);
            else if (NetworkClient.active)
                Instance.CmdChangeRemotePlayer(initphrase, newPlayer);
        }

        [Command(requiresAuthority = false)]
        private void CmdChangeRemotePlayer(string initphrase, int newPlayer, NetworkConnectionToClient sender = null)
        {
            // A dedicated server relays to the sender's same-match peers without changing its own
            // turn; the turn itself moves through ServerSetCurrentPlayer.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayChangeRemotePlayerExcept(initphrase, newPlayer, sender);
            }
            else
                ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        private void RelayChangeRemotePlayerExcept(string initphrase, int newPlayer, NetworkConnectionToClient sender)
        {
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, conn))
                    TargetChangeRemotePlayer(conn, initphrase, newPlayer);
            }
        }

        [TargetRpc]
        private void TargetChangeRemotePlayer(NetworkConnectionToClient conn, string initphrase, int newPlayer)
        {
            ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcChangeRemotePlayer(string initphrase, int newPlayer)
        {
            // A host skips the echo because it already changed its turn before sending.
            if (NetworkServer.active)
                return;
            ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        private static void ApplyChangeRemotePlayer(string initphrase, int newPlayer)
        {
            Ball_Control_8Ball cue = FindCueBall();
            // Without a cue ball in this scene, nothing changes here, not even the local turn.
            if (cue == null)
                return;
            newPlayer = Mathf.Clamp(newPlayer, 1, 2);
            UINavigation.currentplayer = newPlayer;
            // The foul phrase, if any, is spoken before the turn notice. For example, a phrase
            // ending in "Relocate. " becomes "Relocate. Your turn Player 2".
            cue.SpeakString(initphrase + (newPlayer == 1 ? "Your turn Player 1" : "Your turn Player 2"));

            // A "Relocate" foul phrase gives ball-in-hand to the incoming player.
            if (!string.IsNullOrEmpty(initphrase) && initphrase.IndexOf("Relocate", System.StringComparison.OrdinalIgnoreCase) >= 0
                && UISettings.myturn == newPlayer)
            {
                cue.kitchenstart = false;
                CameraControl.whitegrabbed = true;
                UnityEngine.Debug.Log("[BilliardsNet8] Foul Relocate → ball-in-hand for incoming player");
            }
        }

        // ------------------------------------------------------------------
        // Broadcast: Respotwhite
        // ------------------------------------------------------------------
        public static void SendRemoteRespotwhite()
        {
            if (Instance == null)
                return;
            UnityEngine.Debug.Log("[BilliardsNet8] SendRemoteRespotwhite");
            if (NetworkServer.active)
                Instance.RpcRemoteRespotwhite();
            else if (NetworkClient.active)
                Instance.CmdRemoteRespotwhite(null);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteRespotwhite(NetworkConnectionToClient sender = null)
        {
            // Respot requests from other matches are dropped; same-match peers receive a
            // TargetRpc, and the sender does not get its own request back.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayRemoteRespotwhiteExcept(sender);
            }
            else
                ApplyRemoteRespotwhite();
        }

        /// <summary>
        /// True only for a ready peer that is not the sender, where both connections are mapped to
        /// the same dedicated match.
        /// </summary>
        private static bool DedicatedSameMatchPeer(NetworkConnectionToClient sender,
                                                   NetworkConnectionToClient peer)
        {
            if (peer == null || !peer.isReady)
                return false;
            if (sender != null && peer.connectionId == sender.connectionId)
                return false;
            // Without a sender there is no match to compare with, so nothing is relayed.
            if (sender == null)
                return false;
            int senderIdx, peerIdx, unused;
            // The seat results are not used; only the two match indices are compared.
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out senderIdx, out unused))
                return false;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(peer.connectionId, out peerIdx, out unused))
                return false;
            return senderIdx == peerIdx;
        }

        /// <summary>
        /// Dedicated per-match server: accept Cmd only from a client whose
        /// connection is bound to this PoseSync's match.
        /// </summary>
        private bool DedicatedSenderIsThisMatch(NetworkConnectionToClient sender)
        {
            // A Command called with no sender can never pass this check.
            if (sender == null)
                return false;
            int senderIdx, unusedSeat;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out senderIdx, out unusedSeat))
                return false;
            // Compares against this instance's MatchIndex, so an instance left at -1 accepts only
            // connections mapped to match -1.
            return senderIdx == MatchIndex;
        }

        private void RelayRemoteRespotwhiteExcept(NetworkConnectionToClient sender)
        {
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, conn))
                    TargetRemoteRespotwhite(conn);
            }
        }

        [TargetRpc]
        private void TargetRemoteRespotwhite(NetworkConnectionToClient conn)
        {
            ApplyRemoteRespotwhite();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteRespotwhite()
        {
            // A host skips the echo of its own respot.
            if (NetworkServer.active)
                return;
            ApplyRemoteRespotwhite();
        }

        private static void ApplyRemoteRespotwhite()
        {
            DoApplyRemoteRespotwhite();
        }

        /// <summary>
        /// Starts the cue ball's Respotwhite coroutine immediately and clears its pocketed flag.
        /// </summary>
        private static void DoApplyRemoteRespotwhite()
        {
            Ball_Control_8Ball cue = FindCueBall();
            if (cue == null)
            {
                UnityEngine.Debug.LogWarning("[BilliardsNet8] RemoteRespotwhite: cue ball (mynumber==0) not found");
                return;
            }
            // The coroutine runs on the cue ball itself, so its timing follows that object's
            // lifetime.
            cue.StartCoroutine(cue.Respotwhite());
            // Slot 0 is the cue ball; the guard only protects against a null or empty array.
            if (Ball_Control_8Ball.pocketed != null && Ball_Control_8Ball.pocketed.Length > 0)
                Ball_Control_8Ball.pocketed[0] = false;
            UnityEngine.Debug.Log("[BilliardsNet8] RemoteRespotwhite applied (immediate, 2018-identical)");
        }

        // ------------------------------------------------------------------
        // Broadcast: whitegrabbed
        // ------------------------------------------------------------------
        public static void SendRemoteWhiteGrab()
        {
            if (Instance == null)
                return;
            UnityEngine.Debug.Log("[BilliardsNet8] SendRemoteWhiteGrab");
            if (NetworkServer.active)
                Instance.RpcRemoteWhiteGrab();
            else if (NetworkClient.active)
                Instance.CmdRemoteWhiteGrab(null);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteWhiteGrab(NetworkConnectionToClient sender = null)
        {
            // Same relay rule as respot: same-match peers only, not the sender.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayRemoteWhiteGrabExcept(sender);
            }
            else
                ApplyRemoteWhiteGrab();
        }

        private void RelayRemoteWhiteGrabExcept(NetworkConnectionToClient sender)
        {
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, conn))
                    TargetRemoteWhiteGrab(conn);
            }
        }

        [TargetRpc]
        private void TargetRemoteWhiteGrab(NetworkConnectionToClient conn)
        {
            ApplyRemoteWhiteGrab();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteWhiteGrab()
        {
            // A host skips the echo of its own grab.
            if (NetworkServer.active)
                return;
            ApplyRemoteWhiteGrab();
        }

        private static void ApplyRemoteWhiteGrab()
        {
            DoApplyRemoteWhiteGrab();
        }

        /// <summary>
        /// Puts the cue ball in hand on this client.
        /// </summary>
        private static void DoApplyRemoteWhiteGrab()
        {
            // The camera flag is set even when no cue ball is found; kitchenstart is cleared only
            // when one exists.
            Ball_Control_8Ball cue = FindCueBall();
            if (cue != null)
                cue.kitchenstart = false;
            CameraControl.whitegrabbed = true;
            UnityEngine.Debug.Log("[BilliardsNet8] RemoteWhiteGrab applied (immediate, 2018-identical)");
        }

        /// <summary>
        /// Announces whose turn it is via the cue ball's speech.
        /// </summary>
        private static void SpeakOpeningTurn()
        {
            // Uses the cue ball's speech, so nothing is spoken when it is missing.
            Ball_Control_8Ball cue = FindCueBall();
            if (cue == null)
                return;
            if (UINavigation.currentplayer == 1)
                cue.SpeakString("Your turn Player 1");
            else
                cue.SpeakString("Your turn Player 2");
        }

        /// <summary>
        /// Finds the cue ball (mynumber == 0), restricted to this PoseSync's scene
        /// when Instance is bound, so balls of other match scenes are not picked.
        /// </summary>
        private static Ball_Control_8Ball FindCueBall()
        {
            // The default scene is invalid. With no Instance, the scene filter below is skipped
            // and the first cue ball in any loaded scene is returned.
            UnityEngine.SceneManagement.Scene scene = default(UnityEngine.SceneManagement.Scene);
            if (Instance != null)
                scene = Instance.gameObject.scene;
            Ball_Control_8Ball[] all = UnityEngine.Object.FindObjectsOfType<Ball_Control_8Ball>();
            if (all == null)
                return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null)
                    continue;
                if (all[i].mynumber != 0)
                    continue;
                // With an Instance, cue balls that belong to other loaded scenes are passed over.
                if (scene.IsValid())
                {
                    if (all[i].gameObject.scene != scene)
                        continue;
                }
                return all[i];
            }
            return null;
        }

        /// <summary>
        /// Restart: the server reloads the scene for its clients; a client asks the
        /// server; without a network the level is reloaded locally.
        /// </summary>
        public static void SendRestartGame()
        {
            UnityEngine.Debug.Log("[BilliardsNet8] SendRestartGame");
            // Local: clear canvas states before scene swap.
            UINavigation.messagenabler = false;
            UINavigation.finished      = false;
            UINavigation.gamestate     = "RESTART";
            if (NetworkServer.active)
            {
                // A server reloads its active scene, and Mirror's ServerChangeScene takes all
                // ready clients along.
                string sceneName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                UnityEngine.Debug.Log("[BilliardsNet8] RestartGame — ServerChangeScene " + sceneName);
                NetworkManager.singleton.ServerChangeScene(sceneName);
            }
            else if (NetworkClient.active && Instance != null)
            {
                Instance.CmdRestartGame(null);
            }
            else
            {
                UnityEngine.Debug.LogWarning("[BilliardsNet8] SendRestartGame: no network — local LoadLevel");
                // Offline fallback that reloads the current level in this process only.
                UnityEngine.Application.LoadLevel(UnityEngine.Application.loadedLevelName);
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdRestartGame(NetworkConnectionToClient sender = null)
        {
            // Listen host: the whole server is one match, so reloading the scene for everyone is
            // what a restart means.
            if (!BilliardsOnlineMode.IsDedicatedServer)
            {
                // Listen/host: same as SendRestartGame.
                UINavigation.messagenabler = false;
                UINavigation.finished = false;
                UINavigation.gamestate = "RESTART";
                string currentSceneName = SceneManager.GetActiveScene().name;
                UnityEngine.Debug.Log("[BilliardsNet8] CmdRestartGame — ServerChangeScene " + currentSceneName);
                NetworkManager.singleton.ServerChangeScene(currentSceneName);
                return;
            }

            // Dedicated per-match: do NOT use ServerChangeScene (it would reach every
            // match); send the scene message only to this match's connections.
            if (sender == null || !DedicatedSenderIsThisMatch(sender))
            {
                UnityEngine.Debug.LogWarning($"[BilliardsNet8] CmdRestartGame dedicated: ignore (bad sender) match={MatchIndex}");
                return;
            }
            int senderIdx, unusedSeat;
            // The guard above already found this mapping. senderIdx therefore equals MatchIndex,
            // and only this match's connections are touched below.
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out senderIdx, out unusedSeat))
            {
                UnityEngine.Debug.LogWarning($"[BilliardsNet8] CmdRestartGame dedicated: no match for conn={sender.connectionId}");
                return;
            }
            // Clients are sent a fixed scene name rather than the server's active scene.
            string sceneName = "Game_8Ball";
            int sent = 0;
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (conn == null)
                    continue;
                int idx, seat;
                if (!BilliardsNetworkManager.TryGetDedicatedMatch(conn.connectionId, out idx, out seat))
                    continue;
                if (idx != senderIdx)
                    continue;
                // Marking a client not ready stops spawn and state updates to it until it has
                // loaded the scene and readies again.
                NetworkServer.SetClientNotReady(conn);
                conn.Send(new SceneMessage
                {
                    sceneName = sceneName,
                    sceneOperation = SceneOperation.Normal
                });
                sent++;
            }
            // The rematch opens with the other seat. If P1 had the turn, P2 now opens, and the
            // reverse.
            int nextTurn = (_syncedCurrentPlayer == 1) ? 2 : 1;
            ServerSetCurrentPlayer(nextTurn);
            UnityEngine.Debug.Log($"[BilliardsNet8] CmdRestartGame dedicated match={senderIdx} — SceneMessage x{sent}, turn→P{_syncedCurrentPlayer} (server kept)");
        }

        private void BindSceneObjects()
        {
            if (_bound)
                return;
            // Dedicated server holds several match scenes: search only this one.
            if (NetworkServer.active && BilliardsOnlineMode.IsDedicatedServer)
                BindSceneObjectsInScene(gameObject.scene);
            else
                BindSceneObjectsGlobalFind();
            // Set even when some objects were missing; the warnings above are then the only sign
            // of it.
            _bound = true;
        }

        private void BindSceneObjectsGlobalFind()
        {
            for (int i = 0; i < BallCount; i++)
            {
                // GameObject.Find returns only active objects and may return one from any loaded
                // scene.
                GameObject ball = GameObject.Find(BallNames[i]);
                if (ball == null)
                {
                    UnityEngine.Debug.LogWarning("[BilliardsNet8] PoseSync missing '" + BallNames[i] + "'.");
                    continue;
                }
                _balls[i] = ball.transform;
                // The Rigidbody may be null; ApplyBall then moves the Transform directly.
                _ballBodies[i] = ball.GetComponent<Rigidbody>();
            }
            GameObject cue = GameObject.Find(CueName);
            if (cue != null)
            {
                _cue = cue.transform;
                return;
            }
            UnityEngine.Debug.LogWarning("[BilliardsNet8] PoseSync missing '" + CueName + "'.");
        }

        private void BindSceneObjectsInScene(Scene scene)
        {
            // An invalid scene leaves every slot empty, and _bound still becomes true in the
            // caller.
            if (!scene.IsValid())
            {
                UnityEngine.Debug.LogWarning($"[BilliardsNet8] BindSceneObjectsInScene: invalid scene (match={MatchIndex})");
                return;
            }
            for (int i = 0; i < BallCount; i++)
            {
                GameObject ball = FindInScene(scene, BallNames[i]);
                if (ball == null)
                {
                    UnityEngine.Debug.LogWarning($"[BilliardsNet8] PoseSync match={MatchIndex} missing '{BallNames[i]}' in scene.");
                    continue;
                }
                _balls[i] = ball.transform;
                _ballBodies[i] = ball.GetComponent<Rigidbody>();
            }
            GameObject cue = FindInScene(scene, CueName);
            if (cue != null)
            {
                _cue = cue.transform;
                return;
            }
            UnityEngine.Debug.LogWarning($"[BilliardsNet8] PoseSync match={MatchIndex} missing '{CueName}' in scene.");
        }

        private static GameObject FindInScene(Scene scene, string objectName)
        {
            // Each root's own name is checked before its subtree is searched, and one root is
            // searched fully before the next.
            GameObject[] roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null)
                    continue;
                if (roots[i].name == objectName)
                    return roots[i];
                Transform found = FindChildRecursive(roots[i].transform, objectName);
                if (found != null)
                    return found.gameObject;
            }
            return null;
        }

        private static Transform FindChildRecursive(Transform parent, string objectName)
        {
            // Depth-first search that returns the first match and includes inactive children.
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == objectName)
                    return child;
                Transform found = FindChildRecursive(child, objectName);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void ApplyAll(Vector3[] positions, Quaternion[] rotations,
                              Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            if (positions == null || rotations == null)
                return;
            // Only slots present in both arrays are applied. For example, 12 positions with 16
            // rotations update balls 0 to 11 only.
            int n = Mathf.Min(BallCount, Mathf.Min(positions.Length, rotations.Length));
            for (int i = 0; i < n; i++)
                ApplyBall(i, positions[i], rotations[i]);
            if (_cue != null)
            {
                // The stick's active state is changed only when it differs, then its pose is
                // written.
                if (_cue.gameObject.activeSelf != cueActive)
                    _cue.gameObject.SetActive(cueActive);
                _cue.SetPositionAndRotation(cuePos, cueRot);
            }
        }

        private void ApplyBall(int index, Vector3 pos, Quaternion rot)
        {
            if (_balls[index] == null)
                return;
            if (_ballBodies[index] != null)
            {
                // Moving through the Rigidbody and zeroing both velocities keeps a body that stops
                // being kinematic from carrying leftover motion.
                _ballBodies[index].position = pos;
                _ballBodies[index].rotation = rot;
                _ballBodies[index].linearVelocity = Vector3.zero;
                _ballBodies[index].angularVelocity = Vector3.zero;
            }
            else
                _balls[index].SetPositionAndRotation(pos, rot);
        }

        /// <summary>Only the client whose seat matches currentplayer simulates balls.</summary>
        private bool LocalPlayerSimulates()
        {
            // A dedicated server never simulates, and neither does a client without local human
            // control.
            if (BilliardsOnlineMode.IsDedicatedServer)
                return false;
            if (!BilliardsOnlineMode.HasLocalHumanControl)
                return false;
            // Dedicated clients still waiting for TargetAssignSeat stay kinematic-only.
            if (_serverIsDedicated && !BilliardsOnlineMode.IsDedicatedSeatLocked)
                return false;
            // The seat whose number equals the current turn drives physics; every other copy
            // follows the poses it receives.
            return UISettings.myturn == UINavigation.currentplayer;
        }

        /// <summary>
        /// Aim and shot input are allowed only on the client whose seat has the turn.
        /// </summary>
        public bool LocalPlayerMayControl()
        {
            // Shares one rule with simulation, so a seat can aim exactly when its physics drives
            // the table.
            return LocalPlayerSimulates();
        }

        private void ApplySimulationAuthority()
        {
            // Can be reached from the turn hook or seat assignment, so binding is done here first
            // if it has not happened yet.
            if (!_bound)
                BindSceneObjects();
            // Non-simulating copies keep their balls kinematic so that received poses are not
            // overridden by local physics.
            SetAllBallsKinematic(!LocalPlayerSimulates());
        }

        private void SetAllBallsKinematic(bool kinematic)
        {
            for (int i = 0; i < _ballBodies.Length; i++)
            {
                if (_ballBodies[i] != null)
                    _ballBodies[i].isKinematic = kinematic;
            }
        }

        private void FixedUpdate()
        {
            if (!_bound)
                return;

            // Forced on every step so that nothing on the server's match scene moves by itself.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                // Non-player scene: keep balls kinematic.
                SetAllBallsKinematic(true);
                return;
            }

            bool driving = LocalPlayerSimulates();
            // Applied every step so that a turn change is reflected in the next physics step, even
            // if a hook was missed.
            SetAllBallsKinematic(!driving);
            if (!driving)
                return;

            Vector3[] positions = new Vector3[BallCount];
            Quaternion[] rotations = new Quaternion[BallCount];
            for (int i = 0; i < BallCount; i++)
            {
                // Slots with no bound ball are sent as the origin with identity rotation.
                positions[i] = _balls[i] != null ? _balls[i].position : Vector3.zero;
                rotations[i] = _balls[i] != null ? _balls[i].rotation : Quaternion.identity;
            }
            Vector3 cuePos = _cue != null ? _cue.position : Vector3.zero;
            Quaternion cueRot = _cue != null ? _cue.rotation : Quaternion.identity;
            bool cueActive = _cue != null && _cue.gameObject.activeSelf;

            // A host broadcasts directly. A client sends to the server, which applies or relays
            // the poses as CmdApplyPoses decides.
            if (isServer)
                RpcApplyPoses(positions, rotations, cuePos, cueRot, cueActive);
            else if (NetworkClient.active)
                CmdApplyPoses(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// Unreliable: a lost update is simply superseded by the next physics step.
        /// </summary>
        [ClientRpc(channel = Channels.Unreliable)]
        private void RpcApplyPoses(Vector3[] positions, Quaternion[] rotations,
                                   Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            // The host's own scene already holds these poses because it produced them.
            if (isServer)
                return;
            if (LocalPlayerSimulates())
                return;
            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>Pose update sent to one client only.</summary>
        [TargetRpc(channel = Channels.Unreliable)]
        private void TargetApplyPoses(NetworkConnectionToClient conn, Vector3[] positions, Quaternion[] rotations,
                                      Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            // On a dedicated server the shooter also receives its own poses back, and this check
            // drops them.
            if (LocalPlayerSimulates())
                return;
            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        [Command(channel = Channels.Unreliable, requiresAuthority = false)]
        private void CmdApplyPoses(Vector3[] positions, Quaternion[] rotations,
                                    Vector3 cuePos, Quaternion cueRot, bool cueActive,
                                    NetworkConnectionToClient sender = null)
        {
            bool dedicated = BilliardsOnlineMode.IsDedicatedServer;
            // Listen host: only the remote player (P2) sends poses.
            if (!dedicated && _syncedCurrentPlayer != 2)
                return;
            // Dedicated: accept only the shooting seat of this match and relay to that match's clients.
            if (dedicated)
            {
                // Guards against an out-of-range turn before it is compared with the caller's
                // seat.
                if (_syncedCurrentPlayer < 1 || _syncedCurrentPlayer > 2)
                    return;
                if (sender == null)
                    return;
                int callerMatch;
                int callerSeat;
                if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out callerMatch, out callerSeat))
                    return;
                if (callerMatch != MatchIndex)
                    return;
                // Only the seat that holds the turn may move this match's balls; poses from the
                // other seat are dropped.
                if (callerSeat != _syncedCurrentPlayer)
                    return;
                foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
                {
                    int idx, seat;
                    // Sends to every ready connection in this match, the sender included; the
                    // sender's own LocalPlayerSimulates check discards the echo.
                    if (conn != null && conn.isReady &&
                        BilliardsNetworkManager.TryGetDedicatedMatch(conn.connectionId, out idx, out seat) &&
                        idx == MatchIndex)
                    {
                        TargetApplyPoses(conn, positions, rotations, cuePos, cueRot, cueActive);
                    }
                }
                return;
            }
            // Listen host: the remote player's poses are written into the host's own scene, and no
            // further relay is needed with only two players.
            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }
    }
}
