/*
 * Gives game scripts static Send* calls for snooker rule events, together with the Apply* methods
 * that carry them out on the receiving side. Every Send* does nothing without an Instance.
 * Otherwise it calls the ClientRpc when the server is active, or the command when only a client is
 * active, and it leaves local state to the caller. Each Apply* writes static game-state fields of
 * the snooker scripts, or acts on ball components found in the scene. Also holds the match index,
 * the bound ball arrays and the synced turn that the pose code reads.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    public partial class BilliardsSnookerPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// Stays -1 until set. It is compared with the match number that BilliardsNetworkManager
        /// reports for a sender.
        /// </summary>
        public int MatchIndex { get; private set; } = -1;

        /// <summary>
        /// Index-aligned with BallNames and filled once by the binding code. An entry stays null
        /// when its object was not found.
        /// </summary>
        private Transform[]        _balls = new Transform[BallCount];
        private Rigidbody[]        _ballBodies = new Rigidbody[BallCount];
        /// <summary>
        /// Only the server writes this, through ServerSetCurrentPlayer. CmdApplyPoses reads it to
        /// decide whose poses are accepted.
        /// </summary>
        [SyncVar(hook = nameof(OnSyncedCurrentPlayerChanged))]
        private int _syncedCurrentPlayer = 1;

        /// <summary>
        /// Clears lastred, clamps the seat (0 becomes 1, 7 becomes 2), copies the turn counters and
        /// the color flags, and announces the turn. On the server it also sets the synced turn.
        /// ApplySimulationAuthority then flips kinematic at once, rather than waiting for the next
        /// FixedUpdate.
        /// </summary>
        private static void ApplyChangeRemotePlayerLite(string initphrase, int newPlayer, int turns1, int turns2,
            bool redballs, bool changecolor)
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
                cue.SpeakString(initphrase + (newPlayer == 1 ? "Your turn Player 1" : "Your turn Player 2"));

            if (Instance != null)
            {
                if (NetworkServer.active) Instance.ServerSetCurrentPlayer(newPlayer);
                Instance.ApplySimulationAuthority();
            }
        }

        #region remoteamIpocketed

        /// <summary>
        /// The caller has already applied the pocketing locally. This only informs the other side.
        /// </summary>
        public static void SendRemoteamIpocketed(int pocketedballnumber)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteamIpocketed(pocketedballnumber);
            else if (NetworkClient.active)
                Instance.CmdRemoteamIpocketed(pocketedballnumber);
        }

        /// <summary>
        /// Marks every ball with that number across all loaded scenes. Unlike FindBallByNumber, no
        /// scene filter is applied here.
        /// </summary>
        private static void ApplyRemoteamIpocketed(int pocketedballnumber)
        {
            Ball_Control_Snooker[] balls = FindObjectsOfType<Ball_Control_Snooker>();
            if (balls == null) return;
            for (int i = 0; i < balls.Length; i++)
            {
                var b = balls[i];
                if (b != null && b.mynumber == pocketedballnumber)
                    b.amIpocketed = true;
            }
        }

        #endregion

        #region remoteflags

        public static void SendRemoteFlags(bool allreds, bool tlastred)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteFlags(allreds, tlastred);
            else if (NetworkClient.active)
                Instance.CmdRemoteFlags(allreds, tlastred);
        }

        private static void ApplyRemoteFlags(bool allreds, bool tlastred)
        {
            Ball_Spin_Snooker.allredsin = allreds;
            Ball_Spin_Snooker.lastred = tlastred;
        }

        #endregion

        #region remoteflags2

        public static void SendRemoteFlags2(bool redballs, bool changecolor)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteFlags2(redballs, changecolor);
            else if (NetworkClient.active)
                Instance.CmdRemoteFlags2(redballs, changecolor);
        }

        private static void ApplyRemoteFlags2(bool redballs, bool changecolor)
        {
            Ball_Spin_Snooker.redballs = redballs;
            Spin_Dot_Snooker.changecolor = changecolor;
        }

        #endregion

        #region remotefaultquestion

        public static void SendRemoteFaultQuestion(int val)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteFaultQuestion(val);
            else if (NetworkClient.active)
                Instance.CmdRemoteFaultQuestion(val);
        }

        /// <summary>
        /// Only 1 sets the flag. 0, 2 or any other value clears it.
        /// </summary>
        private static void ApplyRemoteFaultQuestion(int val)
        {
            Ball_Control_Snooker.faultquestion = val == 1;
        }

        #endregion

        #region remotespeak

        public static void SendRemoteSpeak(string phrase)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteSpeak(phrase);
            else if (NetworkClient.active)
                Instance.CmdRemoteSpeak(phrase);
        }

        private static void ApplyRemoteSpeak(string phrase)
        {
            Ball_Control_Snooker cue = FindCueBall();
            if (cue != null) cue.SpeakString(phrase);
        }

        #endregion

        #region remoterepos

        public static void SendRemoteReposBall(int ballNumber)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteReposBall(ballNumber);
            else if (NetworkClient.active)
                Instance.CmdRemoteReposBall(ballNumber);
        }

        /// <summary>
        /// Setting the timer to the interval makes the next FixedUpdate send poses right away, if
        /// this side is simulating, so the repositioned ball shows without delay.
        /// </summary>
        private static void ApplyRemoteReposBall(int ballNumber)
        {
            Ball_Control_Snooker b = FindBallByNumber(ballNumber);
            if (b != null) b.ReposBall();
            if (Instance != null) Instance._poseSendTimer = PoseSendInterval;
        }

        /// <summary>
        /// A default Scene is invalid, so without an Instance the scene test is skipped and the
        /// first ball with that number anywhere wins. With an Instance, the search is limited to
        /// its scene, which keeps matches apart when several are loaded.
        /// </summary>
        private static Ball_Control_Snooker FindBallByNumber(int ballNumber)
        {
            Scene scn = new Scene();
            if (Instance != null) scn = Instance.gameObject.scene;
            Ball_Control_Snooker[] balls = FindObjectsOfType<Ball_Control_Snooker>();
            if (balls == null) return null;
            for (int i = 0; i < balls.Length; i++)
            {
                if (balls[i] == null) continue;
                if (balls[i].mynumber != ballNumber) continue;
                if (scn.IsValid() && balls[i].gameObject.scene != scn) continue;
                return balls[i];
            }
            return null;
        }

        #endregion

        #region remotekitchenstart

        public static void SendRemoteKitchenstart()
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteKitchenstart();
            else if (NetworkClient.active)
                Instance.CmdRemoteKitchenstart();
        }

        private static void ApplyRemoteKitchenstart()
        {
            Ball_Control_Snooker cue = FindCueBall();
            if (cue != null) cue.kitchenstart = true;
        }

        #endregion

        #region remotetie

        public static void SendRemoteTie()
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteTie();
            else if (NetworkClient.active)
                Instance.CmdRemoteTie();
        }

        /// <summary>
        /// Every ball announces the tie. It goes back to its initposition entry only when its
        /// number indexes that array, and both of its velocities are zeroed.
        /// </summary>
        private static void ApplyRemoteTie()
        {
            Ball_Control_Snooker[] balls = FindObjectsOfType<Ball_Control_Snooker>();
            if (balls == null) return;
            for (int i = 0; i < balls.Length; i++)
            {
                Ball_Control_Snooker b = balls[i];
                if (b == null) continue;
                b.SpeakString("Tied Score");
                if (UINavigation.initposition != null && b.mynumber >= 0 && b.mynumber < UINavigation.initposition.Length)
                    b.transform.position = UINavigation.initposition[b.mynumber];
                Rigidbody bodyRb = b.GetComponent<Rigidbody>();
                if (bodyRb != null)
                {
                    bodyRb.linearVelocity = Vector3.zero;
                    bodyRb.angularVelocity = Vector3.zero;
                }
            }

            // Index 21 is cleared only when the array is long enough to hold it.
            Ball_Spin_Snooker.allballsin = false;
            if (Ball_Control_Snooker.pocketed != null && Ball_Control_Snooker.pocketed.Length > 21)
                Ball_Control_Snooker.pocketed[21] = false;
        }

        #endregion

        #region remoteallback

        public static void SendRemoteAllBack()
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteAllBack();
            else if (NetworkClient.active)
                Instance.CmdRemoteAllBack();
        }

        /// <summary>
        /// The coroutine runs on the cue ball's component, so it lives as long as that object.
        /// </summary>
        private static void ApplyRemoteAllBack()
        {
            Ball_Control_Snooker cue = FindCueBall();
            if (cue != null) cue.StartCoroutine(cue.AllBack());
        }

        #endregion
    }
}
