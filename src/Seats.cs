/*
 * Sets the sitting height on the mod's seats. Calibrate measures, for each vanilla chair or bench
 * found, how far the top of the collider under its attach point lies above that point. The median
 * of these distances goes into the shared Drop. MakeAttach places a new attach child Offset below
 * the seat transform, and Offset is Drop plus the SeatLower setting. Drop stays 0 until Calibrate
 * succeeds, so attach points made earlier use SeatLower alone. When SeatLower changes, ApplyLive
 * moves every existing attach point that carries AttachName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace TelneRex
{
    // ---------------------------------------------------------------- seating
    //
    // At calibration we MEASURE the drop from the game itself: the lowest
    // collider top at or above a vanilla chair's authored attach point,
    // root-local. Our attach point then sits that far below the seat surface.
    // No hardcoded constant: if a game update moves the chair, the next load
    // re-measures it. SeatLower subtracts on top (negative raises), live, no
    // restart.

    internal static class Seats
    {
        /// <summary>
        /// ApplyLive recognises the mod's own attach points by this exact name, which leaves
        /// vanilla chairs untouched.
        /// </summary>
        internal const string AttachName = "rh_attach";
        internal static float Drop;                 // measured vanilla chair seat-top - attach distance; 0 until calibrated
        internal static bool Measured;
        internal static ConfigEntry<float> SeatLower;

        internal static void Bind(ConfigFile cfg)
        {
            SeatLower = cfg.Bind("Seating", "SeatLower", 0f,
                new ConfigDescription("Extra metres to lower anyone sitting on a Roundhouse/village seat, "
                    + "on top of the drop measured from the vanilla chairs. Negative raises. Applies live, "
                    + "no restart; stand up and sit again to see it.",
                    new AcceptableValueRange<float>(-0.6f, 0.6f)));
            // The handler lets a change in the config apply immediately, without a restart.
            SeatLower.SettingChanged += (s, e) => ApplyLive();
        }

        /// <summary>
        /// For example, Drop 0.1 and SeatLower 0.05 give 0.15, so the attach point sits at local y
        /// -0.15.
        /// </summary>
        internal static float Offset { get { return Drop + (SeatLower != null ? SeatLower.Value : 0f); } }

        // Measure the drop from the game's own vanilla chairs and benches.
        internal static void Calibrate(ObjectDB db, ZNetScene zs)
        {
            var drops = new List<float>();
            foreach (var name in new[] { "piece_chair", "piece_chair02", "piece_chair03", "piece_bench01",
                                         "piece_throne01", "piece_blackmarble_bench" })
            {
                var v = Plugin.FirstPiece(db, zs, name);
                if (v == null) continue;
                try
                {
                    // authored (unscaled) attach point, rotated into root space
                    var chair = v.GetComponentInChildren<Chair>(true);
                    if (chair == null || chair.m_attachPoint == null)
                    {
                        Plugin.Note("seat calibration: " + name + " has no chair attach point.");
                        continue;
                    }
                    var root = v.transform;
                    // Everything below is compared in the prefab root's local space, so the result
                    // does not depend on where the prefab sits in the world.
                    Vector3 p = root.InverseTransformPoint(chair.m_attachPoint.position);
                    float best = float.PositiveInfinity;       // lowest collider top at/above the attach point
                    var seen = new List<string>();
                    foreach (var c in v.GetComponentsInChildren<Collider>(true))
                    {
                        Bounds lb;
                        if (!LocalBounds(c, root, out lb)) continue;
                        seen.Add(c.GetType().Name + " " + c.name + " y " + F(lb.min.y) + ".." + F(lb.max.y)
                                 + " x " + F(lb.min.x) + ".." + F(lb.max.x) + " z " + F(lb.min.z) + ".." + F(lb.max.z)
                                 + (c.isTrigger ? " trigger" : ""));
                        if (c.isTrigger) continue;
                        // The attach point has to fall inside the collider's horizontal footprint,
                        // with 5 cm of slack on x and z.
                        bool under = p.x >= lb.min.x - 0.05f && p.x <= lb.max.x + 0.05f
                                  && p.z >= lb.min.z - 0.05f && p.z <= lb.max.z + 0.05f;
                        if (!under || lb.max.y < p.y) continue;  // must contain the attach point, not sit below it
                        if (lb.max.y < best) best = lb.max.y;
                    }
                    string msg = "seat calibration: " + name + " attach " + F(p.x) + "," + F(p.y) + "," + F(p.z)
                               + "; colliders: " + string.Join(" | ", seen.ToArray());
                    // Only drops from 0 up to, but not including, 0.8 m are kept. For example, a
                    // seat top of 0.52 with an attach y of 0.45 gives a drop of 0.07.
                    if (!float.IsInfinity(best) && best - p.y >= 0f && best - p.y < 0.8f)
                    {
                        drops.Add(best - p.y);
                        msg += " -> seat top " + F(best) + ", drop " + F(best - p.y);
                    }
                    else msg += " -> no seat surface under the attach point";
                    Plugin.Note(msg);
                }
                catch (Exception e) { Plugin.Warn("seat calibration: " + name + " failed: " + e.Message); }
            }
            if (drops.Count > 0)
            {
                drops.Sort();
                // With an even count this takes the upper middle value: sorted [0.02, 0.05, 0.06,
                // 0.4] gives index 2, which is 0.06.
                Drop = drops[drops.Count / 2];           // median: robust to one odd prefab
                Measured = true;
                Plugin.Note("seat calibration: using drop " + F(Drop) + " m (median of "
                    + drops.Count + "), plus SeatLower " + F(SeatLower != null ? SeatLower.Value : 0f) + ".");
            }
            else
            {
                // A failed calibration resets Drop, so an earlier measurement never lingers.
                Drop = 0f;
                Measured = false;
                Plugin.Warn("seat calibration: no vanilla chair could be measured; sitters use the authored surface point plus SeatLower only.");
            }
        }

        // A collider's box corners in root-local space; meshless and
        // unsupported colliders count as absent.
        private static bool LocalBounds(Collider c, Transform root, out Bounds b)
        {
            // The collider's local box is built from its own center and size (for a mesh, the
            // bounds of its shared mesh). Its 8 corners are carried through the collider's
            // transform into root space, so child rotation and scale are included.
            b = default(Bounds);
            Vector3 center, size;
            if (c is BoxCollider) { var bx = (BoxCollider)c; center = bx.center; size = bx.size; }
            else if (c is MeshCollider) { var m = (MeshCollider)c; if (m.sharedMesh == null) return false; center = m.sharedMesh.bounds.center; size = m.sharedMesh.bounds.size; }
            else if (c is CapsuleCollider) { var cp = (CapsuleCollider)c; center = cp.center; float d = cp.radius * 2f;
                // The capsule's direction 0, 1 or 2 selects the X, Y or Z axis for its height.
                size = cp.direction == 0 ? new Vector3(cp.height, d, d) : cp.direction == 1 ? new Vector3(d, cp.height, d) : new Vector3(d, d, cp.height); }
            else if (c is SphereCollider) { var sp = (SphereCollider)c; center = sp.center; size = Vector3.one * (sp.radius * 2f); }
            else return false;
            bool any = false;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign of the half extent on x, y and z: i = 5
                // (binary 101) gives the corner (+x, -y, +z).
                var corner = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var local = root.InverseTransformPoint(c.transform.TransformPoint(corner));
                // The first corner starts a zero-size box, so the origin of the default Bounds
                // never gets into the result.
                if (any) b.Encapsulate(local); else { b = new Bounds(local, Vector3.zero); any = true; }
            }
            return true;
        }

        internal static Transform MakeAttach(Transform seat)
        {
            // Parented without keeping world position, with an identity local rotation, so the
            // sitter lands straight below the seat origin along its local Y.
            var go = new GameObject(AttachName);
            go.transform.SetParent(seat, false);
            go.transform.localPosition = new Vector3(0f, -Offset, 0f);
            go.transform.localRotation = Quaternion.identity;
            return go.transform;
        }

        internal static void ApplyLive()
        {
            int n = 0;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded prefabs, so seats
                // spawned later inherit the new height too.
                foreach (var ch in Resources.FindObjectsOfTypeAll<Chair>())
                {
                    if (ch == null || ch.m_attachPoint == null || ch.m_attachPoint.name != AttachName) continue;
                    ch.m_attachPoint.localPosition = new Vector3(0f, -Offset, 0f);
                    n++;
                }
                Plugin.Note("seat height: " + n + " seat(s) now " + F(Offset) + " m below the seat surface.");
            }
            catch (Exception e) { Plugin.Warn("seat height update failed: " + e.Message); }
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator in the log.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
