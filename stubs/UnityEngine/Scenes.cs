// Engine stand-in for Unity's scene management: UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode) and AsyncOperation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Scene loads and unloads are queued and run together when ProcessPending is called. A scene's
    /// objects come from EngineHost.SceneBuilder, which runs while the new scene is the creation
    /// scene, rather than from a built scene asset.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        /// <summary>
        /// Unlike Unity's AsyncOperation, this one has no progress or allowSceneActivation. isDone
        /// only turns true once the queued load or unload has run.
        /// </summary>
        public virtual bool isDone { get { return done; } }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    [Flags] public enum LocalPhysicsMode { None = 0, Physics3D = 2 }
    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    internal class SceneData
    {
        static int nextHandle;
        internal readonly string name;
        internal readonly int handle = ++nextHandle;
        internal bool loaded, localPhysics;
        internal SceneData(string name) { this.name = name; }
    }

    public struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name { get { return data?.name; } }
        public int handle { get { return data?.handle ?? 0; } }
        public bool isLoaded { get { return data != null && data.loaded; } }
        public bool IsValid() { return data != null; }
        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            return Lifecycle.LiveObjects<GameObject>().Where(g => g.transform.parent == null && g.sceneData == d && d != null).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) { return a.data == b.data; }
        public static bool operator !=(Scene a, Scene b) { return a.data != b.data; }
        public override bool Equals(object o) { return o is Scene s && s.data == data; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        static readonly List<SceneData> loaded = new List<SceneData>();
        static SceneData active;
        internal static SceneData building;
        internal static SceneData dontDestroy;
        static readonly List<Action> pending = new List<Action>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData DontDestroyScene { get { return dontDestroy ?? (dontDestroy = new SceneData("DontDestroyOnLoad") { loaded = true }); } }
        internal static SceneData CreationScene
        {
            get
            {
                if (building != null) return building;
                if (active == null) { active = new SceneData("") { loaded = true }; loaded.Add(active); }
                return active;
            }
        }

        public static int sceneCount { get { return loaded.Count; } }
        public static Scene GetActiveScene() { return new Scene(active); }
        public static Scene GetSceneAt(int index) { return new Scene(loaded[index]); }
        public static bool SetActiveScene(Scene scene)
        {
            if (scene.data == null || !loaded.Contains(scene.data)) return false;
            active = scene.data;
            return true;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || go.transform.parent != null || scene.data == null || !scene.data.loaded) throw new ArgumentException("MoveGameObjectToScene needs a root GameObject and a loaded scene");
            go.sceneData = scene.data;
        }

        public static void LoadScene(string sceneName) { pending.Add(() => LoadNow(sceneName, LoadSceneMode.Single, null)); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters)
        {
            var op = new AsyncOperation();
            pending.Add(() => LoadNow(sceneName, parameters.loadSceneMode, op, (parameters.localPhysicsMode & LocalPhysicsMode.Physics3D) != 0));
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (scene.data == null || !loaded.Contains(scene.data)) return null;
            var op = new AsyncOperation();
            pending.Add(() => { Unload(scene.data); op.done = true; });
            return op;
        }

        static void Unload(SceneData s)
        {
            if (!loaded.Contains(s)) return;
            foreach (var g in new Scene(s).GetRootGameObjects()) Lifecycle.DestroyNow(g);
            s.loaded = false;
            loaded.Remove(s);
            if (active == s) active = loaded.FirstOrDefault();
        }

        internal static void LoadNow(string name, LoadSceneMode mode, AsyncOperation op, bool localPhysics = false)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var g in Lifecycle.LiveObjects<GameObject>().Where(g => g.transform.parent == null && g.sceneData != dontDestroy).ToArray())
                    Lifecycle.DestroyNow(g);
                foreach (var s in loaded.ToArray()) Unload(s);
                active = null;
            }
            var scene = new SceneData(name) { loaded = true, localPhysics = localPhysics };
            loaded.Add(scene);
            if (active == null) active = scene;
            var outer = building;
            building = scene;
            try { EngineHost.SceneBuilder?.Invoke(name, mode); }
            finally { building = outer; }
            Lifecycle.FlushDeferred();
            if (op != null) op.done = true;
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        internal static void ProcessPending()
        {
            var list = pending.ToArray(); pending.Clear();
            foreach (var a in list) a();
        }

        internal static void ResetState()
        {
            loaded.Clear(); pending.Clear(); active = null; building = null; dontDestroy = null;
        }
    }
}
