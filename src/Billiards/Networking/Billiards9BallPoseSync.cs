/*
 * Replicates a nine-ball table between peers over Mirror. The peer whose turn it is runs the
 * physics and sends ball and cue poses every physics tick, while every other peer holds the balls
 * kinematic and snaps them to the poses it receives. A synced current-player value decides which
 * peer simulates, and ApplySimulationAuthority turns that decision into rigidbody kinematic flags.
 * Static Send* helpers route one-off game events (score, finish, pocketed ball, cue-ball respot,
 * audio, cue visibility, restart) through Instance: the server broadcasts by ClientRpc, and a
 * client sends a Command that the server checks and relays. On a dedicated server each match has
 * its own instance in s_byMatch, and commands are checked against the sender's match and seat
 * before they go only to that match's peers.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Billiards.Networking
{
    /// <summary>
    /// 9-Ball balls+cue pose replication without ownership/SyncTransform spawn mismatch.
    /// </summary>
    public class Billiards9BallPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// Ball slots 0..9, where slot 0 is the cue ball. The binding arrays are sized by this
        /// constant, and incoming pose arrays are cut to it.
        /// </summary>
        public const int BallCount = 10;

        /// <summary>Server: match roster index.</summary>
        public int MatchIndex { get; private set; } = -1;

        /// <summary>
        /// Slot i binds to the scene object named at index i, so the order here is the order of the
        /// pose arrays on the wire.
        /// </summary>
        private static readonly string[] BallNames = new string[BallCount]
        {
            "Ball 0", "Ball 1", "Ball 2", "Ball 3", "Ball 4",
            "Ball 5", "Ball 6", "Ball 7", "Ball 8", "Ball 9"
        };

        private const string CueName = "CueStick";

        public static Billiards9BallPoseSync Instance { get; private set; }
        /// <summary>
        /// Registry for the dedicated server, with one instance per match index. A later instance
        /// started for the same index replaces the earlier one, and OnStopServer removes an entry
        /// only while it still points to itself.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Billiards9BallPoseSync> s_byMatch =
            new System.Collections.Generic.Dictionary<int, Billiards9BallPoseSync>();

        public static Billiards9BallPoseSync ForMatch(int matchIndex)
        {
            // TryGetValue leaves the out value null when the index is unknown, so ForMatch returns
            // null for an unregistered match.
            Billiards9BallPoseSync sync;
            s_byMatch.TryGetValue(matchIndex, out sync);
            return sync;
        }

        /// <summary>
        /// Must run before OnStartServer, because registration in s_byMatch reads MatchIndex there.
        /// </summary>
        public void ServerConfigureMatchIndex(int matchIndex)
        {
            MatchIndex = matchIndex;
        }

        /// <summary>
        /// Filled by BindSceneObjects. A slot stays null when its name is not found, and every
        /// reader skips null slots.
        /// </summary>
        private Transform[] _balls = new Transform[BallCount];
        private Rigidbody[] _ballBodies = new Rigidbody[BallCount];
        private Transform _cue;

        /// <summary>
        /// Set after the first bind attempt even when objects were missing, so a failed lookup is
        /// never retried.
        /// </summary>
        private bool _bound;

        // ---- active player (server-authoritative) -------------------------

        [SyncVar(hook = nameof(OnSyncedCurrentPlayerChanged))]
        private int _syncedCurrentPlayer = 1;

        /// <summary>
        /// Written once in OnStartServer and replicated. Clients read it in OnStartClient to choose
        /// the seat-request path, and LocalPlayerSimulates reads it to hold off simulation until a
        /// seat is locked.
        /// </summary>
        [SyncVar]
        private bool _serverIsDedicated;

        /// <summary>Server authority; dedicated if SyncVar true or local rig flag.</summary>
        public bool ServerIsDedicated =>
            _serverIsDedicated || BilliardsOnlineMode.IsDedicatedServer;

        // ========================================================================
        // Lifecycle
        // ========================================================================

        public override void OnStartServer()
        {
            // The bootstrap flag decides registration here. The separate BilliardsOnlineMode flag
            // below decides the mode setup.
            bool dedicated = BilliardsNetworkBootstrap.RunningAsDedicatedServer;
            // A dedicated, indexed match registers only under its index and leaves Instance alone,
            // so several matches can live in one server process. Any other server becomes the
            // single Instance.
            if (dedicated && MatchIndex >= 0)
            {
                s_byMatch[MatchIndex] = this;
            }
            else
            {
                Instance = this;
            }

            // Binds before ApplySimulationAuthority so the rigidbodies exist when the kinematic
            // flags are set.
            BindSceneObjects();
            _serverIsDedicated = dedicated;
            // Dedicated matches always open on player 1. A host takes its local UI player clamped
            // to 1..2: for example 0 becomes 1 and 3 becomes 2.
            _syncedCurrentPlayer = dedicated ? 1 : Mathf.Clamp(UINavigation.currentplayer, 1, 2);

            if (BilliardsOnlineMode.IsDedicatedServer)
                BilliardsOnlineMode.ApplyAsDedicatedServer();

            // On a dedicated process LocalPlayerSimulates is false, so this makes every ball
            // kinematic.
            ApplySimulationAuthority();
        }

        public override void OnStartClient()
        {
            // Every client, including the host's own client side, takes Instance. That lets the
            // static Send* helpers work on any peer.
            Instance = this;
            BindSceneObjects();

            // The opening turn is announced here only for a plain client of a host. Clients of a
            // dedicated server announce it in TargetAssignSeat once their seat arrives.
            bool speakOpening = false;
            // The branches run in this order: dedicated process, then host, then client of a
            // dedicated server (reading the replicated flag), then client of a host.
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
                // OnStartClient may run before the seat's TargetAssignSeat arrives; request the seat.
                CmdRequestSeat();
            }
            else
            {
                BilliardsOnlineMode.ApplyAsClient();
                speakOpening = true;
            }

            // Copies the synced turn into the UI before authority is computed, because
            // LocalPlayerSimulates compares UISettings.myturn with UINavigation.currentplayer.
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();
            if (speakOpening)
                SpeakOpeningTurn();
        }

        /// <summary>Per-client seat: only the connection that called CmdRequestSeat gets TargetAssignSeat.</summary>
        [TargetRpc]
        public void TargetAssignSeat(NetworkConnectionToClient conn, int seat)
        {
            // Read before ApplyAsSeat runs, so the opening turn is spoken only when the seat was
            // not already locked on entry, and a repeated assignment stays silent.
            bool shouldSpeakTurn = !BilliardsOnlineMode.IsDedicatedSeatLocked;
            BilliardsOnlineMode.ApplyAsSeat(seat);
            // Refreshes the UI turn and then authority. The seat may now equal the current player,
            // which would make this client the simulating peer.
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();
            if (shouldSpeakTurn)
                SpeakOpeningTurn();
            Debug.Log($"[BilliardsNet9] TargetAssignSeat P{seat} (myturn={UISettings.myturn} current={UINavigation.currentplayer})");
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestSeat(NetworkConnectionToClient sender = null)
        {
            // Only a dedicated server hands out seats. On a host this command is ignored.
            if (!BilliardsOnlineMode.IsDedicatedServer || sender == null)
                return;
            int seat, match;
            // Returns the connection's seat and match, allocating them when needed. A seat below 1
            // means no seat was available.
            seat = BilliardsNetworkManager.GetOrAllocateDedicatedAssignment(sender, out match);
            if (seat < 1)
            {
                Debug.LogWarning($"[BilliardsNet9] CmdRequestSeat: no seat for conn={sender.connectionId}");
                return;
            }
            // Each match's instance answers only connections placed in its own match. A request
            // reaching the wrong instance is logged and dropped.
            if (match != MatchIndex)
            {
                Debug.LogWarning($"[BilliardsNet9] CmdRequestSeat: conn={sender.connectionId} match={match} != PoseSync match={MatchIndex}");
                return;
            }
            // Sent only to the requesting connection, so each client learns its own seat number.
            TargetAssignSeat(sender, seat);
            Debug.Log($"[BilliardsNet9] CmdRequestSeat → match={MatchIndex} P{seat} conn={sender.connectionId}");
        }

        public override void OnStopClient()
        {
            // Clears Instance only while it still points here, so a newer instance that took over
            // is not cleared.
            if (Instance == this)
                Instance = null;
            // Hands the balls back to local physics once this client stops receiving poses.
            SetAllBallsKinematic(false);
        }

        public override void OnStopServer()
        {
            // Removes the registry entry only when it maps to this instance, which leaves a
            // replacement for the same match registered.
            if (MatchIndex >= 0 && s_byMatch.TryGetValue(MatchIndex, out var byMatch) && byMatch == this)
                s_byMatch.Remove(MatchIndex);
            if (Instance == this)
                Instance = null;
            SetAllBallsKinematic(false);
        }

        // ========================================================================
        // Active player sync
        // ========================================================================

        [Server]
        public void ServerSetCurrentPlayer(int player)
        {
            // Logs and returns without changing the turn when no server is running.
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Billiards.Networking.Billiards9BallPoseSync::ServerSetCurrentPlayer(System.Int32)' called when server was not active");
                return;
            }
            // Any other value is forced into the seat range, for example 5 becomes 2 and 0 becomes
            // 1.
            player = Mathf.Clamp(player, 1, 2);
            // Writing the SyncVar replicates the turn to clients, where
            // OnSyncedCurrentPlayerChanged updates their UI and authority.
            _syncedCurrentPlayer = player;
            // A dedicated process has no local UI turn to update, so only a host writes
            // UINavigation.currentplayer.
            if (!BilliardsOnlineMode.IsDedicatedServer)
                UINavigation.currentplayer = player;
            ApplySimulationAuthority();
            Debug.Log($"[BilliardsNet9] Turn -> P{player} (match={MatchIndex})");
        }

        /// <summary>
        /// Pushes the local UI turn to the network. A host sets it directly, a client asks the
        /// server, and with no Instance nothing happens.
        /// </summary>
        public static void NotifyTurnChangedFromLocal()
        {
            if (Instance == null)
                return;
            int player = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            if (NetworkServer.active)
            {
                Instance.ServerSetCurrentPlayer(player);
                return;
            }
            if (NetworkClient.active)
                Instance.CmdRequestTurnChange(player);
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestTurnChange(int player, NetworkConnectionToClient sender = null)
        {
            // On a dedicated server the change is accepted only from a connection in this match
            // whose seat currently holds the turn, so a waiting player cannot pass the turn. A
            // host accepts any client's request.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (sender == null)
                    return;
                int senderMatch, senderSeat;
                if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out senderMatch, out senderSeat))
                    return;
                if (senderMatch != MatchIndex)
                    return;
                if (senderSeat != _syncedCurrentPlayer)
                    return;
            }
            ServerSetCurrentPlayer(player);
        }

        /// <summary>
        /// Runs on clients when the synced turn changes. It moves the UI turn, recomputes authority
        /// and resets local aiming state.
        /// </summary>
        private void OnSyncedCurrentPlayerChanged(int oldValue, int newValue)
        {
            // A dedicated process only recomputes authority, which keeps its balls kinematic.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                ApplySimulationAuthority();
                Debug.Log($"[BilliardsNet9] Synced turn P{oldValue} -> P{newValue} (dedicated match={MatchIndex})");
                return;
            }

            UINavigation.currentplayer = newValue;
            ApplySimulationAuthority();

            // Drops any cue aim left over from the previous turn before the new turn's state is
            // set.
            Ball_Control_9Ball.ClearLocalCueAim();

            // When the new turn is not the local player's, this releases the camera's cue-ball
            // grab and clears kitchenstart on the ball with mynumber 0, so the waiting player
            // holds no cue-ball placement.
            if (UISettings.myturn != newValue)
            {
                CameraControl.whitegrabbed = false;
                Ball_Control_9Ball[] balls = FindObjectsOfType<Ball_Control_9Ball>();
                foreach (Ball_Control_9Ball ball in balls)
                {
                    if (ball != null && ball.mynumber == 0)
                        ball.kitchenstart = false;
                }
            }

            Debug.Log($"[BilliardsNet9] Synced turn P{oldValue} -> P{newValue} (myturn={UISettings.myturn})");
        }

        // ========================================================================
        // UINavigation score text
        // ========================================================================

        public static void SendRemoteScore(int turns1, int turns2, int score1, int score2,
                                           int rounds1, int rounds2)
        {
            // Without Instance there is no network object to carry the message, so the score stays
            // local and a warning is logged.
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet9] SendRemoteScore: missing Instance");
                return;
            }

            // The server broadcasts directly and a client goes through the server. With neither
            // active, nothing is sent.
            if (NetworkServer.active)
                Instance.RpcRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
            else if (NetworkClient.active)
                Instance.CmdRemoteScore(turns1, turns2, score1, score2, rounds1, rounds2);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteScore(int turns1, int turns2, int score1, int score2,
                                    int rounds1, int rounds2, NetworkConnectionToClient sender = null)
        {
            // A dedicated server drops commands from connections outside this match. This is the
            // same guard the finish, close-box, stop and pocketed commands use.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            // A dedicated process has no UI to update. A host applies the score here and again
            // when the Rpc reaches its own client, which does no harm because ApplyRemoteScore
            // only assigns.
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
        /// Overwrites the six static UI counters with the values sent; nothing is added or derived.
        /// </summary>
        private static void ApplyRemoteScore(int turns1, int turns2, int score1, int score2,
                                             int rounds1, int rounds2)
        {
            UINavigation.turns1 = turns1;
            UINavigation.turns2 = turns2;
            UINavigation.score1 = score1;
            UINavigation.score2 = score2;
            UINavigation.rounds1 = rounds1;
            UINavigation.rounds2 = rounds2;
        }

        // ========================================================================
        // UINavigation game-over / countdown
        // ========================================================================

        public static void SendRemoteFinishGame(string winner)
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet9] SendRemoteFinishGame: missing Instance");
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
            // Ignored while a result or message is already showing, so a finish that arrives both
            // locally and by relay keeps the first winner.
            if (UINavigation.finished || UINavigation.messagenabler)
                return;
            UINavigation.winner = winner;
            UINavigation.finished = true;
            Debug.Log("[BilliardsNet9] RemoteFinishGame winner=" + winner);
        }

        public static void SendCloseBox()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet9] SendCloseBox: missing Instance");
                return;
            }

            Debug.Log("[BilliardsNet9] SendCloseBox");
            if (NetworkServer.active)
                Instance.RpcCloseBox();
            else if (NetworkClient.active)
                Instance.CmdCloseBox();
        }

        [Command(requiresAuthority = false)]
        private void CmdCloseBox(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyCloseBox();
            RpcCloseBox();
        }

        /// <summary>
        /// includeOwner false skips the connection that owns this object; other clients apply the
        /// close.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        private void RpcCloseBox()
        {
            ApplyCloseBox();
        }

        /// <summary>
        /// Clears both flags, which lets ApplyRemoteFinishGame accept a later finish again.
        /// </summary>
        private static void ApplyCloseBox()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            Debug.Log("[BilliardsNet9] CloseBox applied");
        }

        public static void SendStopGame()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet9] SendStopGame: missing Instance");
                return;
            }

            Debug.Log("[BilliardsNet9] SendStopGame");
            if (NetworkServer.active)
                Instance.RpcStopGame();
            else if (NetworkClient.active)
                Instance.CmdStopGame();
        }

        [Command(requiresAuthority = false)]
        private void CmdStopGame(NetworkConnectionToClient sender = null)
        {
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

        private static void ApplyStopGame()
        {
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            // Beyond closing the message, stopping also sets the UI selection mode back to 0.
            UISettings.selectionMode = 0;
            Debug.Log("[BilliardsNet9] StopGame applied");
        }

        // ========================================================================
        // Ball audio
        // ========================================================================

        public static void SendPlayHit(float volumen)
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet9] SendPlayHit: missing Instance");
                return;
            }

            if (NetworkServer.active)
                Instance.RpcPlayHit(volumen);
            else if (NetworkClient.active)
                Instance.CmdPlayHit(volumen);
        }

        /// <summary>
        /// Relays straight to all clients. This command takes no sender, so no match check is made.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPlayHit(float volumen)
        {
            RpcPlayHit(volumen);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcPlayHit(float volumen)
        {
            ApplyPlayHit(volumen);
        }

        private static void ApplyPlayHit(float volumen)
        {
            // The simulating peer already plays its own collision sounds, so only watching peers
            // play the relayed hit.
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;

            Ball_Control_9Ball[] balls = FindObjectsOfType<Ball_Control_9Ball>();
            if (balls == null || balls.Length == 0)
                return;

            AudioSource source = null;
            // Uses the first ball AudioSource that has a clip. Failing that, it falls back to the
            // first AudioSource found with no clip.
            for (int i = 0; i < balls.Length; i++)
            {
                AudioSource candidate = balls[i].GetComponent<AudioSource>();
                if (candidate != null && candidate.clip != null)
                {
                    source = candidate;
                    break;
                }
                if (source == null && candidate != null)
                    source = candidate;
            }

            if (source == null)
                return;

            // Volume is the effects setting times the hit strength, then squared. For example 0.8
            // * 0.5 = 0.4, which gives 0.16.
            source.volume = UISettings.volumeFX * volumen;
            source.volume *= source.volume;
            source.Play();
        }

        // ========================================================================
        // Ball speech
        // ========================================================================

        public static void SendRemotePhrase()
        {
            if (Instance == null)
            {
                Debug.LogWarning("[BilliardsNet9] SendRemotePhrase: missing Instance");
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
            // Only watching peers speak the relayed phrase; the simulating peer skips it.
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;

            Ball_Control_9Ball ball = FindObjectOfType<Ball_Control_9Ball>();
            // Needs at least two phrases, because index 0 is never picked below.
            if (ball == null || ball.phrases == null || ball.phrases.Length < 2)
                return;

            // The integer Range overload returns 1..15 and rounding leaves it unchanged. The
            // result is clamped to the last phrase, so with 10 phrases an index of 12 becomes 9.
            int index = Mathf.RoundToInt(UnityEngine.Random.Range(1, 16));
            if (index < 0)
                index = 0;
            if (index >= ball.phrases.Length)
                index = ball.phrases.Length - 1;

            string phrase = ball.phrases[index];
            AudioPhrases.toSpeak = phrase;
            ball.SpeakString(phrase);
        }

        // ========================================================================
        // Shoot-motion aim line
        // ========================================================================

        public static void SendRemoteColor(float rr, float gg, float bb, float aa)
        {
            // Unlike most senders, this one returns silently when there is no Instance.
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
            RpcRemoteColor(rr, gg, bb, aa);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteColor(float rr, float gg, float bb, float aa)
        {
            ApplyRemoteColor(rr, gg, bb, aa);
        }

        private static void ApplyRemoteColor(float rr, float gg, float bb, float aa)
        {
            // The simulating peer draws its own aim line, so only watching peers apply the relayed
            // color.
            if (Instance != null && Instance.LocalPlayerSimulates())
                return;

            Ball_Control_9Ball cue = FindCueBall();
            if (cue == null || cue.shootingline == null)
                return;

            // The red channel sets both the line color and the shot strength shown below.
            Color c = new Color(rr, gg, bb, aa);
            Renderer r = cue.shootingline.GetComponent<Renderer>();
            if (r != null) r.enabled = true;
            MeshRenderer mr = cue.shootingline.GetComponent<MeshRenderer>();
            if (mr != null) mr.material.color = c;

            // Red is mapped to a length 0..210. For example rr = 0.5 gives magnitude 105, a line
            // x-scale of 10.5, a line-end x of -10.5 and a stick x of 2.1.
            float magnitude = Mathf.Clamp(rr * 210.0f, 0.0f, 210.0f);
            Vector3 scale = cue.shootingline.transform.localScale;
            scale.x = magnitude / 10.0f;
            cue.shootingline.transform.localScale = scale;

            if (cue.shootinglineEnd != null)
            {
                Renderer rEnd = cue.shootinglineEnd.GetComponent<Renderer>();
                if (rEnd != null) rEnd.enabled = true;
                mr = cue.shootinglineEnd.GetComponent<MeshRenderer>();
                if (mr != null) mr.material.color = c;

                Vector3 endPos = cue.shootinglineEnd.transform.localPosition;
                // Puts the end marker at the far tip of the scaled line.
                endPos.x = -scale.x;
                cue.shootinglineEnd.transform.localPosition = endPos;
            }

            if (cue.stick != null)
            {
                Vector3 stickPos = cue.stick.transform.localPosition;
                stickPos.x = magnitude / 50.0f;
                cue.stick.transform.localPosition = stickPos;
            }
        }

        // ========================================================================
        // Cue stick visibility
        // ========================================================================

        public static void SendHideYou()
        {
            // SendHideYou, SendHideYouNow and SendShowYou all follow the same route: the server
            // broadcasts, and a client sends a Command that rebroadcasts.
            if (Instance == null)
                return;

            if (NetworkServer.active)
                Instance.RpcHideYou();
            else if (NetworkClient.active)
                Instance.CmdHideYou();
        }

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

        /// <summary>
        /// The hide Rpcs apply on every receiving client, including the simulating one.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        private void RpcHideYou()
        {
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
            // Showing the stick is skipped on the simulating peer, which controls its own stick.
            if (LocalPlayerSimulates())
                return;
            Stick_Control.ApplyShowYou();
        }

        // ========================================================================
        // Ball pocketed (lowestball rule)
        // ========================================================================

        /// <summary>pocketedballnumber 0..9 (0=cue).</summary>
        public static void SendRemotePocketed(int pocketedballnumber)
        {
            if (Instance == null)
                return;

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
            if (!BilliardsOnlineMode.IsDedicatedServer)
                ApplyRemotePocketed(n);
            RpcRemotePocketed(n);
        }

        [ClientRpc]
        private void RpcRemotePocketed(int n)
        {
            ApplyRemotePocketed(n);
        }

        /// <summary>
        /// Marks the ball as pocketed, then recomputes the lowest ball still on the table.
        /// </summary>
        private static void ApplyRemotePocketed(int pocketedballnumber)
        {
            // Numbers outside the pocketed array are ignored, as is a missing array.
            if (Ball_Control_9Ball.pocketed == null ||
                pocketedballnumber < 0 || pocketedballnumber >= Ball_Control_9Ball.pocketed.Length)
            {
                return;
            }

            Ball_Control_9Ball.pocketed[pocketedballnumber] = true;
            // Walks from 9 down to 1 and keeps overwriting lowestball on each unpocketed ball, so
            // the smallest one wins. With balls 1 and 2 pocketed it ends at 3. If all nine are
            // pocketed, lowestball is left unchanged.
            for (int i = 9; i > 0; i--)
            {
                if (!Ball_Control_9Ball.pocketed[i])
                    Ball_Spin_9Ball.lowestball = i;
            }
        }

        // ========================================================================
        // Cue ball reposition
        // ========================================================================

        public static void SendRemoteReposNineBall()
        {
            if (Instance == null)
            {
                return;
            }

            Debug.Log("[BilliardsNet9] SendRemoteReposNineBall");
            if (NetworkServer.active)
                Instance.RpcRemoteReposNineBall();
            else if (NetworkClient.active)
                Instance.CmdRemoteReposNineBall();
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteReposNineBall(NetworkConnectionToClient sender = null)
        {
            // A dedicated server does not apply the action itself. It validates the sender and
            // forwards the action by TargetRpc to the other ready peers of the same match. On a
            // host the command applies only on the host, with no further relay.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayRemoteReposNineBallExcept(sender);
                return;
            }
            ApplyRemoteReposNineBall();
        }

        /// <summary>
        /// True only for a ready peer that is not the sender and whose dedicated match equals the
        /// sender's. A null sender, or a connection with no match entry, gives false.
        /// </summary>
        private static bool DedicatedSameMatchPeer(NetworkConnectionToClient sender,
                                                   NetworkConnectionToClient peer)
        {
            if (peer == null || !peer.isReady)
                return false;
            if (sender != null && peer.connectionId == sender.connectionId)
                return false;
            if (sender == null)
                return false;
            int senderMatch, peerMatch, seat;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out senderMatch, out seat))
                return false;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(peer.connectionId, out peerMatch, out seat))
                return false;
            return senderMatch == peerMatch;
        }

        /// <summary>
        /// True when the sender has a dedicated match entry whose match equals this instance's
        /// MatchIndex. A null sender is rejected.
        /// </summary>
        private bool DedicatedSenderIsThisMatch(NetworkConnectionToClient sender)
        {
            if (sender == null)
                return false;
            int match, seat;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out match, out seat))
                return false;
            return match == MatchIndex;
        }

        private void RelayRemoteReposNineBallExcept(NetworkConnectionToClient sender)
        {
            // Sends a separate TargetRpc to each qualifying peer, so the sender and other matches
            // receive nothing.
            foreach (var peer in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemoteReposNineBall(peer);
            }
        }

        [TargetRpc]
        private void TargetRemoteReposNineBall(NetworkConnectionToClient conn)
        {
            ApplyRemoteReposNineBall();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteReposNineBall()
        {
            // The host already covers the server side, so only remote clients apply the broadcast.
            if (NetworkServer.active)
                return;
            ApplyRemoteReposNineBall();
        }

        private static void ApplyRemoteReposNineBall()
        {
            // Prefers the cue ball in this instance's scene. If it has no Ball9 reference, the
            // first ball in any loaded scene that has one is used instead.
            Ball_Control_9Ball cue = FindCueBall();
            if (cue == null)
            {
                Debug.LogWarning("[BilliardsNet9] RemoteReposNineBall: cue script not found");
                return;
            }

            if (cue.Ball9 == null)
            {
                Ball_Control_9Ball[] balls = FindObjectsOfType<Ball_Control_9Ball>();
                cue = null;
                if (balls != null)
                {
                    for (int i = 0; i < balls.Length; i++)
                    {
                        if (balls[i] != null && balls[i].Ball9 != null)
                        {
                            cue = balls[i];
                            break;
                        }
                    }
                }
            }

            if (cue == null || cue.Ball9 == null)
            {
                Debug.LogWarning("[BilliardsNet9] RemoteReposNineBall: Ball9 reference missing");
                return;
            }

            // The ball's own script performs the actual reposition.
            cue.ReposNineBall();
            Debug.Log("[BilliardsNet9] RemoteReposNineBall applied");
        }

        // ========================================================================
        // Cue ball respot
        // ========================================================================

        public static void SendRemoteRespotwhite()
        {
            if (Instance == null)
                return;

            Debug.Log("[BilliardsNet9] SendRemoteRespotwhite");
            if (NetworkServer.active)
                Instance.RpcRemoteRespotwhite();
            else if (NetworkClient.active)
                Instance.CmdRemoteRespotwhite();
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteRespotwhite(NetworkConnectionToClient sender = null)
        {
            // Same routing as the reposition: a dedicated server relays to the other match peers
            // only, and a host applies locally only.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayRemoteRespotwhiteExcept(sender);
                return;
            }
            ApplyRemoteRespotwhite();
        }

        private void RelayRemoteRespotwhiteExcept(NetworkConnectionToClient sender)
        {
            foreach (var peer in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemoteRespotwhite(peer);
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
            if (NetworkServer.active)
                return;
            ApplyRemoteRespotwhite();
        }

        private static void ApplyRemoteRespotwhite()
        {
            DoApplyRemoteRespotwhite();
        }

        /// <summary>
        /// Respots the local cue ball via its own script.
        /// </summary>
        private static void DoApplyRemoteRespotwhite()
        {
            Ball_Control_9Ball cue = FindCueBall();
            if (cue == null)
            {
                Debug.LogWarning("[BilliardsNet9] RemoteRespotwhite: cue ball (mynumber==0) not found");
                return;
            }

            // The respot runs as a coroutine on the cue ball. The pocketed flag for slot 0 is
            // cleared at once, without waiting for the coroutine to finish.
            cue.StartCoroutine(cue.Respotwhite());
            if (Ball_Control_9Ball.pocketed != null && Ball_Control_9Ball.pocketed.Length > 0)
                Ball_Control_9Ball.pocketed[0] = false;
            Debug.Log("[BilliardsNet9] RemoteRespotwhite applied (immediate, 2018-identical)");
        }

        // ========================================================================
        // White ball grab
        // ========================================================================

        public static void SendRemoteWhiteGrab()
        {
            if (Instance == null)
                return;

            Debug.Log("[BilliardsNet9] SendRemoteWhiteGrab");
            if (NetworkServer.active)
                Instance.RpcRemoteWhiteGrab();
            else if (NetworkClient.active)
                Instance.CmdRemoteWhiteGrab();
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteWhiteGrab(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                RelayRemoteWhiteGrabExcept(sender);
                return;
            }
            ApplyRemoteWhiteGrab();
        }

        private void RelayRemoteWhiteGrabExcept(NetworkConnectionToClient sender)
        {
            foreach (var peer in NetworkServer.connections.Values)
            {
                if (DedicatedSameMatchPeer(sender, peer))
                    TargetRemoteWhiteGrab(peer);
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
            if (NetworkServer.active)
                return;
            ApplyRemoteWhiteGrab();
        }

        private static void ApplyRemoteWhiteGrab()
        {
            DoApplyRemoteWhiteGrab();
        }

        /// <summary>
        /// Grab on local cue ball + sync camera flag.
        /// Sets whitegrabbed directly (never UISettings.myturn — incoming turn owns that).
        /// </summary>
        private static void DoApplyRemoteWhiteGrab()
        {
            // Cancels the kitchen placement on the local cue ball if one is found. whitegrabbed is
            // set even when no cue ball is found.
            Ball_Control_9Ball cue = FindCueBall();
            if (cue != null)
                cue.kitchenstart = false;

            CameraControl.whitegrabbed = true;
            Debug.Log("[BilliardsNet9] RemoteWhiteGrab applied (immediate, 2018-identical)");
        }

        /// <summary>
        /// Speaks whose turn it is. Any current player other than 1 is announced as Player 2.
        /// </summary>
        private static void SpeakOpeningTurn()
        {
            Ball_Control_9Ball cue = FindCueBall();
            if (cue == null)
                return;

            if (UINavigation.currentplayer == 1)
                cue.SpeakString("Your turn Player 1");
            else
                cue.SpeakString("Your turn Player 2");
        }

        private static Ball_Control_9Ball FindCueBall()
        {
            // A default Scene is not valid, so with no Instance the search below does not filter
            // by scene.
            Scene scene = default(Scene);
            if (Instance != null)
                scene = Instance.gameObject.scene;
            // Returns the first ball with mynumber 0 in Instance's scene. On a server holding
            // several match scenes this keeps the match's own cue ball.
            Ball_Control_9Ball[] balls = FindObjectsOfType<Ball_Control_9Ball>();
            if (balls == null)
                return null;
            for (int i = 0; i < balls.Length; i++)
            {
                Ball_Control_9Ball ball = balls[i];
                if (ball == null || ball.mynumber != 0)
                    continue;
                if (scene.IsValid() && ball.gameObject.scene != scene)
                    continue;
                return ball;
            }
            return null;
        }

        // ========================================================================
        // Restart (Rematch)
        // ========================================================================

        public static void SendRestartGame()
        {
            // Clears the result UI and marks the restart locally before any network path runs.
            Debug.Log("[BilliardsNet9] SendRestartGame");

            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UINavigation.gamestate = "RESTART";

            if (NetworkServer.active)
            {
                // A server, host or dedicated, reloads its active scene for every connected
                // client.
                string sceneName = SceneManager.GetActiveScene().name;
                Debug.Log("[BilliardsNet9] RestartGame — ServerChangeScene " + sceneName);
                NetworkManager.singleton.ServerChangeScene(sceneName);
            }
            else if (NetworkClient.active && Instance != null)
            {
                Instance.CmdRestartGame();
            }
            else
            {
                Debug.LogWarning("[BilliardsNet9] SendRestartGame: no network — local LoadLevel");
                // Offline fallback: reloads the current level through Unity's older API.
                Application.LoadLevel(Application.loadedLevelName);
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdRestartGame(NetworkConnectionToClient sender = null)
        {
            // On a host the command mirrors the server branch of SendRestartGame and reloads the
            // active scene for everyone.
            if (!BilliardsOnlineMode.IsDedicatedServer)
            {
                UINavigation.messagenabler = false;
                UINavigation.finished = false;
                UINavigation.gamestate = "RESTART";
                string sceneName = SceneManager.GetActiveScene().name;
                Debug.Log("[BilliardsNet9] CmdRestartGame — ServerChangeScene " + sceneName);
                NetworkManager.singleton.ServerChangeScene(sceneName);
                return;
            }

            // On a dedicated server only a member of this match may restart it.
            if (sender == null || !DedicatedSenderIsThisMatch(sender))
            {
                Debug.LogWarning($"[BilliardsNet9] CmdRestartGame dedicated: ignore (bad sender) match={MatchIndex}");
                return;
            }

            int match, seat;
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out match, out seat))
            {
                Debug.LogWarning($"[BilliardsNet9] CmdRestartGame dedicated: no match for conn={sender.connectionId}");
                return;
            }

            // The scene name is fixed. The dedicated server does not change its own scene; it only
            // tells this match's peers to load the game scene.
            string restartSceneName = "Game_9Ball";
            int restartNotified = 0;
            foreach (var peer in NetworkServer.connections.Values)
            {
                int peerMatch, peerSeat;
                // Peers of other matches, and connections with no match entry, are skipped.
                if (peer == null || !BilliardsNetworkManager.TryGetDedicatedMatch(peer.connectionId, out peerMatch, out peerSeat) || peerMatch != match)
                    continue;
                // Marked not ready first, so the server stops sending them world state while they
                // load the scene.
                NetworkServer.SetClientNotReady(peer);
                peer.Send(new SceneMessage { sceneName = restartSceneName, sceneOperation = SceneOperation.Normal });
                restartNotified++;
            }
            // Swaps the opening player for the next rack: 1 becomes 2, and 2 becomes 1.
            ServerSetCurrentPlayer(_syncedCurrentPlayer == 1 ? 2 : 1);
            Debug.Log($"[BilliardsNet9] CmdRestartGame dedicated match={match} — SceneMessage x{restartNotified}, turn→P1 (server kept)");
        }

        // ========================================================================
        // Scene discovery
        // ========================================================================

        private void BindSceneObjects()
        {
            if (_bound)
                return;

            // A dedicated server may hold one scene per match, so it searches only this object's
            // scene. GameObject.Find could return another match's ball.
            if (NetworkServer.active && BilliardsOnlineMode.IsDedicatedServer)
                BindSceneObjectsInScene(gameObject.scene);
            else
                BindSceneObjectsGlobalFind();

            _bound = true;
        }

        private void BindSceneObjectsGlobalFind()
        {
            for (int i = 0; i < BallCount; i++)
            {
                // GameObject.Find returns the first active object with the name, in any loaded
                // scene.
                GameObject ballObj = GameObject.Find(BallNames[i]);
                if (ballObj == null)
                {
                    Debug.LogWarning("[BilliardsNet9] PoseSync missing '" + BallNames[i] + "'.");
                    continue;
                }

                _balls[i] = ballObj.transform;
                // The Rigidbody may be absent. In that case poses are applied to the transform
                // instead.
                _ballBodies[i] = ballObj.GetComponent<Rigidbody>();
            }

            GameObject cueObj = GameObject.Find(CueName);
            if (cueObj != null)
                _cue = cueObj.transform;
            else
                Debug.LogWarning("[BilliardsNet9] PoseSync missing 'CueStick'.");
        }

        private void BindSceneObjectsInScene(Scene scene)
        {
            // An invalid scene leaves every slot null, and _bound is still set by the caller.
            if (!scene.IsValid())
            {
                Debug.LogWarning($"[BilliardsNet9] BindSceneObjectsInScene: invalid scene (match={MatchIndex})");
                return;
            }

            for (int i = 0; i < BallCount; i++)
            {
                GameObject ballObj = FindInScene(scene, BallNames[i]);
                if (ballObj == null)
                {
                    Debug.LogWarning($"[BilliardsNet9] PoseSync match={MatchIndex} missing '{BallNames[i]}' in scene.");
                    continue;
                }

                _balls[i] = ballObj.transform;
                _ballBodies[i] = ballObj.GetComponent<Rigidbody>();
            }

            GameObject cueObj = FindInScene(scene, CueName);
            if (cueObj != null)
                _cue = cueObj.transform;
            else
                Debug.LogWarning($"[BilliardsNet9] PoseSync match={MatchIndex} missing '{CueName}' in scene.");
        }

        /// <summary>
        /// Checks the scene's roots in order and searches each one depth first. The first object
        /// with the name wins, and inactive objects are found too.
        /// </summary>
        private static GameObject FindInScene(Scene scene, string objectName)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                if (roots[r] == null)
                    continue;
                if (roots[r].name == objectName)
                    return roots[r];

                Transform found = FindChildRecursive(roots[r].transform, objectName);
                if (found != null)
                    return found.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Depth-first, child-order search below parent; parent itself is not checked.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string objectName)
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

        // ========================================================================
        // Authority
        // ========================================================================

        private bool LocalPlayerSimulates()
        {
            // Decides whether this peer owns the physics. It never does on a dedicated process, or
            // without local human control, or as a dedicated-server client whose seat is not
            // locked yet.
            if (BilliardsOnlineMode.IsDedicatedServer)
                return false;

            if (!BilliardsOnlineMode.HasLocalHumanControl)
                return false;

            if (_serverIsDedicated && !BilliardsOnlineMode.IsDedicatedSeatLocked)
                return false;

            // Otherwise it simulates when its seat is the current player. For example myturn 2
            // with currentplayer 2 gives true, and with currentplayer 1 gives false.
            return UISettings.myturn == UINavigation.currentplayer;
        }

        /// <summary>
        /// Public view of the same check, for callers that gate local input.
        /// </summary>
        public bool LocalPlayerMayControl()
        {
            return LocalPlayerSimulates();
        }

        private void ApplySimulationAuthority()
        {
            // Binds lazily in case authority is applied before the lifecycle binding has run.
            if (!_bound)
                BindSceneObjects();

            // Peers that do not simulate keep their balls kinematic so received poses are not
            // fought by local physics.
            bool kinematic = !LocalPlayerSimulates();
            SetAllBallsKinematic(kinematic);
        }

        private void SetAllBallsKinematic(bool kinematic)
        {
            // Null slots from failed lookups are skipped.
            for (int i = 0; i < _ballBodies.Length; i++)
            {
                if (_ballBodies[i] != null)
                    _ballBodies[i].isKinematic = kinematic;
            }
        }

        // ========================================================================
        // Runtime
        // ========================================================================

        private void FixedUpdate()
        {
            // Does nothing until the scene objects have been bound once.
            if (!_bound)
                return;

            // A dedicated process never simulates, so its balls are forced kinematic on every
            // tick.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                SetAllBallsKinematic(true);
                return;
            }

            bool localSimulates = LocalPlayerSimulates();
            // Authority is recomputed every physics tick, so a change of turn or seat takes effect
            // even without the hook.
            SetAllBallsKinematic(!localSimulates);
            if (!localSimulates)
                return;

            // Builds a full snapshot each tick. Missing slots are sent as zero position and
            // identity rotation.
            Vector3[] positions = new Vector3[BallCount];
            Quaternion[] rotations = new Quaternion[BallCount];
            for (int i = 0; i < BallCount; i++)
            {
                positions[i] = _balls[i] ? _balls[i].position : Vector3.zero;
                rotations[i] = _balls[i] ? _balls[i].rotation : Quaternion.identity;
            }

            Vector3 cuePos = _cue ? _cue.position : Vector3.zero;
            Quaternion cueRot = _cue ? _cue.rotation : Quaternion.identity;
            // Sends the cue's own active flag so receivers can show or hide their copy of the cue.
            bool cueActive = _cue && _cue.gameObject.activeSelf;

            // A host broadcasts to its clients. A client sends to the server, which checks and
            // relays the poses.
            if (isServer)
                RpcApplyPoses(positions, rotations, cuePos, cueRot, cueActive);
            else if (NetworkClient.active)
                CmdApplyPoses(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// Unreliable channel: a lost snapshot is simply replaced by the next tick's snapshot.
        /// </summary>
        [ClientRpc(channel = Channels.Unreliable)]
        private void RpcApplyPoses(Vector3[] positions, Quaternion[] rotations,
                                   Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            // The host and the simulating client ignore broadcast poses and keep their own.
            if (isServer || LocalPlayerSimulates())
                return;

            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        [TargetRpc(channel = Channels.Unreliable)]
        private void TargetApplyPoses(NetworkConnectionToClient conn,
                                      Vector3[] positions, Quaternion[] rotations,
                                      Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            // The sender receives its own relayed poses too, and drops them here because it is the
            // simulating peer.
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

            // A host accepts client poses only while player 2 holds the turn.
            if (!dedicated && _syncedCurrentPlayer != 2)
                return;

            if (dedicated)
            {
                // On a dedicated server the poses must come from a connection in this match whose
                // seat holds the current turn.
                if (_syncedCurrentPlayer < 1 || _syncedCurrentPlayer > 2)
                    return;
                if (sender == null)
                    return;
                int senderMatch, senderSeat;
                if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out senderMatch, out senderSeat))
                    return;
                if (senderMatch != MatchIndex)
                    return;
                if (senderSeat != _syncedCurrentPlayer)
                    return;
                // Forwards the poses to every ready peer of this match, sender included. The
                // server itself applies nothing.
                foreach (var peer in NetworkServer.connections.Values)
                {
                    int peerMatch, peerSeat;
                    if (peer != null && peer.isReady && BilliardsNetworkManager.TryGetDedicatedMatch(peer.connectionId, out peerMatch, out peerSeat) && peerMatch == MatchIndex)
                        TargetApplyPoses(peer, positions, rotations, cuePos, cueRot, cueActive);
                }
                return;
            }

            // A host applies the poses only while it is not the simulating peer.
            if (!LocalPlayerSimulates())
                ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        private void ApplyAll(Vector3[] positions, Quaternion[] rotations,
                              Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            if (positions == null || rotations == null)
                return;

            // Cuts to the shortest input. For example 8 positions and 10 rotations update only
            // balls 0..7.
            int count = Mathf.Min(BallCount, Mathf.Min(positions.Length, rotations.Length));
            for (int i = 0; i < count; i++)
                ApplyBall(i, positions[i], rotations[i]);

            if (_cue != null)
            {
                // Toggles the cue's active state only when it differs, which avoids a SetActive
                // call every tick.
                if (_cue.gameObject.activeSelf != cueActive)
                    _cue.gameObject.SetActive(cueActive);
                _cue.SetPositionAndRotation(cuePos, cueRot);
            }
        }

        private void ApplyBall(int index, Vector3 pos, Quaternion rot)
        {
            if (_balls[index] == null)
                return;

            // Moves the body directly and clears its velocities, so no leftover motion carries
            // into local physics once the body stops being kinematic.
            if (_ballBodies[index] != null)
            {
                _ballBodies[index].position = pos;
                _ballBodies[index].rotation = rot;
                _ballBodies[index].linearVelocity = Vector3.zero;
                _ballBodies[index].angularVelocity = Vector3.zero;
            }
            else
            {
                // With no Rigidbody the transform is moved instead.
                _balls[index].SetPositionAndRotation(pos, rot);
            }
        }
    }
}
