// Stand-in for the game's interactive piece components (doors, chairs, beds, containers, item
// stands, fireplaces and smoke, crafting and cooking stations, wards) and the ship parts, each with
// the fields the plugin sets and reads and the game's side of their use, in plain form.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;

public class Switch : MonoBehaviour { }
public class EffectArea : MonoBehaviour { }
public class ParticleIntensityScaler : MonoBehaviour { public int m_quality = 1; public void SetQuality(int quality) { m_quality = quality; } }
public class ItemStyle : MonoBehaviour, IEquipmentVisual { public int m_variant; public void Setup(int variant) { m_variant = variant; } }
public class Ship : MonoBehaviour
{
    public float m_waterLevelOffset = 1f, m_forceDistance = 1f, m_force = 0.5f, m_damping = 0.05f, m_backwardForce = 0.5f;
    [SerializeField] private BoxCollider m_floatCollider;
}
public class ShipControlls : MonoBehaviour { public Transform m_attachPoint; }

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (State() == 0 ? "$piece_door_open" : "$piece_door_close")); }
    private int State() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0; }
    // Opens away from the user: 1 when the user stands in front (+z side), -1 behind; shuts to 0.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        int next = 0;
        if (State() == 0) next = Vector3.Dot(user.transform.position - transform.position, transform.forward) >= 0f ? 1 : -1;
        m_nview.GetZDO().Set(ZDOVars.s_state, next);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;
    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use"); }
    /// <summary>
    /// m_useDistance is ignored here, while the game's chair refuses users who are too far away.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var p = user as Player;
        if (hold || p == null || m_attachPoint == null) return false;
        p.AttachStart(m_attachPoint, m_detachOffset);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    public string GetHoverName() { return "$piece_bed"; }
    public string GetHoverText() { return Localization.instance.Localize("$piece_bed\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_setspawn"); }
    /// <summary>
    /// Sets the spawn point with no ownership or sleep checks, unlike the game's bed.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var p = user as Player;
        if (hold || p == null) return false;
        p.SetSpawnPoint(m_spawnPoint != null ? m_spawnPoint.position : transform.position);
        p.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    private Inventory m_inventory;
    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open"); }
    public Inventory GetInventory() { if (m_inventory == null) m_inventory = new Inventory(m_name, m_width, m_height); return m_inventory; }
    /// <summary>
    /// Prints the size instead of opening the container window, as the game does.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        var inv = GetInventory();
        Terminal.Print("Opened " + Localization.instance.Localize(inv.m_name) + " (" + inv.m_width + "x" + inv.m_height + ")");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_itemstand";
    public Transform m_attachOther;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return Localization.instance.Localize(m_name + (HaveAttachment() ? " (" + m_nview.GetZDO().GetString("item") + ")" : "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_itemstand_attach")); }
    public bool HaveAttachment() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString("item") != ""; }
    /// <summary>
    /// Always false here, whereas the game's stand hands back its attached item on use.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) { return false; }
    // Both lists empty accepts any item; otherwise its type or its prefab must be listed.
    private bool CanAttach(ItemDrop.ItemData item)
    {
        if (m_supportedTypes.Count == 0 && m_supportedItems.Count == 0) return true;
        if (m_supportedTypes.Contains(item.m_shared.m_itemType)) return true;
        foreach (var d in m_supportedItems) if (d != null && item.m_dropPrefab != null && d.name == item.m_dropPrefab.name) return true;
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || HaveAttachment()) return false;
        if (!CanAttach(item)) { user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach"); return true; }
        m_nview.GetZDO().Set("item", item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        user.GetInventory().RemoveOneItem(item);
        var at = m_attachOther != null ? m_attachOther : transform;
        new GameObject("attached_" + item.m_shared.m_name).transform.SetParent(at, false);
        user.Message(MessageHud.MessageType.Center, "Attached " + item.m_shared.m_name + " at " + at.position.ToString("F2"));
        return true;
    }
}

public class SmokeSpawner : MonoBehaviour
{
    public float m_interval = 0.5f;
    public float m_testRadius = 0.5f;
    public LayerMask m_testMask;
    private float m_lastSpawnTime;
    // Blocked while a solid collider overlaps the test sphere.
    public bool IsBlocked() { return Physics.OverlapSphere(transform.position, m_testRadius, m_testMask).Length > 0; }
    private void Update() { if (Time.time - m_lastSpawnTime >= m_interval && !IsBlocked()) m_lastSpawnTime = Time.time; }
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_maxFuel = 10f, m_secPerFuel = 300f;
    public float m_coverCheckOffset = 0.5f;
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
    public SmokeSpawner m_smokeSpawner;
    public ItemDrop m_fuelItem;
    private ZNetView m_nview;
    private bool m_blocked, m_wet;
    private int m_solidRayMask;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, 0f);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }
    private float Fuel() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f; }
    public bool IsBurning() { return Fuel() > 0f && !m_wet; }
    internal static bool BurningNear(Vector3 point, float range)
    {
        foreach (var f in FindObjectsOfType<Fireplace>()) if (f.IsBurning() && Vector3.Distance(f.transform.position, point) <= range) return true;
        return false;
    }
    // Wet when it rains and a ray up from the cover point finds nothing; fuel burns down while lit.
    private void UpdateFireplace()
    {
        if (!m_nview.IsValid()) return;
        m_blocked = m_smokeSpawner != null && m_smokeSpawner.IsBlocked();
        m_wet = EnvMan.IsWet() && !Physics.Raycast(transform.position + Vector3.up * m_coverCheckOffset, Vector3.up, 10f, m_solidRayMask);
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || Fuel() <= 0f) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, Fuel() - Time.deltaTime / m_secPerFuel));
    }
    private void RPC_AddFuel(long sender)
    {
        if (Fuel() + 1f > m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Fuel() + 1f);
        if (m_enabledObject != null) m_enabledObject.SetActive(true);
    }
    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return Localization.instance.Localize(m_name + " ( $piece_fire_fuel " + Mathf.Ceil(Fuel()) + "/" + m_maxFuel + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use"); }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null) return false;
        var fuel = user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        if (fuel == null) { user.Message(MessageHud.MessageType.Center, "$msg_outof " + m_fuelItem.m_itemData.m_shared.m_name); return false; }
        return UseItem(user, fuel);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (Fuel() + 1f > m_maxFuel) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return true; }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddFuel");
        user.Message(MessageHud.MessageType.Center, "$msg_fireadding " + item.m_shared.m_name);
        return true;
    }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    [SerializeField] private bool m_craftRequireRoof = true;
    [SerializeField] private bool m_craftRequireFire;
    [SerializeField] private Transform m_roofCheckPoint, m_connectionPoint;
    [SerializeField] private GameObject m_haveFireObject, m_inUseObject, m_areaMarker;
    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use"); }
    public float GetHoverOffset() { return 1f; }
    // Used when it needs no fire, or a fire burns within 2 m of it.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_craftRequireFire && !Fireplace.BurningNear(transform.position, 2f)) { user.Message(MessageHud.MessageType.Center, "$msg_needfire"); return false; }
        user.Message(MessageHud.MessageType.Center, "Using " + m_name);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }
    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public Transform[] m_fireCheckPoints = new Transform[0];
    public float m_fireCheckRadius = 0.5f;
    public ItemDrop m_overCookedItem;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ParticleSystem[] m_donePS = new ParticleSystem[0], m_burntPS = new ParticleSystem[0];
    public bool m_requireFire = true, m_useFuel;
    public Switch m_addFoodSwitch, m_addFuelSwitch;
    [SerializeField] private bool m_moveObjectWhileCooking = true;
    [SerializeField] private GameObject m_haveFireObject, m_haveFuelObject, m_haveFoodObject;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }
    /// <summary>
    /// The body is empty here; the game's cooking station adds fuel in this RPC.
    /// </summary>
    private void RPC_AddFuel(long sender) { }
    // The game's rule: a burning fire at one of the fire check points.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsFireLit()
    {
        foreach (var p in m_fireCheckPoints) if (p != null && Fireplace.BurningNear(p.position, m_fireCheckRadius + 0.5f)) return true;
        return false;
    }
    private string Slot(int i) { return m_nview.GetZDO().GetString("slot" + i); }
    private ItemConversion Conversion(string from) { foreach (var c in m_conversion) if (c.m_from != null && c.m_from.name == from) return c; return null; }
    public string GetHoverName() { return m_name; }
    public float GetHoverOffset() { return 1f; }
    public string GetHoverText()
    {
        var s = m_name;
        if (m_nview != null && m_nview.IsValid()) for (int i = 0; i < m_slots.Length; i++) if (Slot(i) != "") s += "\n" + Slot(i);
        return Localization.instance.Localize(s + "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_cstand_cook");
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (m_requireFire && !IsFireLit()) { user.Message(MessageHud.MessageType.Center, "$msg_needfire"); return false; }
        if (item.m_dropPrefab == null || Conversion(item.m_dropPrefab.name) == null) { user.Message(MessageHud.MessageType.Center, "$msg_cantcook"); return false; }
        for (int i = 0; i < m_slots.Length; i++)
            if (Slot(i) == "")
            {
                m_nview.GetZDO().Set("slot" + i, item.m_dropPrefab.name);
                user.GetInventory().RemoveOneItem(item);
                user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
                return true;
            }
        user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
        return false;
    }
    // Takes the first item back off its slot.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        for (int i = 0; i < m_slots.Length; i++)
            if (Slot(i) != "")
            {
                var prefab = ObjectDB.instance.GetItemPrefab(Slot(i));
                m_nview.GetZDO().Set("slot" + i, "");
                if (prefab != null) user.GetInventory().AddItem(prefab, 1);
                return true;
            }
        return false;
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    private void Awake() { s_allAreas.Add(this); }
    private void OnDestroy() { s_allAreas.Remove(this); }
    // Refused inside an enabled ward that does not permit the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var me = Player.m_localPlayer;
        foreach (var a in s_allAreas)
            if (a && a.m_enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius
                && (me == null || !a.m_permitted.Contains(me.GetPlayerID()))) return false;
        return true;
    }
}
