/*
 * Poses a blocky mob rig in world space once per frame, after the character's own animation has
 * run. Start collects per-instance materials, collar objects and the held item. LateUpdate then
 * places the rig at the owner's feet and cancels the parent's scale. It tracks health to trigger
 * hurt and death sounds, the red tint and the death tumble. It derives a walk phase and amplitude
 * from horizontal foot movement, which every per-kind pose branch (zombie, skeleton, creeper,
 * spider, wolf, chicken, generic quadruped) reads to rotate its limbs. Tint is the single writer
 * of material colour and emission and skips writes when nothing changed.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace SteveSurvivor {
    // Per-frame mob rig poses - zombie/skeleton swings, creeper fuse scale, spider
    // legs, wolf sitting/angry/tamed, chicken flap - on the model bone tree the asset
    // builder adopted into the scaled rig under the model body.
    public class McMobAnimator : MonoBehaviour {
        /// <summary>
        /// Chooses the pose branch in LateUpdate and is the fallback key for SteveMobs.Get when the
        /// owner carries no McMob.
        /// </summary>
        public McMobKind kind;
        public Transform rig;
        public Transform head;
        public Transform body;
        public Transform armR, armL;
        public Transform item;
        public Transform mane, tail; // wolf
        public Transform[] legs;
        /// <summary>
        /// Pitch in radians applied to body every frame; WolfPose later overwrites body's rotation
        /// when all wolf parts are set.
        /// </summary>
        public float bodyX;

        CharacterModel model;
        CharacterBody owner;
        McMob mob;
        /// <summary>
        /// -1 means no health sample yet, so the first sampled frame can never count as a hit.
        /// </summary>
        float lastHp = -1f;
        /// <summary>
        /// Time of death, or -1 while alive; once set, every later frame takes the death branch.
        /// </summary>
        float deathAt = -1f;
        /// <summary>
        /// Per-instance copies owned by this component and destroyed in OnDestroy.
        /// </summary>
        readonly List<Material> mats = new List<Material>();
        readonly List<GameObject> collars = new List<GameObject>(); // wolf tame collar, shown while tamed
        Quaternion baseRot = Quaternion.identity;
        /// <summary>
        /// limbSwing is the accumulated walk phase, limbAmount the smoothed 0..1 stride strength,
        /// and nextSay the time of the next ambient sound.
        /// </summary>
        float hurtUntil, limbSwing, limbAmount, nextSay;
        /// <summary>
        /// Starts at -2, which matches no pull stage (-1 to 2), so the first skeleton frame always
        /// assigns the bow mesh.
        /// </summary>
        int shownPull = -2;
        Vector3 lastPos, basePos;
        bool hasLast, hasBase, gone;
        string shownTex;
        /// <summary>
        /// These start as white and 0, so a first Tint(white, 0) call writes nothing.
        /// </summary>
        Color lastTint = Color.white;
        float lastEm;

        /// <summary>
        /// Angles are in radians; the rightmost factor acts first, so a vector turns about X, then
        /// Y, then Z.
        /// </summary>
        static Quaternion Rzyx(float x, float y, float z) // radians, roll-pitch-yaw
            => Quaternion.AngleAxis(z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(y * Mathf.Rad2Deg, Vector3.up)
             * Quaternion.AngleAxis(x * Mathf.Rad2Deg, Vector3.right);

        /// <summary>
        /// Must run before LateUpdate poses anything, since tinting and collar toggling work only
        /// on the lists filled here.
        /// </summary>
        void Start() {
            model = GetComponent<CharacterModel>();
            // Inactive renderers are included so collars hidden in the asset are still found.
            if (rig) foreach (var r in rig.GetComponentsInChildren<MeshRenderer>(true)) {
                // The held item is left out because the skeleton branch swaps its shared mesh and
                // material.
                if (r.transform == item) continue;
                if (r.name == "Collar") { collars.Add(r.gameObject); r.gameObject.SetActive(false); continue; }
                mats.Add(r.material); // per-instance (so the hurt red tint stays local)
            }
            // The first ambient sound comes 3 to 15 seconds after spawn.
            nextSay = Time.time + Random.Range(3f, 15f);
        }

        void LateUpdate() {
            float dt = Time.deltaTime;
            // A zero delta would divide by zero in the speed calculation below.
            if (dt <= 0f || !rig) return; // game paused: keep the last pose
            CharacterBody ow = model ? model.body : null;
            // Owner and its McMob are only re-resolved when the model's body changes, so a new
            // body swaps the cached mob as well.
            if (ow != owner) { owner = ow; McMob ch; mob = owner ? owner.TryGetComponent(out ch) ? ch : null : null; }
            McMobDef def = mob ? mob.Def : SteveMobs.Get(kind);

            if (owner) {
                Transform mb = owner.modelLocator ? owner.modelLocator.modelBaseTransform : null;
                Vector3 fwd = owner.characterDirection ? owner.characterDirection.forward : owner.transform.forward;
                fwd.y = 0f;
                // Prefers the model base rotation; otherwise it faces the flattened forward,
                // falling back to world forward when that is near zero.
                baseRot = mb ? mb.rotation : Quaternion.LookRotation(fwd.sqrMagnitude > 0.001f ? fwd : Vector3.forward);
                basePos = owner.footPosition;
                hasBase = true;
            }
            Vector3 ps = rig.parent ? rig.parent.lossyScale : Vector3.one;
            // The parent's scale is inverted so the rig keeps unit world scale: a parent
            // lossyScale of (2, 2, 2) gives (0.5, 0.5, 0.5), and the 0.0001 floor prevents
            // division by zero.
            Vector3 inv = new Vector3(1f / Mathf.Max(0.0001f, Mathf.Abs(ps.x)), 1f / Mathf.Max(0.0001f, Mathf.Abs(ps.y)), 1f / Mathf.Max(0.0001f, Mathf.Abs(ps.z)));
            rig.localScale = inv;
            // Until an owner has been seen once, the rig keeps its current placement.
            if (hasBase) rig.SetPositionAndRotation(basePos, baseRot);

            // Sounds, particles and speed all use the foot position when known.
            Vector3 mp = hasBase ? basePos : transform.position;
            HealthComponent hc = owner ? owner.healthComponent : null;
            if (hc) {
                // Death is detected on the first frame the owner is no longer alive; an exploded
                // mob plays no death sound.
                if (!hc.alive && deathAt < 0f) { deathAt = Time.time; if (def != null && def.death != null && (!mob || !mob.exploded)) SteveAudio.PlayAt(def.death, mp); }
                else if (hc.alive && lastHp >= 0f && hc.combinedHealth < lastHp - 0.01f) { hurtUntil = Time.time + 0.5f; if (def != null && def.hurt != null) SteveAudio.PlayAt(def.hurt, mp); }
                lastHp = hc.combinedHealth;
            }
            if (deathAt >= 0f) {
                // Death: the rig tips over within a second, then vanishes in a puff.
                float since = Time.time - deathAt;
                if (mob && mob.exploded) {
                    // An exploded mob hides at once, without the tumble.
                    if (!gone) { gone = true; rig.gameObject.SetActive(false); }
                    // Returning here leaves the hidden rig untouched for the rest of its life.
                    return;
                }
                // Tipping angle = min(1, sqrt(since × 1.6)) × 90°, about the rig's forward axis;
                // at 0.25 s that is about 57°, and it reaches 90° at 0.625 s.
                rig.rotation = baseRot * Quaternion.Euler(0f, 0f, Mathf.Min(1f, Mathf.Sqrt(since * 1.6f)) * 90f);
                Tint(new Color(1f, 0.45f, 0.45f), 0f);
                // The gone flag makes the burst and the hide happen once; Random.Range with ints
                // picks one of eight particle textures.
                if (since >= 1f && !gone) {
                    gone = true;
                    SteveFx.Burst("particle_generic_" + Random.Range(0, 8) + ".png", mp + Vector3.up * 0.5f,
                        16, 2f, 0.8f, 0.3f, new Color(0.9f, 0.9f, 0.9f), -0.5f, 0.6f);
                    rig.gameObject.SetActive(false);
                }
                return;
            }

            // Ambient sounds repeat every 8 to 25 seconds.
            if (def != null && def.say != null && Time.time >= nextSay) {
                nextSay = Time.time + Random.Range(8f, 25f);
                string say = def.say;
                if (kind == McMobKind.Wolf && mob) {
                    // Wolf: angry growls, a hurt tame wolf whines, otherwise barks 35% of the time.
                    say = mob.angry ? "wolf_growl"
                        : (mob.tamed && hc && hc.combinedHealthFraction < 0.5f) ? "wolf_whine"
                        : Random.value < 0.35f ? "wolf_bark" : "wolf_panting";
                }
                SteveAudio.PlayAt(say, mp);
            }
            float speed = 0f;
            // Horizontal speed is taken from the foot position's movement, so the first frame
            // reports zero.
            if (hasLast) { Vector3 d = mp - lastPos; d.y = 0f; speed = d.magnitude / dt; }
            lastPos = mp; hasLast = true;
            // With no owner or motor, the mob is treated as grounded.
            bool grounded = !owner || !owner.characterMotor || owner.characterMotor.isGrounded;

            // Speed at which the stride reaches full amplitude: the definition's speed floored at
            // 1, or 5 without a definition.
            float want = def != null ? Mathf.Max(def.speed, 1f) : 5f;
            // Eases toward speed / want, or toward 0 while airborne, by 1 - e^(-12·dt) per frame,
            // about 0.18 at 60 fps.
            limbAmount = Mathf.Lerp(limbAmount, grounded ? Mathf.Clamp01(speed / want) : 0f, 1f - Mathf.Exp(-dt * 12f));
            // The phase grows with distance covered, so limbs cycle faster the faster the mob
            // moves.
            limbSwing += speed * dt * 1.6f;
            float swing = limbSwing, amt = limbAmount, t = Time.time * 20f;

            float yaw = 0f, pitch = 0f; // look: head yaw/pitch clamped 1.1/1.0
            if (owner && owner.inputBank) {
                // The aim is taken into this transform's local space; yaw comes from atan2(x, z),
                // and looking up yields a negative pitch.
                Vector3 aim = transform.InverseTransformDirection(owner.inputBank.aimDirection);
                yaw = Mathf.Clamp(Mathf.Atan2(aim.x, aim.z), -1.1f, 1.1f);
                pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)), -1f, 1f);
            }
            if (head) head.localRotation = Rzyx(pitch, yaw, 0f);
            if (body) body.localRotation = Rzyx(bodyX, 0f, 0f);

            // c0 and c1 are half a cycle apart (c1 = -c0), with an amplitude of up to 1.4 rad at
            // full stride.
            float c0 = Mathf.Cos(swing * 0.6662f) * 1.4f * amt, c1 = Mathf.Cos(swing * 0.6662f + Mathf.PI) * 1.4f * amt;

            switch (kind) {
                case McMobKind.Zombie: {
                    // Reaching arms with a 0.3 s swing and a slight idle sway.
                    float s = mob ? Mathf.Clamp01((Time.time - mob.swingStart) / 0.3f) : 1f;
                    // A finished swing resets progress to 0, so both sine terms are 0 and the arms
                    // rest at -80°.
                    if (s >= 1f) s = 0f;
                    // sq peaks halfway (0.15 s); t2 uses eased progress. At s = 0.5, sq = 1 and t2
                    // = sin(0.75π) ≈ 0.707, so the arm pitch is about -1.396 + 1.2 - 0.283 = -0.48
                    // rad.
                    float sq = Mathf.Sin(s * Mathf.PI), t2 = Mathf.Sin((1f - (1f - s) * (1f - s)) * Mathf.PI);
                    float rPitch = -80f * Mathf.Deg2Rad + sq * 1.2f - t2 * 0.4f;
                    // rYaw and rRoll are small idle sways driven by time, not by walking.
                    float rYaw = Mathf.Cos(t * 0.09f) * 0.05f + 0.05f, rRoll = Mathf.Sin(t * 0.067f) * 0.05f;
                    if (armR) armR.localRotation = Rzyx(rPitch + rRoll, -(0.1f - sq * 0.6f), rYaw);
                    if (armL) armL.localRotation = Rzyx(rPitch - rRoll, 0.1f - sq * 0.6f, -rYaw);
                    Legs(c0, c1);
                    break;
                }
                case McMobKind.Skeleton: {
                    // Drawing: both arms follow the aim and the bow steps through its pull frames
                    // (half at 0.65 s, full at 0.9 s). Idle = walk swing.
                    bool drawing = mob && mob.drawStart >= 0f;
                    if (drawing) {
                        if (armR) armR.localRotation = Rzyx(-Mathf.PI / 2f + pitch, -0.1f + yaw, 0f);
                        // The left arm gets an extra 0.4 rad of yaw so it crosses in front toward
                        // the bow.
                        if (armL) armL.localRotation = Rzyx(-Mathf.PI / 2f + pitch, 0.1f + yaw + 0.4f, 0f);
                    } else {
                        float pawRoll = Mathf.Cos(t * 0.09f) * 0.05f + 0.05f;
                        if (armR) armR.localRotation = Rzyx(c1 * 0.5f - Mathf.PI / 10f, 0f, pawRoll);
                        if (armL) armL.localRotation = Rzyx(c0 * 0.5f, 0f, -pawRoll);
                    }
                    Legs(c0, c1);
                    // -1 = idle bow; 0 before 0.65 s of drawing, 1 before 0.9 s, 2 afterward.
                    int pull = drawing ? (Time.time - mob.drawStart < 0.65f ? 0 : Time.time - mob.drawStart < 0.9f ? 1 : 2) : -1;
                    // The mesh is swapped only when the stage changes, not every frame.
                    if (item && pull != shownPull) {
                        shownPull = pull;
                        if (SteveItems.Get(pull < 0 ? "item_bow.png" : "item_bow_pulling_" + pull + ".png", out Mesh im, out Material imat)) {
                            item.GetComponent<MeshFilter>().sharedMesh = im;
                            item.GetComponent<MeshRenderer>().sharedMaterial = imat;
                        }
                    }
                    break;
                }
                case McMobKind.Creeper: {
                    // Four feet; fuse = the body swells over 1.5 s with a flashing tint.
                    if (legs != null && legs.Length == 4) {
                        legs[0].localRotation = Rzyx(c0, 0, 0);
                        legs[1].localRotation = Rzyx(c1, 0, 0);
                        legs[2].localRotation = Rzyx(c1, 0, 0);
                        legs[3].localRotation = Rzyx(c0, 0, 0);
                    }
                    // Fuse progress runs from 0 to 1 over McMobFuse.FuseTime.
                    float fuse = mob && mob.fuseStart >= 0f ? Mathf.Clamp01((Time.time - mob.fuseStart) / McMobFuse.FuseTime) : 0f;
                    // j adds a shiver of at most 1%, growing with the fuse.
                    float j = 1f + Mathf.Sin(fuse * 100f) * fuse * 0.01f;
                    // e = fuse⁴ keeps the swell small until late: at 0.5 the width is only about
                    // 1.025×, while at 1 it is 1.4× wide and deep and 1.1× tall before the shiver.
                    float e = fuse * fuse; e = e * e;
                    // Multiplying by inv replaces the plain inverse scale set earlier, so the
                    // swell is still measured in world units.
                    rig.localScale = Vector3.Scale(inv, new Vector3((1f + e * 0.4f) * j, (1f + e * 0.1f) / j, (1f + e * 0.4f) * j));
                    // Emission is on while the tenths digit of the fuse is odd, e.g. from 0.1 to
                    // 0.2 and from 0.3 to 0.4.
                    bool flash = fuse > 0f && (int)(fuse * 10f) % 2 == 1;
                    Tint(Time.time < hurtUntil ? new Color(1f, 0.45f, 0.45f) : Color.white, flash ? 1f : 0f);
                    // Returning early keeps the final Tint call from clearing the flash.
                    return;
                }
                case McMobKind.Spider: Spider(swing, amt); break; // 8-leg gait
                case McMobKind.Wolf: WolfPose(c0, c1, hc); break;
                case McMobKind.Chicken: {
                    if (legs != null && legs.Length == 2) { legs[0].localRotation = Rzyx(c0, 0, 0); legs[1].localRotation = Rzyx(c1, 0, 0); }
                    // Wings flap only in the air, with a roll between 0 and 1.2 rad.
                    float flap = (!grounded ? (Mathf.Sin(Time.time * 25f) + 1f) * 0.6f : 0f);
                    if (armR) armR.localRotation = Rzyx(0, 0, flap);
                    if (armL) armL.localRotation = Rzyx(0, 0, -flap);
                    break;
                }
                default:
                    if (legs != null && legs.Length == 4) { legs[0].localRotation = Rzyx(c0, 0, 0); legs[1].localRotation = Rzyx(c1, 0, 0); legs[2].localRotation = Rzyx(c1, 0, 0); legs[3].localRotation = Rzyx(c0, 0, 0); }
                    break;
            }
            // Every branch except the creeper and death paths ends here.
            Tint(Time.time < hurtUntil ? new Color(1f, 0.45f, 0.45f) : Color.white, 0f);
        }

        /// <summary>
        /// Turns texel coordinates, with y counted down from a 24-texel top, into rig units with x
        /// and z mirrored; P(0, 14, 2) gives (0, 10, -2) × PX.
        /// </summary>
        static Vector3 P(float px, float py, float pz) => new Vector3(-px, 24f - py, -pz) * SteveModel.PX; // px texels top-down

        void WolfPose(float c0, float c1, HealthComponent hc) {
            bool tamed = mob && mob.tamed, angry = mob && mob.angry, sit = mob && mob.sitting;
            // Angry takes precedence over tamed; the texture is only re-applied when the choice
            // changes.
            string tex = angry ? "mob_wolf_angry.png" : tamed ? "mob_wolf_tame.png" : "mob_wolf.png";
            if (tex != shownTex) {
                shownTex = tex;
                Texture2D wt = SteveModel.Tex(tex);
                if (wt) foreach (Material m in mats) if (m) { m.mainTexture = wt; if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", wt); }
            }
            // Collars are shown exactly while the wolf is tamed.
            foreach (GameObject g in collars) if (g && g.activeSelf != tamed) g.SetActive(tamed);
            // Texture and collar still update when a part is missing; only the posing is skipped.
            if (legs == null || legs.Length < 4 || !mane || !tail || !body) return;
            // Sitting uses fixed leg angles with no walk swing.
            if (sit) {
                // Sitting: body tilted up, hind legs folded forward.
                mane.localPosition = P(-1f, 16f, -3f); mane.localRotation = Rzyx(Mathf.PI * 0.4f, 0f, 0f);
                body.localPosition = P(0f, 18f, 0f); body.localRotation = Rzyx(Mathf.PI / 4f, 0f, 0f);
                tail.localPosition = P(-1f, 21f, 6f);
                legs[0].localPosition = P(-2.5f, 22.7f, 2f); legs[0].localRotation = Rzyx(Mathf.PI / 2f * 3, 0f, 0f);
                legs[1].localPosition = P(0.5f, 22.7f, 2f); legs[1].localRotation = Rzyx(Mathf.PI / 2f * 3, 0f, 0f);
                legs[2].localPosition = P(-2.49f, 17f, -4f); legs[2].localRotation = Rzyx(Mathf.PI * 1.85f, 0f, 0f);
                legs[3].localPosition = P(0.51f, 17f, -4f); legs[3].localRotation = Rzyx(Mathf.PI * 1.85f, 0f, 0f);
            } else {
                // Positions are rewritten every frame because sitting moves the parts.
                mane.localPosition = P(-1f, 14f, -3f); mane.localRotation = Rzyx(Mathf.PI / 2f, 0f, 0f);
                body.localPosition = P(0f, 14f, 2f); body.localRotation = Rzyx(Mathf.PI / 2f, 0f, 0f);
                tail.localPosition = P(-1f, 12f, 8f);
                legs[0].localPosition = P(-2.5f, 16f, 7f); legs[1].localPosition = P(0.5f, 16f, 7f);
                legs[2].localPosition = P(-2.5f, 16f, -4f); legs[3].localPosition = P(0.5f, 16f, -4f);
                legs[0].localRotation = Rzyx(c0, 0, 0); legs[1].localRotation = Rzyx(c1, 0, 0);
                legs[2].localRotation = Rzyx(c1, 0, 0); legs[3].localRotation = Rzyx(c0, 0, 0);
            }
            float hp = hc ? hc.combinedHealthFraction : 1f;
            // angry: nearly upright; tame: raises with health; wild: fixed low tilt
            float tailPitch = angry ? Mathf.PI / 2f * 0.98f : tamed ? (0.55f - (1f - hp) * 0.4f) * Mathf.PI : Mathf.PI * 0.2f;
            tail.localRotation = Rzyx(tailPitch, 0f, 0f);
        }

        /// <summary>
        /// Only the first two legs are driven, in opposite phase.
        /// </summary>
        void Legs(float c0, float c1) {
            if (legs == null || legs.Length < 2) return;
            legs[0].localRotation = Rzyx(c0, 0, 0); legs[1].localRotation = Rzyx(c1, 0, 0);
        }

        // Spider gait: 8 legs in four phase pairs, left and right mirrored.
        void Spider(float ls, float la) {
            if (legs == null || legs.Length < 8) return;
            float[] f = {
                -Mathf.PI * 0.25f, Mathf.PI * 0.25f,
                -Mathf.PI * 0.185f, Mathf.PI * 0.185f,
                -Mathf.PI * 0.185f, Mathf.PI * 0.185f,
                -Mathf.PI * 0.25f, Mathf.PI * 0.25f,
            };
            float[] f2 = {
                Mathf.PI / 4f, -Mathf.PI / 4f,
                Mathf.PI / 8f, -Mathf.PI / 8f,
                -Mathf.PI / 8f, Mathf.PI / 8f,
                -Mathf.PI / 4f, Mathf.PI / 4f,
            };
            // c uses twice the walk frequency with quarter-cycle offsets per pair; c2 is the lift,
            // and Abs keeps it non-negative before the side sign is applied.
            float a = ls * 0.6662f;
            float[] c = {
                -(Mathf.Cos(a * 2f) * 0.4f) * la, -(Mathf.Cos(a * 2f + Mathf.PI) * 0.4f) * la,
                -(Mathf.Cos(a * 2f + Mathf.PI * 0.5f) * 0.4f) * la, -(Mathf.Cos(a * 2f + Mathf.PI * 1.5f) * 0.4f) * la,
            };
            float[] c2 = {
                Mathf.Abs(Mathf.Sin(a) * 0.4f) * la, Mathf.Abs(Mathf.Sin(a + Mathf.PI) * 0.4f) * la,
                Mathf.Abs(Mathf.Sin(a + Mathf.PI * 0.5f) * 0.4f) * la, Mathf.Abs(Mathf.Sin(a + Mathf.PI * 1.5f) * 0.4f) * la,
            };
            for (int i = 0; i < 8; i++) {
                // Both legs of a pair share a phase; odd legs flip the sign so the two sides
                // mirror.
                int k = i / 2;
                float s = i % 2 == 0 ? 1f : -1f;
                legs[i].localRotation = Rzyx(0f, f2[i] + c[k] * s, f[i] + c2[k] * s);
            }
        }

        /// <summary>
        /// Writes only when the colour or emission changes, and skips any property the shader
        /// lacks.
        /// </summary>
        void Tint(Color c, float em) {
            if (c == lastTint && Mathf.Approximately(em, lastEm)) return;
            lastTint = c; lastEm = em;
            foreach (Material m in mats) if (m) {
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                // Emission colour switches between white and black, while its strength comes from
                // em.
                if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", em > 0f ? Color.white : Color.black);
                if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", em);
            }
        }

        /// <summary>
        /// Frees the per-instance material copies made in Start.
        /// </summary>
        void OnDestroy() { foreach (Material m in mats) if (m) Object.Destroy(m); }
    }
}
