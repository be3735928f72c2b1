/*
 * Exercises the equipment rack on the shared world through console commands, reflection and direct
 * calls to the storage helpers. Rack tests spawn their racks at separate x positions (1200, 1250,
 * 1300 and so on), each two units north of the player. Slot state is read from the rack's ZDO
 * under keys such as "0_item", "0_variant", "0_itemData" and "0_vrhRackRevision", where the
 * leading digit is the slot index. The revision shown counts 1 after a deposit and 2 after the
 * take that follows. Any test that changes `RackGate` statics, the graphics device or the player's
 * inventory puts them back in `finally`, because later tests share that state.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TelneRex;
using UnityEngine;
using Xunit;

// The rack's art in this repository is not the reviewed art, so RackGate.ArtVerified is false; the
// tests that reach what lies behind the gate set it themselves, and put it back.
[Collection("world")]
public class RackTests
{
    private readonly World w;
    public RackTests(World world) { w = world; }
    /// <summary>
    /// ZDO fields are keyed by the game's stable string hash, so the tests hash the same names to
    /// read them.
    /// </summary>
    private static int Key(string s) { return s.GetStableHashCode(); }
    /// <summary>
    /// Read through `GameWorld.Player` on each access.
    /// </summary>
    private static Inventory Inv { get { return GameWorld.Player.GetInventory(); } }

    /// <summary>
    /// Moves the player to x first and then spawns the rack at (x,0,2); `Last()` takes the newest
    /// RackStorage as the one just spawned.
    /// </summary>
    private GameObject Rack(float x)
    {
        w.At(x, 0f);
        w.Run("spawn VRH_shield_weapon_rack " + x + " 0 2");
        return Object.FindObjectsOfType<RackStorage>().Last().gameObject;
    }
    /// <summary>
    /// `GetItem` returns the first stack by that name, so a leftover stack from an earlier test
    /// would get the variant and quality instead of the new one.
    /// </summary>
    private ItemDrop.ItemData Give(string item, int variant = 0, int quality = 1)
    {
        w.Run("give " + item);
        var i = Inv.GetItem(item); i.m_variant = variant; i.m_quality = quality;
        return i;
    }

    [Fact]
    public void DepositDisplaysAndTakeDropsTheSameItem()
    {
        RackGate.ArtVerified = true;
        try
        {
            var rack = Rack(1200f);
            var zdo = rack.GetComponent<ZNetView>().GetZDO();
            // An empty slot's hover offers keys 1-8 to attach an item.
            Assert.Contains("Hover: shield_saddle: Shield saddle\n[<color=yellow><b>1-8</b></color>] Attach", w.Run("look 1200 1.5 2.1"));
            Give("ShieldWood", 2, 3);
            w.Run("useitem ShieldWood");
            Assert.Null(Inv.GetItem("ShieldWood"));
            Assert.Equal(Key("ShieldWood"), zdo.GetInt(Key("0_item")));
            Assert.Equal(2, zdo.GetInt(Key("0_variant")));
            Assert.Equal(1, zdo.GetInt(Key("0_vrhRackRevision")));
            // The first byte of the stored payload is pinned to 110; the recovery tests below
            // change exactly this byte to make recovery fail.
            Assert.Equal(110, zdo.GetByteArray(Key("0_itemData"))[0]);
            // The displayed copy appears only after a short wait; it is the first child under the
            // slot transform.
            w.Run("wait 0.6");
            var view = rack.transform.Find("shield_saddle").Cast<Transform>().First();
            Assert.Equal("attach(Clone)", view.name);
            // The shown copy must not collide, and it carries the deposited variant 2 and quality
            // 3.
            Assert.All(view.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
            Assert.Equal(2, view.GetComponentInChildren<ItemStyle>().m_variant);
            Assert.Equal(3, view.GetComponentInChildren<ParticleIntensityScaler>().m_quality);
            // Unity's `==` on Vector3 is approximate, which allows for float error in the mount
            // offset.
            Assert.True(new Vector3(0.0099144f, 0.4050322f, -0.05f) == view.localPosition);
            Assert.Contains("Hover: shield_saddle: Shield saddle (Wood shield)\n[<color=yellow><b>E</b></color>] Take", w.Run("look 1200 1.5 2.1"));

            // Taking drops a world item with the same quality and variant and its own itemData
            // payload. It clears the slot hash and raises the revision to 2.
            w.Run("use");
            var dropped = Object.FindObjectsOfType<ItemDrop>().Last(d => d.name == "ShieldWood(Clone)");
            Assert.Equal(3, dropped.m_itemData.m_quality);
            Assert.Equal(2, dropped.m_itemData.m_variant);
            Assert.NotNull(dropped.GetComponent<ZNetView>().GetZDO().GetByteArray(Key("itemData")));
            Assert.Equal(0, zdo.GetInt(Key("0_item")));
            Assert.Equal(2, zdo.GetInt(Key("0_vrhRackRevision")));
            w.Run("wait 0.6");
            Assert.Equal(0, rack.transform.Find("shield_saddle").Cast<Transform>().Count());
        }
        finally { RackGate.ArtVerified = false; }
    }

    [Fact]
    public void TheArtGateRefusesADepositWithTheArtAsItIs()
    {
        Assert.False(RackGate.ArtVerified);
        // The start-up log records that storage is off, matching the gate being false.
        Assert.Contains("equipment rack art NOT the reviewed R13 files - rack storage off on this game", w.All());
        var rack = Rack(1250f);
        // Slot order fixes the index used in keys: the short weapon fork is slot 1, hence "1_item"
        // below.
        Assert.Equal(new[] { "shield_saddle", "short_weapon_fork", "long_weapon_shoe" }, rack.GetComponentsInChildren<RackSlot>().Select(s => s.name));
        Give("SwordIron");
        // The refusal leaves the sword in the inventory and the slot empty; removing it afterwards
        // keeps later `Give` calls from finding this stack.
        Assert.Contains("Message: Rack storage is off here: every player must run Roundhouse 0.5.19.", w.Run("look 1249.4 0.74 2.1", "useitem SwordIron"));
        Assert.NotNull(Inv.GetItem("SwordIron"));
        Assert.Equal(0, rack.GetComponent<ZNetView>().GetZDO().GetInt(Key("1_item")));
        Inv.RemoveOneItem(Inv.GetItem("SwordIron"));
    }

    [Fact]
    public void DismantlingDropsTheGearFirstAndKeepsARackItCannotEmpty()
    {
        RackGate.ArtVerified = true;
        try
        {
            var rack = Rack(1300f);
            Give("SwordIron"); Give("Battleaxe");
            w.Run("look 1299.4 0.74 2.1", "useitem SwordIron", "look 1300.6 0.93 2.1", "useitem Battleaxe", "remove");
            // Unity's bool conversion is false for a destroyed object, so this checks the
            // dismantle removed the rack.
            Assert.False(rack);
            // The sword drops within 0.01 of its slot's point rather than at the rack's origin.
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name == "SwordIron(Clone)" && Vector3.Distance(d.transform.position, new Vector3(1299.4f, 1.3f, 2.7f)) < 0.01f);
            Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name == "Battleaxe(Clone)");

            rack = Rack(1350f);
            var zdo = rack.GetComponent<ZNetView>().GetZDO();
            Give("SwordIron");
            w.Run("look 1349.4 0.74 2.1", "useitem SwordIron");
            // The test edits the array returned by `GetByteArray` and expects the rack to see the
            // change, so the sword can no longer be recovered.
            var payload = zdo.GetByteArray(Key("1_itemData"));
            payload[0] = 107;
            // At health 0 a dismantle would normally remove the rack; with unrecoverable gear it
            // must stay and come back at health 1 with a message.
            zdo.Set(ZDOVars.s_health, 0f);
            var o = w.Run("remove");
            Assert.True(rack);
            Assert.Equal(1f, zdo.GetFloat(ZDOVars.s_health));
            Assert.Contains("Rack retained until all stored equipment can be recovered.", o);
        }
        finally { RackGate.ArtVerified = false; }
    }

    /// <summary>
    /// The object is built inactive so `m_isServer` is false before Unity runs `Awake`, which
    /// happens on `SetActive(true)`.
    /// </summary>
    private ZNet Client(string name)
    {
        var go = new GameObject(name); go.SetActive(false);
        var c = go.AddComponent<ZNet>(); c.m_isServer = false;
        go.SetActive(true);
        return c;
    }

    [Fact]
    public void JoinCheckAdmitsAReadyClientAndRefusesANotReadyOne()
    {
        var server = GameWorld.Net;
        // The private static flag is read through reflection to see the server's admission state.
        var admits = AccessTools.Field(typeof(RackGate), "s_serverAdmits");
        RackGate.ArtVerified = true;
        try
        {
            var ready = Client("ready");
            ZNet.Connect(server, ready, "ready-host");
            Assert.Equal(ZNet.ConnectionStatus.Connected, ready.GetConnectionStatus());
            Assert.True(RackGate.DepositsAllowed());
            Assert.True((bool)admits.GetValue(null));
            // Dropping the art gate alone blocks deposits on the server, even with a ready peer
            // still connected.
            RackGate.ArtVerified = false;
            ZNet.instance = server;
            Assert.False(RackGate.DepositsAllowed());
            // Turning off the peer requirement does not open storage; with art verified,
            // `DepositsAllowed` stays false until the requirement is on again.
            RackGate.RequireRackPeers.Value = false;
            RackGate.ArtVerified = true;
            Assert.False(RackGate.DepositsAllowed());
            RackGate.RequireRackPeers.Value = true;
            Assert.True(RackGate.DepositsAllowed());

            RackGate.ArtVerified = false;
            var old = Client("old");
            int m = w.Mark();
            // A client with the gate off reports notready, so the server refuses it with
            // ErrorVersion, logs both lines, and clears the admits flag.
            ZNet.Connect(server, old, "old-host");
            Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, old.GetConnectionStatus());
            Assert.Contains("rack: peer old-host reports 'vrh-rack-r13.1|notready' (needs vrh-rack-r13.1|ready).", w.Since(m));
            Assert.Contains("rack: refused old-host: did not confirm the Roundhouse 0.5.19 equipment rack", w.Since(m));
            Assert.False((bool)admits.GetValue(null));
            // The flag is forced true and then destroying the refused client's ZNet sets it back
            // to false.
            admits.SetValue(null, true);
            Object.Destroy(old.gameObject);
            Assert.False((bool)admits.GetValue(null));
            Object.Destroy(ready.gameObject);
        }
        finally { RackGate.ArtVerified = false; RackGate.RequireRackPeers.Value = true; ZNet.instance = server; }
    }

    [Fact]
    public void MountsAcceptsAndApply()
    {
        // Wraps a mount list under `item_display_mounts` and parses it the way a pack sidecar
        // would be read.
        System.Func<string, Vector3[]> read = mounts => RackSetup.ReadMounts((Dictionary<string, object>)Json.Parse("{\"item_display_mounts\":" + mounts + "}"));
        var ok = read(Packs.Mounts("shield", "one_handed", "two_handed", "[0,0,1]"));
        Assert.Equal(new Vector3(-0.6f, 0.9f, 0.1f), ok[1]);
        // Each malformed list is refused as a whole (null): a duplicate mount type, a different
        // axis, a string coordinate, a duplicate slot name, and an empty list.
        Assert.Null(read(Packs.Mounts("shield", "two_handed", "two_handed", "[0,0,1]")));
        Assert.Null(read(Packs.Mounts("shield", "one_handed", "two_handed", "[1,0,0]")));
        Assert.Null(read(Packs.Mounts("shield", "one_handed", "two_handed", "[0,0,\"1\"]")));
        Assert.Null(read(Packs.Mounts("shield", "one_handed", "two_handed", "[0,0,1]").Replace("long_weapon_shoe", "shield_saddle")));
        Assert.Null(read("[]"));
        // Slot 0 takes shields, slot 1 does not, and slot 2 takes a battleaxe; non-gear items and
        // null are refused.
        Assert.True(RackVisual.Accepts(0, "ShieldWood"));
        Assert.False(RackVisual.Accepts(1, "ShieldWood"));
        Assert.True(RackVisual.Accepts(2, "Battleaxe"));
        Assert.False(RackVisual.Accepts(0, "Wood"));
        Assert.False(RackVisual.Accepts(0, null));
        var go = new GameObject("VRH_other_rack");
        int m = w.Mark();
        // A prefab not named as the rack gets no RackStorage even with valid mounts, and the
        // display is logged as disabled.
        RackSetup.Apply(go, new Meta { name = "x", rackMounts = ok }, 100);
        Assert.Null(go.GetComponent<RackStorage>());
        Assert.Contains("VRH_other_rack: display disabled.", w.Since(m));
        Object.Destroy(go);
    }

    [Fact]
    public void DepositAndRecoveryRefuseWhatTheyCannotRestore()
    {
        var zdo = ZDOMan.instance.CreateNewZDO();
        var player = GameWorld.Player;
        // Variant 5 is refused; after it is changed to 1, further refusals test an occupied slot
        // (hash 9), the wrong slot for a shield, and a clone that is not in the inventory.
        var shield = Give("ShieldWood", 5);
        Assert.False(RackItemStore.TryDeposit(zdo, 0, player, shield));
        shield.m_variant = 1;
        zdo.Set(Key("0_item"), 9);
        Assert.False(RackItemStore.TryDeposit(zdo, 0, player, shield));
        zdo.Set(Key("0_item"), 0);
        Assert.False(RackItemStore.TryDeposit(zdo, 1, player, shield));
        var copy = shield.Clone();
        Assert.False(RackItemStore.TryDeposit(zdo, 0, player, copy));
        Assert.True(RackItemStore.TryDeposit(zdo, 0, player, shield));
        Assert.Null(Inv.GetItem("ShieldWood"));

        var payload = zdo.GetByteArray(Key("0_itemData"));
        var at = new Vector3(0f, 0f, -50f);
        // Recovery fails when the first payload byte changes, when a trailing byte is added, or
        // when the stored variant disagrees with the payload. A failed drop leaves the item hash
        // in place; only the good case clears it.
        payload[0] = 111;
        Assert.False(RackItemStore.TryDrop(zdo, 0, at, Quaternion.identity));
        payload[0] = 110;
        zdo.Set(Key("0_itemData"), payload.Concat(new byte[] { 0 }).ToArray());
        Assert.False(RackItemStore.TryDrop(zdo, 0, at, Quaternion.identity));
        zdo.Set(Key("0_itemData"), payload);
        zdo.Set(Key("0_variant"), 2);
        Assert.False(RackItemStore.TryDrop(zdo, 0, at, Quaternion.identity));
        Assert.Equal(Key("ShieldWood"), RackItemStore.ItemHash(zdo, 0));
        zdo.Set(Key("0_variant"), 1);
        Assert.True(RackItemStore.TryDrop(zdo, 0, at, Quaternion.identity));
        Assert.Equal(0, RackItemStore.ItemHash(zdo, 0));
    }

    [Fact]
    public void PendingTransferGivesUpAfterFiveSecondsOrWhenTheSlotMoves()
    {
        RackGate.ArtVerified = true;
        try
        {
            var rack = Rack(1400f);
            var zdo = rack.GetComponent<ZNetView>().GetZDO();
            // Owner 99 is a session that never answers, so the deposit stays pending: nothing
            // after 4.5 seconds, and the give-up message by about 5.2.
            zdo.SetOwner(99);
            Give("ShieldWood");
            w.Run("look 1400 1.5 2.1", "useitem ShieldWood");
            Assert.DoesNotContain("Rack changed", w.Run("wait 4.5"));
            Assert.Contains("Message: Rack changed or is busy. Try again.", w.Run("wait 0.7"));
            w.Run("useitem ShieldWood");
            // Changing the slot's revision while a deposit is pending ends it early; the shield
            // stays in the inventory and the slot stays empty.
            zdo.Set(Key("0_vrhRackRevision"), 7);
            Assert.Contains("Message: Rack changed or is busy. Try again.", w.Run("wait 0.2"));
            Assert.NotNull(Inv.GetItem("ShieldWood"));
            Assert.Equal(0, zdo.GetInt(Key("0_item")));

            // `OnRequestOwnership` is called directly with the sender, the requesting player's
            // ZDOID, slot 0 and a revision.
            var request = AccessTools.Method(typeof(RackStorage), "OnRequestOwnership");
            var storage = rack.GetComponent<RackStorage>();
            var other = new GameObject("other");
            other.transform.position = new Vector3(1400f, 0f, 0f);
            other.AddComponent<ZNetView>();
            var otherPlayer = other.AddComponent<Player>();
            otherPlayer.m_eye = other.transform;
            var otherZdo = other.GetComponent<ZNetView>().GetZDO();
            otherZdo.SetOwner(42);
            System.Action<long, ZDOID, int> ask = (sender, id, rev) => request.Invoke(storage, new object[] { sender, id, 0, rev });
            // While another session owns the rack, the request is ignored and the owner stays 99.
            ask(42, otherZdo.m_uid, 7);
            Assert.Equal(99, zdo.GetOwner());
            zdo.SetOwner(ZDOMan.GetSessionID());
            // A stale revision, a sender that does not own the player ZDO, and an unknown player
            // ZDOID are each ignored.
            ask(42, otherZdo.m_uid, 6);
            ask(43, otherZdo.m_uid, 7);
            ask(42, new ZDOID(5, 5), 7);
            Assert.Equal(ZDOMan.GetSessionID(), zdo.GetOwner());
            int sends = ZDOMan.instance.m_forcedSends;
            // Only a fully matching request hands ownership to 42, and it forces exactly one extra
            // ZDO send.
            ask(42, otherZdo.m_uid, 7);
            Assert.Equal(42, zdo.GetOwner());
            Assert.Equal(sends + 1, ZDOMan.instance.m_forcedSends);
            zdo.SetOwner(ZDOMan.GetSessionID());
            Object.Destroy(other);
        }
        finally { RackGate.ArtVerified = false; while (Inv.GetItem("ShieldWood") != null) Inv.RemoveOneItem(Inv.GetItem("ShieldWood")); }
    }

    [Fact]
    public void NoDisplayOnADedicatedServerAndNoAccessInsideAWard()
    {
        RackGate.ArtVerified = true;
        // A Null graphics device stands for a dedicated server: the deposit is stored in the ZDO,
        // but no display copy is created.
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        try
        {
            var rack = Rack(1450f);
            Give("ShieldWood");
            w.Run("look 1450 1.5 2.1", "useitem ShieldWood", "wait 0.6");
            Assert.NotEqual(0, rack.GetComponent<ZNetView>().GetZDO().GetInt(Key("0_item")));
            Assert.Equal(0, rack.transform.Find("shield_saddle").Cast<Transform>().Count());
        }
        finally { RackGate.ArtVerified = false; SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan; }
        // A ward at the rack's position makes the hover report no access instead of offering to
        // attach.
        var ward = new GameObject("ward").AddComponent<PrivateArea>();
        ward.transform.position = new Vector3(1450f, 0f, 2f);
        try { Assert.Contains("Hover: shield_saddle: Shield saddle\nYou have no access", w.Run("look 1450 1.5 2.1")); }
        finally { Object.Destroy(ward.gameObject); }
    }
}
