// Stand-in for Mirror's attributes, messages, channels and NetworkReader (see Network.cs for how messages travel).
// There is no weaver from Mirror: the build's MirrorWeaver step (stubs/MirrorWeaver) puts a call to RemoteCalls.Route
// at the top of each [Command]/[ClientRpc]/[TargetRpc] method, which sends the call where it must run (see
// RemoteCalls.cs). [Server]/[Client] are plain attributes; [SyncVar] fields are plain fields whose changes on the
// server reach the clients each frame (RemoteCalls.cs). MessageCodec writes a message as its fields and reads it
// back into the same type on the other side of a socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { public bool requiresAuthority = true; public int channel = Channels.Reliable; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { public bool includeOwner = true; public int channel = Channels.Reliable; }

    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { public int channel = Channels.Reliable; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { public string hook; }

    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }

    public interface NetworkMessage { }

    public enum SceneOperation : byte { Normal }

    public struct SceneMessage : NetworkMessage
    {
        public string sceneName;
        public SceneOperation sceneOperation;
    }

    public struct ReadyMessage : NetworkMessage { }
    public struct NotReadyMessage : NetworkMessage { }
    public struct AddPlayerMessage : NetworkMessage { }

    // A spawned object appearing on a client: its prefab, whether the client owns it (its player) and the values of
    // its behaviours' SyncVars.
    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public bool isOwner;
        public string assetId;
        public byte[] payload;
    }

    public struct ObjectDestroyMessage : NetworkMessage { public uint netId; }

    // One SyncVar's new value: the field of the componentIndex-th NetworkBehaviour of the object.
    public struct SyncVarMessage : NetworkMessage
    {
        public uint netId;
        public int componentIndex;
        public string field;
        public byte[] payload;
    }

    // A [Command] going to the server, and a [ClientRpc]/[TargetRpc] going to a client: the method (name:parameter
    // count) of the componentIndex-th NetworkBehaviour of the object, and its arguments but the connection ones.
    public struct CommandMessage : NetworkMessage
    {
        public uint netId;
        public int componentIndex;
        public string method;
        public byte[] payload;
    }

    public struct RpcMessage : NetworkMessage
    {
        public uint netId;
        public int componentIndex;
        public string method;
        public byte[] payload;
    }

    // Writes values as their fields, by type (bool, integers, float, double, string, enums, arrays, structs such as
    // Vector3 or a message), and reads them back; a message goes with its type's name.
    public static class MessageCodec
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        public static byte[] Pack(NetworkMessage message)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            Type t = message.GetType();
            w.Write(t.FullName + ", " + t.Assembly.GetName().Name);
            Write(w, t, message);
            return stream.ToArray();
        }

        public static NetworkMessage Unpack(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            string name = r.ReadString();
            Type t;
            lock (types)
                if (!types.TryGetValue(name, out t)) types[name] = t = Type.GetType(name, true);
            return (NetworkMessage)Read(r, t);
        }

        internal static byte[] PackValues(Type[] valueTypes, object[] values)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            for (int i = 0; i < valueTypes.Length; i++) Write(w, valueTypes[i], values[i]);
            return stream.ToArray();
        }

        internal static object[] UnpackValues(Type[] valueTypes, byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data ?? new byte[0]));
            return valueTypes.Select(t => Read(r, t)).ToArray();
        }

        static void Write(BinaryWriter w, Type t, object v)
        {
            if (t == typeof(string)) { w.Write(v != null); if (v != null) w.Write((string)v); return; }
            if (t.IsEnum) { t = Enum.GetUnderlyingType(t); v = Convert.ChangeType(v, t); }
            if (t.IsArray)
            {
                var a = (Array)v;
                w.Write(a == null ? -1 : a.Length);
                if (a != null) foreach (object e in a) Write(w, t.GetElementType(), e);
                return;
            }
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: w.Write((bool)v); return;
                case TypeCode.Byte: w.Write((byte)v); return;
                case TypeCode.SByte: w.Write((sbyte)v); return;
                case TypeCode.Int16: w.Write((short)v); return;
                case TypeCode.UInt16: w.Write((ushort)v); return;
                case TypeCode.Int32: w.Write((int)v); return;
                case TypeCode.UInt32: w.Write((uint)v); return;
                case TypeCode.Int64: w.Write((long)v); return;
                case TypeCode.UInt64: w.Write((ulong)v); return;
                case TypeCode.Single: w.Write((float)v); return;
                case TypeCode.Double: w.Write((double)v); return;
            }
            if (!t.IsValueType) throw new NotSupportedException("MessageCodec: cannot write " + t.FullName);
            foreach (var f in Fields(t)) Write(w, f.FieldType, f.GetValue(v));
        }

        static object Read(BinaryReader r, Type t)
        {
            if (t == typeof(string)) return r.ReadBoolean() ? r.ReadString() : null;
            if (t.IsEnum) return Enum.ToObject(t, Read(r, Enum.GetUnderlyingType(t)));
            if (t.IsArray)
            {
                int n = r.ReadInt32();
                if (n < 0) return null;
                var a = Array.CreateInstance(t.GetElementType(), n);
                for (int i = 0; i < n; i++) a.SetValue(Read(r, t.GetElementType()), i);
                return a;
            }
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Byte: return r.ReadByte();
                case TypeCode.SByte: return r.ReadSByte();
                case TypeCode.Int16: return r.ReadInt16();
                case TypeCode.UInt16: return r.ReadUInt16();
                case TypeCode.Int32: return r.ReadInt32();
                case TypeCode.UInt32: return r.ReadUInt32();
                case TypeCode.Int64: return r.ReadInt64();
                case TypeCode.UInt64: return r.ReadUInt64();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
            }
            if (!t.IsValueType) throw new NotSupportedException("MessageCodec: cannot read " + t.FullName);
            object o = Activator.CreateInstance(t);
            foreach (var f in Fields(t)) f.SetValue(o, Read(r, f.FieldType));
            return o;
        }

        static FieldInfo[] Fields(Type t)
        {
            lock (fields)
            {
                if (!fields.TryGetValue(t, out var f))
                    fields[t] = f = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(x => x.MetadataToken).ToArray();
                return f;
            }
        }
    }

    // Reads what a writer put into a byte buffer: zigzag varints, little-endian floats, strings as
    // (ushort length + 1, UTF-8 bytes), 0 meaning null.
    public class NetworkReader
    {
        readonly byte[] buffer;
        int Position;

        public NetworkReader(byte[] bytes) { buffer = bytes ?? new byte[0]; }

        int Remaining => buffer.Length - Position;

        byte ReadByte()
        {
            if (Position >= buffer.Length) throw new System.IO.EndOfStreamException("NetworkReader: not enough data in buffer");
            return buffer[Position++];
        }

        public int ReadVarInt()
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
            return (int)(long)((value >> 1) ^ (0UL - (value & 1)));
        }

        public float ReadFloat()
        {
            if (Remaining < 4) throw new System.IO.EndOfStreamException("NetworkReader: not enough data in buffer");
            float f = BitConverter.ToSingle(BitConverter.IsLittleEndian ? buffer : Reverse(4), BitConverter.IsLittleEndian ? Position : 0);
            Position += 4;
            return f;
        }

        public string ReadString()
        {
            int size = ReadByte() | (ReadByte() << 8);
            if (size == 0) return null;
            int length = size - 1;
            if (Remaining < length) throw new System.IO.EndOfStreamException("NetworkReader: not enough data in buffer");
            string s = Encoding.UTF8.GetString(buffer, Position, length);
            Position += length;
            return s;
        }

        byte[] Reverse(int count)
        {
            var b = new byte[count];
            Array.Copy(buffer, Position, b, 0, count);
            Array.Reverse(b);
            return b;
        }
    }
}
