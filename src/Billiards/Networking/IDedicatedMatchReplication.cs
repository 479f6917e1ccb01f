using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    /// <summary>
    /// Per-game replication on a dedicated server (one of the five *Replication components, picked by
    /// BilliardsDedicatedGames); BilliardsNetworkManager drives each match table through it.
    /// </summary>
    public interface IDedicatedMatchReplication
    {
        /// <summary>Spawns the match's PoseSync object into its table scene; null if that fails.</summary>
        GameObject SpawnDedicatedMatch(int matchIndex, Scene scene);

        bool IsDedicatedMatchReady(int matchIndex);

        /// <summary>Gives the connection seat 1 or 2 of the match; false if it could not.</summary>
        bool TryAssignDedicatedSeat(NetworkConnectionToClient conn, int matchIndex, int seat);

        void DestroyDedicatedMatch(int matchIndex);
    }
}
