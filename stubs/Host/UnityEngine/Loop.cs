// Stand-in for the Unity engine (UnityEngine): the player loop (HostLoop.Frame and the host hooks),
// MonoBehaviour messages found by reflection, destruction, coroutines, Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Per-type message methods: any declared parameterless method of that name (private too), base types included.
    sealed class Msgs
    {
        public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
        static readonly Dictionary<Type, Msgs> cache = new Dictionary<Type, Msgs>();
        public static Msgs Of(Type type)
        {
            if (cache.TryGetValue(type, out var m)) return m;
            m = new Msgs();
            foreach (var f in typeof(Msgs).GetFields())
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    var mi = t.GetMethod(f.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null) { f.SetValue(m, mi); break; }
                }
            return cache[type] = m;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal int frame;          // the frame it last ran in (a coroutine runs at most once a frame)
        internal object wait;        // null (next frame), a Coroutine to finish, or a game time to reach (double)
    }

    public static class Time
    {
        /// <summary>
        /// Every frame lasts exactly Step seconds of unscaled time, unlike Unity, where deltaTime
        /// follows real frame time; fixedDeltaTime is also read-only here, while Unity lets it be
        /// set.
        /// </summary>
        internal const float Step = 0.02f;
        internal static double t, ut;
        public static float timeScale = 1f;
        public static float deltaTime => Step * timeScale;
        public static float unscaledDeltaTime => Step;
        public static float fixedDeltaTime => Step;
        public static float time => (float)t;
        public static float unscaledTime => (float)ut;
        public static int frameCount { get; internal set; }
    }

    public static class HostLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> comps = new List<Component>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly List<(Object obj, double at)> timed = new List<(Object, double)>();
        static readonly Queue<(Vector2 pos, int button, bool shift)> clicks = new Queue<(Vector2, int, bool)>();
        static double fixedAcc;

        // One frame of 0.02 s: input, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, end-of-frame destruction.
        public static void Frame()
        {
            Time.frameCount++;
            Time.t += Time.deltaTime; Time.ut += Time.Step;
            Input.BeginFrame();
            fixedAcc += Time.deltaTime;
            while (fixedAcc >= Time.Step - 1e-6) { fixedAcc -= Time.Step; Dispatch(m => m.FixedUpdate); }
            Dispatch(m => m.Update);
            StepCoroutines();
            Dispatch(m => m.LateUpdate);
            while (clicks.Count > 0)
            {
                var c = clicks.Dequeue();
                Gui(new Event { type = EventType.MouseDown, mousePosition = c.pos, button = c.button, shift = c.shift });
            }
            GUI.BeginRepaint();
            // Unity also sends OnGUI a Layout event before each event; this loop sends only the
            // queued MouseDown events and one Repaint, so code waiting for a Layout event never
            // sees one.
            Gui(new Event { type = EventType.Repaint, mousePosition = Input.GuiMouse, shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) });
            GUI.EndRepaint();
            EndOfFrame();
        }

        // Destroys every live (non-prefab) object and clears the loop's state and Time (between tests).
        public static void Reset()
        {
            for (int pass = 0; pass < 4; pass++)
                foreach (var g in objects.ToArray()) if (g && !g.IsPrefab && g.transform.hostParent == null) DestroyNow(g);
            toDestroy.Clear(); timed.Clear(); routines.Clear(); clicks.Clear();
            objects.RemoveAll(g => !g); comps.RemoveAll(c => !c);
            Time.t = Time.ut = fixedAcc = 0; Time.frameCount = 0; Time.timeScale = 1f;
            Input.Clear(); GUI.Clear(); Event.current = null;
        }

        // The next frame's OnGUI pass gets a MouseDown at this GUI position (origin top-left), then Repaint.
        public static void Click(Vector2 guiPosition, int button, bool shift)
        {
            clicks.Enqueue((guiPosition, button, shift));
            Input.mousePosition = new Vector3(guiPosition.x, Screen.height - guiPosition.y, 0);
        }

        // Marks a tree as a prefab asset: no messages, not found; a copy made from it is live.
        public static void MarkPrefab(GameObject root)
        {
            if (!root || root.IsPrefab) { if (root) root.hostPrefabMark = true; return; }
            if (root.activeInHierarchy) Deactivate(root);
            root.hostPrefabMark = true;
        }

        internal static object Call(object target, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                Debug.LogError("Exception in " + m.DeclaringType.FullName + "." + m.Name + ": " + (e.InnerException ?? e));
                return null;
            }
        }

        // --- activation (GameObject.SetActive, AddComponent, Instantiate, Behaviour.enabled) ---
        internal static void Wake(Component c)
        {
            if (c.hostDead) return;
            if (!c.hostAwoken) { c.hostAwoken = true; Call(c, Msgs.Of(c.GetType()).Awake); }
            if (c.HostEnabled && !c.hostLive && !c.hostDead && c.hostGo.activeInHierarchy) Enable(c);
        }
        internal static void Enable(Component c) { c.hostLive = true; Call(c, Msgs.Of(c.GetType()).OnEnable); }
        internal static void Disable(Component c)
        {
            if (!c.hostLive) return;
            c.hostLive = false;
            Call(c, Msgs.Of(c.GetType()).OnDisable);
        }
        internal static void Activate(GameObject g)
        {
            if (!g.activeSelf || g.hostDead) return;
            foreach (var c in g.hostComps.ToArray()) Wake(c);
            foreach (var ch in g.transform.hostChildren.ToArray()) Activate(ch.hostGo);
        }
        internal static void Deactivate(GameObject g)
        {
            foreach (var c in g.hostComps.ToArray()) { Disable(c); if (c is MonoBehaviour mb) StopCoroutines(mb); }
            foreach (var ch in g.transform.hostChildren.ToArray()) Deactivate(ch.hostGo);
        }

        // --- per-frame messages ---
        static void Dispatch(Func<Msgs, MethodInfo> pick)
        {
            RunStarts();
            foreach (var c in comps.ToArray())
            {
                var m = pick(Msgs.Of(c.GetType()));
                if (m != null && c.hostLive && !c.hostDead) Call(c, m);
            }
        }
        static void RunStarts()
        {
            foreach (var c in comps.ToArray())
                if (c.hostLive && !c.hostStarted && !c.hostDead)
                {
                    c.hostStarted = true;
                    if (Call(c, Msgs.Of(c.GetType()).Start) is IEnumerator e && c is MonoBehaviour mb) StartCoroutine(mb, e);
                }
        }
        static void Gui(Event e)
        {
            foreach (var c in comps.ToArray())
            {
                var m = Msgs.Of(c.GetType()).OnGUI;
                if (m == null || !c.hostLive || c.hostDead) continue;
                Event.current = e; GUI.color = Color.white; GUI.matrix = Matrix4x4.identity;
                Call(c, m);
            }
            Event.current = null;
        }

        // --- coroutines: stepped after Update; WaitForSeconds waits game time ---
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            routines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour owner) { foreach (var co in routines) if (co.owner == (object)owner) co.done = true; }
        static void Step(Coroutine co)
        {
            co.frame = Time.frameCount;
            try
            {
                if (!co.routine.MoveNext()) { co.done = true; return; }
                var y = co.routine.Current;
                // Any other yielded value, including Unity's end-of-frame and fixed-update waits,
                // only waits for the next frame here, so those timings are not kept apart.
                co.wait = y is WaitForSeconds w ? Time.t + w.seconds : y is Coroutine c ? c
                    : y is IEnumerator inner ? StartCoroutine(co.owner, inner) : (object)null;
            }
            catch (Exception e) { co.done = true; Debug.LogError("Exception in coroutine of " + co.owner?.GetType().FullName + ": " + e); }
        }
        static void StepCoroutines()
        {
            foreach (var co in routines.ToArray())
            {
                if (co.done || co.frame == Time.frameCount) continue;
                if (!co.owner || !co.owner.hostGo || !co.owner.hostGo.activeInHierarchy) { co.done = true; continue; }
                if (co.wait is double until && Time.t < until - 1e-9) continue;
                if (co.wait is Coroutine other && !other.done) continue;
                Step(co);
            }
            routines.RemoveAll(c => c.done);
        }

        // --- destruction ---
        internal static void QueueDestroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) timed.Add((obj, Time.t + t)); else if (!toDestroy.Contains(obj)) toDestroy.Add(obj);
        }
        static void EndOfFrame()
        {
            for (int i = timed.Count - 1; i >= 0; i--)
                if (timed[i].at <= Time.t + 1e-9) { toDestroy.Add(timed[i].obj); timed.RemoveAt(i); }
            while (toDestroy.Count > 0)
            {
                var o = toDestroy[0]; toDestroy.RemoveAt(0);
                DestroyNow(o);
            }
            objects.RemoveAll(g => g.hostDead); comps.RemoveAll(c => c.hostDead);
        }

        // OnDisable then OnDestroy (for components that woke), then the objects count as destroyed.
        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject g)
            {
                var all = new List<GameObject>();
                void Collect(GameObject x) { all.Add(x); foreach (var ch in x.transform.hostChildren) Collect(ch.hostGo); }
                Collect(g);
                bool messages = !g.IsPrefab;
                if (messages)
                {
                    foreach (var x in all) foreach (var c in x.hostComps.ToArray()) { Disable(c); if (c is MonoBehaviour mb) StopCoroutines(mb); }
                    foreach (var x in all) foreach (var c in x.hostComps.ToArray()) if (c.hostAwoken && !c.hostDead) Call(c, Msgs.Of(c.GetType()).OnDestroy);
                }
                foreach (var x in all) { foreach (var c in x.hostComps) c.hostDead = true; x.hostDead = true; }
                g.transform.hostParent?.hostChildren.Remove(g.transform);
                g.transform.hostParent = null;
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject"); return; }
                if (!c.hostGo.IsPrefab)
                {
                    Disable(c);
                    if (c is MonoBehaviour mb) StopCoroutines(mb);
                    if (c.hostAwoken) Call(c, Msgs.Of(c.GetType()).OnDestroy);
                }
                c.hostDead = true;
                c.hostGo.hostComps.Remove(c);
            }
            else obj.hostDead = true;
        }
    }
}
