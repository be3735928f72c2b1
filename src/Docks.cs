/*
 * Turns off no-roof wear on dock pieces and adds a console report of nearby wear state. Docks are
 * pieces whose name starts with "vd_". Apply clears the wear flag on a piece's WearNTear and
 * records the name in Proofed. Report lists every WearNTear within 20 m of the local player and
 * reads private members by reflection. A Harmony postfix on Terminal.InitTerminal registers the
 * vrh_docks command that prints Report's lines. Bind should run before Apply, since Apply treats
 * an unbound setting as enabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    // Dock pieces (vd_*) can be made weatherproof: their no-roof (rain) wear is switched off.
    internal static class Docks
    {
        /// <summary>
        /// Null until Bind runs; both Apply and Report then treat the setting as on.
        /// </summary>
        internal static ConfigEntry<bool> Weatherproof;

        internal static void Bind(ConfigFile cfg)
        {
            Weatherproof = cfg.Bind("Docks", "Weatherproof", true,
                "Dock pieces (vd_*) take no wear from rain or standing in water. Support, damage and repair are unchanged. Restart to apply.");
        }

        internal static bool IsDock(string pieceName)
        {
            // Ordinal prefix test, so it is case-sensitive: "vd_floor" matches, "VD_floor" does
            // not, and null gives false.
            return pieceName != null && pieceName.StartsWith("vd_", StringComparison.Ordinal);
        }

        // Names of the dock prefabs that were made weatherproof.
        internal static readonly HashSet<string> Proofed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Does nothing for null wear components, non-dock names, or when the bound setting is
        /// false. Proofed is a set, so applying the same prefab twice still counts it once in the
        /// report.
        /// </summary>
        internal static void Apply(string pieceName, WearNTear wnt)
        {
            if (wnt == null || !IsDock(pieceName)) return;
            if (Weatherproof != null && !Weatherproof.Value) return;
            wnt.m_noRoofWear = false;
            Proofed.Add(pieceName);
        }

        // vrh_docks [nameFilter] -- wear state of pieces within 20 m: health, the no-roof wear flag, the wet verdict,
        // underwater and roof. Only pieces whose name contains the filter (case-insensitive); all pieces without one.
        private static readonly MethodInfo s_isWet = AccessTools.Method(typeof(WearNTear), "IsWet");
        /// <summary>
        /// Private members looked up once by name; any that resolve to null make Report print false
        /// for that column instead of throwing.
        /// </summary>
        private static readonly MethodInfo s_under = AccessTools.Method(typeof(WearNTear), "IsUnderWater");
        private static readonly FieldInfo s_roof = AccessTools.Field(typeof(WearNTear), "m_haveRoof");

        /// <summary>
        /// Builds the report as separate lines: a header, then rows for matching pieces sorted
        /// nearest first, capped at 25, or a note when none are in range. With no local player it
        /// returns only an error line.
        /// </summary>
        private static List<string> Report(string filter)
        {
            var lines = new List<string>();
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                lines.Add("vrh_docks: no local player.");
                return lines;
            }
            lines.Add("vrh_docks: Weatherproof=" + (Weatherproof == null || Weatherproof.Value) +
                      ", dock prefabs proofed=" + Proofed.Count + ", raining/wet weather=" + EnvMan.IsWet());
            var rows = new List<KeyValuePair<float, string>>();
            foreach (WearNTear w in WearNTear.GetAllInstances())
            {
                if (w == null) continue;
                float d = Vector3.Distance(w.transform.position, p.transform.position);
                if (d > 20f) continue;
                string nm = w.gameObject.name;
                // Cuts from "(Clone)" onward, so "vd_floor(Clone)" shows and filters as
                // "vd_floor".
                int cl = nm.IndexOf("(Clone)", StringComparison.Ordinal);
                if (cl >= 0) nm = nm.Substring(0, cl);
                // The filter is a case-insensitive substring test; a null or empty filter keeps
                // every piece.
                if (!string.IsNullOrEmpty(filter) && nm.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool wet = s_isWet != null && (bool)s_isWet.Invoke(w, null);
                bool under = s_under != null && (bool)s_under.Invoke(w, null);
                bool roof = s_roof != null && (bool)s_roof.GetValue(w);
                rows.Add(new KeyValuePair<float, string>(d, string.Format(CultureInfo.InvariantCulture,
                    "{0,-26} {1,5:0.0} m  health {2,5:0.0}%  rainWaterWear={3}  wet={4} underwater={5} roof={6}",
                    nm, d, w.GetHealthPercentage() * 100f, w.m_noRoofWear ? "ON" : "off", wet, under, roof)));
            }
            rows.Sort((a, b) => a.Key.CompareTo(b.Key)); // nearest first
            int shown = 0;
            foreach (KeyValuePair<float, string> r in rows)
            {
                // Post-increment caps output at 25 rows: with 30 rows, rows 1–25 print, then the
                // 26th pass sees 25 >= 25, adds "… 5 more" and stops.
                if (shown++ >= 25) { lines.Add("… " + (rows.Count - 25) + " more (add a name filter: vrh_docks vd_)"); break; }
                lines.Add(r.Value);
            }
            if (rows.Count == 0) lines.Add("no pieces within 20 m.");
            return lines;
        }

        internal static class Register
        {
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vrh_docks",
                        "Roundhouse: wear report for pieces within 20 m (health %, rain/water wear, wet, underwater, roof)",
                        args =>
                        {
                            try
                            {
                                // args[1], if given, is the name filter; each report line goes to
                                // the console separately.
                                foreach (string line in Report(args.Length > 1 ? args[1] : null)) args.Context.AddString(line);
                            }
                            catch (Exception e) { args.Context.AddString("vrh_docks failed: " + e.Message); }
                        });
                }
                catch (Exception e) { Plugin.Warn("vrh_docks not registered: " + e.Message); }
            }
        }
    }
}
