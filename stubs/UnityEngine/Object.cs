// Stand-in for Unity's object model: Object (fake null, Instantiate as a deep copy, Destroy),
// GameObject, Component, Behaviour and MonoBehaviour with their messages, and the game loop that
// lets game time pass. Own code from Unity's documented behaviour; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;
        public virtual string name { get { return m_name; } set { m_name = value ?? ""; } }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        private static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.m_destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (!Alive(a)) return !Alive(b);
            return false;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone.Make(original, null, false, true, position, rotation);
        }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return Clone.Make(original, parent, instantiateInWorldSpace, false, Vector3.zero, Quaternion.identity);
        }

        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy sent straight away;
        /// Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            var go = obj as GameObject;
            if (go != null) { go.DestroyTree(); return; }
            var c = obj as Component;
            if (c != null) { if (c is Transform) return; c.gameObject.RemoveComponent(c); return; }
            obj.m_destroyed = true;
        }
        /// <summary>
        /// This stub has an empty body, so it does nothing; Unity keeps the root object alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sort mode is ignored and results come in scan order; Unity sorts them by instance ID
        /// when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsOfType<T>(); }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.s_live)
                if (go.activeInHierarchy)
                    foreach (var c in go.m_components)
                    {
                        var t = c as T;
                        if (t != null && (!(c is Behaviour) || ((Behaviour)c).enabled)) list.Add(t);
                    }
            return list.ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Only live GameObjects and their components are scanned; Unity's version also returns
        /// assets and other loaded objects that are not in a scene.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.s_live)
            {
                if (go is T) list.Add((T)(Object)go);
                foreach (var c in go.m_components) if (c is T) list.Add((T)(Object)c);
            }
            return list.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public int layer;
        public string tag = "Untagged";
        public bool isStatic;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            s_live.Add(this);
        }

        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy
        {
            get { return m_active && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            var before = Loop.ActiveStates(this);
            m_active = value;
            Loop.Transition(before);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) Loop.Wake(c);
            return c;
        }
        internal void AttachCopy(Component c) { c.gameObject = this; m_components.Add(c); }

        public T GetComponent<T>() { foreach (var c in m_components) if (c is T) return (T)(object)c; return default(T); }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in m_components) if (c is T) l.Add((T)(object)c); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default(T); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            foreach (var c in GetComponentsInChildren<Component>(includeInactive)) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l);
            return l.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> l)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components) if (c is T) l.Add((T)(object)c);
            foreach (var ch in go.transform.m_children.ToArray()) Collect(ch.gameObject, includeInactive, l);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default(T);
        }

        internal void RemoveComponent(Component c)
        {
            if (!m_components.Contains(c)) return;
            if (activeInHierarchy) Loop.Sleep(c);
            Loop.Gone(c);
            m_components.Remove(c);
            c.m_destroyed = true;
        }
        internal void DestroyTree()
        {
            if (m_destroyed) return;
            bool active = activeInHierarchy;
            transform.DetachFromParent();
            DestroyDown(active);
        }
        private void DestroyDown(bool active)
        {
            foreach (var ch in transform.m_children.ToArray()) ch.gameObject.DestroyDown(active && ch.gameObject.m_active);
            foreach (var c in m_components.ToArray())
            {
                if (active) Loop.Sleep(c);
                Loop.Gone(c);
                c.m_destroyed = true;
            }
            m_destroyed = true;
            s_live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject != null ? gameObject.name : base.name; } set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) { return gameObject.tag == t; }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return gameObject.GetComponentInParent<T>(includeInactive); }
        public override string ToString() { return (gameObject != null ? gameObject.name : "") + " (" + GetType().FullName + ")"; }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Loop.EnabledChanged(this, value);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started;
        internal readonly List<Loop.Timer> m_timers = new List<Loop.Timer>();
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            m_timers.Add(new Loop.Timer { Method = methodName, Next = Time.time + time, Rate = repeatRate });
        }
        public void CancelInvoke(string methodName) { m_timers.RemoveAll(t => t.Method == methodName); }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even on an inactive GameObject; Unity refuses to start it there
            // and logs an error.
            var co = new Coroutine { Owner = this, Routine = routine };
            Loop.Step(co);
            if (!co.Done) Loop.s_coroutines.Add(co);
            return co;
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner; internal IEnumerator Routine; internal bool Done; internal float WakeAt;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Loop.Print("[Unity] " + message); }
        public static void LogWarning(object message) { Loop.Print("[Unity warning] " + message); }
        public static void LogError(object message) { Loop.Print("[Unity error] " + message); }
        public static void LogException(Exception exception) { Loop.Print("[Unity exception] " + exception); }
    }

    // The engine's player loop, driven by the host: messages, timers, coroutines and game time.
    public static class Loop
    {
        /// <summary>
        /// Every frame lasts exactly this much game time; in Unity, deltaTime follows the real
        /// frame rate.
        /// </summary>
        public const float Frame = 0.02f;
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();
        private static int s_frames;
        internal sealed class Timer { internal string Method; internal float Next, Rate; }

        internal static void Print(string line) { Console.Out.WriteLine(line); }

        /// Lets game time pass, in frames of 0.02 s: each frame runs pending Starts, Update, due
        /// invokes and coroutines. Advance(0) runs only the pending Starts.
        public static void Advance(float seconds)
        {
            RunStarts();
            int frames = (int)Math.Round(seconds / Frame);
            for (int i = 0; i < frames; i++)
            {
                Time.deltaTime = Frame;
                s_frames++;
                Time.time = (float)(s_frames * (double)Frame);
                // Real time is pinned to game time here; in Unity, realtimeSinceStartup counts
                // wall-clock seconds.
                Time.realtimeSinceStartup = Time.time;
                RunStarts();
                // Only Update is sent each frame; Unity also sends FixedUpdate and LateUpdate,
                // which never run here.
                foreach (var b in s_behaviours.ToArray()) if (Running(b)) Send(b, "Update");
                foreach (var b in s_behaviours.ToArray()) RunTimers(b);
                foreach (var co in s_coroutines.ToArray())
                    if (!co.Done && Running(co.Owner) && Time.time >= co.WakeAt - 1e-4f) Step(co);
                s_coroutines.RemoveAll(c => c.Done || !c.Owner);
            }
        }

        public static void RunStarts()
        {
            foreach (var b in s_behaviours.ToArray())
                if (!b.m_started && Running(b)) { b.m_started = true; Send(b, "Start"); }
        }

        private static bool Running(MonoBehaviour b) { return b && b.enabled && b.gameObject.activeInHierarchy; }

        private static void RunTimers(MonoBehaviour b)
        {
            if (!b || !b.gameObject.activeInHierarchy) return;
            foreach (var t in b.m_timers.ToArray())
            {
                if (!b.m_timers.Contains(t) || Time.time < t.Next - 1e-4f) continue;
                t.Next += Math.Max(t.Rate, Frame);
                Send(b, t.Method);
                if (!b) return;
            }
        }

        internal static void Step(Coroutine co)
        {
            try
            {
                if (!co.Routine.MoveNext()) { co.Done = true; return; }
                var w = co.Routine.Current as WaitForSeconds;
                // Any yield other than WaitForSeconds waits exactly one frame, including a nested
                // Coroutine; Unity waits for a nested coroutine to finish.
                co.WakeAt = Time.time + (w != null ? w.Seconds : Frame);
            }
            catch (Exception e) { co.Done = true; Debug.LogException(e); }
        }

        internal static void Send(Component c, string message)
        {
            var key = c.GetType().FullName + "|" + message;
            MethodInfo m;
            if (!s_methods.TryGetValue(key, out m))
            {
                for (var t = c.GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // A component becomes active in the hierarchy: Awake once, then OnEnable if enabled.
        internal static void Wake(Component c)
        {
            var b = c as MonoBehaviour;
            if (b == null) return;
            if (!b.m_awake) { b.m_awake = true; s_behaviours.Add(b); Send(b, "Awake"); }
            if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnEnable");
        }
        internal static void Sleep(Component c)
        {
            var b = c as MonoBehaviour;
            if (b != null && b.m_awake && b.enabled) Send(b, "OnDisable");
        }
        internal static void Gone(Component c)
        {
            var b = c as MonoBehaviour;
            if (b == null) return;
            if (b.m_awake) Send(b, "OnDestroy");
            s_behaviours.Remove(b);
        }
        internal static void EnabledChanged(Behaviour c, bool on)
        {
            var b = c as MonoBehaviour;
            if (b == null) return;
            if (on) Wake(b); else if (b.m_awake) Send(b, "OnDisable");
        }

        internal static List<KeyValuePair<GameObject, bool>> ActiveStates(GameObject root)
        {
            var l = new List<KeyValuePair<GameObject, bool>>();
            Gather(root, l);
            return l;
        }
        private static void Gather(GameObject go, List<KeyValuePair<GameObject, bool>> l)
        {
            l.Add(new KeyValuePair<GameObject, bool>(go, go.activeInHierarchy));
            foreach (var ch in go.transform.m_children) Gather(ch.gameObject, l);
        }
        internal static void Transition(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (var kv in before)
            {
                bool now = kv.Key.activeInHierarchy;
                if (now == kv.Value) continue;
                foreach (var c in kv.Key.m_components.ToArray())
                    if (!c.m_destroyed) { if (now) Wake(c); else Sleep(c); }
            }
        }
    }
}
