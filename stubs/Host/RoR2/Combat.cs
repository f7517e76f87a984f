// Stand-in for the game's code (RoR2): damage and combat. DamageInfo/DamageReport, damage types,
// HealthComponent (health, regen, heal, TakeDamage with incoming-damage receivers and armor, death),
// hurtboxes, BulletAttack (ray with radius), BlastAttack (radius damage), burning (DotController)
// and GlobalEventManager's hit and death events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's combat path on the server. A BulletAttack ray or a BlastAttack sphere
    /// finds hurtboxes, builds a DamageInfo for each enemy body it hits, and passes it to
    /// HealthComponent.TakeDamage and then to GlobalEventManager's hit hooks. TakeDamage lets the
    /// body's IOnIncomingDamageServerReceiver components alter or reject the hit. It then applies
    /// crit, armor, non-lethal and force, and calls Die once health reaches zero. Die runs the
    /// CharacterDeathBehavior, raises onCharacterDeathGlobal and destroys the object after
    /// corpseTime. Burning is the only damage over time: IgniteOnHit starts it through
    /// DotController, whose ticks feed back into TakeDamage.
    /// </summary>
    [Flags]
    public enum DamageType : uint { Generic = 0, NonLethal = 1 << 0, BypassArmor = 1 << 1, IgniteOnHit = 1 << 2, FallDamage = 1 << 3 }

    // Which skill slot a hit came from.
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }

    // A damage type plus its source; a plain DamageType converts into it.
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageSource damageSource) { this.damageType = damageType; this.damageSource = damageSource; }
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageSource.NoneSpecified);
        public static DamageType operator &(DamageTypeCombo c, DamageType t) => c.damageType & t;
        public static DamageTypeCombo operator |(DamageTypeCombo c, DamageType t) => new DamageTypeCombo(c.damageType | t, c.damageSource);
    }

    public enum DamageColorIndex { Default, Bleed, Heal, Item, Fragile, WeakPoint }

    public struct ProcChainMask { public uint mask; }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage;
        public bool crit, rejected;
        public Vector3 position, force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly CharacterMaster victimMaster, attackerMaster;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly GameObject attacker;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attacker = damageInfo?.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : attacker ? attacker.GetComponent<CharacterMaster>() : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }
    }

    // Components on a body that see (and may change or reject) each hit before it lands, on the server.
    public interface IOnIncomingDamageServerReceiver
    {
        void OnIncomingDamageServer(DamageInfo damageInfo);
    }

    public class HealthComponent : MonoBehaviour
    {
        // Bodies are removed this many seconds after they die.
        public const float corpseTime = 2f;

        public float health;
        public GameObject lastHitAttacker { get; private set; }
        public float lastHitTime { get; private set; } = float.NegativeInfinity;
        bool dead;

        CharacterBody _body;
        public CharacterBody body => _body ? _body : (_body = GetComponent<CharacterBody>());

        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>
        /// Only health counts here, so the combined values and combinedHealthFraction leave out
        /// shield and barrier, unlike the game's HealthComponent, which adds both in.
        /// </summary>
        public float combinedHealth => health;
        public float fullCombinedHealth => fullHealth;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;

        // A new body starts at full health.
        void Awake()
        {
            dead = false;
            var b = body;
            if (b) b.EnsureStats();
            health = fullHealth;
        }

        // Called by CharacterBody.RecalculateStats: a higher maximum adds the difference, a lower one caps health.
        public void OnMaxHealthChanged(float oldMax, float newMax)
        {
            if (!alive || dead) return;
            if (newMax > oldMax && oldMax > 0f) health += newMax - oldMax;
            health = Mathf.Min(health, newMax);
        }

        // Returns the health actually restored.
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(health + amount, fullHealth);
            return Mathf.Max(0f, health - before);
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

        // Damage taken after armor: armor a >= 0 keeps 100/(100+a); negative armor raises it to 2 - 100/(100-a).
        public static float ArmorMultiplier(float armor) => armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);

        public void TakeDamage(DamageInfo damageInfo)
        {
            // Off the server this stub returns without a word, unlike the game's TakeDamage, which
            // logs a warning first.
            if (damageInfo == null || !NetworkServer.active || !alive || dead) return;
            foreach (var r in GetComponents<IOnIncomingDamageServerReceiver>()) r.OnIncomingDamageServer(damageInfo);
            if (damageInfo.rejected) return;

            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= 2f;
            var b = body;
            if (b && (damageInfo.damageType & DamageType.BypassArmor) == 0) { b.EnsureStats(); damage *= ArmorMultiplier(b.armor); }
            damage = Mathf.Max(0f, damage);

            lastHitAttacker = damageInfo.attacker;
            lastHitTime = Time.time;
            float before = health;
            health = Mathf.Max(0f, health - damage);
            if ((damageInfo.damageType & DamageType.NonLethal) != 0 && health <= 0f) health = Mathf.Min(before, 1f);
            if (b && b.characterMotor && damageInfo.force != Vector3.zero) b.characterMotor.ApplyForce(damageInfo.force);
            if (health <= 0f) Die(new DamageReport(damageInfo, this, before - health));
        }

        // Kills the body outright (no receivers, no armor).
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic)
        {
            if (!NetworkServer.active || !alive || dead) return;
            float before = health;
            var info = new DamageInfo
            {
                attacker = killerOverride, inflictor = inflictorOverride, damage = before,
                position = transform.position, damageType = damageType | DamageType.BypassArmor, procCoefficient = 0f
            };
            if (killerOverride) lastHitAttacker = killerOverride;
            health = 0f;
            Die(new DamageReport(info, this, before));
        }

        // Death: the body's death behaviour picks its states, the global event fires, the body goes later.
        void Die(DamageReport report)
        {
            if (dead) return;
            dead = true;
            health = 0f;
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            GlobalEventManager.OnCharacterDeath(report);
            Destroy(gameObject, corpseTime);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (!alive) { if (!dead) Die(new DamageReport(new DamageInfo { position = transform.position }, this, 0f)); return; }
            var b = body;
            if (b && b.regen > 0f) Heal(b.regen * Time.fixedDeltaTime, default, false);
        }
    }

    // Damage over time. Only burning exists here: IgniteOnHit sets the victim on fire.
    public class DotController : MonoBehaviour
    {
        /// <summary>
        /// Burn is index 0 in this stub, unlike the game, where Bleed comes first and many more
        /// indices follow, so the numeric values differ.
        /// </summary>
        public enum DotIndex { None = -1, Burn }
        public const float tickInterval = 0.25f;

        class Dot { public GameObject attacker; public DotIndex index; public float perTick; public int ticksLeft; }
        readonly List<Dot> dots = new List<Dot>();
        float timer;

        // Spreads totalDamage over duration in ticks of tickInterval.
        public static void InflictDot(GameObject victim, GameObject attacker, DotIndex dotIndex, float duration, float totalDamage)
        {
            if (!victim || !NetworkServer.active || dotIndex == DotIndex.None || totalDamage <= 0f) return;
            var dc = victim.GetComponent<DotController>() ?? victim.AddComponent<DotController>();
            int ticks = Mathf.Max(1, Mathf.RoundToInt(duration / tickInterval));
            dc.dots.Add(new Dot { attacker = attacker, index = dotIndex, perTick = totalDamage / ticks, ticksLeft = ticks });
        }

        public bool HasDotActive(DotIndex dotIndex) => dots.Exists(d => d.index == dotIndex);

        void FixedUpdate()
        {
            if (!NetworkServer.active || dots.Count == 0) { timer = 0f; return; }
            timer += Time.fixedDeltaTime;
            if (timer < tickInterval - 1e-5f) return;
            timer -= tickInterval;
            var hc = GetComponent<HealthComponent>();
            foreach (var d in dots.ToArray())
            {
                if (hc && hc.alive)
                    hc.TakeDamage(new DamageInfo
                    {
                        attacker = d.attacker, inflictor = d.attacker, damage = d.perTick, position = transform.position,
                        procCoefficient = 0f, dotIndex = d.index, damageType = DamageType.BypassArmor
                    });
                if (--d.ticksLeft <= 0) dots.Remove(d);
            }
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup;

        TeamIndex fallbackTeam = TeamIndex.None;
        // The team of the body it belongs to (set only matters for a hurtbox without a body team).
        public TeamIndex teamIndex
        {
            get
            {
                var b = healthComponent ? healthComponent.body : null;
                return b && b.teamComponent ? b.teamComponent.teamIndex : fallbackTeam;
            }
            set => fallbackTeam = value;
        }

        Collider _collider;
        public Collider collider => _collider ? _collider : (_collider = GetComponent<Collider>());
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public struct BulletHit
        {
            public Vector3 direction, point, surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread;
        public uint bulletCount = 1;
        public float damage, force, procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public float maxDistance = 200f, radius;
        public bool smartCollision, isCrit;
        public LayerMask hitMask = LayerIndex.CommonMasks.bullet;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public GameObject hitEffectPrefab, tracerEffectPrefab;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public HitCallback hitCallback = defaultHitCallback;

        // Deals the bullet's damage when the hit is an enemy hurtbox; returns whether it did.
        public static readonly HitCallback defaultHitCallback = DefaultHit;

        static bool DefaultHit(BulletAttack b, ref BulletHit hit)
        {
            var hc = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (!hc || !hc.alive || !NetworkServer.active) return false;
            if (b.owner && hc.gameObject == b.owner) return false;
            var ownerTeam = b.owner && b.owner.GetComponent<TeamComponent>() ? b.owner.GetComponent<TeamComponent>().teamIndex : TeamIndex.None;
            if (ownerTeam != TeamIndex.None && !TeamManager.IsTeamEnemy(ownerTeam, hit.hitHurtBox.teamIndex)) return false;
            var info = new DamageInfo
            {
                attacker = b.owner, inflictor = b.weapon ? b.weapon : b.owner, damage = b.damage * b.Falloff(hit.distance),
                crit = b.isCrit, position = hit.point, force = hit.direction * b.force, procCoefficient = b.procCoefficient,
                damageType = b.damageType, damageColorIndex = b.damageColorIndex
            };
            hc.TakeDamage(info);
            GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
            return true;
        }

        // None keeps full damage; DefaultBullet falls to half from 25 m to 60 m; Buckshot to a quarter from 25 m to 35 m.
        float Falloff(float d)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet: return Mathf.Lerp(1f, 0.5f, (d - 25f) / 35f);
                case FalloffModel.Buckshot: return Mathf.Lerp(1f, 0.25f, (d - 25f) / 10f);
                default: return 1f;
            }
        }

        // Each bullet: a ray (swept by radius) within the spread cone; every hurtbox along it goes to
        // hitCallback (one hit per body, never the owner) until something in stopperMask stops it.
        public void Fire()
        {
            for (uint i = 0; i < Math.Max(1u, bulletCount); i++)
            {
                var dir = aimVector.normalized;
                float spread = maxSpread > 0f ? UnityEngine.Random.Range(minSpread, maxSpread) : 0f;
                if (spread > 0f)
                {
                    var side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                    side = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), dir) * side;
                    dir = Quaternion.AngleAxis(spread, side) * dir;
                }
                FireOne(dir);
            }
        }

        void FireOne(Vector3 dir)
        {
            var ray = new Ray(origin, dir);
            int mask = hitMask | stopperMask;
            // smartCollision: what is not a hurtbox stops the bullet where its centre line meets it; the radius
            // widens it for hurtboxes only.
            float reach = maxDistance;
            if (smartCollision)
                foreach (var w in Physics.RaycastAll(ray, maxDistance, stopperMask, QueryTriggerInteraction.Ignore))
                    if (!w.collider.GetComponent<HurtBox>()) { reach = w.distance; break; }
            var hits = radius > 0f ? Physics.SphereCastAll(ray, radius, reach, mask, QueryTriggerInteraction.Ignore)
                                   : Physics.RaycastAll(ray, reach, mask, QueryTriggerInteraction.Ignore);
            var seen = new HashSet<HealthComponent>();
            foreach (var h in hits)
            {
                var col = h.collider;
                var hb = col.GetComponent<HurtBox>();
                if (smartCollision && !hb) continue;
                var hc = hb ? hb.healthComponent : null;
                if (hc && owner && hc.gameObject == owner) continue;
                if (hb && (hitMask & (1 << col.gameObject.layer)) != 0 && (!hc || seen.Add(hc)))
                {
                    var bh = new BulletHit
                    {
                        direction = dir, point = h.distance > 0f ? h.point : origin, surfaceNormal = h.normal, distance = h.distance,
                        collider = col, hitHurtBox = hb, entityObject = hc ? hc.gameObject : col.gameObject
                    };
                    hitCallback?.Invoke(this, ref bh);
                }
                if ((stopperMask & (1 << col.gameObject.layer)) != 0) break;
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public float distance;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public AttackerFiltering attackerFiltering;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;

        // None: full everywhere; Linear: falls to 0 at the edge; SweetSpot: full within a quarter of the
        // radius, then down to a quarter at the edge.
        float Falloff(float d)
        {
            float f = radius > 0f ? Mathf.Clamp01(d / radius) : 0f;
            switch (falloffModel)
            {
                case FalloffModel.Linear: return 1f - f;
                case FalloffModel.SweetSpot: return f <= 0.25f ? 1f : Mathf.Lerp(1f, 0.25f, (f - 0.25f) / 0.75f);
                default: return 1f;
            }
        }

        // Damages every live body with a hurtbox within radius whose team is an enemy of teamIndex
        // (the attacker itself as attackerFiltering says), once per body at its nearest hurtbox.
        public Result Fire()
        {
            var nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (var col in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hb = col.GetComponent<HurtBox>();
                var hc = hb ? hb.healthComponent : null;
                if (!hc || !hc.alive) continue;
                bool self = attacker && hc.gameObject == attacker;
                bool hit = self ? attackerFiltering == AttackerFiltering.AlwaysHitSelf
                        || (attackerFiltering != AttackerFiltering.NeverHitSelf && TeamManager.IsTeamEnemy(teamIndex, hb.teamIndex))
                    : attackerFiltering == AttackerFiltering.AlwaysHit || TeamManager.IsTeamEnemy(teamIndex, hb.teamIndex);
                if (!hit) continue;
                var p = col.ClosestPoint(position);
                float d = (p - position).magnitude;
                if (!nearest.TryGetValue(hc, out var old) || d < old.distance)
                    nearest[hc] = new HitPoint { hurtBox = hb, hitPosition = p, distance = d };
            }
            var points = new List<HitPoint>();
            foreach (var kv in nearest)
            {
                var hc = kv.Key; var hp = kv.Value;
                if (!hc || !hc.alive) continue;
                float k = Falloff(hp.distance);
                var b = hc.body;
                var away = (b ? b.corePosition : hc.transform.position) - position;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * k, crit = crit, position = hp.hitPosition,
                    force = (away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up) * (baseForce * k) + bonusForce,
                    procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex
                };
                hc.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
                points.Add(hp);
            }
            return new Result { hitCount = points.Count, hitPoints = points.ToArray() };
        }
    }

    // The game's global hooks. No items exist here, so a hit's only extra effect is IgniteOnHit's burn.
    public class GlobalEventManager
    {
        public const float burnDuration = 4f, burnDamageFraction = 0.5f;
        public static readonly GlobalEventManager instance = new GlobalEventManager();
        public static event Action<DamageReport> onCharacterDeathGlobal;

        // A hit on an enemy: IgniteOnHit (with a proc coefficient) burns the victim for half the hit's damage over 4 s.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            if (damageInfo == null || !victim || damageInfo.rejected || damageInfo.procCoefficient <= 0f) return;
            if ((damageInfo.damageType & DamageType.IgniteOnHit) != 0)
                DotController.InflictDot(victim, damageInfo.attacker, DotController.DotIndex.Burn, burnDuration,
                    damageInfo.damage * (damageInfo.crit ? 2f : 1f) * burnDamageFraction * damageInfo.procCoefficient);
        }

        // Any hit (also on the world): nothing procs on it without items.
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void OnCharacterDeath(DamageReport report)
        {
            var handlers = onCharacterDeathGlobal;
            if (handlers == null) return;
            foreach (Action<DamageReport> h in handlers.GetInvocationList())
            {
                try { h(report); }
                catch (Exception e) { Debug.LogError("onCharacterDeathGlobal: " + e); }
            }
        }
    }
}
