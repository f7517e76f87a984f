/*
 * Moves a camera-facing pearl sprite along a gravity arc each frame, dropping purple trail
 * particles. It linecasts against world geometry over each frame's step. On a hit, or after four
 * seconds, Land makes portal bursts at the landing spot and at the owner's current position and
 * plays a sound. Only an instance with authority set teleports the owner.
 */
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // Thrown ender pearl: arcing, teleports its owner to the landing spot (no damage).
    public class StevePearlFlight : MonoBehaviour
    {
        public CharacterBody owner;
        public Vector3 velocity;
        /// <summary>
        /// Only the instance flagged here teleports the owner; others show effects only.
        /// </summary>
        public bool authority;
        /// <summary>
        /// Gravity is in units per second squared; MaxTime is in seconds.
        /// </summary>
        private const float Gravity = 11f, MaxTime = 4f;
        private float age, trailAt;
        private Material mat;
        private Transform sprite;

        private void Start()
        {
            Texture2D tex = SteveModel.Tex("item_ender_pearl.png");
            mat = tex ? SteveFx.Mat(tex, Color.white) : null;
            if (!mat) return;
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(q.GetComponent<Collider>());
            q.transform.SetParent(transform, false);
            q.transform.localScale = Vector3.one * 0.45f;
            q.GetComponent<MeshRenderer>().sharedMaterial = mat;
            sprite = q.transform;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            Vector3 from = transform.position;
            velocity += Vector3.down * Gravity * dt;
            Vector3 next = from + velocity * dt;

            Camera cam = Camera.main;
            if (sprite && cam) sprite.rotation = Quaternion.LookRotation(sprite.position - cam.transform.position);
            if (Time.time >= trailAt)
            {
                trailAt = Time.time + 0.05f;
                SteveFx.Burst("particle_generic_" + Random.Range(0, 8) + ".png", from, 1, 0.5f, 0.5f, 0.18f,
                    new Color(0.8f, 0.3f, 1f), 0f, 0.05f);
            }

            // Checking the whole segment crossed this frame keeps a fast pearl from skipping
            // through thin geometry.
            if (Physics.Linecast(from, next, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || age >= MaxTime)
            {
                // On a hit, the landing point sits 0.6 units out along the surface normal. On
                // timeout the hit has no collider, so the next position is used.
                Land(hit.collider ? hit.point + hit.normal * 0.6f : next);
            }
            else transform.position = next;
        }

        private void Land(Vector3 at)
        {
            Portal(at);
            // The second portal marks where the owner departs, read before the teleport moves
            // them.
            if (owner) Portal(owner.corePosition);
            SteveAudio.PlayAt("teleport", at);
            if (authority && owner) TeleportHelper.TeleportBody(owner, at + Vector3.up * 0.3f);
            Destroy(gameObject);
        }

        private static void Portal(Vector3 at)
        {
            for (int i = 0; i < 3; i++)
                SteveFx.Burst("particle_generic_" + Random.Range(0, 8) + ".png", at + Vector3.up * 0.8f, 10, 3f, 0.9f, 0.22f,
                    new Color(0.75f, 0.3f, 1f), -1f, 0.6f);
        }

        private void OnDestroy()
        {
            if (mat) Destroy(mat);
        }
    }
}
