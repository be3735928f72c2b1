/*
 * Diagnostic console command for fires near the player. Run finds every Fireplace within 15 m and
 * writes one line per fire: fuel, wet and blocked state, smoke spawner state, and the nearest hit
 * of an upward cover ray. Private fields are read by reflection, and unreadable values degrade to
 * "?", -1 or 0 instead of failing. A single vrh_hearth call runs once and echoes the report.
 * "vrh_hearth watch [s]" starts the Watch coroutine, which logs Run every 4 s until a shared
 * deadline. s_watching and s_watchUntil let a repeated watch command extend the running watch
 * instead of starting another.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    // Field diagnostics for fires. vrh_hearth [watch [s]] - per fire within 15 m: fuel, wet, blocked, burning, smoke
    // spawner state, and the first hit (collider name, layer, distance) of an upward ray from the fire's cover check point.
    internal static class HearthDiag
    {
        /// <summary>
        /// Looked up once; a null FieldInfo makes Get print "?" or leaves the related value at its
        /// default.
        /// </summary>
        private static readonly FieldInfo F_blocked = AccessTools.Field(typeof(Fireplace), "m_blocked");
        private static readonly FieldInfo F_wet = AccessTools.Field(typeof(Fireplace), "m_wet");
        private static readonly FieldInfo F_mask = AccessTools.Field(typeof(Fireplace), "m_solidRayMask");
        private static readonly FieldInfo F_nview = AccessTools.Field(typeof(Fireplace), "m_nview");
        private static readonly FieldInfo F_lastSpawn = AccessTools.Field(typeof(SmokeSpawner), "m_lastSpawnTime");

        /// <summary>
        /// True while a Watch coroutine runs; it stops the command from starting a second one.
        /// </summary>
        private static bool s_watching;
        /// <summary>
        /// Read on every loop pass, so a later watch command only moves this deadline for the
        /// running coroutine.
        /// </summary>
        private static float s_watchUntil;
        private static float s_watchStart;

        /// <summary>
        /// Logs the first report at once with t=0, then every 4 s. It stops when the deadline
        /// passes or the local player is gone, then clears s_watching so the next watch command
        /// starts a fresh one.
        /// </summary>
        private static System.Collections.IEnumerator Watch()
        {
            s_watching = true;
            s_watchStart = Time.time;
            while (Time.time < s_watchUntil && Player.m_localPlayer != null)
            {
                // Errors in one pass are logged and the loop continues.
                try { Plugin.Note(Run(Time.time - s_watchStart)); }
                catch (Exception e) { Plugin.Warn("vrh_hearth watch: " + e.Message); }
                yield return new WaitForSeconds(4f);
            }
            s_watching = false;
            Plugin.Note("vrh_hearth watch ended.");
        }

        /// <summary>
        /// Builds a multi-line report. t only labels the header with seconds since the watch began.
        /// </summary>
        private static string Run(float t)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "vrh_hearth: load a world first.";
            var sb = new System.Text.StringBuilder("vrh_hearth t=" + t.ToString("0", CultureInfo.InvariantCulture) +
                                                   "s player " + V(p.transform.position));
            int n = 0;
            // Scans all active Fireplace objects on every call, then keeps those within 15 m.
            var all = UnityEngine.Object.FindObjectsOfType<Fireplace>();
            foreach (Fireplace f in all)
            {
                if (f == null) continue;
                float d = Vector3.Distance(f.transform.position, p.transform.position);
                if (d > 15f) continue;
                n++;
                sb.Append("\n  ").Append(f.name.Replace("(Clone)", "")).Append(" @").Append(V(f.transform.position))
                  .Append(" d=").Append(F(d)).Append(" burning=").Append(f.IsBurning());
                float fuel = -1f;
                // Fuel comes from the networked "fuel" value. It stays -1 when the view field is
                // unreadable, the view is invalid or the read throws.
                try { var nv = F_nview != null ? F_nview.GetValue(f) as ZNetView : null; if (nv != null && nv.IsValid()) fuel = nv.GetZDO().GetFloat("fuel", -1f); } catch { }
                sb.Append(" fuel=").Append(F(fuel)).Append("/").Append(F(f.m_maxFuel));
                sb.Append(" wet=").Append(Get(F_wet, f)).Append(" blocked=").Append(Get(F_blocked, f));
                SmokeSpawner sp = f.m_smokeSpawner;
                if (sp != null)
                {
                    int inTest = 0;
                    // Counts colliders inside the smoke spawner's own test sphere and mask; 0 if
                    // the query throws.
                    try { inTest = UnityEngine.Physics.OverlapSphere(sp.transform.position, sp.m_testRadius,
                                                                      sp.m_testMask).Length; } catch { }
                    float lastSpawn = 0f;
                    // If the spawn time cannot be read it stays 0, so sinceSmoke then shows the
                    // full Time.time.
                    try { if (F_lastSpawn != null) lastSpawn = (float)F_lastSpawn.GetValue(sp); } catch { }
                    sb.Append(" smokeBlocked=").Append(sp.IsBlocked()).Append(" smokeInTest=").Append(inTest)
                      .Append(" sinceSmoke=").Append(F(Time.time - lastSpawn)).Append("s")
                      .Append(" smokeAt").Append(V(sp.transform.position));
                }
                else sb.Append(" smoke=none");

                int mask = 0;
                try { if (F_mask != null) mask = (int)F_mask.GetValue(f); } catch { }
                // Falls back to a fixed set of solid layers when the fire's own mask is unreadable
                // or zero, so the ray still tests something.
                if (mask == 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                // The ray starts m_coverCheckOffset above the fire's origin and runs 10 m straight
                // up.
                Vector3 start = f.transform.position + Vector3.up * f.m_coverCheckOffset;
                RaycastHit[] hits = UnityEngine.Physics.RaycastAll(start, Vector3.up, 10f, mask);
                // RaycastAll returns hits in no guaranteed order; sorting by distance makes
                // hits[0] the nearest blocker.
                System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                if (hits.Length == 0) sb.Append(" coverRay=clear");
                else sb.Append(" coverRay=").Append(hits[0].collider.name).Append("[")
                       .Append(LayerMask.LayerToName(hits[0].collider.gameObject.layer)).Append("]@")
                       .Append(F(hits[0].distance)).Append("m (hits ").Append(hits.Length).Append(")");
                // Reports the layer of a child named "rh_cauldron_target" only when the fire has
                // one.
                Transform tg = f.transform.Find("rh_cauldron_target");
                if (tg != null) sb.Append(" potLayer=").Append(LayerMask.LayerToName(tg.gameObject.layer));
                // n counts fires already written, so output stops once 12 fires are listed.
                if (n >= 12) { sb.Append("\n  (first 12 only)"); break; }
            }
            if (n == 0) sb.Append("\n  no fires within 15 m");
            return sb.ToString();
        }

        /// <summary>
        /// Formats a reflected field value invariantly; a missing field or failed read gives "?".
        /// </summary>
        private static string Get(FieldInfo fi, object o)
        { try { return fi == null ? "?" : Convert.ToString(fi.GetValue(o), CultureInfo.InvariantCulture); } catch { return "?"; } }
        private static string F(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")"; }

        internal static class Register
        {
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vrh_hearth",
                        "Roundhouse: fire/smoke/cover state of fires within 15 m (vrh_hearth | vrh_hearth watch [seconds])",
                        args =>
                        {
                            try
                            {
                                // In "watch [seconds]" the default is 300 s. A failed TryParse
                                // sets secs to 0, so "watch abc" clamps to 4 s, and "watch 5000"
                                // clamps to 1800 s.
                                if (args.Length >= 2 && args[1] == "watch")
                                {
                                    float secs = 300f;
                                    if (args.Length >= 3) float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out secs);
                                    secs = Mathf.Clamp(secs, 4f, 1800f);
                                    s_watchUntil = Time.time + secs;
                                    // The coroutine needs the plugin's behaviour to run on. If one
                                    // is already running, only the deadline set above changes.
                                    if (!s_watching && Plugin.Instance != null) Plugin.Instance.StartCoroutine(Watch());
                                    args.Context.AddString("vrh_hearth: logging every 4 s for " + secs.ToString("0", CultureInfo.InvariantCulture) +
                                                           " s (BepInEx log, prefix 'vrh_hearth t=').");
                                    return;
                                }
                                // A single run uses t=0, goes to the log, and is split on newlines
                                // for the console.
                                string report = Run(0f);
                                Plugin.Note(report);
                                foreach (string line in report.Split('\n')) args.Context.AddString(line);
                            }
                            catch (Exception e) { args.Context.AddString("vrh_hearth failed: " + e.Message); }
                        });
                }
                catch (Exception e) { Plugin.Warn("vrh_hearth not registered: " + e.Message); }
            }
        }
    }
}
