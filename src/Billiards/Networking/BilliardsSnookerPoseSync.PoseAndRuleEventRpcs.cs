/*
 * Carries the network side of a snooker match: commands a client sends to the server, and RPCs the
 * server sends back to clients. Each rule-event command works in one of two ways. On a host it
 * applies the event to the host's own game state. On a dedicated server it first checks that the
 * sender belongs to this object's match, then relays the event by TargetRpc and never applies it
 * locally. Ball poses take the same two routes, and the receiving side drops them whenever it is
 * the one simulating. The ClientRpc variants return when NetworkServer.active, because the host
 * already holds the state it is sending.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    public partial class BilliardsSnookerPoseSync : NetworkBehaviour
    {
        /// <summary>
        /// requiresAuthority is false, so any client may call this, and Mirror fills in sender on
        /// the server. loserSeat is clamped into 1..2 before it becomes the synced turn, so 0
        /// becomes 1 and 3 becomes 2.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRestartGame(int loserSeat, NetworkConnectionToClient sender = null)
        {
            // Host path: clear the end-of-game UI flags and reload the active scene for every
            // connection. loserSeat is not used on this path.
            if (!BilliardsOnlineMode.IsDedicatedServer)
            {
                UINavigation.messagenabler = false;
                UINavigation.finished = false;
                UINavigation.gamestate = "RESTART";
                string currentSceneName = SceneManager.GetActiveScene().name;
                Debug.Log("[BilliardsNetSnooker] CmdRestartGame — ServerChangeScene " + currentSceneName);
                NetworkManager.singleton.ServerChangeScene(currentSceneName);
                return;
            }

            // Reject a sender that is not bound to this object's match, so that a client of a
            // different match cannot reload this one.
            if (sender == null || !DedicatedSenderIsThisMatch(sender))
            {
                Debug.LogWarning($"[BilliardsNetSnooker] CmdRestartGame dedicated: ignore (bad sender) match={MatchIndex}");
                return;
            }

            // The sender's match number picks which connections receive the reload below.
            if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out int restartMatch, out _))
            {
                Debug.LogWarning($"[BilliardsNetSnooker] CmdRestartGame dedicated: no match for conn={sender.connectionId}");
                return;
            }

            // Only the clients of this match are told to load the snooker scene. The server never
            // changes its own scene here, so it and every other match keep running.
            string restartSceneName = "Game_Snooker";
            int restartNotified = 0;
            foreach (NetworkConnectionToClient c in NetworkServer.connections.Values)
            {
                if (c == null || !BilliardsNetworkManager.TryGetDedicatedMatch(c.connectionId, out int peerMatch, out _) || peerMatch != restartMatch)
                    continue;
                // Marking the connection not ready first stops the server from sending it state
                // while it loads. The isReady filter in CmdApplyPoses then skips it until it
                // reports ready again.
                NetworkServer.SetClientNotReady(c);
                c.Send(new SceneMessage { sceneName = restartSceneName, sceneOperation = SceneOperation.Normal });
                restartNotified++;
            }

            // The loser breaks.
            ServerSetCurrentPlayer(Mathf.Clamp(loserSeat, 1, 2));
            // restartNotified counts only connections that resolved to the same match.
            Debug.Log($"[BilliardsNetSnooker] CmdRestartGame dedicated match={restartMatch} — SceneMessage x{restartNotified}, turn→P{_syncedCurrentPlayer} (loser breaks, server kept)");
        }

        /// <summary>
        /// Sent on the unreliable channel because a lost pose is replaced by the next one. The
        /// server and the player whose turn it is skip it, so their own physics is never
        /// overwritten.
        /// </summary>
        [ClientRpc(channel = Channels.Unreliable)]
        private void RpcApplyPoses(Vector3[] positions, Quaternion[] rotations, Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            if (isServer || LocalPlayerSimulates())
                return;
            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// Used by the dedicated relay, which also sends poses back to the sender. The sender drops
        /// them here because it is the one simulating.
        /// </summary>
        [TargetRpc(channel = Channels.Unreliable)]
        private void TargetApplyPoses(NetworkConnectionToClient conn, Vector3[] positions, Quaternion[] rotations, Vector3 cuePos, Quaternion cueRot, bool cueActive)
        {
            if (LocalPlayerSimulates())
                return;
            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// The host acts as a relay only for the client's poses.
        /// </summary>
        [Command(requiresAuthority = false, channel = Channels.Unreliable)]
        private void CmdApplyPoses(Vector3[] positions, Quaternion[] rotations, Vector3 cuePos, Quaternion cueRot,
            bool cueActive, NetworkConnectionToClient sender = null)
        {
            bool dedicated = BilliardsOnlineMode.IsDedicatedServer;
            // On a host, poses are accepted only while the synced turn is seat 2. During seat 1's
            // turn they are dropped.
            if (!dedicated && _syncedCurrentPlayer != 2)
                return;

            if (dedicated)
            {
                // Dedicated checks, in order: the turn is 1 or 2, the sender is known, the sender
                // is in this match, and the sender's seat holds the turn. For example, seat 1
                // sending while the turn is 2 is ignored.
                if (_syncedCurrentPlayer is < 1 or > 2)
                    return;
                if (sender == null)
                    return;
                if (!BilliardsNetworkManager.TryGetDedicatedMatch(sender.connectionId, out int senderMatch, out int senderSeat))
                    return;
                if (senderMatch != MatchIndex)
                    return;
                if (senderSeat != _syncedCurrentPlayer)
                    return;
                // Forward to every ready connection of this match, the sender included. A
                // connection reloading after a restart is not ready and is skipped.
                foreach (NetworkConnectionToClient c in NetworkServer.connections.Values)
                {
                    if (c == null || !c.isReady || !BilliardsNetworkManager.TryGetDedicatedMatch(c.connectionId, out int peerMatch, out _) || peerMatch != MatchIndex)
                        continue;
                    TargetApplyPoses(c, positions, rotations, cuePos, cueRot, cueActive);
                }
                return;
            }

            // Host: place the host's own balls from the client's poses.
            ApplyAll(positions, rotations, cuePos, cueRot, cueActive);
        }

        /// <summary>
        /// Turn handoff. On a dedicated server it is relayed to the connections DedicatedOthers
        /// returns for the sender. On a host it is applied to the host's own state.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdChangeRemotePlayer(
            string initphrase,
            int newPlayer,
            int turns1,
            int turns2,
            bool redballs,
            bool changecolor,
            NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetChangeRemotePlayer(c, initphrase, newPlayer, turns1, turns2, redballs, changecolor);
                return;
            }

            ApplyChangeRemotePlayer(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        /// <summary>
        /// The dedicated server's relay target. It applies the turn change with no further checks.
        /// </summary>
        [TargetRpc]
        private void TargetChangeRemotePlayer(
            NetworkConnectionToClient conn,
            string initphrase,
            int newPlayer,
            int turns1,
            int turns2,
            bool redballs,
            bool changecolor)
        {
            ApplyChangeRemotePlayer(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        /// <summary>
        /// includeOwner is false. The host returns early because these values were read from its
        /// own state when it sent them.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        private void RpcChangeRemotePlayer(
            string initphrase,
            int newPlayer,
            int turns1,
            int turns2,
            bool redballs,
            bool changecolor)
        {
            if (NetworkServer.active)
                return;
            ApplyChangeRemotePlayer(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        /// <summary>
        /// Uses the same routing as CmdChangeRemotePlayer, but ends in the Lite apply.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdChangeRemotePlayerLite(
            string initphrase,
            int newPlayer,
            int turns1,
            int turns2,
            bool redballs,
            bool changecolor,
            NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetChangeRemotePlayerLite(c, initphrase, newPlayer, turns1, turns2, redballs, changecolor);
                return;
            }

            ApplyChangeRemotePlayerLite(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        [TargetRpc]
        private void TargetChangeRemotePlayerLite(
            NetworkConnectionToClient conn,
            string initphrase,
            int newPlayer,
            int turns1,
            int turns2,
            bool redballs,
            bool changecolor)
        {
            ApplyChangeRemotePlayerLite(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcChangeRemotePlayerLite(
            string initphrase,
            int newPlayer,
            int turns1,
            int turns2,
            bool redballs,
            bool changecolor)
        {
            if (NetworkServer.active)
                return;
            ApplyChangeRemotePlayerLite(initphrase, newPlayer, turns1, turns2, redballs, changecolor);
        }

        /// <summary>
        /// A ball-pocketed event. The same relay-or-apply pattern repeats for every rule event
        /// below.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoteamIpocketed(int n, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteamIpocketed(c, n);
                return;
            }

            ApplyRemoteamIpocketed(n);
        }

        [TargetRpc]
        private void TargetRemoteamIpocketed(NetworkConnectionToClient conn, int n)
        {
            ApplyRemoteamIpocketed(n);
        }

        /// <summary>
        /// The host skips this because the event started on the host.
        /// </summary>
        [ClientRpc(includeOwner = false)]
        private void RpcRemoteamIpocketed(int n)
        {
            if (NetworkServer.active)
                return;
            ApplyRemoteamIpocketed(n);
        }

        /// <summary>
        /// Carries the allredsin and lastred flags to the peer.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoteFlags(bool allreds, bool tlastred, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteFlags(c, allreds, tlastred);
                return;
            }

            ApplyRemoteFlags(allreds, tlastred);
        }

        [TargetRpc]
        private void TargetRemoteFlags(NetworkConnectionToClient conn, bool allreds, bool tlastred)
        {
            ApplyRemoteFlags(allreds, tlastred);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteFlags(bool allreds, bool tlastred)
        {
            if (NetworkServer.active)
                return;
            ApplyRemoteFlags(allreds, tlastred);
        }

        /// <summary>
        /// Carries the redballs and changecolor flags to the peer.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoteFlags2(bool redballs, bool changecolor, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteFlags2(c, redballs, changecolor);
                return;
            }

            ApplyRemoteFlags2(redballs, changecolor);
        }

        [TargetRpc]
        private void TargetRemoteFlags2(NetworkConnectionToClient conn, bool redballs, bool changecolor)
        {
            ApplyRemoteFlags2(redballs, changecolor);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteFlags2(bool redballs, bool changecolor)
        {
            if (NetworkServer.active)
                return;
            ApplyRemoteFlags2(redballs, changecolor);
        }

        /// <summary>
        /// val reaches ApplyRemoteFaultQuestion, where only 1 sets the fault flag.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoteFaultQuestion(int val, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteFaultQuestion(c, val);
                return;
            }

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
            if (NetworkServer.active)
                return;
            ApplyRemoteFaultQuestion(val);
        }

        /// <summary>
        /// Relays a spoken phrase so that the peer's cue ball says it too.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoteSpeak(string phrase, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteSpeak(c, phrase);
                return;
            }

            ApplyRemoteSpeak(phrase);
        }

        [TargetRpc]
        private void TargetRemoteSpeak(NetworkConnectionToClient conn, string phrase)
        {
            ApplyRemoteSpeak(phrase);
        }

        [ClientRpc(includeOwner = false)]
        private void RpcRemoteSpeak(string phrase)
        {
            if (NetworkServer.active)
                return;
            ApplyRemoteSpeak(phrase);
        }

        /// <summary>
        /// Reposition request for one ball by number. On a host it is applied directly, which also
        /// forces an early pose send.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRemoteReposBall(int ballNumber, NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;
                foreach (NetworkConnectionToClient c in DedicatedOthers(sender))
                    TargetRemoteReposBall(c, ballNumber);
                return;
            }

            ApplyRemoteReposBall(ballNumber);
        }
    }
}
