// Stand-in for the Unity engine (UnityEngine): Object (ids, destroyed-is-null, Instantiate, Destroy,
// FindObjectsOfType), ScriptableObject, Debug, PrimitiveType, UnityEngine.Events.UnityAction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int hostId;
        internal bool hostDead;
        string hostName = "";

        public Object() { hostId = ++nextId; }
        internal void NewId() { hostId = ++nextId; hostDead = false; }

        public virtual string name { get => hostName; set => hostName = value; }
        public int GetInstanceID() => hostId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.hostDead;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
        public override int GetHashCode() => hostId;

        // Instantiate: a GameObject/Component copies its whole hierarchy (CoreClone.cs); other objects
        // (Mesh, Material, ScriptableObject...) copy their fields.
        public static T Instantiate<T>(T original) where T : Object => Clone.Make(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone.Make(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone.Make(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone.Make(original, null, false, (position, rotation));

        // Destroy takes effect at the end of the frame (or after t seconds of game time).
        public static void Destroy(Object obj) => HostLoop.QueueDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => HostLoop.QueueDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => HostLoop.DestroyNow(obj);
        /// <summary>
        /// An empty body in this stub, unlike Unity, which moves the object into a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // Components of live (non-prefab) active GameObjects; GameObjects themselves for T = GameObject.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject))
                return HostLoop.objects.Where(g => g && !g.IsPrefab && g.activeInHierarchy).Cast<T>().ToArray();
            var r = new List<T>();
            foreach (var c in HostLoop.comps)
                if (c is T t && c && c.hostGo && !c.hostGo.IsPrefab && c.hostGo.activeInHierarchy) r.Add(t);
            return r.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            var m = Msgs.Of(typeof(T));
            HostLoop.Call(o, m.Awake); HostLoop.Call(o, m.OnEnable);
            return o;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public static class Debug
    {
        /// <summary>
        /// These write to the process's standard output and error streams, whereas Unity sends them
        /// to its own console and log file.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
