// Stand-in for Mirror's attributes, messages, channels and NetworkReader (see Network.cs for how messages travel).
// There is no weaver: [Command]/[ClientRpc]/[TargetRpc]/[Server]/[Client] are plain attributes whose methods run
// as direct calls on the object they are called on, and [SyncVar] fields are plain fields (their hooks run only when
// RemoteServer.SetSyncVar updates one on a client).
using System;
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
