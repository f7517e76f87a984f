// Stand-in for the Unity networking layer (UnityEngine.Networking): object ids, a byte writer/reader
// for messages, and the server's table of spawned objects. One host is both server and client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        readonly uint value;
        public NetworkInstanceId(uint value) { this.value = value; }
        public uint Value => value;
        public bool IsEmpty() => value == 0;
        public bool Equals(NetworkInstanceId o) => value == o.value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.value == value;
        public override int GetHashCode() => (int)value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
        public override string ToString() => value.ToString();
    }

    // Fixed-size little-endian encoding; strings are length-prefixed UTF-8, byte arrays ushort-prefixed.
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }
        public int Position => (int)stream.Position;
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }

        public void Write(byte v) => w.Write(v);
        public void Write(bool v) => w.Write(v);
        public void Write(short v) => w.Write(v);
        public void Write(ushort v) => w.Write(v);
        public void Write(int v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(float v) => w.Write(v);
        /// <summary>
        /// BinaryWriter puts a 7-bit encoded length in front of the UTF-8 bytes, unlike Unity's
        /// NetworkWriter, which writes a ushort byte count, so these bytes do not match what Unity
        /// would send.
        /// </summary>
        public void Write(string v) => w.Write(v ?? "");
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(Quaternion v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        public void Write(NetworkInstanceId v) => w.Write(v.Value);
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null) count = 0;
            if (count < 0 || count > ushort.MaxValue || (buffer != null && count > buffer.Length))
                throw new ArgumentOutOfRangeException(nameof(count));
            w.Write((ushort)count);
            if (count > 0) w.Write(buffer, 0, count);
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        readonly MemoryStream stream;
        public NetworkReader(byte[] buffer) { stream = new MemoryStream(buffer ?? new byte[0]); r = new BinaryReader(stream, Encoding.UTF8); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public int Position => (int)stream.Position;
        public int Length => (int)stream.Length;

        public byte ReadByte() => r.ReadByte();
        public bool ReadBoolean() => r.ReadBoolean();
        public short ReadInt16() => r.ReadInt16();
        public ushort ReadUInt16() => r.ReadUInt16();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public string ReadString() => r.ReadString();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
        public byte[] ReadBytesAndSize()
        {
            int n = r.ReadUInt16();
            var b = r.ReadBytes(n);
            if (b.Length != n) throw new EndOfStreamException();
            return b;
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId;
        public bool hasAuthority;
    }

    public static class NetworkServer
    {
        public static bool active;
        static uint nextId = 1;
        static readonly Dictionary<NetworkInstanceId, GameObject> spawned = new Dictionary<NetworkInstanceId, GameObject>();

        // Gives the object's NetworkIdentity (added if missing) a fresh id and registers it.
        public static void Spawn(GameObject obj)
        {
            // This stub spawns even when NetworkServer.active is false, and it adds a missing
            // NetworkIdentity, unlike Unity, which logs an error and spawns nothing in either
            // case.
            if (!obj) throw new ArgumentNullException(nameof(obj));
            var id = obj.GetComponent<NetworkIdentity>();
            if (!id) id = obj.AddComponent<NetworkIdentity>();
            if (spawned.TryGetValue(id.netId, out var known) && known == obj) return;
            id.netId = new NetworkInstanceId(nextId++);
            spawned[id.netId] = obj;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            if (!spawned.TryGetValue(netId, out var go)) return null;
            if (go) return go;
            spawned.Remove(netId); // destroyed objects drop out
            return null;
        }
    }

    public static class NetworkClient
    {
        public static bool active;
    }
}
