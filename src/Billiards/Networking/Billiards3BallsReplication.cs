/*
 * Creates and removes the server-side Billiards3BallsPoseSync objects for this mode: one shared
 * object on a listen server, or one per match index on a dedicated server. SpawnOnServer covers
 * the single case and returns early when running dedicated. SpawnDedicatedMatch builds a per-match
 * object, moves it into that match's scene, spawns it and records it in a dictionary that
 * DestroyDedicatedMatch and OnDestroy later drain. Readiness checks and seat assignment go through
 * Billiards3BallsPoseSync.ForMatch rather than this dictionary. Both spawn paths share one prefab
 * loader.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    /// <summary>
    /// Spawns Mirror <see cref="Billiards3BallsPoseSync"/> per active 3BALLS match (dedicated) or one on listen server.
    /// </summary>
    public class Billiards3BallsReplication : MonoBehaviour, IDedicatedMatchReplication
    {
        private const string PrefabResource = "Billiards3BallsPoseSync";

        /// <summary>
        /// Listen-server object. It is null until SpawnSingleForActiveScene succeeds, after which
        /// repeated SpawnOnServer calls do nothing.
        /// </summary>
        private GameObject _syncGo;

        /// <summary>
        /// Maps a match index to its spawned sync object in dedicated mode. An entry whose object
        /// was destroyed elsewhere compares equal to null and is replaced by the next spawn for
        /// that index.
        /// </summary>
        private readonly Dictionary<int, GameObject> _dedicatedSyncByMatch =
            new Dictionary<int, GameObject>();

        /// <summary>
        /// Only drops the references; no object is destroyed or unspawned here.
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
                Debug.LogWarning("[BilliardsNet3] SpawnOnServer called but server is not active.");
                return;
            }

            // Dedicated multimatch: per-match objects are spawned through SpawnDedicatedMatch.
            if (BilliardsNetworkBootstrap.RunningAsDedicatedServer)
                return;

            SpawnSingleForActiveScene();
        }

        private void SpawnSingleForActiveScene()
        {
            if (_syncGo != null)
                return;

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null)
                return;

            _syncGo = go;
            NetworkServer.Spawn(_syncGo);
            Debug.Log("[BilliardsNet3] Spawned Billiards3BallsPoseSync on server.");
        }

        public GameObject SpawnDedicatedMatch(int matchIndex, Scene scene)
        {
            if (!NetworkServer.active)
                return null;

            if (!scene.IsValid() || !scene.isLoaded)
            {
                Debug.LogError(
                    $"[BilliardsNet3] SpawnDedicatedMatch: scene invalid for match={matchIndex}");
                return null;
            }

            // Spawning is idempotent per match, so a second call for match 3 returns the object
            // already spawned instead of creating another.
            if (_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject existing)
                && existing != null)
                return existing;

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null)
                return null;

            go.name = $"Billiards3BallsPoseSync_M{matchIndex}";
            var sync = go.GetComponent<Billiards3BallsPoseSync>();
            if (sync != null)
                sync.ServerConfigureMatchIndex(matchIndex);

            // MoveGameObjectToScene accepts only root objects, so any parent is detached first
            // while keeping the world pose.
            if (go.transform.parent != null)
                go.transform.SetParent(null, worldPositionStays: true);
            SceneManager.MoveGameObjectToScene(go, scene);

            NetworkServer.Spawn(go);
            _dedicatedSyncByMatch[matchIndex] = go;

            Debug.Log(
                $"[BilliardsNet3] Spawned Billiards3BallsPoseSync match={matchIndex} in scene '{scene.name}'");
            return go;
        }

        public void DestroyDedicatedMatch(int matchIndex)
        {
            if (!_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject go))
                return;

            // The entry is removed even when the server is inactive or the object is already gone,
            // so a later spawn for this index starts fresh.
            _dedicatedSyncByMatch.Remove(matchIndex);
            if (go != null && NetworkServer.active)
                NetworkServer.Destroy(go);
        }

        public bool IsDedicatedMatchReady(int matchIndex)
        {
            return Billiards3BallsPoseSync.ForMatch(matchIndex) != null;
        }

        public bool TryAssignDedicatedSeat(NetworkConnectionToClient conn, int matchIndex, int seat)
        {
            Billiards3BallsPoseSync sync = Billiards3BallsPoseSync.ForMatch(matchIndex);
            // Returns false while no sync object answers for this match, which lets the caller
            // retry once IsDedicatedMatchReady is true.
            if (sync == null)
                return false;

            sync.TargetAssignSeat(conn, seat);
            return true;
        }

        private static GameObject InstantiatePoseSyncPrefab()
        {
            var prefab = Resources.Load<GameObject>(PrefabResource);
            if (prefab == null)
            {
                Debug.LogError("[BilliardsNet3] Missing Resources/Billiards3BallsPoseSync prefab.");
                return null;
            }

            // Registration runs on every load, with no check for an earlier registration.
            NetworkClient.RegisterPrefab(prefab);
            GameObject go = Object.Instantiate(prefab);
            go.name = PrefabResource;
            // Ensures the component that SpawnDedicatedMatch configures is present even if the
            // prefab lacks it.
            if (go.GetComponent<Billiards3BallsPoseSync>() == null)
                go.AddComponent<Billiards3BallsPoseSync>();
            return go;
        }

        void OnDestroy()
        {
            // Without an active server, nothing is destroyed and the dictionary is left unchanged.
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
