/*
 * Animates one dropped item on every client from values sent once, with no per-frame sync. Start
 * rebuilds a launch velocity that ends exactly on land and builds the visual plus stacked copies.
 * Update then plays the arc, then hovers and spins at land. Once FlyTo is called, it instead
 * glides to the picker for 0.15 s and destroys itself. Stuck arrows skip both the arc and the
 * spin.
 */
using UnityEngine;

namespace SteveSurvivor
{
    // Client-side floating pickup. Pure MC mechanic: an item drop, not an actor.
    // Position is a deterministic function of (spawn, land, time), so every client
    // agrees without any syncing. Pickup is decided server-side; FlyTo here just
    // vanishes the visual everywhere.
    public class SteveDropEntity : MonoBehaviour
    {
        public short item; public int count;
        public Vector3 land;
        public bool stuck;
        Vector3 start, vel;
        float age;
        /// <summary>
        /// A negative value means not flying; FlyTo sets it to 0, and Update treats any value of 0
        /// or more as the pickup glide.
        /// </summary>
        float flyAge = -1f;
        Transform flyTarget;
        public Quaternion stuckRot = Quaternion.identity;

        void Start()
        {
            start = transform.position;
            // Launch velocity reconstructed so gravity matches the server's landing point.
            const float t = 0.6f;
            // Solving land = start + vel*t − ½·25·t² for vel at t = 0.6 adds 7.5 upward to the
            // straight-line speed. Update uses the same 25 and 0.6, so the arc ends exactly on
            // land.
            vel = (land - start) / t + Vector3.up * 0.5f * 25f * t;   // reaches the landing point after 0.6s
            var mi = McItems.Get(item);
            if (mi == null || !McItems.Visual(item, out var mesh, out var mat)) return;
            var vis = new GameObject("visual");
            vis.transform.SetParent(transform, false);
            vis.AddComponent<MeshFilter>().sharedMesh = mesh;
            vis.AddComponent<MeshRenderer>().sharedMaterial = mat;
            vis.transform.localScale = Vector3.one * (mi.kind == McKind.Block ? 0.28f : 0.55f);
            visual = vis.transform;
            if (stuck)
            {
                // Embedded arrow: full size, tail forward, set back into the wall.
                vis.transform.localScale = Vector3.one;
                vis.transform.localRotation = Quaternion.Euler(0, -90, -45);
                vis.transform.localPosition = new Vector3(0, 0, -0.35f);
                // Setting landed means Update never runs the arc, and its stuck return keeps
                // stuckRot from being replaced by the spin.
                transform.SetPositionAndRotation(land, stuckRot);
                landed = true;
                return;
            }
            // Visual pile scales with stack size (MC-like): 1 / 17+ / 33+.
            int copies = count >= 33 ? 3 : count >= 17 ? 2 : count >= 2 ? 1 : 0;
            for (int i = 0; i < copies; i++)
            {
                var c = Object.Instantiate(vis, transform);
                c.transform.localPosition = new Vector3(0.06f * (i + 1), 0.05f * (i + 1), -0.04f * (i + 1));
            }
        }

        // Picked up somewhere: glide to that spot and vanish (no pop in midair).
        public void FlyTo(Transform target)
        {
            flyTarget = target; flyAge = 0;
            if (!target) Destroy(gameObject);
        }
        // If the server despawns before that happens, just vanish.

        Transform visual;
        bool landed;
        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (flyAge >= 0f)
            {
                flyAge += dt;
                // The lerp factor reaches 1 at 0.15 s, so the item arrives as it is destroyed; a
                // target destroyed mid-glide ends it early.
                if (!flyTarget || flyAge > 0.15f) { Destroy(gameObject); return; }
                // Target origin is at the feet, so fly to pelvis height.
                transform.position = Vector3.Lerp(transform.position,
                    flyTarget.position + Vector3.up * 0.8f, flyAge / 0.15f);
                return;
            }
            if (stuck) return;
            if (!landed)
            {
                float t = age;
                if (t >= 0.6f) { landed = true; transform.position = land; }
                else transform.position = start + vel * t + Vector3.down * 0.5f * 25f * t * t;
            }
            else
            {
                // Hovers between 0.07 and 0.23 above land.
                transform.position = land + Vector3.up * (0.15f + Mathf.Sin(age * 2.5f) * 0.08f);
            }
            transform.rotation = Quaternion.Euler(0, age * 60f, 0); // MC-style slow spin
        }
    }
}
