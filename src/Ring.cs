/*
 * Makes round build pieces snap onto the circle of an already placed round piece of the same
 * radius. Register records each qualifying piece's circle, keyed by prefab name. The
 * placement-ghost postfix then looks up the ghost and nearby placed pieces in that table, tries
 * three positions around each neighbour's circle, and moves and turns the ghost to the nearest
 * candidate within one metre. The AutoAngle setting and the alternate-place button switch this
 * off.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    internal static class Ring
    {
        internal static ConfigEntry<bool> AutoAngle;

        internal static void Bind(ConfigFile c)
        {
            AutoAngle = c.Bind("Build menu", "AutoAngleRoundPieces", true,
                "Round pieces placed next to (or on top of) a placed round piece of the same radius are " +
                "turned and moved onto its circle automatically. Hold Left Shift to place freely.");
        }

        /// <summary>
        /// Returns "" and registers nothing unless the meta has a 3-value centre, a positive radius
        /// and a positive angle. The centre must also lie on the local z axis at radius distance,
        /// within 1 cm. For example, radius 4 with centre (0,0,-4) registers Side = -1 and returns
        /// ", auto-angle 22.5 deg on r 4" when the angle is 22.5.
        /// </summary>
        internal static string Register(GameObject piece, Meta meta)
        {
            if (meta.circle_center == null || meta.circle_center.Length < 3 || meta.radius_m <= 0f || meta.angle_degrees <= 0f) return "";
            Vector3 c = Obj.Pos(meta.circle_center[0], meta.circle_center[1], meta.circle_center[2]);
            // Only pieces whose circle centre lies at (0,0,+/-r) from their origin are handled.
            if (Mathf.Abs(c.x) > 0.01f || Mathf.Abs(c.y) > 0.01f || Mathf.Abs(Mathf.Abs(c.z) - meta.radius_m) > 0.01f) return "";
            s_info[piece.name] = new Info { Centre = c, Radius = meta.radius_m, Angle = meta.angle_degrees, Side = Mathf.Sign(c.z) };
            return ", auto-angle " + meta.angle_degrees.ToString("0.#") + " deg on r " + meta.radius_m.ToString("0.#");
        }

        /// <summary>
        /// Cuts the name at "(Clone)" and trims it, so a placed instance named "X(Clone)" finds the
        /// entry registered as "X".
        /// </summary>
        private static string Canon(string n) { int i = n.IndexOf("(Clone)", StringComparison.Ordinal); return (i >= 0 ? n.Substring(0, i) : n).Trim(); }
        private static readonly Dictionary<string, Info> s_info = new Dictionary<string, Info>(StringComparer.Ordinal);
        /// <summary>
        /// Reused on every call so the neighbour search does not allocate a new list each frame.
        /// </summary>
        private static readonly List<Piece> s_near = new List<Piece>();
        private sealed class Info { internal Vector3 Centre; internal float Radius, Angle, Side; }

        // Moves and turns the placement ghost onto the circle of a nearby placed round piece of the
        // same radius, when one of the candidate positions lies within a metre of the ghost.
        internal static class GhostPatch
        {
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            [HarmonyPostfix]
            [HarmonyAfter(new string[] { "fentetor.draravo.statueworkshop" })]
            private static void Postfix(Player __instance, GameObject ___m_placementGhost)
            {
                try
                {
                    // Leaves the ghost untouched when the setting is off, no round pieces are
                    // registered, there is no active ghost, the player is not local, or an
                    // alternate-place button is held.
                    if (AutoAngle != null && !AutoAngle.Value || s_info.Count == 0 || ___m_placementGhost == null
                        || !___m_placementGhost.activeSelf || __instance != Player.m_localPlayer
                        || ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace")) return;
                    if (!s_info.TryGetValue(Canon(___m_placementGhost.name), out Info ghost)) return;
                    Transform t = ___m_placementGhost.transform;
                    Vector3 origin = t.position;
                    s_near.Clear();
                    Piece.GetAllPiecesInRadius(origin, ghost.Radius + 2f, s_near);
                    // best starts at 1, so only a candidate less than one metre (horizontally)
                    // from the ghost is accepted, and the nearest candidate across all neighbours
                    // wins.
                    float best = 1f; Vector3 pos = default; Quaternion rot = default; bool found = false;
                    foreach (Piece nearby in s_near)
                    {
                        // Neighbours must be registered round pieces within 1 cm of the ghost's
                        // radius and have a valid ZNetView, which skips the ghost itself and
                        // anything not placed in the world.
                        if (nearby == null || nearby.gameObject == ___m_placementGhost || !s_info.TryGetValue(Canon(nearby.gameObject.name), out Info b) || Mathf.Abs(b.Radius - ghost.Radius) > 0.01f) continue;
                        ZNetView nv = nearby.GetComponent<ZNetView>();
                        if (nv == null || !nv.IsValid()) continue;
                        Transform rt = nearby.transform; Vector3 ctr = rt.TransformPoint(b.Centre); Vector3 f = rt.position - ctr; f.y = 0f;
                        // f is the flat vector from the neighbour's circle centre to its origin.
                        // Under 0.1 m there is no usable bearing, so that neighbour is skipped.
                        if (f.sqrMagnitude < 0.01f) continue;
                        // The bearing is measured from +z toward +x. The step is the mean of both
                        // pieces' arc angles, so two 30-degree pieces give candidates at the
                        // neighbour's bearing and 30 degrees either side of it. k = 0 is the
                        // neighbour's own slot, for stacking on top.
                        float bearing = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, step = (b.Angle + ghost.Angle) * 0.5f;
                        for (int k = -1; k <= 1; k++)
                        {
                            float a = (bearing + k * step) * Mathf.Deg2Rad; Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                            // Each candidate sits on the circle at the ghost's current height, so
                            // only its horizontal position changes.
                            Vector3 p = new Vector3(ctr.x, origin.y, ctr.z) + dir * ghost.Radius; Vector3 d = p - origin; d.y = 0f; float dist = d.magnitude;
                            // Facing -Side times dir puts the circle centre back at (0,0,Side*r)
                            // in the ghost's local space, matching how the piece was registered.
                            if (dist < best) { best = dist; pos = p; rot = Quaternion.LookRotation(-ghost.Side * dir, Vector3.up); found = true; }
                        }
                    }
                    if (!found) return; t.position = pos; t.rotation = rot;
                }
                catch { } // placement fallback is ordinary Valheim placement
            }
        }
    }
}
