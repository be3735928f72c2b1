// Stand-in for the game's player and its surroundings: Character, Humanoid and Player (crosshair,
// interaction, inventory, seats, spawn point, piece placement with its ghost), the console
// (Terminal), messages, localization, the game camera and held buttons. Plain: no animation, no
// movement physics, no HUD.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }
public class GameCamera : MonoBehaviour { public static GameCamera instance { get; private set; } private void Awake() { instance = this; } }

public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();
    /// <summary>
    /// Only buttons set by Hold count as pressed, unlike the game, which reads the player's real
    /// input.
    /// </summary>
    public static bool GetButton(string name) { return s_held.Contains(name); }
    // Stand-in: the host holds and releases buttons.
    public static void Hold(string name) { s_held.Add(name); }
    public static void Release(string name) { s_held.Remove(name); }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }, { "KEY_HotbarUse", "1-8" }, { "piece_use", "Use" }, { "piece_noaccess", "You have no access" },
        { "piece_itemstand_take", "Take" }, { "piece_itemstand_attach", "Attach" }, { "piece_itemstand", "Item stand" },
        { "piece_armorstand_cantattach", "Can't attach this item" }, { "piece_itemstand_cantattach", "Can't attach this item" },
        { "piece_chair", "Chair" }, { "piece_bed", "Bed" }, { "piece_bed_setspawn", "Set spawn" }, { "msg_spawnpointset", "Spawn point set" },
        { "piece_door_open", "Open" }, { "piece_door_close", "Close" }, { "piece_container_open", "Open" },
        { "piece_fire_fuel", "Fuel" }, { "msg_needfire", "Needs a fire" }, { "msg_cantcook", "Can't cook that" },
        { "msg_nocookroom", "No room" }, { "msg_added", "Added" }, { "msg_fireadding", "Adding" }, { "msg_cantaddmore", "Can't add more" },
        { "msg_outof", "Out of" }, { "piece_cstand_cook", "Cook" },
        { "item_wood", "Wood" }, { "item_stone", "Stone" }, { "item_hammer", "Hammer" }, { "item_coal", "Coal" },
        { "item_meat_raw", "Raw meat" }, { "item_meat_cooked", "Cooked meat" }, { "item_shield_wood", "Wood shield" },
        { "item_sword_iron", "Iron sword" }, { "item_battleaxe", "Battleaxe" },
        { "piece_cauldron", "Cauldron" }, { "piece_cookingstation", "Cooking station" }, { "piece_workbench", "Workbench" },
        { "piece_stonecutter", "Stonecutter" }, { "piece_fire", "Campfire" }, { "piece_chest_wood", "Chest" }, { "ship_raft", "Raft" },
        { "piece_woodwall", "Wood wall" }, { "piece_stonewall", "Stone wall" }, { "piece_wooddoor", "Wood door" }
    };
    // $tokens become their English words; an unknown token stays as written.
    public string Localize(string text)
    {
        if (text == null) return "";
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => { string w; return m_words.TryGetValue(m.Groups[1].Value, out w) ? w : m.Value; });
    }
}

public class Inventory
{
    public string m_name; public int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItem(string name) { foreach (var i in m_inventory) if (i.m_shared.m_name == name || i.m_dropPrefab != null && i.m_dropPrefab.name == name) return i; return null; }
    // Adds to a stack of the same prefab, else as a new item made from the prefab's data.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var have = GetItem(prefab.name);
        if (have != null && have.m_shared.m_maxStackSize > 1) { have.m_stack += amount; return have; }
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = amount;
        m_inventory.Add(item);
        return item;
    }
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// Always false in this stub, whereas the game's character reports its real state.
    /// </summary>
    public bool IsDead() { return false; }
    /// <summary>
    /// Always false in this stub, whereas the game's character reports its real state.
    /// </summary>
    public bool IsTeleporting() { return false; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() { return m_inventory; }
    /// <summary>
    /// Only clears the flag; the game's humanoid also updates its equipment and visuals.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) item.m_equipped = false; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public float m_maxInteractDistance = 5f;
    private GameObject m_placementGhost;
    private GameObject m_buildPiece;
    private int m_placeRayMask;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private Vector3 m_spawnPoint;

    protected override void Awake()
    {
        base.Awake();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }
    public long GetPlayerID() { return ZDOMan.GetSessionID(); }
    /// <summary>
    /// Prints to the console, whereas the game shows the text on the message HUD.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Terminal.Print("Message: " + Localization.instance.Localize(msg));
    }

    public void AttachStart(Transform attachPoint, Vector3 detachOffset) { m_attachPoint = attachPoint; m_detachOffset = detachOffset; transform.position = attachPoint.position; transform.rotation = attachPoint.rotation; }
    public void AttachStop() { if (m_attachPoint != null) transform.position = m_attachPoint.position + m_detachOffset; m_attachPoint = null; }
    public bool IsAttached() { return m_attachPoint != null; }
    public void SetSpawnPoint(Vector3 point) { m_spawnPoint = point; }
    public Vector3 GetSpawnPoint() { return m_spawnPoint; }

    private void LateUpdateAttach() { if (m_attachPoint != null) transform.position = m_attachPoint.position; }
    private void Update()
    {
        LateUpdateAttach();
        if (m_buildPiece != null) UpdatePlacementGhost(false);
    }

    // What is under the crosshair: the nearest collider on the eye's ray within reach.
    public GameObject GetHoverObject()
    {
        var eye = m_eye != null ? m_eye : transform;
        GameObject best = null; float bestD = float.MaxValue;
        foreach (var h in Physics.RaycastAll(eye.position, eye.forward, m_maxInteractDistance, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "item")))
            if (h.distance < bestD && h.collider.GetComponentInParent<Player>() == null) { bestD = h.distance; best = h.collider.gameObject; }
        return best;
    }
    private static T InParents<T>(GameObject go) where T : class { return go != null ? go.GetComponentInParent<T>() : null; }
    public string GetHoverText() { var h = InParents<Hoverable>(GetHoverObject()); return h != null ? h.GetHoverText() : ""; }
    // The game's E: stands up when seated, else uses what is under the crosshair.
    public bool Interact(bool hold, bool alt)
    {
        if (IsAttached()) { AttachStop(); return true; }
        var i = InParents<Interactable>(GetHoverObject());
        return i != null && i.Interact(this, hold, alt);
    }
    public bool UseItem(ItemDrop.ItemData item)
    {
        var i = InParents<Interactable>(GetHoverObject());
        if (i == null || item == null) return false;
        return i.UseItem(this, item);
    }

    // Selects a piece to place; its ghost is an uninitialised copy that follows the crosshair.
    public void SetSelectedPiece(GameObject prefab)
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_buildPiece = prefab; m_placementGhost = null;
        if (prefab == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = UnityEngine.Object.Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        foreach (var c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        UpdatePlacementGhost(false);
    }
    public GameObject GetPlacementGhost() { return m_placementGhost; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        var eye = m_eye != null ? m_eye : transform;
        RaycastHit hit;
        if (Physics.Raycast(eye.position, eye.forward, out hit, 50f, m_placeRayMask)) { m_placementGhost.SetActive(true); m_placementGhost.transform.position = hit.point; }
        else if (eye.forward.y < -1e-4f) { m_placementGhost.SetActive(true); m_placementGhost.transform.position = eye.position + eye.forward * ((EnvMan.GroundLevel - eye.position.y) / eye.forward.y); }
        else { m_placementGhost.SetActive(false); return; }
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
    }
    // Places the selected piece where its ghost stands.
    public GameObject PlacePiece()
    {
        if (m_buildPiece == null || m_placementGhost == null || !m_placementGhost.activeSelf) return null;
        return UnityEngine.Object.Instantiate(m_buildPiece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
    }
    // The hammer's removal of the piece under the crosshair.
    public bool RemovePiece()
    {
        var wnt = InParents<WearNTear>(GetHoverObject());
        if (wnt == null) return false;
        wnt.Destroy(null, false);
        return true;
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public class ConsoleEventArgs
    {
        public string[] Args; public Terminal Context;
        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
    }
    public class ConsoleCommand
    {
        public string Command, Description; public bool IsSecret;
        private readonly ConsoleEvent m_action;
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isSecret = false)
        {
            Command = command; Description = description; m_action = action; IsSecret = isSecret;
            commands[command.ToLowerInvariant()] = this;
        }
        public void RunAction(ConsoleEventArgs args) { m_action(args); }
    }
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;

    protected virtual void Awake() { InitTerminal(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows the commands", args => { foreach (var c in commands.Values) if (!c.IsSecret) args.Context.AddString(c.Command + " - " + c.Description); });
    }
    public static void Print(string line) { System.Console.Out.WriteLine(line); }
    public void AddString(string text) { Print(text); }
    public void TryRunCommand(string text)
    {
        var parts = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        ConsoleCommand cmd;
        if (!commands.TryGetValue(parts[0].ToLowerInvariant(), out cmd)) { AddString("Unknown command: " + parts[0]); return; }
        cmd.RunAction(new ConsoleEventArgs { Args = parts, Context = this });
    }
}
