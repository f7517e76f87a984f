// Stand-in for the game's code (RoR2): CharacterBody (stats, positions, authority, buffs), teams,
// buffs, hulls, the small body components (death behaviour, footsteps, sounds), LayerIndex, Util,
// TeleportHelper.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public GameObject defaultCrosshairPrefab;
        public bool rootMotionInMainState;
        public bool isChampion, isBoss, isElite;
        public Transform aimOriginTransform;

        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseArmor, levelArmor;
        public float baseCrit = 1f, levelCrit;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;

        // Computed by RecalculateStats.
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float armor { get; private set; }
        public float crit { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }

        bool statsDirty = true;
        float _level = 1f;
        public float level { get => _level; set { if (_level != value) { _level = value; statsDirty = true; } } }

        bool _sprinting;
        public bool isSprinting { get => _sprinting; set { if (_sprinting != value) { _sprinting = value; statsDirty = true; } } }

        public float aimTimer { get; private set; }
        public void SetAimTimer(float duration) => aimTimer = duration;

        // The master that spawned this body (set by CharacterMaster.SpawnBody).
        CharacterMaster _master;
        public CharacterMaster master { get => _master; set => _master = value; }
        public GameObject masterObject
        {
            get => _master ? _master.gameObject : null;
            set => _master = value ? value.GetComponent<CharacterMaster>() : null;
        }

        bool bodyIndexSet;
        BodyIndex _bodyIndex;
        // The catalog index of this body's prefab (by name, as the catalog registered it) unless set.
        public BodyIndex bodyIndex
        {
            get => bodyIndexSet ? _bodyIndex : BodyCatalog.FindBodyIndex(name.Replace("(Clone)", "").Trim());
            set { _bodyIndex = value; bodyIndexSet = true; }
        }

        HealthComponent _hc; CharacterMotor _motor; InputBankTest _input; CharacterDirection _dir;
        TeamComponent _team; ModelLocator _model; SkillLocator _skills;
        public HealthComponent healthComponent => _hc ? _hc : (_hc = GetComponent<HealthComponent>());
        public CharacterMotor characterMotor => _motor ? _motor : (_motor = GetComponent<CharacterMotor>());
        public InputBankTest inputBank => _input ? _input : (_input = GetComponent<InputBankTest>());
        public CharacterDirection characterDirection => _dir ? _dir : (_dir = GetComponent<CharacterDirection>());
        public TeamComponent teamComponent => _team ? _team : (_team = GetComponent<TeamComponent>());
        public ModelLocator modelLocator => _model ? _model : (_model = GetComponent<ModelLocator>());
        public SkillLocator skillLocator => _skills ? _skills : (_skills = GetComponent<SkillLocator>());

        public NetworkInstanceId netId
        {
            get { var ni = GetComponent<NetworkIdentity>(); return ni ? ni.netId : NetworkInstanceId.Invalid; }
        }

        public bool isPlayerControlled => _master && _master.playerCharacterMasterController;

        // A player's body: its master's network authority; any other body: the server.
        public bool hasEffectiveAuthority
        {
            get
            {
                if (isPlayerControlled) { var ni = _master.GetComponent<NetworkIdentity>(); return ni && ni.hasAuthority; }
                return NetworkServer.active;
            }
        }

        // The capsule the motor moves: (radius, height, centre offset from the transform).
        internal void Capsule(out float radius, out float height, out Vector3 center)
        {
            var kcc = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            var cap = GetComponent<CapsuleCollider>();
            if (kcc) { radius = kcc.CapsuleRadius; height = kcc.CapsuleHeight; center = new Vector3(0f, kcc.CapsuleYOffset, 0f); }
            else if (cap) { radius = cap.radius; height = cap.height; center = cap.center; }
            else { radius = 0.5f; height = 1.8f; center = new Vector3(0f, 0.9f, 0f); }
        }

        public Vector3 corePosition { get { Capsule(out _, out _, out var c); return transform.position + c; } }
        public Vector3 footPosition { get { Capsule(out _, out var h, out var c); return transform.position + c - Vector3.up * (h * 0.5f); } }
        public Vector3 aimOrigin
        {
            get
            {
                if (aimOriginTransform) return aimOriginTransform.position;
                Capsule(out _, out var h, out _);
                return footPosition + Vector3.up * (h * 0.85f);
            }
        }

        /// <summary>
        /// Util.CheckRoll in this stub ignores the master argument, so this is a plain roll against
        /// crit. In RoR2, the effective master's luck gives the roll extra chances.
        /// </summary>
        public bool RollCrit() => Util.CheckRoll(crit, _master);

        public void MarkAllStatsDirty() => statsDirty = true;
        internal void EnsureStats() { if (statsDirty) RecalculateStats(); }

        /// <summary>
        /// Unlike RoR2, which also applies the inventory's items and the effects of active buffs,
        /// this stub builds each stat only from its base value plus its per-level value times
        /// (level − 1). It then takes just armorAdd and moveSpeedTotalMult from the collected R2API
        /// arguments. For example, at level 3 with default fields, maxHealth is 100 + 30 × 2 = 160.
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            float lv = Mathf.Max(1f, _level) - 1f;
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            regen = baseRegen + levelRegen * lv;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * lv;
            armor = baseArmor + levelArmor * lv;
            crit = baseCrit + levelCrit * lv;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * lv;
            maxJumpCount = baseJumpCount;
            float speed = baseMoveSpeed + levelMoveSpeed * lv;
            if (_sprinting) speed *= sprintingSpeedMultiplier;
            var args = R2API.RecalculateStatsAPI.Collect(this);
            armor += args.armorAdd;
            moveSpeed = speed * args.moveSpeedTotalMult;
            var hc = healthComponent;
            if (hc) hc.OnMaxHealthChanged(oldMax, maxHealth);
        }

        // Timed buffs: (buff, time left).
        List<(BuffDef buff, float left)> timedBuffs = new List<(BuffDef, float)>();

        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            if (!buff.canStack)
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buff == buff) { timedBuffs[i] = (buff, Mathf.Max(timedBuffs[i].left, duration)); return; }
            timedBuffs.Add((buff, duration));
            statsDirty = true;
        }
        public void AddTimedBuff(BuffIndex index, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(index), duration);
        public int GetBuffCount(BuffDef buff) { int n = 0; foreach (var t in timedBuffs) if (t.buff == buff) n++; return n; }
        public bool HasBuff(BuffDef buff) => buff && GetBuffCount(buff) > 0;
        public bool HasBuff(BuffIndex index) => HasBuff(BuffCatalog.GetBuffDef(index));

        void Awake()
        {
            if (timedBuffs == null) timedBuffs = new List<(BuffDef, float)>();
            // A new body (a copy of its prefab) computes its stats from its own base fields.
            RecalculateStats();
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (aimTimer > 0f) aimTimer = Mathf.Max(0f, aimTimer - dt);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.left -= dt;
                if (t.left <= 0f) { timedBuffs.RemoveAt(i); statsDirty = true; }
                else timedBuffs[i] = t;
            }
            EnsureStats();
        }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] members = NewLists();
        static List<TeamComponent>[] NewLists()
        {
            var a = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < a.Length; i++) a[i] = new List<TeamComponent>();
            return a;
        }
        static readonly ReadOnlyCollection<TeamComponent> none = new List<TeamComponent>().AsReadOnly();

        TeamIndex _teamIndex = TeamIndex.None;
        bool registered;
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set { if (_teamIndex == value) return; Unregister(); _teamIndex = value; if (isActiveAndEnabled) Register(); }
        }

        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        // Live team members (a copy, so callers may kill or spawn while walking it).
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team)
        {
            if (team < 0 || team >= TeamIndex.Count) return none;
            return new List<TeamComponent>(members[(int)team]).AsReadOnly();
        }

        void Register() { if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count) { members[(int)_teamIndex].Add(this); registered = true; } }
        void Unregister() { if (registered) members[(int)_teamIndex].Remove(this); registered = false; }
        void OnEnable() { registered = false; Register(); }
        void OnDisable() => Unregister();
    }

    public static class TeamManager
    {
        // Different teams are enemies; None is nobody's team.
        public static bool IsTeamEnemy(TeamIndex a, TeamIndex b) => a != b && a != TeamIndex.None && b != TeamIndex.None;
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public bool isHidden, canStack, isDebuff;
        public Color buffColor = Color.white;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        public static int buffCount => defs.Count;

        public static void Register(BuffDef def)
        {
            if (!def || defs.Contains(def)) return;
            def.buffIndex = (BuffIndex)defs.Count;
            defs.Add(def);
        }
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    [System.Flags]
    public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    // Which machine enters which state when the body dies (HealthComponent calls OnDeath).
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStates.SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            var machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            var type = deathState.stateType ?? typeof(EntityStates.GenericCharacterDeath);
            if (machine) machine.SetInterruptState(EntityStates.SerializableEntityStateType.Create(type), EntityStates.InterruptPriority.Death);
            if (idleStateMachine != null)
                foreach (var m in idleStateMachine)
                    if (m) m.SetNextState(new EntityStates.Idle());
        }
    }

    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString, sprintFootstepOverrideString;
    }

    public class SfxLocator : MonoBehaviour
    {
        public string deathSound, barkSound, openSound, landingSound, fallDamageSound, aliveLoopStart, aliveLoopStop, sprintLoopStart, sprintLoopStop;
    }

    // Layers: blocks and the stage's ground on `world`, hurtboxes on `entityPrecise`.
    public struct LayerIndex
    {
        public readonly int intVal;
        LayerIndex(int layer) { intVal = layer; }
        public LayerMask mask => (LayerMask)(1 << intVal);
        public LayerMask collisionMask => mask;

        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(22);

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = (LayerMask)(world.mask | entityPrecise.mask);
        }
    }

    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId id)
            => id == NetworkInstanceId.Invalid ? null : NetworkServer.FindLocalObject(id);

        // percentChance out of 100.
        public static bool CheckRoll(float percentChance, CharacterMaster master = null)
            => percentChance > 0f && Random.value * 100f < percentChance;
    }

    public static class TeleportHelper
    {
        // Puts the body's feet at the given point and stops it.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (!body) return;
            body.transform.position = targetFootPosition + (body.transform.position - body.footPosition);
            var motor = body.characterMotor;
            if (motor) motor.velocity = Vector3.zero;
        }
    }
}
