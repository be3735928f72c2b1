/*
 * Drives the game through the shared World fixture, using console commands such as spawn, look,
 * use, give, useitem, build, place and config, and asserts on the text those commands print. Some
 * tests call the plugin's classes directly instead. Each test uses its own stretch of x
 * coordinates, so the pieces it spawns stay clear of other tests' pieces. Tests that change a
 * setting, the selected piece or a held button restore it in a finally block, so later tests see
 * the defaults again.
 */
using System;
using System.Linq;
using HarmonyLib;
using TelneRex;
using UnityEngine;
using Xunit;

[Collection("world")]
public class BehaviourTests
{
    private readonly World w;
    public BehaviourTests(World world) { w = world; }
    /// <summary>
    /// Picks the most recently listed clone of a spawned prefab; Last throws if none exists, so a
    /// failed spawn fails the test here.
    /// </summary>
    private static GameObject Last(string name) { return UnityEngine.Object.FindObjectsOfType<Piece>().Last(p => p.name == name + "(Clone)").gameObject; }

    [Fact]
    public void DoorLeafSwingsAwayFromTheUserAndBack()
    {
        w.At(700f, 0f);
        w.Run("spawn VRH_t_door 700 0 3");
        var door = Last("VRH_t_door");
        var pivot = door.transform.Find("rh_leaf_pivot_leaf");
        Assert.Contains("Hover: rh_leaf_col_0: Roundhouse: t_door", w.Run("look 700 1 3"));
        // The player stands on the door's far side from its forward, so the state is -1. After a
        // second of swinging, the leaf pivot reads 260 degrees.
        w.Run("use", "wait 1");
        Assert.Equal(-1, door.GetComponent<ZNetView>().GetZDO().GetInt("state"));
        Assert.Equal(260f, pivot.localRotation.eulerAngles.y, 2);
        // Using it again sets state 0. After 0.2 s the leaf is partway back, between 300 and 340
        // degrees, and after another second it is exactly at rest.
        w.Run("look 700 2.1 3", "use", "wait 0.2");
        Assert.InRange(pivot.localRotation.eulerAngles.y, 300f, 340f);
        w.Run("wait 1");
        Assert.True(pivot.localRotation == Quaternion.identity);

        // A state outside -1, 0 and 1 settles the leaf at 100 degrees. Once settled, a rotation
        // set by hand is kept rather than driven back.
        door.GetComponent<ZNetView>().GetZDO().Set("state", 5);
        w.Run("wait 1");
        Assert.Equal(100f, pivot.localRotation.eulerAngles.y, 2);
        pivot.localRotation = Quaternion.Euler(0f, 45f, 0f);
        w.Run("wait 0.1");
        Assert.Equal(45f, pivot.localRotation.eulerAngles.y, 2);
    }

    [Fact]
    public void SeatsTakeThePlayerBelowTheSeatAndFollowSeatLower()
    {
        w.At(710f, 0f);
        w.Run("spawn VRH_t_bench 710 0 3");
        Assert.Contains("Hover: rh_seat_a: Chair", w.Run("look 709.5 0.44 3"));
        // Sitting puts the player below the point under the crosshair: y 0.28 while the crosshair
        // is at 0.44.
        Assert.Contains("Seated at (709.50, 0.28, 3.00)", w.Run("use"));
        w.Run("use");
        try
        {
            // SeatLower 0.3 lowers the seat by that amount: 0.28 - 0.3 gives y -0.02. The reply
            // reports 0.42 m below the surface. A value of 5 is clamped to 0.6, and the finally
            // block sets the value back to 0 for later tests.
            Assert.Contains("now 0.42 m below the seat surface.", w.Run("config Seating SeatLower 0.3"));
            w.At(710f, 0f);
            Assert.Contains("Seated at (709.50, -0.02, 3.00)", w.Run("look 709.5 0.44 3", "use"));
            w.Run("use");
            Assert.Contains("Seating/SeatLower = 0.6", w.Run("config Seating SeatLower 5"));
        }
        finally { w.Run("config Seating SeatLower 0"); }
    }

    /// <summary>
    /// Builds an inactive chair prefab with a box collider of height top resting on y 0. A negative
    /// attach height leaves the chair without an attach point.
    /// </summary>
    private static GameObject Chair(string name, float attach, float top)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>(); go.AddComponent<Piece>();
        var chair = go.AddComponent<Chair>();
        if (attach >= 0f) { chair.m_attachPoint = new GameObject("a").transform; chair.m_attachPoint.SetParent(go.transform, false); chair.m_attachPoint.localPosition = new Vector3(0f, attach, 0f); }
        var box = new GameObject("c").AddComponent<BoxCollider>();
        box.transform.SetParent(go.transform, false);
        box.center = new Vector3(0f, top / 2f, 0f); box.size = new Vector3(1f, top, 1f);
        return go;
    }

    [Fact]
    public void SeatCalibrationTakesTheMedianDrop()
    {
        var dbGo = new GameObject("testdb"); dbGo.SetActive(false);
        var db = dbGo.AddComponent<ObjectDB>();
        var tool = new GameObject("tool"); tool.SetActive(false);
        var table = tool.AddComponent<PieceTable>();
        tool.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        // The first three chairs drop 0.1, 0.3 and 0.2 from their 0.5 m tops to their attach
        // points, so the median is 0.2. The throne has no attach point. The marble bench's attach
        // point lies inside its 1.5 m box, so no seat surface is found for it.
        table.m_pieces.AddRange(new[] { Chair("piece_chair", 0.4f, 0.5f), Chair("piece_chair02", 0.2f, 0.5f), Chair("piece_bench01", 0.3f, 0.5f),
                                        Chair("piece_throne01", -1f, 0.5f), Chair("piece_blackmarble_bench", 0.4f, 1.5f) });
        db.m_items.Add(tool);
        int m = w.Mark();
        try
        {
            Seats.Calibrate(db, null);
            Assert.Equal(0.2f, Seats.Drop, 4);
            Assert.True(Seats.Measured);
            Assert.Contains("seat calibration: piece_throne01 has no chair attach point.", w.Since(m));
            Assert.Contains("piece_blackmarble_bench attach 0,0.4,0; colliders: BoxCollider c y 0..1.5 x -0.5..0.5 z -0.5..0.5 -> no seat surface", w.Since(m));
            // With no items to measure, Drop falls back to 0 and Measured turns false.
            db.m_items.Clear();
            Seats.Calibrate(db, null);
            Assert.Equal(0f, Seats.Drop);
            Assert.False(Seats.Measured);
            Assert.Contains("seat calibration: no vanilla chair could be measured", w.Since(m));
        }
        finally { Seats.Calibrate(ObjectDB.instance, ZNetScene.instance); }
        Assert.Equal(0.12f, Seats.Drop, 4);
    }

    [Fact]
    public void BedChestAndItemStandWork()
    {
        w.At(720f, 0f);
        w.Run("spawn VRH_t_bed 720 0 3", "spawn VRH_t_chest 722 0 3", "spawn VRH_t_stand 724 0 3");
        Assert.Contains("Message: Spawn point set", w.Run("look 720 0.5 3", "use"));
        // The bed's spawn point is its rh_spawnpoint child, half a metre behind the bed and 0.4 m
        // up.
        Assert.Equal(new Vector3(720f, 0.4f, 3.5f), GameWorld.Player.GetSpawnPoint());
        Assert.Contains("Opened Roundhouse: t_chest (4x8)", w.Run("look 722 0.5 3", "use"));
        // Wood is not accepted by the stand. The iron sword is accepted, hangs at the stand's
        // anchor and leaves the inventory, because its one-item stack is removed.
        Assert.Contains("Message: Can't attach this item", w.Run("look 724 0.5 3", "give Wood", "useitem Wood"));
        Assert.Contains("Message: Attached Iron sword at (724.00, 0.50, 2.40)", w.Run("give SwordIron", "useitem SwordIron"));
        Assert.Null(GameWorld.Player.GetInventory().GetItem("SwordIron"));
    }

    [Fact]
    public void InteriorRules()
    {
        var bare = new GameObject("bare");
        var pc = bare.AddComponent<Piece>();
        var meta = Meta.Read("{\"name\":\"x\"}");
        // Each interior kind reports a missing component in the returned text instead of throwing.
        Assert.Equal(", bed: NO Bed component", Interior.Apply(bare, pc, meta, "bed"));
        Assert.Equal(", chest: NO Container", Interior.Apply(bare, pc, meta, "chest"));
        Assert.Equal(", stand: NO ItemStand", Interior.Apply(bare, pc, meta, "item_stand"));
        var bed = bare.AddComponent<Bed>();
        Assert.Equal(", bed (template sleep spot)", Interior.Apply(bare, pc, meta, "bed"));
        Assert.Equal("rh_spawnpoint", bed.m_spawnPoint.name);
        bare.AddComponent<ItemStand>();
        int m = w.Mark();
        // An unknown stand value still gives a trophy stand, and a missing item anchor is logged.
        Assert.Equal(", item stand (trophy)", Interior.Apply(bare, pc, Meta.Read("{\"name\":\"x\",\"stand\":\"bogus\"}"), "item_stand"));
        Assert.Contains("x: item stand has no \"item\" effect anchor", w.Since(m));
        Assert.Equal("", Interior.Apply(bare, pc, Meta.Read("{\"name\":\"x\",\"comfort\":\"fancy\"}"), "decor"));
        Assert.Contains("x: unknown comfort \"fancy\"", w.Since(m));
        // With comfort_level 5 a table gets comfort 3. Comfort names match in any letter case, and
        // "none" gives 0 whatever level is given.
        Assert.Equal(", comfort Table 3", Interior.Apply(bare, pc, Meta.Read("{\"name\":\"x\",\"comfort\":\"table\",\"comfort_level\":5}"), "decor"));
        Assert.Equal(", comfort Banner 1", Interior.Apply(bare, pc, Meta.Read("{\"name\":\"x\",\"comfort\":\"BANNER\"}"), "decor"));
        Assert.Equal(", comfort None 0", Interior.Apply(bare, pc, Meta.Read("{\"name\":\"x\",\"comfort\":\"none\",\"comfort_level\":2}"), "decor"));
        UnityEngine.Object.Destroy(bare);
    }

    [Fact]
    public void HangingPiecesMeetTheCeiling()
    {
        var log = w.All();
        // These lines are printed while the prefabs load, so they are found in the whole log.
        Assert.Contains("hangs (hook 0.80 m)", log);
        Assert.Contains("hangs (hook 1.00 m)", log);
        Assert.Contains("t_lamp_low: hangs=true but no hook height found", log);
        w.At(800f, 0f);
        w.Run("spawn VRH_t_base 800 3 5");
        try
        {
            // A hanging piece with no hook height stays at the hit point. The lamp's 0.80 m hook
            // moves its ghost from 3.00 down to 2.20.
            Assert.Contains("Ghost VRH_t_lamp_low(Clone) at (800.00, 3.00, 5.00)", w.Run("build VRH_t_lamp_low", "look 800 3 5"));
            Assert.Contains("Ghost VRH_t_lamp(Clone) at (800.00, 2.20, 5.00)", w.Run("build VRH_t_lamp", "look 800 3 5"));
            Assert.Contains("Placed VRH_t_lamp(Clone) at (800.00, 2.20, 5.00)", w.Run("place"));
        }
        finally { GameWorld.Player.SetSelectedPiece(null); }
    }

    [Fact]
    public void RoundPiecesSnapOntoTheirNeighboursCircle()
    {
        w.At(900f, 0f);
        w.Run("spawn VRH_t_ring 900 0 10");
        try
        {
            // The ghost snaps onto the spawned ring's circle at a 337.5 degree yaw. Holding
            // AltPlace turns off the snap, so the ghost uses the raw crosshair point.
            Assert.Contains("Ghost VRH_t_ring(Clone) at (901.53, 0.00, 10.30) yaw 337.5", w.Run("build VRH_t_ring", "look 901.4 0 10.3"));
            Assert.Contains("Ghost VRH_t_ring(Clone) at (901.40, 0.00, 10.30) yaw 7.7", w.Run("hold AltPlace"));
            Assert.Contains("Placed VRH_t_ring(Clone) at (901.40, 0.00, 10.30)", w.Run("place"));
        }
        finally { w.Run("release AltPlace"); GameWorld.Player.SetSelectedPiece(null); }
        var go = new GameObject("ring");
        // Three metas register no auto-angle: one has no centre, one has zero radius and one has a
        // centre that does not fit. A centre at distance 4, equal to radius_m, registers.
        Assert.Equal("", Ring.Register(go, Meta.Read("{\"name\":\"r\",\"radius_m\":4,\"angle_degrees\":22.5}")));
        Assert.Equal("", Ring.Register(go, Meta.Read("{\"name\":\"r\",\"radius_m\":0,\"angle_degrees\":22.5,\"circle_center_blender_z_up\":[0,0,0]}")));
        Assert.Equal("", Ring.Register(go, Meta.Read("{\"name\":\"r\",\"radius_m\":4,\"angle_degrees\":22.5,\"circle_center_blender_z_up\":[1,4,0]}")));
        Assert.Equal(", auto-angle 22.5 deg on r 4", Ring.Register(go, Meta.Read("{\"name\":\"r\",\"radius_m\":4,\"angle_degrees\":22.5,\"circle_center_blender_z_up\":[0,-4,0]}")));
        UnityEngine.Object.Destroy(go);
    }

    [Fact]
    public void HearthCauldronAndSpitsNeedTheFire()
    {
        w.At(1000f, 0f);
        var spawn = w.Run("spawn VRH_t_hearth 1000 0 3");
        Assert.DoesNotContain("exception", spawn);
        var hearth = Last("VRH_t_hearth");
        Assert.Equal(new[] { "rh_spit_0", "rh_spit_1", "rh_spit_2" }, hearth.GetComponent<CookingStation>().m_slots.Select(s => s.name));
        Assert.Contains("Hover: rh_cauldron_target: Cauldron", w.Run("look 1000 0.8 3"));
        Assert.Contains("Message: Needs a fire", w.Run("use"));
        Assert.Contains("Hover: rh_spit_target_0: Cooking station", w.Run("look 1000.6 0.7 3"));
        // Both the cauldron and the spits refuse to work until the hearth's own fire burns.
        Assert.Contains("Message: Needs a fire", w.Run("give RawMeat 2", "useitem RawMeat"));
        // The hearth's fuel point is low at the front, and two Wood are given so that one is added
        // as fuel.
        Assert.Contains("Message: Adding Wood", w.Run("give Wood 2", "look 1000 0.15 2.2", "use"));
        Assert.True(hearth.GetComponent<Fireplace>().IsBurning());
        Assert.Contains("Message: Added Raw meat", w.Run("look 1000.6 0.7 3", "useitem RawMeat"));
        Assert.Contains("Message: Using Cauldron", w.Run("look 1000 0.8 3", "use"));
    }

    [Fact]
    public void SpitRulesDefaultRingCoalAndOnlyOurPieces()
    {
        var fire = ZNetScene.instance.GetPrefab("VRH_t_fire").GetComponent<CookingStation>();
        Assert.Equal(3, fire.m_slots.Length);
        // The first default spit sits 0.45 m from the centre at 60 degrees: 0.45 × cos 60 = 0.225
        // and 0.45 × sin 60 ≈ 0.3897, at a height of 0.65.
        Assert.True(new Vector3(0.225f, 0.65f, 0.389711f) == fire.m_slots[0].localPosition);
        var source = ZNetScene.instance.GetPrefab("piece_cookingstation").GetComponent<CookingStation>();
        var burnt = source.m_overCookedItem;
        // With the game station's over-cooked item cleared, MakeSpits falls back to Coal. The
        // finally block puts the original item back.
        source.m_overCookedItem = null;
        try
        {
            var go = new GameObject("VRH_coal"); go.SetActive(false);
            Hearth.MakeSpits(go, Meta.Read("{\"name\":\"c\"}"));
            Assert.Equal("Coal", go.GetComponent<CookingStation>().m_overCookedItem.name);
        }
        finally { source.m_overCookedItem = burnt; }

        w.Run("spawn fire_pit 1020 0 3", "spawn VRH_t_hearth 1020 0 3.5", "spawn piece_cookingstation 1020 0.5 3.2");
        Last("fire_pit").GetComponent<ZNetView>().InvokeRPC("RPC_AddFuel");
        var lit = AccessTools.Method(typeof(CookingStation), "IsFireLit");
        // A lit fire pit nearby lights the game's station but not the hearth's spits, which count
        // only their own fire.
        Assert.False((bool)lit.Invoke(Last("VRH_t_hearth").GetComponent<CookingStation>(), null));
        Assert.True((bool)lit.Invoke(Last("piece_cookingstation").GetComponent<CookingStation>(), null));

        var plain = new GameObject("plain").AddComponent<ZNetView>();
        plain.Register("RPC_AddFuel", s => { });
        // A plain view throws on a second registration of the same RPC. A VRH_ view keeps the
        // first handler and drops the second.
        Assert.Throws<ArgumentException>(() => plain.Register("RPC_AddFuel", s => { }));
        var ours = new GameObject("VRH_guard").AddComponent<ZNetView>();
        int first = 0, second = 0;
        ours.Register("RPC_AddFuel", s => first++);
        ours.Register("RPC_AddFuel", s => second++);
        ours.InvokeRPC("RPC_AddFuel");
        Assert.Equal(1, first);
        Assert.Equal(0, second);
        UnityEngine.Object.Destroy(plain.gameObject); UnityEngine.Object.Destroy(ours.gameObject);
    }

    [Fact]
    public void DocksWeatherproofOnlyWhileTheSettingIsOn()
    {
        var wnt = new GameObject("d").AddComponent<WearNTear>();
        Docks.Apply("VD_x", wnt);
        Assert.True(wnt.m_noRoofWear);
        Docks.Weatherproof.Value = false;
        try { Docks.Apply("vd_x", wnt); Assert.True(wnt.m_noRoofWear); }
        finally { Docks.Weatherproof.Value = true; }
        Docks.Apply("vd_x", wnt);
        Assert.False(wnt.m_noRoofWear);
        UnityEngine.Object.Destroy(wnt.gameObject);
    }

    [Fact]
    public void FortPiecesSupportLikeStone()
    {
        w.At(1100f, 0f);
        w.Run("spawn VRH_t_fort 1100 0 3", "spawn VRH_t_base 1100 1 3", "spawn VRH_t_wall 1103 0 3");
        // Earth filling gives the fort stone-like support, 1000 with a minimum of 20, and the base
        // resting on it keeps 875. With the setting off, the fort falls to wood values and the
        // base gets 0.
        Assert.Contains("vrh_support: Fort: t_fort [Wood] support 1000 / max 1000 (min 20)", w.Run("look 1100 0.5 3", "vrh_support"));
        Assert.Contains("vrh_support: Roundhouse base: t_base [Stone] support 875 / max 1000 (min 100)", w.Run("look 1100 1.5 3", "vrh_support"));
        Assert.Contains("vrh_support: Roundhouse: Test wall [Wood] support 100 / max 100 (min 10)", w.Run("look 1103 0.5 3", "vrh_support"));
        w.Run("config Fort EarthFilledSupport false");
        try
        {
            Assert.Contains("vrh_support: Fort: t_fort [Wood] support 100 / max 100 (min 10)", w.Run("look 1100 0.5 3", "vrh_support"));
            Assert.Contains("vrh_support: Roundhouse base: t_base [Stone] support 0 / max 1000 (min 100)", w.Run("look 1100 1.5 3", "vrh_support"));
        }
        finally { w.Run("config Fort EarthFilledSupport true"); }
    }
}
