/*
 * Creates and tracks server-side network objects built from the Billiards9BallPoseSync resource
 * prefab. There is one shared instance for a non-dedicated server, plus one instance per match
 * index created through SpawnDedicatedMatch, which is moved into its match scene before spawning.
 * Both paths build the object through InstantiatePoseSyncPrefab. DestroyDedicatedMatch and
 * OnDestroy tear the objects down. Readiness and seat assignment find a match through
 * Billiards9BallPoseSync.ForMatch rather than through the local dictionary.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Billiards.Networking
{
    /// <summary>
    /// 9-ball warmup: one shared spawned sync (Scene_Lobby or LAN menu ball), plus per-match
    /// spawned syncs inside each dedicated room scene (Game_9Ball).
    /// </summary>
    public class Billiards9BallReplication : MonoBehaviour, IDedicatedMatchReplication
    {
        private const string PrefabResource = "Billiards9BallPoseSync";

        /// <summary>Spawned shared sync while idle / warmup outside a match scene.</summary>
        private GameObject _syncGo;

        /// <summary>
        /// Maps a match index to its spawned sync object. An entry whose object Unity has already
        /// destroyed compares equal to null, and the next spawn for that index replaces it.
        /// </summary>
        private readonly Dictionary<int, GameObject> _dedicatedSyncByMatch = new Dictionary<int, GameObject>();

        public void ResetSpawnState()
        {
            // Drops references only. Objects that are already spawned stay on the network, and
            // this component no longer tracks or destroys them.
            _syncGo = null;
            _dedicatedSyncByMatch.Clear();
        }

        public void SpawnOnServer()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[BilliardsNet9] SpawnOnServer called but server is not active.");
                return;
            }

            // A dedicated server gets its syncs per match through SpawnDedicatedMatch, so no
            // shared instance is created here.
            if (BilliardsNetworkBootstrap.RunningAsDedicatedServer)
                return;

            SpawnSingleForActiveScene();
        }

        private void SpawnSingleForActiveScene()
        {
            // Repeated calls do nothing while the shared instance is still alive.
            if (_syncGo != null)
                return;

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null)
                return;

            _syncGo = go;
            NetworkServer.Spawn(_syncGo);
            Debug.Log("[BilliardsNet9] Spawned Billiards9BallPoseSync on server (single).");
        }

        public GameObject SpawnDedicatedMatch(int matchIndex, Scene scene)
        {
            if (!NetworkServer.active)
                return null;

            if (!scene.IsValid() || !scene.isLoaded)
            {
                Debug.LogError($"[BilliardsNet9] SpawnDedicatedMatch: scene invalid for match={matchIndex}");
                return null;
            }

            // Returns the tracked live object for a repeat request, so calling twice for match 3
            // spawns only once.
            if (_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject existing) && existing != null)
                return existing;

            GameObject go = InstantiatePoseSyncPrefab();
            if (go == null)
                return null;

            go.name = $"Billiards9BallPoseSync_M{matchIndex}";
            var sync = go.GetComponent<Billiards9BallPoseSync>();
            if (sync != null)
                sync.ServerConfigureMatchIndex(matchIndex);

            // MoveGameObjectToScene only accepts root objects, so the instance is detached first
            // and keeps its world position.
            if (go.transform.parent != null)
                go.transform.SetParent(null, true);
            SceneManager.MoveGameObjectToScene(go, scene);

            // Spawning happens only after the match index is configured and the object sits in the
            // match scene.
            NetworkServer.Spawn(go);
            _dedicatedSyncByMatch[matchIndex] = go;
            Debug.Log($"[BilliardsNet9] Spawned Billiards9BallPoseSync match={matchIndex} in scene '{scene.name}'");
            return go;
        }

        public void DestroyDedicatedMatch(int matchIndex)
        {
            if (!_dedicatedSyncByMatch.TryGetValue(matchIndex, out GameObject go))
                return;

            // The entry is removed even when the object is already gone or the server has stopped.
            _dedicatedSyncByMatch.Remove(matchIndex);
            if (go != null && NetworkServer.active)
                NetworkServer.Destroy(go);
        }

        public bool IsDedicatedMatchReady(int matchIndex)
        {
            // A match counts as ready when ForMatch finds a sync for the index, independent of
            // whether the dictionary holds an entry for it.
            return Billiards9BallPoseSync.ForMatch(matchIndex) != null;
        }

        public bool TryAssignDedicatedSeat(NetworkConnectionToClient conn, int matchIndex, int seat)
        {
            var sync = Billiards9BallPoseSync.ForMatch(matchIndex);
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
                Debug.LogError("[BilliardsNet9] Missing Resources/Billiards9BallPoseSync prefab.");
                return null;
            }

            // The prefab is loaded and registered with NetworkClient on every call. A missing
            // Billiards9BallPoseSync component is added at runtime, and the object name is later
            // overridden per match in SpawnDedicatedMatch.
            NetworkClient.RegisterPrefab(prefab);
            GameObject go = Instantiate(prefab);
            go.name = PrefabResource;
            if (go.GetComponent<Billiards9BallPoseSync>() == null)
                go.AddComponent<Billiards9BallPoseSync>();
            return go;
        }

        private void OnDestroy()
        {
            // Without an active server nothing is destroyed over the network, and the tracked
            // references are left in place.
            if (!NetworkServer.active)
                return;

            if (_syncGo != null)
            {
                NetworkServer.Destroy(_syncGo);
                _syncGo = null;
            }

            foreach (var kv in _dedicatedSyncByMatch)
            {
                if (kv.Value != null)
                    NetworkServer.Destroy(kv.Value);
            }

            _dedicatedSyncByMatch.Clear();
        }
    }
}
