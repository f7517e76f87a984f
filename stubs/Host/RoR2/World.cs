// Stand-in for the game's code (RoR2): the run and the stage with their events, the scene's info and
// ground node graph, the director that places spawn cards on nodes, the scene catalog, the
// application's random generator, pause and event-system state, screen shake, the console's convars.
using System;
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunDestroyGlobal;

        public int stageClearCount { get; internal set; }
        float startTime;

        // Grows with the run's minutes and with every stage cleared.
        public float difficultyCoefficient => (1f + 0.05f * (Time.time - startTime) / 60f) * (1f + 0.25f * stageClearCount);

        void Awake() { instance = this; startTime = Time.time; }
        void OnDestroy()
        {
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    // The stage's events fire when it starts (before the first update after it was loaded).
    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin, onStageStartGlobal;
        public SceneDef sceneDef;

        void Awake() => instance = this;
        void Start()
        {
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
            onStageStartGlobal?.Invoke(this);
        }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;

        /// <summary>
        /// Only the ground graph exists in this stub: Air and Rail give null, unlike the game's
        /// SceneInfo, which also holds air and rail node graphs, so DirectorCore spawns nothing for
        /// cards on those graphs.
        /// </summary>
        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType type) => type == MapNodeGroup.GraphType.Ground ? groundNodes : null;

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
    }

    public enum SceneType { Invalid = -1, Menu, Stage }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType = SceneType.Invalid;
    }

    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef { get; internal set; }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public bool sendOverNetwork, occupyPosition;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public NodeFlags requiredFlags, forbiddenFlags;
        public int directorCreditCost;

        // The card's object at the spot (null if it cannot be made).
        internal virtual GameObject Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            var go = Instantiate(prefab, position, rotation);
            if (sendOverNetwork) NetworkServer.Spawn(go);
            return go;
        }
    }

    // A master (on the request's team) and its body, feet on the spot.
    public class CharacterSpawnCard : SpawnCard
    {
        public bool noElites;

        internal override GameObject Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            var go = Instantiate(prefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            if (!master) { DestroyImmediate(go); return null; }
            if (request.teamIndexOverride.HasValue) master.teamIndex = request.teamIndexOverride.Value;
            NetworkServer.Spawn(go);
            var body = master.SpawnBody(position, rotation);
            if (!body) { DestroyImmediate(go); return null; }
            TeleportHelper.TeleportBody(body, position);
            return go;
        }
    }

    public class DirectorPlacementRule
    {
        /// <summary>
        /// Only two placement modes here; the game's DirectorPlacementRule also has Direct,
        /// NearestNode and ApproximateSimple.
        /// </summary>
        public enum PlacementMode { Approximate, Random }
        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public float minDistance, maxDistance;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard; this.placementRule = placementRule; this.rng = rng;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        const int teamMemberLimit = 40;
        readonly HashSet<int> occupied = new HashSet<int>();

        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }

        // Places the card on a usable node of its graph (hull, flags, free if it occupies): Random any,
        // Approximate one between min and max distance from the target.
        // Returns the spawned object, or null when no place or no room on the team is left.
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            var card = request?.spawnCard;
            var rule = request?.placementRule;
            if (!card || !card.prefab || rule == null) return null;
            if (!request.ignoreTeamMemberLimit && request.teamIndexOverride.HasValue
                && TeamComponent.GetTeamMembers(request.teamIndexOverride.Value).Count >= teamMemberLimit) return null;
            var rng = request.rng ?? RoR2Application.rng;
            var graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(card.nodeGraphType) : null;
            if (!graph) return null;
            var mask = (HullMask)(1 << (int)card.hullSize);
            bool near = rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate;
            if (near && !rule.spawnOnTarget) return null;
            var candidates = new List<NodeIndex>();
            foreach (var n in graph.GetActiveNodesForHullMask(mask))
            {
                var flags = graph.nodes[n.nodeIndex].flags;
                if ((flags & card.requiredFlags) != card.requiredFlags || (flags & card.forbiddenFlags) != 0) continue;
                if (card.occupyPosition && occupied.Contains(n.nodeIndex)) continue;
                if (near)
                {
                    float d = Vector3.Distance(graph.nodes[n.nodeIndex].position, rule.spawnOnTarget.position);
                    if (d < rule.minDistance || d > rule.maxDistance) continue;
                }
                candidates.Add(n);
            }
            if (candidates.Count == 0) return null;
            var pick = candidates[rng.RangeInt(0, candidates.Count)];
            var go = card.Spawn(graph.nodes[pick.nodeIndex].position, Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f), request);
            if (go && card.occupyPosition) occupied.Add(pick.nodeIndex);
            return go;
        }
    }

    public static class RoR2Application
    {
        public static Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)DateTime.UtcNow.Ticks);
    }

    // The xoroshiro128+ generator, seeded through splitmix64.
    public class Xoroshiro128Plus
    {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            ulong Mix() { seed += 0x9E3779B97F4A7C15UL; ulong z = seed; z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL; return z ^ (z >> 31); }
            s0 = Mix(); s1 = Mix();
        }

        static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, r = a + b;
                b ^= a;
                s0 = Rotl(a, 24) ^ b ^ (b << 16);
                s1 = Rotl(b, 37);
                return r;
            }
        }
        public uint nextUint => (uint)(nextUlong >> 32);
        public float nextNormalizedFloat => (nextUint >> 8) * (1f / (1 << 24));
        public int RangeInt(int minInclusive, int maxExclusive)
            => maxExclusive > minInclusive ? minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive)) : minInclusive;
        public float RangeFloat(float minInclusive, float maxExclusive) => minInclusive + (maxExclusive - minInclusive) * nextNormalizedFloat;
    }

    public static class PauseManager
    {
        public static bool isPaused { get; set; }
    }

    public static class MPEventSystemManager
    {
        // The first local user's event system (its cursorOpenerCount shows the mouse cursor when > 0).
        public static RoR2.UI.MPEventSystem primaryEventSystem { get; internal set; }
    }

    public struct Wave
    {
        public float amplitude, frequency, cycleOffset;
        public float Evaluate(float t) => amplitude * Mathf.Sin(2f * Mathf.PI * (frequency * t + cycleOffset));
    }

    // Shakes cameras within radius for duration seconds (weaker with distance, and with time if it decays).
    public class ShakeEmitter : MonoBehaviour
    {
        static readonly List<ShakeEmitter> live = new List<ShakeEmitter>();
        public Wave wave;
        public float duration, radius;
        public bool amplitudeTimeDecay = true;
        float startTime;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var e = go.AddComponent<ShakeEmitter>();
            e.wave = wave; e.duration = duration; e.radius = radius; e.amplitudeTimeDecay = amplitudeTimeDecay;
            Destroy(go, Mathf.Max(0f, duration));
            return e;
        }

        void OnEnable() { startTime = Time.time; live.Add(this); }
        void OnDisable() => live.Remove(this);

        // The sum of the live emitters' vertical displacement at a point.
        public static Vector3 OffsetAt(Vector3 point)
        {
            float y = 0f;
            foreach (var e in live)
            {
                float age = Time.time - e.startTime;
                float dist = Vector3.Distance(point, e.transform.position);
                if (age > e.duration || dist > e.radius || e.radius <= 0f) continue;
                float w = (1f - dist / e.radius) * (e.amplitudeTimeDecay && e.duration > 0f ? 1f - age / e.duration : 1f);
                y += e.wave.Evaluate(age) * w;
            }
            return new Vector3(0f, y, 0f);
        }
    }

    public class BaseConVar
    {
        public readonly string name;
        string value;
        public BaseConVar(string name, string defaultValue) { this.name = name; value = defaultValue; }
        public string GetString() => value;
        public void SetString(string newValue) => value = newValue ?? "";
    }

    // The game's console: holds the convars (the audio volumes, 0-100).
    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        readonly Dictionary<string, BaseConVar> convars = new Dictionary<string, BaseConVar>(StringComparer.OrdinalIgnoreCase);

        void Awake()
        {
            instance = this;
            // Only these two volume convars exist in this stub, so FindConVar gives null for any
            // other name, unlike the game's console, which registers many convars.
            foreach (var n in new[] { "volume_master", "volume_sfx" }) convars[n] = new BaseConVar(n, "100");
        }
        void OnDestroy() { if (instance == this) instance = null; }

        public BaseConVar FindConVar(string name) => name != null && convars.TryGetValue(name, out var cv) ? cv : null;
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte { None = 0, NoCharacterSpawn = 4 }

    public static class MapNodeGroup
    {
        public enum GraphType { Ground, Air, Rail }
    }

    public struct NodeIndex
    {
        public int nodeIndex;
        public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
    }

    // Points a character of some hull can stand on.
    public class NodeGraph : ScriptableObject
    {
        internal struct Node { public Vector3 position; public HullMask forbiddenHulls; public NodeFlags flags; }
        internal Node[] nodes = new Node[0];

        internal void SetNodes(IList<Vector3> positions, NodeFlags flags = NodeFlags.None)
        {
            nodes = new Node[positions.Count];
            for (int i = 0; i < nodes.Length; i++) nodes[i] = new Node { position = positions[i], flags = flags };
        }

        // Nodes that no hull in the mask is kept off.
        public List<NodeIndex> GetActiveNodesForHullMask(HullMask hullMask)
        {
            var r = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++) if ((nodes[i].forbiddenHulls & hullMask) == 0) r.Add(new NodeIndex(i));
            return r;
        }

        public bool GetNodePosition(NodeIndex index, out Vector3 position)
        {
            bool ok = index.nodeIndex >= 0 && index.nodeIndex < nodes.Length;
            position = ok ? nodes[index.nodeIndex].position : Vector3.zero;
            return ok;
        }

    }
}
