/*
 * Turns each subfolder of the pieces folder into a buildable piece prefab by cloning a stock game
 * piece and replacing its looks, colliders, snap points and settings with data from the folder's
 * JSON sidecar and mesh files. BuildAll first resolves the stock templates, chair settings and
 * base materials into static fields, then walks the folders, reads each sidecar, derives a kind,
 * and uses it to choose the template and the default cost before calling Make. Make builds one
 * prefab and calls the helpers for fire placement, hinged leaves, seats, visuals and box poses.
 * RoleMaterial supplies every part's material, preferring a texture bound by the pack and caching
 * what it creates. BuildAll must run before Make, FindStationPrefab or the material helpers,
 * because they all read the templates, database references and materials it stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TelneRex
{
    /// <summary>
    /// Only static state, so templates, materials and caches are shared by every piece built and
    /// last until the next BuildAll.
    /// </summary>
    internal static class Builder
    {
        /// <summary>
        /// Created lazily by Holder and kept inactive; every built prefab is parented under it.
        /// </summary>
        private static GameObject s_holder;
        /// <summary>
        /// Template name to stock piece prefab, refilled by each BuildAll. Beds and chests may hold
        /// the furniture template, and several kinds may hold the wall, beam or base piece, when
        /// their own stock piece is absent.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// The kinds BuildAll accepts without a warning. A kind that is absent here still gets
        /// built, using the default branches of Template and Cost (wall template, 3 Wood).
        /// </summary>
        internal static readonly string[] KnownKinds = { "fort_wall", "fort_tower", "fort_stair", "fort_gate", "fort_door", "fort_bridge", "fort_deck", "wall", "gable", "diagnostic", "base", "floor", "floor_adapter", "step", "roof", "roof_transition", "roof_cap", "smoke_collar", "smoke_cowl", "ridge", "porch_roof", "post", "beam", "railing", "brace", "roof_batten", "railing_gate", "gate", "door", "torch", "firepit", "decor", "decor_stone", "bed", "chest", "furniture", "item_stand" };
        /// <summary>
        /// Base materials taken from the stock wall, stone floor and roof templates. Bound and daub
        /// materials are copied from them.
        /// </summary>
        private static Material s_wood, s_stone, s_thatch;
        /// <summary>
        /// Daub materials keyed by piece folder, so each folder's daub texture is loaded once.
        /// </summary>
        private static readonly Dictionary<string, Material> s_daub = new Dictionary<string, Material>();
        /// <summary>
        /// Set by BuildAll only after both required stock pieces are found. Until then Station and
        /// FindStationPrefab return null.
        /// </summary>
        private static ObjectDB s_db;
        private static ZNetScene s_zs;
        /// <summary>
        /// A stock chair whose settings AddSeats copies. Null means AddSeats uses its built-in
        /// defaults.
        /// </summary>
        private static Chair s_chair;
        /// <summary>
        /// Cleared at the start of each Make and filled by RoleMaterial with the roles that used a
        /// bound texture, for that piece's summary note.
        /// </summary>
        private static string s_boundLog = "";
        /// <summary>
        /// Bound materials keyed by lower-cased role plus texture path, case-insensitively. A
        /// decode failure is stored as null, so the same file is not decoded again.
        /// </summary>
        private static readonly Dictionary<string, Material> s_bound = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The holder is inactive, so clones parented under it are inactive in the hierarchy and
        /// their components do not start running in the scene. DontDestroyOnLoad keeps it across
        /// scene loads.
        /// </summary>
        private static Transform Holder()
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("TelneRex_Prefabs");
                s_holder.SetActive(false); // stays a template, never instantiated in the scene
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            return s_holder.transform;
        }

        /// <summary>
        /// Returns the built prefabs in folder-name order. It returns an empty list when the pieces
        /// folder is missing or the stock wall or base piece is missing, and in those cases
        /// templates and materials are left as they were.
        /// </summary>
        internal static List<GameObject> BuildAll(ObjectDB db, ZNetScene zs)
        {
            var built = new List<GameObject>();
            var dir = Plugin.PiecesDir();
            if (!Directory.Exists(dir))
            {
                Plugin.Warn("no pieces folder at " + dir);
                return built;
            }

            // FirstPiece takes a list of candidate prefab names. These two are required; every
            // other template falls back to one of them when its own candidates are missing.
            var wallPiece = Plugin.FirstPiece(db, zs, "woodwall", "wood_wall_half", "wood_floor");
            var basePiece = Plugin.FirstPiece(db, zs, "stone_wall_1x1", "stone_wall_2x1", "stone_floor_2x2");
            if (wallPiece == null || basePiece == null)
            {
                Plugin.Warn("vanilla base pieces not found (woodwall / stone_wall_1x1).");
                return built;
            }

            // The assignments below depend on their order: beam must be set before torch,
            // item_stand and furniture use it as a fallback, and furniture must be set before the
            // bed and chest fallbacks below.
            s_templates.Clear();
            s_templates["wall"] = wallPiece;
            s_templates["base"] = basePiece;
            s_templates["floor"] = Plugin.FirstPiece(db, zs, "wood_floor", "wood_floor_1x1") ?? wallPiece;
            s_templates["roof26"] = Plugin.FirstPiece(db, zs, "wood_roof", "darkwood_roof") ?? wallPiece;
            s_templates["roof45"] = Plugin.FirstPiece(db, zs, "wood_roof_45", "darkwood_roof_45", "wood_roof") ?? wallPiece;
            s_templates["pole"] = Plugin.FirstPiece(db, zs, "wood_pole2", "wood_pole") ?? wallPiece;
            s_templates["beam"] = Plugin.FirstPiece(db, zs, "wood_beam", "wood_beam_1") ?? wallPiece;
            s_templates["stair"] = Plugin.FirstPiece(db, zs, "stone_stair", "wood_stair") ?? basePiece;
            s_templates["wood_stair"] = Plugin.FirstPiece(db, zs, "wood_stair", "stone_stair") ?? wallPiece;
            // Stored here so that Station can resolve crafting stations later, while each piece is
            // built.
            s_db = db; s_zs = zs;
            s_templates["gate"] = Plugin.FirstPiece(db, zs, "wood_gate", "wood_door") ?? wallPiece;
            s_templates["door"] = Plugin.FirstPiece(db, zs, "wood_door", "wood_gate") ?? wallPiece;
            s_templates["torch"] = Plugin.FirstPiece(db, zs, "piece_walltorch", "piece_groundtorch_wood")
                               ?? s_templates["beam"];
            s_templates["firepit"] = Plugin.FirstPiece(db, zs, "fire_pit", "fire_pit_iron", "hearth")
                                 ?? basePiece;
            // Sleep/storage templates; without them beds and chests fall back to furniture.
            s_templates["bed"] = Plugin.FirstPiece(db, zs, "bed", "piece_bed02");
            s_templates["chest"] = Plugin.FirstPiece(db, zs, "piece_chest_wood", "piece_chest");
            s_templates["item_stand"] = Plugin.FirstPiece(db, zs, "itemstand", "itemstandh");
            // An item stand with no stock match falls back to the beam template, so the piece is
            // still built.
            if (s_templates["item_stand"] == null) s_templates["item_stand"] = s_templates["beam"];
            // Static furniture template: tables or a bench.
            s_templates["furniture"] = Plugin.FirstPiece(db, zs,
                "piece_table", "piece_table_round", "piece_bench01")
                ?? s_templates["beam"];
            if (s_templates["bed"] == null)
            {
                Plugin.Warn("no vanilla bed found; bed pieces are built as furniture (no sleep/spawn).");
                s_templates["bed"] = s_templates["furniture"];
            }
            if (s_templates["chest"] == null)
            {
                Plugin.Warn("no vanilla wood chest found; chest pieces are built as furniture (no storage).");
                s_templates["chest"] = s_templates["furniture"];
            }
            // Chair reference for the seat anchors (name/distance/animation/detach offset).
            var chairPiece = Plugin.FirstPiece(db, zs, "piece_chair", "piece_chair02", "piece_bench01");
            // The search includes inactive children, so a Chair on a disabled child object is
            // found too.
            s_chair = chairPiece != null ? chairPiece.GetComponentInChildren<Chair>(true) : null;
            if (s_chair == null) Plugin.Warn("no vanilla chair found; seat anchors use built-in chair settings.");
            // Seat calibration runs before any piece is built, so AddSeats can rely on it.
            Seats.Calibrate(db, zs);
            s_wood = PieceMaterial(wallPiece);
            var stoneFloor = Plugin.FirstPiece(db, zs, "stone_floor_2x2", "stone_floor");
            // Stone comes from a stone floor when one exists, else from the required base piece.
            s_stone = PieceMaterial(stoneFloor != null ? stoneFloor : basePiece);
            // Thatch is searched first on the shallow roof and then on the steep roof. If neither
            // has a straw or roof material, wood is used.
            var thatch = ThatchMaterial(s_templates["roof26"]) ?? ThatchMaterial(s_templates["roof45"]);
            s_thatch = thatch ?? s_wood;
            MatDiag.DumpOnce("wood base", s_wood);
            MatDiag.DumpOnce("stone base", s_stone);
            MatDiag.DumpOnce("thatch base", s_thatch);
            Plugin.Note("templates: wall " + wallPiece.name + ", base " + basePiece.name
                + ", floor " + s_templates["floor"].name + ", roofs " + s_templates["roof26"].name
                + "/" + s_templates["roof45"].name + ", pole " + s_templates["pole"].name
                + ", beam " + s_templates["beam"].name + ", stair " + s_templates["stair"].name + ", gate " + s_templates["gate"].name
                + "; materials: wood=" + Name(s_wood) + ", stone=" + Name(s_stone)
                + ", thatch=" + Name(s_thatch));

            var dirs = Directory.GetDirectories(dir);
            // Sorting by name, ignoring case, makes the build order and the log order the same on
            // every run and every file system.
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            // Retirement: piece folders listed in retired.txt in the pieces folder are not rebuilt.
            var retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var retiredFile = Path.Combine(dir, "retired.txt");
            if (File.Exists(retiredFile))
                foreach (var line in File.ReadAllLines(retiredFile))
                {
                    // Each non-empty line that does not start with # names a folder. Trimming
                    // means stray spaces or a trailing CR still match the folder name, and the
                    // comparison ignores case.
                    var t = line.Trim();
                    if (t.Length > 0 && !t.StartsWith("#")) retired.Add(t);
                }
            if (retired.Count > 0)
            {
                Plugin.Note(retired.Count + " retired piece folders skipped: " + string.Join(", ", new List<string>(retired).ToArray()));
            }
            foreach (var pieceDir in dirs)
            {
                // Only the folder's own name is compared, so "cottage_a" in retired.txt skips the
                // folder pieces/cottage_a.
                if (retired.Contains(Path.GetFileName(pieceDir))) continue;
                // Two pack families share the folder: shipyard pieces (piece_metadata.json) and
                // base pieces (base_metadata.json). Same renderer, different template and name.
                foreach (var sidecarName in new[] { "piece_metadata.json", "base_metadata.json" })
                {
                // A folder with both sidecars yields two pieces, one from each. A folder with
                // neither is passed over without a warning.
                var sidecar = Path.Combine(pieceDir, sidecarName);
                if (!File.Exists(sidecar)) continue;
                // Any exception from one sidecar is logged and stops only that sidecar, so the
                // other sidecar and the remaining folders are still built.
                try
                {
                    var meta = Meta.Read(File.ReadAllText(sidecar));
                    if (meta != null)
                        Plugin.Note(Path.GetFileName(pieceDir) + "/" + Path.GetFileName(sidecar) + ": "
                            + meta.render_parts.Length + " parts, "
                            + meta.snap_points.Length + " snaps, "
                            + meta.box_colliders_blender_z_up.Length + " boxes.");
                    // A sidecar with no name gets no piece, because the name feeds the prefab
                    // name, the mesh names and several lookups by name.
                    if (meta == null || string.IsNullOrEmpty(meta.name)) { Plugin.Warn(sidecar + ": no name."); continue; }
                    // A base sidecar is always kind "base". Otherwise the sidecar's kind is
                    // lower-cased, and an empty kind means "wall". The diagnostic check below
                    // overrides both, so even a base sidecar named "arch_diagnostic" becomes
                    // "diagnostic": wall template, cost 1 Wood.
                    var kind = sidecarName.StartsWith("base", StringComparison.Ordinal) ? "base"
                        : string.IsNullOrEmpty(meta.kind) ? "wall" : meta.kind.ToLowerInvariant();
                    // A piece whose name says diagnostic is always built as a diagnostic piece.
                    if (meta.name.IndexOf("diagnostic", StringComparison.OrdinalIgnoreCase) >= 0) kind = "diagnostic";
                    // Decor with a stone part uses the stone template and cost.
                    if (kind == "decor")
                        foreach (var p in meta.render_parts)
                            if (string.Equals(p.material_role, "stone", StringComparison.OrdinalIgnoreCase)) kind = "decor_stone";
                    // An unknown kind is only warned about. Template and Cost then use their
                    // default branches.
                    if (Array.IndexOf(KnownKinds, kind) < 0)
                        Plugin.Warn(meta.name + ": unknown kind \"" + kind + "\" - built as a plain wall. Add it to the loader or change the sidecar.");
                    // Any cost entry in the sidecar replaces the whole default cost for the kind.
                    // The two are never merged.
                    var reqs = meta.cost.Count > 0 ? CostFromSidecar(db, meta) : Cost(db, kind);
                    // Template uses the sidecar pitch and material only to choose between roofs
                    // and between stone and wood fort templates.
                    var built1 = Make(meta, pieceDir, Template(kind, meta.pitch_degrees, meta.material), reqs, kind);
                    if (built1 != null) built.Add(built1);
                }
                catch (Exception e) { Plugin.Warn(sidecar + ": " + e); }
                }
            }
            return built;
        }

        /// <summary>
        /// Maps a kind to a template key. The pitch decides the roof template: 30 degrees gives
        /// roof26, and 35 or more gives roof45.
        /// </summary>
        private static GameObject Template(string kind, float pitch, string material)
        {
            var roof = pitch >= 35f ? "roof45" : "roof26";
            var stone = IsStone(material);
            switch (kind)
            {
                // Fort kinds are the only ones that look at the material. "Stone", "marble" or
                // "ashstone" selects the stone template, and anything else selects wood.
                case "fort_wall": case "fort_tower": return stone ? s_templates["base"] : s_templates["wall"];
                case "fort_stair": return stone ? s_templates["stair"] : s_templates["wood_stair"];
                case "fort_gate": return s_templates["gate"];
                case "fort_door": return s_templates["door"];
                case "fort_deck": case "fort_bridge": return stone ? s_templates["base"] : s_templates["floor"];
                case "base": return s_templates["base"];
                case "floor": case "floor_adapter": return s_templates["floor"];
                case "step": return s_templates["stair"];
                // Every roof-like kind shares the single roof template chosen by pitch.
                case "smoke_cowl": case "porch_roof": case "roof": case "ridge": case "roof_transition": case "roof_cap": case "smoke_collar": return s_templates[roof];
                case "post": return s_templates["pole"];
                case "gate": case "railing_gate": return s_templates["gate"];
                case "door": return s_templates["door"];
                case "torch": return s_templates["torch"];
                case "firepit": return s_templates["firepit"];
                case "bed": return s_templates["bed"];
                case "chest": return s_templates["chest"];
                case "furniture": return s_templates["furniture"];
                case "item_stand": return s_templates["item_stand"];
                case "decor_stone": return s_templates["base"];
                case "decor": return s_templates["beam"];
                case "roof_batten": case "beam": case "brace": case "railing": return s_templates["beam"];
                // Wall, gable, diagnostic and unknown kinds all land here.
                default: return s_templates["wall"];
            }
        }

        /// <summary>
        /// Default cost when the sidecar has none: one item type per kind. "fort_*" kinds, wall and
        /// unknown kinds fall to 3 Wood.
        /// </summary>
        private static Piece.Requirement[] Cost(ObjectDB db, string kind)
        {
            switch (kind)
            {
                case "base": return Reqs(db, "Stone", 3);
                case "step": return Reqs(db, "Stone", 2);
                case "beam": case "post": case "diagnostic": case "railing": case "brace": case "ridge": case "roof_batten": return Reqs(db, "Wood", 1);
                case "gate": case "door": case "railing_gate": return Reqs(db, "Wood", 4);
                case "decor_stone": return Reqs(db, "Stone", 4);
                case "decor": return Reqs(db, "Wood", 2);
                case "torch": return Reqs(db, "Wood", 2);
                case "firepit": return Reqs(db, "Stone", 5);
                case "bed": return Reqs(db, "Wood", 8);
                case "chest": return Reqs(db, "Wood", 10);
                case "furniture": return Reqs(db, "Wood", 4);
                case "item_stand": return Reqs(db, "Wood", 3);
                case "roof": case "smoke_cowl": case "porch_roof": case "floor": case "gable": case "smoke_collar": case "floor_adapter": case "roof_transition": case "roof_cap": return Reqs(db, "Wood", 2);
                // Reqs returns an empty array if the item is not in the database, and the piece
                // then has no requirements.
                default: return Reqs(db, "Wood", 3);
            }
        }

        // The sidecar cost requires each named item; never fall back to another item or an empty cost.
        private static Piece.Requirement[] CostFromSidecar(ObjectDB db, Meta meta)
        {
            var reqs = new List<Piece.Requirement>();
            foreach (var kv in meta.cost)
            {
                var item = Plugin.FindItem(db, kv.Key);
                if (item == null) { Plugin.Warn(meta.name + ": cost item \"" + kv.Key + "\" not found, skipped."); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = kv.Value, m_amountPerLevel = kv.Value, m_recover = true });
            }
            return reqs.ToArray();
        }

        /// <summary>
        /// Looks up any prefab by name through the database references stored by BuildAll, and
        /// returns null before they are set.
        /// </summary>
        internal static GameObject FindStationPrefab(string prefab)
        {
            if (s_db == null || s_zs == null) return null;
            return Plugin.FindPrefab(s_db, s_zs, prefab);
        }

        /// <summary>
        /// Accepts friendly station names in any case and maps them to prefab names. Any other
        /// value is used as a prefab name as written. Returns null with a warning when nothing
        /// matches, and Make then keeps the template's station.
        /// </summary>
        private static CraftingStation Station(string name, string pieceName)
        {
            string prefab;
            switch ((name ?? "").ToLowerInvariant())
            {
                case "workbench": prefab = "piece_workbench"; break;
                case "stonecutter": prefab = "piece_stonecutter"; break;
                case "forge": prefab = "forge"; break;
                case "black_forge": case "blackforge": prefab = "blackforge"; break;
                case "artisan": case "artisan_table": prefab = "piece_artisanstation"; break;
                case "magetable": case "galdr_table": prefab = "piece_magetable"; break;
                default: prefab = name; break;
            }
            // Null database references, from a BuildAll that stopped early, make this a warning
            // and a null result, not an exception.
            var station = s_db != null && s_zs != null
                ? Plugin.FindPrefab(s_db, s_zs, prefab) : null;
            var cs = station != null ? station.GetComponent<CraftingStation>() : null;
            if (cs == null) Plugin.Warn(pieceName + ": station \"" + name + "\" not found; keeping the template's.");
            return cs;
        }

        /// <summary>
        /// One requirement of n items, recoverable, with the same amount per level. An item missing
        /// from the database gives an empty array and no warning.
        /// </summary>
        private static Piece.Requirement[] Reqs(ObjectDB db, string item, int n)
        {
            var it = Plugin.FindItem(db, item);
            if (it == null) return new Piece.Requirement[0];
            return new[] { new Piece.Requirement { m_resItem = it.GetComponent<ItemDrop>(), m_amount = n,
                                                   m_amountPerLevel = n, m_recover = true } };
        }

        // Clone the template, swap its meshes for our pack parts, strip its functionality.
        private static GameObject Make(Meta meta, string dir, GameObject basePiece,
                                       Piece.Requirement[] reqs, string kind)
        {
            // Each part pairs a loaded mesh with the material for its role. The same list feeds
            // all three visual states.
            var parts = new List<KeyValuePair<Mesh, Material>>();
            int tris = 0, reordered = 0, colliders = 0, snaps = 0;
            // Reset before RoleMaterial runs for this piece, so the bound-texture note lists only
            // this piece's roles.
            s_boundLog = "";
            foreach (var part in meta.render_parts ?? new MetaPart[0])
            {
                // Model paths come from the sidecar as given, relative to the piece folder.
                var model = Path.Combine(dir, part.model);
                if (!File.Exists(model)) { Plugin.Warn(meta.name + ": missing " + part.model); continue; }
                // The mesh name joins the piece name and role. Triangle and reorder counts from
                // the loader are only added up for the note.
                var result = Obj.Load(model, "vrh_" + meta.name + "_" + part.material_role);
                if (result == null) { Plugin.Warn(meta.name + ": " + part.model + " has no faces."); continue; }
                tris += result.Triangles; reordered += result.Reordered;
                parts.Add(new KeyValuePair<Mesh, Material>(result.Mesh, RoleMaterial(part.material_role, dir)));
            }
            // Returning before the clone is made means a piece with no parts leaves nothing behind
            // in the holder.
            if (parts.Count == 0) { Plugin.Warn(meta.name + ": nothing to show, skipped."); return null; }

            // The clone is not placed in world space and ends up under the inactive holder. The
            // template's layer is copied to every object added below, so the new parts collide and
            // raycast like the template did.
            var go = UnityEngine.Object.Instantiate(basePiece, Holder(), false);
            go.name = "VRH_" + meta.name;
            var layer = go.layer;
            // The template's renderers are hidden, except those under its fire objects,
            // so a firepit's built-in flame still shows.
            var fire = FireRoots(go);
            // Disabling the renderers, not destroying them, keeps whatever references the
            // template's components hold to them.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                bool isFire = false;
                foreach (var f in fire) if (r.transform.IsChildOf(f)) { isFire = true; break; }
                if (!isFire) r.enabled = false;
            }
            // MoveFire runs only when the template had fire objects, such as the stock fire pit.
            if (fire.Count > 0) MoveFire(go, fire, meta);
            // Physical colliders come from our sidecar only; effect-area triggers stay.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (!col.isTrigger || col.GetComponent<EffectArea>() == null)
                    UnityEngine.Object.DestroyImmediate(col);
            // Template snap points are found by tag or by name prefix. They are collected first
            // and then destroyed, so only the sidecar snap points added below remain.
            var snapObjects = new List<GameObject>();
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t != go.transform && (t.CompareTag("snappoint") || t.name.StartsWith("_snappoint", StringComparison.OrdinalIgnoreCase)))
                    snapObjects.Add(t.gameObject);
            // DestroyImmediate removes them at once; a deferred Destroy would leave them in place
            // for the rest of this build.
            foreach (var o in snapObjects) UnityEngine.Object.DestroyImmediate(o);
            var newParts = new List<MeshRenderer>();
            // Three copies of the same meshes, one for each wear state. Only the new-state copy
            // adds its renderers to the icon list.
            var mNew = Visual(go.transform, "rh_new", parts, layer, newParts);
            var mWorn = Visual(go.transform, "rh_worn", parts, layer);
            var mBroken = Visual(go.transform, "rh_broken", parts, layer);
            // Only the new state starts visible. WearNTear is given all three below and switches
            // between them.
            mWorn.SetActive(false); mBroken.SetActive(false);
            int colIndex = 0;
            foreach (var b in meta.box_colliders_blender_z_up ?? new MetaBox[0])
            {
                Vector3 p, s; Quaternion q;
                // Boxes with neither a complete Unity form nor a complete blender form are skipped
                // without a warning.
                if (!BoxPose(b, out p, out s, out q)) continue;
                var col = new GameObject("rh_col_" + colIndex).AddComponent<BoxCollider>();
                col.gameObject.layer = layer;
                col.transform.SetParent(go.transform, false);
                col.transform.localPosition = p;
                col.transform.localRotation = q;
                col.size = s;
                colIndex++; colliders++;
            }
            // Without a solid collider a piece cannot be placed or hit, so the clone is destroyed
            // and nothing is returned.
            if (colliders == 0)
            {
                Plugin.Warn(meta.name + ": no box colliders in the sidecar, piece skipped (it could not be placed or hit).");
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            // Hinged leaves: one per interactive component, pivoted at the sidecar hinge.
            int leaves = 0;
            foreach (var leaf in meta.interactive_components ?? new MetaLeaf[0])
                if (AddLeaf(go, leaf, dir, layer, meta.name, newParts)) leaves++;
            // A leaf still gets its pivot and HingeLeaf without a Door. The warning only flags
            // that nothing will open it.
            if ((meta.interactive_components ?? new MetaLeaf[0]).Length > 0 && go.GetComponent<Door>() == null)
                Plugin.Warn(meta.name + ": has a moving leaf but its template " + basePiece.name
                    + " has no Door; the leaf will not open.");
            // Snap points: sidecar blender Z-up positions converted to Unity.
            foreach (var sn in meta.snap_points ?? new MetaSnap[0])
            {
                // A snap point needs three coordinates. An unnamed one gets the default name, and
                // the tag is what marks it as a snap point.
                if (sn.position_blender_z_up == null || sn.position_blender_z_up.Length < 3) continue;
                var o = new GameObject(string.IsNullOrEmpty(sn.name) ? "_snappoint" : sn.name);
                o.tag = "snappoint";
                o.layer = layer;
                o.transform.SetParent(go.transform, false);
                o.transform.localPosition = Obj.Pos(sn.position_blender_z_up[0], sn.position_blender_z_up[1], sn.position_blender_z_up[2]);
                snaps++;
            }
            // Seats are added before the ground lift below, so they are raised with everything
            // else.
            AddSeats(go, meta, layer);
            // Shield rack: its own slot setup.
            if (meta.name == "shield_weapon_rack")
                RackSetup.Apply(go, meta, tris);
            // Vertical correction: every direct child shifts up by the offset (parts,
            // colliders, snap points), so the piece moves as one.
            if (meta.ground_offset > 0f)
            {
                // Only direct children move, and every object added above is a direct child. With
                // an offset of 0.25, a snap point at y 0 ends at y 0.25. Zero or negative offsets
                // are ignored.
                var dz = new Vector3(0f, meta.ground_offset, 0f);
                foreach (Transform child in go.transform) child.localPosition += dz;
                Plugin.Note(meta.name + ": lifted " + meta.ground_offset.ToString("0.00", CultureInfo.InvariantCulture) + " m (placement_ground_offset_m).");
            }
            // A template without WearNTear keeps no wear states, health or material settings from
            // the sidecar.
            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_new = mNew; wnt.m_worn = mWorn; wnt.m_broken = mBroken;
                // Health is applied only when positive, so a missing or zero value keeps the
                // template's.
                if (meta.health > 0f) wnt.m_health = meta.health;
                if (!string.IsNullOrEmpty(meta.material))
                {
                    try
                    {
                        // Parsing ignores case, so "stone" and "Stone" both match. Any other name
                        // throws, and the catch keeps the template's material type.
                        wnt.m_materialType = (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), meta.material, true);
                    }
                    catch { Plugin.Warn(meta.name + ": unknown material \"" + meta.material + "\" (Wood, Stone, Iron, HardWood, Marble, Ashstone); template's kept."); }
                }
                // Set by field name, because it may be declared as an array or a list. Fragments
                // are taken from the new-state visual only.
                SetField(wnt, "m_fragmentRoots", new GameObject[] { mNew });
                // Clears the template's list of non-solid renderers, which would otherwise still
                // point at its hidden renderers.
                ClearArray(wnt, "m_nonSolidRenderers");
                Docks.Apply(meta.name, wnt);
            }

            var piece = go.GetComponent<Piece>();
            var label = string.IsNullOrEmpty(meta.label) ? meta.name : meta.label;
            bool isBase = kind == "base";
            bool isFort = kind.StartsWith("fort_", StringComparison.Ordinal);
            // Stone or wood makes no difference here; all five of these fort kinds are added by
            // prefab name. Fort stairs and fort gates are not.
            if (kind == "fort_wall" || kind == "fort_tower" || kind == "fort_deck" || kind == "fort_bridge" || kind == "fort_door")
                Fort.EarthFilled.Add(go.name);
            // The label falls back to the sidecar name, and the prefix follows the kind family.
            piece.m_name = (isFort ? "Fort: " : (isBase ? "Roundhouse base: " : "Roundhouse: ")) + label;
            // For fort kinds the "fort_" prefix is cut off, so "fort_stair" reads "stair". The
            // ring text appears only when radius_m is positive: 6 and 45 give "6 m ring, 45 degree
            // section."
            piece.m_description = isFort ? ("Draravo fortification, " + kind.Substring(5).Replace('_', ' ') + " (test build).")
                                         : ("Hearth & Hull " + kind.Replace('_', ' ') + " (test build). "
                                            + (meta.radius_m > 0 ? meta.radius_m.ToString("0.#", CultureInfo.InvariantCulture)
                                               + " m ring, " + meta.angle_degrees.ToString("0", CultureInfo.InvariantCulture) + " degree section." : ""));
            // These pack pieces go to the furniture tab with the ship usage tag.
            switch (meta.name)
            {
                case "crew_split_fang_hall_runner":
                case "round_shield_display_split_fang":
                case "saga_frieze_departure":
                case "saga_frieze_homecoming":
                case "saga_frieze_sea_serpent":
                case "vd_crew_splitfang_pennant":
                    // Assignment replaces the template's category and usage tags, whereas the
                    // second switch below only adds the ship tag.
                    piece.m_category = Piece.PieceCategory.Furniture;
                    piece.m_usage = Piece.UsageTagFlags.Ship;
                    break;
            }
            piece.m_resources = reqs;
            // "none" in any case removes the station. Any other name is resolved through Station
            // and is applied only if found.
            if (!string.IsNullOrEmpty(meta.station))
            {
                if (meta.station.Equals("none", StringComparison.OrdinalIgnoreCase))
                    piece.m_craftingStation = null;
                else
                {
                    var cs = Station(meta.station, meta.name);
                    if (cs != null) piece.m_craftingStation = cs;
                }
            }
            // Ground-only is applied only when the sidecar set it, so an absent field keeps the
            // template's value.
            if (meta.has_ground_only) piece.m_groundOnly = meta.ground_only;
            // These furniture pieces also carry the ship usage tag.
            switch (meta.name)
            {
                case "crew_split_fang_feast_table":
                case "crew_split_fang_bed_end":
                case "crew_split_fang_crew_chest":
                    // Adds the ship tag with a bitwise OR, keeping the template's other usage
                    // tags.
                    piece.m_usage |= Piece.UsageTagFlags.Ship;
                    break;
            }
            // A cloned Door or Fireplace carries the piece's name.
            var hingedDoor = go.GetComponent<Door>(); // own component, not the basePiece's
            // Without this, using the cloned door or fire would show the template's name.
            if (hingedDoor != null) hingedDoor.m_name = piece.m_name;
            var clonedFire = go.GetComponent<Fireplace>(); // the clone still names the template's fire
            if (clonedFire != null) clonedFire.m_name = piece.m_name;
            if (kind == "firepit")
            {
                // Only firepit-kind pieces get the cauldron and spits, after the fire has been
                // renamed.
                Hearth.MakeCauldron(go, piece.m_name, meta);
                Hearth.MakeSpits(go, meta);
            }
            // Their results are joined and appended to the end of the summary note.
            var arts = Interior.Apply(go, piece, meta, kind) + Ring.Register(go, meta);
            // The icon is rendered from the new-state renderers plus any leaf renderers. A null
            // result keeps the template's icon.
            var icon = Icon.Render(go, meta.name, newParts);
            if (icon != null) piece.m_icon = icon;
            Plugin.Note(go.name + ": " + parts.Count + " parts, " + tris + " triangles (" + reordered
                + " reordered to match their normals), " + colliders + " colliders, " + snaps
                + " snap points, " + leaves + " hinged leaves"
                + ", " + (s_boundLog.Length > 0 ? "bound textures: " + s_boundLog.Trim() + ", " : "")
                + "kind " + kind + ", from " + basePiece.name
                + (wnt != null ? ", health " + wnt.m_health.ToString("0", CultureInfo.InvariantCulture) + " " + wnt.m_materialType : "")
                + (piece.m_craftingStation != null ? ", station " + piece.m_craftingStation.name : "")
                + (piece.m_groundOnly ? ", ground only" : "")
                + (string.IsNullOrEmpty(meta.import_contract_revision) ? "" : ", contract " + meta.import_contract_revision)
                + arts);
            return go;
        }

        // The template's fire objects, whose renderers stay visible.
        private static List<Transform> FireRoots(GameObject piece)
        {
            // An empty list when the piece has no Fireplace. Make then hides every template
            // renderer and skips MoveFire.
            var roots = new List<Transform>();
            var fp = piece.GetComponent<Fireplace>();
            if (fp == null) return roots;
            // All enabled-object levels and the smoke spawner count as fire.
            foreach (var name in new[] { "m_enabledObject", "m_enabledObjectLow", "m_enabledObjectHigh" })
            {
                // Fields are read by reflection with public and non-public flags. A field that
                // does not exist, or holds no object, is skipped, and the same transform is never
                // added twice.
                var f = typeof(Fireplace).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var go = f != null ? f.GetValue(fp) as GameObject : null;
                if (go != null && !roots.Contains(go.transform)) roots.Add(go.transform);
            }
            var sf = typeof(Fireplace).GetField("m_smokeSpawner", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var sp = sf != null ? sf.GetValue(fp) as Component : null;
            if (sp != null && !roots.Contains(sp.transform)) roots.Add(sp.transform);
            return roots;
        }

        // Seat anchors: each effect anchor named "seat..." becomes a child with a small
        // box collider and a Chair, so players can sit there.
        private static int AddSeats(GameObject piece, Meta meta, int layer)
        {
            // An anchor counts as a seat only if its name starts with "seat" (any case) and it has
            // three coordinates. All other anchors are left to other code.
            int n = 0;
            foreach (var a in meta.effect_anchors ?? new MetaSnap[0])
            {
                if (a == null || a.name == null || !a.name.StartsWith("seat", StringComparison.OrdinalIgnoreCase)
                    || a.position_blender_z_up == null || a.position_blender_z_up.Length < 3) continue;
                var o = new GameObject("rh_" + a.name);
                o.layer = layer;
                o.transform.SetParent(piece.transform, false);
                o.transform.localPosition = Obj.Pos(a.position_blender_z_up[0], a.position_blender_z_up[1], a.position_blender_z_up[2]);
                // Facing is negated for Unity's opposite turning direction, so a facing of 90
                // gives a yaw of -90.
                o.transform.localRotation = Quaternion.Euler(0f, -a.facing_degrees, 0f);
                var col = o.AddComponent<BoxCollider>();
                // A thin 0.45 m square box whose bottom sits on the anchor point, large enough to
                // aim at for interaction.
                col.center = new Vector3(0f, 0.04f, 0f);
                col.size = new Vector3(0.45f, 0.08f, 0.45f);
                var ch = o.AddComponent<Chair>();
                ch.m_name = s_chair != null ? s_chair.m_name : "$piece_chair";
                // Without a stock chair, the defaults are a 2 m use distance, the chair attach
                // animation and a 0.5 m lift when standing up.
                ch.m_useDistance = s_chair != null ? s_chair.m_useDistance : 2f;
                ch.m_attachAnimation = s_chair != null ? s_chair.m_attachAnimation : "attach_chair";
                ch.m_detachOffset = s_chair != null ? s_chair.m_detachOffset : new Vector3(0f, 0.5f, 0f);
                ch.m_inShip = false;
                // The attach point comes from Seats, which was calibrated in BuildAll.
                ch.m_attachPoint = Seats.MakeAttach(o.transform);
                n++;
            }
            if (n > 0)
            {
                var pc = piece.GetComponent<Piece>();
                // At least one seat raises comfort to 1 if it was lower and puts the piece in the
                // chair comfort group. Higher template comfort is kept.
                if (pc != null) { if (pc.m_comfort < 1) pc.m_comfort = 1; pc.m_comfortGroup = Piece.ComfortGroup.Chair; }
                Plugin.Note(meta.name + ": " + n + " seat(s).");
            }
            return n;
        }

        // Fire objects move to the "flame" effect anchor (or the first anchor), shifted
        // wholesale and once per hierarchy root, keeping local offsets intact.
        private static void MoveFire(GameObject piece, List<Transform> fire, Meta meta)
        {
            // The loop ends with the last anchor named "flame", or the first anchor when none has
            // that name.
            MetaSnap anchor = null;
            foreach (var a in meta.effect_anchors ?? new MetaSnap[0])
                if (a.name == "flame" || anchor == null) anchor = a;
            // With no usable anchor the fire objects stay where the template put them.
            if (anchor == null || anchor.position_blender_z_up == null || anchor.position_blender_z_up.Length < 3)
            {
                Plugin.Note(meta.name + ": no flame anchor; fire left at the template's spot (piece origin for fire pits).");
                return;
            }
            var want = Obj.Pos(anchor.position_blender_z_up[0], anchor.position_blender_z_up[1], anchor.position_blender_z_up[2]);
            // The offset is measured from the first fire root only. Converting it back to world
            // space with TransformVector takes the piece's rotation and scale into account.
            var cur = piece.transform.InverseTransformPoint(fire[0].position);
            var delta = piece.transform.TransformVector(want - cur);
            var done = new HashSet<Transform>();
            foreach (var t in fire)
            {
                bool nested = false;
                // A root nested under another root is skipped because moving its parent already
                // moves it. Moving it again would shift it twice.
                foreach (var o in fire) if (o != t && t.IsChildOf(o)) { nested = true; break; }
                if (!nested && done.Add(t)) t.position += delta;
            }
            Plugin.Note(meta.name + ": fire moved to flame anchor " + want.ToString("F2") + " (" + fire.Count + " fire objects).");
        }

        // One moving leaf per hinged interactive component: its meshes and boxes sit under
        // a pivot at the hinge, and HingeLeaf swings the pivot.
        private static bool AddLeaf(GameObject piece, MetaLeaf leaf, string dir, int layer, string pieceName,
                                    List<MeshRenderer> iconParts)
        {
            // A leaf without a hinge, or with no loadable mesh, adds nothing and returns false, so
            // it does not count as a leaf.
            if (leaf.hinge_blender_z_up == null || leaf.hinge_blender_z_up.Length < 3)
            { Plugin.Warn(pieceName + ": leaf " + leaf.name + " has no hinge."); return false; }
            var hinge = Obj.Pos(leaf.hinge_blender_z_up[0], leaf.hinge_blender_z_up[1], leaf.hinge_blender_z_up[2]);
            var parts = new List<KeyValuePair<Mesh, Material>>();
            foreach (var part in leaf.render_parts ?? new MetaPart[0])
            {
                var model = Path.Combine(dir, part.model);
                if (!File.Exists(model)) { Plugin.Warn(pieceName + ": missing leaf model " + part.model); continue; }
                var result = Obj.Load(model, "vrh_" + pieceName + "_leaf_" + part.material_role);
                if (result != null) parts.Add(new KeyValuePair<Mesh, Material>(result.Mesh, RoleMaterial(part.material_role, dir)));
            }
            if (parts.Count == 0) return false;
            // Each leaf has its own pivot at the hinge point, and rotating the pivot swings the
            // whole leaf about the hinge.
            var pivot = new GameObject("rh_leaf_pivot_" + leaf.name);
            pivot.layer = layer;
            pivot.transform.SetParent(piece.transform, false);
            pivot.transform.localPosition = hinge;
            // Leaf renders in a pivot-local group at the hinge; boxes carry the hinge shift.
            var mesh = Visual(pivot.transform, "rh_leaf_" + leaf.name, parts, layer, iconParts);
            // Leaf meshes are authored in piece space, so the visual is shifted back by the hinge.
            // With a hinge at (0.5, 0, 0), a vertex at (0.5, 1, 0) sits at (0, 1, 0) in pivot
            // space and stays in place while the pivot is unrotated.
            mesh.transform.localPosition = -hinge;
            int boxIndex = 0;
            foreach (var b in leaf.boxes ?? new MetaBox[0])
            {
                Vector3 p, s; Quaternion q;
                if (!BoxPose(b, out p, out s, out q)) continue;
                var col = new GameObject("rh_leaf_col_" + boxIndex++).AddComponent<BoxCollider>();
                col.gameObject.layer = layer;
                col.transform.SetParent(pivot.transform, false);
                // The same hinge shift applies to the colliders, so they turn with the leaf.
                col.transform.localPosition = p - hinge;
                col.transform.localRotation = q;
                col.size = s;
            }
            // One HingeLeaf per leaf, all on the piece root. Each knows only its own pivot and
            // opening angle.
            var hl = piece.AddComponent<HingeLeaf>();
            hl.m_pivot = pivot.transform;
            hl.m_openDegrees = leaf.open_degrees;
            return true;
        }

        /// <summary>
        /// Builds a group with one child per part, each using the shared mesh and material, so the
        /// wear-state copies reuse the same assets. Children are named after the group with 0, 1, 2
        /// appended.
        /// </summary>
        private static GameObject Visual(Transform parent, string name, List<KeyValuePair<Mesh, Material>> parts, int layer,
                                         List<MeshRenderer> iconParts = null)
        {
            var group = new GameObject(name);
            group.layer = layer;
            group.transform.SetParent(parent, false);
            int i = 0;
            foreach (var part in parts)
            {
                var child = new GameObject(name + "_" + (i++));
                child.layer = layer;
                child.transform.SetParent(group.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = part.Key;
                var r = child.AddComponent<MeshRenderer>();
                r.sharedMaterial = part.Value;
                if (iconParts != null) iconParts.Add(r);
            }
            return group;
        }

        // A role's bound material from the pack's material_bindings.json: the albedo texture on a
        // copy of the vanilla role material. No binding file means the vanilla wood/stone family.
        private static Material Bound(string role, string dir)
        {
            // The binding file is read and parsed on every call, before the cache lookup, because
            // the cache key needs the resolved texture path.
            var bindings = Path.Combine(dir, "material_bindings.json");
            if (!File.Exists(bindings)) return null;
            // Any missing layer (root object, "roles", the role, or "albedo") returns null, and
            // RoleMaterial then uses the unbound material.
            var root = Json.Parse(File.ReadAllText(bindings)) as Dictionary<string, object>;
            object section; if (root == null || !root.TryGetValue("roles", out section)) return null;
            var roles = section as Dictionary<string, object>; object binding;
            if (roles == null || !roles.TryGetValue(role, out binding)) return null;
            var one = binding as Dictionary<string, object>;
            var rel = Json.S(one, "albedo"); if (string.IsNullOrEmpty(rel)) return null;
            var path = Path.Combine(dir, rel); if (!File.Exists(path)) { Plugin.Warn(Path.GetFileName(dir) + ": bound texture " + rel + " missing, using the vanilla look."); return null; }
            // The key includes the role, so two roles pointing at one image get separate materials
            // built from different base materials.
            var key = role + "|" + path; Material cached;
            if (s_bound.TryGetValue(key, out cached)) return cached;
            // BaseRole decides what gets copied, so daub and unknown roles get a wood copy here.
            var baseMat = BaseRole(role); if (baseMat == null) return null;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // The failure is cached as null, and later calls with the same key return null without
            // reading the image again.
            if (!tex.LoadImage(File.ReadAllBytes(path))) { Plugin.Warn(path + ": could not decode."); UnityEngine.Object.Destroy(tex); s_bound[key] = null; return null; }
            var px = tex.GetPixels32(); for (int i = 0; i < px.Length; i++) px[i].a = 255;  // a bound diffuse map stays opaque
            // Mipmaps are rebuilt after the alpha change, and the texture stays readable.
            tex.SetPixels32(px); tex.Apply(true, false);
            // Filtering is Point unless the binding says "Bilinear", and wrapping is Repeat unless
            // it says "Clamp", both ignoring case.
            var mode = Json.S(one, "filter"); tex.filterMode = string.Equals(mode, "Bilinear", StringComparison.OrdinalIgnoreCase) ? FilterMode.Bilinear : FilterMode.Point;
            tex.wrapMode = string.Equals(Json.S(one, "wrap"), "Clamp", StringComparison.OrdinalIgnoreCase) ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            tex.name = "vrh_" + Path.GetFileName(dir) + "_" + role;
            var mat = new Material(baseMat); mat.name = "vrh_bound_" + role;
            if (mat.HasProperty("_MainTex"))
            {
                mat.SetTexture("_MainTex", tex);
                // UV scale/offset from the binding.
                var s = Json.Floats(one, "texture_scale"); var o = Json.Floats(one, "texture_offset");
                // Scale and offset need at least two numbers each. Otherwise they default to (1,
                // 1) and (0, 0).
                mat.SetTextureScale("_MainTex", s != null && s.Length >= 2 ? new Vector2(s[0], s[1]) : Vector2.one);
                mat.SetTextureOffset("_MainTex", o != null && o.Length >= 2 ? new Vector2(o[0], o[1]) : Vector2.zero);
            }
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);  // no authored normal map: the base material's one is cleared
            if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 0f);
            mat.DisableKeyword("_NORMALMAP");
            // A cutoff of zero means no pixel is discarded by alpha testing, which matches the
            // forced opaque alpha.
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0f);
            // Fitted stone: white color and no value noise over the bound albedo.
            var stoneFitted = role == "stone" && Json.B(one, "fitted_stone");
            // Only the stone role can be fitted. The flag on any other role is ignored.
            if (stoneFitted)
            {
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                if (mat.HasProperty("_ValueNoise")) mat.SetFloat("_ValueNoise", 0f);
            }
            // Fitted stone and bindings that ask for it lose the vertex ripple.
            if (stoneFitted || Json.B(one, "disable_vertex_ripple"))
                if (mat.HasProperty("_RippleDistance")) mat.SetFloat("_RippleDistance", 0f);
            MatDiag.Track(mat);
            MatDiag.DumpOnce("bound " + role, mat);
            // Each new material is stored under its key, so every later part using the same role
            // and texture shares it.
            s_bound[key] = mat;
            return mat;
        }

        /// <summary>
        /// Picks the base material copied for a bound texture. Anything other than stone, thatch or
        /// straw, daub included, is wood.
        /// </summary>
        private static Material BaseRole(string role)
        {
            switch ((role ?? "").ToLowerInvariant())
            {
                case "stone": return s_stone;
                case "thatch": case "straw": return s_thatch;
                default: return s_wood;
            }
        }

        // Material for a render part's role: the pack's bound texture if there is one,
        // else vanilla stone, thatch, wood or the daub material.
        private static Material RoleMaterial(string role, string dir)
        {
            // Lookup uses the lower-cased role, but the note records the role as the sidecar wrote
            // it, once per distinct spelling.
            var bound = Bound((role ?? "").ToLowerInvariant(), dir);
            if (bound != null)
            { if (s_boundLog.IndexOf(role + " ", StringComparison.Ordinal) < 0) s_boundLog += role + " "; return bound; }
            // Daub is the only role with its own unbound material. Unknown roles fall to wood.
            switch ((role ?? "").ToLowerInvariant())
            {
                case "stone": return s_stone;
                case "thatch": case "straw": return s_thatch;
                case "daub": return Daub(dir);
                default: return s_wood;
            }
        }

        /// <summary>
        /// Returns one daub material per folder. The cache is checked before any file access, so a
        /// daub image added later in the same session is not picked up.
        /// </summary>
        private static Material Daub(string dir)
        {
            var atlas = Path.Combine(dir, "daub_albedo.png");
            Material cached;
            if (s_daub.TryGetValue(dir, out cached)) return cached;
            // A copy of the stock wood material, so it keeps the same shader and properties.
            var mat = new Material(s_wood);   // same base material family
            mat.name = "vrh_daub";
            if (File.Exists(atlas))
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.LoadImage(File.ReadAllBytes(atlas));
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Repeat;
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            }
            else if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.86f, 0.8f, 0.64f));
            MatDiag.Track(mat);
            // The material is cached even when the tint fallback was used.
            s_daub[dir] = mat;
            return mat;
        }

        // The first material whose shader name contains "Piece", else the first material.
        private static Material PieceMaterial(GameObject prefab)
        {
            // First pass: a material whose shader name contains "Piece", which picks the building
            // shader over other renderers on the prefab.
            foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                // Prefab materials can have a null shader.
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null
                    && r.sharedMaterial.shader.name.Contains("Piece")) return r.sharedMaterial;
            // Second pass: any non-null material. Null means the prefab has no mesh renderer with
            // a material.
            foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterial != null) return r.sharedMaterial;
            return null;
        }

        // The roof template's straw material, found by name ("straw", then "roof").
        private static Material ThatchMaterial(GameObject roof)
        {
            // Null when there is no template or no material name matches. BuildAll then tries the
            // other roof and finally uses wood.
            if (roof == null) return null;
            foreach (var r in roof.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.IndexOf("straw", StringComparison.OrdinalIgnoreCase) >= 0) return m;
            foreach (var r in roof.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0) return m;
            return null;
        }

        // Box pose: Unity-space center/size/rotation win when given; otherwise the blender Z-up
        // center and size with the blender quaternion or the legacy rotation_z_degrees.
        // Returns false when neither form is complete.
        internal static bool BoxPose(MetaBox b, out Vector3 c, out Vector3 size, out Quaternion q)
        {
            // Outputs start as origin, unit size and no rotation, so a false return still leaves
            // defined values.
            c = Vector3.zero; size = Vector3.one; q = Quaternion.identity;
            // The Unity form wins whenever both its center and size are complete, and its rotation
            // is optional. Sizes are made positive with Abs, so mirrored exports still give valid
            // boxes.
            if (b.center_unity_xyz != null && b.center_unity_xyz.Length >= 3
                && b.size_unity_xyz != null && b.size_unity_xyz.Length >= 3)
            {
                c = new Vector3(b.center_unity_xyz[0], b.center_unity_xyz[1], b.center_unity_xyz[2]);
                size = new Vector3(Mathf.Abs(b.size_unity_xyz[0]), Mathf.Abs(b.size_unity_xyz[1]), Mathf.Abs(b.size_unity_xyz[2]));
                if (b.rotation_unity_xyzw != null && b.rotation_unity_xyzw.Length >= 4)
                    q = Norm(new Quaternion(b.rotation_unity_xyzw[0], b.rotation_unity_xyzw[1], b.rotation_unity_xyzw[2], b.rotation_unity_xyzw[3]));
                return true;
            }
            // The blender form needs both center and size. Missing either, with no Unity form,
            // skips the box.
            if (b.center == null || b.center.Length < 3 || b.size == null || b.size.Length < 3) return false;
            c = Obj.Pos(b.center[0], b.center[1], b.center[2]);
            // Blender's Z-up axes swap the Y and Z sizes: a blender size of (2, 1, 3) becomes (2,
            // 3, 1).
            size = new Vector3(Mathf.Abs(b.size[0]), Mathf.Abs(b.size[2]), Mathf.Abs(b.size[1]));
            var bq = b.rotation_quaternion_blender_wxyz;
            // The blender quaternion is given as w, x, y, z. It is reordered with the same Y/Z
            // swap and its vector part negated for the change of handedness. Without a quaternion,
            // the Z angle becomes a negated Unity yaw.
            q = bq != null && bq.Length >= 4 ? Norm(new Quaternion(-bq[1], -bq[3], -bq[2], bq[0]))
                                             : Quaternion.Euler(0f, -b.rotation_z_degrees, 0f);
            return true;
        }

        /// <summary>
        /// Normalizes a quaternion from JSON, so (0, 0, 0, 2) becomes (0, 0, 0, 1). A near-zero
        /// input becomes identity, so there is no divide by zero.
        /// </summary>
        private static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-6f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        /// <summary>
        /// Text for the template note: the material name and, when present, its shader name in
        /// brackets.
        /// </summary>
        private static string Name(Material m)
        {
            return m == null ? "none" : m.name + (m.shader != null ? " (" + m.shader.name + ")" : "");
        }

        // Stone, marble and ashstone materials use the stone templates.
        private static bool IsStone(string material)
        {
            // Exact matches only, ignoring case. Null, empty or any other material name counts as
            // wood.
            return !string.IsNullOrEmpty(material)
                && (material.Equals("stone", StringComparison.OrdinalIgnoreCase)
                    || material.Equals("marble", StringComparison.OrdinalIgnoreCase)
                    || material.Equals("ashstone", StringComparison.OrdinalIgnoreCase));
        }

        // Generic string-keyed assignment; harmless when name or type do not match.
        private static void SetField(object o, string field, GameObject[] value)
        {
            // Looks the field up on the runtime type, public or not. A missing field, or one of
            // another type, leaves the object unchanged.
            var f = o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) return;
            // The same objects fit either an array field or a List field. The list is built from
            // the array.
            if (f.FieldType == typeof(GameObject[])) f.SetValue(o, value);
            else if (f.FieldType == typeof(List<GameObject>)) f.SetValue(o, new List<GameObject>(value));
        }

        private static void ClearArray(object o, string field)
        {
            var f = o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) return;
            // An array field is replaced by an empty array of its element type, and a generic
            // field by a new default instance, for example an empty List. Other field types are
            // left alone.
            if (f.FieldType.IsArray) f.SetValue(o, Array.CreateInstance(f.FieldType.GetElementType(), 0));
            else if (f.FieldType.IsGenericType) f.SetValue(o, Activator.CreateInstance(f.FieldType));
        }
    }
}
