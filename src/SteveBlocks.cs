/*
 * Keeps the block layer. The server holds one map from cell to block id and is the authority for
 * it, and every peer turns the broadcasts into GameObjects per cell. A moment after each stage
 * starts, the server scatters trees, rocks, sand and dirt over ground nodes, then sends the result
 * in MsgBlocks batches. Breaking, placing, igniting and blasts change the server map first and
 * then broadcast. Each broadcast carries an effect code: 0 sets the block silently, 1 plays the
 * break effect, 2 plays the place sound and 3 shows an explosion burst. Clients drop their
 * rendered blocks at every stage start and ask for the current set again, and the end of a run
 * clears both sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    // server-authoritative block layer: generated on each stage and synced
    // to clients as cell/block id pairs
    public static class SteveBlocks
    {
        /// <summary>
        /// Generate gates stage generation. Each count is the number of placement attempts for that
        /// kind of feature, and an attempt is skipped when Pick finds no node far enough from
        /// earlier ones.
        /// </summary>
        public static bool Generate = true;
        public static int Trees = 24, Rocks = 22, Sands = 8, Dirts = 10;
        /// <summary>
        /// B is the edge length of a cell in world units, and Cell and Center both use it. For
        /// example, x = 1.0 gives cell floor(1.0 / 0.96) = 1, whose center x is 1.5 * 0.96 = 1.44.
        /// </summary>
        public static float B { get { return 0.96f; } }
        /// <summary>
        /// Cells missing from this map count as empty (id 0). It is filled only while NetworkServer
        /// is active.
        /// </summary>
        private static readonly Dictionary<Vector3Int, short> server =
            new Dictionary<Vector3Int, short>();
        /// <summary>
        /// Holds what this peer has rendered. Each entry owns its GameObject, which is destroyed
        /// when the cell is replaced or in ClearClient.
        /// </summary>
        private static readonly Dictionary<Vector3Int, (short id, GameObject obj)> client =
            new Dictionary<Vector3Int, (short, GameObject)>();
        private static MonoBehaviour host;
        private static Mesh cube;
        /// <summary>
        /// Caches squashed meshes keyed by the exact height value.
        /// </summary>
        private static readonly Dictionary<float, Mesh> lowMeshes = new Dictionary<float, Mesh>();

        /// <summary>
        /// Registers the six message types and hooks the stage and run events. Each call subscribes
        /// the handlers again.
        /// </summary>
        public static void Install(MonoBehaviour plugin)
        {
            host = plugin;
            NetworkingAPI.RegisterMessageType<MsgBlocks>();
            NetworkingAPI.RegisterMessageType<MsgBreak>();
            NetworkingAPI.RegisterMessageType<MsgPlace>();
            NetworkingAPI.RegisterMessageType<MsgBlocksRequest>();
            NetworkingAPI.RegisterMessageType<MsgIgnite>();
            NetworkingAPI.RegisterMessageType<MsgTntPrime>();
            Stage.onServerStageBegin += OnStage;
            // Runs on every peer. Rendered blocks are dropped at each stage start, and
            // RequestLater then asks the server for the current set.
            Stage.onStageStartGlobal += _ => { ClearClient(); if (host) host.StartCoroutine(RequestLater()); };
            Run.onRunDestroyGlobal += _ => { server.Clear(); ClearClient(); };
        }

        private static void ClearClient()
        {
            foreach (var v in client.Values) if (v.obj) UnityEngine.Object.Destroy(v.obj);
            client.Clear();
        }

        private static IEnumerator RequestLater()
        {
            yield return new WaitForSeconds(1f);
            // The request goes out only when SteveDrops.AnySteve() is true.
            if (SteveDrops.AnySteve()) new MsgBlocksRequest().Send(NetworkDestination.Server);
        }

        public static void ServerSendAll()
        {
            // Does nothing on a client or when the server map is empty.
            if (!NetworkServer.active || server.Count == 0) return;
            var all = new List<(Vector3Int, short)>();
            foreach (var kv in server) all.Add((kv.Key, kv.Value));
            // A full resend uses fx 0. ClientSet returns early for cells that already show the
            // same id with a live object, so cells that did not change are left alone.
            Broadcast(all, 0);
        }

        public static short ServerAt(Vector3Int c)
        { short id; return server.TryGetValue(c, out id) ? id : (short)0; }

        /// <summary>
        /// FloorToInt rounds negative coordinates down, so x = -0.1 falls in cell -1, not cell 0.
        /// </summary>
        public static Vector3Int Cell(Vector3 p)
        { return new Vector3Int(Mathf.FloorToInt(p.x / B), Mathf.FloorToInt(p.y / B),
            Mathf.FloorToInt(p.z / B)); }

        public static Vector3 Center(Vector3Int c)
        { return new Vector3((c.x + .5f) * B, (c.y + .5f) * B, (c.z + .5f) * B); }

        /// <summary>
        /// Reads this peer's rendered view, while ServerAt reads the authoritative map. A host has
        /// both.
        /// </summary>
        public static short At(Vector3Int c)
        {
            (short id, GameObject obj) v;
            return client.TryGetValue(c, out v) ? v.id : (short)0;
        }

        private static void OnStage(Stage stage)
        {
            // The map is cleared even when generation is then skipped, so blocks from the previous
            // stage never remain on the server.
            server.Clear();
            if (!Generate || !NetworkServer.active || !host || !SteveDrops.AnySteve()) return;
            host.StartCoroutine(GenerateLater());
        }

        private static IEnumerator GenerateLater()
        {
            // Waits 1.5 seconds before reading the ground graph. The conditions checked in OnStage
            // are not checked again after the wait.
            yield return new WaitForSeconds(1.5f);
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!graph) yield break;
            var nodes = graph.GetActiveNodesForHullMask(HullMask.Human);
            if (nodes == null || nodes.Count == 0) yield break;
            var used = new List<Vector3>();
            var changes = new List<(Vector3Int, short)>();
            var oak = McItems.Id("oak_log"); var leaf = McItems.Id("oak_leaves");
            var stone = McItems.Id("stone"); var sand = McItems.Id("sand");
            var coal = McItems.Id("coal_ore"); var iron = McItems.Id("iron_ore");
            var gold = McItems.Id("gold_ore"); var diamond = McItems.Id("diamond_ore");
            var lapis = McItems.Id("lapis_ore"); var obs = McItems.Id("obsidian");
            // Tries up to 30 random active Human-hull ground nodes. A node is rejected if it lies
            // within the spacing of any earlier pick, and the used list is shared by every feature
            // kind. Returns null after 30 failures.
            Vector3? Pick(float spacing)
            {
                for (int tries = 0; tries < 30; tries++)
                {
                    Vector3 p;
                    if (!graph.GetNodePosition(nodes[UnityEngine.Random.Range(0, nodes.Count)],
                        out p)) continue;
                    bool ok = true;
                    foreach (var q in used) if ((q - p).sqrMagnitude < spacing * spacing)
                    { ok = false; break; }
                    if (ok) { used.Add(p); return p; }
                }
                return null;
            }
            // The first write to a cell wins unless overwrite is set. Every write is also recorded
            // in changes for the single broadcast at the end.
            void Put(Vector3Int c, short id, bool overwrite = false)
            {
                if (!overwrite && server.ContainsKey(c)) return;
                server[c] = id; changes.Add((c, id));
            }
            for (int i = 0; i < Trees; i++)
            {
                var p = Pick(10f); if (p == null) continue;
                // The small upward nudge puts a node lying on a cell boundary, or a hair below it,
                // into the cell above.
                var b = Cell((Vector3)p + Vector3.up * .05f);
                // The trunk is 4 to 6 tall, since the integer Range excludes its upper bound, and
                // top is the highest trunk cell. For example, b.y = 10 and trunk = 5 give top =
                // 14, so leaves fill y 12 to 15.
                int trunk = UnityEngine.Random.Range(4, 7); int top = b.y + trunk - 1;
                for (int y = top - 2; y <= top + 1; y++)
                {
                    // The two lower leaf layers have radius 2 and the two upper ones radius 1.
                    // Corners are always dropped on the top layer and dropped half the time on the
                    // others.
                    int r = y >= top ? 1 : 2;
                    for (int dx = -r; dx <= r; dx++) for (int dz = -r; dz <= r; dz++)
                    {
                        if (Mathf.Abs(dx) == r && Mathf.Abs(dz) == r && (y == top + 1 ||
                            UnityEngine.Random.value < .5f)) continue;
                        Put(new Vector3Int(b.x + dx, y, b.z + dz), leaf);
                    }
                }
                // The trunk is written after the leaves with overwrite, so it replaces the leaf
                // cells in its own column.
                for (int y = 0; y < trunk; y++) Put(new Vector3Int(b.x, b.y + y, b.z), oak, true);
            }
            for (int i = 0; i < Rocks; i++)
            {
                var p = Pick(8f); if (p == null) continue;
                var b = Cell((Vector3)p + Vector3.up * .05f);
                // The base is 3x3. A second layer sits only on the center and its four edge
                // neighbours, a plus shape, and 15% of those upper cells are skipped.
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                for (int y = 0; y <= (Mathf.Abs(dx) + Mathf.Abs(dz) <= 1 ? 1 : 0); y++)
                {
                    if (UnityEngine.Random.value < .15f && y == 1) continue;
                    float r = UnityEngine.Random.value;
                    // The thresholds are cumulative, giving obsidian 1.5%, diamond 2%, lapis 3.5%,
                    // gold 4%, iron 10%, coal 16% and stone 63%.
                    short id = r < .015f ? obs : r < .035f ? diamond : r < .07f ? lapis
                        : r < .11f ? gold : r < .21f ? iron : r < .37f ? coal : stone;
                    Put(new Vector3Int(b.x + dx, b.y + y, b.z + dz), id);
                }
            }
            for (int i = 0; i < Sands; i++)
            {
                var p = Pick(8f); if (p == null) continue;
                var b = Cell((Vector3)p + Vector3.up * .05f);
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                    if (UnityEngine.Random.value < .85f) Put(new Vector3Int(b.x + dx, b.y, b.z + dz), sand);
            }
            var dirt = McItems.Id("dirt");
            for (int i = 0; i < Dirts; i++)
            {
                var p = Pick(7f); if (p == null) continue;
                var b = Cell((Vector3)p + Vector3.up * .05f);
                // r is either 1 or 2.
                int r = UnityEngine.Random.Range(1, 3);
                for (int dx = -r; dx <= r; dx++) for (int dz = -r; dz <= r; dz++)
                {
                    int d = Mathf.Abs(dx) + Mathf.Abs(dz);
                    // Inside the square, only cells with a Manhattan distance of at most r+1 are
                    // used, and 15% of them are skipped. Cells with d <= r-1 get a second layer
                    // 70% of the time, so with r = 1 only the center can be stacked.
                    if (d > r + 1 || UnityEngine.Random.value < .15f) continue;
                    Put(new Vector3Int(b.x + dx, b.y, b.z + dz), dirt);
                    if (d <= r - 1 && UnityEngine.Random.value < .7f) Put(new Vector3Int(b.x + dx, b.y + 1, b.z + dz), dirt);
                }
            }
            // The whole stage's features go out in one broadcast with fx 0.
            Broadcast(changes, 0);
        }

        private static void Broadcast(List<(Vector3Int, short)> changes, byte fx)
        {
            // Sends chunks of at most 150 pairs. For example, 320 changes become batches of 150,
            // 150 and 20, and an empty list sends nothing.
            for (int i = 0; i < changes.Count; i += 150)
                new MsgBlocks { list = changes.GetRange(i, Mathf.Min(150, changes.Count - i)),
                    fx = fx }.Send(NetworkDestination.Clients);
        }

        public static void ServerBreak(Vector3Int c, string tool, int level)
        { ServerBreak(c, tool, level, NetworkInstanceId.Invalid, 0); }

        public static void ServerBreak(Vector3Int c, string tool, int level,
            NetworkInstanceId breaker, int fortune)
        {
            short id;
            // Quietly ignores empty cells and calls made on a client.
            if (!NetworkServer.active || !server.TryGetValue(c, out id)) return;
            server.Remove(c);
            // The removal is broadcast before any drop is decided, with fx 1 for the break sound
            // and particles.
            Broadcast(new List<(Vector3Int, short)> { (c, (short)0) }, 1);
            // Called before the harvest check, so it runs even when the block gives no drop.
            SteveSurvival.ServerDropFurnace(c, Center(c));
            var m = McItems.Get(id);
            // With the wrong tool or level, the block is still gone but gives no drop and no XP.
            if (m == null || !CanHarvest(m, tool, level)) return;
            string drop = m.drop;
            // Leaves give an apple 5% of the time, otherwise a stick 2% of the time, otherwise an
            // empty drop key.
            if (m.key == "oak_leaves")
                drop = UnityEngine.Random.value < .05f ? "apple"
                    : UnityEngine.Random.value < .02f ? "stick" : "";
            // A null drop means the block drops itself. Any other key is turned into an id, and id
            // 0 spawns nothing.
            short rid = drop == null ? id : McItems.Id(drop);
            int n = UnityEngine.Random.Range(m.dropMin, m.dropMax + 1);
            if (fortune > 0 && m.key.EndsWith("_ore") && m.key != "iron_ore" && m.key != "gold_ore")
                n *= Mathf.Max(0, UnityEngine.Random.Range(0, fortune + 2) - 1) + 1;
            if (rid != 0 && n > 0)
                SteveDrops.ServerSpawn(rid, n, Center(c), new Vector3(
                    UnityEngine.Random.Range(-1f, 1f), 3f, UnityEngine.Random.Range(-1f, 1f)),
                    NetworkInstanceId.Invalid);
            // blocks with an XP range give the breaker's master XP at the block
            if (m.xpMax > 0 && breaker != NetworkInstanceId.Invalid)
            {
                // If the breaker's object can no longer be found, no XP is given.
                var go = Util.FindNetworkObject(breaker);
                var body = go ? go.GetComponent<CharacterBody>() : null;
                if (body && body.master)
                    SteveXp.ServerGive(body.master,
                        UnityEngine.Random.Range(m.xpMin, m.xpMax + 1), Center(c));
            }
        }

        // blast around pos: r is the radius in blocks
        public static void ServerExplode(Vector3 pos, CharacterBody igniter)
        { ServerExplode(pos, igniter, SteveTnt.BlockRadius); }

        /// <summary>
        /// r is in blocks. Each block's distance, also in blocks, is compared with r times a random
        /// 0.7 to 1.0, which gives a ragged edge. For example, with r = 4, a block 3.2 blocks away
        /// is removed only when the factor is at least 0.8, about two thirds of the time.
        /// </summary>
        public static void ServerExplode(Vector3 pos, CharacterBody igniter, float r)
        {
            // Only blocks in the server map are affected.
            if (!NetworkServer.active || server.Count == 0) return;
            short tnt = McItems.Id("tnt");
            var changes = new List<(Vector3Int, short)>();
            var refunds = new Dictionary<short, int>();
            // Iterates over a copy because the loop removes entries from server.
            foreach (var kv in new List<KeyValuePair<Vector3Int, short>>(server))
            {
                if ((Center(kv.Key) - pos).magnitude / B > r
                    * (.7f + .3f * UnityEngine.Random.value)) continue;
                server.Remove(kv.Key); changes.Add((kv.Key, (short)0));
                // TNT caught in the blast is primed with a 0.5 to 1.5 second fuse and gives no
                // drop, which produces chain reactions.
                if (kv.Value == tnt)
                {
                    ServerPrime(Center(kv.Key), UnityEngine.Random.Range(.5f, 1.5f), igniter);
                    continue;
                }
                SteveSurvival.ServerDropFurnace(kv.Key, Center(kv.Key));
                var m = McItems.Get(kv.Value);
                if (m == null) continue;
                string drop = m.drop;
                if (m.key == "oak_leaves")
                    drop = UnityEngine.Random.value < .05f ? "apple"
                        : UnityEngine.Random.value < .02f ? "stick" : "";
                short rid = drop == null ? kv.Value : McItems.Id(drop);
                if (rid == 0) continue;
                int n;
                // Refunds are totalled per id. Unlike ServerBreak, there is no harvest-tool check
                // here and no fortune bonus.
                refunds[rid] = (refunds.TryGetValue(rid, out n) ? n : 0)
                    + UnityEngine.Random.Range(m.dropMin, m.dropMax + 1);
            }
            if (changes.Count > 0) Broadcast(changes, 3);
            // Spawns stacks of at most 64, so a total of 150 becomes 64, 64 and 22.
            foreach (var kv in refunds)
                for (int n = kv.Value; n > 0; n -= 64)
                    SteveDrops.ServerSpawn(kv.Key, Mathf.Min(64, n), pos + Vector3.up,
                        new Vector3(UnityEngine.Random.Range(-4f, 4f),
                            UnityEngine.Random.Range(5f, 8f),
                            UnityEngine.Random.Range(-4f, 4f)), NetworkInstanceId.Invalid);
        }

        // a placed TNT block is removed and primed instead of being broken
        public static void ServerIgnite(Vector3Int c, NetworkInstanceId igniter)
        {
            // Acts only when the cell holds TNT.
            if (!NetworkServer.active || ServerAt(c) != McItems.Id("tnt")) return;
            server.Remove(c);
            // Uses fx 0, so the block vanishes without break effects.
            Broadcast(new List<(Vector3Int, short)> { (c, (short)0) }, 0);
            var go = igniter != NetworkInstanceId.Invalid ? Util.FindNetworkObject(igniter) : null;
            ServerPrime(Center(c), SteveTnt.Fuse, go ? go.GetComponent<CharacterBody>() : null);
        }

        public static void ServerPrime(Vector3 pos, float fuse, CharacterBody igniter)
        {
            // Sent to all clients, so every peer, the host included, creates its own primed object
            // through ClientPrime.
            new MsgTntPrime { pos = pos, fuse = fuse,
                igniter = igniter ? igniter.netId : NetworkInstanceId.Invalid
                }.Send(NetworkDestination.Clients);
        }

        public static void ClientPrime(Vector3 pos, float fuse, NetworkInstanceId igniter)
        {
            var go = new GameObject("SteveTntPrimed");
            go.transform.position = pos;
            var t = go.AddComponent<SteveTntBlock>();
            var owner = igniter != NetworkInstanceId.Invalid
                ? Util.FindNetworkObject(igniter) : null;
            t.igniter = owner ? owner.GetComponent<CharacterBody>() : null;
            t.fuse = fuse;
            // only the server's copy is authoritative
            t.authority = NetworkServer.active;
        }

        public static void ServerPlace(Vector3Int c, short id)
        {
            // Refuses occupied cells and ids unknown to McItems.
            if (!NetworkServer.active || server.ContainsKey(c) || McItems.Get(id) == null) return;
            server[c] = id;
            Broadcast(new List<(Vector3Int, short)> { (c, id) }, 2);
        }

        public static bool CanHarvest(McItem block, string tool, int level)
        {
            // A negative harvestLevel means any tool, or none at all, harvests the block.
            if (block.harvestLevel < 0) return true;
            // Needs an exact tool string match and a level at least the block's harvest level.
            return tool == block.harvestTool && level >= block.harvestLevel;
        }

        /// <summary>
        /// A matching tool sets speed by mining level: level 0 is 2 (12 for golden tools), level 1
        /// is 4, level 2 is 6, level 3 is 8 and higher levels are 9. Efficiency e adds e² + 1. The
        /// time is hardness times 1.5 (harvestable) or 5, divided by speed, with a floor of 0.05.
        /// For example, hardness 3 with a harvestable level-1 tool and efficiency 2 gives speed 9
        /// and time 0.5.
        /// </summary>
        public static float BreakTime(McItem block, McItem held, int efficiency = 0)
        {
            float speed = 1f; bool mine = held != null && block.harvestTool != null
                && held.toolType == block.harvestTool;
            if (mine) { speed = held.miningLevel == 0 ? (held.key.StartsWith("golden") ? 12f : 2f)
                : held.miningLevel == 1 ? 4f : held.miningLevel == 2 ? 6f
                : held.miningLevel == 3 ? 8f : 9f;
                if (efficiency > 0) speed += efficiency * efficiency + 1; }
            bool harvestable = CanHarvest(block, held != null ? held.toolType : null,
                held != null ? held.miningLevel : -1);
            // A sword on leaves overrides the speed to 1.5, replacing any efficiency bonus.
            if (held != null && held.toolType == "sword" && block.key == "oak_leaves") speed = 1.5f;
            return Mathf.Max(.05f, block.hardness * (harvestable ? 1.5f : 5f) / speed);
        }

        public static void ClientSet(Vector3Int c, short id, byte fx)
        {
            (short id, GameObject obj) old;
            if (client.TryGetValue(c, out old))
            {
                // Only fx 0 with the same id and a live object is a no-op. Every other case
                // rebuilds the cell.
                if (fx == 0 && old.id == id && old.obj) return;
                if (fx == 1) BreakFx(c, old.id);
                if (fx == 3)
                {
                    var om = McItems.Get(old.id);
                    SteveFx.Burst(om?.tex ?? "particle_generic_0.png", Center(c), 3,
                        4f, .7f, .14f, om?.tint ?? Color.white, 9f, B * .4f);
                }
                if (old.obj) UnityEngine.Object.Destroy(old.obj); client.Remove(c);
            }
            // Id 0 only removes the block.
            if (id == 0) return;
            var m = McItems.Get(id);
            // Ids with no visual leave no client entry, so At reports 0 for that cell.
            if (m == null || !McItems.Visual(id, out var mesh, out var mat)) return;
            // The full cube mesh is built once and shared.
            if (!cube) cube = SteveModel.BlockMesh(B);
            var go = new GameObject("SteveBlock_" + m.key);
            go.layer = LayerIndex.world.intVal;
            go.transform.position = Center(c);
            // Blocks shorter than 1 use a squashed mesh. Their collider shrinks to the same height
            // and shifts down so its bottom stays on the cell floor. For example, height 0.5 gives
            // size y 0.48 and center y -0.24.
            go.AddComponent<MeshFilter>().sharedMesh = m.height < 1f ? LowMesh(m.height) : cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(B, B * m.height, B);
            col.center = new Vector3(0f, -B * (1f - m.height) * .5f, 0f);
            client[c] = (id, go);
            // The place sound plays only for fx 2.
            if (fx == 2) SteveAudio.PlayAt("dig_" + m.sound, Center(c));
        }

        private static Mesh LowMesh(float h)
        {
            Mesh m;
            // A cache hit also requires that the cached mesh has not been destroyed.
            if (lowMeshes.TryGetValue(h, out m) && m) return m;
            var full = SteveModel.BlockMesh(B);
            var v = full.vertices;
            // Keeps the bottom at -B/2 and moves the top to B*h - B/2. For h = 0.5, the top lands
            // at 0.
            for (int i = 0; i < v.Length; i++) v[i].y = (v[i].y + B * .5f) * h - B * .5f;
            m = UnityEngine.Object.Instantiate(full);
            m.vertices = v; m.RecalculateBounds();
            lowMeshes[h] = m; return m;
        }

        private static void BreakFx(Vector3Int c, short id)
        {
            var m = McItems.Get(id); if (m == null) return;
            SteveAudio.PlayAt("dig_" + m.sound, Center(c));
            SteveFx.Burst(m.tex, Center(c), 14, 3f, .8f, .14f,
                m.tint, 9f, B * .4f);
        }
    }

    // block changes as (cell, block id) pairs plus an effect code
    public class MsgBlocks : INetMessage, ISerializableObject
    {
        public List<(Vector3Int, short)> list = new List<(Vector3Int, short)>();
        public byte fx;
        public void Serialize(NetworkWriter w)
        {
            // The wire format is an fx byte, a ushort count, then three int32 values and an int16
            // per entry, which is 14 bytes each. Broadcast keeps the count at 150 or fewer.
            w.Write(fx);
            w.Write((ushort)list.Count);
            foreach (var e in list) { w.Write(e.Item1.x); w.Write(e.Item1.y);
                w.Write(e.Item1.z); w.Write(e.Item2); }
        }
        public void Deserialize(NetworkReader r)
        {
            fx = r.ReadByte();
            int n = r.ReadUInt16();
            // The read order has to match Serialize exactly.
            for (int i = 0; i < n; i++) list.Add((new Vector3Int(r.ReadInt32(), r.ReadInt32(),
                r.ReadInt32()), r.ReadInt16()));
        }
        public void OnReceived()
        {
            // Applies the pairs in order, each with the message's one fx code.
            foreach (var e in list) SteveBlocks.ClientSet(e.Item1, e.Item2, fx);
        }
    }
}
