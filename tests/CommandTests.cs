/*
 * Runs the mod's vrh_* console commands against one shared test world and checks both their
 * printed reports and the JSON files they write. Each test places the player at its own spot with
 * w.At, spawns pieces by command, and reads the text that w.Run returns. Tests that change static
 * state restore it in a finally block, because later tests see the same world: the Jotunn
 * registry, the material settings and the local player.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests in one xUnit collection share the World fixture and never run in parallel, so spawned
/// pieces and static state carry over from test to test.
/// </summary>
[Collection("world")]
public class CommandTests
{
    private readonly World w;
    public CommandTests(World world) { w = world; }
    /// <summary>
    /// Returns full paths of files matching the pattern in the TelneRex folder under the BepInEx
    /// config path, which is where the dump commands write.
    /// </summary>
    private static string[] Files(string pattern) { return Directory.GetFiles(Path.Combine(BepInEx.Paths.ConfigPath, "TelneRex"), pattern); }

    [Fact]
    public void InteriorReportsComfortBedsAndChests()
    {
        // Each test works at its own x (100, 200, 300 …), well beyond the 10–30 m search ranges,
        // so pieces spawned by other tests stay out of its reports.
        w.At(100f, 0f);
        var o = w.Run("spawn VRH_t_bed 101 0 2", "spawn VRH_t_chest 99 0 2", "spawn VRH_t_bound 100 0 5", "vrh_interior");
        // Comfort 3 is the 1 base plus the bed's level 2.
        Assert.Contains("vrh_interior: comfort from pieces within 10 m = 3 (1 base", o);
        // The sidecar's sleep anchor, Blender (0, 0.5, 0.4), appears as Unity (0, 0.4, 0.5) once Y
        // and Z are swapped.
        Assert.Contains("VRH_t_bed                          comfort Bed 2  bed (sleep spot (0.00, 0.40, 0.50))", o);
        Assert.Contains("VRH_t_chest                        comfort None 0  chest 4x8", o);
        Assert.Contains("  best Bed: VRH_t_bed (2)", o);
        // Exactly two rows: t_bound lies within 10 m but gets no row of its own.
        Assert.Equal(2, o.Split('\n').Count(l => l.StartsWith("VRH_")));
        // 50 m from all three pieces, only the base comfort of 1 is left.
        w.At(150f, 0f);
        Assert.Contains("vrh_interior: comfort from pieces within 10 m = 1 (", w.Run("vrh_interior"));
    }

    [Fact]
    public void CaptureWritesTheNearestSnapPair()
    {
        w.At(200f, 0f);
        // The snap points sit at ±0.5 m, so the right point of the first wall is at 200.5 and the
        // left point of the second is at 200.51, a 10 mm gap.
        var o = w.Run("spawn VRH_t_wall 200 0 3", "spawn VRH_t_wall 201.01 0 3", "vrh_capture");
        Assert.Contains("vrh_capture: t_wall (s_right) + t_wall (s_left), snap gap 10.0 mm -> ", o);
        // The file path runs from after " -> " to the end of that line.
        var file = o.Substring(o.IndexOf(" -> ") + 4).Split('\n')[0];
        var json = TelneRex.Json.Parse(File.ReadAllText(file)) as System.Collections.Generic.Dictionary<string, object>;
        var joint = (System.Collections.Generic.Dictionary<string, object>)((System.Collections.Generic.List<object>)json["joints"])[0];
        // Compares to 4 decimal places.
        Assert.Equal(0.01, (double)joint["observed_snap_gap_m"], 4);
        Assert.StartsWith("captured_pair_", Path.GetFileName(file));
    }

    [Fact]
    public void DocksListsWearNearestFirstWithFilterAndCap()
    {
        w.At(300f, 0f);
        // The pier (4 m) should list before the wall (6 m), and only the vd_ prefab has rain wear
        // switched off.
        var o = w.Run("spawn VRH_vd_t_pier 300 0 4", "spawn VRH_t_wall 300 0 6", "vrh_docks");
        Assert.Contains("vrh_docks: Weatherproof=True, dock prefabs proofed=1, raining/wet weather=False", o);
        var rows = o.Split('\n').Where(l => l.Contains("rainWaterWear")).ToList();
        Assert.StartsWith("VRH_vd_t_pier", rows[0]);
        Assert.Contains("4.0 m  health 100.0%  rainWaterWear=off  wet=False underwater=False roof=False", rows[0]);
        Assert.Contains("rainWaterWear=ON", rows[1]);
        Assert.Equal(2, rows.Count);
        // The filter matches regardless of case and leaves only the wall row.
        Assert.Single(w.Run("vrh_docks t_WALL").Split('\n'), l => l.Contains("rainWaterWear"));
        // Adds 28 walls at x 301–305 and z 8–13, all within about 14 m. With the pier and the
        // first wall that makes 30 pieces, so the 25-row cap leaves "5 more".
        for (int i = 0; i < 28; i++) w.Run("spawn VRH_t_wall " + (301 + i % 5) + " 0 " + (8 + i / 5));
        o = w.Run("vrh_docks");
        Assert.Equal(25, o.Split('\n').Count(l => l.Contains("rainWaterWear")));
        Assert.Contains("… 5 more (add a name filter: vrh_docks vd_)", o);
        // 50 m from everything, nothing lies within the 20 m radius.
        w.At(350f, 50f);
        Assert.Contains("no pieces within 20 m.", w.Run("vrh_docks"));
    }

    [Fact]
    public void ShipsWritesTheShipSheet()
    {
        var o = w.Run("vrh_ships");
        Assert.Contains("vrh_ships: 1 ship prefabs -> ", o);
        Assert.Contains("Raft (Raft, build: Hammer): visual L 5 x W 3 x H 4; collider L 5 x W 3; float box y 0..0.4;", o);
        // Takes the ship dump whose name sorts last.
        var file = Files("ship_dump_*.json").OrderBy(f => f).Last();
        var text = File.ReadAllText(file);
        Assert.Contains("\"float_collider\":{\"min\":[-1.4,0,-2.4]", text);
        Assert.Contains("{\"type\":\"ShipControlls\",\"path\":\"sit_controls\",\"pos\":[0,0.6,-2]}", text);
        Assert.Contains("\"path\":\"mast\",\"active\":true", text);
        Assert.Contains("\"build_tools\":[\"Hammer\"],\"player_buildable\":true", text);
    }

    [Fact]
    public void SupportReportsThePieceUnderTheCrosshairAndWhatTouchesIt()
    {
        w.At(400f, 0f);
        // Two walls stacked one above the other, plus a stone base beside them.
        w.Run("spawn VRH_t_wall 400 0 3", "spawn VRH_t_wall 400 1 3", "spawn VRH_t_base 401 0 3");
        // Aims at the upper wall, which spans y 1 to 2.
        GameWorld.Look(new Vector3(400f, 1.5f, 3f));
        var o = w.Run("vrh_support");
        Assert.Contains("vrh_support: Roundhouse: Test wall [Wood] support 90 / max 100 (min 10), health 100 % of 400", o);
        Assert.Contains("  touching: Roundhouse: Test wall [Wood] support 100 / max 100 (min 10), health 100 % of 400", o);
        Assert.Contains("  touching: Roundhouse base: t_base [Stone] support 1000 / max 1000 (min 100), health 100 % of 1500", o);
        // Aims at empty sky, so nothing is hit within the 30 m ray.
        GameWorld.Look(new Vector3(400f, 30f, -3f));
        Assert.Contains("vrh_support: no building piece under the crosshair (30 m).", w.Run("vrh_support"));
        // A lone wall away from the others, so nothing touches it.
        w.Run("spawn VRH_t_wall 410 0 3");
        GameWorld.Look(new Vector3(410f, 0.5f, 3f));
        Assert.Contains("  touching: nothing", w.Run("vrh_support"));
    }

    [Fact]
    public void DumpWritesPieceReferenceByPrefixGuidAndMods()
    {
        // Instance is still null here, so no Jotunn registry is found.
        Assert.Equal("vrh_dump: no Jotunn pieces found (try a prefab prefix).", w.Run("vrh_dump mods"));
        // The prefix matches VRH_t_wall and no other piece.
        var o = w.Run("vrh_dump VRH_t_w");
        Assert.StartsWith("vrh_dump: 1 pieces -> ", o);
        Assert.Contains("piece_dump_VRH_t_w_", o);
        var text = File.ReadAllText(o.Substring(o.IndexOf(" -> ") + 4));
        Assert.Contains("\"prefab\":\"VRH_t_wall\",\"name\":\"Roundhouse: Test wall\"", text);
        // The sidecar lists Wood and Unobtainium, but only the Wood cost reaches the piece.
        Assert.Contains("\"cost\":[{\"item\":\"Wood\",\"amount\":2,\"recover\":true}]", text);
        Assert.Contains("\"snap_points\":[{\"name\":\"s_left\",\"pos\":[-0.5,0,0]},{\"name\":\"s_right\",\"pos\":[0.5,0,0]}]", text);
        // The box centred at Blender z 0.5 with size 1 becomes Unity bounds from y 0 to 1.
        Assert.Contains("\"collider_bounds\":{\"min\":[-0.5,0,-0.5],\"max\":[0.5,1,0.5]", text);
        Assert.Equal("vrh_dump: nothing matches 'zzz'. Try `vrh_dump mods`.", w.Run("vrh_dump zzz"));

        // Installs the stub registry from tests/Jotunn.cs: one piece from mod my.mod.id that uses
        // the piece_chair prefab. The finally block clears it again so other tests see no Jotunn.
        Jotunn.Managers.PieceManager.Instance = new Jotunn.Managers.PieceManager();
        try
        {
            Assert.Equal("vrh_dump: Jotunn pieces by mod: my.mod.id (1)  ", w.Run("vrh_dump mods"));
            // The mod id matches regardless of case, and the dots become hyphens in the file name.
            o = w.Run("vrh_dump MY.MOD.ID");
            Assert.StartsWith("vrh_dump: 1 pieces -> ", o);
            Assert.Contains("piece_dump_MY-MOD-ID_", o);
            Assert.Contains("\"prefab\":\"piece_chair\"", File.ReadAllText(o.Substring(o.IndexOf(" -> ") + 4)));
        }
        finally { Jotunn.Managers.PieceManager.Instance = null; }
    }

    [Fact]
    public void HearthReportsFiresAndWatchLogsUntilItsEnd()
    {
        w.At(500f, 0f);
        // The fire is spawned 3 m from the player, unlit and with no fuel.
        var o = w.Run("spawn VRH_t_fire 500 0 3", "vrh_hearth");
        Assert.Contains("  VRH_t_fire @(500.00,0.00,3.00) d=3.00 burning=False fuel=0.00/10.00 wet=False blocked=False smokeBlocked=True smokeInTest=1", o);
        Assert.Contains("coverRay=clear potLayer=piece_nonsolid", o);
        // A wall spawned above the fire gives the cover ray something to hit.
        w.Run("spawn VRH_t_wall 500 2 3");
        Assert.Contains("coverRay=rh_col_0[piece]@1.50m (hits 1)", w.Run("vrh_hearth"));
        // Asking for 1 s still logs for one full 4 s interval.
        Assert.Contains("vrh_hearth: logging every 4 s for 4 s (BepInEx log, prefix 'vrh_hearth t=').", w.Run("vrh_hearth watch 1"));
        Assert.Contains("vrh_hearth: logging every 4 s for 6 s", w.Run("vrh_hearth watch 6"));
        // Waits past the end of the 6 s watch, so one log line at t=4s appears, followed by the
        // end message.
        o = w.Run("wait 9");
        Assert.Contains("vrh_hearth t=4s", o);
        Assert.Contains("vrh_hearth watch ended.", o);
        w.At(550f, 50f);
        Assert.Contains("  no fires within 15 m", w.Run("vrh_hearth"));
    }

    [Fact]
    public void MatAdjustsOurMaterialsAndResetRestoresThem()
    {
        var o = w.Run("vrh_mat");
        Assert.Contains("vrh_mat: 2 Roundhouse materials: parallax on 2, value noise on 2, triplanar on 0, smooth filter 2.", o);
        Assert.Contains("  vrh_bound_wood (Custom/Piece) keywords: _PARALLAXMAP _ADDSNOW_ON _VALUENOISEVERTEX_ON", o);
        Assert.Contains("vrh_mat: all off on 2 materials. 2 Roundhouse materials: parallax on 0, value noise on 0, triplanar on 0, smooth filter 2.", w.Run("vrh_mat all off"));
        // The shared material on the prefab's rh_new renderer, so command changes show up here.
        var bound = ZNetScene.instance.GetPrefab("VRH_t_bound").transform.Find("rh_new").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        Assert.Empty(bound.shaderKeywords);
        Assert.Equal(0f, bound.GetFloat("_ValueNoise"));
        Assert.Contains("parallax on 2, value noise on 2", w.Run("vrh_mat all on"));
        // Reset undoes both the point filter and the all on/off changes: the keywords, _ValueNoise
        // 0.5, _AddSnow 1 and the Bilinear filter from t_bound's material_bindings.json.
        w.Run("vrh_mat filter point", "vrh_mat reset");
        Assert.Equal(new[] { "_PARALLAXMAP", "_ADDSNOW_ON", "_VALUENOISEVERTEX_ON" }, bound.shaderKeywords);
        Assert.Equal(0.5f, bound.GetFloat("_ValueNoise"));
        Assert.Equal(1, bound.GetInt("_AddSnow"));
        Assert.Equal(FilterMode.Bilinear, bound.GetTexture("_MainTex").filterMode);
        Assert.StartsWith("vrh_mat: unknown 'bogus'.", w.Run("vrh_mat bogus"));
        Assert.Contains("vrh_mat: vcolor black on ", w.Run("vrh_mat vcolor black"));
        // The vertex colour is checked on the shared mesh of the same renderer; the next command
        // sets it back.
        var mesh = ZNetScene.instance.GetPrefab("VRH_t_bound").transform.Find("rh_new").GetComponentInChildren<MeshFilter>(true).sharedMesh;
        Assert.Equal(Color.black, mesh.colors[mesh.vertexCount - 1]);
        w.Run("vrh_mat vcolor none");

        // With these settings, Track must apply them to a material that comes in later; finally
        // restores the defaults used by the other tests.
        TelneRex.MatDiag.Parallax.Value = false; TelneRex.MatDiag.Filter.Value = "Point";
        try
        {
            // A copy with its own 2x2 texture, so the point filter is not applied to the texture
            // of the bound material.
            var m = new Material(bound) { name = "fresh" };
            m.SetTexture("_MainTex", new Texture2D(2, 2));
            TelneRex.MatDiag.Track(m);
            Assert.False(m.IsKeywordEnabled("_PARALLAXMAP"));
            Assert.Equal(FilterMode.Point, m.GetTexture("_MainTex").filterMode);
        }
        finally { TelneRex.MatDiag.Parallax.Value = true; TelneRex.MatDiag.Filter.Value = ""; }
    }

    [Fact]
    public void ProbeReportsTheNearestPiece()
    {
        // Spawns t_bound at about 2 m from the player.
        w.At(600f, 0f);
        var o = w.Run("spawn VRH_t_bound 600 0 2", "vrh_probe");
        Assert.Contains("vrh_probe 0.5.19: VRH_t_bound(Clone) at (600.000, 0.000, 2.000)", o);
        Assert.Contains("vrh_t_bound_wood v36 vertices=as loaded", o);
        Assert.Contains("| vrh_bound_wood [Custom/Piece] ours kw:", o);
        Assert.Contains("  component WearNTear", o);
        Assert.Contains("TelneRex:   component Piece", o);
        // Moves the player beyond the probe's 20 m search radius.
        w.At(650f, 50f);
        Assert.Contains("vrh_probe: no Roundhouse piece within 20 m.", w.Run("vrh_probe"));
    }

    [Fact]
    public void CommandsWithoutALocalPlayer()
    {
        // Clears the local player and puts it back in finally. Hearth and support report a missing
        // world; the other commands report a missing player.
        var me = Player.m_localPlayer;
        Player.m_localPlayer = null;
        try
        {
            Assert.Contains("vrh_interior: no local player.", w.Run("vrh_interior"));
            Assert.Contains("vrh_capture: no local player.", w.Run("vrh_capture"));
            Assert.Contains("vrh_docks: no local player.", w.Run("vrh_docks"));
            Assert.Contains("vrh_hearth: load a world first.", w.Run("vrh_hearth"));
            Assert.Contains("vrh_support: load a world first.", w.Run("vrh_support"));
            Assert.Contains("vrh_probe: no local player.", w.Run("vrh_probe"));
        }
        finally { Player.m_localPlayer = me; }
    }
}
