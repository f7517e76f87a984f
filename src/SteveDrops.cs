/*
 * Turns enemy deaths into Minecraft-style item pickups when at least one player is a Steve, and
 * moves those pickups between server and clients through the message classes at the bottom. On a
 * death the server grants XP and rolls the weighted loot table. For each item it simulates the
 * fall to find a landing point, records it under a fresh uid and broadcasts MsgDrop. Each
 * ServerUpdate call expires old drops and awards each remaining one to the first nearby living
 * Steve through MsgPick. Clients render drops by uid, and only the client owning the picking
 * master adds the stack, throwing any overflow back through the server.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    // Minecraft mob loot on death, as physical pickups.
    //   Server: rolls a drop, raycasts a ballistic arc to the ground, assigns an id.
    //   Clients: every client renders the same flying item at the same deterministic
    //            spot (start + vel*t + ½gt²) — pure math, never drifts.
    //   Pickup: a player's Steve walks within reach → MsgPick → the owning
    //   master's inventory gets it. Un-taken drops expire after 5 minutes.
    //   Your own drops use a longer pick delay so tossed items don't come straight back.
    public static class SteveDrops
    {
        /// <summary>
        /// Checked only in OnDeath; throws, stuck arrows and pickups go ahead regardless.
        /// </summary>
        public static bool Enabled = true;
        public static float DropChance = 0.6f;   // chance per roll (bosses always roll)
        public static float Despawn      = 300f; // 5-minute despawn
        /// <summary>
        /// Separate from the loot rolls: a boss or champion death may drop one elytra on top of its
        /// six rolls.
        /// </summary>
        public static float ElytraChance = 0.25f;

        /// <summary>
        /// Horizontal distance only; ServerUpdate separately allows up to 2.5 vertically.
        /// </summary>
        const float PickRadius = 1.7f;
        const float PickDelay  = 0.6f;   // wait after spawn before pickable
        const float ThrowDelay = 1.5f;   // the thrower's own Steve waits longer to re-grab its drop

        // MC weights: iron ore 7, coal 12, diamond 1... scaled to our item list.
        static readonly (string id, int weight, int min, int max)[] Table =
        {
            ("rotten_flesh",   20, 1, 2), ("bone", 15, 1, 2), ("string", 12, 1, 2),
            ("gunpowder",      12, 1, 2), ("coal", 12, 1, 2),
            ("raw_iron",        7, 1, 1), ("iron_ingot", 4, 1, 1), ("gold_ingot", 3, 1, 1),
            ("diamond",         1, 1, 1),
            ("beef",            6, 1, 2), ("porkchop", 6, 1, 2), ("apple", 4, 1, 1),
            ("leather",         6, 1, 1), ("feather", 5, 1, 2), ("flint", 5, 1, 1),
            ("stick",          10, 1, 3), ("oak_log", 10, 1, 2), ("cobblestone", 10, 1, 3),
            ("arrow",           5, 1, 4), ("ender_pearl", 3, 1, 1), ("sand", 7, 1, 3),
            ("sugar_cane",      5, 1, 3), ("paper", 4, 1, 3), ("firework_rocket", 3, 1, 3),
        };

        // ---------------- server ----------------

        class Drop
        {
            /// <summary>
            /// count is kept in full here even though the messages carry at most 255.
            /// </summary>
            public short item; public int count;
            public Vector3 land;
            /// <summary>
            /// Server Time.time at spawn; it drives both the despawn timer and the pickup delay.
            /// </summary>
            public float born;
            /// <summary>
            /// Compared with each candidate body's netId to give the thrower the longer ThrowDelay;
            /// it is Invalid for loot.
            /// </summary>
            public NetworkInstanceId thrower;
            public string ench;   // set only for thrown enchanted gear
        }
        /// <summary>
        /// Server-only record of live drops by uid. An entry is removed on pickup or expiry, and
        /// the whole table is cleared at stage start and run end.
        /// </summary>
        static readonly Dictionary<uint, Drop> server = new Dictionary<uint, Drop>();
        /// <summary>
        /// Never reset when the table is cleared, so uids keep rising; ClientSpawn ignores a uid it
        /// already shows, so a reused uid would hide a new drop.
        /// </summary>
        static uint nextUid = 1;

        public static void Install()
        {
            NetworkingAPI.RegisterMessageType<MsgDrop>();
            NetworkingAPI.RegisterMessageType<MsgPick>();
            NetworkingAPI.RegisterMessageType<MsgThrow>();
            NetworkingAPI.RegisterMessageType<MsgHeld>();
            NetworkingAPI.RegisterMessageType<MsgHeldAll>();
            NetworkingAPI.RegisterMessageType<MsgStuckArrow>();
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            // On run end both the server records and the client visuals are wiped; stage start
            // below clears only the server table.
            Run.onRunDestroyGlobal += _ => { server.Clear(); foreach (var e in visible.Values) if (e) UnityEngine.Object.Destroy(e.gameObject); visible.Clear(); };
            Stage.onServerStageBegin += _ => server.Clear();
        }

        // Drops only exist while a Steve player is in the run.
        // A team of regular survivors keeps normal drops.
        public static bool AnySteve()
        {
            var steveIdx = BodyCatalog.FindBodyIndex("SteveBody");
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var b = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                if (b && b.bodyIndex == steveIdx) return true;
                // Without a body yet, fall back to the master's body prefab name.
                if (pcmc && pcmc.master && pcmc.master.bodyPrefab) { if (pcmc.master.bodyPrefab.name.StartsWith("SteveBody")) return true; }
            }
            return false;
        }

        static void OnDeath(DamageReport report)
        {
            // Only the server hands out loot, and only for non-player victims.
            if (!Enabled || !NetworkServer.active || report == null || !report.victimBody) return;
            if (report.victimTeamIndex == TeamIndex.Player) return;
            if (!AnySteve()) return;
            var body = report.victimBody;
            var attacker = report.attackerMaster;
            // A kill by a minion credits the minion's owner, so XP goes to the player's master.
            if (attacker && attacker.minionOwnership && attacker.minionOwnership.ownerMaster)
                attacker = attacker.minionOwnership.ownerMaster;
            // XP
            var mm = body.GetComponent<McMob>();
            // McMob victims give 5 XP if hostile, otherwise 1–3, because Range's int maximum is
            // exclusive. Other bodies give 30 as boss or champion, 10 as elite, else 5.
            int xp = mm ? (mm.Def != null && mm.Def.hostile ? 5 : UnityEngine.Random.Range(1, 4))
                   : (body.isChampion || body.isBoss ? 30 : body.isElite ? 10 : 5);
            if (attacker) SteveXp.ServerGive(attacker, xp, body.corePosition);
            // loot by mob table (overworld / nether / end)
            if (mm) { if (!mm.exploded) SteveMobs.ServerLoot(mm, body.corePosition); return; }
            // Bosses and champions get 6 rolls that all succeed. Elites get 3 and ordinary enemies
            // 1, each passing with DropChance (0.6 by default).
            int rolls = body.isChampion || body.isBoss ? 6 : body.isElite ? 3 : 1;
            if (body.isChampion || body.isBoss)
                if (UnityEngine.Random.value < ElytraChance) ServerSpawn(McItems.Id("elytra"), 1, body.corePosition, new Vector3(0, 6f, 0), NetworkInstanceId.Invalid);
            for (int r = 0; r < rolls; r++)
            {
                if (UnityEngine.Random.value > DropChance && !(body.isBoss || body.isChampion)) continue;
                var pick = Roll(body.isBoss || body.isChampion || body.isElite);
                var item = McItems.Get(pick.id);
                if (item == null) continue;
                var vel = new Vector3(UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(4f, 6f), UnityEngine.Random.Range(-2f, 2f));
                // max + 1 because the int Range excludes its top, so (1, 3) yields 1, 2 or 3.
                ServerSpawn(item.id, UnityEngine.Random.Range(pick.min, pick.max + 1), body.corePosition, vel, NetworkInstanceId.Invalid);
            }
        }

        // Bosses and elites roll richer tables (diamond, iron and gold weigh 4x).
        static (string id, int weight, int min, int max) Roll(bool rich)
        {
            // Weighted pick over the table. With normal weights the total is 175, so rotten_flesh
            // has 20/175. In rich mode diamond, iron_ingot and gold_ingot rise to 4, 16 and 12,
            // making 199.
            int total = 0;
            foreach (var t in Table) total += Weight(t, rich);
            int roll = UnityEngine.Random.Range(0, total);
            // Subtracting each weight until the roll goes negative selects the band it fell in: a
            // roll of 0–19 gives rotten_flesh, 20–34 bone, and 35–46 string.
            foreach (var t in Table) { roll -= Weight(t, rich); if (roll < 0) return t; }
            return Table[0];
        }
        static int Weight((string id, int weight, int min, int max) t, bool rich)
            => rich && (t.id == "diamond" || t.id == "iron_ingot" || t.id == "gold_ingot") ? t.weight * 4 : t.weight;

        // Server spawns a pickup: ballistic flight → ground raycast → assign id → sync.
        public static void ServerSpawn(short item, int count, Vector3 pos, Vector3 vel, NetworkInstanceId thrower)
            => ServerSpawn(item, count, pos, vel, thrower, null, false, Quaternion.identity);
        public static void ServerSpawn(short item, int count, Vector3 pos, Vector3 vel, NetworkInstanceId thrower, string ench, bool stuck, Quaternion rot)
        {
            // Zero or negative counts are ignored; counts above 255 are kept on the server but
            // sent capped.
            if (!NetworkServer.active || count <= 0) return;
            if (stuck) // found arrow: no flight, embed where the arrow hit
            {
                // Stuck arrows get a born time pushed back by PickDelay and no thrower, so any
                // Steve can take them from the first ServerUpdate.
                uint stuckUid = nextUid++;
                server[stuckUid] = new Drop { item = item, count = count, land = pos, born = Time.time - PickDelay, thrower = NetworkInstanceId.Invalid, ench = ench };
                new MsgDrop { uid = stuckUid, item = item, count = (byte)Mathf.Min(count, 255), pos = pos, land = pos, stuck = true, rot = rot }.Send(NetworkDestination.Clients);
                return;
            }
            // Ballistic sweep of up to 4 seconds: stop at the first solid (ramp/curb/ground).
            Vector3 p = pos, v = vel, land = pos;
            // 200 steps of 0.02 s cover 4 s with the same gravity of 25 the client uses; velocity
            // is updated before position in each step.
            for (int i = 0; i < 200; i++)
            {
                v += Vector3.down * 25f * 0.02f;
                var next = p + v * 0.02f;
                if (Physics.Linecast(p, next, out var hit, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                { land = hit.point + Vector3.up * 0.15f; break; }
                p = next; land = p;
            }
            var uid = nextUid++;
            server[uid] = new Drop { item = item, count = count, land = land, born = Time.time, thrower = thrower, ench = ench };
            // Clients receive only the launch point and land, not the velocity, and rebuild their
            // own 0.6 s arc between the two.
            new MsgDrop { uid = uid, item = item, count = (byte)Mathf.Min(count, 255), pos = pos, land = land }.Send(NetworkDestination.Clients);
        }

        // Throwing: the client sends the toss, the server spawns the
        // real pickup so other Steves can still grab it. Gear keeps its enchants.
        public static void Throw(CharacterBody body, short item, int count, Vector3 vel) => Throw(body, item, count, vel, null);
        public static void Throw(CharacterBody body, short item, int count, Vector3 vel, Vector3? at)
            => Throw(body, new McStack(item, count), vel, at);
        public static void Throw(CharacterBody body, McStack st, Vector3 vel) => Throw(body, st, vel, null);
        public static void Throw(CharacterBody body, McStack st, Vector3 vel, Vector3? at)
        {
            if (!body || st.Empty) return;
            // An explicit at wins, then the aim origin, then the body's core.
            var origin = at ?? (body.inputBank ? body.inputBank.aimOrigin : body.corePosition);
            // A null enchant travels as an empty string, and MsgThrow turns it back into null on
            // the server.
            new MsgThrow { item = st.id, count = (byte)Mathf.Min(st.count, 255), pos = origin, vel = vel, thrower = body.netId, ench = st.ench ?? "" }.Send(NetworkDestination.Server);
        }

        // Arrow found in a chest → a real arrow sticks in the wall where it "landed".
        public static void StickArrow(Vector3 pos, Quaternion rot)
            => new MsgStuckArrow { pos = pos, rot = rot }.Send(NetworkDestination.Server);

        // Server: despawn expired drops and test pickup by nearby living Steves.
        public static void ServerUpdate()
        {
            if (!NetworkServer.active || server.Count == 0) return;
            var steveIdx = BodyCatalog.FindBodyIndex("SteveBody");
            List<uint> taken = null;
            foreach (var kv in new List<KeyValuePair<uint, Drop>>(server)) // a copy: a pick may throw a drop back at once
            {
                var d = kv.Value;
                // An expired drop gets a MsgPick with no picker, master or item, which clients
                // treat as a plain removal.
                if (Time.time - d.born > Despawn)
                { (taken ?? (taken = new List<uint>())).Add(kv.Key); new MsgPick { uid = kv.Key }.Send(NetworkDestination.Clients); continue; } // despawned
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    var body = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                    // Only living Steve bodies pick items up; the first matching player in
                    // instance order takes the drop.
                    if (!body || body.bodyIndex != steveIdx || !body.healthComponent || !body.healthComponent.alive) continue;
                    // PickDelay equals the client's 0.6 s flight time, so nobody takes a drop
                    // before it visibly lands; the thrower waits 1.5 s.
                    float gate = body.netId == d.thrower ? ThrowDelay : PickDelay;
                    if (Time.time - d.born < gate) continue; // not picked while still in-air
                    var off = body.footPosition - d.land;
                    // A foot offset of (1.0, 0.5, 1.2) is about 1.56 horizontally and 0.5
                    // vertically, so it is picked; (1.5, 0, 1.0) is about 1.80 and is not.
                    if (new Vector2(off.x, off.z).magnitude > PickRadius || Mathf.Abs(off.y) > 2.5f) continue;
                    (taken ?? (taken = new List<uint>())).Add(kv.Key);
                    new MsgPick { uid = kv.Key, picker = body.netId, master = pcmc.master.netId, item = d.item, count = (byte)Mathf.Min(d.count, 255), ench = d.ench }.Send(NetworkDestination.Clients);
                    break;
                }
            }
            if (taken != null) foreach (var u in taken) server.Remove(u);
        }

        // ---------------- client (visuals + pickup) ----------------

        static readonly Dictionary<uint, SteveDropEntity> visible = new Dictionary<uint, SteveDropEntity>();

        public static void ClientSpawn(uint uid, short item, int count, Vector3 pos, Vector3 land, bool stuck, Quaternion rot)
        {
            // Duplicate uids are ignored, so a repeated MsgDrop never makes a second entity.
            if (visible.ContainsKey(uid)) return;
            var obj = new GameObject("SteveDrop_" + uid);
            obj.transform.position = pos;
            var ent = obj.AddComponent<SteveDropEntity>();
            // These fields are set before the entity's Start runs, so Start already sees land,
            // stuck and the launch position as its start.
            ent.item = item; ent.count = count; ent.land = land; ent.stuck = stuck; ent.stuckRot = rot;
            visible[uid] = ent;
        }
        // Every client shows the pickup; only the picker's owning client adds the item.
        public static void ClientPick(uint uid, NetworkInstanceId picker, NetworkInstanceId masterId, short item, int count, string ench)
        {
            if (visible.TryGetValue(uid, out var ent) && ent)
            {
                // An Invalid or unfound picker gives FlyTo null, which removes the visual at once.
                var pObj = picker != NetworkInstanceId.Invalid ? Util.FindNetworkObject(picker) : null;
                ent.FlyTo(pObj ? pObj.transform : null); // fly to its Steve and vanish
            }
            // Removed even when no entity was found, so the map never keeps a uid the server has
            // dropped.
            visible.Remove(uid);
            // Item 0 or no master marks a despawn, with nothing to add.
            if (item == 0 || masterId == NetworkInstanceId.Invalid) return;
            var mo = Util.FindNetworkObject(masterId);
            var master = mo ? mo.GetComponent<CharacterMaster>() : null;
            // Every client receives MsgPick; only the client with authority over the master adds
            // the stack, so it is added exactly once.
            if (!master || !master.hasAuthority) return;   // only the owning client is authoritative
            var body = master.GetBody();
            var inv = SteveInventory.Of(body);
            if (!inv) return;
            SteveAudio.Play("pop");
            int leftover = inv.Add(new McStack(item, count, string.IsNullOrEmpty(ench) ? null : ench));
            // Overflow goes back through the server with this body as thrower, so ThrowDelay keeps
            // it from being picked straight back up.
            if (leftover > 0 && body) Throw(body, new McStack(item, leftover, ench), Vector3.up * 3f); // inventory full → drop back
        }
    }

    public class MsgDrop : INetMessage
    {
        public uint uid; public short item; public byte count;
        public Vector3 pos, land;
        public bool stuck;
        public Quaternion rot = Quaternion.identity;
        /// <summary>
        /// Deserialize must read the fields in exactly the order Serialize writes them.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(uid); w.Write(item); w.Write(count); w.Write(pos); w.Write(land); w.Write(stuck); w.Write(rot); }
        public void Deserialize(NetworkReader r) { uid = r.ReadUInt32(); item = r.ReadInt16(); count = r.ReadByte(); pos = r.ReadVector3(); land = r.ReadVector3(); stuck = r.ReadBoolean(); rot = r.ReadQuaternion(); }
        public void OnReceived() => SteveDrops.ClientSpawn(uid, item, count, pos, land, stuck, rot);
    }
    // Found arrow → server spawns a stuck arrow where the shower lands, and
    // broadcasts it exactly like a normal drop.
    public class MsgStuckArrow : INetMessage
    {
        public Vector3 pos; public Quaternion rot;
        public void Serialize(NetworkWriter w) { w.Write(pos); w.Write(rot); }
        public void Deserialize(NetworkReader r) { pos = r.ReadVector3(); rot = r.ReadQuaternion(); }
        /// <summary>
        /// Runs on the server: always one arrow, with no velocity and no thrower, placed as a stuck
        /// drop.
        /// </summary>
        public void OnReceived() => SteveDrops.ServerSpawn(McItems.Id("arrow"), 1, pos, Vector3.zero, NetworkInstanceId.Invalid, null, true, rot);
    }
    public class MsgPick : INetMessage
    {
        public uint uid; public short item; public byte count;
        public NetworkInstanceId picker = NetworkInstanceId.Invalid;
        public NetworkInstanceId master = NetworkInstanceId.Invalid;
        public string ench = "";
        /// <summary>
        /// picker and master are written before item, unlike the field order, and Deserialize
        /// follows the written order. A null enchant goes out as an empty string, which ClientPick
        /// reads as none.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(uid); w.Write(picker); w.Write(master); w.Write(item); w.Write(count); w.Write(ench ?? ""); }
        public void Deserialize(NetworkReader r) { uid = r.ReadUInt32(); picker = r.ReadNetworkId(); master = r.ReadNetworkId(); item = r.ReadInt16(); count = r.ReadByte(); ench = r.ReadString(); }
        public void OnReceived() => SteveDrops.ClientPick(uid, picker, master, item, count, ench);
    }
    public class MsgThrow : INetMessage
    {
        public short item; public byte count;
        public Vector3 pos, vel;
        public NetworkInstanceId thrower;
        public string ench = "";
        public void Serialize(NetworkWriter w) { w.Write(item); w.Write(count); w.Write(pos); w.Write(vel); w.Write(thrower); w.Write(ench ?? ""); }
        public void Deserialize(NetworkReader r) { item = r.ReadInt16(); count = r.ReadByte(); pos = r.ReadVector3(); vel = r.ReadVector3(); thrower = r.ReadNetworkId(); ench = r.ReadString(); }
        /// <summary>
        /// Runs on the server; an empty enchant string becomes null again before spawning.
        /// </summary>
        public void OnReceived() => SteveDrops.ServerSpawn(item, count, pos, vel, thrower, string.IsNullOrEmpty(ench) ? null : ench, false, Quaternion.identity);
    }
    // Client → server: which item/block the local Steve is holding, relayed
    // to everyone (screen shows locals directly; this covers other players).
    public class MsgHeld : INetMessage
    {
        public NetworkInstanceId body;
        public short item; public short off;
        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(item); w.Write(off); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); item = r.ReadInt16(); off = r.ReadInt16(); }
        /// <summary>
        /// Runs on the server and only relays the values to every client.
        /// </summary>
        public void OnReceived()
        { new MsgHeldAll { body = body, item = item, off = off }.Send(NetworkDestination.Clients); }
    }
    public class MsgHeldAll : INetMessage
    {
        public NetworkInstanceId body;
        public short item; public short off;
        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(item); w.Write(off); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); item = r.ReadInt16(); off = r.ReadInt16(); }
        public void OnReceived()
        {
            var obj = Util.FindNetworkObject(body);
            var c = obj ? obj.GetComponent<SteveController>() : null;
            // Controllers with a local inventory keep their own held items, so the relay only
            // updates other players' Steves.
            if (c && !c.HasLocalInventory) { c.heldId = item; c.offId = off; }
        }
    }
}
