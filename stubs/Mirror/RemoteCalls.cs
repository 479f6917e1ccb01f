// Stand-in for what Mirror's weaver generates for remote calls and SyncVars. The build's MirrorWeaver step puts
// `if (RemoteCalls.Route(this, "Method:parameterCount", new object[] { args })) return;` at the top of each
// [Command]/[ClientRpc]/[TargetRpc] method of the game:
// - a Command called on a client goes to the server (CommandMessage) and its body runs there with the client's
//   connection as its `sender` argument; called where the server is (host or server) it runs at once;
// - a ClientRpc called on the server goes to each ready client that observes the object (RpcMessage; includeOwner =
//   false leaves out the owner's client) and runs at once for the host's own client (not on a server alone);
// - a TargetRpc called on the server goes to the client of the connection it names (its first argument, else the
//   owner's), or runs at once when that is the host's own client;
// - an Rpc called on a client runs at once (as if it came from the server), and so does a call on an object that is
//   not spawned.
// The receiving side runs the method's body through reflection, with Route letting that call through. A SyncVar's
// value is sent with the object's spawn and, each frame it changed on the server, in a SyncVarMessage whose arrival
// on a client sets the field and calls its hook(old, new).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror
{
    public static class RemoteCalls
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        static readonly Dictionary<Type, FieldInfo[]> syncVars = new Dictionary<Type, FieldInfo[]>();
        // the method whose body the stand-in is running as a received call
        static MethodInfo passing;

        // True when the call was sent elsewhere and the body is not to run here.
        public static bool Route(NetworkBehaviour behaviour, string method, object[] args)
        {
            MethodInfo m = Method(behaviour.GetType(), method);
            if (passing == m) { passing = null; return false; }
            NetworkIdentity identity = behaviour.netIdentity;
            if (identity == null || identity.netId == 0) return false;
            int index = Array.IndexOf(identity.GetComponents<NetworkBehaviour>(), behaviour);
            if (m.GetCustomAttribute<CommandAttribute>() != null)
            {
                if (NetworkServer.active) return false;
                if (!NetworkClient.isConnected)
                {
                    Debug.LogWarning($"Command {m.Name} called on {behaviour.name} without an active client.");
                    return true;
                }
                NetworkClient.connection.Send(new CommandMessage { netId = identity.netId, componentIndex = index, method = method, payload = Pack(m, args) });
                return true;
            }
            if (!NetworkServer.active) return false;
            var rpc = new RpcMessage { netId = identity.netId, componentIndex = index, method = method, payload = Pack(m, args) };
            if (m.GetCustomAttribute<TargetRpcAttribute>() != null)
            {
                var conn = (args.Length > 0 ? args[0] as NetworkConnectionToClient : null) ?? identity.connectionToClient;
                if (conn == null)
                {
                    Debug.LogError($"TargetRPC {m.Name} was given a null connection, make sure the object {behaviour.name} has an owner or you pass in the target connection");
                    return true;
                }
                if (conn.inProcess) return false;
                NetworkServer.Show(conn, identity);
                conn.Send(rpc);
                return true;
            }
            bool includeOwner = m.GetCustomAttribute<ClientRpcAttribute>().includeOwner;
            foreach (var conn in NetworkServer.connections.Values.ToList())
            {
                if (conn.inProcess || (!includeOwner && conn == identity.connectionToClient) || !NetworkServer.Observes(conn, identity)) continue;
                NetworkServer.Show(conn, identity);
                conn.Send(rpc);
            }
            var host = NetworkServer.localConnection;
            return host == null || (!includeOwner && identity.connectionToClient == host);
        }

        static MethodInfo Method(Type type, string key)
        {
            var k = new KeyValuePair<Type, string>(type, key);
            if (methods.TryGetValue(k, out var m)) return m;
            string[] parts = key.Split(':');
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(All).FirstOrDefault(x => x.Name == parts[0] && x.GetParameters().Length == int.Parse(parts[1]));
            if (m == null) throw new MissingMethodException(type.FullName, key);
            return methods[k] = m;
        }

        static bool IsConnection(ParameterInfo p) { return typeof(NetworkConnection).IsAssignableFrom(p.ParameterType); }

        static byte[] Pack(MethodInfo m, object[] args)
        {
            var ps = m.GetParameters();
            var keep = Enumerable.Range(0, ps.Length).Where(i => !IsConnection(ps[i])).ToArray();
            return MessageCodec.PackValues(keep.Select(i => ps[i].ParameterType).ToArray(), keep.Select(i => args[i]).ToArray());
        }

        // Runs a received call's body; connection arguments are the sender (a Command's), else null.
        static void Invoke(NetworkIdentity identity, int index, string method, byte[] payload, NetworkConnectionToClient sender)
        {
            var behaviours = identity.GetComponents<NetworkBehaviour>();
            if (index < 0 || index >= behaviours.Length) return;
            var behaviour = behaviours[index];
            MethodInfo m = Method(behaviour.GetType(), method);
            var ps = m.GetParameters();
            var values = new Queue<object>(MessageCodec.UnpackValues(ps.Where(p => !IsConnection(p)).Select(p => p.ParameterType).ToArray(), payload));
            object[] args = ps.Select(p => IsConnection(p) ? (p.ParameterType.IsInstanceOfType(sender) ? sender : null) : values.Dequeue()).ToArray();
            if (sender != null && m.GetCustomAttribute<CommandAttribute>().requiresAuthority && identity.connectionToClient != sender)
            {
                Debug.LogWarning($"Command {m.Name} received for {behaviour.name} [netId={identity.netId}] without authority");
                return;
            }
            passing = m;
            try { m.Invoke(behaviour, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            finally { passing = null; }
        }

        internal static void OnCommand(NetworkConnectionToClient conn, CommandMessage msg)
        {
            if (NetworkServer.spawned.TryGetValue(msg.netId, out var identity) && identity != null)
                Invoke(identity, msg.componentIndex, msg.method, msg.payload, conn);
            else Debug.LogWarning($"Spawned object not found when handling Command message netId={msg.netId}");
        }

        static NetworkIdentity ClientObject(uint netId)
        {
            if (NetworkClient.spawned.TryGetValue(netId, out var identity) && identity != null) return identity;
            return NetworkServer.spawned.TryGetValue(netId, out identity) ? identity : null;
        }

        internal static void OnRpc(RpcMessage msg)
        {
            var identity = ClientObject(msg.netId);
            if (identity != null) Invoke(identity, msg.componentIndex, msg.method, msg.payload, null);
            else Debug.LogWarning($"Spawned object not found when handling ClientRpc message netId={msg.netId}");
        }

        internal static void OnSpawn(SpawnMessage msg)
        {
            if (ClientObject(msg.netId) != null) return;
            if (msg.assetId == null || !NetworkClient.prefabs.TryGetValue(msg.assetId, out var prefab))
            {
                Debug.LogError($"Failed to spawn server object, did you forget to add it to the NetworkManager? assetId={msg.assetId} netId={msg.netId}");
                return;
            }
            var go = UnityEngine.Object.Instantiate(prefab);
            var identity = go.GetComponent<NetworkIdentity>();
            identity.netId = msg.netId;
            NetworkClient.spawned[msg.netId] = identity;
            var values = new Queue<object>(MessageCodec.UnpackValues(StateTypes(identity), msg.payload));
            foreach (var b in identity.GetComponents<NetworkBehaviour>())
                foreach (var f in SyncVarFields(b.GetType())) f.SetValue(b, values.Dequeue());
            if (msg.isOwner)
            {
                NetworkClient.localPlayer = identity;
                NetworkClient.connection.identity = identity;
            }
            identity.StartClient();
        }

        internal static void OnDestroy(ObjectDestroyMessage msg)
        {
            if (!NetworkClient.spawned.TryGetValue(msg.netId, out var identity) || identity == null) return;
            NetworkServer.Unspawn(identity);
            UnityEngine.Object.Destroy(identity.gameObject);
        }

        internal static void OnSyncVar(SyncVarMessage msg)
        {
            var identity = ClientObject(msg.netId);
            if (identity == null || NetworkServer.active) return;
            var b = identity.GetComponents<NetworkBehaviour>()[msg.componentIndex];
            var f = SyncVarFields(b.GetType()).First(x => x.Name == msg.field);
            SetSyncVar(b, f, MessageCodec.UnpackValues(new[] { f.FieldType }, msg.payload)[0]);
        }

        // Sets a SyncVar as its arrival on a client does: the hook(old, new) runs when the value changed.
        internal static void SetSyncVar(NetworkBehaviour behaviour, FieldInfo f, object value)
        {
            object old = f.GetValue(behaviour);
            f.SetValue(behaviour, value);
            string hook = f.GetCustomAttribute<SyncVarAttribute>().hook;
            if (!string.IsNullOrEmpty(hook) && !Equals(old, value))
                behaviour.GetType().GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(behaviour, new[] { old, value });
        }

        internal static FieldInfo[] SyncVarFields(Type type)
        {
            if (syncVars.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                list.InsertRange(0, t.GetFields(All).Where(f => f.GetCustomAttribute<SyncVarAttribute>() != null).OrderBy(f => f.MetadataToken));
            return syncVars[type] = list.ToArray();
        }

        static Type[] StateTypes(NetworkIdentity identity)
        {
            return identity.GetComponents<NetworkBehaviour>().SelectMany(b => SyncVarFields(b.GetType())).Select(f => f.FieldType).ToArray();
        }

        internal static byte[] PackSyncVars(NetworkIdentity identity)
        {
            var values = identity.GetComponents<NetworkBehaviour>().SelectMany(b => SyncVarFields(b.GetType()).Select(f => f.GetValue(b))).ToArray();
            return MessageCodec.PackValues(StateTypes(identity), values);
        }

        // The SyncVars of a server's object that changed since the last call (the first call only notes them).
        internal static IEnumerable<SyncVarMessage> ChangedSyncVars(NetworkIdentity identity)
        {
            if (identity == null) yield break;
            var behaviours = identity.GetComponents<NetworkBehaviour>();
            bool first = identity.syncVarsSent == null;
            if (first) identity.syncVarsSent = new Dictionary<string, object>();
            for (int i = 0; i < behaviours.Length; i++)
                foreach (var f in SyncVarFields(behaviours[i].GetType()))
                {
                    object value = f.GetValue(behaviours[i]);
                    string key = i + ":" + f.Name;
                    if (identity.syncVarsSent.TryGetValue(key, out var sent) && Equals(sent, value)) continue;
                    identity.syncVarsSent[key] = value;
                    if (!first)
                        yield return new SyncVarMessage { netId = identity.netId, componentIndex = i, field = f.Name, payload = MessageCodec.PackValues(new[] { f.FieldType }, new[] { value }) };
                }
        }
    }
}
