// Stand-in for the Unity engine (UnityEngine): Physics queries and colliders.
// Queries test the enabled colliders of live, active objects (Object.FindObjectsOfType skips prefabs and
// inactive objects) whose GameObject layer is in the mask. Boxes are oriented by the transform's rotation
// and scaled by its lossyScale; a sphere cast tests the ray against each shape grown by the radius.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider ? m_Collider.transform : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        public static bool queriesHitTriggers = true;

        /// <summary>
        /// Colliders are looked up again on every query and tested at their transforms' current
        /// values, so an object moved this frame is found at its new place at once; Unity queries
        /// its physics scene, whose copy of moved transforms can lag until transforms are synced.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c && c.enabled && (triggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0)
                    yield return c;
        }

        // Every hit of a ray (direction normalized) swept with the given radius, nearest first.
        static List<RaycastHit> Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            dir = dir.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (var c in Candidates(layerMask, q))
                if (c.Intersect(origin, dir, radius, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { m_Collider = c, distance = t, normal = n, point = origin + dir * t - n * radius });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Hits come back sorted nearest first; Unity returns RaycastAll hits in no guaranteed
        /// order, so code that relies on this order may behave differently in the engine.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // Unlike SphereCast, the colliders the sphere already overlaps at the start are hit too: first, at distance 0,
        // with point zero and the normal against the sweep.
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(ray.origin) - ray.origin).sqrMagnitude <= radius * radius)
                    hits.Add(new RaycastHit { m_Collider = c, normal = -ray.direction.normalized });
            foreach (var h in Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, queryTriggerInteraction))
                if (!hits.Exists(x => x.collider == h.collider)) hits.Add(h);
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        // Ray (unit dir) against a sphere; only an entry at t >= 0 counts (a ray starting inside misses).
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t, out Vector3 n)
        {
            t = 0; n = default;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            n = (o + d * t - c).normalized;
            return true;
        }

        // Ray (unit dir) against a capsule: segment a-b grown by r.
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.MaxValue; n = default;
            Vector3 axis = b - a; float len = axis.magnitude;
            if (len < 1e-6f) return RaySphere(o, d, a, r, out t, out n);
            Vector3 u = axis / len;
            Vector3 closest = a + u * Mathf.Clamp(Vector3.Dot(o - a, u), 0f, len);
            if ((o - closest).sqrMagnitude <= r * r) return false;
            bool hit = false;
            // Cylinder side: work in the plane perpendicular to the axis.
            Vector3 dp = d - u * Vector3.Dot(d, u), mp = (o - a) - u * Vector3.Dot(o - a, u);
            float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r * r;
            if (qa > 1e-12f && qb * qb - qa * qc >= 0f)
            {
                float tc = (-qb - Mathf.Sqrt(qb * qb - qa * qc)) / qa;
                float s = Vector3.Dot(o + d * tc - a, u);
                if (tc >= 0f && s >= 0f && s <= len) { t = tc; n = (o + d * tc - (a + u * s)).normalized; hit = true; }
            }
            if (RaySphere(o, d, a, r, out float ta, out Vector3 na) && ta < t) { t = ta; n = na; hit = true; }
            if (RaySphere(o, d, b, r, out float tb, out Vector3 nb) && tb < t) { t = tb; n = nb; hit = true; }
            return hit;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World-space axis-aligned box around the collider.
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);
        // Ray with unit direction d against the shape grown by radius: entry distance and outward normal.
        internal abstract bool Intersect(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Half extents in local units of an oriented box (what MeshCollider reuses).
        internal virtual bool LocalBox(out Vector3 c, out Vector3 half) { c = center; half = size * 0.5f; return true; }

        Vector3 Scl { get { Vector3 s = transform.lossyScale; return new Vector3(Nz(s.x), Nz(s.y), Nz(s.z)); } }
        static float Nz(float f) => Math.Abs(f) < 1e-6f ? 1e-6f : f;

        public override Bounds bounds
        {
            get
            {
                if (!LocalBox(out Vector3 c, out Vector3 h)) return new Bounds(transform.position, Vector3.zero);
                Quaternion q = transform.rotation; Vector3 s = Scl;
                Vector3 wc = transform.position + q * Vector3.Scale(c, s);
                Vector3 ax = q * new Vector3(h.x * s.x, 0, 0), ay = q * new Vector3(0, h.y * s.y, 0), az = q * new Vector3(0, 0, h.z * s.z);
                Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                    Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(wc, e * 2f);
            }
        }

        // World point -> box space (centered, unscaled local axes) and back.
        Vector3 ToBox(Vector3 p, Vector3 c) { Vector3 s = Scl; Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position); return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z) - c; }
        Vector3 FromBox(Vector3 l, Vector3 c) => transform.position + transform.rotation * Vector3.Scale(l + c, Scl);

        public override Vector3 ClosestPoint(Vector3 p)
        {
            if (!LocalBox(out Vector3 c, out Vector3 h)) return transform.position;
            Vector3 l = ToBox(p, c);
            return FromBox(new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)), c);
        }

        internal override bool Intersect(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
        {
            t = 0; n = default;
            if (!LocalBox(out Vector3 c, out Vector3 h)) return false;
            Vector3 s = Scl;
            // Grow the half extents by the radius measured in world units along each local axis.
            h += new Vector3(radius / Math.Abs(s.x), radius / Math.Abs(s.y), radius / Math.Abs(s.z));
            Vector3 lo = ToBox(o, c);
            Vector3 ld = Quaternion.Inverse(transform.rotation) * d; ld = new Vector3(ld.x / s.x, ld.y / s.y, ld.z / s.z);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                float sg = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f) return false;   // parallel everywhere, or the ray starts inside
            t = tmin;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            n = (transform.rotation * new Vector3(ln.x / s.x, ln.y / s.y, ln.z / s.z)).normalized;
            return true;
        }
    }

    // A mesh collider is treated as the box of its mesh's bounds.
    public class MeshCollider : BoxCollider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Stored only: a convex mesh collider is still the box of the mesh's bounds here, while
        /// Unity collides against the mesh's triangles, or against its convex hull when convex is
        /// set.
        /// </summary>
        public bool convex { get; set; }
        internal override bool LocalBox(out Vector3 c, out Vector3 half)
        {
            Mesh m = sharedMesh;
            if (!m) { var f = GetComponent<MeshFilter>(); m = f ? f.sharedMesh : null; }
            c = default; half = default;
            if (!m) return false;
            Bounds b = m.bounds; c = b.center; half = Vector3.Max(b.extents, Vector3.one * 0.005f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.position + transform.rotation * Vector3.Scale(center, transform.lossyScale);
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); } }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = WorldCenter, v = p - c; float r = WorldRadius;
            return v.sqrMagnitude <= r * r ? p : c + v.normalized * r;
        }
        internal override bool Intersect(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
            => Physics.RaySphere(o, d, WorldCenter, WorldRadius + radius, out t, out n);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;   // 0 = X, 1 = Y, 2 = Z

        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale; Quaternion q = transform.rotation;
            Vector3 c = transform.position + q * Vector3.Scale(center, s);
            Vector3 ax = Vector3.zero; ax[direction] = 1f;
            float along = Math.Abs(s[direction]);
            r = radius * Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            float half = Math.Max(height * along * 0.5f - r, 0f);
            Vector3 w = q * ax;
            a = c - w * half; b = c + w * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var bb = new Bounds(a, Vector3.zero); bb.Encapsulate(b); bb.Expand(2f * r);
                return bb;
            }
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a; float l2 = ab.sqrMagnitude;
            Vector3 c = l2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
            Vector3 v = p - c;
            return v.sqrMagnitude <= r * r ? p : c + v.normalized * r;
        }
        internal override bool Intersect(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Physics.RayCapsule(o, d, a, b, r + radius, out t, out n);
        }
    }
}
