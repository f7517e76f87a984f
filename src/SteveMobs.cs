/*
 * Defines a set of blocky mob types and spawns them on the server during stages. Install fills
 * Defs through Def, then Build turns each def into a body prefab, a master prefab and a spawn
 * card, all cloned from base-game Lemurian or Beetle prefabs. A stage-begin hook arms two timers
 * that ServerUpdate checks on each call: one animal wave per stage and hostile waves near players
 * after that. ServerLoot rolls item pickups by mob kind. McMob keeps every enabled mob in a shared
 * list, which is used for the hostile cap and for passivity checks in target search.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using R2API;
using R2API.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    public static class SteveMobs
    {
        /// <summary>
        /// When false, ServerUpdate returns before any spawning.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Target number of animals placed once per stage; SpawnAnimals tries at most Animals * 3
        /// leaders to reach it.
        /// </summary>
        public static int Animals = 10;
        /// <summary>
        /// Cap on living hostile mobs, counted over McMob.All before each wave.
        /// </summary>
        public static int HostileMax = 6;
        /// <summary>
        /// Seconds between hostile waves. The first wave of a stage waits at least 30s and later
        /// waves at least 3s.
        /// </summary>
        public static float HostileInterval = 60f;

        /// <summary>
        /// Filled by Install in call order. Get searches it linearly, so the first def of a kind
        /// wins.
        /// </summary>
        public static readonly List<McMobDef> Defs = new List<McMobDef>();
        /// <summary>
        /// Time.time at which the next hostile wave is due; set on stage begin and again after each
        /// wave.
        /// </summary>
        private static float nextHostile;
        /// <summary>
        /// -1 and animalsDone = true mean no animal wave is armed, so nothing spawns before the
        /// first stage begins.
        /// </summary>
        private static float animalsAt = -1f;
        private static bool animalsDone = true;

        /// <summary>
        /// Returns null if the kind was never installed; Spawn treats a null def as a failed spawn.
        /// </summary>
        public static McMobDef Get(McMobKind k)
        {
            foreach (var d in Defs) if (d.kind == k) return d;
            return null;
        }

        /// <summary>
        /// Creates a def, appends it to Defs and returns it, so callers can set extra fields such
        /// as armor or modelScale. fu, fv, fw and fh give the face rectangle that Face cuts out of
        /// the texture, measured from the texture's top-left.
        /// </summary>
        private static McMobDef Def(McMobKind k, string key, string name, string tex, int tw, int th,
            float mcHp, float dmg, float speed, bool hostile, bool humanoid, string say, string hurt, string death,
            int fu, int fv, int fw, int fh)
        {
            var d = new McMobDef
            {
                kind = k, key = key, name = name, tex = tex, texW = tw, texH = th,
                // Minecraft hp × 4.5
                hp = mcHp * 4.5f,
                damage = dmg, speed = speed, hostile = hostile, humanoidBase = humanoid,
                say = say, hurt = hurt, death = death,
                faceU = fu, faceV = fv, faceW = fw, faceH = fh
            };
            Defs.Add(d);
            return d;
        }

        /// <summary>
        /// Order matters here: every Def call must run before the Skeleton range is set through Get
        /// and before the Build loop, which needs each def complete.
        /// </summary>
        public static void Install()
        {
            Def(McMobKind.Zombie,   "Zombie",   "Zumbi",   "mob_zombie.png",   64, 64, 20f, 15f, 5.5f, true,  true,  "zombie_say",   "zombie_hurt",   "zombie_death",   8, 8, 8, 8).armor = 8f;
            Def(McMobKind.Skeleton, "Skeleton", "Esqueleto","mob_skeleton.png",64, 32, 20f, 12f, 5.5f, true,  true,  "skeleton_say","skeleton_hurt","skeleton_death",8, 8, 8, 8);
            Def(McMobKind.Creeper,  "Creeper",  "Creeper", "mob_creeper.png",  64, 32, 20f, 14f, 5.0f, true,  true,  null,          "creeper_hurt",  "creeper_death",   8, 8, 8, 8);
            Def(McMobKind.Spider,   "Spider",   "Aranha",  "mob_spider.png",   64, 32, 16f, 11f, 8.5f, true,  false, "spider_say",   "spider_say",    "spider_death",    40,12, 8, 8);
            Def(McMobKind.Pig,      "Pig",      "Porco",   "mob_pig.png",      64, 64, 10f,  0f, 3.5f, false, false, "pig_say",      "pig_say",       "pig_death",       8, 8, 8, 8);
            Def(McMobKind.Cow,      "Cow",      "Vaca",    "mob_cow.png",      64, 64, 10f,  0f, 3.2f, false, false, "cow_say",      "cow_hurt",      "cow_hurt",        6, 6, 8, 8);
            Def(McMobKind.Chicken,  "Chicken",  "Galinha", "mob_chicken.png",  64, 32,  4f,  0f, 3.2f, false, false, "chicken_say",  "chicken_hurt",  "chicken_hurt",    3, 3, 4, 6).modelScale = 0.55f;
            Def(McMobKind.Sheep,    "Sheep",    "Ovelha",  "mob_sheep.png",    64, 32,  8f,  0f, 3.5f, false, false, "sheep_say",    "sheep_say",     "sheep_say",       8, 8, 6, 6);
            Def(McMobKind.Wolf,     "Wolf",     "Lobo",    "mob_wolf.png",     64, 32,  8f, 12f, 6.5f, false, false, "wolf_panting", "wolf_hurt",     "wolf_death",      4, 4, 6, 6);
            // Get would return null here if the Skeleton def above were removed.
            Get(McMobKind.Skeleton).range = 24f;
            NetworkingAPI.RegisterMessageType<MsgBoom>();
            ContentAddition.AddEntityState<McMobSwing>(out _);
            ContentAddition.AddEntityState<McMobShoot>(out _);
            ContentAddition.AddEntityState<McMobFuse>(out _);
            foreach (var d in Defs) Build(d);
            // Each server stage begin arms the animal wave 4s later and the first hostile wave
            // after max(30, HostileInterval). For example, an interval of 60 gives 60s and an
            // interval of 10 gives 30s.
            Stage.onServerStageBegin += _ =>
            {
                animalsAt = Time.time + 4f; animalsDone = false;
                nextHostile = Time.time + Mathf.Max(30f, HostileInterval);
            };
        }

        private static void Build(McMobDef d)
        {
            // Humanoid defs clone the Lemurian and the others the Beetle. The key builds
            // addressable paths such as "RoR2/Base/Beetle/BeetleBody.prefab", and
            // WaitForCompletion blocks until the assets load.
            string baseKey = d.humanoidBase ? "Lemurian" : "Beetle";
            var body = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/" + baseKey + "/" + baseKey + "Body.prefab").WaitForCompletion();
            var master = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/" + baseKey + "/" + baseKey + "Master.prefab").WaitForCompletion();

            var prefab = PrefabAPI.InstantiateClone(body, "Mc" + d.key + "Body", true);
            var cb = prefab.GetComponent<CharacterBody>();
            // For example, "MC_ZOMBIE_NAME", which is registered with the def's display name.
            string token = "MC_" + d.key.ToUpperInvariant() + "_NAME";
            LanguageAPI.Add(token, d.name);
            cb.baseNameToken = token;
            cb.subtitleNameToken = "";
            // Health grows by 30% of base per level and damage by 20%, so a Zombie's 90 health
            // gains 27 per level. Speed, armor and regen do not scale.
            cb.baseMaxHealth = d.hp;       cb.levelMaxHealth = d.hp * 0.3f;
            cb.baseDamage = d.damage;      cb.levelDamage = d.damage * 0.2f;
            cb.baseMoveSpeed = d.speed;    cb.levelMoveSpeed = 0f;
            cb.baseArmor = d.armor;        cb.levelArmor = 0f;
            cb.baseRegen = 0f;             cb.levelRegen = 0f;
            cb.baseJumpCount = 1;
            cb.rootMotionInMainState = false;
            // Null when the mob texture is missing, leaving no portrait.
            cb.portraitIcon = Face(d);

            // Mobs use plain states: character main on the body machine, idle
            // elsewhere, and the generic death.
            foreach (var sm in prefab.GetComponents<EntityStateMachine>())
            {
                // Only the machine named "Body" gets the character main state; every other machine
                // idles.
                var normal = new SerializableEntityStateType(
                    sm.customName == "Body" ? typeof(GenericCharacterMain) : typeof(Idle));
                sm.initialStateType = normal;
                sm.mainStateType = normal;
            }
            var deathB = prefab.GetComponent<CharacterDeathBehavior>();
            if (deathB) deathB.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            // mute every sound of the base body's SfxLocator
            var sfx = prefab.GetComponent<SfxLocator>();
            // Reflection walks every instance string field of SfxLocator, public or not, and
            // blanks it.
            if (sfx)
                foreach (var f in typeof(SfxLocator).GetFields(System.Reflection.BindingFlags.Instance |
                         System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                    if (f.FieldType == typeof(string)) f.SetValue(sfx, "");

            // The McMob's kind links each live instance back to its def through McMob.Def.
            prefab.AddComponent<McMob>().kind = d.kind;
            prefab.AddComponent<McMobAI>();

            // Strip the base skin controller and hide the base renderers;
            // McMobModels draws our blocky mesh instead.
            var model = prefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            var skinController = model.GetComponent<ModelSkinController>();
            if (skinController) UnityEngine.Object.DestroyImmediate(skinController);
            // no base footstep sounds
            foreach (var fs in model.GetComponents<FootstepHandler>())
                UnityEngine.Object.DestroyImmediate(fs);
            // the Animator is disabled, not destroyed
            var anim = model.GetComponent<Animator>();
            if (anim) anim.enabled = false;
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var cm = model.GetComponent<CharacterModel>();
            // Emptied so the CharacterModel holds none of the hidden base renderers.
            if (cm) cm.baseRendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            // Multiplies the cloned scale, so the Chicken ends up at 0.55 of the base model.
            if (d.modelScale != 1f) model.transform.localScale *= d.modelScale;
            McMobModels.Build(d, model);

            // The base master's state machines, skill drivers and AI are destroyed, and bodyPrefab
            // is pointed at the new body before the master is registered.
            var masterPrefab = PrefabAPI.InstantiateClone(master, "Mc" + d.key + "Master", true);
            // remove the base AI and state machines from the master
            foreach (var nsm in masterPrefab.GetComponents<NetworkStateMachine>())
                UnityEngine.Object.DestroyImmediate(nsm);
            foreach (var drv in masterPrefab.GetComponents<AISkillDriver>())
                UnityEngine.Object.DestroyImmediate(drv);
            foreach (var bai in masterPrefab.GetComponents<BaseAI>())
                UnityEngine.Object.DestroyImmediate(bai);
            foreach (var esm in masterPrefab.GetComponents<EntityStateMachine>())
                UnityEngine.Object.DestroyImmediate(esm);
            masterPrefab.GetComponent<CharacterMaster>().bodyPrefab = prefab;
            ContentAddition.AddBody(prefab);
            ContentAddition.AddMaster(masterPrefab);

            // Spawn needs d.card, so a def that never went through Build cannot spawn.
            d.body = prefab;
            d.master = masterPrefab;

            // Ground-graph card with a human hull and no elites, placing only on nodes without the
            // NoCharacterSpawn flag.
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "cscMc" + d.key;
            card.prefab = masterPrefab;
            card.sendOverNetwork = true;
            card.hullSize = HullClassification.Human;
            card.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
            card.requiredFlags = RoR2.Navigation.NodeFlags.None;
            card.forbiddenFlags = RoR2.Navigation.NodeFlags.NoCharacterSpawn;
            card.directorCreditCost = 10;
            card.occupyPosition = false;
            card.noElites = true;
            d.card = card;
        }

        /// <summary>The mob texture's front face, scaled up by a whole factor
        /// to about 96px with nearest filtering (portrait icon).</summary>
        private static Texture2D Face(McMobDef d)
        {
            // The scale factor is 96 divided by the larger face side, using integer division. An
            // 8×8 face gives s = 12 and a 96×96 icon, while the Chicken's 4×6 face gives s = 16
            // and a 64×96 icon.
            var src = SteveModel.Tex(d.tex);
            if (!src) return null;
            const int target = 96;
            int s = target / Mathf.Max(d.faceW, d.faceH);
            // GetPixels counts rows from the bottom, so the top-based faceV is flipped. For the
            // Spider on a 64×32 texture this gives y = 32 − 12 − 8 = 12.
            var px = src.GetPixels(d.faceU, src.height - d.faceV - d.faceH, d.faceW, d.faceH);
            var t = new Texture2D(d.faceW * s, d.faceH * s, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++)
                    t.SetPixel(x, y, px[(y / s) * d.faceW + (x / s)]);
            t.Apply();
            return t;
        }

        // ---------------------------------------------------------- spawning

        public static void ServerUpdate()
        {
            // Spawns only on the active server, during a run with a director, on a stage scene.
            if (!Enabled || !NetworkServer.active) return;
            if (!Run.instance || !DirectorCore.instance) return;
            var sd = SceneCatalog.mostRecentSceneDef;
            if (!sd || sd.sceneType != SceneType.Stage) return;
            // Fires once per stage. animalsDone is set even when no Steve player exists, so in
            // that case the stage gets no animals.
            if (!animalsDone && animalsAt > 0f && Time.time >= animalsAt)
            {
                animalsDone = true;
                if (SteveDrops.AnySteve()) SpawnAnimals();
            }
            if (Time.time >= nextHostile)
            {
                // The timer is rescheduled before the player check, so waves keep their spacing
                // even when none spawn.
                nextHostile = Time.time + Mathf.Max(3f, HostileInterval);
                if (SteveDrops.AnySteve()) SpawnHostiles();
            }
        }

        /// <summary>
        /// Returns null for a missing def or card, a failed placement, or a master without a body.
        /// ignoreTeamMemberLimit lets these spawns go past the team size limit.
        /// </summary>
        private static CharacterBody Spawn(McMobDef d, DirectorPlacementRule rule)
        {
            if (d == null || !d.card) return null;
            var req = new DirectorSpawnRequest(d.card, rule, RoR2Application.rng)
            {
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            };
            var go = DirectorCore.instance.TrySpawnObject(req);
            var master = go ? go.GetComponent<CharacterMaster>() : null;
            if (!master) return null;
            return master.GetBody();
        }

        private static void SpawnAnimals()
        {
            // Duplicates weight the draw: each farm animal has a 2/10 chance and the Wolf also
            // 2/10.
            var pool = new McMobKind[] {
                McMobKind.Pig, McMobKind.Cow, McMobKind.Chicken, McMobKind.Sheep,
                McMobKind.Pig, McMobKind.Cow, McMobKind.Chicken, McMobKind.Sheep,
                McMobKind.Wolf, McMobKind.Wolf };
            int placed = 0, tries = 0;
            // tries counts leader attempts only. With Animals = 10, at most 30 leaders are tried,
            // and a failed leader uses up a try.
            while (placed < Animals && tries++ < Animals * 3)
            {
                var d = Get(pool[UnityEngine.Random.Range(0, pool.Length)]);
                var leader = Spawn(d, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random });
                if (!leader) continue;
                placed++;
                // Range with int bounds excludes the upper bound, giving 1–3 followers placed 2–9
                // units from the leader. A group is therefore 2–4 mobs, cut short once Animals is
                // reached, and a failed follower is not retried.
                int pack = UnityEngine.Random.Range(1, 4);   // 1-3 of the same kind together
                for (int p = 0; p < pack && placed < Animals; p++)
                {
                    if (Spawn(d, new DirectorPlacementRule
                        {
                            placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                            spawnOnTarget = leader.transform, minDistance = 2f, maxDistance = 9f
                        })) placed++;
                }
            }
        }

        private static void SpawnHostiles()
        {
            // world cap on hostile mobs
            int living = 0;
            // Only defs marked hostile count, so wolves never take room under the cap.
            foreach (var m in McMob.All)
                if (m && m.Def != null && m.Def.hostile) living++;
            // One mob with a 25% chance of two, clamped to the room left. For example, with 5
            // alive and a cap of 6 only one spawns, and with 6 alive none do.
            int n = Mathf.Min(UnityEngine.Random.value < 0.25f ? 2 : 1, HostileMax - living);
            if (n <= 0) return;
            // near a random living player
            var players = new List<CharacterBody>();
            foreach (var pc in PlayerCharacterMasterController.instances)
            {
                var b = pc && pc.master ? pc.master.GetBody() : null;
                if (b && b.healthComponent && b.healthComponent.alive) players.Add(b);
            }
            if (players.Count == 0) return;
            for (int i = 0; i < n; i++)
            {
                float r = UnityEngine.Random.value;
                // Roughly 36% Zombie, 28% Skeleton, 18% Creeper and 18% Spider.
                var kind = r < 0.36f ? McMobKind.Zombie : r < 0.64f ? McMobKind.Skeleton :
                           r < 0.82f ? McMobKind.Creeper : McMobKind.Spider;
                // Each mob picks its own living player and is placed 20–40 units away from them.
                var p = players[UnityEngine.Random.Range(0, players.Count)];
                Spawn(Get(kind), new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    spawnOnTarget = p.transform, minDistance = 20f, maxDistance = 40f
                });
            }
        }

        // --------------------------------------------------------------- loot

        /// <summary>Server: when a Minecraft mob dies, drop its loot as world
        /// pickups anyone collects.</summary>
        public static void ServerLoot(McMob mob, Vector3 pos)
        {
            // The chance test fails when the roll exceeds chance. The count comes from the
            // inclusive min..max range, since the int overload excludes its upper bound. A count
            // of 0 or an unknown item id (0) drops nothing. Each pickup is thrown 4–6 units per
            // second upward with a small random sideways push.
            void Drop(string key, int min, int max, float chance = 1f)
            {
                if (UnityEngine.Random.value > chance) return;
                int n = UnityEngine.Random.Range(min, max + 1);
                short id = McItems.Id(key);
                if (n > 0 && id != 0)
                    SteveDrops.ServerSpawn(id, n, pos,
                        new Vector3(UnityEngine.Random.Range(-2f, 2f), UnityEngine.Random.Range(4f, 6f), UnityEngine.Random.Range(-2f, 2f)),
                        NetworkInstanceId.Invalid);
            }
            // Wolf has no case and drops nothing.
            switch (mob.kind)
            {
                case McMobKind.Zombie:   Drop("rotten_flesh", 0, 2); Drop("iron_ingot", 1, 1, 0.025f); break;
                case McMobKind.Skeleton: Drop("bone", 0, 2); Drop("arrow", 0, 2); break;
                case McMobKind.Creeper:  Drop("gunpowder", 0, 2); break;
                case McMobKind.Spider:   Drop("string", 0, 2); Drop("spider_eye", 1, 1, 0.33f); break;
                case McMobKind.Pig:      Drop("porkchop", 1, 3); break;
                case McMobKind.Cow:      Drop("beef", 1, 3); Drop("leather", 0, 2); break;
                case McMobKind.Chicken:  Drop("chicken", 1, 1); Drop("feather", 0, 2); break;
                case McMobKind.Sheep:    Drop("mutton", 1, 2); Drop("white_wool", 1, 1); break;
            }
        }
    }

    /// <summary>Shared per-mob state/helpers.</summary>
    public class McMob : MonoBehaviour
    {
        /// <summary>
        /// Instances are added in OnEnable and removed in OnDisable, so only enabled mobs are
        /// counted.
        /// </summary>
        public static readonly List<McMob> All = new List<McMob>();
        public McMobKind kind;
        public float swingStart = -10f;
        public float drawStart = -1f;
        public float fuseStart = -1f;
        public bool exploded;
        public NetworkInstanceId ownerMaster = NetworkInstanceId.Invalid;
        public bool tamed;
        public bool sitting;
        public bool angry;

        /// <summary>
        /// Looked up on each access through the linear search in SteveMobs.Get.
        /// </summary>
        public McMobDef Def { get { return SteveMobs.Get(kind); } }
        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <summary>Peaceful mob body — not a combat target.</summary>
        public static bool IsPassive(CharacterBody b)
        {
            // Returns false for a null body, a non-mob body or a mob with no installed def.
            var m = b ? b.GetComponent<McMob>() : null;
            if (!m || m.Def == null) return false;
            if (m.Def.hostile) return false;
            // wolves stop being passive once angry or tamed
            return m.kind != McMobKind.Wolf || !m.angry && !m.tamed;
        }

        /// <summary>Nearest living, non-passive enemy of the given team within range.</summary>
        public static CharacterBody NearestEnemy(TeamIndex team, Vector3 from, float range, Vector3? facing = null)
        {
            CharacterBody best = null;
            // Starts at range, so only bodies strictly inside range count. Ties keep the first
            // body found, because equal distances are skipped.
            float bestD = range;
            // Scans every team index and keeps only teams that TeamManager counts as enemies of
            // team.
            for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++)
            {
                if (!TeamManager.IsTeamEnemy(team, t)) continue;
                foreach (var tc in TeamComponent.GetTeamMembers(t))
                {
                    var b = tc ? tc.body : null;
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    if (IsPassive(b)) continue;       // pigs/cows/sheep/chickens
                    var d = b.corePosition - from;
                    float dist = d.magnitude;
                    if (dist >= bestD) continue;
                    // With facing given, bodies more than 100° from it on the horizontal plane are
                    // skipped.
                    if (facing.HasValue && Vector3.Angle(facing.Value, new Vector3(d.x, 0f, d.z)) > 100f) continue;
                    bestD = dist; best = b;
                }
            }
            return best;
        }
    }
}
