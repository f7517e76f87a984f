/*
 * Spawns short-lived billboard effects that use the game's cloud-remap shader, and offers a
 * screen-shake helper. The shader is loaded once on demand, and each effect gets its own material
 * built from it. Frames and Burst create quad objects that share one mesh and carry a
 * SteveParticle; that particle moves, faces the camera, advances frames, then destroys itself and
 * its material. Enabled switches off both spawners but not Shake.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2;

namespace SteveSurvivor
{
    // ------------------------------------------------------------------- FX helpers

    /// <summary>
    /// Unlit, additive visual effects: camera-facing quads rendered additively
    /// through the game's own HGCloudRemap shader, tinted per effect.
    /// </summary>
    public static class SteveFx
    {
        public static bool Enabled = true;

        static Shader shader;
        /// <summary>
        /// The load is attempted only once. On failure shader stays null, Mat returns null, and
        /// every spawner quietly does nothing.
        /// </summary>
        static bool tried;

        static Shader FxShader()
        {
            if (tried) return shader;
            tried = true;
            // Blocks the calling frame until the shader has loaded on first use.
            try { shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGCloudRemap.shader").WaitForCompletion(); }
            catch (Exception) { }
            return shader;
        }

        /// <summary>
        /// Each property is set only if the shader exposes it.
        /// </summary>
        static void F(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }

        public static Material Mat(Texture tex, Color tint)
        {
            Shader sh = FxShader();
            if (!sh) return null;
            var m = new Material(sh) { name = "matSteveFx", mainTexture = tex };
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", tint);
            // Every keyword is paired with its matching float toggle so both stay consistent.
            m.EnableKeyword("DISABLEREMAP");
            F(m, "_DisableRemapOn", 1f);
            m.DisableKeyword("USE_CLOUDS");
            F(m, "_CloudsOn", 0f);
            m.EnableKeyword("VERTEXCOLOR");
            F(m, "_VertexColorOn", 1f);
            m.EnableKeyword("VERTEXALPHA");
            F(m, "_VertexAlphaOn", 1f);
            F(m, "_SrcBlend", 5f);                // additive
            F(m, "_DstBlend", 10f);
            // A value of 0 turns culling off, so the quad draws from both sides.
            F(m, "_Cull", 0f);
            F(m, "_Boost", 1f);
            F(m, "_AlphaBoost", 1f);
            F(m, "_AlphaBias", 0f);
            // 3000 is the start of the transparent queue, so effects draw after opaque geometry.
            m.renderQueue = 3000;
            return m;
        }

        static Mesh quad;

        static Mesh Quad()
        {
            if (quad) return quad;
            quad = new Mesh { name = "meshSteveQuad" };
            // A unit quad centered on the origin, so a localScale of size gives a side length of
            // size.
            quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            // White vertex colors let the vertex-color and vertex-alpha paths pass the texture
            // through unchanged.
            quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            quad.RecalculateBounds();
            return quad;
        }

        /// <summary>One burst that plays the sheet's frames over its life (an explosion).</summary>
        public static void Frames(string prefix, int count, Vector3 pos, float size, float life, Color tint, Vector3 velocity = default, float delay = 0f)
        {
            if (!Enabled) return;
            Texture2D[] frames = new Texture2D[count];
            for (int i = 0; i < count; i++) frames[i] = SteveModel.Tex(prefix + i + ".png");
            // Only the first frame must load; a missing later frame is skipped during playback and
            // the previous one stays shown.
            if (!frames[0]) return;
            Material m = Mat(frames[0], tint);
            if (!m) return;
            var go = new GameObject("SteveFx_" + prefix) { transform = { position = pos } };
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // A delayed burst stays invisible until its particle's delay runs out.
            mr.enabled = delay <= 0f;
            var p = go.AddComponent<SteveParticle>();
            p.frames = frames; p.material = m; p.life = life; p.size = size; p.velocity = velocity; p.delay = delay;
        }

        /// <summary>Scatters `count` puffs of one texture around a spot, each flying off in a random direction.</summary>
        public static void Burst(string file, Vector3 pos, int count, float speed, float life, float size,
            Color tint, float gravity = 0f, float spread = 0.4f)
        {
            if (!Enabled) return;
            Texture2D tex = SteveModel.Tex(file);
            if (!tex) return;
            for (int i = 0; i < count; i++)
            {
                // Each puff gets its own material because every particle destroys its material
                // when it ends; a shared one would vanish with the first puff.
                Material m = Mat(tex, tint);
                if (!m) return;
                var go = new GameObject("SteveFx_" + file) { transform = { position = pos + UnityEngine.Random.insideUnitSphere * spread } };
                go.AddComponent<MeshFilter>().sharedMesh = Quad();
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = m;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var p = go.AddComponent<SteveParticle>();
                p.frames = new[] { tex }; p.material = m;
                // Life varies 0.6–1.2x, size 0.7–1.2x and speed 0.4–1x per puff, so puffs drift
                // apart unevenly.
                p.life = life * UnityEngine.Random.Range(0.6f, 1.2f);
                p.size = size * UnityEngine.Random.Range(0.7f, 1.2f);
                p.velocity = UnityEngine.Random.onUnitSphere * speed * UnityEngine.Random.Range(0.4f, 1f);
                p.gravity = gravity;
            }
        }

        /// <summary>Screen shake at a spot (game shake emitter; dims with distance).</summary>
        public static void Shake(Vector3 pos, float amp, float dur, float radius = 30f)
        {
            // Any failure from the emitter is swallowed, so shaking never interrupts the caller.
            try { ShakeEmitter.CreateSimpleShakeEmitter(pos, new Wave { amplitude = amp, frequency = 12f }, dur, radius, true); }
            catch (Exception) { }
        }
    }

    /// <summary>A billboarded particle: steps through its frames over its life, or keeps
    /// one frame; moves, falls and scales.</summary>
    public class SteveParticle : MonoBehaviour
    {
        /// <summary>
        /// Filled in by the spawner right after AddComponent, before Start runs.
        /// </summary>
        public Texture2D[] frames;
        public Material material;
        public float life = 0.5f, size = 1f;
        public float gravity;
        public float delay;
        public Vector3 velocity;

        float age;
        int shown = -1;
        MeshRenderer mr;

        void Start() { mr = GetComponent<MeshRenderer>(); }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // While the delay lasts, the particle neither ages nor moves. On the frame the delay
            // ends, it turns visible and updates in that same frame.
            if (delay > 0f) { delay -= dt; if (delay <= 0f && mr) mr.enabled = true; else return; }
            age += dt;
            if (age >= life) { Destroy(gameObject); return; }
            velocity += Vector3.down * gravity * dt;
            transform.position += velocity * dt;

            var cam = Camera.main;
            // Faces the quad along the camera's view line, using the camera's up axis so it stays
            // upright on screen.
            if (cam) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, cam.transform.up);
            transform.localScale = Vector3.one * size;

            // Maps age to a frame index, clamped to the last frame. With 8 frames, a life of 0.5 s
            // and an age of 0.2 s: 0.2/0.5*8 = 3.2, so frame 3.
            int f = Mathf.Min(frames.Length - 1, (int)(age / life * frames.Length));
            if (f != shown && frames[f])
            {
                shown = f;
                material.mainTexture = frames[f];
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", frames[f]);
            }
        }

        /// <summary>
        /// The particle owns its material and frees it here.
        /// </summary>
        void OnDestroy() { if (material) Destroy(material); }
    }
}
