// Engine stand-in for Unity's player loop and runtime services: EngineHost (frame loop, with an early-update hook), Time, Input, Application, Screen, SystemInfo, Debug, Cursor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static Action<string, LoadSceneMode> SceneBuilder;
        public static float FrameStep = 0.02f;
        public static List<string> Log = new List<string>();
        // The player loop's early update, before any script's: Mirror's stand-in handles what arrived from the network here.
        public static Action EarlyUpdate;
        internal static event Action Resetting;

        public static void LoadFirstScene(string name)
        {
            var methods = RuntimeInitMethods();
            foreach (var m in methods.Where(m => m.Value != RuntimeInitializeLoadType.AfterSceneLoad)) Lifecycle.Invoke(m.Key, null, null);
            SceneManager.LoadNow(name, LoadSceneMode.Single, null);
            foreach (var m in RuntimeInitMethods().Where(m => m.Value == RuntimeInitializeLoadType.AfterSceneLoad)) Lifecycle.Invoke(m.Key, null, null);
        }

        static List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>> RuntimeInitMethods()
        {
            string me = typeof(EngineHost).Assembly.GetName().Name;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().ToArray())
                foreach (var r in asm.GetReferencedAssemblies())
                    if (!r.Name.StartsWith("System") && !r.Name.StartsWith("Microsoft") && !r.Name.StartsWith("xunit") && !r.Name.StartsWith("netstandard"))
                        try { Assembly.Load(r); } catch (Exception) { }
            var result = new List<KeyValuePair<MethodInfo, RuntimeInitializeLoadType>>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name != me && !asm.GetReferencedAssemblies().Any(r => r.Name == me)) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null) result.Add(new KeyValuePair<MethodInfo, RuntimeInitializeLoadType>(m, a.loadType));
                    }
            }
            return result;
        }

        public static void Frame()
        {
            Time.Advance();
            EarlyUpdate?.Invoke();
            var behaviours = Lifecycle.Behaviours();
            foreach (var b in behaviours)
                if (!b.started && b.awoken && b.isActiveAndEnabled && !b.destroyed) { b.started = true; Lifecycle.Call(b, "Start", null); }
            Time.inFixedStep = true;
            // FixedUpdate runs exactly once per frame here, whatever fixedDeltaTime is. Unity runs
            // it zero or more times a frame to keep pace with elapsed time.
            foreach (var b in behaviours) if (b.started && b.isActiveAndEnabled && !b.destroyed) Lifecycle.Call(b, "FixedUpdate", null);
            Physics.SendTriggers();
            Coroutines.Run(Coroutines.Phase.Fixed);
            Time.inFixedStep = false;
            foreach (var b in behaviours) if (b.started && b.isActiveAndEnabled && !b.destroyed) Lifecycle.Call(b, "Update", null);
            Coroutines.Run(Coroutines.Phase.Update);
            foreach (var b in behaviours) if (b.started && b.isActiveAndEnabled && !b.destroyed) Lifecycle.Call(b, "LateUpdate", null);
            Coroutines.Run(Coroutines.Phase.EndOfFrame);
            Lifecycle.EndOfFrameDestroys();
            SceneManager.ProcessPending();
            Input.EndFrame();
        }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) Frame(); }

        public static void Reset()
        {
            foreach (var o in Object.live.ToArray())
                if (o is GameObject g && !g.destroyed && g.transform.parent == null) Lifecycle.DestroyNow(g);
            foreach (var o in Object.live.ToArray()) o.destroyed = true;
            Object.live.Clear();
            Lifecycle.pendingDestroys.Clear(); Lifecycle.deferred.Clear(); Lifecycle.deferDepth = 0;
            Coroutines.all.Clear();
            SceneManager.ResetState();
            Time.ResetState();
            Input.ResetState();
            Application.ResetState();
            Screen.width = 1920; Screen.height = 1080;
            Resetting?.Invoke();
        }
    }

    // Object lifecycle and script messages (internal to the stand-in)
    internal static class Lifecycle
    {
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly List<MonoBehaviour> deferred = new List<MonoBehaviour>();
        internal static int deferDepth;
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> methodCache = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static IEnumerable<T> LiveObjects<T>() where T : Object { return Object.live.ToArray().OfType<T>().Where(o => !o.destroyed); }

        internal static List<MonoBehaviour> Behaviours()
        {
            return LiveObjects<MonoBehaviour>().OrderBy(b => ExecutionOrder(b.GetType())).ToList();
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int ExecutionOrder(Type t)
        {
            if (!orders.TryGetValue(t, out int o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static bool IsFindable(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        internal static bool TypeNamed(Type t, string name)
        {
            for (; t != null; t = t.BaseType) if (t.Name == name || t.FullName == name) return true;
            return false;
        }

        internal static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.GetComponents<T>());
            foreach (var c in go.transform.children.ToArray()) CollectChildren(c.gameObject, includeInactive, result);
        }

        internal static Component Attach(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = go;
            go.components.Add(c);
            return c;
        }

        internal static Component Add(GameObject go, Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("AddComponent: " + type + " is not a component type");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                var old = go.transform;
                if (type.IsInstanceOfType(old)) return old;
                var nt = (Transform)Attach(go, type);
                nt.localPosition = old.localPosition; nt.localRotation = old.localRotation; nt.localScale = old.localScale;
                nt.parentT = old.parentT;
                if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = nt;
                foreach (var ch in old.children) { ch.parentT = nt; nt.children.Add(ch); }
                go.components.Remove(nt); go.components[go.components.IndexOf(old)] = nt;
                old.destroyed = true; Object.live.Remove(old);
                go.ReplaceTransform(nt);
                return nt;
            }
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && go.GetComponent(type) != null) return null;
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (go.GetComponent(rc.m_Type0) == null) Add(go, rc.m_Type0);
            deferDepth++;
            Component c;
            try { c = Attach(go, type); } finally { deferDepth--; }
            if (c is MonoBehaviour mb && go.activeInHierarchy) Wake(mb);
            return c;
        }

        static bool Deferring { get { return deferDepth > 0 || SceneManager.building != null; } }

        internal static void Wake(MonoBehaviour mb)
        {
            if (Deferring) { deferred.Add(mb); return; }
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake", null); }
            if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) DoEnable(mb);
        }

        internal static void FlushDeferred()
        {
            if (Deferring) return;
            while (deferred.Count > 0)
            {
                var list = deferred.ToArray(); deferred.Clear();
                foreach (var mb in list) if (!mb.destroyed && mb.gameObject.activeInHierarchy) Wake(mb);
            }
        }

        static void DoEnable(MonoBehaviour mb) { if (!mb.onEnableCalled) { mb.onEnableCalled = true; Call(mb, "OnEnable", null); } }
        static void DoDisable(MonoBehaviour mb) { if (mb.onEnableCalled) { mb.onEnableCalled = false; Call(mb, "OnDisable", null); } }

        internal static void EnabledChanged(MonoBehaviour mb, bool value)
        {
            if (!mb.awoken || mb.gameObject == null || !mb.gameObject.activeInHierarchy) return;
            if (value) DoEnable(mb); else DoDisable(mb);
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (nowActive) Wake(mb);
                else { if (mb.awoken && mb.enabled) DoDisable(mb); Coroutines.Stop(mb, x => true); }
            }
            foreach (var ch in go.transform.children.ToArray()) if (ch.gameObject.activeSelf) ActiveChanged(ch.gameObject, nowActive);
        }

        internal static void EndOfFrameDestroys()
        {
            var list = pendingDestroys.ToArray(); pendingDestroys.Clear();
            foreach (var o in list) if (!o.destroyed) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var ch in go.transform.children.ToArray()) DestroyNow(ch.gameObject);
                bool active = go.activeInHierarchy;
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        if (active && mb.awoken && mb.enabled) DoDisable(mb);
                        if (mb.awoken) Call(mb, "OnDestroy", null);
                        Coroutines.Stop(mb, x => true);
                    }
                foreach (var c in go.components) { c.destroyed = true; Object.live.Remove(c); }
                var p = go.transform.parentT;
                if (p != null) p.children.Remove(go.transform);
                go.destroyed = true;
                Object.live.Remove(go);
                return;
            }
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (obj is MonoBehaviour b)
            {
                if (b.awoken && b.enabled && b.gameObject.activeInHierarchy) DoDisable(b);
                if (b.awoken) Call(b, "OnDestroy", null);
                Coroutines.Stop(b, x => true);
            }
            else if (obj is ScriptableObject) { Call(obj, "OnDisable", null); Call(obj, "OnDestroy", null); }
            if (obj is Component comp && comp.gameObject != null) comp.gameObject.components.Remove(comp);
            obj.destroyed = true;
            Object.live.Remove(obj);
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            if (methodCache.TryGetValue(key, out var found)) return found;
            MethodInfo m = null;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition)
                     .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            methodCache[key] = m;
            return m;
        }

        internal static bool Call(Object target, string name, object arg)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            var ps = m.GetParameters();
            if (ps.Length == 1 && arg != null && !ps[0].ParameterType.IsInstanceOfType(arg)) { Debug.LogError("Failed to call function " + name + " of class " + target.GetType().Name + ": wrong argument type"); return true; }
            object[] args = ps.Length == 0 ? null : new[] { arg != null || !ps[0].ParameterType.IsValueType ? arg : Activator.CreateInstance(ps[0].ParameterType) };
            var r = Invoke(m, target, args);
            if (r is IEnumerator e && target is MonoBehaviour mb && !mb.destroyed && mb.gameObject.activeInHierarchy) Coroutines.Start(mb, e);
            return true;
        }

        internal static object Invoke(MethodInfo m, object target, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        static readonly HashSet<Type> coreTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        internal static object ShallowCopy(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, null);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && !coreTypes.Contains(t) && t != typeof(GameObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    object v = f.GetValue(from);
                    if (map != null) v = Remap(v, map);
                    f.SetValue(to, v);
                }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : v;
            if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
            {
                var c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map), i);
                return c;
            }
            if (v is IList l && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
            {
                var c = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) c.Add(Remap(x, map));
                return c;
            }
            return v;
        }

        internal static GameObject CloneGameObject(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            deferDepth++;
            GameObject root;
            try
            {
                root = CloneTree(original, map);
                root.name = original.name + "(Clone)";
                foreach (var pair in map)
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            }
            finally { deferDepth--; }
            if (parent != null) root.transform.SetParent(parent, false);
            foreach (var pair in map) if (pair.Value is MonoBehaviour mb && mb.gameObject.activeInHierarchy) Wake(mb);
            FlushDeferred();
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { tag = src.tag };
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            Transform st = src.transform;
            if (st.GetType() != typeof(Transform)) Add(go, st.GetType());
            var gt = go.transform;
            gt.localPosition = st.localPosition; gt.localRotation = st.localRotation; gt.localScale = st.localScale;
            map[st] = gt;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = Attach(go, c.GetType());
                if (c is Behaviour b) ((Behaviour)n).enabledRaw = b.enabled;
                map[c] = n;
            }
            foreach (var ch in st.children)
            {
                var cg = CloneTree(ch.gameObject, map);
                cg.transform.parentT = gt; gt.children.Add(cg.transform); cg.sceneData = null;
            }
            return go;
        }
    }

    // Coroutine scheduler (internal to the stand-in)
    internal static class Coroutines
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        internal static readonly List<Coroutine> all = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            all.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var c in all.ToArray()) if (c.owner == (object)owner && which(c)) Finish(c);
        }

        static void Finish(Coroutine c) { c.finished = true; all.Remove(c); }

        static void Step(Coroutine c)
        {
            while (!c.finished)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.finished) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object y = top.Current;
                c.waitingOn = null; c.phase = Phase.Update; c.minFrame = Time.frameCount + 1; c.resumeAt = 0f;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is WaitForSeconds ws) c.resumeAt = Time.time + ws.seconds;
                else if (y is WaitForFixedUpdate) c.phase = Phase.Fixed;
                else if (y is WaitForEndOfFrame) { c.phase = Phase.EndOfFrame; c.minFrame = Time.frameCount; }
                else if (y is Coroutine || y is AsyncOperation) c.waitingOn = y;
                return;
            }
        }

        static bool Ready(Coroutine c)
        {
            if (Time.frameCount < c.minFrame) return false;
            if (c.resumeAt > 0f && Time.time < c.resumeAt) return false;
            if (c.waitingOn is Coroutine other) return other.finished;
            if (c.waitingOn is AsyncOperation op) return op.isDone;
            return true;
        }

        internal static void Run(Phase phase)
        {
            foreach (var c in all.ToArray())
            {
                if (c.finished || c.phase != phase) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                if (Ready(c)) Step(c);
            }
        }
    }

    public static class Time
    {
        static double t, ut;
        static float dt;
        internal static bool inFixedStep;
        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;
        internal static int frameCount;
        public static float time { get { return (float)t; } }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : dt; } }
        public static float unscaledTime { get { return (float)ut; } }
        public static float unscaledDeltaTime { get { return EngineHost.FrameStep; } }

        internal static void Advance()
        {
            frameCount++;
            dt = EngineHost.FrameStep * timeScale;
            t += (double)EngineHost.FrameStep * timeScale; ut += EngineHost.FrameStep;
        }
        internal static void ResetState() { t = ut = 0; dt = 0f; frameCount = 0; timeScale = 1f; fixedDeltaTime = 0.02f; inFixedStep = false; }
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public int tapCount { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static Touch[] touches { get; set; } = new Touch[0];
        public static int touchCount { get { return touches.Length; } }
        public static Touch GetTouch(int index) { return touches[index]; }

        public static void SetKey(KeyCode key, bool isHeld)
        {
            if (isHeld && held.Add(key)) down.Add(key);
            else if (!isHeld && held.Remove(key)) up.Add(key);
        }
        public static void SetMouseButton(int button, bool isHeld) { SetKey(KeyCode.Mouse0 + button, isHeld); }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKey(string name) { return held.Contains(KeyNamed(name)); }
        public static bool GetKeyDown(string name) { return down.Contains(KeyNamed(name)); }
        public static bool GetKeyUp(string name) { return up.Contains(KeyNamed(name)); }
        public static bool GetMouseButton(int button) { return held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return down.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return up.Contains(KeyCode.Mouse0 + button); }

        static KeyCode KeyNamed(string name)
        {
            string n = name.ToLowerInvariant();
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') return KeyCode.A + (n[0] - 'a');
            switch (n)
            {
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "escape": return KeyCode.Escape;
                case "space": return KeyCode.Space;
            }
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        internal static void EndFrame() { down.Clear(); up.Clear(); }
        internal static void ResetState() { held.Clear(); EndFrame(); mousePosition = Vector3.zero; touches = new Touch[0]; }
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, LeftCommand = 310, Mouse0 = 323, Mouse1, Mouse2
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }

    // Only its names are read (matched against the game's language list).
    public enum SystemLanguage { Arabic, Chinese, English, French, German, Italian, Japanese, Korean, Portuguese, Russian, Spanish, Unknown }

    public static class Application
    {
        public static bool isEditor { get; set; }
        /// <summary>
        /// Platform and language are settable fixed values in this stub. Unity reports the running
        /// device's own platform and language.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        static bool sendingQuit;
        /// <summary>
        /// In this stub, Quit only sends OnApplicationQuit to live behaviours, and the program
        /// keeps running. Unity's player shuts down after Quit, and the editor ignores it.
        /// </summary>
        public static void Quit()
        {
            if (sendingQuit) return;
            sendingQuit = true;
            try { foreach (var b in Lifecycle.LiveObjects<MonoBehaviour>()) Lifecycle.Call(b, "OnApplicationQuit", null); }
            finally { sendingQuit = false; }
        }
        public static void CancelQuit() { }
        /// <summary>
        /// This stub only logs the URL. Unity opens it with the system's browser or handler.
        /// </summary>
        public static void OpenURL(string url) { EngineHost.Log.Add("Application.OpenURL: " + url); }

        public static void LoadLevel(string name) { SceneManager.LoadScene(name); }
        public static string loadedLevelName { get { return SceneManager.GetActiveScene().name; } }

        internal static void ResetState()
        {
            isEditor = false; platform = RuntimePlatform.LinuxPlayer; systemLanguage = SystemLanguage.English;
            runInBackground = false; targetFrameRate = -1;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size is a settable fixed value here, reset to 1920 by 1080. Unity's width and
        /// height are read-only and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This stub returns a fixed string. Unity reports the running system's description.
        /// </summary>
        public static string operatingSystem { get; set; } = "Linux 6.12 Debian 12 64bit";
        public static string deviceUniqueIdentifier { get; set; } = DefaultDeviceId();

        static string DefaultDeviceId()
        {
            string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
            if (id.Length == 0) id = Environment.MachineName;
            using (var sha = System.Security.Cryptography.SHA1.Create())
                return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id)).Select(b => b.ToString("x2")));
        }
    }

    public static class Cursor
    {
        /// <summary>
        /// This stub only stores the flag. Setting it in Unity shows or hides the hardware cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go only into EngineHost.Log in this stub. Unity writes them to the console and
        /// the player log.
        /// </summary>
        static void Write(string prefix, object message)
        {
            string line = prefix + (message == null ? "Null" : message.ToString());
            lock (EngineHost.Log) EngineHost.Log.Add(line);
        }
        public static void Log(object message) { Write("", message); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogException(Exception exception) { Write("Exception: ", exception); }
    }
}
