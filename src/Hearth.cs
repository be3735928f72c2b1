/*
 * Adds vanilla cooking behaviour to a custom piece. MakeCauldron adds a CraftingStation cloned by
 * reflection from the vanilla cauldron prefab. MakeSpits adds a CookingStation whose rods are
 * copies of the vanilla cooking rack's slots. Both copy plain instance fields across while
 * skipping references into the vanilla hierarchy, then override the fields that must point at the
 * new piece, using SetBool and SetObj for fields looked up by name. Separate box colliders
 * carrying CauldronTarget or SpitTarget forward hover and use to the station found in their
 * parents, and two Harmony prefixes adjust runtime behaviour for objects whose name starts with
 * VRH_.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TelneRex
{
    internal static class Hearth
    {
        internal static void MakeCauldron(GameObject piece, string displayName, Meta meta)
        {
            try
            {
                // A piece that already has a CraftingStation is left untouched, so calling this
                // again on the same piece adds nothing.
                if (piece == null || piece.GetComponent<CraftingStation>() != null)
                {
                    return;
                }

                // The vanilla cauldron is the template; without it the piece gets no station and
                // only a warning is logged.
                GameObject vanilla = Builder.FindStationPrefab("piece_cauldron");
                CraftingStation source = vanilla != null ? vanilla.GetComponent<CraftingStation>() : null;
                if (source == null)
                {
                    Plugin.Warn(piece.name + ": vanilla cauldron not found; no cooking station added.");
                    return;
                }

                CraftingStation station = piece.AddComponent<CraftingStation>();
                int copied = 0;
                // Copies every instance field that is neither readonly nor const, public or
                // private, from the vanilla station onto the new one.
                foreach (FieldInfo field in typeof(CraftingStation).GetFields(BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (field.IsInitOnly || field.IsLiteral)
                    {
                        continue;
                    }

                    Type type = field.FieldType;
                    // Object references are not copied: a copied ZNetView, component, GameObject
                    // or Transform would still point into the vanilla prefab's hierarchy rather
                    // than this piece.
                    if (type == typeof(ZNetView) || typeof(Component).IsAssignableFrom(type) ||
                        type == typeof(GameObject) || type == typeof(Transform))
                    {
                        continue;
                    }

                    // A field that refuses the value is skipped silently; copied counts only
                    // successful assignments and appears in the log.
                    try
                    {
                        field.SetValue(station, field.GetValue(source));
                        copied++;
                    }
                    catch
                    {
                    }
                }

                // These overrides run after the bulk copy so they win: no roof is needed, fire is
                // required, the roof and connection checks use the piece root, and the vanilla
                // indicator objects are set to null explicitly.
                SetBool(station, "m_craftRequireRoof", false);
                SetBool(station, "m_craftRequireFire", true);
                SetObj(station, "m_roofCheckPoint", piece.transform);
                SetObj(station, "m_connectionPoint", piece.transform);
                SetObj(station, "m_haveFireObject", null);
                SetObj(station, "m_inUseObject", null);
                SetObj(station, "m_areaMarker", null);

                // AddTargets returns how many colliders now forward to this station, counting its
                // own pot box.
                int hitTargets = AddTargets(piece, meta);
                Plugin.Note(piece.name + ": cooking station added (" + station.m_name + ", " + copied +
                    " fields from piece_cauldron, roof check off, fire = own hearth, " + hitTargets +
                    " hover/use targets route to it; rim stones keep the fireplace).");
            }
            catch (Exception exception)
            {
                // A failure only logs the message; components added before the exception stay on
                // the piece and the exception does not propagate.
                Plugin.Warn(piece.name + ": cooking station failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Adds a CookingStation whose spit rods are cloned from the vanilla cooking rack and
        /// placed either at spit anchors from meta or on a default ring.
        /// </summary>
        internal static void MakeSpits(GameObject piece, Meta meta)
        {
            try
            {
                // An existing CookingStation makes this a no-op. The vanilla rack must exist and
                // have at least one slot, because every rod is cloned from one of its slots.
                if (piece == null || piece.GetComponent<CookingStation>() != null)
                {
                    return;
                }

                GameObject prefab = Builder.FindStationPrefab("piece_cookingstation");
                CookingStation source = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                if (source == null || source.m_slots == null || source.m_slots.Length == 0)
                {
                    Plugin.Warn(piece.name + ": vanilla cooking rack not found; no spits.");
                    return;
                }

                // The burnt result comes from the vanilla rack; if it has none, the Coal item is
                // used instead, and with neither no spits are made.
                ItemDrop burnt = source.m_overCookedItem;
                if (burnt == null)
                {
                    GameObject coal = Builder.FindStationPrefab("Coal");
                    burnt = coal != null ? coal.GetComponent<ItemDrop>() : null;
                    if (burnt == null)
                    {
                        Plugin.Warn(piece.name + ": cooking rack has no burnt result and Coal is unavailable; no spits.");
                        return;
                    }
                }

                List<Vector3> positions = new List<Vector3>();
                // Only effect anchors whose name starts with spit, in any case, and that carry at
                // least three coordinates become rod positions; a null meta or anchor list yields
                // none.
                foreach (MetaSnap socket in (meta != null ? meta.effect_anchors : null) ?? new MetaSnap[0])
                {
                    if (socket != null && socket.name != null && socket.name.StartsWith("spit", StringComparison.OrdinalIgnoreCase) &&
                        socket.position_blender_z_up != null && socket.position_blender_z_up.Length >= 3)
                    {
                        positions.Add(Obj.Pos(socket.position_blender_z_up[0], socket.position_blender_z_up[1],
                            socket.position_blender_z_up[2]));
                    }
                }

                bool fromAnchors = positions.Count > 0;
                if (!fromAnchors)
                {
                    // Without spit anchors, three rods go on a ring of radius 0.45 at height 0.65,
                    // with the angle measured from +z toward +x. 30° gives (0.225, 0.65, 0.39),
                    // 150° gives (0.225, 0.65, -0.39) and 270° gives (-0.45, 0.65, 0).
                    float[] degrees = { 30f, 150f, 270f };
                    foreach (float angle in degrees)
                    {
                        float radians = angle * Mathf.Deg2Rad;
                        positions.Add(new Vector3(Mathf.Sin(radians) * 0.45f, 0.65f, Mathf.Cos(radians) * 0.45f));
                    }
                }

                // A positive ground_offset lifts every rod and its target by that amount; zero or
                // negative offsets are ignored.
                float ground = meta != null && meta.ground_offset > 0f ? meta.ground_offset : 0f;
                CookingStation station = piece.AddComponent<CookingStation>();
                // Same reflective copy as in MakeCauldron, but array fields are judged by their
                // element type, so Transform[], GameObject[] and ParticleSystem[] fields of the
                // vanilla rack stay uncopied and are set below where needed.
                foreach (FieldInfo field in typeof(CookingStation).GetFields(BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (field.IsInitOnly || field.IsLiteral)
                    {
                        continue;
                    }

                    Type type = field.FieldType;
                    Type element = type.IsArray ? type.GetElementType() : type;
                    if (element == typeof(ZNetView) || typeof(Component).IsAssignableFrom(element) ||
                        element == typeof(GameObject))
                    {
                        continue;
                    }

                    try
                    {
                        field.SetValue(station, field.GetValue(source));
                    }
                    catch
                    {
                    }
                }

                // The hover targets use the piece_nonsolid layer when it exists, else the piece's
                // own layer.
                int targetLayer = LayerMask.NameToLayer("piece_nonsolid");
                if (targetLayer < 0)
                {
                    targetLayer = piece.layer;
                }

                Transform[] slots = new Transform[positions.Count];
                for (int i = 0; i < positions.Count; i++)
                {
                    // Each rod copies the vanilla slot with the same index; when there are more
                    // positions than vanilla slots, the extra rods reuse its last slot.
                    GameObject rod = UnityEngine.Object.Instantiate(source.m_slots[
                        Mathf.Min(i, source.m_slots.Length - 1)].gameObject, piece.transform, false);
                    rod.name = "rh_spit_" + i;
                    // The clone's own colliders are removed so the only interaction surface for a
                    // rod is the separate target box below.
                    foreach (Collider collider in rod.GetComponentsInChildren<Collider>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(collider);
                    }

                    rod.transform.localPosition = positions[i] + new Vector3(0f, ground, 0f);
                    rod.transform.localRotation = Quaternion.identity;
                    slots[i] = rod.transform;

                    // A 0.3 by 0.25 by 0.3 box at the rod's position carries a SpitTarget, which
                    // forwards hover and use to this CookingStation.
                    GameObject target = new GameObject("rh_spit_target_" + i) { layer = targetLayer };
                    target.transform.SetParent(piece.transform, false);
                    target.transform.localPosition = rod.transform.localPosition;
                    BoxCollider box = target.AddComponent<BoxCollider>();
                    box.size = new Vector3(0.3f, 0.25f, 0.3f);
                    target.AddComponent<SpitTarget>();
                }

                // Particle arrays are emptied, the rods serve as both slots and fire check points,
                // and fire is required without fuel; for VRH_ objects with a Fireplace, SpitFire
                // decides whether that fire counts as lit.
                station.m_overCookedItem = burnt;
                station.m_donePS = new ParticleSystem[0];
                station.m_burntPS = new ParticleSystem[0];
                station.m_slots = slots;
                station.m_fireCheckPoints = slots;
                station.m_requireFire = true;
                station.m_useFuel = false;

                // Set by name because the field may be private; if it is missing on this game
                // build, nothing happens.
                SetBool(station, "m_moveObjectWhileCooking", false);

                // No add-food or add-fuel switches are used by these spits.
                station.m_addFoodSwitch = null;
                station.m_addFuelSwitch = null;

                SetObj(station, "m_haveFireObject", null);
                SetObj(station, "m_haveFuelObject", null);
                SetObj(station, "m_haveFoodObject", null);

                // The conversion list was taken over from the vanilla rack by the bulk copy, so
                // the logged count is the vanilla rack's conversion count.
                Plugin.Note(piece.name + ": " + slots.Length + " spits (" +
                    (fromAnchors ? "from spit anchors" : "default ring, no spit anchors yet") + "), " +
                    (station.m_conversion != null ? station.m_conversion.Count : 0) +
                    " cooking conversions from piece_cookingstation.");
            }
            catch (Exception exception)
            {
                Plugin.Warn(piece.name + ": spits failed: " + exception.Message);
            }
        }

        // Adds a box target over the pot and routes the rig's box colliders above the pot centre to the cauldron.
        private static int AddTargets(GameObject piece, Meta meta)
        {
            // The piece layer is the fallback when piece_nonsolid is not defined.
            int layer = piece.layer;
            // Default pot box: centre 0.8 up, 0.72 wide and deep, 0.62 tall, unrotated; all three
            // values are replaced together when Builder.BoxPose can read cauldron_target.
            Vector3 centre = new Vector3(0f, 0.8f, 0f);
            Vector3 size = new Vector3(0.72f, 0.62f, 0.72f);
            Quaternion rotation = Quaternion.identity;
            if (meta != null && meta.cauldron_target != null)
            {
                Vector3 snapCentre;
                Vector3 snapSize;
                Quaternion snapRotation;
                if (Builder.BoxPose(meta.cauldron_target, out snapCentre, out snapSize, out snapRotation))
                {
                    centre = snapCentre;
                    size = snapSize;
                    rotation = snapRotation;
                }
                else
                {
                    Plugin.Warn(piece.name + ": cauldron_target has no usable center/size; default pot box used.");
                }
            }

            // ground_offset only shifts the box centre up; with an offset of 0.2 the default
            // centre becomes (0, 1.0, 0).
            if (meta != null && meta.ground_offset > 0f)
            {
                centre.y += meta.ground_offset;
            }

            GameObject target = new GameObject("rh_cauldron_target");
            int targetLayer = LayerMask.NameToLayer("piece_nonsolid");
            target.layer = targetLayer >= 0 ? targetLayer : layer;
            target.transform.SetParent(piece.transform, false);
            target.transform.localPosition = centre;
            target.transform.localRotation = rotation;
            BoxCollider box = target.AddComponent<BoxCollider>();
            box.size = size;
            target.AddComponent<CauldronTarget>();

            // hit starts at 1 to count the box just created.
            int hit = 1;
            List<string> children = new List<string>();
            // Only direct children are scanned. A child qualifies if its name starts with rh_col_,
            // it has no CauldronTarget yet and it has a BoxCollider.
            foreach (Transform child in piece.transform)
            {
                if (child.name.StartsWith("rh_col_", StringComparison.Ordinal) &&
                    child.GetComponent<CauldronTarget>() == null)
                {
                    BoxCollider cbox = child.GetComponent<BoxCollider>();
                    if (cbox == null)
                    {
                        continue;
                    }

                    // The box centre is brought into piece-local space by the child's position and
                    // rotation, then routed when it lies within 0.6 of the vertical axis through
                    // the piece origin (not the pot centre) and above 0.4. A child at (0.3, 0.5,
                    // 0.2) with box centre (0, 0.1, 0) gives (0.3, 0.6, 0.2), horizontal distance
                    // about 0.36, so it is routed.
                    Vector3 c = child.localPosition + child.localRotation * cbox.center;
                    if (new Vector2(c.x, c.z).magnitude < 0.6f && c.y > 0.4f)
                    {
                        child.gameObject.AddComponent<CauldronTarget>();
                        hit++;
                        children.Add(child.name);
                    }
                }
            }

            Plugin.Note(piece.name + ": pot box centre " + centre.ToString("F2") + " size " + size.ToString("F2") +
                " layer " + LayerMask.LayerToName(target.layer) + "; rig colliders routed to the cauldron: " +
                (children.Count > 0 ? string.Join(", ", children.ToArray()) : "none") + ".");
            // The count feeds MakeCauldron's log message.
            return hit;
        }

        /// <summary>
        /// Sets a bool field by name, public or private, only when it exists on the runtime type
        /// and is exactly bool; otherwise nothing happens.
        /// </summary>
        private static void SetBool(object o, string field, bool v)
        {
            FieldInfo f = o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(bool)) f.SetValue(o, v);
        }

        /// <summary>
        /// Sets an object field by name when it exists. Null is always written; a non-null value
        /// only when the field's type accepts it, so a Transform cannot land in a field of another
        /// type.
        /// </summary>
        private static void SetObj(object o, string field, UnityEngine.Object v)
        {
            FieldInfo f = o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) return;
            if (v == null || f.FieldType.IsInstanceOfType(v)) f.SetValue(o, v);
        }
    }

    // Hover and use on a target collider answer for the parent cauldron; the station is found lazily.
    internal sealed class CauldronTarget : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Cached parent station. Station() uses Unity's null check, so a destroyed station is
        /// looked up again; GetComponentInParent also searches this object itself.
        /// </summary>
        private CraftingStation m_station;

        private CraftingStation Station() => m_station != null ? m_station : (m_station = GetComponentInParent<CraftingStation>());

        /// <summary>
        /// Each member forwards to the station and returns an empty string, 0 or false when none is
        /// found.
        /// </summary>
        public string GetHoverText() => Station() is var s && s != null ? s.GetHoverText() : "";
        public string GetHoverName() => Station() is var s && s != null ? s.GetHoverName() : "";
        public float GetHoverOffset() => Station() is var s && s != null ? s.GetHoverOffset() : 0f;
        public bool Interact(Humanoid user, bool hold, bool alt) => Station() is var s && s != null && s.Interact(user, hold, alt);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Station() is var s && s != null && s.UseItem(user, item);
    }

    /// <summary>
    /// Harmony prefix on CookingStation.IsFireLit: for objects whose name starts with VRH_ and that
    /// have a Fireplace, the result is that fireplace's IsBurning, and returning false skips the
    /// original method.
    /// </summary>
    internal static class SpitFire
    {
        [HarmonyLib.HarmonyPatch(typeof(CookingStation), "IsFireLit")]
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(CookingStation __instance, ref bool __result)
        {
            try
            {
                // Returning true runs the original check; this happens for other objects, for
                // objects without a Fireplace, and on any exception.
                if (__instance == null || !__instance.gameObject.name.StartsWith("VRH_", StringComparison.Ordinal))
                {
                    return true;
                }

                Fireplace fireplace = __instance.GetComponent<Fireplace>();
                if (fireplace == null)
                {
                    return true;
                }

                __result = fireplace.IsBurning();
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    // Skips registering RPC_AddFuel again on this mod's pieces when it is already registered.
    internal static class RpcGuard
    {
        /// <summary>
        /// ZNetView keeps registered RPCs in its private m_functions dictionary, keyed by the
        /// stable hash of the RPC name; the field is looked up once by reflection.
        /// </summary>
        private static readonly FieldInfo s_functions = HarmonyLib.AccessTools.Field(typeof(ZNetView), "m_functions");

        /// <summary>
        /// Targets the Register overload taking a string and an Action&lt;long&gt;; Harmony binds
        /// the name parameter by its name.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNetView), "Register", new[] { typeof(string), typeof(Action<long>) })]
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(ZNetView __instance, string name)
        {
            try
            {
                // Every other RPC name and every other object passes straight through to the
                // original.
                if (__instance == null || name != "RPC_AddFuel" ||
                    !__instance.gameObject.name.StartsWith("VRH_", StringComparison.Ordinal))
                {
                    return true;
                }

                System.Collections.IDictionary functions = s_functions != null ?
                    s_functions.GetValue(__instance) as System.Collections.IDictionary : null;
                // Returns false, skipping the original Register, only when the dictionary already
                // holds this name's hash; if the dictionary cannot be read, registration proceeds.
                return functions == null || !functions.Contains(name.GetStableHashCode());
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Same forwarding as CauldronTarget, but to the parent CookingStation, so hover and use on a
    /// spit's box reach the cooking rack.
    /// </summary>
    internal sealed class SpitTarget : MonoBehaviour, Hoverable, Interactable
    {
        private CookingStation m_station;

        private CookingStation Station() => m_station != null ? m_station : (m_station = GetComponentInParent<CookingStation>());

        public string GetHoverText() => Station() is var s && s != null ? s.GetHoverText() : "";
        public string GetHoverName() => Station() is var s && s != null ? s.GetHoverName() : "";
        public float GetHoverOffset() => Station() is var s && s != null ? s.GetHoverOffset() : 0f;
        public bool Interact(Humanoid user, bool hold, bool alt) => Station() is var s && s != null && s.Interact(user, hold, alt);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => Station() is var s && s != null && s.UseItem(user, item);
    }
}
