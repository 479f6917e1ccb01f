/*
 * Creates the pose sync objects on a Mirror server and spawns them to clients, either one object
 * for the active scene or one per match index on a dedicated server. SpawnOnServer takes the
 * single path unless running dedicated, where callers use SpawnDedicatedMatch and later
 * DestroyDedicatedMatch instead. Both paths build their object through InstantiatePoseSyncPrefab.
 * The single object and the per-match dictionary are the shared state: ResetSpawnState forgets
 * them and OnDestroy destroys them. Readiness checks and seat assignment find the sync through
 * Billiards8BallPoseSync.ForMatch, not through the dictionary.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    /// <summary>
    /// Instantiates Billiards8BallPoseSync from Resources/Billiards8BallPoseSync on server start, then NetworkServer.Spawn(go).
    /// </summary>
    public class Billiards8BallReplication : MonoBehaviour, IDedicatedMatchReplication
    {
        private const string PrefabResource = "Billiards8BallPoseSync";

        /// <summary>
        /// The object spawned for non-dedicated play. While it is set, further single spawns do
        /// nothing.
        /// </summary>
        private GameObject _syncGo;
        /// <summary>
        /// Spawned objects keyed by match index. An entry whose object was destroyed counts as
        /// absent for SpawnDedicatedMatch.
        /// </summary>
        private readonly Dictionary<int, GameObject> _dedicatedSyncByMatch = new Dictionary<int, GameObject>();

        /// <summary>
        /// Drops references only and destroys nothing, so already spawned objects stay live, and
        /// the next spawn call builds new ones.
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
                Debug.LogWarning("[BilliardsNet8] SpawnOnServer called but server is not active.");
                return;
            }

            // Dedicated multi-match: replication is spawned per match via SpawnDedicatedMatch.
            if (BilliardsNetworkBootstrap.RunningAsDedicatedServer)
            {
                return;
            }

            SpawnSingleForActiveScene();
        }

        private void SpawnSingleForActiveScene()
        {
            // Unity's overloaded null check also treats a destroyed object as null, so a destroyed
            // single object gets replaced.
            if (_syncGo != null)
            {
                return;
            }

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null)
            {
                return;
            }

            _syncGo = go;
            NetworkServer.Spawn(_syncGo);
            Debug.Log("[BilliardsNet8] Spawned Billiards8BallPoseSync on server.");
        }

        public GameObject SpawnDedicatedMatch(int matchIndex, Scene scene)
        {
            if (!NetworkServer.active)
            {
                return null;
            }

            if (!scene.IsValid() || !scene.isLoaded)
            {
                Debug.LogError($"[BilliardsNet8] SpawnDedicatedMatch: scene invalid for match={matchIndex}");
                return null;
            }

            // If match 3 has a live object, the same object is returned. If its object was
            // destroyed, a new one is built and overwrites the entry below.
            if (_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject existing) && existing != null)
            {
                return existing;
            }

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null)
            {
                return null;
            }

            go.name = $"Billiards8BallPoseSync_M{matchIndex}";

            Billiards8BallPoseSync sync = go.GetComponent<Billiards8BallPoseSync>();
            if (sync != null)
            {
                // The index is set before the object is moved or spawned.
                sync.ServerConfigureMatchIndex(matchIndex);
            }

            // Unparent, then move to match scene, then NetworkServer.Spawn.
            if (go.transform.parent != null)
            {
                // Unity only moves root objects between scenes. Passing true keeps the world
                // position and rotation.
                go.transform.SetParent(null, true);
            }

            SceneManager.MoveGameObjectToScene(go, scene);
            NetworkServer.Spawn(go);

            _dedicatedSyncByMatch[matchIndex] = go;
            Debug.Log($"[BilliardsNet8] Spawned Billiards8BallPoseSync match={matchIndex} in scene '{scene.name}'");
            return go;
        }

        public void DestroyDedicatedMatch(int matchIndex)
        {
            // The entry is removed even when the server is inactive or the object is already gone,
            // so the index can be spawned again.
            if (_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject go))
            {
                _dedicatedSyncByMatch.Remove(matchIndex);
                if (go != null && NetworkServer.active)
                {
                    NetworkServer.Destroy(go);
                }
            }
        }

        /// <summary>
        /// Readiness depends on what ForMatch reports for the index, not on whether this class
        /// holds an entry for it.
        /// </summary>
        public bool IsDedicatedMatchReady(int matchIndex)
        {
            return Billiards8BallPoseSync.ForMatch(matchIndex) != null;
        }

        public bool TryAssignDedicatedSeat(NetworkConnectionToClient conn, int matchIndex, int seat)
        {
            Billiards8BallPoseSync sync = Billiards8BallPoseSync.ForMatch(matchIndex);
            if (sync == null)
            {
                return false;
            }

            // Returns true once the call is issued, with no reply from the client.
            sync.TargetAssignSeat(conn, seat);
            return true;
        }

        /// <summary>
        /// Loads prefab from Resources, registers it for Mirror, Instantiates, names it, ensures component.
        /// Returns null if Resources prefab is missing (check path / asset name).
        /// </summary>
        private static GameObject InstantiatePoseSyncPrefab()
        {
            GameObject prefab = Resources.Load<GameObject>(PrefabResource);
            if (prefab == null)
            {
                Debug.LogError("[BilliardsNet8] Missing Resources/" + PrefabResource + " prefab.");
                return null;
            }

            // The prefab is registered again on every instantiation, not just the first.
            NetworkClient.RegisterPrefab(prefab);
            GameObject go = Object.Instantiate(prefab);
            go.name = PrefabResource;

            // If the prefab lacks the component, it is added so callers can always fetch it.
            if (go.GetComponent<Billiards8BallPoseSync>() == null)
            {
                go.AddComponent<Billiards8BallPoseSync>();
            }

            return go;
        }

        private void OnDestroy()
        {
            // If the server has already stopped, nothing is destroyed and the references are kept.
            if (!NetworkServer.active)
            {
                return;
            }

            if (_syncGo != null)
            {
                NetworkServer.Destroy(_syncGo);
                _syncGo = null;
            }

            foreach (KeyValuePair<int, GameObject> kvp in _dedicatedSyncByMatch)
            {
                if (kvp.Value != null)
                {
                    NetworkServer.Destroy(kvp.Value);
                }
            }

            // The dictionary is cleared after the loop, because changing it while enumerating
            // would throw.
            _dedicatedSyncByMatch.Clear();
        }
    }
}
