/*
 * Runs on the client the server targets: applies the given seat, copies the synced current player,
 * refreshes simulation authority, and announces the opening turn unless a dedicated seat was
 * already locked.
 */
using Mirror;
using UnityEngine;

namespace Billiards.Networking
{
    public partial class BilliardsSnookerPoseSync : NetworkBehaviour
    {
        [TargetRpc]
        public void TargetAssignSeat(NetworkConnectionToClient conn, int seat)
        {
            // Read before ApplyAsSeat so the check below reflects the lock state from before this
            // assignment.
            bool prevLock = BilliardsOnlineMode.IsDedicatedSeatLocked;

            BilliardsOnlineMode.ApplyAsSeat(seat);
            UINavigation.currentplayer = _syncedCurrentPlayer;
            ApplySimulationAuthority();

            if (!prevLock)
            {
                SpeakOpeningTurn();
            }

            UnityEngine.Debug.Log($"[BilliardsNetSnooker] TargetAssignSeat P{seat} (myturn={UISettings.myturn} current={UINavigation.currentplayer})");
        }
    }
}
