/*
 * Builds the interior behaviour of converted building pieces. RackSetup checks the rack's display
 * mounts read from JSON metadata. Only when the mesh, the mounts and the layer all pass does it
 * add one helper object with a box collider per slot, plus RackStorage and RackVisual. RackVisual
 * finds those helpers by name, polls each slot's stored item every half second and places a
 * collider-free copy of the item prefab's "attach" child under the matching helper. Interior sets
 * up beds, chests, item stands and comfort from the piece's Meta and returns a status note, and a
 * vrh_interior console command reports comfort near the local player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    // Equipment rack matched to one reviewed mesh. Each mount gets its own non-solid helper, and the
    // display for each slot is rebuilt from the stored item identity.
    internal static class RackSetup
    {
        internal const string PieceName = "shield_weapon_rack";
        /// <summary>
        /// Apply compares the mesh's triangle count with this exact value; any other count disables
        /// the display entirely.
        /// </summary>
        private const int ReviewedTriangleCount = 2272;

        /// <summary>
        /// Indexed like RackVisual.SlotNames: slot 0 must carry item_group "shield", slot 1
        /// "one_handed" and slot 2 "two_handed".
        /// </summary>
        private static readonly string[] Groups = { "shield", "one_handed", "two_handed" };
        /// <summary>
        /// Box collider centre per slot, in the helper's local space, so it is offset from the
        /// mount position that ReadMounts reads.
        /// </summary>
        private static readonly Vector3[] TargetCenters =
        {
            new Vector3(0f, 0.30f, 0.045f),
            new Vector3(0f, -0.16f, 0.045f),
            new Vector3(0f, 0.43f, 0.045f)
        };
        /// <summary>
        /// Box collider size per slot, paired by index with TargetCenters.
        /// </summary>
        private static readonly Vector3[] TargetSizes =
        {
            new Vector3(0.62f, 0.78f, 0.24f),
            new Vector3(0.40f, 0.54f, 0.24f),
            new Vector3(0.31f, 1.03f, 0.24f)
        };

        /// <summary>
        /// Returns the mount positions ordered by slot index, or null on any deviation; Apply
        /// treats null as "no display".
        /// </summary>
        internal static Vector3[] ReadMounts(Dictionary<string, object> data)
        {
            List<Dictionary<string, object>> mounts = Json.Objects(data, "item_display_mounts");
            // Exactly one entry per slot name is required, so three mounts; two or four make the
            // whole rack display unusable.
            if (mounts.Count != RackVisual.SlotNames.Length)
            {
                return null;
            }
            Vector3[] result = new Vector3[mounts.Count];
            bool[] filled = new bool[mounts.Count];
            foreach (Dictionary<string, object> mount in mounts)
            {
                // The slot comes from the mount's name, not its list position, so entries may
                // appear in any order.
                int slot = Array.IndexOf(RackVisual.SlotNames, Json.S(mount, "name"));
                // Rejects an unknown or repeated name, a wrong group for the slot, an unreadable
                // vector, and any orientation other than exactly forward (0,0,1) and up (0,1,0); a
                // forward of (0,0,0.999) already fails. Because the count matches and duplicates
                // fail, three passing entries fill every slot.
                if (slot < 0 || filled[slot] || Json.S(mount, "item_group") != Groups[slot]
                    || !ReadVector(mount, "position_unity_xyz", out result[slot])
                    || !ReadVector(mount, "forward_unity_xyz", out Vector3 forward) || forward != Vector3.forward
                    || !ReadVector(mount, "up_unity_xyz", out Vector3 up) || up != Vector3.up)
                {
                    return null;
                }
                filled[slot] = true;
            }
            return result;
        }

        private static bool ReadVector(Dictionary<string, object> data, string key, out Vector3 result)
        {
            result = Vector3.zero;
            // Expects a JSON array of exactly three elements; a missing key, another type or a
            // length of 2 or 4 all fail and leave result at zero.
            if (!data.TryGetValue(key, out object raw) || !(raw is List<object> values) || values.Count != 3)
            {
                return false;
            }
            for (int i = 0; i < 3; i++)
            {
                // Only boxed doubles are accepted; an element stored as an int or long fails this
                // type test.
                if (!(values[i] is double number)) { return false; }
                float value = (float)number;
                // A double beyond float range, such as 1e40, becomes infinity after the cast and
                // is rejected here together with NaN.
                if (float.IsNaN(value) || float.IsInfinity(value)) { return false; }
                result[i] = value;
            }
            return true;
        }

        // New helpers are always created; a pre-existing one is never reused.
        internal static void Apply(GameObject piece, Meta meta, int triangles)
        {
            // NameToLayer returns -1 when no layer has this name, which the check below treats as
            // a failure.
            int helperLayer = LayerMask.NameToLayer("piece_nonsolid");
            // Any failed precondition leaves the piece without helpers, RackStorage or RackVisual,
            // so no slot can be used or shown.
            if (meta.rackMounts == null || triangles != ReviewedTriangleCount || helperLayer < 0)
            {
                Plugin.Warn(piece.name + ": display disabled. Check the replacement rack mesh, display sockets and piece_nonsolid layer.");
                return;
            }
            // meta.rackMounts from ReadMounts has three entries, matching the three rows of
            // TargetCenters, TargetSizes and SlotNames.
            for (int slot = 0; slot < meta.rackMounts.Length; slot++)
            {
                // Each helper is named after its slot so that RackVisual.Start can find it with
                // transform.Find and use it as that slot's display socket.
                GameObject helper = new GameObject(RackVisual.SlotNames[slot]) { layer = helperLayer };
                // worldPositionStays false keeps the mount position set below relative to the
                // piece rather than to world space.
                helper.transform.SetParent(piece.transform, false);
                helper.transform.localPosition = meta.rackMounts[slot];
                BoxCollider collider = helper.AddComponent<BoxCollider>();
                collider.center = TargetCenters[slot];
                collider.size = TargetSizes[slot];
                RackSlot tap = helper.AddComponent<RackSlot>();
                tap.m_slot = slot;
            }
            // Added after the helpers exist, because RackVisual.Start looks for RackStorage on the
            // same object and for the named children.
            piece.AddComponent<RackStorage>();
            piece.AddComponent<RackVisual>();
        }
    }

    // Display only: the shown clone has all its colliders disabled.
    internal sealed class RackVisual : MonoBehaviour
    {
        /// <summary>
        /// Slot order used throughout: index 0 shield, 1 one-handed, 2 two-handed, matching
        /// RackSetup.Groups.
        /// </summary>
        internal static readonly string[] SlotNames =
        {
            "shield_saddle", "short_weapon_fork", "long_weapon_shoe"
        };
        internal const string BronzeShield = "ShieldBronzeBanded_TW";
        /// <summary>
        /// Only prefab names listed here can be displayed, each in one slot. The comparer is
        /// case-sensitive, so "swordiron" is not accepted. Each Fit holds the local position,
        /// forward and up of the clone under its slot helper.
        /// </summary>
        private static readonly Dictionary<string, Fit> Fits =
            new Dictionary<string, Fit>(StringComparer.Ordinal)
            {
                { "ShieldWood", new Fit(0, new Vector3(0.0099144f, 0.4050322f, -0.05f), new Vector3(0.3420201f, -0.9396929f, 0f), new Vector3(-0.2747397f, -0.0999971f, -0.9563050f)) },
                { "ShieldBanded", new Fit(0, new Vector3(-0.0100383f, 0.4112845f, -0.05f), new Vector3(-0.4999239f, 0.8658935f, -0.0174524f), new Vector3(0.2615464f, 0.1317321f, -0.9561591f)) },
                { "ShieldIronTower", new Fit(0, new Vector3(0.0930351f, 0.7979354f, -0.045f), new Vector3(0.1729875f, 0.9810602f, -0.0871558f), new Vector3(0.2235617f, -0.1252914f, -0.9666035f)) },
                { "SwordIron", new Fit(1, new Vector3(0f, 0.0923394f, 0.01f), new Vector3(0f, -1f, 0f), new Vector3(0f, 0f, 1f)) },
                { "MaceIron", new Fit(1, new Vector3(0.0055414f, -0.6773860f, 0.01f), new Vector3(0f, 0.9993908f, 0.0348996f), new Vector3(0f, -0.0348996f, 0.9993908f)) },
                { "Battleaxe", new Fit(2, new Vector3(0.002388f, 0.300081f, 0.0080285f), new Vector3(0f, 0.9993908f, 0.0348996f), new Vector3(0f, -0.0348996f, 0.9993908f)) },
                { "AtgeirBronze", new Fit(2, new Vector3(-0.0315828f, 0.7782909f, 0.003765f), new Vector3(0.3386922f, 0.9305474f, 0.1391731f), new Vector3(-0.0476001f, -0.1307799f, 0.9902681f)) },
                { BronzeShield, new Fit(0, new Vector3(0.02035337f, 0.49653405f, -0.07671469f), new Vector3(-0.05279365f, -0.99186f, 0.11587428f), new Vector3(-0.29458916f, -0.0954032f, -0.95084995f)) }
            };
        /// <summary>
        /// Same rotation as the BronzeShield entry but a different position; UpdateSlot uses it
        /// instead when that shield's painted face child is active.
        /// </summary>
        private static readonly Fit PaintedBronze = new Fit(0,
            new Vector3(0.01137101f, 0.48581538f, -0.06701800f),
            new Vector3(-0.05279365f, -0.99186f, 0.11587428f),
            new Vector3(-0.29458916f, -0.0954032f, -0.95084995f));
        private RackStorage storage;
        private ZNetView networkView;
        private Display[] displays;

        private sealed class Fit
        {
            internal readonly int Slot;
            private readonly Vector3 position, forward, up;
            internal Fit(int slot, Vector3 position, Vector3 forward, Vector3 up)
            {
                Slot = slot;
                this.position = position;
                this.forward = forward;
                this.up = up;
            }
            /// <summary>
            /// Overwrites the clone's local pose under the socket and resets its scale to one,
            /// whatever the prefab's attach transform carried.
            /// </summary>
            internal void Apply(Transform attach)
            {
                attach.localPosition = position;
                attach.localRotation = Quaternion.LookRotation(forward, up);
                attach.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// A null name, an unlisted name, or an item listed for a different slot returns false; for
        /// example "SwordIron" is true only for slot 1.
        /// </summary>
        internal static bool Accepts(int slot, string prefabName)
        {
            return prefabName != null && Fits.TryGetValue(prefabName, out Fit fit) && fit.Slot == slot;
        }

        private void Start()
        {
            // With no graphics device, as on a headless server, nothing is set up and Refresh
            // never runs.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }
            storage = GetComponent<RackStorage>();
            networkView = GetComponent<ZNetView>();
            // If RackStorage or a valid ZNetView is missing, displays stays null and no polling is
            // scheduled.
            if (storage == null || networkView == null || !networkView.IsValid())
            {
                return;
            }
            displays = new Display[SlotNames.Length];
            for (int i = 0; i < displays.Length; i++)
            {
                // Socket is null when the named helper is absent; UpdateSlot then shows nothing
                // for that slot.
                displays[i] = new Display { Socket = transform.Find(SlotNames[i]) };
            }
            // Polls every 0.5 s with no initial delay; the string must match the Refresh method's
            // name.
            InvokeRepeating("Refresh", 0f, 0.5f);
        }

        /// <summary>
        /// Skipped while the network view is invalid or the item database is not loaded; the next
        /// tick tries again.
        /// </summary>
        private void Refresh()
        {
            if (!networkView.IsValid() || ObjectDB.instance == null)
            {
                return;
            }
            for (int i = 0; i < displays.Length; i++)
            {
                Display display = displays[i];
                // Slots are isolated, so an exception in one does not stop the others; a
                // successful update clears LastError.
                try { UpdateSlot(i, display); display.LastError = null; }
                catch (Exception exception)
                {
                    // Logs a given message once per slot. The same error repeating every 0.5 s
                    // stays quiet until a success resets LastError or the message changes.
                    if (display.LastError != exception.Message)
                    {
                        Plugin.Warn("Equipment rack " + SlotNames[i] + " display: " + exception.Message);
                    }
                    display.LastError = exception.Message;
                }
            }
        }

        /// <summary>
        /// Keeps the slot's clone in step with storage. When the item, variant and quality are
        /// unchanged, it returns before any prefab lookup. A new clone replaces the old one only
        /// after it is fully set up.
        /// </summary>
        private void UpdateSlot(int slot, Display display)
        {
            string item = storage.GetStoredItemName(slot);
            // A different stored item, including none, removes the old clone at once, before the
            // acceptance check.
            if (display.ItemName != item) { display.Clear(); }
            if (display.Socket == null || !Accepts(slot, item))
            {
                return;
            }
            int variant = storage.GetStoredVariant(slot);
            int quality = storage.GetStoredQuality(slot);
            // Only variants 1 to 7 of the bronze shield take the painted path, and that path is
            // re-checked on every tick.
            bool paintedShield = item == BronzeShield && variant >= 1 && variant <= 7;
            bool unchanged = display.View != null && variant == display.Variant && quality == display.Quality;
            if (unchanged && !paintedShield) { return; }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) { return; }
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // For a painted shield that is otherwise unchanged, it rebuilds only when the item's
            // shared icon array is a different instance from the one recorded at the last build.
            if (unchanged && display.Palette == shared.m_icons) { return; }
            Transform attach = prefab.transform.Find("attach");
            if (attach == null)
            {
                return;
            }
            // Instantiates under the socket with worldPositionStays false; Fit.Apply sets the
            // final pose below.
            GameObject clone = UnityEngine.Object.Instantiate(attach.gameObject, display.Socket, false);
            try
            {
                // Colliders are turned off, including those on inactive children, before the clone
                // is activated, so the copy never adds collision to the rack.
                foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }
                clone.SetActive(true);
                // Runs after SetActive(true) because GetComponentsInChildren without the flag
                // returns only active components.
                foreach (ParticleIntensityScaler scaler in clone.GetComponentsInChildren<ParticleIntensityScaler>())
                {
                    scaler.SetQuality(quality);
                }
                // A stored variant outside 0 to m_variants-1 falls back to 0; with m_variants 1,
                // variant 3 shows variant 0.
                EquipmentStyle.Apply(clone, variant >= 0 && variant < shared.m_variants ? variant : 0);
                // The face lookup runs only on the painted path; if the child is missing or
                // inactive, the regular bronze Fit is used.
                Transform face = paintedShield ? clone.transform.Find("model/rack_shield_face") : null;
                (face != null && face.gameObject.activeSelf ? PaintedBronze : Fits[item]).Apply(clone.transform);
            }
            catch
            {
                // On any failure the half-built clone is hidden and destroyed, the exception goes
                // on to Refresh for logging, and the previous display stays in place.
                clone.SetActive(false);
                UnityEngine.Object.Destroy(clone);
                throw;
            }
            // Clearing here removes the previous clone only once the new one has succeeded, for
            // example when only the variant or quality changed.
            display.Clear();
            display.View = clone;
            display.ItemName = item;
            display.Variant = variant;
            display.Quality = quality;
            // The palette is recorded only for the painted shield, the one case where it is
            // compared later.
            display.Palette = paintedShield ? shared.m_icons : null;
        }

        private static class EquipmentStyle
        {
            /// <summary>
            /// The game type is resolved by name with throwOnError true. If it is missing, the
            /// first use of this class throws, and UpdateSlot's catch turns that into a logged slot
            /// error.
            /// </summary>
            private static readonly Type Contract = typeof(ItemDrop).Assembly.GetType("IEquipmentVisual", true);
            private static readonly System.Reflection.MethodInfo Setup = Contract.GetMethod("Setup", new[] { typeof(int) });
            internal static void Apply(GameObject clone, int variant)
            {
                // Only the first matching active component in the clone gets Setup, with the
                // already range-checked variant.
                Component visual = clone.GetComponentInChildren(Contract);
                if (visual != null) { Setup.Invoke(visual, new object[] { variant }); }
            }
        }

        private sealed class Display
        {
            internal Transform Socket;
            internal GameObject View;
            internal string ItemName, LastError;
            internal int Variant, Quality;
            internal Sprite[] Palette;
            internal void Clear()
            {
                // Deactivating first hides the object at once, since Destroy takes effect at the
                // end of the frame. Variant and Quality are not reset, but a null View already
                // makes the next unchanged check fail.
                if (View != null) { View.SetActive(false); UnityEngine.Object.Destroy(View); View = null; }
                ItemName = null; Palette = null;
            }
        }
    }

    // Sets up the beds, chests and item stands of a converted building from the template's effect
    // anchors and metadata, plus hanging and comfort values. Other kinds only get hanging and comfort.
    internal static class Interior
    {
        /// <summary>
        /// Returns ", ..." fragments for the caller's summary. Comfort runs for every kind. An
        /// exception stops the remaining steps and is logged, and the fragments gathered so far are
        /// still returned.
        /// </summary>
        internal static string Apply(GameObject piece, Piece pc, Meta meta, string kind)
        {
            string note = "";
            try
            {
                if (kind == "bed") { note += Bed(piece, meta); }
                if (kind == "chest") { note += Chest(piece, pc, meta); }
                if (kind == "item_stand") { note += Stand(piece, pc, meta); }
                if (meta.hangs) { note += Hang.Register(piece, meta); }
                note += Comfort(pc, meta);
            }
            catch (Exception exception)
            {
                Plugin.Warn(meta.name + ": interior setup failed (" + exception.GetType().Name + ": " + exception.Message + ").");
            }
            return note;
        }

        private static string Bed(GameObject piece, Meta meta)
        {
            Bed bed = piece.GetComponent<Bed>();
            if (bed == null)
            {
                Plugin.Warn(meta.name + ": kind bed but the template has no Bed component; it will not sleep.");
                return ", bed: NO Bed component";
            }
            // Anchor positions are Blender Z-up coordinates, converted by Obj.Pos.
            // "sleep" wins, "spawn" (the bed's respawn point) is the fallback.
            MetaSnap sleep = Anchor(meta, "sleep") ?? Anchor(meta, "spawn");
            // A bed without a spawn point gets a new child at the piece origin, so the fallback
            // warning below then reports (0.00, 0.00, 0.00).
            if (bed.m_spawnPoint == null)
            {
                GameObject spawn = new GameObject("rh_spawnpoint");
                spawn.transform.SetParent(piece.transform, false);
                bed.m_spawnPoint = spawn.transform;
            }
            if (sleep == null)
            {
                Plugin.Warn(meta.name + ": bed has no \"sleep\" effect anchor; the sleeper uses the vanilla bed's spot " + bed.m_spawnPoint.localPosition.ToString("F2") + ".");
                return ", bed (template sleep spot)";
            }
            // meta.ground_offset is added to the converted y, so an offset of 0.2 raises the sleep
            // spot by 0.2.
            bed.m_spawnPoint.localPosition = Obj.Pos(sleep.position_blender_z_up[0], sleep.position_blender_z_up[1], sleep.position_blender_z_up[2])
                + new Vector3(0f, meta.ground_offset, 0f);
            // Yaw is the negated anchor facing: facing_degrees 90 gives a local rotation of -90
            // degrees about y.
            bed.m_spawnPoint.localRotation = Quaternion.Euler(0f, -sleep.facing_degrees, 0f);
            return ", bed sleep " + bed.m_spawnPoint.localPosition.ToString("F2");
        }

        private static string Chest(GameObject piece, Piece pc, Meta meta)
        {
            Container container = piece.GetComponent<Container>();
            if (container == null)
            {
                Plugin.Warn(meta.name + ": kind chest but the template has no Container; it will not store items.");
                return ", chest: NO Container";
            }
            // Only positive sizes override the template, clamped to 1..8: a width of 12 becomes 8,
            // while 0 or a negative value keeps the template width.
            if (meta.container_width > 0)
            {
                container.m_width = Mathf.Clamp(meta.container_width, 1, 8);
            }
            if (meta.container_height > 0)
            {
                container.m_height = Mathf.Clamp(meta.container_height, 1, 8);
            }
            // The container takes the piece's display name.
            container.m_name = pc.m_name;
            return ", chest " + container.m_width + "x" + container.m_height;
        }

        private static string Stand(GameObject piece, Piece pc, Meta meta)
        {
            ItemStand stand = piece.GetComponent<ItemStand>();
            if (stand == null)
            {
                Plugin.Warn(meta.name + ": kind item_stand but the template has no ItemStand.");
                return ", stand: NO ItemStand";
            }
            stand.m_name = pc.m_name;
            MetaSnap item = Anchor(meta, "item");
            // The attach point moves only when both the anchor and m_attachOther exist; with an
            // anchor but no attach point, nothing changes and no warning is given.
            if (item != null && stand.m_attachOther != null)
            {
                stand.m_attachOther.localPosition = Obj.Pos(item.position_blender_z_up[0], item.position_blender_z_up[1], item.position_blender_z_up[2])
                    + new Vector3(0f, meta.ground_offset, 0f);
                stand.m_attachOther.localRotation = Quaternion.Euler(0f, -item.facing_degrees, 0f);
            }
            else if (item == null)
            {
                Plugin.Warn(meta.name + ": item stand has no \"item\" effect anchor; items hang where the vanilla stand puts them.");
            }
            // "trophy" keeps the vanilla Trophies rule; everything else is an explicit list.
            string fence = string.IsNullOrEmpty(meta.stand) ? "trophy" : meta.stand.Trim().ToLowerInvariant();
            // Holds the accepted item types for the normalised stand value; an empty or missing
            // value means trophy.
            List<ItemDrop.ItemData.ItemType> types = new List<ItemDrop.ItemData.ItemType>();
            switch (fence)
            {
                case "weapon":
                    types.Add(ItemDrop.ItemData.ItemType.OneHandedWeapon);
                    types.Add(ItemDrop.ItemData.ItemType.TwoHandedWeapon);
                    types.Add(ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
                    types.Add(ItemDrop.ItemData.ItemType.Bow);
                    types.Add(ItemDrop.ItemData.ItemType.Torch);
                    types.Add(ItemDrop.ItemData.ItemType.Tool);
                    break;
                case "shield":
                    types.Add(ItemDrop.ItemData.ItemType.Shield);
                    break;
                case "weapon_shield":
                    types.Add(ItemDrop.ItemData.ItemType.OneHandedWeapon);
                    types.Add(ItemDrop.ItemData.ItemType.TwoHandedWeapon);
                    types.Add(ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
                    types.Add(ItemDrop.ItemData.ItemType.Bow);
                    types.Add(ItemDrop.ItemData.ItemType.Shield);
                    break;
                // "any" leaves the list empty.
                case "any":
                    break;
                // An unrecognised value falls back to trophy, and the returned note then says
                // "trophy" rather than the text from the metadata.
                default:
                    fence = "trophy";
                    types.Add(ItemDrop.ItemData.ItemType.Trophy);
                    break;
            }
            // Replaces the template's type list outright.
            stand.m_supportedTypes = types;
            stand.m_supportedItems = new List<ItemDrop>(); // none individually named
            return ", item stand (" + fence + ")";
        }

        private static string Comfort(Piece pc, Meta meta)
        {
            // Without a comfort value, the template's group and level stay; the note lists them
            // only when the level is positive.
            if (string.IsNullOrEmpty(meta.comfort))
            {
                if (pc.m_comfort <= 0)
                {
                    return "";
                }
                return ", comfort " + pc.m_comfortGroup + " " + pc.m_comfort;
            }
            // Aliases are matched on the trimmed, lower-case text: chair and seat both map to
            // Chair, rug and carpet to Carpet.
            string g = meta.comfort.Trim().ToLowerInvariant();
            Piece.ComfortGroup group;
            switch (g)
            {
                case "bed": group = Piece.ComfortGroup.Bed; break;
                case "chair": case "seat": group = Piece.ComfortGroup.Chair; break;
                case "table": group = Piece.ComfortGroup.Table; break;
                case "fire": group = Piece.ComfortGroup.Fire; break;
                case "banner": group = Piece.ComfortGroup.Banner; break;
                case "rug": case "carpet": group = Piece.ComfortGroup.Carpet; break;
                case "none": group = Piece.ComfortGroup.None; break;
                default:
                    // Anything else is parsed case-insensitively as a ComfortGroup name from the
                    // untrimmed text, so surrounding spaces make it fail; Enum.Parse also accepts
                    // numeric strings such as "2".
                    try { group = (Piece.ComfortGroup)Enum.Parse(typeof(Piece.ComfortGroup), meta.comfort, true); }
                    catch
                    {
                        Plugin.Warn(meta.name + ": unknown comfort \"" + meta.comfort + "\" (bed, chair, table, fire, banner, rug, none); ignored.");
                        return "";
                    }
                    break;
            }
            pc.m_comfortGroup = group;
            // None forces level 0; otherwise a missing or zero comfort_level becomes 1, and values
            // are clamped to 1..3, so 5 gives 3.
            pc.m_comfort = group == Piece.ComfortGroup.None ? 0 : Mathf.Clamp(meta.comfort_level > 0 ? meta.comfort_level : 1, 1, 3);
            return ", comfort " + group + " " + pc.m_comfort;
        }

        /// <summary>
        /// Returns the first anchor whose name matches case-insensitively and that has at least
        /// three coordinates. Entries failing either test are skipped, so a later valid duplicate
        /// can win. A null anchor array yields null.
        /// </summary>
        internal static MetaSnap Anchor(Meta meta, string name)
        {
            foreach (MetaSnap snap in meta.effect_anchors ?? new MetaSnap[0])
            {
                if (snap != null && string.Equals(snap.name, name, StringComparison.OrdinalIgnoreCase) && snap.position_blender_z_up != null && snap.position_blender_z_up.Length >= 3)
                {
                    return snap;
                }
            }
            return null;
        }

        // ---- vrh_interior console command ----

        private static List<string> Report()
        {
            // Lists comfort for pieces within 10 m of the local player, keeping the highest level
            // per comfort group, and prints up to 20 VRH_ pieces with their bed and chest details.
            List<string> lines = new List<string>();
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                lines.Add("vrh_interior: no local player.");
                return lines;
            }
            Dictionary<Piece.ComfortGroup, KeyValuePair<int, string>> best = new Dictionary<Piece.ComfortGroup, KeyValuePair<int, string>>();
            int beds = 0;
            // Scans every loaded Piece in the scene, then filters by straight-line distance.
            foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                if (piece == null || Vector3.Distance(piece.transform.position, me.transform.position) > 10f)
                {
                    continue;
                }
                string name = piece.gameObject.name;
                // Removes the "(Clone)" suffix Unity adds to instantiated objects so that prefab
                // names compare directly.
                int clone = name.IndexOf("(Clone)");
                if (clone >= 0) { name = name.Substring(0, clone); }
                bool ours = name.StartsWith("VRH_", StringComparison.Ordinal);
                Bed bed = piece.GetComponent<Bed>();
                Container container = piece.GetComponent<Container>();
                // Pieces without comfort are kept only if they are VRH_ pieces with a Bed or a
                // Container.
                if (piece.m_comfort <= 0 && (!ours || (bed == null && container == null)))
                {
                    continue;
                }
                if (piece.m_comfort > 0)
                {
                    KeyValuePair<int, string> have;
                    // Uses strictly greater, so on a tie the first piece found keeps its place.
                    if (!best.TryGetValue(piece.m_comfortGroup, out have) || piece.m_comfort > have.Key)
                    {
                        best[piece.m_comfortGroup] = new KeyValuePair<int, string>(piece.m_comfort, name);
                    }
                }
                // The counter counts every listed VRH_ piece, bed or not, and stops detail lines
                // after 20.
                if (ours && beds++ < 20)
                {
                    lines.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,-34} comfort {1} {2}{3}{4}",
                        name, piece.m_comfortGroup, piece.m_comfort,
                        bed != null ? "  bed (sleep spot " + (bed.m_spawnPoint != null ? bed.m_spawnPoint.localPosition.ToString("F2") : "none") + ")" : "",
                        container != null ? "  chest " + container.m_width + "x" + container.m_height : ""));
                }
            }
            // Starts at 1 and adds the best level of each group except None; a best Bed of 2 and a
            // best Chair of 1 give 4.
            int level = 1;
            foreach (KeyValuePair<Piece.ComfortGroup, KeyValuePair<int, string>> chosen in best)
            {
                if (chosen.Key != Piece.ComfortGroup.None)
                {
                    level += chosen.Value.Key;
                }
                lines.Add("  best " + chosen.Key + ": " + chosen.Value.Value + " (" + chosen.Value.Key + ")");
            }
            // The summary goes to the top once the per-piece and best lines have been collected.
            lines.Insert(0, "vrh_interior: comfort from pieces within 10 m = " + level + " (1 base + best piece per group; vanilla adds shelter/fire rules on top).");
            return lines;
        }

        internal static class Register
        {
            /// <summary>
            /// Harmony postfix on Terminal.InitTerminal, so the command is created after the
            /// terminal's own setup.
            /// </summary>
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vrh_interior", "Roundhouse: comfort pieces within 10 m (group, level) and the beds/chests among them", args =>
                    {
                        // Failures in the report are printed to the console instead of escaping
                        // the command.
                        try { foreach (string line in Report()) { args.Context.AddString(line); } }
                        catch (Exception exception) { args.Context.AddString("vrh_interior failed: " + exception.Message); }
                    });
                }
                catch (Exception exception)
                {
                    Plugin.Warn("vrh_interior not registered: " + exception.Message);
                }
            }
        }
    }
}
