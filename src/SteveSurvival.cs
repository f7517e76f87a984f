/*
 * Adds Minecraft-style survival on top of the game's stats and networking. Worn armor pieces and
 * their Protection enchantments become bonus armor, and the sneaking and no-sprint states slow
 * movement. Armor goes from the owning client to the server as MsgArmor, which the server relays
 * as MsgArmorAll so that every peer stores it on the body's SteveController and recomputes stats.
 * Furnace and smoker state lives in one static dictionary keyed by block cell. The server runs the
 * real fuel and cook timers and pushes MsgFurnaceState snapshots, while clients only animate
 * timers and send their slot edits back. Install registers the message types and the stat hook, so
 * it has to run before any of these messages are used.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HG;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    /// <summary>
    /// Sobrevivencia no estilo Minecraft:
    ///
    /// - Armadura: as pecas equipadas vao para o servidor e dali para todos;
    ///   cada peca soma armadura (pontos e resistencia) e a Protecao dos
    ///   encantamentos tambem.
    ///
    /// - Forno e defumador: entrada, combustivel e resultado. O fogo e o
    ///   cozimento rodam no servidor e o estado vai para todo mundo.
    ///
    /// - Agachado anda mais devagar.
    /// </summary>
    public static class SteveSurvival
    {
        public static float ArmorPerPoint = 4f; // armadura do jogo por ponto de armadura do Minecraft
        public static float CurePerFood = 0.04f;
        public static float SmeltSeconds = 5f; // tempo para cozinhar um item

        /// <summary>
        /// The stat hook reads only what SteveController holds, so armor changes take effect once
        /// ApplyArmor marks the body's stats dirty.
        /// </summary>
        public static void Install()
        {
            NetworkingAPI.RegisterMessageType<MsgArmor>();
            NetworkingAPI.RegisterMessageType<MsgArmorAll>();
            NetworkingAPI.RegisterMessageType<MsgHeal>();
            NetworkingAPI.RegisterMessageType<MsgFurnaceSet>();
            NetworkingAPI.RegisterMessageType<MsgFurnaceOpen>();
            NetworkingAPI.RegisterMessageType<MsgFurnaceState>();

            RecalculateStatsAPI.GetStatCoefficients += (body, args) =>
            {
                // The hook runs for every body that recalculates stats, and bodies without a
                // SteveController are left unchanged.
                var sc = body ? body.GetComponent<SteveController>() : null;
                if (!sc) return;
                if (sc.sneaking) args.moveSpeedTotalMult *= 0.3f; // agachado: anda bem mais devagar
                // The divisor never goes below 1, so this can only cancel the sprint bonus and
                // never add speed. For example, a multiplier of 1.5 turns a total of 1 into about
                // 0.67, which cancels the sprint boost.
                if (sc.noSprint && body.isSprinting) args.moveSpeedTotalMult /= Mathf.Max(1f, body.sprintingSpeedMultiplier); // sem corrida: desfaz o bonus de correr
                if (sc.armorEnch != null)
                    foreach (string ench in sc.armorEnch)
                        args.armorAdd += SteveEnchant.Level(ench, "protection") * 3f; // Protecao: 3 de armadura por nivel
                // Enchantments are added before this early return, so they count even before any
                // armor ids have arrived.
                if (sc.armorIds == null) return;
                int pontos = 0;
                float resist = 0f;
                foreach (short id in sc.armorIds)
                {
                    var it = McItems.Get(id);
                    if (it == null) continue;
                    pontos += it.armorPoints;
                    resist += it.toughness;
                }
                // Example: pieces worth 3 and 8 points with 0 and 2 toughness give 11*4 + 2*2 = 48
                // armor.
                args.armorAdd += pontos * ArmorPerPoint + resist * 2f;
            };
        }

        /// <summary>
        /// Runs on the owning client and packs the first four inv.armor slots in order. Null
        /// enchant strings become empty strings before the message goes to the server.
        /// </summary>
        public static void SendArmor(CharacterBody body, SteveInventory inv)
        {
            var msg = new MsgArmor { body = body.netId, ids = new short[4], ench = new string[4] };
            for (int i = 0; i < 4; i++)
            {
                msg.ids[i] = inv.armor[i].id;
                msg.ench[i] = inv.armor[i].ench ?? "";
            }
            msg.Send(NetworkDestination.Server);
        }

        /// <summary>
        /// Stores the arrays on the controller as they are and marks stats dirty so the hook
        /// reapplies them. Unknown network ids and objects without a SteveController are ignored.
        /// </summary>
        public static void ApplyArmor(NetworkInstanceId bodyId, short[] ids, string[] ench)
        {
            var go = Util.FindNetworkObject(bodyId);
            var sc = go ? go.GetComponent<SteveController>() : null;
            var cb = go ? go.GetComponent<CharacterBody>() : null;
            if (!sc) return;
            sc.armorIds = ids;
            sc.armorEnch = ench ?? new string[4];
            if (cb) cb.MarkAllStatsDirty();
        }

        // fornos cozinhando: dono do estado eh o servidor, o resto recebe
        static readonly Dictionary<Vector3Int, Furnace> furnaces = new Dictionary<Vector3Int, Furnace>();

        /// <summary>
        /// Creates an entry on first lookup, so any query, even a client's, adds a furnace for that
        /// cell.
        /// </summary>
        public static Furnace At(Vector3Int cell)
        {
            if (!furnaces.TryGetValue(cell, out var f)) furnaces[cell] = f = new Furnace();
            return f;
        }

        /// <summary>
        /// Removes every entry without spawning the items it held.
        /// </summary>
        public static void ClearFurnaces() { furnaces.Clear(); }

        /// <summary>roda todo quadro nos dois lados.</summary>
        public static void Tick(float dt)
        {
            if (NetworkServer.active) ServerTick(dt);
            else ClientTick(dt);
        }

        static void ServerTick(float dt)
        {
            foreach (var kv in furnaces)
            {
                var f = kv.Value;
                bool wasLit = f.Lit;
                bool smoker = SteveBlocks.ServerAt(kv.Key) == McItems.Id("smoker");
                float fire = smoker ? 2f : 1f; // o defumador gasta e cozinha em metade do tempo, mas so assa comida
                // Cooking needs an input with a smelt recipe whose result fits the output slot. A
                // smoker additionally accepts only Food items.
                bool cookable = !f.input.Empty && CookResult(f) != 0 && (!smoker || f.input.Item.kind == McKind.Food);
                // fogo novo: consome um combustivel e calcula quanto tempo ele queima
                if (f.burnLeft <= 0f && cookable && !f.fuel.Empty && f.fuel.Item.fuel > 0)
                {
                    // Example: a fuel value of 1600 gives 1600/200*5 = 40 seconds in a furnace and
                    // 20 in a smoker. burnMax keeps this starting value and is sent alongside
                    // burnLeft.
                    f.burnMax = f.burnLeft = f.fuel.Item.fuel / 200f * SmeltSeconds / fire;
                    f.fuel.count--;
                    if (f.fuel.count <= 0) f.fuel = McStack.None;
                    f.dirty = true;
                }
                if (f.burnLeft > 0f) f.burnLeft -= dt;
                // cozimento
                if (f.burnLeft > 0f && cookable)
                {
                    // Progress runs from 0 to 1 per item, which takes 5 seconds in a furnace and
                    // 2.5 in a smoker.
                    f.cook += dt / SmeltSeconds * fire;
                    if (f.cook >= 1f)
                    {
                        f.cook = 0f;
                        short result = CookResult(f);
                        f.input.count--;
                        if (f.input.count <= 0) f.input = McStack.None;
                        // CookResult has already checked that the output slot is empty or holds
                        // the same item below its max stack, so adding one stays within the limit.
                        f.output = new McStack(result, (f.output.Empty ? 0 : f.output.count) + 1);
                        f.dirty = true;
                    }
                }
                else if (f.cook > 0f) f.cook = Mathf.Max(0f, f.cook - dt / SmeltSeconds * 2f);
                if (wasLit != f.Lit) f.dirty = true;
                // Sends immediately after any change. Otherwise, while lit or partly cooked, it
                // sends at most one snapshot every 0.25 seconds, and an idle furnace sends
                // nothing.
                if (f.dirty || (f.Lit || f.cook > 0f) && Time.time - f.sentAt > 0.25f)
                {
                    f.dirty = false;
                    f.sentAt = Time.time;
                    MsgFurnaceState.From(kv.Key, f).Send(NetworkDestination.Clients);
                }
            }
        }

        /// <summary>
        /// Only advances timers between snapshots. Cook is capped at 0.99, so a client never
        /// completes an item itself, and the next server state replaces these values.
        /// </summary>
        static void ClientTick(float dt)
        {
            // so cosmetico (a janela aberta mostra o fogo rolando); a conta certa eh no servidor
            foreach (var f in furnaces.Values)
            {
                if (f.burnLeft > 0f) f.burnLeft = Mathf.Max(0f, f.burnLeft - dt);
                if (f.burnLeft > 0f && CookResult(f) != 0) f.cook = Mathf.Min(0.99f, f.cook + dt / SmeltSeconds);
            }
        }

        /// <summary>
        /// Called after local slot changes. On a host it only marks the furnace for the next server
        /// tick. On a client it sends all three slots and ignores incoming snapshots for 0.4
        /// seconds, so states already in flight cannot revert the edit.
        /// </summary>
        public static void ClientEdit(Vector3Int cell, Furnace f)
        {
            if (NetworkServer.active) { f.dirty = true; return; }
            f.ignoreUntil = Time.time + 0.4f;
            new MsgFurnaceSet { cell = cell, input = f.input, fuel = f.fuel, output = f.output }.Send(NetworkDestination.Server);
        }

        /// <summary>
        /// Asks the server for a fresh snapshot; a host already holds the authoritative data, so it
        /// sends nothing.
        /// </summary>
        public static void ClientOpen(Vector3Int cell)
        {
            if (!NetworkServer.active) new MsgFurnaceOpen { cell = cell }.Send(NetworkDestination.Server);
        }

        /// <summary>
        /// Replaces all three slots with the sent stacks, but only on the server and only while the
        /// cell holds a furnace or smoker block. Burn and cook timers are kept.
        /// </summary>
        public static void ServerSet(Vector3Int cell, McStack input, McStack fuel, McStack output)
        {
            short b = SteveBlocks.ServerAt(cell);
            if (!NetworkServer.active || (b != McItems.Id("furnace") && b != McItems.Id("smoker"))) return;
            var f = At(cell);
            f.input = input;
            f.fuel = fuel;
            f.output = output;
            f.dirty = true;
        }

        /// <summary>
        /// Forces a snapshot on the next server tick. A cell with no furnace entry is not created
        /// here.
        /// </summary>
        public static void ServerMarkDirty(Vector3Int cell)
        {
            if (NetworkServer.active && furnaces.TryGetValue(cell, out var f)) f.dirty = true;
        }

        /// <summary>
        /// Overwrites the local copy with the server snapshot, except on a host and during the
        /// client's edit grace window.
        /// </summary>
        public static void ClientState(Vector3Int cell, McStack input, McStack fuel, McStack output, float burnLeft, float burnMax, float cook)
        {
            if (NetworkServer.active) return;
            var f = At(cell);
            if (Time.time < f.ignoreUntil) return;
            f.input = input;
            f.fuel = fuel;
            f.output = output;
            f.burnLeft = burnLeft;
            f.burnMax = burnMax;
            f.cook = cook;
        }

        /// <summary>
        /// Scatters each nonempty slot as a drop with a random sideways push and removes the entry.
        /// It then broadcasts an empty furnace so clients clear their slots.
        /// </summary>
        public static void ServerDropFurnace(Vector3Int cell, Vector3 pos)
        {
            if (!NetworkServer.active || !furnaces.TryGetValue(cell, out var f)) return;
            foreach (var s in new[] { f.input, f.fuel, f.output })
                if (!s.Empty) SteveDrops.ServerSpawn(s.id, s.count, pos, new Vector3(Random.Range(-2f, 2f), 4f, Random.Range(-2f, 2f)), NetworkInstanceId.Invalid);
            furnaces.Remove(cell);
            MsgFurnaceState.From(cell, new Furnace()).Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Returns 0 when nothing can be made: empty input, no smelt recipe, or an output slot
        /// holding another item or already at its max stack. Both ticks and the cookable check
        /// depend on this.
        /// </summary>
        public static short CookResult(Furnace f)
        {
            if (f.input.Empty || !SteveCrafting.Smelt.TryGetValue(f.input.id, out short result)) return 0;
            if (!f.output.Empty && (f.output.id != result || f.output.count >= f.output.Item.maxStack)) return 0;
            return result;
        }

        /// <summary>
        /// Writes the id and count as two Int16 values, with an empty stack written as two zeros.
        /// </summary>
        public static void WriteStack(NetworkWriter w, McStack s)
        {
            w.Write(s.Empty ? (short)0 : s.id);
            w.Write((short)(s.Empty ? 0 : s.count));
        }

        /// <summary>
        /// A zero id or a count of zero or less reads back as McStack.None, matching how WriteStack
        /// encodes empty stacks.
        /// </summary>
        public static McStack ReadStack(NetworkReader r)
        {
            short id = r.ReadInt16();
            short c = r.ReadInt16();
            return id == 0 || c <= 0 ? McStack.None : new McStack(id, c);
        }

        /// <summary>
        /// burnLeft and burnMax are fuel seconds, and cook is progress from 0 to 1. dirty requests
        /// a send, sentAt throttles sends, and ignoreUntil is the client's edit grace deadline.
        /// </summary>
        public class Furnace
        {
            public McStack input, fuel, output;
            public float burnLeft, burnMax, cook;
            public bool dirty;
            public float sentAt;
            public float ignoreUntil;

            public bool Lit => burnLeft > 0f;
        }
    }

    /// <summary>
    /// Sent from client to server, where OnReceived relays the fields unchanged as MsgArmorAll. The
    /// wire layout is the network id followed by four id and enchant pairs.
    /// </summary>
    public class MsgArmor : INetMessage
    {
        public NetworkInstanceId body;
        public short[] ids = new short[4];
        public string[] ench = new string[4];

        public void Serialize(NetworkWriter w)
        {
            w.Write(body);
            for (int i = 0; i < 4; i++) { w.Write(ids[i]); w.Write(ench[i] ?? ""); }
        }

        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            ids = new short[4];
            ench = new string[4];
            for (int i = 0; i < 4; i++) { ids[i] = r.ReadInt16(); ench[i] = r.ReadString(); }
        }

        public void OnReceived()
        {
            new MsgArmorAll { body = body, ids = ids, ench = ench }.Send(NetworkDestination.Clients);
        }
    }

    /// <summary>
    /// Same wire layout as MsgArmor. Every receiving client applies the armor to the body named by
    /// its network id.
    /// </summary>
    public class MsgArmorAll : INetMessage
    {
        public NetworkInstanceId body;
        public short[] ids = new short[4];
        public string[] ench = new string[4];

        public void Serialize(NetworkWriter w)
        {
            w.Write(body);
            for (int i = 0; i < 4; i++) { w.Write(ids[i]); w.Write(ench[i] ?? ""); }
        }

        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            ids = new short[4];
            ench = new string[4];
            for (int i = 0; i < 4; i++) { ids[i] = r.ReadInt16(); ench[i] = r.ReadString(); }
        }

        public void OnReceived()
        {
            SteveSurvival.ApplyArmor(body, ids, ench);
        }
    }

    public class MsgFurnaceSet : INetMessage
    {
        public Vector3Int cell;
        public McStack input, fuel, output;

        /// <summary>
        /// The cell goes out as three Int32 values before the three stacks, and Deserialize reads
        /// them back in the same order.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(cell.x); w.Write(cell.y); w.Write(cell.z); SteveSurvival.WriteStack(w, input); SteveSurvival.WriteStack(w, fuel); SteveSurvival.WriteStack(w, output); }
        public void Deserialize(NetworkReader r) { cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()); input = SteveSurvival.ReadStack(r); fuel = SteveSurvival.ReadStack(r); output = SteveSurvival.ReadStack(r); }
        public void OnReceived() { SteveSurvival.ServerSet(cell, input, fuel, output); }
    }

    /// <summary>
    /// Sent by a client when it opens a furnace. The answer is the next MsgFurnaceState broadcast,
    /// which goes to all clients.
    /// </summary>
    public class MsgFurnaceOpen : INetMessage
    {
        public Vector3Int cell;

        public void Serialize(NetworkWriter w) { w.Write(cell.x); w.Write(cell.y); w.Write(cell.z); }
        public void Deserialize(NetworkReader r) { cell = new Vector3Int(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()); }
        public void OnReceived() { SteveSurvival.ServerMarkDirty(cell); }
    }
}
