/*
 * Stores up to three rack items, in slots 0 to 2, directly in a piece's ZDO, with per-slot keys
 * for the item prefab hash, variant, serialized item data and a revision counter. TryDeposit moves
 * exactly one item from a player's inventory into a free slot, and TryDrop turns a stored item
 * back into a world drop and empties the slot. The payload is written before the item hash is set
 * and the hash is cleared before the payload is removed, so this code only publishes a nonzero
 * hash while its data is present. Each successful change bumps that slot's revision.
 */
using System;
using UnityEngine;

namespace TelneRex
{
    // Item-rack state lives directly in the piece ZDO.
    internal static class RackItemStore
    {
        /// <summary>
        /// Per-slot key hashes; for example Items[1] is the stable hash of "1_item".
        /// </summary>
        private static readonly int[] Items = Keys("_item");
        private static readonly int[] Variants = Keys("_variant");
        private static readonly int[] Payloads = Keys("_itemData");
        private static readonly int[] Revisions = Keys("_vrhRackRevision");

        private static int[] Keys(string suffix)
        {
            return new[]
            {
                ("0" + suffix).GetStableHashCode(),
                ("1" + suffix).GetStableHashCode(),
                ("2" + suffix).GetStableHashCode()
            };
        }

        /// <summary>
        /// Slots are 0, 1 and 2; every accessor returns 0 or null for any other value.
        /// </summary>
        internal static bool Valid(int slot)
        {
            return slot >= 0 && slot < 3;
        }

        internal static int ItemHash(ZDO zdo, int slot)
        {
            return !Valid(slot) ? 0 : zdo.GetInt(Items[slot], 0);
        }

        internal static int Variant(ZDO zdo, int slot)
        {
            return !Valid(slot) ? 0 : zdo.GetInt(Variants[slot], 0);
        }

        internal static int Revision(ZDO zdo, int slot)
        {
            return !Valid(slot) ? 0 : zdo.GetInt(Revisions[slot], 0);
        }

        internal static byte[] Payload(ZDO zdo, int slot)
        {
            return !Valid(slot) ? null : zdo.GetByteArray(Payloads[slot], null);
        }

        internal static bool TryDeposit(ZDO zdo, int slot, Player player, ItemDrop.ItemData item)
        {
            // Rejects an invalid or occupied slot, a missing or empty item, a prefab the slot does
            // not accept according to RackVisual, a quality below 1, a variant that could not be
            // restored later, and an item not in this player's inventory.
            if (!Valid(slot) || ItemHash(zdo, slot) != 0 || item == null || !item.m_dropPrefab || item.m_stack <= 0 ||
                !RackVisual.Accepts(slot, item.m_dropPrefab.name))
            {
                return false;
            }

            if (item.m_quality < 1 || !CanRestoreVariant(item))
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (!inventory.ContainsItem(item))
            {
                return false;
            }

            // Store one clone and remove exactly one item from the inventory.
            ItemDrop.ItemData stored = item.Clone();
            // The clone is stored unequipped with a stack of 1, whatever the source stack.
            stored.m_equipped = false;
            stored.m_stack = 1;
            int hash = stored.m_dropPrefab.name.GetStableHashCode();
            bool removed = false;

            try
            {
                // Payload and variant are written first; the item hash that marks the slot
                // occupied is set only after removal succeeds.
                ItemDrop.SaveToZDO(stored, zdo, slot);
                zdo.Set(Variants[slot], stored.m_variant);
                player.UnequipItem(item, true);
                int stackBeforeRemoval = item.m_stack;
                try
                {
                    removed = inventory.RemoveOneItem(item);
                }
                catch
                {
                    // Only a clearly completed removal is allowed to commit.
                    if (stackBeforeRemoval > 1 ? item.m_stack >= stackBeforeRemoval : inventory.ContainsItem(item))
                    {
                        // Rethrows when the removal clearly did not happen: with a stack above 1
                        // the stack did not shrink, and with a single item it is still in the
                        // inventory. A stack of 5 left at 4 counts as removed.
                        throw;
                    }
                    removed = true;
                }
            }
            finally
            {
                // If removal failed or threw, the variant and payload written above are cleared so
                // the slot stays empty.
                if (!removed)
                {
                    zdo.RemoveInt(Variants[slot]);
                    zdo.RemoveByteArray(Payloads[slot]);
                }
            }

            if (!removed)
            {
                return false;
            }

            zdo.Set(Items[slot], hash);
            // The revision goes up on every successful deposit and recovery.
            zdo.Set(Revisions[slot], Revision(zdo, slot) + 1);
            return true;
        }

        internal static bool TryDrop(ZDO zdo, int slot, Vector3 position, Quaternion rotation)
        {
            if (!Valid(slot))
            {
                return false;
            }

            int hash = ItemHash(zdo, slot);
            // An empty slot counts as success, since nothing needed dropping.
            if (hash == 0)
            {
                return true;
            }

            try
            {
                return Recover(zdo, slot, hash, position, rotation);
            }
            catch (Exception exception)
            {
                // Exceptions become false after logging, leaving the slot as Recover left it.
                Debug.LogWarning("[TelneRex] Cannot recover rack slot " + slot + ": " + exception);
                return false;
            }
        }

        private static bool CanRestoreVariant(ItemDrop.ItemData item)
        {
            // Variant 0 is always accepted; otherwise it must be below the item's variant count,
            // so with 3 variants only 0, 1 and 2 pass.
            return item.m_variant == 0 || item.m_variant > 0 && item.m_variant < item.m_shared.m_variants;
        }

        private static bool Recover(ZDO zdo, int slot, int hash, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            byte[] payload = Payload(zdo, slot);
            // Recovery needs a known prefab with ItemDrop and ZNetView, and a payload longer than
            // two bytes.
            if (!itemDrop || !prefab.GetComponent<ZNetView>() || payload == null || payload.Length <= 2)
            {
                return false;
            }

            ZPackage package = new ZPackage(payload);
            // The first byte is the item format version; only 108 to 110 are read.
            Version.Item fileVersion = (Version.Item)package.ReadByte();
            if ((int)fileVersion < 108 || (int)fileVersion > 110)
            {
                return false;
            }

            // Accept only a payload that parses as exactly one item of the stored prefab.
            if (ItemDrop.ItemData.Load(package, new ItemDrop.ItemData(), fileVersion) != hash ||
                package.GetPos() != package.Size())
            {
                return false;
            }

            // The actual item is rebuilt from a clone of the prefab's item data loaded from the
            // slot's ZDO keys, and must be a single item whose variant matches the stored variant
            // key.
            ItemDrop.ItemData restored = itemDrop.m_itemData.Clone();
            restored.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(restored, zdo, slot);
            if (restored.m_stack != 1 || restored.m_variant != Variant(zdo, slot) || restored.m_quality < 1 ||
                !CanRestoreVariant(restored))
            {
                return false;
            }

            restored.m_equipped = false;

            GameObject dropped = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (!dropped)
            {
                return false;
            }

            bool clearedSlot = false;
            try
            {
                ZNetView netView = dropped.GetComponent<ZNetView>();
                // Only a drop this client owns receives the item data; otherwise finally destroys
                // it and the slot stays filled.
                if (!netView || !netView.IsOwner())
                {
                    return false;
                }

                ItemDrop droppedItem = dropped.GetComponent<ItemDrop>();
                droppedItem.m_itemData = restored;
                droppedItem.SetQuality(restored.m_quality);
                // The restored data is written to the dropped object's ZDO, so the drop carries
                // the exact stored item.
                ItemDrop.SaveToZDO(restored, netView.GetZDO(), -1);

                zdo.Set(Items[slot], 0);
                // Publish the empty slot before discarding the stored payload.
                clearedSlot = true;
                zdo.RemoveInt(Variants[slot]);
                zdo.RemoveByteArray(Payloads[slot]);
                zdo.Set(Revisions[slot], Revision(zdo, slot) + 1);
                return true;
            }
            finally
            {
                // Any early return or exception before the slot was cleared destroys the spawned
                // drop, so the item is not left both on the rack and in the world.
                if (!clearedSlot)
                {
                    ZNetScene.instance.Destroy(dropped);
                }
            }
        }
    }
}
