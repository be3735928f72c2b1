// The start: does the host's part. It loads the plugin as BepInEx does, starts the world, then
// reads console lines from standard input until end of input or "quit".
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

/// <summary>
/// Load must run before Run, because the config case dereferences Plugin and only Load sets it.
/// </summary>
public static class Host
{
    // Loads the plugin from the given location, with the settings under the working folder.
    public static TelneRex.Plugin Plugin { get; private set; }
    public static TelneRex.Plugin Load(string location)
    {
        // This is set before LoadPlugin because the BaseUnityPlugin constructor reads
        // Paths.ConfigPath once and combines it with the plugin GUID to place the .cfg file.
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Plugin = BepInEx.Bootstrap.Chainloader.LoadPlugin<TelneRex.Plugin>(location);
        GameWorld.Start();
        return Plugin;
    }

    /// <summary>
    /// Adding 0f turns a negative zero into positive zero, so a coordinate such as -0.004 prints as
    /// 0.00 rather than -0.00.
    /// </summary>
    private static string Pose(Transform t)
    {
        // Yaw is rounded to tenths before it is wrapped, so 359.97 becomes 360.0 and Repeat maps
        // that to 0.0. Mathf.Round sends halves to the even neighbour, so a yaw of 12.25 gives
        // 12.2.
        float yaw = Mathf.Repeat(Mathf.Round(t.eulerAngles.y * 10f) / 10f, 360f) + 0f;
        var p = t.position;
        var at = new Vector3(Mathf.Round(p.x * 100f) / 100f + 0f, Mathf.Round(p.y * 100f) / 100f + 0f, Mathf.Round(p.z * 100f) / 100f + 0f);
        return at.ToString("F2") + " yaw " + yaw.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private static void Hover(Player player)
    {
        var hit = player.GetHoverObject();
        Terminal.Print("Hover: " + (hit != null ? hit.name + ": " + player.GetHoverText() : "nothing"));
    }

    // One frame passes, so the ghost of a selected piece follows the crosshair; its pose is printed.
    private static void Frame(Player player)
    {
        Loop.Advance(Loop.Frame);
        var ghost = player.GetPlacementGhost();
        if (ghost != null) Terminal.Print("Ghost " + ghost.name + " at " + Pose(ghost.transform));
    }

    /// <summary>
    /// Parsing uses the invariant culture, so 1.5 reads the same under any system locale. A
    /// malformed number throws FormatException, and nothing here catches it, so it ends Main.
    /// </summary>
    private static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

    // Runs one console line: a host line, else a registered console command.
    public static void Run(string line)
    {
        // Only spaces separate tokens, and empty pieces are dropped, so repeated spaces do no harm
        // but a tab is not a separator. A command that is missing a required argument throws
        // IndexOutOfRangeException, which is not caught.
        var a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // A blank line returns here, before the switch, so Loop.RunStarts below does not run for
        // it.
        if (a.Length == 0) return;
        var player = GameWorld.Player;
        switch (a[0])
        {
            case "spawn":
                var prefab = ZNetScene.instance.GetPrefab(a[1]);
                if (prefab == null) { Terminal.Print("spawn: no prefab " + a[1]); break; }
                // Coordinates are used only when all three are given, which makes five tokens.
                // Otherwise the prefab goes three units ahead of the player: a player at (0, 0, 0)
                // facing (0, 0, 1) gives (0, 0, 3).
                var pos = a.Length >= 5 ? new Vector3(F(a[2]), F(a[3]), F(a[4])) : player.transform.position + player.transform.forward * 3f;
                // An optional sixth token is the yaw in degrees, and the rotation is about the
                // vertical axis only.
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, a.Length >= 6 ? F(a[5]) : 0f, 0f));
                Terminal.Print("Spawned " + go.name + " at " + go.transform.position.ToString("F2"));
                break;
            case "look":
                GameWorld.Look(new Vector3(F(a[1]), F(a[2]), F(a[3])));
                Frame(player);
                Hover(player);
                break;
            case "use":
                // Seating is checked whatever Interact returned, and the hover line is printed
                // only when the player is not attached.
                if (!player.Interact(false, false)) Terminal.Print("use: nothing happened");
                if (player.IsAttached()) Terminal.Print("Seated at " + player.transform.position.ToString("F2"));
                else Hover(player);
                break;
            case "give":
                var item = ObjectDB.instance.GetItemPrefab(a[1]);
                if (item == null) { Terminal.Print("give: no item " + a[1]); break; }
                var given = player.GetInventory().AddItem(item, a.Length > 2 ? int.Parse(a[2], CultureInfo.InvariantCulture) : 1);
                Terminal.Print("Inventory: " + given.m_stack + " " + a[1]);
                break;
            case "useitem":
                var held = player.GetInventory().GetItem(a[1]);
                if (held == null) Terminal.Print("useitem: no " + a[1] + " in the inventory");
                else if (!player.UseItem(held)) Terminal.Print("useitem: nothing happened");
                break;
            case "build":
                // The menu is read from the Hammer item prefab's shared data, so only pieces
                // listed there can be selected.
                var menu = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
                var piece = menu.Find(p => p != null && p.name == a[1]);
                if (piece == null) { Terminal.Print("build: " + a[1] + " is not in the Hammer's build menu"); break; }
                var listed = piece.GetComponent<Piece>();
                var costs = new System.Collections.Generic.List<string>();
                // Each cost prints as the item name followed by the amount, for example Wood 2.
                // The station prints as none when the piece names none.
                foreach (var r in listed.m_resources) costs.Add(r.m_resItem.name + " " + r.m_amount);
                Terminal.Print("Build menu: " + Localization.instance.Localize(listed.m_name) + " costs " + string.Join(", ", costs)
                    + ", station " + (listed.m_craftingStation != null ? listed.m_craftingStation.name : "none"));
                player.SetSelectedPiece(piece);
                Frame(player);
                break;
            case "place":
                var placed = player.PlacePiece();
                Terminal.Print(placed != null ? "Placed " + placed.name + " at " + Pose(placed.transform) : "place: nothing to place");
                break;
            case "remove":
                var hit = player.GetHoverObject();
                // The target and its name are captured before RemovePiece. The later test on
                // target uses Unity's Object truth test, which is false once the object is
                // destroyed, so a piece still alive after a successful removal is reported as
                // staying.
                var target = hit != null ? hit.GetComponentInParent<WearNTear>() : null;
                var name = target != null ? target.name : "";
                if (!player.RemovePiece()) Terminal.Print("remove: no piece under the crosshair");
                else Terminal.Print(target ? "remove: " + name + " stays" : "Removed " + name);
                break;
            case "hold":
            case "release":
                if (a[0] == "hold") ZInput.Hold(a[1]); else ZInput.Release(a[1]);
                Frame(player);
                break;
            case "config":
                // Sections are typed with underscores for spaces, because the line is split on
                // spaces: config Build_Menu Enabled false addresses section Build Menu. Only the
                // fourth token becomes the value, and an unknown setting throws
                // KeyNotFoundException.
                var entry = Plugin.Config[a[1].Replace('_', ' '), a[2]];
                // A string passed to BoxedValue is parsed to the setting's type and clamped to any
                // acceptable range. The file is saved only when the stored value changes.
                entry.BoxedValue = a[3];
                // The stored value is printed, not the typed text, so clamping is visible: 25
                // typed for a setting limited to 1 to 10 prints 10.
                Terminal.Print(a[1] + "/" + a[2] + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
                break;
            case "join":
                // Another game joins this world in-process; the example's world stays the server.
                var client = new GameObject("ZNet " + a[1]);
                // The object stays inactive while ZNet is added and m_isServer is cleared. Under
                // Unity's rules, any Awake of the component is deferred until SetActive(true), so
                // it already sees the flag as false.
                client.SetActive(false);
                var net = client.AddComponent<ZNet>();
                net.m_isServer = false;
                client.SetActive(true);
                ZNet.instance = GameWorld.Net;
                ZNet.Connect(GameWorld.Net, net, a[1]);
                Terminal.Print("Join " + a[1] + ": " + net.GetConnectionStatus());
                break;
            case "wait":
                Loop.Advance(F(a[1]));
                break;
            default:
                // Unmatched lines go to the console command runner as typed, not as the split
                // tokens.
                GameWorld.Terminal.TryRunCommand(line);
                break;
        }
        // This runs after every non-blank line, including ones that broke out early with an error
        // message. An exception thrown above skips it.
        Loop.RunStarts();
    }
}

public static class Program
{
    public static void Main()
    {
        Host.Load(typeof(TelneRex.Plugin).Assembly.Location);
        // The loop ends at end of input or when a trimmed line is exactly quit. So " quit " stops
        // the program, but "quit now" is passed to Run.
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit") Host.Run(line);
    }
}
