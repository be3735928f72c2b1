/*
 * A collider-side handle for one slot of an equipment rack, which owns no state of its own. It
 * finds the RackStorage on a parent object and builds its hover text from that storage: no-access,
 * occupied with a take prompt, or empty with an attach prompt. It passes taking (Interact) and
 * storing (UseItem) to the storage's Begin, together with its own slot.
 */
using UnityEngine;

namespace TelneRex
{
    // One slot of a weapon or shield rack. Three slots:
    //
    //   0 shield       - the shield saddle
    //   1 short weapon - the forked end
    //   2 long weapon  - the shoe
    //
    // The slot itself stores nothing; it forwards hover and interaction to the rack's storage.
    public sealed class RackSlot : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Slot index: 0 is the shield saddle, 1 the short-weapon fork and 2 the long-weapon shoe.
        /// Any other value still works but is shown as "Equipment rack".
        /// </summary>
        public int m_slot;
        private RackStorage storage;

        private RackStorage Storage
        {
            get
            {
                // Looked up lazily and cached; Unity's null check means a destroyed storage is
                // looked up again.
                if (!storage) storage = this.GetComponentInParent<RackStorage>();
                return storage;
            }
        }

        public string GetHoverName()
        {
            switch (m_slot)
            {
                case 0: return "Shield saddle";
                case 1: return "Short weapon fork";
                case 2: return "Long weapon shoe";
                default: return "Equipment rack";
            }
        }

        public string GetHoverText()
        {
            RackStorage rack = Storage;
            if (!rack || !Player.m_localPlayer) return string.Empty;
            string text = GetHoverName();
            if (!PrivateArea.CheckAccess(rack.transform.position, 0f, false, false))
                text += "\n$piece_noaccess";
            else if (rack.Occupied(m_slot))
            {
                // An occupied slot whose stored prefab is missing or has no ItemDrop reads "Stored
                // equipment unavailable" instead of showing a take prompt.
                GameObject prefab = rack.StoredPrefab(m_slot);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                text += drop
                    ? " (" + drop.m_itemData.m_shared.m_name + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_itemstand_take"
                    : "\nStored equipment unavailable";
            }
            else text += "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach";
            return Localization.instance.Localize(text);
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use key is ignored; a null item asks the storage to take from this slot.
            // Returns false when no parent RackStorage exists.
            return !hold && Storage && Storage.Begin(this, user, null);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return item != null && Storage && Storage.Begin(this, user, item);
        }
    }
}
