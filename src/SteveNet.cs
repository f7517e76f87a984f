/*
 * Defines the block messages sent through R2API networking. Clients ask the server to resend all
 * blocks or to place, break or ignite a cell, and the server tells clients that a TNT was primed.
 * Each message writes its fields in a fixed order and reads them back in the same order, so any
 * added field must change both methods identically. OnReceived simply hands the decoded values to
 * SteveBlocks.
 */
using RoR2;
using R2API.Networking.Interfaces;
using UnityEngine;
using Networking = UnityEngine.Networking;

namespace SteveSurvivor
{
    // mensagens de rede dos blocos: pedidos dos clientes ao servidor e avisos do servidor aos clientes
    public class MsgBlocksRequest : INetMessage, ISerializableObject
    {
        /// <summary>
        /// Deserialize consumes this same single byte, keeping the stream aligned.
        /// </summary>
        public void Serialize(Networking.NetworkWriter w) => w.Write((byte)0); // payload vazio
        public void Deserialize(Networking.NetworkReader r) => r.ReadByte();
        public void OnReceived() => SteveBlocks.ServerSendAll();
    }

    public class MsgPlace : INetMessage, ISerializableObject
    {
        public Vector3Int cell;
        public short id;
        public void Serialize(Networking.NetworkWriter w)
        {
            // The cell is written as three Int32 values followed by the id as Int16, matching the
            // ReadInt16 in Deserialize.
            w.Write(cell.x); w.Write(cell.y); w.Write(cell.z); w.Write(id);
        }
        public void Deserialize(Networking.NetworkReader r) { cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()); id = r.ReadInt16(); }
        public void OnReceived() => SteveBlocks.ServerPlace(cell, id);
    }

    public class MsgBreak : INetMessage, ISerializableObject
    {
        public Vector3Int cell;
        public string tool = "";          // tipo da ferramenta usada
        public int level = -1;
        /// <summary>
        /// Stays Invalid unless the sender sets who broke the block.
        /// </summary>
        public Networking.NetworkInstanceId breaker = Networking.NetworkInstanceId.Invalid; // quem quebrou
        public byte fortune;
        public void Serialize(Networking.NetworkWriter w)
        {
            // A null tool is written as an empty string, and OnReceived turns an empty string back
            // into null, so both arrive as null.
            w.Write(cell.x); w.Write(cell.y); w.Write(cell.z); w.Write(tool ?? "");
            w.Write(level); w.Write(breaker); w.Write(fortune);
        }
        public void Deserialize(Networking.NetworkReader r)
        {
            cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()); tool = r.ReadString();
            level = r.ReadInt32(); breaker = r.ReadNetworkId(); fortune = r.ReadByte();
        }
        public void OnReceived() => SteveBlocks.ServerBreak(cell, string.IsNullOrEmpty(tool) ? null : tool, level, breaker, fortune);
    }

    // pede pro servidor acender o bloco
    public class MsgIgnite : INetMessage, ISerializableObject
    {
        public Vector3Int cell;
        public Networking.NetworkInstanceId igniter;

        public void Serialize(Networking.NetworkWriter w) { w.Write(cell.x); w.Write(cell.y); w.Write(cell.z); w.Write(igniter); }
        public void Deserialize(Networking.NetworkReader r) { cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()); igniter = r.ReadNetworkId(); }
        public void OnReceived() => SteveBlocks.ServerIgnite(cell, igniter);
    }

    // TNT aceso: avisa os clientes da posição e do pavio
    public class MsgTntPrime : INetMessage, ISerializableObject
    {
        public Vector3 pos;
        public float fuse;
        public Networking.NetworkInstanceId igniter;

        /// <summary>
        /// The order pos, fuse, igniter must match Deserialize exactly.
        /// </summary>
        public void Serialize(Networking.NetworkWriter w) { w.Write(pos); w.Write(fuse); w.Write(igniter); }
        public void Deserialize(Networking.NetworkReader r) { pos = r.ReadVector3(); fuse = r.ReadSingle(); igniter = r.ReadNetworkId(); }
        public void OnReceived() => SteveBlocks.ClientPrime(pos, fuse, igniter);
    }
}
