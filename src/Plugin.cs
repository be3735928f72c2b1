/*
 * Registers the mod's config and Harmony patches at startup, then adds the built pieces to the
 * game once its item database is ready. The ObjectDB and ZNetScene hooks all lead into OnObjectDB.
 * It waits until a Wood item and a ZNetScene exist, builds the pieces through Builder.BuildAll
 * once into the shared s_pieces, and syncs the hammer menu with the hidden list. It then calls
 * OnZNetScene to put every built prefab into the scene's prefab list and name lookup. Because
 * these hooks can fire several times per session, each step is written to be repeatable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "fentetor.draravo.roundhouse";
        public const string PluginName = "TelneRex";
        public const string PluginVersion = "0.5.19";
        internal const string Prefix = "VRH_";

        internal static Plugin Instance;
        /// <summary>
        /// Keyed by prefab name and shared by the menu sync, the hiding list and the ZNetScene
        /// registration.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> s_pieces = new Dictionary<string, GameObject>();
        /// <summary>
        /// Marks that BuildAll has been tried, so a build that produced no pieces is not retried on
        /// every later ObjectDB event.
        /// </summary>
        private static bool s_tried;
        internal static ConfigEntry<bool> HideMenuDuplicates;
        /// <summary>
        /// Limits the hidden-count note and the unknown-name warnings to the first menu pass that
        /// hides anything.
        /// </summary>
        private static bool s_hiddenNoted;

        private void Awake()
        {
            Instance = this;
            // Any exception here skips all the remaining binds and patches and is logged as an
            // error, which leaves the mod inactive.
            try
            {
                HideMenuDuplicates = Config.Bind("Build menu", "HideListedPieces", true,
                    "Hide the hammer-menu entries named in pieces/menu_hidden.txt. Menu only: the pieces stay registered, "
                    + "so anything already built keeps loading. Restart to apply.");
                // The config entries are bound before any patch is applied, so patched code can
                // read them.
                Seats.Bind(Config);
                Fort.Bind(Config);
                Docks.Bind(Config);
                MatDiag.Bind(Config);
                Ring.Bind(Config);
                var harmony = new Harmony(PluginGuid);
                // Each patch class is passed separately to SafePatch.Apply, with a callback that
                // logs its messages as warnings.
                SafePatch.Apply(harmony, typeof(Patches), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(Capture.Register), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(Dump.Register), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(MatDiag.Register), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(Support.Register), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(Ships.Register), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(Docks.Register), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(Fort.SupportPatch), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(HearthDiag.Register), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(Interior.Register), (string msg) => Logger.LogWarning(msg));
                // Destruction.Ready and JoinCheckActive become true only when Apply returns 0 for
                // their class, and RackGate.LocalReady requires both.
                RackStorage.Destruction.Ready = SafePatch.Apply(harmony, typeof(RackStorage.Destruction),
                    (string msg) => Logger.LogWarning(msg)) == 0;
                RackGate.JoinCheckActive = SafePatch.Apply(harmony, typeof(RackGate.Patches),
                    (string msg) => Logger.LogWarning(msg)) == 0;
                RackGate.Bind(Config);
                SafePatch.Apply(harmony, typeof(Hang.GhostPatch), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(Ring.GhostPatch), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(RpcGuard), (string msg) => Logger.LogWarning(msg));
                SafePatch.Apply(harmony, typeof(SpitFire), (string msg) => Logger.LogWarning(msg));
                Logger.LogInfo(PluginName + " " + PluginVersion + " loaded (pieces folder: " + PiecesDir() + ").");
            }
            catch (Exception e)
            {
                Logger.LogError(PluginName + ": startup failed, mod inactive: " + e);
            }
        }

        internal static void Warn(string s) { if (Instance != null) Instance.Logger.LogWarning(PluginName + ": " + s); }
        internal static void Note(string s) { if (Instance != null) Instance.Logger.LogInfo(PluginName + ": " + s); }
        /// <summary>
        /// Resolves a "pieces" folder beside the plugin assembly; it needs Instance, which Awake
        /// sets first.
        /// </summary>
        internal static string PiecesDir() { return Path.Combine(Path.GetDirectoryName(Instance.Info.Location), "pieces"); }

        /// <summary>
        /// Linear scan for an exact, case-sensitive name; returns null when no item matches.
        /// </summary>
        internal static GameObject FindItem(ObjectDB db, string name)
        {
            foreach (var i in db.m_items) if (i != null && i.name == name) return i;
            return null;
        }

        /// <summary>
        /// Looks in ZNetScene first, then searches every item's build table (not only the hammer's)
        /// and returns the first piece with that name.
        /// </summary>
        internal static GameObject FindPrefab(ObjectDB db, ZNetScene zs, string name)
        {
            if (zs != null) { var p = zs.GetPrefab(name); if (p != null) return p; }
            foreach (var i in db.m_items)
            {
                var d = i != null ? i.GetComponent<ItemDrop>() : null;
                var table = d != null && d.m_itemData != null && d.m_itemData.m_shared != null
                    ? d.m_itemData.m_shared.m_buildPieces : null;
                if (table == null) continue;
                foreach (var p in table.m_pieces)
                    if (p != null && p.name == name) return p;
            }
            return null;
        }

        /// <summary>
        /// The names are tried in order as fallbacks; a match counts only if it has both Piece and
        /// ZNetView components.
        /// </summary>
        internal static GameObject FirstPiece(ObjectDB db, ZNetScene zs, params string[] names)
        {
            foreach (var n in names)
            {
                var p = FindPrefab(db, zs, n);
                if (p != null && p.GetComponent<Piece>() != null && p.GetComponent<ZNetView>() != null) return p;
            }
            return null;
        }

        /// <summary>
        /// Called from several hooks; it does nothing until the database holds items including Wood
        /// and a ZNetScene exists, because building needs both.
        /// </summary>
        internal static void OnObjectDB(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0 || FindItem(db, "Wood") == null) return;
            var zs = ZNetScene.instance;
            if (zs == null) return;

            // Builds at most once per process; if two pieces share a name, the later one replaces
            // the earlier in s_pieces.
            if (s_pieces.Count == 0 && !s_tried)
            {
                s_tried = true;
                foreach (var p in Builder.BuildAll(db, zs)) s_pieces[p.name] = p;
                Note(s_pieces.Count + " pieces built.");
            }

            var hammer = FindItem(db, "Hammer");
            // The hammer's build table is the menu; without a Hammer item the menu step is skipped
            // but registration still runs.
            var menu = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (menu != null)
            {
                var hidden = MenuHidden();
                int hid = 0;
                // Hidden pieces are removed and the rest are added only if missing, so repeated
                // calls leave the menu unchanged; hid counts hidden pieces even when they were not
                // in the menu.
                foreach (var p in s_pieces.Values)
                {
                    if (hidden.Contains(p.name)) { menu.m_pieces.Remove(p); hid++; continue; }
                    if (!menu.m_pieces.Contains(p)) menu.m_pieces.Add(p);
                }
                if (hid > 0 && !s_hiddenNoted)
                {
                    s_hiddenNoted = true;
                    Note(hid + " pieces hidden from the build menu (still registered for existing builds): "
                        + string.Join(", ", new List<string>(hidden).ToArray()));
                }
            }
            // Registration repeats on every call, so a ZNetScene that was replaced or reloaded
            // gets the pieces again.
            OnZNetScene(zs);
        }

        // Menu-only hiding list. The pieces stay registered in ZNetScene, so an
        // existing build never loses its prefab; only the menu entry is
        // removed. One piece name per line, "#" comments, "VRH_" optional.
        internal static HashSet<string> MenuHidden()
        {
            // For example, a line "  hut_small  # old" becomes "hut_small", then "VRH_hut_small",
            // and is kept only if a piece with that name was built. An empty set results when the
            // option is off or the file is missing.
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (HideMenuDuplicates == null || !HideMenuDuplicates.Value) return set;
            string path = Path.Combine(PiecesDir(), "menu_hidden.txt");
            if (!File.Exists(path)) return set;
            foreach (string raw in File.ReadAllLines(path))
            {
                string t = raw.Trim();
                int hash = t.IndexOf('#');
                if (hash >= 0) t = t.Substring(0, hash).Trim();
                if (t.Length == 0) continue;
                string name = t.StartsWith(Prefix, StringComparison.Ordinal) ? t : Prefix + t;
                if (s_pieces.ContainsKey(name)) set.Add(name);
                else if (!s_hiddenNoted) Warn("menu_hidden.txt: no built piece named " + name + " (ignored).");
            }
            return set;
        }

        // Registration: ensure membership in ZNetScene.m_prefabs and in the
        // m_namedPrefabs lookup.
        internal static void OnZNetScene(ZNetScene zs)
        {
            if (zs == null || s_pieces.Count == 0) return;
            // m_namedPrefabs is read by reflection through Traverse; if it comes back null, only
            // m_prefabs is updated.
            var named = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (var p in s_pieces.Values)
            {
                if (!zs.m_prefabs.Contains(p)) zs.m_prefabs.Add(p);
                // The lookup is keyed by the stable hash of the prefab name.
                if (named != null) named[p.name.GetStableHashCode()] = p;   // always overwrite a stale entry
            }
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Low priority makes this postfix run after higher-priority postfixes on the same
            /// method.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            private static void ObjectDB_Awake(ObjectDB __instance)
            {
                try { OnObjectDB(__instance); }
                catch (Exception e) { Warn("content: " + e); }
            }

            /// <summary>
            /// CopyOtherDB refills an existing database, so the pieces are added to its hammer menu
            /// again.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            private static void ObjectDB_Copy(ObjectDB __instance)
            {
                try { OnObjectDB(__instance); }
                catch (Exception e) { Warn("content: " + e); }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            private static void ZNetScene_Awake(ZNetScene __instance)
            {
                // Covers a ZNetScene that wakes after ObjectDB: the pieces are built if they are
                // still missing, and then registered in the new scene.
                try { if (ObjectDB.instance != null) OnObjectDB(ObjectDB.instance); OnZNetScene(__instance); }
                catch (Exception e) { Warn("content: " + e); }
            }
        }
    }
}
