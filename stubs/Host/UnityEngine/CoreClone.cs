// Stand-in for the Unity engine (UnityEngine): the copy behind Object.Instantiate. A GameObject (or a
// Component's GameObject) is copied with its whole hierarchy and every field of every component;
// references into the copied hierarchy are remapped to the copy, also inside arrays, lists and
// struct/class elements; references outside (assets, other objects) stay shared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    sealed class Clone
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> structRefs = new Dictionary<Type, bool>();
        static readonly Assembly corlib = typeof(object).Assembly;
        // A component/object without running its constructor (fields are copied in afterwards).
        static readonly Func<Type, object> NewRaw = (Func<Type, object>)typeof(RuntimeHelpers).GetMethod("GetUninitializedObject")
            ?.CreateDelegate(typeof(Func<Type, object>)) ?? FormatterServices.GetUninitializedObject;

        readonly Dictionary<object, object> map = new Dictionary<object, object>(new RefEq());
        readonly Dictionary<object, bool> reaches = new Dictionary<object, bool>(new RefEq());

        public static T Make<T>(T original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? at) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var c = new Clone();
            GameObject src = original is GameObject g ? g : (original as Component)?.gameObject;
            if (src == null)
            {
                var o = (Object)NewRaw(original.GetType());
                c.map[original] = o;
                c.CopyFields(original, o, original.GetType(), typeof(Object));
                o.NewId(); o.name = original.name + "(Clone)";
                return (T)o;
            }
            var root = c.CopyTree(src);
            root.name = src.name + "(Clone)";
            var rt = root.transform; var st = src.transform;
            if (parent != null && !worldStays) { rt.SetParent(parent, false); rt.localPosition = st.localPosition; rt.localRotation = st.localRotation; }
            else { rt.SetParent(parent, true); rt.position = at?.pos ?? st.position; rt.rotation = at?.rot ?? st.rotation; }
            if (root.activeInHierarchy && !root.IsPrefab) HostLoop.Activate(root);
            return (T)c.map[original];
        }

        // Builds the objects and components first (so every reference can be remapped), then copies fields.
        GameObject CopyTree(GameObject src)
        {
            var pairs = new List<(Component from, Component to)>();
            GameObject Build(GameObject s, Transform parent)
            {
                var d = new GameObject(s.name) { layer = s.layer };
                if (!s.activeSelf) d.SetActive(false);
                map[s] = d; map[s.transform] = d.transform;
                var dt = d.transform;
                if (parent != null) { dt.hostParent = parent; parent.hostChildren.Add(dt); }
                dt.localPosition = s.transform.localPosition; dt.localRotation = s.transform.localRotation; dt.localScale = s.transform.localScale;
                foreach (var sc in s.hostComps)
                {
                    if (sc is Transform || !sc) continue;
                    var dc = (Component)NewRaw(sc.GetType());
                    dc.NewId(); dc.hostGo = d;
                    if (dc is Behaviour b) b.hostEnabled = ((Behaviour)sc).hostEnabled;
                    d.hostComps.Add(dc); HostLoop.comps.Add(dc);
                    map[sc] = dc; pairs.Add((sc, dc));
                }
                foreach (var ch in s.transform.hostChildren.ToArray()) Build(ch.hostGo, dt);
                return d;
            }
            var root = Build(src, null);
            foreach (var (from, to) in pairs) CopyFields(from, to, from.GetType(), typeof(Component));
            return root;
        }

        static bool IsHostBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour);

        /// <summary>
        /// Copies every instance field, private and unserialized ones included, into an object
        /// built without its constructor, while Unity's Instantiate constructs the component and
        /// carries over only serialized fields; so state Unity would leave at its initial value,
        /// such as a private cache or a Dictionary, is copied here too.
        /// </summary>
        void CopyFields(object from, object to, Type type, Type stop)
        {
            for (var t = type; t != null && t != typeof(object) && !(stop != null && IsHostBase(t)); t = t.BaseType)
                foreach (var f in Fields(t)) f.SetValue(to, Copy(f.GetValue(from)));
        }

        static FieldInfo[] Fields(Type t)
        {
            if (!fieldCache.TryGetValue(t, out var fs)) fieldCache[t] = fs = t.GetFields(Inst).Where(f => !f.IsLiteral).ToArray();
            return fs;
        }

        static bool Deep(Type t) => !Shared(t) && (!t.IsValueType || StructHasRefs(t));
        static bool Shared(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer
            || typeof(Delegate).IsAssignableFrom(t) || typeof(MemberInfo).IsAssignableFrom(t);

        // Does a struct type hold references (directly or in nested structs) that may need remapping?
        static bool StructHasRefs(Type t)
        {
            if (structRefs.TryGetValue(t, out var r)) return r;
            structRefs[t] = false;   // guards recursion
            bool any = false;
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                foreach (var f in Fields(b))
                    if (Deep(f.FieldType)) any = true;
            return structRefs[t] = any;
        }

        object Copy(object v)
        {
            if (v == null) return null;
            if (v is Object u) return map.TryGetValue(u, out var m) ? m : u;
            var t = v.GetType();
            if (Shared(t)) return v;
            if (t.IsValueType)
            {
                if (!StructHasRefs(t)) return v;
                var box = RuntimeHelpers.GetObjectValue(v);   // v is already a fresh box from GetValue
                foreach (var f in Fields(t)) f.SetValue(box, Copy(f.GetValue(v)));
                return box;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var ca = (Array)a.Clone(); map[v] = ca;
                var et = t.GetElementType();
                if (a.Rank == 1 && Deep(et))
                    for (int i = 0; i < a.Length; i++) ca.SetValue(Copy(a.GetValue(i)), i);
                return ca;
            }
            if (t.IsGenericType)
            {
                var gd = t.GetGenericTypeDefinition();
                if (gd == typeof(List<>))
                {
                    var cl = (IList)Activator.CreateInstance(t); map[v] = cl;
                    foreach (var e in (IList)v) cl.Add(Copy(e));
                    return cl;
                }
                if (gd == typeof(Dictionary<,>) || gd == typeof(HashSet<>))
                {
                    var cmp = t.GetProperty("Comparer").GetValue(v);
                    var cd = Activator.CreateInstance(t, cmp); map[v] = cd;
                    if (cd is IDictionary dict) foreach (DictionaryEntry e in (IDictionary)v) dict[Copy(e.Key)] = Copy(e.Value);
                    else { var add = t.GetMethod("Add"); foreach (var e in (IEnumerable)v) add.Invoke(cd, new[] { Copy(e) }); }
                    return cd;
                }
            }
            // A plain object that never leads into the copied tree stays shared between original
            // and copy, while Unity's serializer gives the copy its own instance of a serializable
            // class field.
            if (t.Assembly == corlib || !Reaches(v)) return v;
            // A plain object of the game or plugin that leads into the copied hierarchy: copied too.
            var o = NewRaw(t); map[v] = o;
            CopyFields(v, o, t, null);
            return o;
        }

        // Whether a plain object's graph holds a reference into the copied hierarchy.
        bool Reaches(object v)
        {
            if (v == null) return false;
            if (v is Object u) return map.ContainsKey(u);
            var t = v.GetType();
            if (Shared(t) || (t.IsValueType && !StructHasRefs(t))) return false;
            if (t.IsArray && !Deep(t.GetElementType())) return false;
            if (!t.IsValueType)
            {
                if (reaches.TryGetValue(v, out var r)) return r;
                reaches[v] = false;   // guards cycles
            }
            bool any = false;
            if (v is Array || (t.Assembly == corlib && v is ICollection)) { foreach (var x in (IEnumerable)v) if (Reaches(x)) { any = true; break; } }
            else if (t.Assembly != corlib || t.IsValueType)
                for (var b = t; b != null && b != typeof(object) && !any; b = b.BaseType)
                    foreach (var f in Fields(b)) if (Reaches(f.GetValue(v))) { any = true; break; }
            if (!t.IsValueType) reaches[v] = any;
            return any;
        }
    }
}
