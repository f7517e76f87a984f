/*
 * Adds a key-toggled first-person view for the locally controlled body. Entering it pushes a
 * camera-parameter override that places the pivot at eye height and sets the model's renderers to
 * cast shadows only. Each LateUpdate while active re-applies that shadow-only state, builds a hand
 * rig under the scene camera when needed, and swaps the held item's mesh only when the item or
 * bow-draw stage changes. It then poses the hand from walk bob, swing, bow draw or eating. Leaving
 * the view, dying or disabling the component removes the override and the hand.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using HG.BlendableTypes;

namespace SteveSurvivor
{
    // ------------------------------------------------------------------- first person

    /// <summary>
    /// A first-person view with a Minecraft-style first-person hand (F5 toggles).
    /// It uses the game's camera-override system, so no camera fights the native rig;
    /// the model only casts shadows and a camera-parented copy of the arm mesh,
    /// holding the actually held item, takes its place.
    /// </summary>
    public class SteveFirstPerson : MonoBehaviour
    {
        public static KeyCode Key = KeyCode.F5;
        /// <summary>
        /// Measured from the foot position, not from the camera pivot.
        /// </summary>
        public static float EyeHeight = 1.55f;    // eyes, above the feet
        public bool firstPerson;

        CharacterBody body;
        SteveController ctrl;
        CameraTargetParams ctp;
        CameraTargetParams.CameraParamsOverrideHandle handle;
        /// <summary>
        /// Tracks whether handle refers to a live override, so Set never removes one twice.
        /// </summary>
        bool hasHandle;

        GameObject view;                          // camera-parented hand rig
        Transform arm, item;
        MeshRenderer armR, itemR;
        MeshFilter armF, itemF;
        /// <summary>
        /// Renderers switched to shadow-only; LateUpdate reasserts their mode every frame.
        /// </summary>
        readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// -2 never equals a key built from a non-negative held id and stage, so the first frame
        /// always loads the item mesh.
        /// </summary>
        int shownItem = -2;
        float bob;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            ctrl = GetComponent<SteveController>();
            ctp = GetComponent<CameraTargetParams>();
        }

        bool Local { get { return body && body.hasEffectiveAuthority && body.isPlayerControlled; } }

        void Update()
        {
            if (!Local) return;
            // The toggle is ignored while a UI is open or the game is paused.
            if (Input.GetKeyDown(Key) && (!ctrl || !ctrl.uiOpen) && !PauseManager.isPaused)
                Set(!firstPerson);
            // Death forces the view back to third person.
            if (firstPerson && (!body.healthComponent || !body.healthComponent.alive)) Set(false);
        }

        void Set(bool on)
        {
            firstPerson = on;
            if (!ctp) return;
            // Any previous override is removed first, with a 0.15 s blend, so repeated toggles
            // never stack overrides.
            if (hasHandle) { ctp.RemoveParamsOverride(handle, 0.15f); hasHandle = false; }
            if (on)
            {
                CharacterCameraParamsData data = ctp.cameraParams ? ctp.cameraParams.data : new CharacterCameraParamsData();
                Vector3 pivot = ctp.cameraPivotTransform ? ctp.cameraPivotTransform.position : body.transform.position;
                // The offset moves the pivot to feet plus EyeHeight. For a foot at y 10 and a
                // pivot at y 10.9, the offset is 0.65, putting the eye at 11.55.
                data.pivotVerticalOffset = (BlendableFloat)(body.footPosition.y + EyeHeight - pivot.y);
                data.idealLocalCameraPos = (BlendableVector3)new Vector3(0f, 0f, 0.05f);
                data.wallCushion = (BlendableFloat)0.05f;
                data.isFirstPerson = (BlendableBool)true;
                handle = ctp.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = data, priority = 1f }, 0.15f);
                hasHandle = true;
            }
            // The model stays in the scene for shadows but stops drawing visibly in first person.
            ShowModel(!on);
            if (!on && view) view.SetActive(false);
        }

        void ShowModel(bool show)
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            Transform rig = model ? model.Find(StevePlugin.RigName) : null;
            if (!rig) return;
            hidden.Clear();
            // Inactive children are included, so renderers enabled later are also covered.
            foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true)) hidden.Add(r);
            foreach (Renderer r in hidden) r.shadowCastingMode = show ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
        }

        Camera Cam()
        {
            for (int i = 0; i < CameraRigController.readOnlyInstancesList.Count; i++)
            {
                CameraRigController cr = CameraRigController.readOnlyInstancesList[i];
                // Picks the camera rig that follows this body, so split screens or other rigs are
                // ignored.
                if (cr && cr.target == gameObject && cr.sceneCam) return cr.sceneCam;
            }
            return null;
        }

        void LateUpdate()
        {
            if (!Local || !firstPerson) return;
            // Reverts any hidden renderer whose mode was set back to casting visibly.
            foreach (Renderer r in hidden) if (r && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;

            Camera cam = Cam();
            if (!cam) return;
            BuildView(cam);
            if (!view) return;
            // Reactivates the hand after Set(false) hid it, unless a UI is open or the player is
            // sleeping.
            if (!view.activeSelf) view.SetActive(!ctrl || (!ctrl.uiOpen && !ctrl.sleeping));
            if (ctrl && (ctrl.uiOpen || ctrl.sleeping)) { view.SetActive(false); return; }

            // ---- held item + bow draw state
            int held = ctrl ? ctrl.heldId : 0;
            bool drawing = ctrl && ctrl.bowDraw >= 0;
            // Bow stage: 0 under 0.65 s of drawing, 1 under 0.9 s, 2 after that, and -1 when not
            // drawing.
            int stage = drawing ? (Time.time - ctrl.bowDraw < 0.65f ? 0 : Time.time - ctrl.bowDraw < 0.9f ? 1 : 2) : -1;
            // Packs the item and stage into one number, stage+1 being 0..3. Held id 7 at stage 2
            // gives 31.
            int key = held * 4 + (stage + 1);
            if (key != shownItem)
            {
                shownItem = key;
                McItem m = McItems.Get(held);
                Mesh mesh = null; Material mat = null;
                // Drawing a bow uses the stage's pulling sprite instead of the item's own visual.
                // Without a mesh, the item renderer is turned off.
                bool any = m != null && (stage >= 0
                    ? SteveItems.Get("item_bow_pulling_" + stage + ".png", out mesh, out mat)
                    : McItems.Visual(held, out mesh, out mat));
                itemR.enabled = any;
                if (any)
                {
                    itemF.sharedMesh = mesh;
                    itemR.sharedMaterial = mat;
                    bool block = m.kind == McKind.Block;
                    // Blocks are drawn smaller, turned to show three faces, and held lower than
                    // flat items.
                    item.localScale = Vector3.one * (block ? 0.30f : 0.85f);
                    item.localRotation = block ? Quaternion.Euler(20f, 45f, 0f)
                        : m.use == "bow" ? SteveItems.BowRotation : Quaternion.Euler(0f, -90f, -45f);
                    item.localPosition = (block ? new Vector3(1f, -11f, 2f) : new Vector3(1f, -9.5f, 0.5f)) * SteveModel.PX;
                }
            }

            // ---- view bob + swing
            Vector3 vel = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
            vel.y = 0f;
            bool grounded = !body.characterMotor || body.characterMotor.isGrounded;
            // The bob phase advances only when grounded, at a rate proportional to horizontal
            // speed.
            bob += (grounded ? vel.magnitude : 0f) * Time.deltaTime * 1.4f;
            // The sway amplitude reaches full at 7 units/s. At 3.5 units/s, k is 0.5, so the
            // sideways sway peaks at 0.015.
            float k = Mathf.Clamp01(vel.magnitude / 7f) * (grounded ? 1f : 0f);
            Vector3 off = new Vector3(0.42f, -0.75f, 0.15f)
                          + new Vector3(Mathf.Sin(bob) * 0.03f, -Mathf.Abs(Mathf.Cos(bob)) * 0.03f, 0f) * k;

            // This is the direction the arm's local down axis is turned toward, so the hand
            // reaches up and in from the lower right.
            Vector3 dir = new Vector3(-0.15f, 0.63f, 0.76f);   // up-left, toward the crosshair
            float sw = ctrl ? ctrl.SwingProgress() : 0f;
            Quaternion twist = Quaternion.identity;
            if (sw > 0f && sw < 1f)
            {
                // e peaks at sw 0.25 (sqrt 0.5) and drives the sideways sweep; e2 peaks near sw
                // 0.71 and drives the forward thrust later in the swing.
                float e = Mathf.Sin(Mathf.Sqrt(sw) * Mathf.PI), e2 = Mathf.Sin(sw * sw * Mathf.PI);
                off += new Vector3(-0.18f * e, 0.08f * Mathf.Sin(Mathf.Sqrt(sw) * Mathf.PI * 2f), 0.10f * e);
                dir = Vector3.Lerp(dir, new Vector3(-0.45f, 0.15f, 0.88f), e2);   // thrust forward
                twist = Quaternion.Euler(0f, 30f * e, 0f);
            }
            if (drawing)
            {
                // Drawing a bow replaces the bob and swing pose. Over 0.9 s, charge pulls the hand
                // back by 0.05.
                float charge = Mathf.Clamp01((Time.time - ctrl.bowDraw) / 0.9f);
                off = new Vector3(0.22f, -0.62f, 0.18f - 0.05f * charge);
                dir = new Vector3(-0.2f, 0.45f, 0.87f);
            }
            else if (ctrl && ctrl.eating)
            {
                // Eating bounces the hand 0.03 at 12 rad/s near the mouth.
                off = new Vector3(0.22f, -0.68f + Mathf.Abs(Mathf.Sin(Time.time * 12f)) * 0.03f, 0.18f);
                dir = new Vector3(-0.45f, 0.60f, 0.65f);
            }

            // The twist is applied on top of the aiming rotation.
            Quaternion look = twist * Quaternion.FromToRotation(Vector3.down, dir.normalized);
            view.transform.localPosition = off;
            view.transform.localRotation = look;
        }

        void BuildView(Camera cam)
        {
            // Keeps the rig while it still hangs under this camera; a new camera or a destroyed
            // rig triggers a rebuild.
            if (view && view.transform.parent == cam.transform) return;
            if (view) Destroy(view);
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            Transform rig = model ? model.Find(StevePlugin.RigName) : null;
            Transform armSrc = rig ? rig.Find("ArmR/ArmRMesh") : null;

            view = new GameObject("SteveHand");
            view.layer = model ? model.gameObject.layer : 0;
            view.transform.SetParent(cam.transform, false);
            GameObject ag = new GameObject("Arm");
            ag.layer = view.layer;
            ag.transform.SetParent(view.transform, false);
            armF = ag.AddComponent<MeshFilter>();
            armR = ag.AddComponent<MeshRenderer>();
            armR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // If the arm mesh isn't found, the arm object stays without mesh or material and draws
            // nothing.
            if (armSrc)
            {
                // reuse the model's own arm + skin so it can never drift out of date
                armF.sharedMesh = armSrc.GetComponent<MeshFilter>().sharedMesh;
                armR.sharedMaterial = armSrc.GetComponent<MeshRenderer>().sharedMaterial;
            }
            arm = ag.transform;

            GameObject ig = new GameObject("Item");
            ig.layer = view.layer;
            // The item is parented to the arm so it follows every arm pose.
            ig.transform.SetParent(arm, false);
            itemF = ig.AddComponent<MeshFilter>();
            itemR = ig.AddComponent<MeshRenderer>();
            itemR.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            item = ig.transform;
            // The new item renderer is empty, so the next frame is forced to load the held item.
            shownItem = -2;
        }

        public void RefreshArm()
        {
            // Clearing view makes the next LateUpdate rebuild the rig with the current arm mesh
            // and material.
            if (view) { Destroy(view); view = null; }   // rebuild with the new skin
        }

        void OnDisable()
        {
            // Restores the camera and model before the hand is destroyed.
            if (firstPerson) Set(false);
            if (view) Destroy(view);
        }
    }
}
