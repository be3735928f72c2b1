// Stand-in for Unity's Transform (hierarchy, local and world pose, matrices) and for Instantiate's
// deep copy of a hierarchy. Own code from Unity's documented behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent { get { return m_parent; } }
        /// <summary>
        /// Enumerates a snapshot of the children, so reparenting during the loop does not disturb
        /// it.
        /// </summary>
        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            var before = Loop.ActiveStates(gameObject);
            DetachFromParent();
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Loop.Transition(before);
        }
        private static float Div(float a, float b) { return Math.Abs(b) < 1e-12f ? a : a / b; }
        internal void DetachFromParent() { if (m_parent != null) m_parent.m_children.Remove(this); m_parent = null; }
        internal void SetParentRaw(Transform p) { m_parent = p; if (p != null) p.m_children.Add(this); }

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 lossyScale { get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.m_children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
    }

    // Instantiate: copies the hierarchy and its components with their serialized fields (public or
    // [SerializeField]), deep-copying arrays, lists and [Serializable] classes, and points every
    // reference to an object inside the copied hierarchy at its copy.
    internal static class Clone
    {
        /// <summary>
        /// Only a GameObject can be copied here, unlike Unity, which also instantiates a component
        /// and returns that component on the copy.
        /// </summary>
        internal static T Make<T>(T original, Transform parent, bool worldStays, bool posed, Vector3 pos, Quaternion rot) where T : Object
        {
            var srcRoot = original as GameObject;
            if (srcRoot == null) throw new ArgumentException("Only a GameObject is instantiated here.");
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(srcRoot, map);
            // The copy stays inactive while it is filled and posed; activating it wakes what is
            // active in the hierarchy.
            copy.SetActive(false);
            copy.name = srcRoot.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component && !(kv.Key is Transform)) CopyFields(kv.Key, kv.Value, map);
            var t = copy.transform;
            // A pose given with a parent still leaves the copy at the root, because the parent is
            // applied only on the unposed path, whereas Unity would attach it to the parent.
            if (posed) { t.localPosition = pos; t.localRotation = rot; }
            else if (parent != null)
            {
                t.SetParentRaw(parent);
                if (worldStays) { t.position = srcRoot.transform.position; t.rotation = srcRoot.transform.rotation; }
            }
            else { t.localPosition = srcRoot.transform.position; t.localRotation = srcRoot.transform.rotation; }
            copy.SetActive(srcRoot.activeSelf);
            return (T)(Object)copy;
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            if (!src.activeSelf) go.SetActive(false);
            go.layer = src.layer; go.tag = src.tag; go.isStatic = src.isStatic;
            go.transform.localPosition = src.transform.localPosition; go.transform.localRotation = src.transform.localRotation; go.transform.localScale = src.transform.localScale;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.m_components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachCopy(n);
                map[c] = n;
            }
            foreach (var ch in src.transform.m_children)
            {
                var cc = CopyTree(ch.gameObject, map);
                cc.transform.SetParentRaw(go.transform);
            }
            return go;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (var t = src.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(dst, Value(f.GetValue(src), map, 0));
                }
        }

        private static object Value(object v, Dictionary<Object, Object> map, int depth)
        {
            // A boxed struct comes back unchanged, so Object references inside a struct are not
            // pointed at their copies, as Unity would point them.
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            var o = v as Object;
            if (o != null) { Object m; return map.TryGetValue(o, out m) ? m : v; }
            // Past depth 8 the copy shares the source instance instead of getting its own, unlike
            // Unity, which never shares plain serialized class instances between clones.
            if (depth > 8) return v;
            var arr = v as Array;
            if (arr != null)
            {
                var n = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) n.SetValue(Value(arr.GetValue(i), map, depth + 1), i);
                return n;
            }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) n.Add(Value(e, map, depth + 1));
                return n;
            }
            if (!type.IsValueType && (type.Attributes & TypeAttributes.Serializable) != 0 && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                var n = Activator.CreateInstance(type, true);
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly && !f.IsNotSerialized) f.SetValue(n, Value(f.GetValue(v), map, depth + 1));
                return n;
            }
            // A class without [Serializable] is shared by reference here, while Unity does not
            // serialize such a field at all.
            return v;
        }
    }
}
