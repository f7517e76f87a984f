// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour, MonoBehaviour
// (component lists and lookups, activation, message bookkeeping shared with the frame loop in Loop.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> hostComps = new List<Component>();
        internal bool hostPrefabMark;
        bool active = true;
        readonly Transform tr;
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tr = new Transform(this);
            hostComps.Add(tr);
            HostLoop.objects.Add(this);
            HostLoop.comps.Add(tr);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (tr.hostParent == null || tr.hostParent.hostGo.activeInHierarchy);
        // A marked prefab root, or anything under one, gets no messages and is not found.
        internal bool IsPrefab => hostPrefabMark || (tr.hostParent != null && tr.hostParent.hostGo.IsPrefab);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (activeInHierarchy != was && !IsPrefab) { if (was) HostLoop.Deactivate(this); else HostLoop.Activate(this); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return tr;
            Component c;
            Component.pendingGo = this;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.pendingGo = null; }
            c.hostGo = this;
            hostComps.Add(c);
            HostLoop.comps.Add(c);
            if (activeInHierarchy && !IsPrefab) HostLoop.Wake(c);
            return c;
        }

        public T GetComponent<T>() { foreach (var c in hostComps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => hostComps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => hostComps.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => hostComps.Where(type.IsInstanceOfType).ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                r.AddRange(g.hostComps.OfType<T>());
                foreach (var ch in g.tr.hostChildren) Walk(ch.hostGo);
            }
            Walk(this);
            return r.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too, while Unity's GetComponentInParent skips
            // components on inactive GameObjects unless told to include them.
            for (var t = tr; t != null; t = t.hostParent) { var c = t.hostGo.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Primitives.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject pendingGo;
        internal GameObject hostGo = pendingGo;
        internal bool hostAwoken, hostStarted, hostLive;   // Awake ran; Start ran; OnEnable ran and OnDisable not since

        public GameObject gameObject => hostGo;
        public Transform transform => hostGo?.transform;
        public override string name { get => hostGo ? hostGo.name : base.name; set { if (hostGo) hostGo.name = value; else base.name = value; } }
        internal virtual bool HostEnabled => true;

        public T GetComponent<T>() => hostGo.GetComponent<T>();
        public Component GetComponent(Type type) => hostGo.GetComponent(type);
        public T[] GetComponents<T>() => hostGo.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => hostGo.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => hostGo.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => hostGo.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => hostGo.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool hostEnabled = true;
        internal override bool HostEnabled => hostEnabled;
        public bool isActiveAndEnabled => hostEnabled && hostGo && hostGo.activeInHierarchy;
        public bool enabled
        {
            get => hostEnabled;
            set
            {
                if (hostEnabled == value) return;
                hostEnabled = value;
                if (!hostAwoken || !hostGo || !hostGo.activeInHierarchy || hostGo.IsPrefab) return;
                if (value) HostLoop.Enable(this); else HostLoop.Disable(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts and runs the first step even when the GameObject is inactive, while Unity logs an
        /// error and does not start the coroutine; here it is only dropped on the next frame's
        /// step.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => HostLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.done = true; }
        public void StopAllCoroutines() => HostLoop.StopCoroutines(this);
    }

    // The shared built-in meshes of CreatePrimitive (Quad faces -z, Plane is 10x10 facing up, Cube 1x1x1).
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> cache = new Dictionary<PrimitiveType, Mesh>();
        public static Mesh Get(PrimitiveType type)
        {
            if (cache.TryGetValue(type, out var m) && m) return m;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            void Face(Vector3 o, Vector3 u, Vector3 w)   // corner o, edges u (right) and w (up)
            {
                int i = v.Count;
                v.Add(o); v.Add(o + u); v.Add(o + w); v.Add(o + u + w);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1));
                tri.AddRange(new[] { i, i + 3, i + 1, i + 3, i, i + 2 });
            }
            Vector3 X = new Vector3(1, 0, 0), Y = new Vector3(0, 1, 0), Z = new Vector3(0, 0, 1);
            switch (type)
            {
                case PrimitiveType.Quad: Face(new Vector3(-.5f, -.5f, 0), X, Y); break;
                // A single quad of four vertices, while Unity's Plane is subdivided into a 10 by
                // 10 grid; the size is the same.
                case PrimitiveType.Plane: Face(new Vector3(-5, 0, -5), X * 10, Z * 10); break;
                case PrimitiveType.Cube:
                    Vector3 nX = new Vector3(-1, 0, 0), nZ = new Vector3(0, 0, -1);
                    Face(new Vector3(-.5f, -.5f, -.5f), X, Y); Face(new Vector3(.5f, -.5f, .5f), nX, Y);
                    Face(new Vector3(.5f, -.5f, -.5f), Z, Y); Face(new Vector3(-.5f, -.5f, .5f), nZ, Y);
                    Face(new Vector3(-.5f, .5f, -.5f), X, Z); Face(new Vector3(-.5f, -.5f, .5f), X, nZ);
                    break;
                default: throw new NotSupportedException("CreatePrimitive(" + type + ") is not part of this stand-in");
            }
            m = new Mesh { name = type.ToString() };
            m.vertices = v.ToArray(); m.uv = uv.ToArray(); m.triangles = tri.ToArray();
            m.RecalculateNormals(); m.RecalculateBounds();
            return cache[type] = m;
        }
    }
}
