/*
 * Creates and spawns the networked pose sync object loaded from Resources. When hosting it makes
 * one instance for the active scene; on a dedicated server it makes one instance per match index,
 * each moved into that match's scene before spawning. Dedicated instances are kept in a dictionary
 * keyed by match index, so repeat spawn calls return the existing object and destroy calls can
 * despawn it. Readiness checks and seat assignment find the match through
 * BilliardsStraightPoseSync.ForMatch instead. When the component is destroyed on an active server,
 * every tracked object is despawned.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    /// <summary>
    /// Spawns the networked pose sync object: a single one in host mode, and one per match
    /// (moved into that match's scene) on a dedicated server.
    /// </summary>
    public class BilliardsStraightReplication : MonoBehaviour, IDedicatedMatchReplication
    {
        private const string PrefabResource = "BilliardsStraightPoseSync";

        /// <summary>
        /// Host-mode instance; while it is non-null, SpawnSingleForActiveScene does nothing, so at
        /// most one is spawned.
        /// </summary>
        private GameObject _syncGo;
        /// <summary>
        /// An entry whose object was destroyed elsewhere compares equal to null and is replaced on
        /// the next spawn for that match.
        /// </summary>
        private readonly Dictionary<int, GameObject> _dedicatedSyncByMatch =
            new Dictionary<int, GameObject>();

        /// <summary>
        /// Forgets tracked objects without despawning them, so later spawn calls create fresh
        /// instances.
        /// </summary>
        public void ResetSpawnState()
        {
            _syncGo = null;
            _dedicatedSyncByMatch.Clear();
        }

        public void SpawnOnServer()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[BilliardsNetStraight] SpawnOnServer called but server is not active.");
                return;
            }
            // Dedicated servers spawn per match through SpawnDedicatedMatch instead.
            if (BilliardsNetworkBootstrap.RunningAsDedicatedServer)
                return;

            SpawnSingleForActiveScene();
        }

        private void SpawnSingleForActiveScene()
        {
            if (_syncGo != null)
                return;

            var go = InstantiatePoseSyncPrefab();
            if (go == null)
                return;

            _syncGo = go;
            NetworkServer.Spawn(_syncGo);
            Debug.Log("[BilliardsNetStraight] Spawned BilliardsStraightPoseSync on server.");
        }

        public GameObject SpawnDedicatedMatch(int matchIndex, Scene scene)
        {
            if (!NetworkServer.active)
                return null;
            if (!scene.IsValid() || !scene.isLoaded)
            {
                Debug.LogError($"[BilliardsNetStraight] SpawnDedicatedMatch: scene invalid for match={matchIndex}");
                return null;
            }
            // A stale entry whose object is gone falls through here and is overwritten after the
            // new spawn.
            if (_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject existing) && existing != null)
                return existing;

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null)
                return null;
            go.name = $"BilliardsStraightPoseSync_M{matchIndex}";
            BilliardsStraightPoseSync sync = go.GetComponent<BilliardsStraightPoseSync>();
            // The match index is set before Spawn, while the object is still server-local.
            if (sync != null)
                sync.ServerConfigureMatchIndex(matchIndex);
            // MoveGameObjectToScene only accepts root objects, so any parent is detached first,
            // keeping world position.
            if (go.transform.parent != null)
                go.transform.SetParent(null, true);
            SceneManager.MoveGameObjectToScene(go, scene);
            NetworkServer.Spawn(go);
            _dedicatedSyncByMatch[matchIndex] = go;
            Debug.Log($"[BilliardsNetStraight] Spawned BilliardsStraightPoseSync match={matchIndex} in scene '{scene.name}'");
            return go;
        }

        public void DestroyDedicatedMatch(int matchIndex)
        {
            // The entry is removed even when the server is inactive or the object is already gone,
            // so a later spawn creates a new one.
            if (_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject existing))
            {
                _dedicatedSyncByMatch.Remove(matchIndex);
                if (existing != null && NetworkServer.active)
                    NetworkServer.Destroy(existing);
            }
        }

        public bool IsDedicatedMatchReady(int matchIndex)
        {
            // Readiness depends on the sync object being findable for the match, not on this
            // class's dictionary.
            return BilliardsStraightPoseSync.ForMatch(matchIndex) != null;
        }

        public bool TryAssignDedicatedSeat(NetworkConnectionToClient conn, int matchIndex, int seat)
        {
            // Returns false when no sync object exists for the match yet, leaving the caller to
            // retry or refuse the seat.
            BilliardsStraightPoseSync sync = BilliardsStraightPoseSync.ForMatch(matchIndex);
            if (sync == null)
                return false;
            sync.TargetAssignSeat(conn, seat);
            return true;
        }

        private static GameObject InstantiatePoseSyncPrefab()
        {
            GameObject prefab = Resources.Load<GameObject>(PrefabResource);
            if (prefab == null)
            {
                Debug.LogError("[BilliardsNetStraight] Missing Resources/" + PrefabResource + " prefab.");
                return null;
            }
            // The prefab is registered with Mirror's client side before instantiation, so a host's
            // local client can resolve spawns of it.
            NetworkClient.RegisterPrefab(prefab);
            GameObject go = Object.Instantiate(prefab);
            go.name = PrefabResource;
            // Makes sure the component that ServerConfigureMatchIndex and ForMatch depend on is
            // present even if the prefab lacks it.
            if (go.GetComponent<BilliardsStraightPoseSync>() == null)
                go.AddComponent<BilliardsStraightPoseSync>();
            return go;
        }

        private void OnDestroy()
        {
            // Nothing is despawned once the server has stopped.
            if (!NetworkServer.active)
                return;
            if (_syncGo != null)
            {
                NetworkServer.Destroy(_syncGo);
                _syncGo = null;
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
