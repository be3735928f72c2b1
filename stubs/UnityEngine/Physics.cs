// Stand-in for Unity's colliders, layers and physics queries: rays and overlaps over the enabled
// colliders of active objects by layer mask, exact for boxes and spheres, by world bounds for the
// others. No simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // The layers the game defines, by number.
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] known = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
                               "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
                               "character_net", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
                               "blocker", "pathblocker", "viewblock", "character_noenv", "vehicle", "", "", "" };
            Array.Copy(known, s_names, known.Length);
        }
        public int value;
        public static implicit operator int(LayerMask m) { return m.value; }
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
        public static int NameToLayer(string layerName) { for (int i = 0; i < 32; i++) if (s_names[i] != "" && s_names[i] == layerName) return i; return -1; }
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? s_names[layer] ?? "" : ""; }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get { return m_IsTrigger; } set { m_IsTrigger = value; } }
        // The local box the collider occupies, before its transform.
        internal virtual Bounds LocalBox() { return new Bounds(Vector3.zero, Vector3.zero); }
        public Bounds bounds { get { var b = LocalBox(); return Physics.WorldBox(transform, b.center, b.size); } }
        public Vector3 ClosestPoint(Vector3 position)
        {
            var b = LocalBox();
            // Spheres and capsules are measured against their axis-aligned world bounds, so points
            // near the corners of those bounds count as touching; Unity uses the exact shape.
            if (this is SphereCollider || this is CapsuleCollider) return bounds.ClosestPoint(position);
            var local = transform.InverseTransformPoint(position);
            var min = b.min; var max = b.max;
            var c = new Vector3(Mathf.Clamp(local.x, min.x, max.x), Mathf.Clamp(local.y, min.y, max.y), Mathf.Clamp(local.z, min.z, max.z));
            return transform.TransformPoint(c);
        }
    }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox() { return new Bounds(center, size); }
    }
    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBox() { return new Bounds(center, Vector3.one * radius * 2f); }
    }
    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBox() { var s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); }
    }
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBox() { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
    }

    public static class Physics
    {

        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            var m = t.localToWorldMatrix;
            var e = size * 0.5f;
            Bounds r = new Bounds(m.MultiplyPoint3x4(center - e), Vector3.zero);
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return r;
        }

        private static IEnumerable<Collider> Live(int layerMask)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (var h in RaycastAll(origin, direction, maxDistance, layerMask))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            RaycastHit h; return Raycast(origin, direction, out h, maxDistance, layerMask);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return hits.ToArray();
            foreach (var c in Live(layerMask))
            {
                float d; Vector3 n;
                if (Hit(c, origin, dir, maxDistance, out d, out n))
                    hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c });
            }
            return hits.ToArray();
        }

        private static bool Hit(Collider c, Vector3 origin, Vector3 dir, float max, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.zero;
            var sphere = c as SphereCollider;
            if (sphere != null)
            {
                var s = c.transform.lossyScale;
                float r = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                var centre = c.transform.TransformPoint(sphere.center);
                var oc = origin - centre;
                float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - r * r, disc = b * b - cc;
                if (cc <= 0f || disc < 0f) return false;
                dist = -b - Mathf.Sqrt(disc);
                if (dist < 0f || dist > max) return false;
                normal = (origin + dir * dist - centre).normalized;
                return true;
            }
            // A box in its own frame (boxes exactly, the others by their world bounds).
            Matrix4x4 toLocal, toWorld; Bounds box;
            var bc = c as BoxCollider;
            if (bc != null) { toWorld = c.transform.localToWorldMatrix; toLocal = toWorld.inverse; box = new Bounds(bc.center, bc.size); }
            else { toWorld = Matrix4x4.identity; toLocal = Matrix4x4.identity; box = c.bounds; }
            var o = toLocal.MultiplyPoint3x4(origin);
            var dl = toLocal.MultiplyVector(dir);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dl[i]) < 1e-12f) { if (o[i] < box.min[i] || o[i] > box.max[i]) return false; continue; }
                float t1 = (box.min[i] - o[i]) / dl[i], t2 = (box.max[i] - o[i]) / dl[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = dl[i] > 0 ? -1f : 1f; }
                if (far < tmax) tmax = far;
            }
            // Rays starting inside a collider do not hit it, as in Unity.
            if (tmin > tmax || tmin < 0f || axis < 0) return false;
            var pWorld = toWorld.MultiplyPoint3x4(o + dl * tmin);
            dist = (pWorld - origin).magnitude;
            if (dist > max) return false;
            var ln = Vector3.zero; ln[axis] = sign;
            normal = toLocal.transpose.MultiplyVector(ln).normalized;
            return true;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            var list = new List<Collider>();
            foreach (var c in Live(layerMask))
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) list.Add(c);
            return list.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        {
            var list = new List<Collider>();
            foreach (var c in Live(layerMask))
                if (Separated(c, center, halfExtents, orientation) == false) list.Add(c);
            return list.ToArray();
        }

        // Separating-axis test between the query box and a collider's box (boxes exactly, others by
        // their world bounds).
        private static bool Separated(Collider c, Vector3 center, Vector3 half, Quaternion rot)
        {
            Vector3 cc; Vector3 ch; Quaternion cr;
            var bc = c as BoxCollider;
            if (bc != null)
            {
                var s = c.transform.lossyScale;
                cc = c.transform.TransformPoint(bc.center);
                ch = Vector3.Scale(bc.size * 0.5f, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
                cr = c.transform.rotation;
            }
            else { var b = c.bounds; cc = b.center; ch = b.extents; cr = Quaternion.identity; }
            var a = new[] { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            var b2 = new[] { cr * Vector3.right, cr * Vector3.up, cr * Vector3.forward };
            var axes = new List<Vector3>(a); axes.AddRange(b2);
            foreach (var x in a) foreach (var y in b2) { var n = Vector3.Cross(x, y); if (n.sqrMagnitude > 1e-8f) axes.Add(n.normalized); }
            var d = cc - center;
            foreach (var ax in axes)
            {
                float ra = half.x * Mathf.Abs(Vector3.Dot(a[0], ax)) + half.y * Mathf.Abs(Vector3.Dot(a[1], ax)) + half.z * Mathf.Abs(Vector3.Dot(a[2], ax));
                float rb = ch.x * Mathf.Abs(Vector3.Dot(b2[0], ax)) + ch.y * Mathf.Abs(Vector3.Dot(b2[1], ax)) + ch.z * Mathf.Abs(Vector3.Dot(b2[2], ax));
                if (Mathf.Abs(Vector3.Dot(d, ax)) > ra + rb) return true;
            }
            return false;
        }
    }
}
