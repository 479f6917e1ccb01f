/*
 * Keeps a three-ball billiards table in step across Mirror peers, with the rule that only the
 * player whose turn it is runs physics. On each physics tick, that player's side sends the ball
 * and cue poses. A host rebroadcasts them to clients, while a dedicated server forwards them only
 * to connections in the same match. Other peers set their ball bodies kinematic and overwrite them
 * with the received poses. Turn ownership lives in one synced value whose hook switches authority
 * on every peer. Score, game-end, overlay, sound, phrase, colour, cue-visibility and
 * turn-announcement events all follow the same path: a static Send call, then a Command when sent
 * from a client, then an RPC that applies the event.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
   
    /// <summary>
    /// One instance exists per table. Every static Send method goes through Instance, so on any
    /// peer the events act on the table this peer joined last.
    /// </summary>
    public class Billiards3BallsPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// The order is significant: index i here, in _balls and in _ballBodies, always refers to
        /// the same ball, and poses are sent and applied in this order.
        /// </summary>
        static readonly string[] BallNames = { "Ball 0", "Ball 1", "Ball 2" };
        const string CueName = "CueStick";

        /// <summary>
        /// OnStartClient always sets it. OnStartServer sets it only on a host, or on a dedicated
        /// server whose MatchIndex is still -1; a dedicated server with a match index registers the
        /// instance in s_byMatch instead.
        /// </summary>
        public static Billiards3BallsPoseSync Instance { get; private set; }

        /// <summary>Dedicated: several matches in the same scene — one instance per match.</summary>
        static readonly System.Collections.Generic.Dictionary<int, Billiards3BallsPoseSync> s_byMatch =
            new System.Collections.Generic.Dictionary<int, Billiards3BallsPoseSync>();

        /// <summary>
        /// TryGetValue leaves sync as null when no instance is registered for matchIndex, so the
        /// method returns null for unknown or already-stopped matches.
        /// </summary>
        public static Billiards3BallsPoseSync ForMatch(int matchIndex)
        {
            Billiards3BallsPoseSync sync;
            s_byMatch.TryGetValue(matchIndex, out sync);
            return sync;
        }

        /// <summary>Assigned on the server through ServerConfigureMatchIndex (not a SyncVar).</summary>
        public int MatchIndex { get; private set; } = -1;

        /// <summary>
        /// These fields are filled once by BindSceneObjects. A slot stays null when its object was
        /// not found, and every reader below checks for null before use.
        /// </summary>
        Transform _cue;
        Transform[] _balls = new Transform[3];
        Rigidbody[] _ballBodies = new Rigidbody[3];
        /// <summary>
        /// Set after the first bind attempt even when objects were missing, so binding is attempted
        /// only once per instance.
        /// </summary>
        bool _bound;

        /// <summary>
        /// The player (1 or 2) who owns the shot. Server writes are always clamped to 1..2, and the
        /// hook moves physics authority on every peer.
        /// </summary>
        [SyncVar(hook = nameof(OnSyncedCurrentPlayerChanged))]
        int _syncedCurrentPlayer = 1;

        /// <summary>
        /// Written only in OnStartServer. Clients read it to tell a dedicated server's game apart
        /// from a host's game before they have a seat.
        /// </summary>
        [SyncVar] bool _serverIsDedicated;

        /// <summary>
        /// Must be called before the object starts on the server. OnStartServer reads MatchIndex to
        /// choose between s_byMatch registration and the Instance singleton, and a later call does
        /// not re-register.
        /// </summary>
        public void ServerConfigureMatchIndex(int matchIndex)
        {
            MatchIndex = matchIndex;
        }

        /// <summary>True if the server is dedicated (SyncVar or local flag).</summary>
        public bool ServerIsDedicated =>
            _serverIsDedicated || BilliardsOnlineMode.IsDedicatedServer;

        // ------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------

        public override void OnStartServer()
        {
            // Reads the bootstrap's flag here, while later code reads
            // BilliardsOnlineMode.IsDedicatedServer; the two are consulted separately.
            bool dedicated = BilliardsNetworkBootstrap.RunningAsDedicatedServer;

            if (dedicated && MatchIndex >= 0)
                s_byMatch[MatchIndex] = this;
            else
                Instance = this;

            // Binding comes before the authority change at the end, so that the kinematic flags
            // reach the real Rigidbodies.
            BindSceneObjects();
            _serverIsDedicated = dedicated;

            // Dedicated: P1 starts. Host: the local current player.
            _syncedCurrentPlayer = dedicated
                ? 1
                : Mathf.Clamp(UINavigation.currentplayer, 1, 2);

            // The same flags apply on the client side in OnStartClient, so a dedicated process
            // gets its mode from whichever start callback runs.
            if (BilliardsOnlineMode.IsDedicatedServer)
                BilliardsOnlineMode.ApplyAsDedicatedServer();

            ApplySimulationAuthority();
        }

        /// <summary>
        /// Chooses this peer's role. A dedicated process and a host apply their own modes. A client
        /// of a dedicated server asks for a seat and waits for TargetAssignSeat. A client of a host
        /// takes the client role and announces the opening turn at once.
        /// </summary>
        public override void OnStartClient()
        {
            Instance = this;
            BindSceneObjects();

            // Only the plain host-client case speaks here; a dedicated-server client speaks later,
            // from TargetAssignSeat, once it knows its seat.
            bool shouldSpeakTurn = false;
            if (BilliardsOnlineMode.IsDedicatedServer)
                BilliardsOnlineMode.ApplyAsDedicatedServer();
            else if (NetworkServer.active)
                BilliardsOnlineMode.ApplyAsHost();
            else if (_serverIsDedicated)
            {
                // Take P1/P2 from the existing game; do not assume seat 1.
                CmdRequestSeat();
            }
            else
            {
                BilliardsOnlineMode.ApplyAsClient();
                shouldSpeakTurn = true;
            }

            // Copies the synced turn into the local UI before authority is computed, because
            // LocalPlayerSimulates compares against UINavigation.currentplayer.
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();

            if (shouldSpeakTurn)
                SpeakOpeningTurn();
        }

        /// <summary>The dedicated server assigns the seat (P1/P2) to this client.</summary>
        [TargetRpc]
        public void TargetAssignSeat(NetworkConnectionToClient conn, int seat)
        {
            // Read before ApplyAsSeat runs, so the opening turn is announced only when the seat
            // was not already locked on arrival.
            bool shouldSpeakTurn = !BilliardsOnlineMode.IsDedicatedSeatLocked;
            BilliardsOnlineMode.ApplyAsSeat(seat);
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();
            if (shouldSpeakTurn)
                SpeakOpeningTurn();
            Debug.Log($"[BilliardsNet3] TargetAssignSeat P{seat} (myturn={UISettings.myturn} current={UINavigation.currentplayer})");
        }

        /// <summary>
        /// The client asks the dedicated server for its seat. GetOrAllocateDedicatedAssignment returns
        /// the seat and the match assigned to the connection.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdRequestSeat(NetworkConnectionToClient sender = null)
        {
            // Runs only on a dedicated server, and needs a sender to look up a seat; a host or a
            // missing sender gets no reply.
            if (!BilliardsOnlineMode.IsDedicatedServer || sender == null)
                return;

            // A seat below 1 means the manager had no slot for this connection.
            int seat = BilliardsNetworkManager.GetOrAllocateDedicatedAssignment(sender, out int assignedMatchIndex);
            if (seat < 1)
            {
                Debug.LogWarning($"[BilliardsNet3] CmdRequestSeat: no seat for conn={sender.connectionId}");
                return;
            }
            // Only the pose-sync object of the client's own match answers. A request arriving at
            // another match's instance is logged and dropped, so seats are never handed out across
            // tables.
            if (assignedMatchIndex != MatchIndex)
            {
                Debug.LogWarning($"[BilliardsNet3] CmdRequestSeat: conn={sender.connectionId} match={assignedMatchIndex} != PoseSync match={MatchIndex}");
                return;
            }

            TargetAssignSeat(sender, seat);
            Debug.Log($"[BilliardsNet3] CmdRequestSeat → match={MatchIndex} P{seat} conn={sender.connectionId}");
        }

        /// <summary>
        /// When the client stops: it only stops simulating, without touching the game state.
        /// </summary>
        public override void OnStopClient()
        {
            // Clears the singleton only when it still points here, so a newer instance is not
            // nulled out.
            if (Instance == this)
                Instance = null;
            // Turning kinematic off hands the balls back to normal local physics once networking
            // stops.
            SetAllBallsKinematic(false);
        }

        public override void OnStopServer()
        {
            // Removes the entry only when it is this object, so a newer instance registered under
            // the same index stays in the map.
            if (MatchIndex >= 0 && s_byMatch.TryGetValue(MatchIndex, out Billiards3BallsPoseSync registered) && registered == this)
                s_byMatch.Remove(MatchIndex);

            if (Instance == this)
                Instance = null;
            SetAllBallsKinematic(false);
        }

        // ------------------------------------------------------------
        // Turn / ghost authority (host = P1, client = P2)
        // ------------------------------------------------------------

        /// <summary>Server-only: sets whose turn it is for all clients.</summary>
        [Server]
        public void ServerSetCurrentPlayer(int player)
        {
            // Out-of-range values are pulled to the nearest seat: 0 becomes 1 and 3 becomes 2.
            player = Mathf.Clamp(player, 1, 2);
            _syncedCurrentPlayer = player;
            // A dedicated process may run several matches, so it leaves the static UI turn
            // untouched and tracks turns only through the per-instance synced value.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                UINavigation.currentplayer = player;
            ApplySimulationAuthority();
            Debug.Log($"[BilliardsNet3] Turn -> P{player} (match={MatchIndex})");
        }

        /// <summary>
        /// Call this after local game logic has changed UINavigation.currentplayer. A host writes
        /// the value directly; a client asks the server through CmdRequestTurnChange. With no
        /// instance the change stays local.
        /// </summary>
        public static void NotifyTurnChangedFromLocal()
        {
            if (Instance == null)
                return;

            int player = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            if (NetworkServer.active)
                Instance.ServerSetCurrentPlayer(player);
            else if (NetworkClient.active)
                Instance.CmdRequestTurnChange(player);
        }

        [Command(requiresAuthority = false)]
        void CmdRequestTurnChange(int player, NetworkConnectionToClient sender = null)
        {
            // On a dedicated server a turn change is accepted only from a connection mapped to
            // this match. A host accepts it from any client.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;

            ServerSetCurrentPlayer(player);
        }

        /// <summary>Applies ONLY whose move it is (currentplayer + authority). A dedicated server neither simulates nor announces turns.</summary>
        void OnSyncedCurrentPlayerChanged(int oldValue, int newValue)
        {
            // A dedicated server only recomputes authority, which there always comes out as
            // kinematic. It skips the shared UI fields and the cue-aim reset.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                ApplySimulationAuthority();
                Debug.Log($"[BilliardsNet3] Synced turn P{oldValue} -> P{newValue} (dedicated match={MatchIndex})");
                return;
            }

            UINavigation.currentplayer = newValue;
            ApplySimulationAuthority();
            // Clears any aim left from the previous turn so the new shooter starts fresh.
            Ball_Control_3Balls.ClearLocalCueAim();

            Debug.Log($"[BilliardsNet3] Synced turn P{oldValue} -> P{newValue} (myturn={UISettings.myturn})");
        }

        // ------------------------------------------------------------
        // RemoteScore: authoritative → all clients of the match
        // ------------------------------------------------------------

        /// <summary>Sender sets local UINavigation fields, calls SendRemoteScore. Receivers apply via RPC.</summary>
        public static void SendRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            // Each of these static senders does nothing but log when no instance exists, so events
            // sent before the network object starts are lost rather than queued.
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet3] SendRemoteScore: PoseSync instance missing.");
                return;
            }
            // The server broadcasts straight away, and a client goes through the server. The
            // sender is expected to have already set its own UINavigation values.
            if (NetworkServer.active)
                Instance.RpcRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
            else if (NetworkClient.active)
                Instance.CmdRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2, NetworkConnectionToClient sender = null)
        {
            // Like the other relayed Commands, this one drops senders from another match on a
            // dedicated server.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;

            // Host: apply locally (a dedicated server never calls ApplyRemoteScore)
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
            // This RPC reaches every client, including the host's own client. The host therefore
            // applies the same values twice, which is harmless because ApplyRemoteScore only
            // assigns them.
            RpcRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        [ClientRpc]
        void RpcRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            ApplyRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        /// <summary>
        /// Overwrites all six counters with the sender's totals, so the latest message always wins;
        /// nothing is added or merged.
        /// </summary>
        static void ApplyRemoteScore(int turns1, int turns2, int score1, int score2, int rounds1, int rounds2)
        {
            UINavigation.turns1 = turns1;
            UINavigation.turns2 = turns2;
            UINavigation.score1 = score1;
            UINavigation.score2 = score2;
            UINavigation.rounds1 = rounds1;
            UINavigation.rounds2 = rounds2;
        }

        // ------------------------------------------------------------
        // RemoteFinishGame: authoritative → all clients of the match
        // ------------------------------------------------------------

        /// <summary>Sender sets local state, calls SendRemoteFinishGame. Receivers apply via RPC.</summary>
        public static void SendRemoteFinishGame(string winner)
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet3] SendRemoteFinishGame: PoseSync instance missing.");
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
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;

            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemoteFinishGame(winner);
            RpcRemoteFinishGame(winner);
        }

        [ClientRpc]
        void RpcRemoteFinishGame(string winner)
        {
            ApplyRemoteFinishGame(winner);
        }

        /// <summary>
        /// Sets the winner and the finished flag together, which raises the end-of-game state.
        /// </summary>
        static void ApplyRemoteFinishGame(string winner)
        {
            // Ignored while a result or message is already showing, so the first winner received
            // stands until ApplyCloseBox or ApplyStopGame clears both flags.
            if (UINavigation.finished || UINavigation.messagenabler)
                return;
            UINavigation.winner = winner;
            UINavigation.finished = true;
            Debug.Log($"[BilliardsNet3] RemoteFinishGame winner={winner}");
        }

        // ------------------------------------------------------------
        // CloseBox: both clients press Continue
        // ------------------------------------------------------------

        public static void SendCloseBox()
        {
            // Closes the message overlay on every peer when either player presses Continue.
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet3] SendCloseBox: PoseSync instance missing.");
                return;
            }
            Debug.Log("[BilliardsNet3] SendCloseBox");
            if (NetworkServer.active)
                Instance.RpcCloseBox();
            else if (NetworkClient.active)
                Instance.CmdCloseBox();
        }

        [Command(requiresAuthority = false)]
        void CmdCloseBox(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;

            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyCloseBox();
            RpcCloseBox();
        }

        /// <summary>
        /// includeOwner = false keeps the RPC from the connection that owns this object.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        void RpcCloseBox()
        {
            ApplyCloseBox();
        }

        /// <summary>
        /// Clearing finished as well lets ApplyRemoteFinishGame accept a new result later.
        /// </summary>
        static void ApplyCloseBox()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            Debug.Log("[BilliardsNet3] CloseBox applied — overlay cleared");
        }

        // ------------------------------------------------------------
        // StopGame: everyone leaves to Practice
        // ------------------------------------------------------------

        public static void SendStopGame()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet3] SendStopGame: PoseSync instance missing.");
                return;
            }
            Debug.Log("[BilliardsNet3] SendStopGame");
            if (NetworkServer.active)
                Instance.RpcStopGame();
            else if (NetworkClient.active)
                Instance.CmdStopGame();
        }

        [Command(requiresAuthority = false)]
        void CmdStopGame(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;

            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyStopGame();
            RpcStopGame();
        }

        [ClientRpc(includeOwner = false)]
        void RpcStopGame()
        {
            ApplyStopGame();
        }

        /// <summary>
        /// Clears the same overlay flags as ApplyCloseBox and also resets selectionMode to 0, the
        /// mode the section header calls Practice.
        /// </summary>
        static void ApplyStopGame()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UISettings.selectionMode = 0;
            Debug.Log("[BilliardsNet3] StopGame — overlay cleared, mode -> Practice");
        }

        // ------------------------------------------------------------
        // PlayHit: hit sound — all clients of the match, not the sender
        // ------------------------------------------------------------

        /// <summary>Static invoker for the hit sound. The local sound still plays locally.</summary>
        public static void SendPlayHit(float volumen)
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet3] SendPlayHit: PoseSync instance missing.");
                return;
            }
            if (NetworkServer.active)
                Instance.RpcPlayHit(volumen);
            else if (NetworkClient.active)
                Instance.CmdPlayHit(volumen);
        }

        /// <summary>
        /// This Command and the phrase, colour and cue Commands below relay to the RPC with no
        /// sender or match check.
        /// </summary>
        [Command(requiresAuthority = false)]
        void CmdPlayHit(float volumen)
        {
            RpcPlayHit(volumen);
        }

        [ClientRpc(includeOwner = false)]
        void RpcPlayHit(float volumen)
        {
            ApplyPlayHit(volumen);
        }

        /// <summary>
        /// Plays the hit sound for the player who is only watching the shot; the shooter already
        /// heard it locally.
        /// </summary>
        static void ApplyPlayHit(float volumen)
        {
            // A peer that simulates the shot is the one that played the sound locally, so it skips
            // the replay.
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;

            Ball_Control_3Balls[] allBalls = Object.FindObjectsOfType<Ball_Control_3Balls>();
            if (allBalls == null || allBalls.Length == 0)
            {
                Debug.LogWarning("[BilliardsNet3] PlayHit: no Ball_Control_3Balls found.");
                return;
            }

            AudioSource source = null;
            // Takes the first ball AudioSource that has a clip. If none has a clip, it falls back
            // to the first AudioSource found so that Play is still attempted.
            foreach (Ball_Control_3Balls b in allBalls)
            {
                AudioSource s = b.GetComponent<AudioSource>();
                if (s != null && s.clip != null) { source = s; break; }
                if (source == null && s != null) source = s;
            }

            if (source == null)
            {
                Debug.LogWarning("[BilliardsNet3] PlayHit: no AudioSource on balls.");
                return;
            }

            // The volume is squared after scaling. For example, volumeFX 0.8 times volumen 0.5
            // gives 0.4, and 0.4 squared gives 0.16.
            source.volume = UISettings.volumeFX * volumen;
            source.volume = source.volume * source.volume;
            source.Play();
            Debug.Log($"[BilliardsNet3] PlayHit vol={volumen:F2}");
        }

        // ------------------------------------------------------------
        // RemotePhrase: change the spoken phrase — everyone in the match
        // ------------------------------------------------------------

        /// <summary>Static invoker for a spoken phrase on the other side.</summary>
        public static void SendRemotePhrase()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet3] SendRemotePhrase: PoseSync instance missing.");
                return;
            }
            if (NetworkServer.active)
                Instance.RpcRemotePhrase();
            else if (NetworkClient.active)
                Instance.CmdRemotePhrase();
        }

        [Command(requiresAuthority = false)]
        void CmdRemotePhrase()
        {
            RpcRemotePhrase();
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemotePhrase()
        {
            ApplyRemotePhrase();
        }

        /// <summary>
        /// Chooses a random phrase from the first ball found and speaks it on the watching side.
        /// </summary>
        static void ApplyRemotePhrase()
        {
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;

            Ball_Control_3Balls ball = Object.FindObjectOfType<Ball_Control_3Balls>();
            // Requires at least two phrases, because the index drawn below is never 0.
            if (ball == null || ball.phrases == null || ball.phrases.Length < 2)
            {
                Debug.LogWarning("[BilliardsNet3] RemotePhrase: no ball/phrases.");
                return;
            }

            // The int overload of Random.Range excludes the upper bound, so the draw is 1 to 15.
            // Any value past the end is clamped: with 5 phrases, a draw of 9 becomes index 4.
            int phraseIndex = Mathf.RoundToInt(Random.Range(1, 16));
            if (phraseIndex < 0) phraseIndex = 0;
            if (phraseIndex >= ball.phrases.Length) phraseIndex = ball.phrases.Length - 1;

            string phrase = ball.phrases[phraseIndex];
            AudioPhrases.toSpeak = phrase;
            ball.SpeakString(phrase);
            Debug.Log($"[BilliardsNet3] RemotePhrase: {phrase}");
        }

        // ------------------------------------------------------------
        // RemoteColor: change the shootingline color — everyone in the match
        // ------------------------------------------------------------

        /// <summary>Static invoker for the shooting line color.</summary>
        public static void SendRemoteColor(float rr, float gg, float bb, float aa)
        {
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcRemoteColor(rr, gg, bb, aa);
            else if (NetworkClient.active)
                Instance.CmdRemoteColor(rr, gg, bb, aa);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteColor(float rr, float gg, float bb, float aa)
        {
            RpcRemoteColor(rr, gg, bb, aa);
        }

        [ClientRpc]
        void RpcRemoteColor(float rr, float gg, float bb, float aa)
        {
            ApplyRemoteColor(rr, gg, bb, aa);
        }

        /// <summary>
        /// Recolours both the shooting line and its end marker on the watching side, to match the
        /// shooter's colour.
        /// </summary>
        static void ApplyRemoteColor(float rr, float gg, float bb, float aa)
        {
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;

            Ball_Control_3Balls ball = Object.FindObjectOfType<Ball_Control_3Balls>();
            if (ball == null || ball.shootingline == null)
                return;

            var color = new Color(rr, gg, bb, aa);
            // Looked up by type name and cast, so a missing renderer comes back null and is
            // skipped.
            MeshRenderer mr = (MeshRenderer)ball.shootingline.GetComponent("MeshRenderer");
            if (mr != null) mr.material.color = color;
            if (ball.shootinglineEnd != null)
            {
                mr = (MeshRenderer)ball.shootinglineEnd.GetComponent("MeshRenderer");
                if (mr != null) mr.material.color = color;
            }
        }

        // ------------------------------------------------------------
        // HideYou / ShowYou: cue hide-show coupling at ShootBall.
        // ------------------------------------------------------------

        public static void SendHideYou()
        {
            if (Instance == null)
                return;
            if (NetworkServer.active)
                Instance.RpcHideYou();
            else if (NetworkClient.active)
                Instance.CmdHideYou();
        }

        /// <summary>Immediate world hide for the shooter's cue (no peer fade-out).</summary>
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
        void CmdHideYou()
        {
            RpcHideYou();
        }

        [Command(requiresAuthority = false)]
        void CmdHideYouNow()
        {
            RpcHideYouNow();
        }

        [Command(requiresAuthority = false)]
        void CmdShowYou()
        {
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

        [ClientRpc(includeOwner = false)]
        void RpcShowYou()
        {
            // The shooter's own side runs the cue display itself, so only a watching peer applies
            // the show.
            if (LocalPlayerSimulates())
                return;
            Stick_Control.ApplyShowYou();
        }

        // ------------------------------------------------------------
        // ChangeRemotePlayer: announces the turn to both — everyone in the match
        // ------------------------------------------------------------

        /// <summary>Announces the new turn on the other side.</summary>
        public static void SendChangeRemotePlayer(string initphrase)
        {
            if (Instance == null)
                return;
            int newPlayer = Mathf.Clamp(UINavigation.currentplayer, 1, 2);

            if (NetworkServer.active)
                Instance.RpcChangeRemotePlayer(initphrase, newPlayer);
            else if (NetworkClient.active)
                Instance.CmdChangeRemotePlayer(initphrase, newPlayer);
        }

        [Command(requiresAuthority = false)]
        void CmdChangeRemotePlayer(string initphrase, int newPlayer, NetworkConnectionToClient sender = null)
        {
            // A dedicated server does not speak. It forwards the announcement to the other ready
            // peers of the sender's match, each reached by its own TargetRpc.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayChangeRemotePlayerExcept(initphrase, newPlayer, sender);
                return;
            }

            // A host applies the announcement itself, because RpcChangeRemotePlayer returns on any
            // peer where the server is active.
            ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        void RelayChangeRemotePlayerExcept(string initphrase, int newPlayer, NetworkConnectionToClient sender)
        {
            foreach (NetworkConnectionToClient peer in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetChangeRemotePlayer(peer, initphrase, newPlayer);
            }
        }

        [TargetRpc]
        void TargetChangeRemotePlayer(NetworkConnectionToClient conn, string initphrase, int newPlayer)
        {
            ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        [ClientRpc(includeOwner = false)]
        void RpcChangeRemotePlayer(string initphrase, int newPlayer)
        {
            // Keeps the host from repeating an announcement it made itself; only remote clients
            // act on it.
            if (NetworkServer.active)
                return;
            ApplyChangeRemotePlayer(initphrase, newPlayer);
        }

        /// <summary>
        /// Returns silently, leaving currentplayer unchanged, when no cue ball can be found.
        /// </summary>
        static void ApplyChangeRemotePlayer(string initphrase, int newPlayer)
        {
            Ball_Control_3Balls ball = FindSpeakerBall();
            if (ball == null)
                return;

            newPlayer = Mathf.Clamp(newPlayer, 1, 2);
            UINavigation.currentplayer = newPlayer;
            // The phrase is joined with no separator, so the caller supplies any spacing. For
            // example, "Nice shot. " with player 2 gives "Nice shot. Your turn Player 2".
            ball.SpeakString(initphrase + (newPlayer == 1 ? "Your turn Player 1" : "Your turn Player 2"));
        }

        /// <summary>Same match, peer ready, different conn — for relaying on a dedicated server.</summary>
        static bool DedicatedSameMatchPeer(NetworkConnectionToClient sender, NetworkConnectionToClient peer)
        {
            if (peer == null || !peer.isReady)
                return false;
            if (sender != null && peer.connectionId == sender.connectionId)
                return false;
            if (sender == null)
                return false;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out int senderMatch, out _))
                return false;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(peer.connectionId, out int peerMatch, out _))
                return false;
            return senderMatch == peerMatch;
        }

        /// <summary>True if the sender belongs to this match.</summary>
        bool DedicatedSenderIsThisMatch(NetworkConnectionToClient sender)
        {
            if (sender == null)
                return false;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out int matchIndex, out _))
                return false;
            return matchIndex == MatchIndex;
        }

        static void SpeakOpeningTurn()
        {
            Ball_Control_3Balls ball = FindSpeakerBall();
            if (ball == null)
                return;

            if (UINavigation.currentplayer == 1)
                ball.SpeakString("Your turn Player 1");
            else
                ball.SpeakString("Your turn Player 2");
        }

        /// <summary>
        /// Returns the ball with mynumber 0. The search is limited to the instance's scene when one
        /// exists; without an instance the default Scene is invalid, so any scene matches.
        /// </summary>
        static Ball_Control_3Balls FindSpeakerBall()
        {
            Scene scene = default;
            if (Instance != null)
                scene = Instance.gameObject.scene;

            Ball_Control_3Balls[] allBalls = Object.FindObjectsOfType<Ball_Control_3Balls>();
            if (allBalls == null)
                return null;

            for (int i = 0; i < allBalls.Length; i++)
            {
                if (allBalls[i] == null || allBalls[i].mynumber != 0)
                    continue;
                if (scene.IsValid() && allBalls[i].gameObject.scene != scene)
                    continue;
                return allBalls[i];
            }

            return null;
        }

        // ------------------------------------------------------------
        // Scene binding
        // ------------------------------------------------------------

        void BindSceneObjects()
        {
            if (_bound)
                return;

            // A dedicated server searches only this object's own scene, so objects from another
            // match's scene are not bound. Other peers use GameObject.Find, which returns the
            // first active object with that name anywhere.
            if (NetworkServer.active && BilliardsOnlineMode.IsDedicatedServer)
                BindSceneObjectsInScene(gameObject.scene);
            else
                BindSceneObjectsGlobalFind();

            _bound = true;
        }

        void BindSceneObjectsGlobalFind()
        {
            for (int i = 0; i < BallNames.Length; i++)
            {
                var go = GameObject.Find(BallNames[i]);
                if (go == null)
                {
                    Debug.LogWarning($"[BilliardsNet3] PoseSync missing '{BallNames[i]}'.");
                    continue;
                }
                _balls[i] = go.transform;
                _ballBodies[i] = go.GetComponent<Rigidbody>();
            }

            var cue = GameObject.Find(CueName);
            if (cue != null) _cue = cue.transform;
            else Debug.LogWarning("[BilliardsNet3] PoseSync missing 'CueStick'.");
        }

        void BindSceneObjectsInScene(Scene scene)
        {
            if (!scene.IsValid())
            {
                Debug.LogWarning($"[BilliardsNet3] BindSceneObjectsInScene: invalid scene (match={MatchIndex})");
                return;
            }

            for (int i = 0; i < BallNames.Length; i++)
            {
                var go = FindInScene(scene, BallNames[i]);
                if (go == null)
                {
                    Debug.LogWarning($"[BilliardsNet3] PoseSync match={MatchIndex} missing '{BallNames[i]}' in scene.");
                    continue;
                }
                _balls[i] = go.transform;
                _ballBodies[i] = go.GetComponent<Rigidbody>();
            }

            var cue = FindInScene(scene, CueName);
            if (cue != null)
                _cue = cue.transform;
            else
                Debug.LogWarning($"[BilliardsNet3] PoseSync match={MatchIndex} missing '{CueName}' in scene.");
        }

        /// <summary>
        /// Checks each root first and then its descendants depth first, returning the first match.
        /// Walking GetChild also reaches inactive children, which GameObject.Find would not return.
        /// </summary>
        static GameObject FindInScene(Scene scene, string objectName)
        {
            var roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                if (roots[r] == null)
                    continue;
                if (roots[r].name == objectName)
                    return roots[r];

                Transform child = FindChildRecursive(roots[r].transform, objectName);
                if (child != null)
                    return child.gameObject;
            }

            return null;
        }

        static Transform FindChildRecursive(Transform parent, string objectName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == objectName)
                    return child;

                Transform nested = FindChildRecursive(child, objectName);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        /// <summary>True when this player owns physics authority of the balls.</summary>
        bool LocalPlayerSimulates()
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
                return false;
            if (!BilliardsOnlineMode.HasLocalHumanControl)
                return false;
            if (_serverIsDedicated && !BilliardsOnlineMode.IsDedicatedSeatLocked)
                return false;
            return UISettings.myturn == UINavigation.currentplayer;
        }

        /// <summary>True when the local player may control the cue and balls.</summary>
        public bool LocalPlayerMayControl()
        {
            return LocalPlayerSimulates();
        }

        /// <summary>
        /// Binds first if needed, because the SyncVar hook can call this before OnStart has bound
        /// the scene objects.
        /// </summary>
        void ApplySimulationAuthority()
        {
            if (!_bound)
                BindSceneObjects();

            bool local = LocalPlayerSimulates();
            SetAllBallsKinematic(!local);
        }

        /// <summary>
        /// Missing bodies are skipped, so a partly bound table still toggles whatever bodies it
        /// has.
        /// </summary>
        void SetAllBallsKinematic(bool kinematic)
        {
            for (int i = 0; i < _ballBodies.Length; i++)
            {
                if (_ballBodies[i] != null)
                    _ballBodies[i].isKinematic = kinematic;
            }
        }

        // ------------------------------------------------------------
        // Loop
        // ------------------------------------------------------------

        void FixedUpdate()
        {
            if (!_bound)
                return;

            // Kinematic is forced again on every tick, so a dedicated server never simulates the
            // balls.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                // The dedicated server never simulates the balls.
                SetAllBallsKinematic(true);
                return;
            }

            // Authority is recomputed every tick, so a turn change takes effect on the next
            // physics step even without the hook.
            bool local = LocalPlayerSimulates();
            SetAllBallsKinematic(!local);

            if (!local)
                return;

            // Unbound balls send the origin and identity rotation in their slots. Receivers then
            // move their own bound copies to those values.
            Vector3 p0 = Pos(0), p1 = Pos(1), p2 = Pos(2);
            Quaternion r0 = Rot(0), r1 = Rot(1), r2 = Rot(2);
            Vector3 cuePos = _cue ? _cue.position : Vector3.zero;
            Quaternion cueRot = _cue ? _cue.rotation : Quaternion.identity;
            bool cueActive = _cue && _cue.gameObject.activeSelf;

            // The host broadcasts its own shot. A client sends its shot to the server, which
            // checks and relays it.
            if (isServer)
            {
                RpcApplyPoses(p0, r0, p1, r1, p2, r2, cuePos, cueRot, cueActive);
            }
            else if (NetworkClient.active)
            {
                CmdApplyPoses(p0, r0, p1, r1, p2, r2, cuePos, cueRot, cueActive);
            }
        }

        /// <summary>
        /// Unity's overloaded bool test on Transform treats destroyed objects as missing, as well
        /// as null references.
        /// </summary>
        Vector3 Pos(int i) => _balls[i] ? _balls[i].position : Vector3.zero;
        Quaternion Rot(int i) => _balls[i] ? _balls[i].rotation : Quaternion.identity;

        /// <summary>
        /// Poses go on the unreliable channel because a newer pose soon follows any lost one.
        /// </summary>
        [ClientRpc(channel = Channels.Unreliable)]
        void RpcApplyPoses(
            Vector3 b0, Quaternion r0,
            Vector3 b1, Quaternion r1,
            Vector3 b2, Quaternion r2,
            Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            // isServer = host listen server (local turn simulates on client).
            if (isServer || LocalPlayerSimulates())
                return;
            ApplyAll(b0, r0, b1, r1, b2, r2, cuePos, cueRot, cueActive);
        }

        [TargetRpc(channel = Channels.Unreliable)]
        void TargetApplyPoses(
            NetworkConnectionToClient conn,
            Vector3 b0, Quaternion r0,
            Vector3 b1, Quaternion r1,
            Vector3 b2, Quaternion r2,
            Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            // A dedicated server sends this to every peer of the match, the sender included. The
            // sender drops it here because it is the one simulating.
            if (LocalPlayerSimulates())
                return;
            ApplyAll(b0, r0, b1, r1, b2, r2, cuePos, cueRot, cueActive);
        }

        [Command(channel = Channels.Unreliable, requiresAuthority = false)]
        void CmdApplyPoses(
            Vector3 b0, Quaternion r0,
            Vector3 b1, Quaternion r1,
            Vector3 b2, Quaternion r2,
            Vector3 cuePos, Quaternion cueRot, bool cueActive,
            NetworkConnectionToClient sender = null)
        {
            bool dedicated = BilliardsOnlineMode.IsDedicatedServer;
            // Under a host, only P2 shots arrive from a client, since the host plays P1. A client
            // pose sent on P1's turn is dropped.
            if (!dedicated && _syncedCurrentPlayer != 2)
                return;

            if (dedicated)
            {
                if (_syncedCurrentPlayer < 1 || _syncedCurrentPlayer > 2)
                    return;
                if (sender == null)
                    return;
                // Pose accepted only if the sender belongs to this match and has the turn
                if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out int senderMatch, out int senderSeat))
                    return;
                if (senderMatch != MatchIndex)
                    return;
                // Rejects poses from a match member who does not have the turn, so the watcher's
                // stale poses cannot overwrite the shooter's.
                if (senderSeat != _syncedCurrentPlayer)
                    return;

                foreach (NetworkConnectionToClient peer in NetworkServer.connections.Values)
                {
                    if (peer == null || !peer.isReady)
                        continue;
                    if (!BilliardsNetworkManager.TryGetDedicatedMatch(peer.connectionId, out int peerMatch, out _))
                        continue;
                    if (peerMatch != MatchIndex)
                        continue;

                    TargetApplyPoses(peer, b0, r0, b1, r1, b2, r2, cuePos, cueRot, cueActive);
                }
                return;
            }

            // The host applies the client's shot directly. RpcApplyPoses does not reach it here,
            // because only a simulating server sends that RPC.
            ApplyAll(b0, r0, b1, r1, b2, r2, cuePos, cueRot, cueActive);
        }

        void ApplyAll(
            Vector3 b0, Quaternion r0,
            Vector3 b1, Quaternion r1,
            Vector3 b2, Quaternion r2,
            Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            ApplyBall(0, b0, r0);
            ApplyBall(1, b1, r1);
            ApplyBall(2, b2, r2);

            // Cue visibility follows the shooter. SetActive is called only when the state differs,
            // which avoids repeated activation on every pose.
            if (_cue != null)
            {
                if (_cue.gameObject.activeSelf != cueActive)
                    _cue.gameObject.SetActive(cueActive);
                _cue.SetPositionAndRotation(cuePos, cueRot);
            }
        }

        void ApplyBall(int index, Vector3 pos, Quaternion rot)
        {
            if (_balls[index] == null)
                return;

            // Writes through the Rigidbody and zeroes both velocities, so no leftover motion
            // builds up on a body this peer does not simulate.
            if (_ballBodies[index] != null)
            {
                _ballBodies[index].position = pos;
                _ballBodies[index].rotation = rot;
                _ballBodies[index].linearVelocity = Vector3.zero;
                _ballBodies[index].angularVelocity = Vector3.zero;
            }
            else
            {
                _balls[index].SetPositionAndRotation(pos, rot);
            }
        }
    }
}
