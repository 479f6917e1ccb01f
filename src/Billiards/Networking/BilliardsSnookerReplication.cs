/*
 * Creates, tracks and despawns the server's pose-sync network objects, each loaded from a
 * Resources prefab. A non-dedicated server gets a single object, guarded by syncGo. A dedicated
 * server gets one object per match index, kept in a dictionary. Each of those is configured with
 * its match index, moved into the match scene, and then spawned. Readiness checks and seat
 * assignment look the object up through BilliardsSnookerPoseSync.ForMatch. OnDestroy despawns
 * everything still held while the server is active.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    public class BilliardsSnookerReplication : MonoBehaviour, IDedicatedMatchReplication
    {
        /// <summary>
        /// Load path relative to a Resources folder; it is also the default name given to each
        /// instance.
        /// </summary>
        private const string PrefabResource = "BilliardsSnookerPoseSync";

        private GameObject syncGo;
        /// <summary>
        /// A stored value can compare equal to null once Unity has destroyed the object, so lookups
        /// check for that as well as for a missing key.
        /// </summary>
        private readonly Dictionary<int, GameObject> _dedicatedSyncByMatch = new Dictionary<int, GameObject>();

        public void ResetSpawnState()
        {
            // Only references are dropped and no network object is destroyed, so a later spawn
            // call creates fresh instances.
            syncGo = null;
            _dedicatedSyncByMatch.Clear();
        }

        public void SpawnOnServer()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[BilliardsNetSnooker] SpawnOnServer called but server is not active.");
                return;
            }

            // A dedicated server spawns one object per match through SpawnDedicatedMatch instead
            // of this single shared one.
            if (BilliardsNetworkBootstrap.RunningAsDedicatedServer) return;

            SpawnSingleForActiveScene();
        }

        private void SpawnSingleForActiveScene()
        {
            // Keeps at most one instance until ResetSpawnState or OnDestroy clears the reference.
            if (syncGo != null) return;

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null) return;

            syncGo = go;
            NetworkServer.Spawn(syncGo);
            Debug.Log("[BilliardsNetSnooker] Spawned BilliardsSnookerPoseSync on server.");
        }

        public GameObject SpawnDedicatedMatch(int matchIndex, Scene scene)
        {
            if (!NetworkServer.active) return null;
            if (!scene.IsValid() || !scene.isLoaded)
            {
                Debug.LogError($"[BilliardsNetSnooker] SpawnDedicatedMatch: scene invalid for match={matchIndex}");
                return null;
            }

            // A repeated call for the same index returns the live object; a destroyed entry falls
            // through and is overwritten further down.
            if (_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject existing) && existing != null)
                return existing;

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null) return null;

            go.name = $"BilliardsSnookerPoseSync_M{matchIndex}";

            BilliardsSnookerPoseSync sync = go.GetComponent<BilliardsSnookerPoseSync>();
            // The match index is set before NetworkServer.Spawn, so the object is tied to its
            // match before it goes live on the network.
            if (sync != null)
                sync.ServerConfigureMatchIndex(matchIndex);

            // SceneManager.MoveGameObjectToScene only accepts root objects, so the object is
            // detached first while keeping its world position.
            if (go.transform.parent != null)
                go.transform.SetParent(null, true);

            SceneManager.MoveGameObjectToScene(go, scene);
            NetworkServer.Spawn(go);
            _dedicatedSyncByMatch[matchIndex] = go;
            Debug.Log($"[BilliardsNetSnooker] Spawned BilliardsSnookerPoseSync match={matchIndex} in scene '{scene.name}'");
            return go;
        }

        public void DestroyDedicatedMatch(int matchIndex)
        {
            if (!_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject go)) return;
            // The entry is removed even when the object is already gone or the server has stopped,
            // so a later spawn for this index starts fresh.
            _dedicatedSyncByMatch.Remove(matchIndex);
            if (go != null && NetworkServer.active)
                NetworkServer.Destroy(go);
        }

        public bool IsDedicatedMatchReady(int matchIndex)
        {
            // Readiness comes from ForMatch, not from this class's dictionary.
            return BilliardsSnookerPoseSync.ForMatch(matchIndex) != null;
        }

        public bool TryAssignDedicatedSeat(NetworkConnectionToClient conn, int matchIndex, int seat)
        {
            BilliardsSnookerPoseSync sync = BilliardsSnookerPoseSync.ForMatch(matchIndex);
            // Returns false when no sync exists yet for the match, so the seat is not sent.
            if (sync == null) return false;
            sync.TargetAssignSeat(conn, seat);
            return true;
        }

        private static GameObject InstantiatePoseSyncPrefab()
        {
            GameObject prefab = Resources.Load<GameObject>(PrefabResource);
            if (prefab == null)
            {
                Debug.LogError($"[BilliardsNetSnooker] Missing Resources/{PrefabResource} prefab.");
                return null;
            }

            // Mirror clients can only spawn copies of a prefab that is registered, and this runs
            // on every instantiation.
            NetworkClient.RegisterPrefab(prefab);

            GameObject go = Object.Instantiate(prefab);
            // Replaces Unity's "(Clone)" suffix; the dedicated path later renames the instance
            // again with its match index.
            go.name = PrefabResource;
            // Guarantees the component that later lookups and calls rely on, even if the prefab
            // lacks it.
            if (go.GetComponent<BilliardsSnookerPoseSync>() == null)
                go.AddComponent<BilliardsSnookerPoseSync>();
            return go;
        }

        private void OnDestroy()
        {
            // With no active server, NetworkServer.Destroy is not attempted and the references
            // stay as they are.
            if (!NetworkServer.active) return;
            if (syncGo != null)
            {
                NetworkServer.Destroy(syncGo);
                syncGo = null;
            }
            foreach (KeyValuePair<int, GameObject> kv in _dedicatedSyncByMatch)
            {
                if (kv.Value != null)
                    NetworkServer.Destroy(kv.Value);
            }
            _dedicatedSyncByMatch.Clear();
        }
    }
}
