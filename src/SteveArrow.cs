using R2API.Networking;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    // Arrow from Steve's bow or a skeleton: falls under gravity, hurts the first enemy it meets,
    // sticks in the world (leaving a real arrow to pick up when it may be picked up).
    public class SteveArrow : MonoBehaviour
    {
        public CharacterBody owner;
        public bool authority;              // only this copy deals damage and leaves the pickup
        public bool crit;
        public Vector3 velocity;
        public float damage;
        public bool pickup;                 // a bow arrow without Infinity
        public bool onFire;                 // Flame
        public float knockback;
        // The skeleton aims 9.5 x t^2 above its target, which is the drop of this gravity.
        private const float Gravity = 19f, MaxTime = 6f, StuckTime = 3f, Radius = 0.15f;
        private float age, trailAt, stuckAt = -1f;

        private void Start()
        {
            Face();
            if (!SteveItems.Get("item_arrow.png", out Mesh mesh, out Material mat) || !mat) return;
            var vis = new GameObject("visual");
            vis.transform.SetParent(transform, false);
            vis.AddComponent<MeshFilter>().sharedMesh = mesh;
            vis.AddComponent<MeshRenderer>().sharedMaterial = mat;
            // Same pose as a stuck arrow drop: the sprite's diagonal along forward, tip at the
            // object's position.
            vis.transform.localRotation = Quaternion.Euler(0, -90, -45);
            vis.transform.localPosition = new Vector3(0, 0, -0.35f);
        }

        private void Face()
        {
            if (velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (stuckAt >= 0f)
            {
                // A stuck arrow that leaves no pickup stays in the wall for a moment.
                if (age - stuckAt >= StuckTime) Destroy(gameObject);
                return;
            }
            if (age >= MaxTime) { Destroy(gameObject); return; } // hit nothing
            Vector3 from = transform.position;
            velocity += Vector3.down * Gravity * dt;
            Vector3 next = from + velocity * dt;
            Vector3 step = next - from;
            float len = step.magnitude;
            if (len < 0.0001f) return;
            Vector3 dir = step / len;

            if (Time.time >= trailAt && (crit || onFire))
            {
                trailAt = Time.time + 0.05f;
                if (crit) SteveFx.Burst("particle_crit.png", from, 1, 0.3f, 0.4f, 0.15f, Color.white, 0f, 0.05f);
                if (onFire) SteveFx.Burst("particle_generic_" + Random.Range(0, 8) + ".png", from, 1, 0.4f, 0.4f, 0.15f,
                    new Color(1f, 0.55f, 0.15f), -1f, 0.05f);
            }

            bool wall = Physics.Linecast(from, next, out RaycastHit wh, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float reach = wall ? wh.distance : len;
            if (HitBody(from, dir, reach, out HurtBox hb, out Vector3 point))
            {
                Hurt(hb, point, dir);
                return;
            }
            if (wall)
            {
                Stick(wh, dir);
                return;
            }
            transform.position = next;
            Face();
        }

        // First enemy hurtbox on the segment; the owner and its friends are passed through.
        private bool HitBody(Vector3 from, Vector3 dir, float reach, out HurtBox found, out Vector3 point)
        {
            found = null; point = from;
            Vector3 start = from;
            float left = reach;
            for (int i = 0; i < 4 && left > 0f; i++)
            {
                if (!Physics.SphereCast(new Ray(start, dir), Radius, out RaycastHit hit, left, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
                    return false;
                var hb = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                if (Enemy(hb))
                {
                    found = hb;
                    point = hit.distance > 0f ? hit.point : start;
                    return true;
                }
                // Step past it and look again.
                float skip = hit.distance + 0.1f;
                start += dir * skip;
                left -= skip;
            }
            return false;
        }

        private bool Enemy(HurtBox hb)
        {
            if (!hb || !hb.healthComponent || !hb.healthComponent.alive) return false;
            var victim = hb.healthComponent.body;
            if (owner && victim == owner) return false;
            // A copy whose shooter is gone hits whatever it meets (it deals no damage anyway).
            if (!owner || !owner.teamComponent) return true;
            return TeamManager.IsTeamEnemy(owner.teamComponent.teamIndex, hb.teamIndex);
        }

        private void Hurt(HurtBox hb, Vector3 point, Vector3 dir)
        {
            if (authority && damage > 0f)
            {
                var info = new DamageInfo
                {
                    attacker = owner ? owner.gameObject : null,
                    inflictor = gameObject,
                    damage = damage,
                    crit = crit,
                    position = point,
                    force = dir * knockback,
                    procCoefficient = 1f,
                    damageColorIndex = DamageColorIndex.Default
                };
                info.damageType = DamageType.Generic | (onFire ? DamageType.IgniteOnHit : 0);
                info.DealDamage(hb, true, true, true); // through the server, from a client too
            }
            if (crit)
            {
                SteveAudio.PlayAt("crit", point);
                SteveFx.Burst("particle_crit.png", point, 10, 5f, 0.6f, 0.3f, Color.white, 6f, 0.3f);
            }
            SteveFx.Burst("particle_damage.png", point, 3, 2.5f, 0.7f, 0.3f, Color.white, 4f, 0.3f);
            Destroy(gameObject);
        }

        private void Stick(RaycastHit hit, Vector3 dir)
        {
            Quaternion rot = Quaternion.LookRotation(dir);
            transform.SetPositionAndRotation(hit.point, rot);
            var block = McItems.Get(SteveBlocks.At(SteveBlocks.Cell(hit.point - hit.normal * SteveBlocks.B * 0.5f)));
            SteveAudio.PlayAt("hit_" + (block != null ? block.sound : "stone"), hit.point);
            if (pickup)
            {
                // The drop the server makes in its place is what everyone sees from now on.
                if (authority) SteveDrops.StickArrow(hit.point, rot);
                Destroy(gameObject);
                return;
            }
            stuckAt = age;
        }
    }
}
