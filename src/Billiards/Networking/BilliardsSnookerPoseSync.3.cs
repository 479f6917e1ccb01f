using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    public partial class BilliardsSnookerPoseSync : NetworkBehaviour
    {
        public int MatchIndex { get; private set; } = -1;

        private Transform[]        _balls = new Transform[22];
        private Rigidbody[]        _ballBodies = new Rigidbody[22];
        [SyncVar(hook = nameof(OnSyncedCurrentPlayerChanged))]
        private int _syncedCurrentPlayer = 1;
        [Command(requiresAuthority = false)]
        private void CmdChangeRemotePlayerLite(string initphrase, int newPlayer, int turns1,
            int turns2,
            bool redballs, bool changecolor, NetworkConnectionToClient sender = null)
        {
            RpcChangeRemotePlayerLite(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        [TargetRpc]
        private void TargetChangeRemotePlayerLite(NetworkConnectionToClient conn, string initphrase, int newPlayer,
            int turns1, int turns2, bool redballs, bool changecolor)
        {
           ApplyChangeRemotePlayerLite(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcChangeRemotePlayerLite(string initphrase, int newPlayer, int turns1, int turns2,
            bool redballs, bool changecolor)
        {
            ApplyChangeRemotePlayerLite(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        private static void ApplyChangeRemotePlayerLite(string initphrase, int newPlayer, int turns1, int turns2,
            bool redballs, bool changecolor)
        {
            Ball_Spin_Snooker.lastred = false;
            newPlayer = Mathf.Clamp(newPlayer, 1, 2);
            UINavigation.turns1 = turns1;
            UINavigation.turns2 = turns2;
            UINavigation.currentplayer = newPlayer;
            Ball_Spin_Snooker.redballs = redballs;
            Spin_Dot_Snooker.changecolor = true;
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

        public static void SendRemoteamIpocketed(int pocketedballnumber)
        {
            if (Instance == null) return;
            if (NetworkServer.active)
                Instance.RpcRemoteamIpocketed(pocketedballnumber);
            else if (NetworkClient.active)
                Instance.CmdRemoteamIpocketed(pocketedballnumber);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteamIpocketed(int n, NetworkConnectionToClient sender = null)
        {
            ApplyRemoteamIpocketed(n);
            RpcRemoteamIpocketed(n);
        }

        [TargetRpc]
        private void TargetRemoteamIpocketed(NetworkConnectionToClient conn, int n)
        {
            ApplyRemoteamIpocketed(n);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteamIpocketed(int n)
        {
            ApplyRemoteamIpocketed(n);
        }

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

        [Command(requiresAuthority = false)]
        private void CmdRemoteFlags(bool a, bool b, NetworkConnectionToClient sender = null)
        {
            ApplyRemoteFlags(a, b);
            RpcRemoteFlags(a, b);
        }

        [TargetRpc]
        private void TargetRemoteFlags(NetworkConnectionToClient conn, bool a, bool b)
        {
            ApplyRemoteFlags(a, b);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteFlags(bool a, bool b)
        {
            ApplyRemoteFlags(a, b);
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

        [Command(requiresAuthority = false)]
        private void CmdRemoteFlags2(bool a, bool b, NetworkConnectionToClient sender = null)
        {
            ApplyRemoteFlags2(a, b);
            RpcRemoteFlags2(a, b);
        }

        [TargetRpc]
        private void TargetRemoteFlags2(NetworkConnectionToClient conn, bool a, bool b)
        {
            ApplyRemoteFlags2(a, b);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteFlags2(bool a, bool b)
        {
            ApplyRemoteFlags2(a, b);
        }

        private static void ApplyRemoteFlags2(bool redballs, bool changecolor)
        {
            Ball_Spin_Snooker.redballs = redballs;
            Spin_Dot_Snooker.changecolor = true;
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

        [Command(requiresAuthority = false)]
        private void CmdRemoteFaultQuestion(int val, NetworkConnectionToClient sender = null)
        {
            RpcRemoteFaultQuestion(val);
            ApplyRemoteFaultQuestion(val);
        }

        [TargetRpc]
        private void TargetRemoteFaultQuestion(NetworkConnectionToClient conn, int val)
        {
            ApplyRemoteFaultQuestion(val);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteFaultQuestion(int val)
        {
            ApplyRemoteFaultQuestion(val);
        }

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

        [Command(requiresAuthority = false)]
        private void CmdRemoteSpeak(string phrase, NetworkConnectionToClient sender = null)
        {
            ApplyRemoteSpeak(phrase);
            RpcRemoteSpeak(phrase);
        }

        [TargetRpc]
        private void TargetRemoteSpeak(NetworkConnectionToClient conn, string phrase)
        {
            ApplyRemoteSpeak(phrase);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteSpeak(string phrase)
        {
            ApplyRemoteSpeak(phrase);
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

        [Command(requiresAuthority = false)]
        private void CmdRemoteReposBall(int ballNumber, NetworkConnectionToClient sender = null)
        {
            RpcRemoteReposBall(ballNumber);
            Ball_Control_Snooker b = FindBallByNumber(ballNumber);
            if (b != null) b.ReposBall();
        }

        [TargetRpc]
        private void TargetRemoteReposBall(NetworkConnectionToClient conn, int ballNumber)
        {
            Ball_Control_Snooker b = FindBallByNumber(ballNumber);
            if (b != null) b.ReposBall();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteReposBall(int ballNumber)
        {
            ApplyRemoteReposBall(ballNumber);
        }

        private static void ApplyRemoteReposBall(int ballNumber)
        {
            Ball_Control_Snooker b = FindBallByNumber(ballNumber);
            if (b != null) b.ReposBall();
            if (Instance != null) Instance._poseSendTimer = PoseSendInterval;
        }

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

        [Command(requiresAuthority = false)]
        private void CmdRemoteKitchenstart(NetworkConnectionToClient sender = null)
        {
            ApplyRemoteKitchenstart();
            RpcRemoteKitchenstart();
        }

        [TargetRpc]
        private void TargetRemoteKitchenstart(NetworkConnectionToClient conn)
        {
            ApplyRemoteKitchenstart();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteKitchenstart()
        {
            ApplyRemoteKitchenstart();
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

        [Command(requiresAuthority = false)]
        private void CmdRemoteTie(NetworkConnectionToClient sender = null)
        {
            ApplyRemoteTie();
            RpcRemoteTie();
        }

        [TargetRpc]
        private void TargetRemoteTie(NetworkConnectionToClient conn)
        {
            ApplyRemoteTie();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteTie()
        {
            ApplyRemoteTie();
        }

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

            Ball_Spin_Snooker.allballsin = false;
            if (Ball_Control_Snooker.pocketed != null && Ball_Control_Snooker.pocketed.Length > 16)
                Ball_Control_Snooker.pocketed[16] = false;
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

        [Command(requiresAuthority = false)]
        private void CmdRemoteAllBack()
        {
            ApplyRemoteAllBack();
            RpcRemoteAllBack();
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteAllBack()
        {
            ApplyRemoteAllBack();
        }

        private static void ApplyRemoteAllBack()
        {
            Ball_Control_Snooker cue = FindCueBall();
            if (cue != null) cue.StartCoroutine(cue.AllBack());
        }

        #endregion
    }
}
