/*
 * Implements the vrh_dump console command, which writes a JSON reference of Valheim build pieces
 * to a file under the BepInEx config folder. Run chooses the pieces: JotunnPieces finds Jotunn
 * custom pieces by reflection and tags each with its mod GUID, and the game's prefab list is the
 * fallback for a prefab-name prefix. PieceJson builds one object per prefab from its Piece,
 * WearNTear, turret, collider, mesh, LOD and snap-point data. Prims, the bounds helpers and the
 * formatters Q, N, V and B do the serialising, and a Harmony postfix on terminal initialisation
 * registers the command.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    // Source reference for dependent mods (#27). There is no shared schema for turret ranges, pixie
    // trigger radii or snap points, so every dependent re-derives them from assets - slowly and
    // usually wrong on the first attempt. `vrh_dump` writes the relevant facts for any loaded
    // piece, including another mod's Jotunn custom pieces, in metres with the piece origin as
    // (0,0,0), as JSON another mod can read without a dependency on this one.
    internal static class Dump
    {
        /// <summary>
        /// Returns (mod GUID, prefab) pairs for every Jotunn CustomPiece it can reach, or an empty
        /// list when Jotunn's PieceManager type or its Instance is absent. Everything goes through
        /// reflection by name, so Jotunn is never a compile-time dependency. The GUID is "?" when a
        /// piece has no SourceMod or no GUID, and pieces without a PiecePrefab are dropped.
        /// </summary>
        internal static List<KeyValuePair<string, GameObject>> JotunnPieces()
        {
            var list = new List<KeyValuePair<string, GameObject>>();
            Type pm = AccessTools.TypeByName("Jotunn.Managers.PieceManager");
            if (pm == null) return list;
            object inst = AccessTools.Property(pm, "Instance")?.GetValue(null, null);
            if (inst == null) return list;
            foreach (FieldInfo f in AccessTools.GetDeclaredFields(pm))
            {
                // Static fields are read with a null target and instance fields from the
                // singleton, so both kinds of collection on the manager are searched.
                object v = f.GetValue(f.IsStatic ? null : inst);
                IEnumerable seq = v as IEnumerable;
                // A dictionary is searched through its values. A string is itself an IEnumerable
                // of chars, so strings are skipped instead of being walked.
                if (v is IDictionary d) seq = d.Values;
                if (seq == null || v is string) continue;
                foreach (object cp in seq)
                {
                    // The match is on the exact runtime type name, so a subclass of CustomPiece
                    // with a different name is not collected.
                    if (cp == null || cp.GetType().Name != "CustomPiece") continue;
                    object mod = AccessTools.Property(cp.GetType(), "SourceMod")?.GetValue(cp, null);
                    string guid = mod != null
                        ? AccessTools.Property(mod.GetType(), "GUID")?.GetValue(mod, null) as string ?? "?"
                        : "?";
                    var go = AccessTools.Property(cp.GetType(), "PiecePrefab")?.GetValue(cp, null) as GameObject;
                    if (go != null) list.Add(new KeyValuePair<string, GameObject>(guid, go));
                }
                // Only the first field that yields at least one piece contributes. A field holding
                // an empty collection does not stop the search, but once one collection has
                // produced pieces, the later fields are not read.
                if (list.Count > 0) { break; } // found the real registry
            }
            return list;
        }

        /// <summary>
        /// Handles one command argument. "mods" returns a per-GUID summary and writes nothing. Any
        /// other argument resolves to prefabs, writes one JSON file and returns its path, or
        /// returns a hint when nothing matches.
        /// </summary>
        private static string Run(string arg)
        {
            var custom = JotunnPieces();
            if (arg == "mods")
            {
                var counts = new SortedDictionary<string, int>();
                // Counts pieces per GUID. For example, two pieces from mod A and one from mod B
                // produce "A (2)  B (1)  ", in the sorted key order.
                foreach (var kv in custom) { int c; counts.TryGetValue(kv.Key, out c); counts[kv.Key] = c + 1; }
                var sb = new StringBuilder("vrh_dump: Jotunn pieces by mod: ");
                foreach (var kv in counts) sb.Append(kv.Key).Append(" (").Append(kv.Value).Append(")  ");
                return counts.Count == 0 ? "vrh_dump: no Jotunn pieces found (try a prefab prefix)." : sb.ToString();
            }

            // Resolve to one or more prefabs: a mod GUID, or a prefab name (custom, else vanilla).
            var matched = new List<GameObject>();
            // A GUID matches case-insensitively and as a whole string. The prefab-prefix search
            // runs only when no GUID matched and the scene's prefab table exists, so before a
            // world is loaded only GUIDs can match.
            foreach (var kv in custom)
                if (string.Equals(kv.Key, arg, StringComparison.OrdinalIgnoreCase)) matched.Add(kv.Value);
            if (matched.Count == 0 && ZNetScene.instance != null)
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null || !go.name.StartsWith(arg, StringComparison.OrdinalIgnoreCase)) continue;
                    // Prefixes match only prefabs carrying a Piece, so items and creatures sharing
                    // a name prefix stay out of the dump.
                    if (go.GetComponent<Piece>() != null) matched.Add(go);
                }
            if (matched.Count == 0) return "vrh_dump: nothing matches '" + arg + "'. Try `vrh_dump mods`.";
            // Ordinal name order keeps the pieces in the file in the same order from run to run.
            matched.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

            var json = new StringBuilder("{\"source\":" + Q(arg) + ",\"tool\":" + Q("TelneRex "
                + "0.5.19" + " vrh_dump") + ",\"utc\":"
                + Q(DateTime.UtcNow.ToString("o"))
                + ",\"units\":\"metres, Unity axes (x right, y up, z forward), relative to the piece origin\",\"pieces\":[");
            for (int i = 0; i < matched.Count; i++) { if (i > 0) json.Append(','); json.Append(PieceJson(matched[i])); }
            json.Append("]}");

            string dir = Path.Combine(Paths.ConfigPath, "TelneRex");
            Directory.CreateDirectory(dir);
            // Builds the file-name part from the argument: dots become dashes, the result is cut
            // to 40 chars, and invalid file-name chars become '_'. For example, "a.b.c" gives
            // "a-b-c".
            string slug = new string(arg.Replace('.', '-').ToCharArray(), 0, Math.Min(arg.Length, 40));
            foreach (char c in Path.GetInvalidFileNameChars()) slug = slug.Replace(c, '_');
            // The UTC timestamp has one-second resolution, so two dumps of the same argument
            // within one second write to the same path.
            string path = Path.Combine(dir, "piece_dump_" + slug + "_" + DateTime.UtcNow
                .ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            File.WriteAllText(path, json.ToString());
            return "vrh_dump: " + matched.Count + " pieces -> " + path;
        }

        /// <summary>
        /// Serialises one prefab. Every position and box is given in the root's local space,
        /// matching the "units" note in the file header. Sections whose component is missing are
        /// left out, but the triangle, material, LOD and snap-point fields are always written.
        /// </summary>
        private static string PieceJson(GameObject go)
        {
            Piece p = go.GetComponent<Piece>();
            Transform root = go.transform;
            var sb = new StringBuilder("{");
            sb.Append("\"prefab\":").Append(Q(go.name));

            if (p != null)
            {
                sb.Append(",\"name\":").Append(Q(Loc(p.m_name))).Append(",\"description\":").Append(Q(Loc(p.m_description)));
                sb.Append(",\"category\":").Append(Q(p.m_category.ToString()));
                // m_usage is read by name and left out when the field does not exist or holds
                // null.
                object usage = AccessTools.Field(typeof(Piece), "m_usage")?.GetValue(p);
                if (usage != null) sb.Append(",\"usage\":").Append(Q(usage.ToString()));
                sb.Append(",\"station\":").Append(Q(p.m_craftingStation != null ? p.m_craftingStation.m_name : ""));
                sb.Append(",\"comfort\":").Append(p.m_comfort).Append(",\"ground_only\":").Append(p.m_groundOnly ? "true" : "false");
                sb.Append(",\"cost\":[");
                bool c0 = true;
                // A null resource array counts as empty. Requirements without an item are skipped,
                // and c0 keeps the commas correct when leading entries are skipped.
                foreach (var rr in p.m_resources ?? new Piece.Requirement[0])
                {
                    if (rr == null || rr.m_resItem == null) continue;
                    if (!c0) sb.Append(','); c0 = false;
                    sb.Append("{\"item\":").Append(Q(rr.m_resItem.name))
                      .Append(",\"amount\":").Append(rr.m_amount)
                      .Append(",\"recover\":").Append(rr.m_recover ? "true" : "false").Append('}');
                }
                sb.Append(']');
            }

            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                sb.Append(",\"health\":").Append(N(wnt.m_health)).Append(",\"material\":").Append(Q(wnt.m_materialType.ToString()));
            }
            if (wnt != null)
            {
                sb.Append(",\"wear\":").Append(Prims(wnt, n => n == "m_supports" || n == "m_noSupportWear" || n == "m_noRoofWear"
                    || n == "m_ashDamageImmune" || n.StartsWith("m_damages")));
            }
            if (p != null)
            {
                sb.Append(",\"placement\":").Append(Prims(p, n => n.StartsWith("m_notOn") || n.StartsWith("m_only")
                    || n == "m_inCeilingOnly" || n == "m_noClipping" || n == "m_groundPiece" || n == "m_groundOnly"
                    || n == "m_cultivatedGroundOnly" || n == "m_allowAltGroundPlacement" || n == "m_clipGround"
                    || n == "m_clipEverything" || n == "m_noInWater" || n == "m_waterPiece" || n == "m_spaceRequirement"
                    || n == "m_vegetationGroundOnly"));
            }

            // Only the first component anywhere in the hierarchy, inactive ones included, whose
            // type is named Turret is dumped, with all of its qualifying fields.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "Turret")
                {
                    sb.Append(",\"turret\":").Append(Prims(c, n => true));
                    break;
                }

            // The set removes duplicate type names and sorts them. Transforms, mesh filters, mesh
            // renderers and every Collider subclass are left out as noise.
            var comps = new SortedSet<string>();
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer) && !(c is Collider))
                    comps.Add(c.GetType().Name);
            sb.Append(",\"components\":[");
            bool first = true;
            foreach (string n in comps) { if (!first) sb.Append(','); first = false; sb.Append(Q(n)); }
            sb.Append(']');

            // Bounds in the root's local space; trigger colliders are left out of the collider bounds.
            Bounds? visual = null, coll = null;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger) { Bounds b = LocalBox(root, c.transform, ColliderBox(c)); coll = coll.HasValue ? Enc(coll.Value, b) : b; }
            int tris = 0, mats = 0;
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Renderer r = mf.GetComponent<Renderer>();
                if (r == null) continue;
                // Only meshes outside any LODGroup, or in LOD0 of their group, add to the triangle
                // and material counts, but meshes from every LOD level widen the visual bounds. A
                // mesh needs a renderer on the same object to count at all.
                if (mf.GetComponentInParent<LODGroup>() == null || IsLod0(mf.transform)) { tris += Tris(mf.sharedMesh); mats += r.sharedMaterials.Length; }
                Bounds b = LocalBox(root, mf.transform, mf.sharedMesh.bounds);
                visual = visual.HasValue ? Enc(visual.Value, b) : b;
            }
            if (visual.HasValue) sb.Append(",\"visual_bounds\":").Append(B(visual.Value));
            if (coll.HasValue) sb.Append(",\"collider_bounds\":").Append(B(coll.Value));
            sb.Append(",\"triangles_lod0\":").Append(tris).Append(",\"materials\":").Append(mats);
            // Gives the lodCount of the first LODGroup found in the hierarchy, or 0 when there is
            // none.
            sb.Append(",\"lod_levels\":").Append(go.GetComponentInChildren<LODGroup>(true) != null
                ? go.GetComponentInChildren<LODGroup>(true).lodCount : 0);

            sb.Append(",\"snap_points\":[");
            bool snapFirst = true;
            // Snap points are the child transforms tagged "snappoint"; the root itself is excluded
            // even if tagged. Positions go through InverseTransformPoint, so they are in the same
            // local space as the bounds.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == root || !t.CompareTag("snappoint")) continue;
                if (!snapFirst) sb.Append(','); snapFirst = false;
                Vector3 lp = root.InverseTransformPoint(t.position);
                sb.Append("{\"name\":").Append(Q(t.name)).Append(",\"pos\":").Append(V(lp)).Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Serialises the m_-prefixed bool, int, float, enum and string fields of o whose names
        /// pass keep, as one JSON object. Floats go through N and ints are written raw. Enums and
        /// strings are quoted, and a null string becomes "". A field whose read throws is skipped.
        /// </summary>
        internal static string Prims(object o, Func<string, bool> keep)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            // Walks from the runtime type up through its bases and stops before MonoBehaviour.
            // DeclaredOnly lists each field once, at the level that declares it.
            for (Type t = o.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    Type ft = f.FieldType;
                    if (!(ft == typeof(bool) || ft == typeof(int) || ft == typeof(float) || ft.IsEnum || ft == typeof(string))) continue;
                    if (!f.Name.StartsWith("m_") || !keep(f.Name)) continue;
                    object v;
                    try { v = f.GetValue(o); } catch { continue; }
                    if (!first) sb.Append(','); first = false;
                    sb.Append(Q(f.Name)).Append(':');
                    if (v is bool) sb.Append((bool)v ? "true" : "false");
                    else if (v is float) sb.Append(N((float)v));
                    else if (v is int) sb.Append((int)v);
                    else sb.Append(Q(v == null ? "" : v.ToString()));
                }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// True when t's renderer is listed in LOD0 of the nearest parent LODGroup, or when that
        /// group has no levels. The caller calls it only after checking that such a group exists.
        /// </summary>
        internal static bool IsLod0(Transform t)
        {
            LOD[] lods = t.GetComponentInParent<LODGroup>().GetLODs();
            if (lods.Length == 0) return true;
            foreach (Renderer r in lods[0].renderers)
                if (r != null && r.transform == t) return true;
            return false;
        }

        internal static int Tris(Mesh m)
        {
            try
            {
                int n = 0;
                // Sums index count / 3 over the submeshes. For example, submeshes with 36 and 6
                // indices give 12 + 2 = 14. Any exception yields 0.
                for (int s = 0; s < m.subMeshCount; s++) n += (int)m.GetIndexCount(s) / 3;
                return n;
            }
            catch { return 0; }
        }

        internal static Bounds ColliderBox(Collider c)
        {
            if (c is BoxCollider b) return new Bounds(b.center, b.size);
            if (c is MeshCollider mc && mc.sharedMesh != null) return mc.sharedMesh.bounds;
            if (c is SphereCollider sp) return new Bounds(sp.center, Vector3.one * sp.radius * 2f);
            // A capsule is 2r wide on every axis, and its long axis, chosen by direction, is the
            // larger of height and 2r. For example, r = 0.5, height 3, direction 1 gives size (1,
            // 3, 1).
            if (c is CapsuleCollider cap) { Vector3 s = Vector3.one * cap.radius * 2f; s[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f); return new Bounds(cap.center, s); }
            // Other collider types, or a mesh collider with no mesh, give a zero-size box at the
            // collider's origin, which still pulls the collider bounds out to that point.
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Maps box b from t's space into root's space and returns the axis-aligned box around all
        /// eight transformed corners. For example, a 1 m cube turned 45 degrees about y comes out
        /// about 1.414 m wide in x and z.
        /// </summary>
        internal static Bounds LocalBox(Transform root, Transform t, Bounds b)
        {
            Matrix4x4 m = root.worldToLocalMatrix * t.localToWorldMatrix;
            Bounds r = new Bounds(m.MultiplyPoint3x4(b.min), Vector3.zero);
            for (int i = 0; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z)));
            return r;
        }

        internal static Bounds Enc(Bounds a, Bounds b) { a.Encapsulate(b); return a; }

        internal static string Loc(string s)
        {
            // Localises through the game when Localization exists. Otherwise, or when localisation
            // throws, the raw token is returned, and null becomes "".
            try { return Localization.instance == null ? (s ?? "") : Localization.instance.Localize(s ?? ""); }
            catch { return s ?? ""; }
        }
        internal static string B(Bounds b) { return "{\"min\":" + V(b.min) + ",\"max\":" + V(b.max) + ",\"size\":" + V(b.size) + "}"; }
        internal static string V(Vector3 v) { return "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "]"; }
        /// <summary>
        /// Writes up to three decimals with the invariant culture, so 1.23456 becomes "1.235" and 2
        /// becomes "2".
        /// </summary>
        internal static string N(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }
        internal static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // Register the command when the terminal initialises.
        internal static class Register
        {
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                // The command object is not stored; the code relies on its construction to
                // register it with the terminal.
                new Terminal.ConsoleCommand("vrh_dump",
                    "Roundhouse: write size/snap/cost reference for another mod's pieces (vrh_dump mods | vrh_dump <GUID or prefab prefix>)",
                    delegate(Terminal.ConsoleEventArgs args)
                    {
                        // Args[0] is the command name itself, so running vrh_dump with no argument
                        // means "mods". Errors from Run are printed to the console instead of
                        // escaping the delegate.
                        try { args.Context.AddString(Run(args.Args.Length > 1 ? args.Args[1] : "mods")); }
                        catch (Exception e) { args.Context.AddString("vrh_dump failed: " + e.Message); }
                    });
                }
                catch (Exception e) { Plugin.Warn("vrh_dump not registered: " + e.Message); }
            }
        }
    }
}
