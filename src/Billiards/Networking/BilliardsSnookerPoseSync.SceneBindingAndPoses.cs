/*
 * Binds the table's balls and cue, decides which side runs ball physics, and streams poses while
 * it is that side's turn. It also holds the remaining rule-event relays, restart and turn handoff.
 * Objects are bound once. Each fixed step then pins kinematic to the inverse of
 * LocalPlayerSimulates, and the simulating side sends all poses every PoseSendInterval. The
 * receiving side writes them with ApplyAll. A turn change updates UINavigation.currentplayer,
 * which LocalPlayerSimulates compares with UISettings.myturn, so physics authority moves to the
 * new player.
 */
using Mirror;
using UnityEngine;

namespace Billiards.Networking
{
    public partial class BilliardsSnookerPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// These pairs take no sender check. The command goes straight to the matching ClientRpc.
        /// </summary>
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
            UserCode_RpcHideYou();
        }

        [ClientRpc(includeOwner = false)]
        void RpcHideYouNow()
        {
            UserCode_RpcHideYouNow();
        }

        [ClientRpc(includeOwner = false)]
        void RpcShowYou()
        {
            UserCode_RpcShowYou();
        }

        /// <summary>
        /// Host: broadcast to clients. Client: send a command, passing null so that Mirror supplies
        /// the sender on the server.
        /// </summary>
        public static void SendRemotePocketed(int pocketedballnumber)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
            {
                Instance.RpcRemotePocketed(pocketedballnumber);
                return;
            }
            if (NetworkClient.active)
                Instance.CmdRemotePocketed(pocketedballnumber, null);
        }

        [Command(requiresAuthority = false)]
        void CmdRemotePocketed(int n, NetworkConnectionToClient sender = null)
        {
            UserCode_CmdRemotePocketed__Int32__NetworkConnectionToClient(n, sender);
        }

        [TargetRpc]
        void TargetRemotePocketed(NetworkConnectionToClient conn, int n)
        {
            ApplyRemotePocketed(n);
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemotePocketed(int n)
        {
            UserCode_RpcRemotePocketed__Int32(n);
        }

        /// <summary>
        /// Out-of-range numbers are ignored. With 22 entries, for example, 22 and -1 both return
        /// without writing.
        /// </summary>
        static void ApplyRemotePocketed(int pocketedballnumber)
        {
            if (Ball_Control_Snooker.pocketed == null ||
                pocketedballnumber < 0 ||
                pocketedballnumber >= Ball_Control_Snooker.pocketed.Length)
                return;
            Ball_Control_Snooker.pocketed[pocketedballnumber] = true;
        }

        public static void SendRemoteRespotwhite()
        {
            if (Instance == null) return;
            Debug.Log("[BilliardsNetSnooker] SendRemoteRespotwhite");
            if (NetworkServer.active)
            {
                Instance.RpcRemoteRespotwhite();
                return;
            }
            if (NetworkClient.active)
                Instance.CmdRemoteRespotwhite(null);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteRespotwhite(NetworkConnectionToClient sender = null)
        {
            UserCode_CmdRemoteRespotwhite__NetworkConnectionToClient(sender);
        }

        [TargetRpc]
        void TargetRemoteRespotwhite(NetworkConnectionToClient conn)
        {
            ApplyRemoteRespotwhite();
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemoteRespotwhite()
        {
            UserCode_RpcRemoteRespotwhite();
        }

        static void ApplyRemoteRespotwhite()
        {
            DoApplyRemoteRespotwhite();
        }

        /// <summary>
        /// Finds the cue ball (number 0), starts its respot coroutine, and clears pocketed[0] so
        /// the cue ball no longer counts as pocketed.
        /// </summary>
        static void DoApplyRemoteRespotwhite()
        {
            Ball_Control_Snooker cue = FindCueBall();
            if (cue == null)
            {
                Debug.LogWarning("[BilliardsNetSnooker] RemoteRespotwhite: cue ball (mynumber==0) not found");
                return;
            }
            cue.StartCoroutine(cue.Respotwhite());
            if (Ball_Control_Snooker.pocketed != null && Ball_Control_Snooker.pocketed.Length > 0)
            {
                Ball_Control_Snooker.pocketed[0] = false;
            }
            Debug.Log("[BilliardsNetSnooker] RemoteRespotwhite applied (immediate, 2018-identical)");
        }

        public static void SendRemoteWhiteGrab()
        {
            if (Instance == null) return;
            Debug.Log("[BilliardsNetSnooker] SendRemoteWhiteGrab");
            if (NetworkServer.active)
            {
                Instance.RpcRemoteWhiteGrab();
                return;
            }
            if (NetworkClient.active)
                Instance.CmdRemoteWhiteGrab(null);
        }

        [Command(requiresAuthority = false)]
        void CmdRemoteWhiteGrab(NetworkConnectionToClient sender = null)
        {
            UserCode_CmdRemoteWhiteGrab__NetworkConnectionToClient(sender);
        }

        [TargetRpc]
        void TargetRemoteWhiteGrab(NetworkConnectionToClient conn)
        {
            ApplyRemoteWhiteGrab();
        }

        [ClientRpc(includeOwner = false)]
        void RpcRemoteWhiteGrab()
        {
            UserCode_RpcRemoteWhiteGrab();
        }

        static void ApplyRemoteWhiteGrab()
        {
            DoApplyRemoteWhiteGrab();
        }

        /// <summary>
        /// A remote grab ends the cue ball's kitchen start and marks the white as grabbed for the
        /// camera.
        /// </summary>
        static void DoApplyRemoteWhiteGrab()
        {
            Ball_Control_Snooker cue = FindCueBall();
            if (cue != null)
            {
                cue.kitchenstart = false;
            }
            CameraControl.whitegrabbed = true;
            Debug.Log("[BilliardsNetSnooker] RemoteWhiteGrab applied (immediate, 2018-identical)");
        }

        /// <summary>
        /// Any player value other than 1 is announced as Player 2.
        /// </summary>
        static void SpeakOpeningTurn()
        {
            Ball_Control_Snooker cue = FindCueBall();
            if (cue == null)
                return;
            if (UINavigation.currentplayer == 1)
                cue.SpeakString("Your turn Player 1");
            else
                cue.SpeakString("Your turn Player 2");
        }

        /// <summary>
        /// The cue ball is the ball numbered 0, searched within Instance's scene when there is one.
        /// </summary>
        static Ball_Control_Snooker FindCueBall()
        {
            return FindBallByNumber(0);
        }

        // ------------------------------------------------------------------
        // RESTART (ServerChangeScene on host).
        // ------------------------------------------------------------------
        public static void SendRestartGame()
        {
            // The loser is seat 2 when the winner equals player1, otherwise seat 1. A host reloads
            // the active scene for everyone, and the seat is not used there. A client asks the
            // server, passing the loser. With no network, the level reloads locally.
            Debug.Log("[BilliardsNetSnooker] SendRestartGame");
            UINavigation.messagenabler = false;
            UINavigation.finished = false;
            UINavigation.gamestate = "RESTART";
            int loserSeat = UINavigation.winner == UISettings.player1 ? 2 : 1;
            if (NetworkServer.active)
            {
                string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
                Debug.Log("[BilliardsNetSnooker] RestartGame — ServerChangeScene " + scene);
                NetworkManager.singleton.ServerChangeScene(scene);
                return;
            }
            if (NetworkClient.active && Instance != null)
            {
                Instance.CmdRestartGame(loserSeat, null);
                return;
            }
            Debug.LogWarning("[BilliardsNetSnooker] SendRestartGame: no network — local LoadLevel");
            Application.LoadLevel(Application.loadedLevelName);
        }

        /// <summary>
        /// Runs only once. _bound is set even when some objects are missing, so those entries stay
        /// null and are never searched again.
        /// </summary>
        void BindSceneObjects()
        {
            if (_bound) return;

            // A dedicated server can hold several match scenes with the same object names, so it
            // searches only this object's scene. Everywhere else, GameObject.Find searches
            // globally.
            if (NetworkServer.active && BilliardsOnlineMode.IsDedicatedServer)
            {
                BindSceneObjectsInScene(gameObject.scene);
            }
            else
            {
                BindSceneObjectsGlobalFind();
            }

            _bound = true;
        }

        void BindSceneObjectsGlobalFind()
        {
            for (int i = 0; i < BallCount; i++)
            {
                GameObject go = GameObject.Find(BallNames[i]);
                if (go == null)
                {
                    Debug.LogWarning("[BilliardsNetSnooker] PoseSync missing '" + BallNames[i] + "'.");
                    continue;
                }
                _balls[i] = go.transform;
                _ballBodies[i] = go.GetComponent<Rigidbody>();
            }

            GameObject cueGo = GameObject.Find(CueName);
            if (cueGo != null) _cue = cueGo.transform;
            else Debug.LogWarning("[BilliardsNetSnooker] PoseSync missing 'CueStick'.");
        }

        void BindSceneObjectsInScene(UnityEngine.SceneManagement.Scene scene)
        {
            if (!scene.IsValid())
            {
                Debug.LogWarning("[BilliardsNetSnooker] BindSceneObjectsInScene: invalid scene (match=" + MatchIndex + ")");
                return;
            }

            for (int i = 0; i < BallCount; i++)
            {
                GameObject go = FindInScene(scene, BallNames[i]);
                if (go == null)
                {
                    Debug.LogWarning("[BilliardsNetSnooker] PoseSync match=" + MatchIndex +
                        " missing '" + BallNames[i] + "' in scene.");
                    continue;
                }
                _balls[i] = go.transform;
                _ballBodies[i] = go.GetComponent<Rigidbody>();
            }

            GameObject cueGo = FindInScene(scene, CueName);
            if (cueGo != null)
            {
                _cue = cueGo.transform;
            }
            else
            {
                Debug.LogWarning("[BilliardsNetSnooker] PoseSync match=" + MatchIndex +
                    " missing '" + CueName + "' in scene.");
            }
        }

        /// <summary>
        /// Searches depth-first. A root is checked before its children, and the first object with
        /// the name wins, so duplicate names resolve to the earliest in root order.
        /// </summary>
        static GameObject FindInScene(UnityEngine.SceneManagement.Scene scene, string objectName)
        {
            GameObject[] roots = scene.GetRootGameObjects();
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null) continue;
                if (roots[i].name == objectName)
                    return roots[i];
                var child = FindChildRecursive(roots[i].transform, objectName);
                if (child != null)
                    return child.gameObject;
            }
            return null;
        }

        static Transform FindChildRecursive(Transform parent, string objectName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform c = parent.GetChild(i);
                if (c.name == objectName) return c;
                var deep = FindChildRecursive(c, objectName);
                if (deep != null) return deep;
            }
            return null;
        }

        /// <summary>
        /// Never on a dedicated server, and never without local human control. Never when connected
        /// to a dedicated server without a locked seat. Otherwise true only when UISettings.myturn
        /// equals UINavigation.currentplayer; for example, myturn 2 with currentplayer 2 gives
        /// true.
        /// </summary>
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

        public bool LocalPlayerMayControl()
        {
            return LocalPlayerSimulates();
        }

        /// <summary>
        /// Ensures scene balls are bound, then applies kinematic
        /// for local authority. Does not touch cue baton or poolstate.
        /// </summary>
        void ApplySimulationAuthority()
        {
            if (!_bound)
                BindSceneObjects();
            // Balls are kinematic exactly when this side is not simulating.
            SetAllBallsKinematic(!LocalPlayerSimulates());
        }

        /// <summary>
        /// Entries whose Rigidbody was not found are skipped.
        /// </summary>
        void SetAllBallsKinematic(bool kinematic)
        {
            for (int i = 0; i < _ballBodies.Length; i++)
            {
                if (_ballBodies[i] != null)
                    _ballBodies[i].isKinematic = kinematic;
            }
        }

        // ------------------------------------------------------------------
        // FixedUpdate: wait for bind, pin kinematic = !myTurn, send poses when my turn
        // ------------------------------------------------------------------
        void FixedUpdate()
        {
            // Nothing runs until binding has filled the arrays.
            if (!_bound)
                return;

            // The dedicated server only relays poses, so it keeps every ball kinematic.
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                SetAllBallsKinematic(true);
                return;
            }

            bool mine = LocalPlayerSimulates();
            SetAllBallsKinematic(!mine);

            if (!mine)
                return;

            // For example, with a fixed step of 0.02 s and an interval of 0.05 s, the timer
            // reaches 0.06 on the third step, poses are sent, and it resets to 0, so the leftover
            // time is dropped.
            _poseSendTimer += Time.fixedDeltaTime;
            if (_poseSendTimer < PoseSendInterval)
                return;
            _poseSendTimer = 0f;

            Vector3[] positions = new Vector3[BallCount];
            Quaternion[] rotations = new Quaternion[BallCount];

            // Created lazily on the first send, then overwritten with each batch sent.
            if (_lastSentPos == null)
                _lastSentPos = new Vector3[BallCount];

            for (int i = 0; i < BallCount; i++)
            {
                // A missing ball sends zero and identity, so the arrays stay BallCount long and
                // aligned by index.
                positions[i] = _balls[i] ? _balls[i].position : Vector3.zero;
                rotations[i] = _balls[i] ? _balls[i].rotation : Quaternion.identity;
                _lastSentPos[i] = positions[i];
            }

            Vector3 cuePos = _cue ? _cue.position : Vector3.zero;
            Quaternion cueRot = _cue ? _cue.rotation : Quaternion.identity;
            bool cueActive = _cue && _cue.gameObject.activeSelf;

            // The host broadcasts to clients. A client sends to the server, which accepts or
            // relays by the rules in CmdApplyPoses.
            if (isServer)
                RpcApplyPoses(positions, rotations, cuePos, cueRot, cueActive);
            else if (NetworkClient.active)
                CmdApplyPoses(positions, rotations, cuePos, cueRot, cueActive, null);
        }

        // ------------------------------------------------------------------
        // Local apply — body position/velocity only; kinematic is NEVER written here.
        // ------------------------------------------------------------------
        void ApplyAll(Vector3[] positions, Quaternion[] rotations,
            Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            // Null arrays are ignored. If fewer entries than BallCount arrive, only that many
            // balls are placed.
            if (positions == null || rotations == null)
                return;
            int count = Mathf.Min(BallCount, Mathf.Min(positions.Length, rotations.Length));
            for (int i = 0; i < count; i++)
            {
                ApplyBall(i, positions[i], rotations[i]);
            }

            if (_cue != null)
            {
                // SetActive is called only when the state differs.
                if (_cue.gameObject.activeSelf != cueActive)
                    _cue.gameObject.SetActive(cueActive);
                _cue.SetPositionAndRotation(cuePos, cueRot);
            }
        }

        void ApplyBall(int index, Vector3 pos, Quaternion rot)
        {
            if (_balls[index] == null) return;
            // The position is written through the Rigidbody, and both velocities are cleared, so
            // that a body carries no motion between pose updates. The transform is used only when
            // there is no body.
            if (_ballBodies[index] != null)
            {
                _ballBodies[index].position = pos;
                _ballBodies[index].rotation = rot;
                _ballBodies[index].linearVelocity = Vector3.zero;
                _ballBodies[index].angularVelocity = Vector3.zero;
                return;
            }
            _balls[index].SetPositionAndRotation(pos, rot);
        }

        // ------------------------------------------------------------------
        // Turn handoff
        // ------------------------------------------------------------------
        public static void SendChangeRemotePlayer(string initphrase)
        {
            // Takes a snapshot of the local turn state after the caller has changed it. The seat
            // is clamped into 1..2 before sending.
            if (Instance == null)
                return;
            int p = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            int turns1 = UINavigation.turns1;
            int turns2 = UINavigation.turns2;
            bool redballs = Ball_Spin_Snooker.redballs;
            bool changecolor = Spin_Dot_Snooker.changecolor;
            if (NetworkServer.active)
            {
                Instance.RpcChangeRemotePlayer(
                    initphrase, p, turns1, turns2, redballs, changecolor);
            }
            else if (NetworkClient.active)
                Instance.CmdChangeRemotePlayer(
                    initphrase, p, turns1, turns2, redballs, changecolor, null);
        }

        /// <summary>
        /// Identical in effect to the Lite apply: it resets lastred, applies the clamped turn and
        /// flags, announces the turn, and updates authority right away.
        /// </summary>
        static void ApplyChangeRemotePlayer(string initphrase, int newPlayer,
            int turns1, int turns2, bool redballs, bool changecolor)
        {
            Ball_Spin_Snooker.lastred = false;
            newPlayer = Mathf.Clamp(newPlayer, 1, 2);
            UINavigation.turns1 = turns1;
            UINavigation.turns2 = turns2;
            UINavigation.currentplayer = newPlayer;
            Ball_Spin_Snooker.redballs = redballs;
            Spin_Dot_Snooker.changecolor = changecolor;
            Ball_Control_Snooker cue = FindCueBall();
            if (cue != null)
            {
                cue.SpeakString(initphrase +
                    (newPlayer == 1 ? "Your turn Player 1" : "Your turn Player 2"));
            }
            if (Instance != null)
            {
                if (NetworkServer.active)
                    Instance.ServerSetCurrentPlayer(newPlayer);
                Instance.ApplySimulationAuthority();
            }
        }

        /// <summary>
        /// Takes the same snapshot as SendChangeRemotePlayer, but routes it through the Lite
        /// command and RPCs.
        /// </summary>
        public static void SendChangeRemotePlayerLite(string initphrase)
        {
            if (Instance == null)
                return;
            int p = Mathf.Clamp(UINavigation.currentplayer, 1, 2);
            int turns1 = UINavigation.turns1;
            int turns2 = UINavigation.turns2;
            bool redballs = Ball_Spin_Snooker.redballs;
            bool changecolor = Spin_Dot_Snooker.changecolor;
            if (NetworkServer.active)
            {
                Instance.RpcChangeRemotePlayerLite(
                    initphrase, p, turns1, turns2, redballs, changecolor);
            }
            else if (NetworkClient.active)
                Instance.CmdChangeRemotePlayerLite(
                    initphrase, p, turns1, turns2, redballs, changecolor, null);
        }
    }
}
