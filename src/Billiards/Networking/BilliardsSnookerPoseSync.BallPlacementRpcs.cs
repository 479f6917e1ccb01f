/*
 * Relays four ball-placement events (remote reposition, kitchen start, tie and all-back) between
 * the players of a table. Commands need no authority, so any client can send them. On a dedicated
 * server, kitchen start and tie are checked against this match and forwarded by TargetRpc to the
 * other connections. Otherwise they are applied in the server process itself. The ClientRpc
 * variants return early wherever a server is active, so only pure clients apply those broadcasts.
 */
using Mirror;
using UnityEngine;

namespace Billiards.Networking
{
    public partial class BilliardsSnookerPoseSync : NetworkBehaviour
    {
        [TargetRpc]
        private void TargetRemoteReposBall(NetworkConnectionToClient conn, int ballNumber)
        {
            ApplyRemoteReposBall(ballNumber);
        }

        [ClientRpc]
        private void RpcRemoteReposBall(int ballNumber)
        {
            // On a host, NetworkServer.active is true as well, so the host skips this broadcast
            // and only pure clients apply the reposition.
            if (NetworkServer.active) return;

            ApplyRemoteReposBall(ballNumber);
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteKitchenstart(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                // Any connection may invoke this command, so a sender that fails the match check
                // is ignored and nothing is forwarded.
                if (!DedicatedSenderIsThisMatch(sender))
                    return;

                // The dedicated server does not apply the change itself; it only forwards it to
                // each connection that DedicatedOthers yields for this sender.
                foreach (NetworkConnectionToClient other in DedicatedOthers(sender))
                    TargetRemoteKitchenstart(other);
            }
            else
            {
                // Outside dedicated mode the change is applied in this process directly.
                ApplyRemoteKitchenstart();
            }
        }

        [TargetRpc]
        private void TargetRemoteKitchenstart(NetworkConnectionToClient conn)
        {
            ApplyRemoteKitchenstart();
        }

        [ClientRpc]
        private void RpcRemoteKitchenstart()
        {
            if (NetworkServer.active) return;

            ApplyRemoteKitchenstart();
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteTie(NetworkConnectionToClient sender = null)
        {
            if (BilliardsOnlineMode.IsDedicatedServer)
            {
                if (!DedicatedSenderIsThisMatch(sender))
                    return;

                foreach (NetworkConnectionToClient other in DedicatedOthers(sender))
                    TargetRemoteTie(other);
            }
            else
            {
                ApplyRemoteTie();
            }
        }

        [TargetRpc]
        private void TargetRemoteTie(NetworkConnectionToClient conn)
        {
            ApplyRemoteTie();
        }

        [ClientRpc]
        private void RpcRemoteTie()
        {
            if (NetworkServer.active) return;

            ApplyRemoteTie();
        }

        [Command(requiresAuthority = false)]
        private void CmdRemoteAllBack(NetworkConnectionToClient sender = null)
        {
            // Unlike kitchen start and tie, all-back always runs ApplyRemoteAllBack on the server,
            // with the match check only in dedicated mode.
            if (BilliardsOnlineMode.IsDedicatedServer && !DedicatedSenderIsThisMatch(sender))
                return;

            ApplyRemoteAllBack();
        }

        [ClientRpc]
        private void RpcRemoteAllBack()
        {
            if (NetworkServer.active) return;

            ApplyRemoteAllBack();
        }
    }
}
