// Stand-in for the game's content registries and building pieces: ObjectDB, ZNetScene, ItemDrop
// with its item data, PieceTable, Piece and WearNTear (health in the ZDO, support by a plain rule,
// rain and water wear). The game's simulation is not rebuilt.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IEquipmentVisual { void Setup(int variant); }
public class HitData { }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateRegisters(); }
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var i in m_items) if (i != null) m_itemByHash[i.name.GetStableHashCode()] = i;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); UpdateRegisters(); }
    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }
    public GameObject GetItemPrefab(int hash) { GameObject g; return m_itemByHash.TryGetValue(hash, out g) ? g : null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { GameObject g; return m_namedPrefabs.TryGetValue(hash, out g) ? g : null; }
    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo) { m_instances.Remove(zdo); }
    public GameObject FindInstance(ZDOID id)
    {
        foreach (var kv in m_instances) if (kv.Key.m_uid.Equals(id) && kv.Value) return kv.Value.gameObject;
        return null;
    }
    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null) ZDOMan.instance.DestroyZDO(nv.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Torch, Tool, Trophy, Misc }
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_variants;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); return c; }

        // The item's fields after the version byte; Load reads them back and answers with the hash
        // of the prefab name.
        internal void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name : "");
            pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_quality); pkg.Write(m_variant); pkg.Write(m_equipped);
        }
        public static int Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            string prefab = pkg.ReadString();
            item.m_stack = pkg.ReadInt(); item.m_durability = pkg.ReadSingle(); item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt(); item.m_equipped = pkg.ReadBool();
            return prefab.GetStableHashCode();
        }
    }

    private static int Key(int index) { return ((index < 0 ? "" : index + "_") + "itemData").GetStableHashCode(); }
    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1)
    {
        var pkg = new ZPackage();
        pkg.Write((byte)Version.Item.Current);
        item.Save(pkg);
        zdo.Set(Key(index), pkg.GetArray());
    }
    public static void LoadFromZDO(ItemData item, ZDO zdo, int index = -1)
    {
        var data = zdo.GetByteArray(Key(index), null);
        if (data == null) return;
        var pkg = new ZPackage(data);
        var version = (Version.Item)pkg.ReadByte();
        ItemData.Load(pkg, item, version);
    }
    public void SetQuality(int quality) { m_itemData.m_quality = quality; }
    private void Awake() { if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetView.PrefabName(name)); }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, All = 100 }
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }
    [Flags] public enum UsageTagFlags { None = 0, Ship = 1, Cart = 2 }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_groundOnly;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) s_allPieces.Add(this);
    }
    private void OnDestroy() { s_allPieces.Remove(this); }
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece && piece.gameObject.activeInHierarchy && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public GameObject m_new, m_worn, m_broken;
    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public Renderer[] m_nonSolidRenderers = new Renderer[0];
    private ZNetView m_nview;
    private bool m_haveRoof;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_allInstances.Add(this);
        InvokeRepeating("UpdateWear", 1f, 1f);
    }
    private void OnDestroy() { s_allInstances.Remove(this); }
    public static List<WearNTear> GetAllInstances() { return s_allInstances; }
    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid()) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    // Rain wears a piece without a roof, and water one under the water level, while its no-roof
    // wear is on.
    private void UpdateWear()
    {
        if (!m_nview.IsValid()) return;
        m_haveRoof = HaveRoof();
        if (m_noRoofWear && IsWet() && m_nview.IsOwner())
        {
            var zdo = m_nview.GetZDO();
            float h = zdo.GetFloat(ZDOVars.s_health, m_health) - m_health * 0.01f;
            zdo.Set(ZDOVars.s_health, h);
            if (h <= 0f) Destroy(null, false);
        }
    }
    private bool HaveRoof()
    {
        foreach (var hit in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.up, 100f, LayerMask.GetMask("piece")))
            if (hit.collider.GetComponentInParent<WearNTear>() != this) return true;
        return false;
    }
    private bool IsUnderWater() { return transform.position.y < EnvMan.WaterLevel; }
    private bool IsWet() { return EnvMan.IsWet() && !m_haveRoof || IsUnderWater(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f; verticalLoss = 0.125f; return;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.07f; verticalLoss = 0.07f; return;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; horizontalLoss = 0.1f; verticalLoss = 0.0667f; return;
            case MaterialType.Marble: case MaterialType.Ashstone: case MaterialType.Ancient: maxSupport = 1500f; minSupport = 100f; horizontalLoss = 0.5f; verticalLoss = 0.1f; return;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.15f; verticalLoss = 0.1f; return;
        }
    }

    // A piece on the ground has its max support; one resting on others takes the best of theirs
    // less its loss (vertical from below, horizontal from the side), capped at its own max.
    public float GetSupport() { return Support(new HashSet<WearNTear>()); }
    private float Support(HashSet<WearNTear> seen)
    {
        float max, min, hLoss, vLoss;
        GetMaterialProperties(out max, out min, out hLoss, out vLoss);
        var box = Box();
        if (box.min.y <= EnvMan.GroundLevel + 0.05f) return max;
        seen.Add(this);
        float best = 0f;
        var query = box; query.Expand(0.1f);
        foreach (var c in Physics.OverlapBox(query.center, query.extents, Quaternion.identity, LayerMask.GetMask("piece", "piece_nonsolid", "Default")))
        {
            var other = c.GetComponentInParent<WearNTear>();
            if (other == null || seen.Contains(other)) continue;
            var ob = other.Box();
            bool below = ob.max.y <= box.min.y + 0.1f;
            float s = other.Support(new HashSet<WearNTear>(seen));
            float lossFrac = below ? vLoss : hLoss;
            s = Mathf.Min(s, max) - max * lossFrac;
            if (s > best) best = s;
        }
        return best;
    }
    private Bounds Box()
    {
        bool any = false; var b = new Bounds(transform.position, Vector3.zero);
        foreach (var c in GetComponentsInChildren<Collider>())
            if (!c.isTrigger) { if (any) b.Encapsulate(c.bounds); else { b = c.bounds; any = true; } }
        return b;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        // Both arguments are ignored, so no resources drop and no effects play; the game drops the
        // piece's resources unless blockDrop is set.
        if (m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public static class EnvMan
{
    /// <summary>
    /// The game's sea level is 30, not -1, so a position counted as under water here may not be in
    /// the game.
    /// </summary>
    public const float WaterLevel = -1f, GroundLevel = 0f;
    // Stand-in weather: rain, when set.
    public static bool s_raining;
    public static bool IsWet() { return s_raining; }
}
