/*
 * Implements the vrh_support console command. Run casts a ray from the main camera up to 30 m and
 * takes the nearest building piece that is not part of a player. It then lists the building pieces
 * whose colliders overlap that piece's non-trigger colliders, at most 25. Line formats each
 * piece's support, material limits and health, reading members through reflection and falling back
 * to "?" or an empty part when they cannot be read.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    // vrh_support console command: prints the support and health of the building piece under the
    // crosshair and of the building pieces touching it.
    internal static class Support
    {
        internal static class Register
        {
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vrh_support", "Roundhouse: support/health of the piece you look at and the pieces touching it", args =>
                    {
                        // Each newline in the result becomes its own console line, and errors are
                        // printed rather than thrown.
                        try { foreach (string line in Run().Split('\n')) { args.Context.AddString(line); } }
                        catch (Exception exception) { args.Context.AddString("vrh_support failed: " + exception.Message); }
                    });
                }
                catch (Exception exception)
                {
                    Plugin.Warn("vrh_support not registered: " + exception.Message);
                }
            }
        }

        private static string Run()
        {
            Camera camera = Camera.main;
            if (camera == null || Player.m_localPlayer == null)
            {
                return "vrh_support: load a world first.";
            }
            int mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle");
            RaycastHit[] hits = Physics.RaycastAll(camera.transform.position, camera.transform.forward, 30f, mask);
            // RaycastAll returns hits in no set order, hence the sort by distance.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            WearNTear piece = null;
            foreach (RaycastHit hit in hits)
            {
                // Skips player colliders so that the local player's body, which the ray can cross,
                // is never picked.
                if (hit.collider.GetComponentInParent<Player>() != null)
                {
                    continue;
                }
                piece = hit.collider.GetComponentInParent<WearNTear>();
                if (piece != null) { break; }
            }
            if (piece == null)
            {
                return "vrh_support: no building piece under the crosshair (30 m).";
            }
            StringBuilder output = new StringBuilder("vrh_support: " + Line(piece));
            int shown = 0;
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger) { continue; }
                Bounds bounds = collider.bounds;
                // Grows the world-space box by 0.1 in size (0.05 per side) so that pieces which
                // only touch still overlap.
                bounds.Expand(0.1f);
                // The query uses axis-aligned bounds, so on rotated pieces it can include
                // neighbours slightly beyond the actual collider.
                foreach (Collider other in Physics.OverlapBox(bounds.center, bounds.extents, Quaternion.identity, mask))
                {
                    WearNTear touching = other.GetComponentInParent<WearNTear>();
                    if (touching == null || touching == piece) { continue; }
                    string line = "\n  touching: " + Line(touching);
                    // Skips a piece already listed; the check compares output text, so two pieces
                    // producing identical lines appear once.
                    if (output.ToString().Contains(line))
                    {
                        continue;
                    }
                    output.Append(line);
                    // Stops the whole scan at 25 entries and returns at once with a note.
                    if (++shown >= 25)
                    {
                        output.Append("\n  (first 25 only)");
                        return output.ToString();
                    }
                }
            }
            if (shown == 0)
            {
                output.Append("\n  touching: nothing");
            }
            return output.ToString();
        }

        private static string Line(WearNTear w)
        {
            Piece piece = w.GetComponent<Piece>();
            string name = piece != null ? Localization.instance.Localize(piece.m_name) : w.name;
            // A NaN from Get is shown as "?".
            float support = Get(w, "GetSupport", "m_support");
            float percent = w.GetHealthPercentage();
            string material = "";
            try
            {
                MethodInfo info = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
                // Only a four-parameter overload is used. Reflection copies by-reference arguments
                // back into the array, and the first two values are shown as max and min. Any
                // failure leaves this part empty.
                if (info != null && info.GetParameters().Length == 4)
                {
                    object[] values = { 0f, 0f, 0f, 0f };
                    info.Invoke(w, values);
                    material = " / max " + ((float)values[0]).ToString("0", CultureInfo.InvariantCulture) + " (min " + ((float)values[1]).ToString("0", CultureInfo.InvariantCulture) + ")";
                }
            }
            catch { }
            return name + " [" + w.m_materialType + "] support " + (float.IsNaN(support) ? "?" : support.ToString("0.#", CultureInfo.InvariantCulture))
                + material + ", health " + (percent * 100f).ToString("0", CultureInfo.InvariantCulture) + " % of " + w.m_health.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries a parameterless method first, then a field of the given name, swallowing errors;
        /// NaN means neither produced a number.
        /// </summary>
        private static float Get(object o, string method, string field)
        {
            try
            {
                MethodInfo info = AccessTools.Method(o.GetType(), method);
                if (info != null && info.GetParameters().Length == 0)
                {
                    return Convert.ToSingle(info.Invoke(o, null));
                }
            }
            catch { }
            try
            {
                FieldInfo info = AccessTools.Field(o.GetType(), field);
                if (info != null)
                {
                    return Convert.ToSingle(info.GetValue(o));
                }
            }
            catch { }
            return float.NaN;
        }
    }
}
