// Engine stand-in for Unity's data and web access: PlayerPrefs (a file), Resources (files beside the program), TextAsset, UnityWebRequest, WWW and WWWForm (real HTTP).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    // One entry a line: type (i, f or s), key and value, tab-separated, with \\, \t and \n escaped.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static string path;
        static PlayerPrefs() { EngineHost.Resetting += Reload; }

        public static string FilePath
        {
            get { return path ?? (path = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS") is string p && p != "" ? p : Path.Combine(Directory.GetCurrentDirectory(), "PlayerPrefs.txt")); }
            set { path = value; Reload(); }
        }

        internal static void Reload()
        {
            prefs = new Dictionary<string, object>();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] f = line.Split('\t');
                if (f.Length != 3) continue;
                string key = Unescape(f[1]), v = Unescape(f[2]);
                if (f[0] == "i") prefs[key] = int.Parse(v, CultureInfo.InvariantCulture);
                else if (f[0] == "f") prefs[key] = float.Parse(v, CultureInfo.InvariantCulture);
                else prefs[key] = v;
            }
        }

        static Dictionary<string, object> Prefs { get { if (prefs == null) Reload(); return prefs; } }
        static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        public static void Save()
        {
            var lines = Prefs.Select(kv => (kv.Value is int ? "i" : kv.Value is float ? "f" : "s") + "\t" + Escape(kv.Key) + "\t"
                + Escape(kv.Value is float fv ? fv.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture)));
            string dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            Directory.CreateDirectory(dir);
            File.WriteAllLines(FilePath, lines);
        }

        static T Get<T>(string key, T defaultValue) { object v; return Prefs.TryGetValue(key, out v) && v is T t ? t : defaultValue; }
        /// <summary>
        /// Every Set writes the whole file to disk at once in this stub. Unity keeps changes in
        /// memory until Save is called or the application quits.
        /// </summary>
        static void Set(string key, object value) { Prefs[key] = value; Save(); }

        public static int GetInt(string key, int defaultValue = 0) { return Get(key, defaultValue); }
        public static float GetFloat(string key, float defaultValue = 0f) { return Get(key, defaultValue); }
        public static string GetString(string key, string defaultValue = "") { return Get(key, defaultValue); }
        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }
    }

    public class TextAsset : Object
    {
        readonly string content;
        public TextAsset(string text) { content = text ?? ""; }
        public string text { get { return content; } }
    }

    // "X" is Resources/X.txt (a TextAsset) or Resources/X.prefab.txt (a prefab: one component type name a line).
    public static class Resources
    {
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static Resources() { EngineHost.Resetting += prefabs.Clear; }
        static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

        static Object Load(string path, Type type)
        {
            string file = Path.Combine(Root, path);
            if (typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(ScriptableObject))
            {
                string dir = Path.GetDirectoryName(file);
                bool exists = Directory.Exists(dir) && Directory.GetFiles(dir, Path.GetFileName(file) + ".*").Length > 0;
                // In this stub, a ScriptableObject found this way comes back as a new instance
                // with default field values. Unity returns the asset with its saved data.
                return exists ? ScriptableObject.CreateInstance(type) : null;
            }
            if (type.IsAssignableFrom(typeof(TextAsset)) && File.Exists(file + ".txt")) return new TextAsset(File.ReadAllText(file + ".txt"));
            if (type.IsAssignableFrom(typeof(GameObject)) && File.Exists(file + ".prefab.txt")) return LoadPrefab(path, file + ".prefab.txt");
            return null;
        }

        static GameObject LoadPrefab(string path, string file)
        {
            GameObject prefab;
            if (prefabs.TryGetValue(path, out prefab) && prefab) return prefab;
            var types = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l != "").Select(FindType).ToArray();
            prefab = new GameObject(Path.GetFileName(path));
            foreach (var t in types)
                if (typeof(Transform).IsAssignableFrom(t)) Lifecycle.Add(prefab, t); else Lifecycle.Attach(prefab, t);
            // An asset, not a scene object: never awoken, updated or found; Instantiate makes the live copies.
            Object.live.Remove(prefab);
            foreach (var c in prefab.components) Object.live.Remove(c);
            prefabs[path] = prefab;
            return prefab;
        }

        static Type FindType(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(name, false);
                if (t != null) return t;
            }
            throw new TypeLoadException("Resources: no component type " + name);
        }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }
        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString(CultureInfo.InvariantCulture)); }
        internal HttpContent Content() { return new FormUrlEncodedContent(fields); }
    }

    // The old web access: starts at once, and a coroutine that yields it resumes when it is done.
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly HttpCall call;
        public WWW(string url) { call = new HttpCall(HttpMethod.Get, url, null, 0); }
        public WWW(string url, WWWForm form) { call = new HttpCall(HttpMethod.Post, url, form.Content(), 0); }
        public string error { get { return call.Done ? call.Error : null; } }
        public string text { get { return call.Done ? call.Text ?? "" : ""; } }
        public override bool keepWaiting { get { return !call.Done; } }
        public void Dispose() { }
    }

    // One HTTP exchange on a shared HttpClient; the outcome is read once the task has ended.
    internal class HttpCall
    {
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly Task task;
        public string Text, Error;
        public bool ConnectionFailed;

        public HttpCall(HttpMethod method, string url, HttpContent body, int timeoutSeconds)
        {
            task = Run(method, url, body, timeoutSeconds);
        }

        public bool Done { get { return task.IsCompleted; } }

        async Task Run(HttpMethod method, string url, HttpContent body, int timeoutSeconds)
        {
            using (var cts = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource())
            {
                try
                {
                    var req = new HttpRequestMessage(method, url) { Content = body };
                    using (var resp = await client.SendAsync(req, cts.Token).ConfigureAwait(false))
                    {
                        Text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int code = (int)resp.StatusCode;
                        if (code >= 400) Error = "HTTP/" + resp.Version.ToString(2) + " " + code + " " + resp.ReasonPhrase;
                    }
                }
                catch (Exception e)
                {
                    ConnectionFailed = true;
                    var se = e.InnerException as SocketException;
                    Error = e is OperationCanceledException ? "Request timeout"
                        : se != null && (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.TryAgain || se.SocketErrorCode == SocketError.NoData) ? "Cannot resolve destination host"
                        : e is HttpRequestException || se != null ? "Cannot connect to destination host"
                        : e.Message;
                }
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal HttpCall call;
        public string text { get { return call != null && call.Done ? call.Text : null; } }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone { get { return webRequest.isDone; } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        HttpCall call;
        readonly HttpMethod method;
        readonly WWWForm form;
        readonly string url;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        UnityWebRequest(string url, HttpMethod method, WWWForm form) { this.url = url; this.method = method; this.form = form; }
        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, HttpMethod.Get, null); }
        public static UnityWebRequest Post(string uri, WWWForm formData) { return new UnityWebRequest(uri, HttpMethod.Post, formData); }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Calling this again starts a second request in this stub. Unity throws when a request
            // is sent twice.
            call = new HttpCall(method, url, form != null ? form.Content() : null, timeout);
            if (downloadHandler != null) downloadHandler.call = call;
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        public bool isDone { get { return call != null && call.Done; } }
        public string error { get { return isDone ? call.Error : null; } }
        public Result result
        {
            get { return !isDone ? Result.InProgress : call.ConnectionFailed ? Result.ConnectionError : call.Error != null ? Result.ProtocolError : Result.Success; }
        }
        /// <summary>
        /// Dispose does nothing in this stub, so the request keeps running. Unity's
        /// UnityWebRequest.Dispose aborts the request and releases its resources.
        /// </summary>
        public void Dispose() { }
    }
}
