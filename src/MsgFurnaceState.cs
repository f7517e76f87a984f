/*
 * Carries one furnace's state from the server to the clients: its cell, the input, fuel and output
 * stacks, and the burn and cook values. From copies these from a server-side furnace; on arrival
 * the fields are handed to SteveSurvival.ClientState, which is the copy an open furnace window
 * reads.
 */
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    // estado de um forno (servidor -> clientes): pilhas, fogo e cozimento; a janela aberta le a copia do cliente
    public class MsgFurnaceState : INetMessage
    {
        public Vector3Int cell;
        public McStack input, fuel, output;
        public float burnLeft, burnMax, cook;

        public static MsgFurnaceState From(Vector3Int cell, SteveSurvival.Furnace f) => new MsgFurnaceState
        {
            cell = cell, input = f.input, fuel = f.fuel, output = f.output,
            burnLeft = f.burnLeft, burnMax = f.burnMax, cook = f.cook
        };

        public void Serialize(NetworkWriter w)
        {
            // Deserialize reads the fields in this exact order: cell coordinates, then the three
            // stacks, then the three floats.
            w.Write(cell.x); w.Write(cell.y); w.Write(cell.z);
            SteveSurvival.WriteStack(w, input); SteveSurvival.WriteStack(w, fuel); SteveSurvival.WriteStack(w, output);
            w.Write(burnLeft); w.Write(burnMax); w.Write(cook);
        }

        public void Deserialize(NetworkReader r)
        {
            cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            input = SteveSurvival.ReadStack(r); fuel = SteveSurvival.ReadStack(r); output = SteveSurvival.ReadStack(r);
            burnLeft = r.ReadSingle(); burnMax = r.ReadSingle(); cook = r.ReadSingle();
        }

        /// <summary>
        /// Runs on each receiving client and stores the values there.
        /// </summary>
        public void OnReceived() { SteveSurvival.ClientState(cell, input, fuel, output, burnLeft, burnMax, cook); }
    }
}
