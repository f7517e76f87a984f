/*
 * Lets the local player break world blocks by holding the primary skill while aiming at one within
 * reach. Each frame Aimed finds the targeted cell, ShowOutline frames it, and progress accumulates
 * against SteveBlocks.BreakTime while ShowCrack swaps crack textures as it grows. When progress
 * reaches 1 a MsgBreak asks the server to break the cell and local state resets. The crack and
 * outline objects are created on first use, reused, and destroyed with the component.
 */
using BepInEx;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace SteveSurvivor
{
    /// <summary>Mira num bloco: quebra segurando botão, com rachaduras por cima.</summary>
    public class SteveMiner : MonoBehaviour
    {
        public static float Reach = 5.2f;   // alcance do clique

        CharacterBody body;
        SteveController ctrl;
        Vector3Int target;
        bool hasTarget;
        float progress;
        float nextHit;
        int crackStage = -1;
        GameObject crack, outline;
        Material crackMat, outlineMat;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            ctrl = GetComponent<SteveController>();
        }

        /// <summary>
        /// Only the body with authority that a player controls runs mining, so other copies of it
        /// stay inert.
        /// </summary>
        bool Local { get { return body && body.hasEffectiveAuthority && body.isPlayerControlled; } }

        // O bloco que está na mira (ou false).
        public static bool Aimed(CharacterBody b, out Vector3Int cell, out RaycastHit hit)
        {
            cell = default(Vector3Int); hit = default(RaycastHit);
            if (!b || !b.inputBank) return false;
            Ray ray = new Ray(b.inputBank.aimOrigin, b.inputBank.aimDirection);
            if (!Physics.Raycast(ray, out hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
            // The ray reaches 30 units, but any hit farther than Reach from the body's core is
            // rejected.
            if ((hit.point - b.corePosition).magnitude > Reach) return false;
            // Stepping half a block back along the normal puts the point inside the struck block
            // rather than in the empty cell in front of its face.
            cell = SteveBlocks.Cell(hit.point - hit.normal * (SteveBlocks.B * 0.5f));
            return SteveBlocks.At(cell) != 0;
        }

        void Update()
        {
            if (!Local) return;
            Vector3Int c;
            RaycastHit hit;
            // An open UI counts as no aim, which also hides the outline.
            bool hasAim = Aimed(body, out c, out hit) && (!ctrl || !ctrl.uiOpen);
            if (ctrl) ctrl.lookingAtBlock = hasAim && !ctrl.AimingAtEnemyNow();   // azul na mira (só bloco, não criatura)
            ShowOutline(hasAim ? (Vector3Int?)c : null);
            bool mining = hasAim && ctrl && ctrl.lookingAtBlock
                && body.inputBank && body.inputBank.skill1.down && !PauseManager.isPaused;
            // Releasing the button, losing the aim or moving to another cell restarts progress;
            // hasTarget becomes true only while mining, so the next frame on the same cell
            // continues.
            if (!mining || !hasTarget || c != target)
            {
                progress = 0f;
                hasTarget = mining;
                target = c;
                ShowCrack(-1);
                if (!mining) return;
            }
            McItem it = McItems.Get(SteveBlocks.At(target));
            McItem tool = McItems.Get(ctrl.heldId);
            if (it == null) return;
            float need = SteveBlocks.BreakTime(it, tool, SteveEnchant.Level(ctrl.heldEnch, "efficiency"));
            // Progress is a fraction from 0 to 1: with need = 2 s at 60 frames per second each
            // frame adds about 0.0083, so the block breaks after 2 s.
            progress += Time.deltaTime / need;
            // Swing, sound and particles are limited to once every 0.25 s regardless of frame
            // rate.
            if (Time.time >= nextHit)
            {
                nextHit = Time.time + 0.25f;
                ctrl.swingStart = Time.time;
                SteveAudio.Play("hit_" + it.sound);
                SteveFx.Burst(it.tex, SteveBlocks.Center(target), 2, 1.5f, 0.4f, 0.1f, it.tint, 8f, SteveBlocks.B * 0.5f);
            }
            // Ten crack textures map to tenths of progress: 0.55 gives stage 5, and 1.0 is clamped
            // to 9.
            ShowCrack((int)Mathf.Clamp(progress * 10f, 0, 9));
            if (progress >= 1f)
            {
                // The break is only requested here; an empty hand sends an empty tool type and
                // mining level -1.
                new MsgBreak { cell = target, tool = (tool == null ? "" : (tool.toolType ?? "")), level = (tool != null ? tool.miningLevel : -1),
                               breaker = body.netId, fortune = (byte)SteveEnchant.Level(ctrl.heldEnch, "fortune") }.Send(NetworkDestination.Server);
                SteveHunger.Exhaust(SteveInventory.Of(body), 0.005f, true);
                progress = 0f;
                hasTarget = false;
                ShowCrack(-1);
                nextHit = Time.time + 0.3f;
            }
        }

        void ShowCrack(int stage)
        {
            // With an unchanged stage the texture is not reloaded; a visible crack is only moved
            // onto the target.
            if (stage == crackStage) { if (stage < 0 || (crack && crack.activeSelf)) { if (crack && stage >= 0) crack.transform.position = SteveBlocks.Center(target); return; } }
            crackStage = stage;
            if (stage < 0) { if (crack) crack.SetActive(false); return; }
            Texture2D t = SteveModel.Tex("destroy_" + stage + ".png");
            if (!crack)
            {
                crack = new GameObject("SteveCrack");
                // The crack cube is 0.4% larger than a block so it sits just outside the block's
                // faces.
                crack.AddComponent<MeshFilter>().sharedMesh = SteveModel.BlockMesh(SteveBlocks.B * 1.004f);
                MeshRenderer r = crack.AddComponent<MeshRenderer>();
                crackMat = SteveModel.MakeMaterial(t, "matSteveCrack", true);
                r.sharedMaterial = crackMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            crack.SetActive(true);
            crack.transform.position = SteveBlocks.Center(target);
            if (crackMat && t)
            {
                crackMat.mainTexture = t;
                if (crackMat.HasProperty("_MainTex")) crackMat.SetTexture("_MainTex", t);
                // UVs are scaled three times horizontally, and Repeat wrapping makes the texture
                // tile instead of clamping.
                crackMat.mainTextureScale = new Vector2(3f, 1f);
                t.wrapMode = TextureWrapMode.Repeat;
            }
        }

        void ShowOutline(Vector3Int? cell)
        {
            if (cell == null) { if (outline) outline.SetActive(false); return; }
            if (!outline)
            {
                outline = new GameObject("SteveOutline");
                LineRenderer lr = outline.AddComponent<LineRenderer>();
                outlineMat = SteveFx.Mat(Texture2D.whiteTexture, new Color(0f, 0f, 0f, 0.7f));
                lr.sharedMaterial = outlineMat;
                // Points are local, so moving the object moves the whole box.
                lr.useWorldSpace = false;
                lr.widthMultiplier = 0.015f;
                lr.startColor = lr.endColor = new Color(0f, 0f, 0f, 0.7f);
                // A half-size slightly over half a block keeps the lines just outside the faces.
                float h = SteveBlocks.B * 0.502f;
                // One polyline of 16 points covers all 12 edges, retracing three vertical edges to
                // move between them.
                Vector3[] pts = {
                    new Vector3(-h, -h, -h), new Vector3(h, -h, -h), new Vector3(h, -h, h), new Vector3(-h, -h, h), new Vector3(-h, -h, -h),
                    new Vector3(-h, h, -h), new Vector3(h, h, -h), new Vector3(h, -h, -h), new Vector3(h, h, -h), new Vector3(h, h, h),
                    new Vector3(h, -h, h), new Vector3(h, h, h), new Vector3(-h, h, h), new Vector3(-h, -h, h), new Vector3(-h, h, h), new Vector3(-h, h, -h) };
                lr.positionCount = pts.Length;
                lr.SetPositions(pts);
            }
            outline.SetActive(true);
            outline.transform.position = SteveBlocks.Center(cell.Value);
        }

        void OnDestroy()
        {
            if (crack) Destroy(crack);
            if (outline) Destroy(outline);
            if (crackMat) Destroy(crackMat);
            if (outlineMat) Destroy(outlineMat);
        }
    }
}
