/*
 * Runs Primary as a short melee state. OnEnter exits at once when the local UI is open or a block
 * is aimed at; otherwise a tap swings immediately, and a held press sets waiting so FixedUpdate
 * polls the charge until it reaches 0.95 or the key is let go. Swing stamps the controller timers
 * on every peer, but only the authority classifies the hit, fires one zero-spread BulletAttack
 * plus an optional grounded sweep blast, and plays sound and particles when something was hit. The
 * state ends 0.21 s of fixedAge after the swing.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // the melee swing: a bullet attack in front of you. A tap swings at once; a held
    // Primary waits until the swing is fully charged. A fully charged SPRINTING
    // swing knocks the target back and stops you.
    public class SteveAttack : BaseSkillState
    {
        /// <summary>
        /// Static, so changing it changes the bullet range for every instance of this state.
        /// </summary>
        public static float Reach = 4.6f;

        SteveController ctrl;
        /// <summary>
        /// swung lets FixedUpdate end the state only after a swing; waiting marks a held press
        /// still charging; endAt is the fixedAge at which the state exits.
        /// </summary>
        bool swung, waiting;
        float endAt;

        // a tap swings right away; a held press waits until the charge is full
        public override void OnEnter()
        {
            base.OnEnter();
            ctrl = GetComponent<SteveController>();
            // The UI and block flags are only checked on the authority; a missing controller exits
            // on every peer.
            if (!ctrl || (isAuthority && (ctrl.uiOpen || ctrl.lookingAtBlock)))
            {
                outer.SetNextStateToMain(); // no swinging at blocks, and the inventory has no inputs
                return;
            }
            if (isAuthority)
            {
                // Only the authority can set waiting, so other peers always swing in OnEnter.
                // Example: held 0.4 s with charge 0.6 waits, while held 0.1 s swings at whatever
                // the charge is.
                bool instant = ctrl.HeldFor("PrimarySkill") < 0.25f;
                waiting = !instant && ctrl.Charge() < 0.95f;
            }
            if (!waiting) Swing();
        }

        void Swing()
        {
            swung = true;
            float ch = ctrl.Charge();
            // These timestamps are written before the authority return, so every peer records the
            // swing.
            ctrl.lastAttack = Time.time;
            ctrl.swingStart = Time.time;
            endAt = fixedAge + 0.21f;
            StartAimMode(0.6f, false);
            if (!isAuthority) return;

            // A body without a motor counts as grounded and can never downstrike.
            bool grounded = !characterMotor || characterMotor.isGrounded;
            // downstrike: falling and not on the ground
            bool jump = characterMotor && !grounded && characterMotor.velocity.y < 0f;
            bool sprint = characterBody && characterBody.isSprinting;
            bool full = ch > 0.9f;
            // The three full-charge outcomes exclude each other: crit needs falling without
            // sprinting, knockback needs sprinting, and the sweep needs neither and must be on the
            // ground.
            bool critHit = full && jump && !sprint;
            bool kb = full && sprint && !critHit;
            // sneaking disables the sweep
            bool sweep = full && !critHit && !kb && grounded && ctrl.swordTier >= 0 && !ctrl.sneaking;

            float dmg = ctrl.HeldDamage;
            int kbLevel = SteveEnchant.Level(ctrl.heldEnch, "knockback");
            int fireAspect = SteveEnchant.Level(ctrl.heldEnch, "fire_aspect");
            int sweepLv = SteveEnchant.Level(ctrl.heldEnch, "sweeping_edge");
            SteveHunger.Exhaust(SteveInventory.Of(characterBody), 0.1f, true); // attacking drains hunger

            // Charge scales damage quadratically from 20% to 100%. A charge of 0.5 gives 0.2 +
            // 0.25 × 0.8 = 0.4, and a downstrike multiplies the result by 1.5.
            float damage = dmg * SteveItems.DamagePerPoint * (0.2f + ch * ch * 0.8f)
                         * (critHit ? 1.5f : 1f);
            var dir = GetAimRay().direction;
            var origin = characterBody.corePosition;
            // If only the sweep hits, the particles below still appear at this default point.
            Vector3 hitPoint = origin + dir * 2f; // default: the swing end, in front of you
            bool hitSomething = false;

            // Force is 600, or 2800 on a sprint knockback, plus 1500 per knockback level, so level
            // 2 on a sprint hit gives 5800. The callback keeps the default hit handling and only
            // records whether a hurtbox was struck, and where.
            var bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = origin,
                aimVector = dir,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damageStat * damage,
                force = (kb ? 2800f : 600f) + kbLevel * 1500f,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = Reach,
                radius = 1f,
                smartCollision = true,
                stopperMask = LayerIndex.CommonMasks.bullet, // walls stop the swing
                procCoefficient = 1f,
                isCrit = RollCrit(),
                hitEffectPrefab = null,
                tracerEffectPrefab = null,
                damageType = DamageType.Generic | (fireAspect > 0 ? DamageType.IgniteOnHit : 0),
                hitCallback = (BulletAttack b, ref BulletAttack.BulletHit hit) =>
                {
                    bool result = BulletAttack.defaultHitCallback(b, ref hit);
                    if (hit.hitHurtBox) { hitSomething = true; hitPoint = hit.point; }
                    return result;
                }
            };
            // damageSource is set on the damageType after the initializer, so the bullet is tagged
            // as a Primary hit.
            bullet.damageType.damageSource = DamageSource.Primary;
            bullet.Fire();

            if (sweep)
            {
                // Flattening the aim keeps the sweep 1.8 units ahead at body height even when you
                // look up or down.
                var flat = new Vector3(dir.x, 0f, dir.z).normalized;
                // Example: held damage 7 with sweeping edge 1 gives 1 + 7 × 0.45 = 4.15 times
                // damageStat × DamagePerPoint, with no crit and half the proc coefficient.
                var blast = new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = origin + flat * 1.8f,
                    radius = 3.2f,
                    // 1 + held damage x (25% + 20% per sweeping-edge level)
                    baseDamage = damageStat * SteveItems.DamagePerPoint * (1f + dmg * (0.25f + sweepLv * 0.2f)),
                    baseForce = 400f,
                    procCoefficient = 0.5f,
                    falloffModel = BlastAttack.FalloffModel.None,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    crit = false,
                    damageType = DamageType.Generic
                };
                blast.damageType.damageSource = DamageSource.Primary;
                if (blast.Fire().hitCount > 0) hitSomething = true; // the swept target(s) count as a hit
                SteveFx.Frames("particle_sweep_", 8, origin + flat * 1.8f, 3.2f, 0.25f, Color.white, Vector3.zero, 0f);
            }

            // Only one sound plays, chosen in priority order: crit, then knockback, then sweep,
            // then strong, then weak.
            if (hitSomething)
            {
                if (critHit)
                {
                    SteveAudio.Play("crit");
                    SteveFx.Burst("particle_crit.png", hitPoint, 14, 6f, 0.6f, 0.35f, Color.white, 6f, 0.4f);
                }
                else if (kb) { SteveAudio.Play("knockback"); }
                else if (sweep) { SteveAudio.Play("sweep"); }
                else if (full) { SteveAudio.Play("strong"); }
                else { SteveAudio.Play("weak"); }
                // The particle count is twice the damage factor, rounded and clamped: 1.2 gives 2
                // particles, and anything of 3 or more gives 6.
                SteveFx.Burst("particle_damage.png", hitPoint, Mathf.Clamp(Mathf.RoundToInt(damage * 2f), 1, 6),
                    2.5f, 0.7f, 0.3f, Color.white, 4f, 0.3f);
                // Sprinting only stops when the knockback swing actually connected.
                if (kb && characterBody) characterBody.isSprinting = false; // the knock-knock stops you
            }
            else if (sweep) { SteveAudio.Play("sweep"); }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Non-authority instances never end the state themselves.
            if (!isAuthority) return;
            if (waiting)
            {
                // Leaving here without calling Swing means no damage, hunger cost or timers.
                if (!IsKeyDownAuthority()) outer.SetNextStateToMain(); // released before full charge: no swing
                else if (ctrl.Charge() >= 0.95f) { waiting = false; Swing(); }
                return;
            }
            // The state ends once 0.21 s have passed since the swing.
            if (swung && fixedAge >= endAt) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Skill priority means only higher-priority states can interrupt the swing.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
