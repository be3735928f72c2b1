/*
 * Adds a vrh_ships console command that finds every networked prefab with a Ship component and
 * writes one JSON file describing each ship. Run first builds two lookups: Jotunn-registered
 * prefab name to source key, and piece name to the items whose build menus list it. It then sorts
 * the ships by name and passes each one, with its lookups, to ShipJson. ShipJson returns one JSON
 * object and gives back a one-line text summary through its out parameter. Path turns a child
 * transform into a slash-separated chain of names under the prefab root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    /// <summary>
    /// vrh_ships: write a measurement sheet of every ship prefab in the world -
    /// dimensions, colliders, the float collider box, the attach points the game uses,
    /// and which build tools (if any) carry them.
    /// Units are metres in the ship's own Unity axes: z = length (bow +z on vanilla ships), x =
    /// beam (port/starboard), y = up, origin = where the ship's transform sits.
    /// </summary>
    internal static class Ships
    {
        /// <summary>
        /// Returns lines for the console, while the JSON document goes only to disk. The whole text
        /// is built before File.WriteAllText, so an exception during the scan reaches the command's
        /// catch before any file is created.
        /// </summary>
        private static List<string> Run()
        {
            var res = new List<string>();
            // Without a scene there are no prefabs to scan, so a single message is returned and no
            // file is written.
            if (ZNetScene.instance == null) { res.Add("vrh_ships: load a world first (ZNetScene missing)."); return res; }

            var jotunn = new Dictionary<string, string>();
            // Keyed by the prefab's own name so it can be matched against ship prefab names below.
            // Null prefabs are skipped, and if two entries share a prefab name the later key wins.
            foreach (var kv in Dump.JotunnPieces())
                if (kv.Value != null) jotunn[kv.Value.name] = kv.Key;

            // build-menu owner for every piece, read from the items themselves
            var mounts = new Dictionary<string, List<string>>();
            // Without an ObjectDB this map stays empty, so every ship is reported with no build
            // tools and as not player-buildable.
            if (ObjectDB.instance != null)
                foreach (var item in ObjectDB.instance.m_items)
                {
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    var pt = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                    if (pt == null || pt.m_pieces == null) continue;
                    foreach (var p in pt.m_pieces)
                    {
                        if (p == null) continue;
                        List<string> tools;
                        // The chained assignment creates and stores the list in one step, so later
                        // items naming the same piece append to it.
                        if (!mounts.TryGetValue(p.name, out tools)) mounts[p.name] = tools = new List<string>();
                        // Keeps each tool name once per piece even if a tool's table lists the
                        // piece twice.
                        if (!tools.Contains(item.name)) tools.Add(item.name);
                    }
                }

            var ships = new List<GameObject>();
            foreach (var pr in ZNetScene.instance.m_prefabs)
                if (pr != null && pr.GetComponent<Ship>() != null) ships.Add(pr);
            // Ordinal comparison gives a culture-independent order, so the ships are listed in the
            // same sequence whatever the machine's locale.
            ships.Sort(delegate(GameObject a, GameObject b) { return string.CompareOrdinal(a.name, b.name); });

            // The JSON is assembled by hand. The header fields open the object, and the ships
            // array is closed by the append after the loop.
            var sb = new StringBuilder("{\"tool\":" + Dump.Q("TelneRex 0.5.19 vrh_ships") +
                ",\"utc\":" + Dump.Q(DateTime.UtcNow.ToString("o")) +
                ",\"units\":\"metres, prefab-local Unity axes: x = beam (port/starboard), y = up, z = length (bow +z on vanilla ships), origin = ship transform\",\"ships\":[");
            for (int i = 0; i < ships.Count; i++)
            {
                var go = ships[i];
                if (i > 0) sb.Append(',');
                string src;
                // On a miss TryGetValue writes null into src, so the conditional replaces it with
                // a fixed explanatory string.
                src = jotunn.TryGetValue(go.name, out src) ? src : "(not a Jotunn piece: vanilla or own loader)";
                List<string> tools;
                // tools stays null for ships that no build tool carries; ShipJson treats null and
                // empty the same way.
                mounts.TryGetValue(go.name, out tools);
                string summary;
                sb.Append(ShipJson(go, src, tools, out summary));
                res.Add(summary);
            }
            sb.Append("]}");
            string dir = System.IO.Path.Combine(Paths.ConfigPath, "TelneRex");
            // Creating a folder that already exists is harmless, so this runs on every call.
            Directory.CreateDirectory(dir);
            string file = System.IO.Path.Combine(dir, "ship_dump_" +
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            File.WriteAllText(file, sb.ToString());
            // Inserted at index 0 after the loop so that the count and file path appear above the
            // per-ship summaries.
            res.Insert(0, "vrh_ships: " + ships.Count + " ship prefabs -> " + file);
            return res;
        }

        /// <summary>
        /// Fields are appended in a fixed order. station and cost need a Piece, and float_collider,
        /// visual_bounds and collider_bounds appear only when a matching box was found.
        /// </summary>
        private static string ShipJson(GameObject go, string src, List<string> tools, out string summary)
        {
            var root = go.transform;
            var ship = go.GetComponent<Ship>();
            var piece = go.GetComponent<Piece>();
            var sb = new StringBuilder("{\"prefab\":" + Dump.Q(go.name));
            sb.Append(",\"display_name\":").Append(Dump.Q(piece != null ? Dump.Loc(piece.m_name) : ""));
            sb.Append(",\"source\":").Append(Dump.Q(src));
            // every build tool whose menu carries the piece
            sb.Append(",\"build_tools\":[");
            if (tools != null)
                for (int i = 0; i < tools.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Dump.Q(tools[i])); }
            // A ship counts as player-buildable only when at least one tool lists it and its Piece
            // component exists and is enabled.
            sb.Append("],\"player_buildable\":").Append(
                tools != null && tools.Count > 0 && piece != null && piece.enabled ? "true" : "false");
            if (piece != null)
            {
                sb.Append(",\"station\":").Append(Dump.Q(piece.m_craftingStation != null ? piece.m_craftingStation.m_name : ""));
                sb.Append(",\"cost\":[");
                bool first = true;
                // A null resources array becomes an empty one, giving an empty cost list. Entries
                // with no item are dropped, and the first flag puts commas only between written
                // entries.
                foreach (var r in piece.m_resources ?? new Piece.Requirement[0])
                {
                    if (r == null || r.m_resItem == null) continue;
                    if (!first) sb.Append(','); first = false;
                    sb.Append("{\"item\":").Append(Dump.Q(r.m_resItem.name)).Append(",\"amount\":").Append(r.m_amount).Append('}');
                }
                sb.Append(']');
            }
            // the Ship component's own numeric/string tuning fields
            sb.Append(",\"ship_fields\":").Append(Dump.Prims(ship, delegate(string n) { return true; }));

            Bounds? floatBox = null;
            // Read by reflection. If the field is absent or does not hold a BoxCollider, no
            // float_collider key is written and the summary leaves out the float box.
            var floatField = AccessTools.Field(typeof(Ship), "m_floatCollider");
            if (floatField != null)
            {
                var bc = floatField.GetValue(ship) as BoxCollider;
                if (bc != null)
                {
                    // The box is built from the collider's own center and size, then passed
                    // through LocalBox together with the collider's transform and the root.
                    floatBox = Dump.LocalBox(root, bc.transform, new Bounds(bc.center, bc.size));
                    sb.Append(",\"float_collider\":").Append(Dump.B(floatBox.Value));
                }
            }

            Bounds? vis = null;
            // Inactive children are included. Each mesh box is merged into vis through Dump.Enc,
            // with the first one seeding it, so vis stays null when no renderer has a mesh.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetType().Name == "ParticleSystemRenderer") continue;   // particles carry no hull mesh
                var mf = r.GetComponent<MeshFilter>();
                Bounds b;
                // A MeshFilter's shared mesh is used first; a skinned renderer's mesh is tried
                // only when there is no filter mesh.
                if (mf != null && mf.sharedMesh != null) b = Dump.LocalBox(root, mf.transform, mf.sharedMesh.bounds);
                else
                {
                    var skin = r as SkinnedMeshRenderer;
                    if (skin == null || skin.sharedMesh == null) continue;
                    b = Dump.LocalBox(root, skin.transform, skin.sharedMesh.bounds);
                }
                vis = vis.HasValue ? Dump.Enc(vis.Value, b) : b;
            }
            Bounds? col = null;
            // Holds every non-trigger collider. The sort below orders them by footprint, and only
            // the first 16 are written.
            var small = new List<KeyValuePair<string, Bounds>>();   // path -> box, sorted after
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger) continue;   // triggers are not physical shape
                var b = Dump.LocalBox(root, c.transform, Dump.ColliderBox(c));
                col = col.HasValue ? Dump.Enc(col.Value, b) : b;
                small.Add(new KeyValuePair<string, Bounds>(Path(root, c.transform) + " [" + c.GetType().Name + ", layer " + LayerMask.LayerToName(c.gameObject.layer) + "]", b));
            }
            if (vis.HasValue) sb.Append(",\"visual_bounds\":").Append(Dump.B(vis.Value));
            if (col.HasValue) sb.Append(",\"collider_bounds\":").Append(Dump.B(col.Value));
            small.Sort(delegate(KeyValuePair<string, Bounds> a, KeyValuePair<string, Bounds> b)
                { return (b.Value.size.x * b.Value.size.z).CompareTo(a.Value.size.x * a.Value.size.z); });
            sb.Append(",\"largest_colliders\":[");
            for (int i = 0; i < small.Count && i < 16; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"path\":").Append(Dump.Q(small[i].Key)).Append(",\"bounds\":").Append(Dump.B(small[i].Value)).Append('}');
            }
            sb.Append(']');
            sb.Append(",\"parts\":[");
            bool first2 = true;
            // Any transform whose lower-cased name contains one of these words is considered. It
            // is listed only if its own or its children's MeshFilters give a mesh box, and a
            // nested match such as a sail under a mast appears in both entries.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                var nm = t.name.ToLowerInvariant();
                if (!(nm.Contains("mast") || nm.Contains("sail") || nm.Contains("rudder") ||
                      nm.Contains("oar") || nm.Contains("ladder") || nm.Contains("outrigger") ||
                      nm.Contains("shield") || nm.Contains("dragon") || nm.Contains("head"))) continue;
                Bounds? pb = null;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    var b = Dump.LocalBox(root, mf.transform, mf.sharedMesh.bounds);
                    pb = pb.HasValue ? Dump.Enc(pb.Value, b) : b;
                }
                if (!pb.HasValue) continue;
                if (!first2) sb.Append(',');
                first2 = false;
                // activeSelf reports the transform's own flag, not whether an inactive parent
                // hides it.
                sb.Append("{\"path\":").Append(Dump.Q(Path(root, t))).Append(",\"active\":")
                  .Append(t.gameObject.activeSelf ? "true" : "false").Append(",\"bounds\":").Append(Dump.B(pb.Value)).Append('}');
            }
            sb.Append(']');
            // attach points the game itself reads
            sb.Append(",\"attach_points\":[");
            bool first3 = true;
            // Chair and ShipControlls expose their attach point directly. Ladder is matched by
            // type name and its m_targetPos is read by reflection, falling back to the ladder's
            // own transform. Positions go through InverseTransformPoint to land in the root's
            // local space.
            foreach (var comp in go.GetComponentsInChildren<Component>(true))
            {
                // Unity returns null entries for components whose script is missing, so these are
                // skipped.
                if (comp == null) continue;
                Transform at = null;
                if (comp is Chair) at = ((Chair)comp).m_attachPoint;
                else if (comp is ShipControlls) at = ((ShipControlls)comp).m_attachPoint;
                else if (comp.GetType().Name == "Ladder")
                {
                    var f = AccessTools.Field(comp.GetType(), "m_targetPos");
                    at = f != null ? f.GetValue(comp) as Transform : null;
                    if (at == null) at = comp.transform;
                }
                if (at == null) continue;
                if (!first3) sb.Append(',');
                first3 = false;
                sb.Append("{\"type\":").Append(Dump.Q(comp.GetType().Name))
                  .Append(",\"path\":").Append(Dump.Q(Path(root, at)))
                  .Append(",\"pos\":").Append(Dump.V(root.InverseTransformPoint(at.position))).Append('}');
            }
            sb.Append(']');
            // The SortedSet removes duplicates and orders the type names. Transforms, mesh
            // filters, renderers and colliders are left out.
            var kinds = new SortedSet<string>();
            foreach (var comp in go.GetComponentsInChildren<Component>(true))
                if (comp != null && !(comp is Transform) && !(comp is MeshFilter) && !(comp is Renderer) && !(comp is Collider)) kinds.Add(comp.GetType().Name);
            sb.Append(",\"components\":[");
            bool first4 = true;
            foreach (var k in kinds) { if (!first4) sb.Append(','); first4 = false; sb.Append(Dump.Q(k)); }
            sb.Append("]}");
            // Uses z as length, x as width and y as height. The collider part gives only length
            // and width, and each optional part is dropped when its box is missing.
            summary = go.name + " (" + (piece != null ? Dump.Loc(piece.m_name) : "?") + ", " +
                      (tools != null && tools.Count > 0 ? "build: " + string.Join("/", tools.ToArray()) : "not buildable") + "): " +
                      (vis.HasValue ? "visual L " + Dump.N(vis.Value.size.z) + " x W " + Dump.N(vis.Value.size.x) + " x H " + Dump.N(vis.Value.size.y) : "no mesh") +
                      (col.HasValue ? "; collider L " + Dump.N(col.Value.size.z) + " x W " + Dump.N(col.Value.size.x) : "") +
                      (floatBox.HasValue ? "; float box y " + Dump.N(floatBox.Value.min.y) + ".." + Dump.N(floatBox.Value.max.y) : "") +
                      "; " + src;
            return sb.ToString();
        }

        /// <summary>
        /// Walks up from t until it reaches root, prepending each name, so the root's own name is
        /// never included and t equal to root yields (root).
        /// </summary>
        private static string Path(Transform root, Transform t)
        {
            var bits = new List<string>();
            for (var c = t; c != null && c != root; c = c.parent) bits.Insert(0, c.name);
            return bits.Count == 0 ? "(root)" : string.Join("/", bits.ToArray());
        }

        internal static class Register
        {
            /// <summary>
            /// Runs after Terminal.InitTerminal, so the command is created each time the terminal
            /// initialises.
            /// </summary>
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    // The constructed command object is not stored anywhere here.
                    new Terminal.ConsoleCommand("vrh_ships", "Roundhouse: write a measurement sheet of every ship prefab (dock fit matrix)",
                        delegate(Terminal.ConsoleEventArgs args)
                        {
                            // Errors during the scan are shown in the console instead of leaving
                            // the delegate. The outer catch covers only the construction of the
                            // command.
                            try { foreach (var s in Ships.Run()) args.Context.AddString(s); }
                            catch (Exception e) { args.Context.AddString("vrh_ships failed: " + e.Message); }
                        });
                }
                catch (Exception e) { Plugin.Warn("vrh_ships not registered: " + e.Message); }
            }
        }
    }
}
