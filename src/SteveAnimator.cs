/*
 * Poses a blocky character rig every frame and dresses it with held items, armor, elytra wings and
 * a custom skin. LateUpdate derives walk, aim, sneak, glide, block, swing, bow-draw and eating
 * poses from the body's motion, the input bank and the SteveController flags, then writes local
 * rotations and positions onto the limb transforms. The writes are offsets from rest positions
 * that Start records. LateUpdate then calls UpdateOffhand, UpdateWings, UpdateArmor and
 * UpdateSkin. Each of these rebuilds only when its input changes. Armor meshes and materials sit
 * in static caches shared by every instance, while the spawned objects belong to this instance.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    /// <summary>Minecraft-style limb animation for the survivor's rig.</summary>
    public class SteveAnimator : MonoBehaviour
    {
        /// <summary>
        /// Limb transforms are assigned from outside, and the code below checks each one for null
        /// before using it.
        /// </summary>
        public Transform head, bodyPart, armR, armL, legR, legL, item, shield;
        private CharacterModel model;
        private SteveController ctrl;
        private CharacterBody ownerBody;
        private float limbSwing, limbAmount, age;
        private Vector3 lastPos;
        private bool hasLast;
        // skin
        private Material skinInst;
        private Texture2D appliedSkin;
        /// <summary>
        /// shownItem holds an encoded item and bow-phase value, not a raw id. Starting both fields
        /// at -1 forces the first frame to refresh.
        /// </summary>
        private int shownItem = -1, shownOff = -1;
        /// <summary>
        /// Starts at all zeros, so a slot whose id is 0 on the first frame is skipped because there
        /// is nothing to remove.
        /// </summary>
        private readonly short[] shownArmor = new short[4];
        /// <summary>
        /// Indexed by armor slot 0–3. The elytra wing objects are also stored in list 1, so
        /// changing the chest slot destroys them too.
        /// </summary>
        private readonly List<GameObject>[] armorObjs = { new List<GameObject>(), new List<GameObject>(), new List<GameObject>(), new List<GameObject>() };
        /// <summary>
        /// Static caches shared across all animators: materials keyed by texture file name, meshes
        /// keyed by a box-geometry string or a wing key.
        /// </summary>
        private static readonly Dictionary<string, Material> armorMats = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Mesh> armorMeshes = new Dictionary<string, Mesh>();
        private bool appliedSlim;
        private Mesh classicR, classicL;
        /// <summary>
        /// Slim arm meshes are built once, the first time any animator applies a slim skin, and
        /// then shared.
        /// </summary>
        private static Mesh slimR, slimL;

        /// <summary>
        /// Rest positions are captured in Start. vel3 and lastPos3 give a smoothed full 3D velocity
        /// that the wings read.
        /// </summary>
        private Vector3 restHead, restBody, restLegR, restLegL, restRig, vel3, lastPos3;
        private bool hasLast3;
        private Transform offItemT;      // off-hand held item
        private Transform wingL, wingR;  // elytra side flaps
        private Vector3 restArmR, restArmL;

        private void Awake() { model = GetComponent<CharacterModel>(); }

        /// <summary>
        /// Takes angles in radians per axis and converts them to degrees for Quaternion.Euler.
        /// </summary>
        private static Quaternion R(float x, float y, float z) { return Quaternion.Euler(x * Mathf.Rad2Deg, y * Mathf.Rad2Deg, z * Mathf.Rad2Deg); }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero or negative delta would divide by zero in the speed calculation, so paused
            // frames leave the pose as it is.
            if (dt <= 0f) return;
            // age advances 20 units per second and drives the idle arm sway.
            age += dt * 20f;
            CharacterBody body = model ? model.body : null;
            // The controller is looked up again only when the body changes, not every frame.
            if (body != ownerBody) { ownerBody = body; ctrl = body ? body.GetComponent<SteveController>() : null; }
            Vector3 pos = transform.position;
            float spd = 0f;
            // Horizontal speed only: vertical motion is zeroed, and the first frame reads 0.
            if (hasLast) { Vector3 d = pos - lastPos; d.y = 0; spd = d.magnitude / dt; }
            lastPos = pos; hasLast = true;
            // With no body or no motor, the rig is treated as grounded so walking still animates.
            bool grounded = !body || !body.characterMotor || body.characterMotor.isGrounded;
            float tgt = grounded ? Mathf.Clamp01(spd / 7f) : 0f;
            // The target is speed scaled so 7 m/s gives 1 (3.5 m/s → 0.5). The exponential factor
            // makes smoothing independent of frame rate; at 60 fps 1−e^(−0.2) ≈ 0.18 of the gap
            // closes per frame.
            limbAmount = Mathf.Lerp(limbAmount, tgt, 1f - Mathf.Exp(-dt * 12f));
            // Swing phase advances with distance travelled, so stride frequency follows speed.
            limbSwing += spd * dt * 1.6f;
            // Minecraft bipedal rotations.
            float walkPhase = limbSwing * 0.6662f, a = limbAmount;
            float yawA = 0f, pitchA = 0f;
            if (body && body.inputBank)
            {
                Vector3 aim = body.inputBank.aimDirection;
                // Aim is taken in local space. Yaw is atan2(x, z) clamped to ±1.2 rad. Pitch is
                // −asin(y), so looking up gives a negative x-rotation, clamped to ±1.3 rad.
                Vector3 la = transform.InverseTransformDirection(aim);
                yawA = Mathf.Clamp(Mathf.Atan2(la.x, la.z), -1.2f, 1.2f);
                pitchA = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(la.y, -1f, 1f)), -1.3f, 1.3f);
            }
            bool sneak = ctrl && ctrl.sneaking;
            bool glide = ctrl && ctrl.gliding;
            McItem heldM = McItems.Get(ctrl ? ctrl.heldId : 0);
            McItem offM = McItems.Get(ctrl ? ctrl.offId : 0);
            // A shield in the main hand takes priority. An off-hand shield counts only when the
            // main hand holds none.
            bool shieldHeld = heldM != null && heldM.use == "shield";          // shield in fist
            bool shieldOff = !shieldHeld && offM != null && offM.use == "shield"; // mirrored: handle up
            if (glide) pitchA = -Mathf.Deg2Rad * 45f;   // head levels out, arms reach forward
            // The arms swing half a cycle apart with amplitude a, since 2·0.5 = 1. Each leg is
            // driven in antiphase to the arm on its side, at 1.4·a.
            float rArmX = Mathf.Cos(walkPhase + Mathf.PI) * 2f * a * 0.5f, lArmX = Mathf.Cos(walkPhase) * 2f * a * 0.5f;
            // The idle roll stays between 0 and 0.1 rad on a slow cosine, and the left arm mirrors
            // it.
            float rArmZ = 0f, lArmZ = 0f, idleZ = Mathf.Cos(age * 0.09f) * 0.05f + 0.05f, idleZL = -(Mathf.Cos(age * 0.09f) * 0.05f + 0.05f);
            rArmX += Mathf.Sin(age * 0.067f) * 0.05f; lArmX -= Mathf.Sin(age * 0.067f) * 0.05f;
            float legRX = Mathf.Cos(walkPhase) * 1.4f * a, legLX = Mathf.Cos(walkPhase + Mathf.PI) * 1.4f * a;
            if (glide) { legRX = 0f; legLX = 0f; }
            else if (!grounded) { legRX = 0.25f; legLX = -0.25f; }   // airborne: legs drift back
            float bodyX = 0f;
            bool blk = ctrl && ctrl.blocking;
            bool blockR = blk && ctrl.useHand == 0;   // held blocks go up (Minecraft sword-block pose)
            // Both arms get their swing halved and are lifted 0.1π. The blocking arm is instead
            // lifted 0.3π and rolled by π/6, which is 30°.
            if (blockR) { rArmX = rArmX * 0.5f - Mathf.PI * 0.3f; rArmZ = -0.5235988f; } else rArmX = rArmX * 0.5f - Mathf.PI * 0.1f;
            if (blk && !blockR) { lArmX = lArmX * 0.5f - Mathf.PI * 0.3f; lArmZ = 0.5235988f; } else lArmX = lArmX * 0.5f - Mathf.PI * 0.1f;
            float swP = ctrl ? ctrl.SwingProgress() : 0f;
            if (swP > 0f && swP < 1f)
            {
                // Minecraft 1.8 swing: arm chops down across the body, body turns with it.
                bodyX = Mathf.Sin(Mathf.Sqrt(swP) * Mathf.PI * 2f) * 0.2f;
                rArmZ += bodyX; lArmZ += bodyX; lArmX += bodyX;
                // A quartic ease-out. At progress 0.5, eased = 1−0.5⁴ = 0.9375, so chop =
                // sin(0.9375π) ≈ 0.20. The chop peaks near progress 0.16.
                float eased = 1f - swP; eased = 1f - eased * eased * eased * eased;
                // aimChop makes the chop deeper the further the player aims down.
                float chop = Mathf.Sin(eased * Mathf.PI), aimChop = Mathf.Sin(swP * Mathf.PI) * -(pitchA - 0.7f) * 0.75f;
                rArmX -= chop * 1.2f + aimChop;
                rArmZ += bodyX * 2f;
                idleZ += Mathf.Sin(swP * Mathf.PI) * 0.4f;
            }
            // bow draw: both arms lifted forward-up, left (hand) steadier
            bool drawing = ctrl && ctrl.bowDraw >= 0f;
            // Bow drawing assigns rather than adds, so it fully overrides the walk, block and
            // swing values on the arms. Eating overrides only the using arm and adds a bob of up
            // to 0.15 rad at 12 rad/s.
            if (drawing) { rArmX = -Mathf.PI / 2f + pitchA; lArmX = -Mathf.PI / 2f + pitchA; rArmZ = -0.1f + yawA; lArmZ = 0.1f + yawA + 0.4f; idleZ = idleZL = 0f; }
            else if (ctrl && ctrl.eating) { float er = -1.25f + pitchA * 0.5f + Mathf.Abs(Mathf.Sin(Time.time * 12f)) * 0.15f; if (ctrl.useHand == 0) { rArmX = er; rArmZ = -0.55f + yawA; idleZ = 0f; } else { lArmX = er; lArmZ = 0.55f + yawA; idleZL = 0f; } }
            // Minecraft sneak: torso pitches forward, arms follow, head and body drop, legs step back.
            float bodyP = 0f;
            Vector3 headOff = Vector3.zero, bodyOff = Vector3.zero, armOff = Vector3.zero, legOff = Vector3.zero;
            // Sneaking is ignored while gliding. Offsets are in model pixels and are scaled to
            // meters by SteveModel.PX.
            if (sneak && !glide)
            {
                bodyP = 0.5f; rArmX += 0.4f; lArmX += 0.4f;
                headOff = new Vector3(0f, -4.2f, 0f); bodyOff = new Vector3(0f, -3.2f, 0f);
                armOff = new Vector3(0f, -3.2f, 0f); legOff = new Vector3(0f, -0.2f, -4f);
            }
            // Positions are always rest plus offset, so when sneaking ends the zero offsets
            // restore the rest pose.
            if (head) { head.localRotation = R(pitchA, yawA, 0f); head.localPosition = restHead + headOff * SteveModel.PX; }
            if (bodyPart) { bodyPart.localRotation = R(bodyP, bodyX, 0f); bodyPart.localPosition = restBody + bodyOff * SteveModel.PX; }
            if (armR) armR.localRotation = R(rArmX, rArmZ, idleZ);
            if (armL) armL.localRotation = R(lArmX, lArmZ, idleZL);
            if (legR) { legR.localRotation = R(legRX, 0f, 0f); legR.localPosition = restLegR + legOff * SteveModel.PX; }
            if (legL) { legL.localRotation = R(legLX, 0f, 0f); legL.localPosition = restLegL + legOff * SteveModel.PX; }
            // The arms' rest offsets are rotated about Y by the body twist, so the shoulders stay
            // attached as the torso turns during a swing.
            if (armR) armR.localPosition = R(0f, bodyX, 0f) * restArmR + armOff * SteveModel.PX;
            if (armL) armL.localPosition = R(0f, bodyX, 0f) * restArmL + armOff * SteveModel.PX;
            // The head's parent is the rig that carries the head, body and arms together.
            Transform rig = head ? head.parent : null;  // body + head + arms rotate together
            if (rig)
            {
                if (glide)
                {
                    // glide pose ramps up over ~0.5 s; rotate the rig about the point between the
                    // shoulders so the chest stays put and the head tucks flat against it
                    float ft = (Time.time - ctrl.glideStart) * 20f;
                    float f = Mathf.Clamp01(ft * ft / 100f);
                    float pitch = 0f;
                    // Level aim gives pitch 0 and tilts the rig 90°. Aiming 30° down gives aim y =
                    // −0.5 and pitch +30, so the tilt is 120°.
                    if (body && body.inputBank) pitch = -Mathf.Asin(Mathf.Clamp(body.inputBank.aimDirection.y, -1f, 1f)) * Mathf.Rad2Deg;
                    Quaternion rot = Quaternion.Euler(f * (90f + pitch), 0f, 0f);
                    Vector3 pivot = new Vector3(0f, 16f, 0f) * SteveModel.PX;   // meters
                    rig.localRotation = rot;
                    // Subtracting the rotated pivot keeps the point 16 px above the rig origin
                    // fixed while the rig rotates around it.
                    rig.localPosition = restRig + pivot - rot * pivot;
                }
                else { rig.localRotation = Quaternion.identity; rig.localPosition = restRig; }
            }
            // shield visibility + which arm holds it
            if (shield)
            {
                bool show = ctrl && (shieldHeld || shieldOff);
                // Active state and parent are changed only when they differ, to avoid redundant
                // work every frame.
                if (shield.gameObject.activeSelf != show) shield.gameObject.SetActive(show);
                Transform want = shieldHeld ? armR : armL;
                // The x offset is mirrored between hands: +1 px on the right arm, −1 px on the
                // left.
                if (show && want && shield.parent != want) { shield.SetParent(want, false); shield.localPosition = new Vector3(shieldHeld ? 1 : -1, -7, 3) * SteveModel.PX; shield.localRotation = Quaternion.identity; }
            }
            // off-hand held item
            UpdateOffhand(shieldOff ? 0 : (offM != null ? offM.id : 0));
            // held item in right hand — follows the inventory slot wielded (ctrl.heldId) and swaps on change.
            int wantId = ctrl ? ctrl.heldId : (model && !model.body ? SteveInventory.FirstKitTool() : 0);
            if (shieldHeld) wantId = 0;
            int phase = -1;
            // Bow phase: 0 before 0.65 s of drawing, 1 before 0.9 s, then 2. It is −1 when not
            // drawing.
            if (drawing) { float bt = Time.time - ctrl.bowDraw; phase = bt < 0.65f ? 0 : (bt < 0.9f ? 1 : 2); }
            // Packs id and phase into one value, since phase+1 spans 0–3. For example, id 5
            // undrawn gives 20, and id 5 in phase 2 gives 23.
            int code = wantId * 4 + phase + 1;
            if (item && code != shownItem)
            {
                shownItem = code;
                MeshFilter mf = item.GetComponent<MeshFilter>(); MeshRenderer mr = item.GetComponent<MeshRenderer>();
                McItem m = McItems.Get(wantId);
                Mesh resM = null; Material resMat = null;
                // While drawing, the mesh comes from a per-phase bow texture. Otherwise it comes
                // from the item's normal visual. Either way a known item is required.
                bool ok = m != null && (phase >= 0 ? SteveItems.Get("item_bow_pulling_" + phase + ".png", out resM, out resMat)
                                                   : McItems.Visual(wantId, out resM, out resMat));
                if (ok)
                {
                    if (mf) mf.sharedMesh = resM; if (mr) { mr.sharedMaterial = resMat; mr.enabled = true; }
                    bool isBlock = m.kind == McKind.Block;
                    item.localScale = Vector3.one * (isBlock ? 0.32f : 1f);
                    item.localRotation = isBlock ? Quaternion.Euler(20f, 45f, 0f) : (m.use == "bow" ? SteveItems.BowRotation : Quaternion.Euler(0f, -90f, -45f));
                    item.localPosition = isBlock ? new Vector3(1f, -11f, 2f) * SteveModel.PX : new Vector3(1f, -9.5f, 0.5f) * SteveModel.PX;
                }
                else if (mr) mr.enabled = false;
            }
            // anything parented to the rig rotates with it: track velocity in display-root space
            if (hasLast3) vel3 = Vector3.Lerp(vel3, (pos - lastPos3) / dt, 1f - Mathf.Exp(-dt * 10f));
            lastPos3 = pos; hasLast3 = true;
            UpdateWings(sneak, glide);
            UpdateArmor();
            UpdateSkin();
        }

        // Minecraft slim-model arms: 3px wide.
        private static Mesh ArmMesh(bool right)
        {
            var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            Vector3 mn = right ? new Vector3(-1, -10, -2) : new Vector3(-2, -10, -2), sz = new Vector3(3, 12, 4);
            SteveModel.AddBox(v, u, t, mn, sz, right ? 40 : 32, right ? 16 : 48, 0f, 64, 64);
            SteveModel.AddBox(v, u, t, mn, sz, right ? 40 : 48, right ? 32 : 48, 0.25f, 64, 64);
            return SteveModel.MakeMesh(right ? "meshSteveArmRSlim" : "meshSteveArmLSlim", v, u, t);
        }
        /// <summary>
        /// Remote bodies take their skin from SteveSkin.Remote by netId. If no entry exists yet, it
        /// returns and retries next frame, because nothing has been marked applied. Local or
        /// bodiless models use the local skin. Work happens only when the texture or slim flag
        /// changes.
        /// </summary>
        private void UpdateSkin()
        {
            // network clients paint remote survivors with the skin their client streamed, picked by netId
            CharacterBody sb = this.ownerBody;
            Texture2D skin; bool slim;
            if (sb && !sb.hasEffectiveAuthority)
            {
                if (!SteveSkin.Remote.TryGetValue(sb.netId, out var rs)) return;
                skin = rs.tex; slim = rs.slim;
            }
            else { skin = SteveSkin.Local; slim = SteveSkin.LocalSlim; }
            if (!skin || (skin == appliedSkin && slim == appliedSlim)) return;
            appliedSkin = skin; appliedSlim = slim;
            Transform[] parts = { head, bodyPart, armR, armL, legR, legL };
            var mrs = new List<MeshRenderer>();
            foreach (var p in parts)
            {
                Transform meshTr = p ? p.Find(p.name + "Mesh") : null;
                MeshRenderer mr = meshTr ? meshTr.GetComponent<MeshRenderer>() : null;
                if (mr) mrs.Add(mr);
            }
            if (mrs.Count == 0) return;
            Material original = mrs[0].sharedMaterial;
            // One material instance is cloned from the first found renderer, then reused and
            // retextured on later skin changes.
            if (!skinInst && original) { skinInst = new Material(original) { name = "matSteveSkinCustom" }; }
            if (!skinInst) return;
            skinInst.mainTexture = skin;
            if (skinInst.HasProperty("_MainTex")) skinInst.SetTexture("_MainTex", skin);
            foreach (var mr in mrs) mr.sharedMaterial = skinInst;
            // Updating defaultMaterial in the CharacterModel's renderer infos makes those entries
            // name the custom skin as their default material.
            if (model && model.baseRendererInfos != null)
                for (int i = 0; i < model.baseRendererInfos.Length; i++)
                    if (mrs.Contains(model.baseRendererInfos[i].renderer as MeshRenderer)) model.baseRendererInfos[i].defaultMaterial = skinInst;
            // slim skins ship their own narrow arm UVs: swap just the arm meshes
            MeshFilter rmf = armR ? armR.Find("ArmRMesh")?.GetComponent<MeshFilter>() : null;
            MeshFilter lmf = armL ? armL.Find("ArmLMesh")?.GetComponent<MeshFilter>() : null;
            // Classic meshes are captured before the first swap so switching from slim back to
            // classic can restore them.
            if (rmf && !classicR) classicR = rmf.sharedMesh;
            if (lmf && !classicL) classicL = lmf.sharedMesh;
            if (slim && !slimR) { slimR = ArmMesh(true); slimL = ArmMesh(false); }
            if (rmf) rmf.sharedMesh = slim ? slimR : classicR;
            if (lmf) lmf.sharedMesh = slim ? slimL : classicL;
            // adapt this client's first-person arms
            var fp = sb ? sb.GetComponent<SteveFirstPerson>() : null;
            if (fp) fp.RefreshArm();
        }

        /// <summary>
        /// Does nothing unless the id changed. The off-hand object is created once under the left
        /// arm, then shown, hidden and re-meshed as needed.
        /// </summary>
        private void UpdateOffhand(int id)
        {
            if (id == shownOff) return;
            shownOff = id;
            McItem m = McItems.Get(id);
            if (m == null || !armL || !McItems.Visual(id, out Mesh mesh, out Material mat))
            {
                if (offItemT) offItemT.gameObject.SetActive(false);
                return;
            }
            if (!offItemT)
            {
                var go = new GameObject("OffItem"); go.layer = armL.gameObject.layer;
                go.transform.SetParent(armL, false); go.AddComponent<MeshFilter>(); go.AddComponent<MeshRenderer>(); offItemT = go.transform;
            }
            offItemT.gameObject.SetActive(true);
            offItemT.GetComponent<MeshFilter>().sharedMesh = mesh;
            offItemT.GetComponent<MeshRenderer>().sharedMaterial = mat;
            bool blk = m.kind == McKind.Block;
            offItemT.localScale = Vector3.one * (blk ? 0.32f : 1f);
            offItemT.localRotation = blk ? Quaternion.Euler(20f, 45f, 0f) : Quaternion.Euler(0f, -90f, -45f);
            // Mirrors the right-hand placement with x negated. Blocks use the same 0.32 scale and
            // tilt as the main hand.
            offItemT.localPosition = blk ? new Vector3(-1f, -11f, 2f) * SteveModel.PX : new Vector3(-1f, -9.5f, 0.5f) * SteveModel.PX;
        }

        // elytra wings: a pair of side panels on the torso that open and sweep back when gliding
        // (forward-sloped in flight, Minecraft style), or fold backward in close when sneaking
        private void UpdateWings(bool sneak, bool glide)
        {
            // Without wings (no elytra equipped) nothing happens. The defaults give a resting 15°
            // pitch and −15° roll.
            if (!wingL || !wingR) return;
            float x = 15f * Mathf.Deg2Rad, z = -15f * Mathf.Deg2Rad, yaw = 0f, back = 0f;
            if (glide)
            {
                float dive = 1f;
                // dive is 1 in level or rising flight, which spreads the wings to 20°/−90°. It
                // drops to 0 in a vertical fall, which keeps the rest angles. At normalized y =
                // −0.5, 0.5^1.5 ≈ 0.354, so dive ≈ 0.646.
                if (vel3.y < 0f && vel3.sqrMagnitude > 0.01f) dive = 1f - Mathf.Pow(-vel3.normalized.y, 1.5f);
                x = dive * 20f * Mathf.Deg2Rad + (1f - dive) * x;
                z = dive * -90f * Mathf.Deg2Rad + (1f - dive) * z;
            }
            else if (sneak)
            {
                x = 40f * Mathf.Deg2Rad; z = -45f * Mathf.Deg2Rad; back = 3f; yaw = 5f * Mathf.Deg2Rad;
            }
            wingL.localRotation = R(x, yaw, z);
            // The right wing mirrors yaw and roll so the pair stays symmetric.
            wingR.localRotation = R(x, -yaw, -z);
            wingL.localPosition = new Vector3(-5f, 24f - back, -2f) * SteveModel.PX;
            wingR.localPosition = new Vector3(5f, 24f - back, -2f) * SteveModel.PX;
        }

        private Transform AddWing(Transform rig, bool left, Material mat)
        {
            // The bool concatenates as "True" or "False", so each side gets its own cached mesh.
            string key = "wing" + left;
            if (!armorMeshes.TryGetValue(key, out Mesh mesh))
            {
                var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
                // a flat panel hanging off the torso side (UV pulled from the classic body box)
                SteveModel.AddBox(v, u, t, left ? new Vector3(0, -20, -2) : new Vector3(-10, -20, -2), new Vector3(10, 20, 2), 22, 0, 1f, 64, 32);
                mesh = SteveModel.MakeMesh("meshSteveWing", v, u, t);
                armorMeshes[key] = mesh;
            }
            var go = new GameObject(left ? "WingL" : "WingR"); go.layer = rig.gameObject.layer;
            go.transform.SetParent(rig, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // Registered under the chest slot so a chest change destroys the wings with the rest.
            armorObjs[1].Add(go);
            return go.transform;
        }

        /// <summary>
        /// Each slot is rebuilt only when its id changes. All old objects are destroyed first, then
        /// new boxes are attached. Slot 0 goes on the head, 1 on the body and arms (or wings for
        /// the elytra), 2 on the body and legs with the "_legs" texture and thinner inflation, and
        /// 3 on the legs.
        /// </summary>
        private void UpdateArmor()
        {
            short[] ids = ctrl ? ctrl.armorIds : null;
            for (int slot = 0; slot < 4; slot++)
            {
                // A missing or short id array counts as empty slots.
                short id = ids != null && ids.Length > slot ? ids[slot] : (short)0;
                if (id == shownArmor[slot]) continue;
                shownArmor[slot] = id;
                foreach (var go in armorObjs[slot]) if (go) Destroy(go);
                armorObjs[slot].Clear();
                McItem m = McItems.Get(id);
                // Non-armor ids still update shownArmor, so they are not retried every frame.
                if (m == null || m.kind != McKind.Armor || m.armorMat == null) continue;
                Material mat = ArmorMat("armor_" + m.armorMat + (slot == 2 ? "_legs" : "") + ".png", m.armorMat == "leather");
                if (!mat) continue;
                Vector3 s = new Vector3(4, 12, 4);
                switch (slot)
                {
                    case 0: AddArmor(slot, head, new Vector3(-4, 0, -4), new Vector3(8, 8, 8), 0, 0, 1f, mat); break;
                    case 1: if (m.key == "elytra") { var rigT = head ? head.parent : null; if (!rigT) break; wingL = AddWing(rigT, true, mat); wingR = AddWing(rigT, false, mat); break; }
                            AddArmor(slot, bodyPart, new Vector3(-4, -12, -2), new Vector3(8, 12, 4), 16, 16, 1f, mat);
                            AddArmor(slot, armR, new Vector3(-1, -10, -2), s, 40, 16, 1f, mat);
                            AddArmor(slot, armL, new Vector3(-3, -10, -2), s, 40, 16, 1f, mat); break;
                    case 2: AddArmor(slot, bodyPart, new Vector3(-4, -12, -2), new Vector3(8, 12, 4), 16, 16, 0.5f, mat);
                            AddArmor(slot, legR, new Vector3(-2, -12, -2), s, 0, 16, 0.5f, mat); AddArmor(slot, legL, new Vector3(-2, -12, -2), s, 0, 16, 0.5f, mat); break;
                    case 3: AddArmor(slot, legR, new Vector3(-2, -12, -2), s, 0, 16, 1f, mat); AddArmor(slot, legL, new Vector3(-2, -12, -2), s, 0, 16, 1f, mat); break;
                }
            }
        }
        /// <summary>
        /// A null result is cached as well, so a missing texture is not looked up again. Leather
        /// armor gets a fixed brown tint.
        /// </summary>
        private static Material ArmorMat(string file, bool leather)
        {
            if (!armorMats.TryGetValue(file, out var m))
            {
                Texture2D t = SteveModel.Tex(file);
                m = t ? SteveModel.MakeMaterial(t, "matSteveArmor_" + file, true) : null;
                if (m && leather) m.color = new Color(160f / 255f, 101f / 255f, 64f / 255f);
                armorMats[file] = m;
            }
            return m;
        }
        private void AddArmor(int slot, Transform part, Vector3 min, Vector3 size, int u, int v, float inflate, Material mat)
        {
            if (!part) return;
            // The key encodes all geometry inputs, so identical boxes across parts and animators
            // share one mesh.
            string key = min + "|" + size + "|" + u + "," + v + "|" + inflate;
            if (!armorMeshes.TryGetValue(key, out Mesh mesh))
            {
                var vv = new List<Vector3>(); var uu = new List<Vector2>(); var tt = new List<int>();
                SteveModel.AddBox(vv, uu, tt, min, size, u, v, inflate, 64, 32);
                mesh = SteveModel.MakeMesh("meshSteveArmor", vv, uu, tt);
                armorMeshes[key] = mesh;
            }
            var go = new GameObject("Armor" + slot);
            go.layer = part.gameObject.layer;
            go.transform.SetParent(part, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            armorObjs[slot].Add(go);
        }

        /// <summary>
        /// Start runs before the first LateUpdate, so these rest poses are in place before any pose
        /// offset is applied to them.
        /// </summary>
        void Start()
        {
            if (armR) restArmR = armR.localPosition;
            if (armL) restArmL = armL.localPosition;
            if (head) restHead = head.localPosition; if (bodyPart) restBody = bodyPart.localPosition;
            if (legR) restLegR = legR.localPosition; if (legL) restLegL = legL.localPosition;
            if (head && head.parent) restRig = head.parent.localPosition;
        }
    }
}
