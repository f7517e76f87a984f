// Stand-in for the Unity engine (UnityEngine): Transform (parent chain, local/world position, rotation
// and scale, SetParent, Find, child enumeration).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform hostParent;
        internal readonly List<Transform> hostChildren = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal Transform(GameObject go) { hostGo = go; }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => hostParent != null ? hostParent.TransformPoint(lp) : lp;
            set => lp = hostParent != null ? hostParent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => hostParent != null ? hostParent.rotation * lr : lr;
            set => lr = hostParent != null ? Quaternion.Inverse(hostParent.rotation) * value : value;
        }
        /// <summary>
        /// Multiplies scales per axis and ignores rotation, so under a rotated, non-uniformly
        /// scaled parent it differs from Unity's lossyScale.
        /// </summary>
        public Vector3 lossyScale => hostParent != null ? Vector3.Scale(hostParent.lossyScale, ls) : ls;

        public Vector3 forward { get => rotation * new Vector3(0, 0, 1); set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * new Vector3(0, 1, 0);
        public Vector3 right => rotation * new Vector3(1, 0, 0);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = lp + lr * Vector3.Scale(ls, p);
            return hostParent != null ? hostParent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(lr) * ((hostParent != null ? hostParent.InverseTransformPoint(p) : p) - lp);
            return new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void LookAt(Transform target) => LookAt(target.position);
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public Transform parent { get => hostParent; set => SetParent(value, true); }
        public Transform root => hostParent != null ? hostParent.root : this;
        public int childCount => hostChildren.Count;
        public Transform GetChild(int index) => hostChildren[index];
        public IEnumerator GetEnumerator() => new List<Transform>(hostChildren).GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == hostParent) return;
            for (var a = p; a != null; a = a.hostParent) if (a == this) return;   // no cycles
            Vector3 wp = position, wsc = lossyScale; Quaternion wr = rotation;
            bool was = hostGo.activeInHierarchy, wasPrefab = hostGo.IsPrefab;
            hostParent?.hostChildren.Remove(this);
            hostParent = p;
            p?.hostChildren.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                ls = new Vector3(Div(wsc.x, ps.x), Div(wsc.y, ps.y), Div(wsc.z, ps.z));
            }
            bool now = hostGo.activeInHierarchy;
            if (wasPrefab || hostGo.IsPrefab || now == was) return;
            if (now) HostLoop.Activate(hostGo); else HostLoop.Deactivate(hostGo);
        }

        // Path of child names separated by '/', searched from this transform (inactive children too).
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.hostChildren) if (c.hostGo.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
    }
}
