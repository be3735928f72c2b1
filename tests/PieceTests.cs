/*
 * Checks, against the shared World fixture, what the plugin built from the tests' pieces folder at
 * world start. It covers registered prefabs, build menu entries, names, costs, crafting stations,
 * colliders, snap points, materials and renderer visibility. These are read back from the live
 * prefabs and from the console log collected since the fixture loaded the plugin. Most tests
 * search `w.All()` for exact log lines, so any change of wording fails them. The last tests call
 * the OBJ loader, the JSON and metadata readers and `Builder.BoxPose` directly with small inline
 * inputs to pin their edge cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelneRex;
using UnityEngine;
using Xunit;

/// <summary>
/// Joining the "world" collection hands this class the single World built for the run, so prefabs
/// and log lines from start-up are already present.
/// </summary>
[Collection("world")]
public class PieceTests
{
    private readonly World w;
    public PieceTests(World world) { w = world; }

    /// <summary>
    /// The hammer's build list is fetched again on every call, so the asserts that follow
    /// `OnObjectDB` see the menu as it stands at that moment.
    /// </summary>
    private static List<GameObject> Menu() { return ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces; }
    private static GameObject Prefab(string name) { return ZNetScene.instance.GetPrefab(name); }
    /// <summary>
    /// Each requirement becomes "item amount", joined by commas; a single requirement of 2 Wood
    /// gives "Wood 2", and no requirements give an empty string.
    /// </summary>
    private static string Cost(GameObject p) { return string.Join(",", p.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)); }

    [Fact]
    public void PiecesFolderBuildsAtWorldStartRegistersAndSpawns()
    {
        var log = w.All();
        // The whole summary line is compared, so a change in any count (parts, triangles,
        // reordered triangles, colliders, snap points) fails here.
        Assert.Contains("TelneRex: VRH_t_wall: 1 parts, 12 triangles (12 reordered to match their normals), 1 colliders, 2 snap points", log);
        var p = Prefab("VRH_t_wall");
        Assert.NotNull(p);
        Assert.Contains(p, ZNetScene.instance.m_prefabs);
        Assert.Contains(p, Menu());
        var piece = p.GetComponent<Piece>();
        Assert.Equal("Roundhouse: Test wall", piece.m_name);
        Assert.Equal("Hearth & Hull wall (test build). ", piece.m_description);
        Assert.Equal("Wood 2", Cost(p));
        // An unknown cost item is dropped with a warning and the piece still builds, which is why
        // the cost above is only "Wood 2".
        Assert.Contains("t_wall: cost item \"Unobtainium\" not found, skipped.", log);
        // The `true` argument includes inactive children; `Assert.Single` fails on zero or several
        // colliders, and the `as` cast gives null when the one collider is not a box.
        var box = Assert.Single(p.GetComponentsInChildren<Collider>(true)) as BoxCollider;
        Assert.Equal("rh_col_0", box.name);
        Assert.Equal(Vector3.one, box.size);
        Assert.Equal(new Vector3(0f, 0.5f, 0f), box.transform.localPosition);
        // Snap points are found by the "snappoint" tag, and the expected order follows the child
        // order in the hierarchy.
        var snaps = p.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("snappoint")).ToList();
        Assert.Equal(new[] { "s_left", "s_right" }, snaps.Select(t => t.name));
        Assert.Equal(new Vector3(-0.5f, 0f, 0f), snaps[0].localPosition);

        Assert.Contains("Spawned VRH_t_wall(Clone) at (5.00, 0.00, 5.00)", w.Run("spawn VRH_t_wall 5 0 5"));
        // `Last()` takes the newest WearNTear instance, which here must be the piece the spawn
        // command just placed.
        var placed = WearNTear.GetAllInstances().Last();
        Assert.Equal("VRH_t_wall(Clone)", placed.name);
        Assert.True(placed.gameObject.activeInHierarchy);
        Assert.True(placed.GetComponent<ZNetView>().IsValid());
    }

    [Fact]
    public void KindsPickTheirTemplateCostAndStation()
    {
        var log = w.All();
        Assert.Equal("Wood 1", Cost(Prefab("VRH_t_post")));
        // An unknown station name leaves the template's station in place; the next line checks it
        // is still the workbench.
        Assert.Contains("t_post: station \"moonforge\" not found; keeping the template's.", log);
        Assert.Equal("piece_workbench", Prefab("VRH_t_post").GetComponent<Piece>().m_craftingStation.name);
        // An unknown kind falls back to the plain wall, and the build line records the woodwall
        // template it was cloned from.
        Assert.Contains("t_odd: unknown kind \"spaceship\" - built as a plain wall.", log);
        Assert.Contains("kind spaceship, from woodwall", log);
        Assert.Equal("Wood 3", Cost(Prefab("VRH_t_odd")));
        Assert.Equal("Roundhouse base: t_base", Prefab("VRH_t_base").GetComponent<Piece>().m_name);
        Assert.Equal("Stone 3", Cost(Prefab("VRH_t_base")));
        Assert.Contains("kind diagnostic, from woodwall", log);
        Assert.Equal("Wood 1", Cost(Prefab("VRH_t_diagnostic_probe")));
        Assert.Contains("kind decor_stone, from stone_wall_1x1", log);
        Assert.Equal("Stone 4", Cost(Prefab("VRH_t_decor")));
        // This piece ends with no crafting station at all, unlike the post, which keeps its
        // template's.
        Assert.Null(Prefab("VRH_t_bound").GetComponent<Piece>().m_craftingStation);
        // Malformed metadata is logged as a FormatException naming the file, while the other
        // pieces in the folder still load.
        Assert.Contains("t_broken/piece_metadata.json: System.FormatException", log);
    }

    [Fact]
    public void RetiredHiddenAndUnbuildablePacks()
    {
        var log = w.All();
        // Retired folders are skipped before any prefab is built, so none is registered under that
        // name.
        Assert.Contains("1 retired piece folders skipped: T_RETIRED", log);
        Assert.Null(Prefab("VRH_t_retired"));
        Assert.Contains("t_noparts: nothing to show, skipped.", log);
        Assert.Contains("t_nobox: no box colliders in the sidecar, piece skipped", log);
        // `Resources.FindObjectsOfTypeAll` also finds inactive objects such as the prefab holder;
        // pieces skipped for having no parts or no colliders must leave no child behind there.
        var holder = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "TelneRex_Prefabs");
        Assert.DoesNotContain(holder.transform.Cast<Transform>(), t => t.name == "VRH_t_nobox" || t.name == "VRH_t_noparts");

        var hidden = Prefab("VRH_t_hidden");
        Assert.NotNull(hidden);
        Assert.DoesNotContain(hidden, Menu());
        Assert.Contains("1 pieces hidden from the build menu (still registered for existing builds): VRH_t_hidden", log);
        // Turning the setting off and rerunning `OnObjectDB` puts the hidden piece back in the
        // menu. The setting is restored to true afterwards because the fixture is shared with
        // later tests.
        Plugin.HideMenuDuplicates.Value = false;
        Plugin.OnObjectDB(ObjectDB.instance);
        Assert.Contains(hidden, Menu());
        Plugin.HideMenuDuplicates.Value = true;
        Plugin.OnObjectDB(ObjectDB.instance);
        Assert.DoesNotContain(hidden, Menu());
    }

    [Fact]
    public void BoundTextureDaubAndGroundLift()
    {
        var p = Prefab("VRH_t_bound");
        // `parts[0]` and `parts[1]` depend on the child order under `rh_new`: the bound-wood part
        // first, then the daub part.
        var parts = p.transform.Find("rh_new").GetComponentsInChildren<MeshRenderer>(true);
        var bound = parts[0].sharedMaterial;
        Assert.Equal("vrh_bound_wood", bound.name);
        var tex = (Texture2D)bound.GetTexture("_MainTex");
        // Every pixel must be fully opaque.
        Assert.All(tex.GetPixels32(), c => Assert.Equal(255, c.a));
        Assert.Equal(new Color32(200, 100, 50, 255), tex.GetPixels32()[0]);
        Assert.Equal(FilterMode.Bilinear, tex.filterMode);
        Assert.Equal(TextureWrapMode.Clamp, tex.wrapMode);
        // A tiling of (2,3) and an offset of (0.5,0.25) differ from Unity's defaults of (1,1) and
        // (0,0), so they show the pack's values were applied to the material.
        Assert.Equal(new Vector2(2f, 3f), bound.GetTextureScale("_MainTex"));
        Assert.Equal(new Vector2(0.5f, 0.25f), bound.GetTextureOffset("_MainTex"));
        Assert.Null(bound.GetTexture("_BumpMap"));
        Assert.Equal(0f, bound.GetFloat("_Cutoff"));
        var daub = parts[1].sharedMaterial;
        Assert.Equal("vrh_daub", daub.name);
        Assert.Equal(new Color(0.86f, 0.8f, 0.64f), daub.GetColor("_Color"));
        // The rendered parts sit 0.5 up, while the collider child sits at 1.0.
        Assert.Equal(0.5f, p.transform.Find("rh_new").localPosition.y);
        Assert.Equal(1f, p.transform.Find("rh_col_0").localPosition.y);
    }

    [Fact]
    public void TemplateRenderersHiddenButFireShows()
    {
        var p = Prefab("VRH_t_fire");
        // The template's own mesh renderer is disabled, while the fire visual under `_enabled` and
        // the added parts under `rh_new` stay enabled.
        Assert.False(p.transform.Find("new").GetComponent<MeshRenderer>().enabled);
        Assert.True(p.transform.Find("_enabled/flames").GetComponent<MeshRenderer>().enabled);
        Assert.Equal(new Vector3(0f, 0.2f, 0f), p.transform.Find("_enabled").localPosition);
        Assert.True(p.transform.Find("rh_new").GetComponentInChildren<MeshRenderer>(true).enabled);
    }

    /// <summary>
    /// `Obj.Load` takes a path, so the text goes through a temp file; the `finally` deletes it even
    /// when loading throws, as the last case of the next test does.
    /// </summary>
    private static Obj.Result Load(string text)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        try { return Obj.Load(path, "m"); } finally { File.Delete(path); }
    }

    [Fact]
    public void ObjLoadTriangulatesAndOrdersFaces()
    {
        // A quad whose normal points up: the axis swap mirrors it, so both fan triangles turn.
        var quad = Load("v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvn 0 0 1\nf 1//1 2//1 3//1 4//1\n");
        Assert.Equal(2, quad.Triangles);
        Assert.Equal(2, quad.Reordered);
        Assert.Equal(6, quad.Mesh.vertexCount);
        // Index 1 holds OBJ vertex 3, (1,1,0), with y and z swapped to (1,0,1). In the unchanged
        // order vertex 2 would be there, so the first triangle's order changed.
        Assert.Equal(new Vector3(1f, 0f, 1f), quad.Mesh.vertices[1]);
        // Normals agreeing with the mirrored winding keep it; negative indices count from the end.
        var kept = Load("v 0 0 0\nv 1 0 0\nv 1 1 0\nvn 0 0 -1\nf -3//1 -2//1 -1//1\n");
        Assert.Equal(1, kept.Triangles);
        Assert.Equal(0, kept.Reordered);
        // Vertex 3 stays at index 2 after the same y/z swap, so this triangle's order was left
        // alone.
        Assert.Equal(new Vector3(1f, 0f, 1f), kept.Mesh.vertices[2]);
        // Three collinear points make a degenerate triangle; a file with nothing else gives null
        // rather than an empty result.
        Assert.Null(Load("v 0 0 0\nv 1 0 0\nv 2 0 0\nf 1 2 3\n"));
        // The degenerate face is dropped and only the second face is counted.
        Assert.Equal(1, Load("v 0 0 0\nv 1 0 0\nv 2 0 0\nv 0 1 0\nf 1 2 3\nf 1 2 4\n").Triangles);
        // Index 9 is past the three vertices, so loading throws instead of skipping the face.
        Assert.Throws<FormatException>(() => Load("v 0 0 0\nv 1 0 0\nv 1 1 0\nf 1 2 9\n"));
    }

    [Fact]
    public void MetaAndJsonOnMalformedInput()
    {
        Assert.Equal("unexpected end", Assert.Throws<FormatException>(() => Json.Parse("  ")).Message);
        Assert.StartsWith("string expected", Assert.Throws<FormatException>(() => Json.Parse("{\"a\":1,}")).Message);
        Assert.StartsWith("',' or ']' expected", Assert.Throws<FormatException>(() => Json.Parse("[1 2]")).Message);
        Assert.StartsWith("trailing text", Assert.Throws<FormatException>(() => Json.Parse("truex")).Message);
        // A top level that is not a JSON object yields null metadata.
        Assert.Null(Meta.Read("[1]"));
        var m = Meta.Read("{\"name\":\"x\",\"pitch_family_degrees\":40,\"cost\":[{\"item\":\"Wood\",\"amount\":0.4},{\"amount\":3}],"
            + "\"interactive_components\":[{\"name\":\"l\"}],\"render_parts\":[3,{\"model\":\"a.obj\"}]}");
        // `pitch_family_degrees` is read into `pitch_degrees`; both cost entries are dropped
        // (amount 0.4, and no item), `open_degrees` defaults to 90, the non-object render part 3
        // is dropped, and absent snap points give an empty list rather than null.
        Assert.Equal(40f, m.pitch_degrees);
        Assert.Empty(m.cost);
        Assert.Equal(90f, m.interactive_components[0].open_degrees);
        Assert.Single(m.render_parts);
        Assert.Empty(m.snap_points);
    }

    [Fact]
    public void BoxPoseReadsUnityAndBlenderForms()
    {
        Vector3 c, s; Quaternion q;
        // With both Unity fields present, the Blender values of 9 are ignored; the negative size
        // component becomes positive, and the quaternion (0,0,0,2) comes back normalised to
        // identity.
        Assert.True(Builder.BoxPose(new MetaBox { center_unity_xyz = new[] { 1f, 2f, 3f }, size_unity_xyz = new[] { -1f, 2f, 3f },
            rotation_unity_xyzw = new[] { 0f, 0f, 0f, 2f }, center = new[] { 9f, 9f, 9f }, size = new[] { 9f, 9f, 9f } }, out c, out s, out q));
        Assert.Equal(new Vector3(1f, 2f, 3f), c);
        Assert.Equal(new Vector3(1f, 2f, 3f), s);
        Assert.Equal(new Quaternion(0f, 0f, 0f, 1f), q);
        // With no Unity size, the Blender form is used even though a Unity center is given: center
        // (1,2,3) becomes (1,3,2), size (2,0.5,-3) becomes (2,3,0.5), and 90 degrees about z
        // becomes `Euler(0,-90,0)`.
        Assert.True(Builder.BoxPose(new MetaBox { center_unity_xyz = new[] { 1f, 2f, 3f }, center = new[] { 1f, 2f, 3f }, size = new[] { 2f, 0.5f, -3f },
            rotation_z_degrees = 90f }, out c, out s, out q));
        Assert.Equal(new Vector3(1f, 3f, 2f), c);
        Assert.Equal(new Vector3(2f, 3f, 0.5f), s);
        Assert.Equal(Quaternion.Euler(0f, -90f, 0f), q);
        float h = Mathf.Sqrt(0.5f);
        // The Blender quaternion (w=h, z=h) is a 90 degree turn about z and gives the same
        // `Euler(0,-90,0)`, so the 45 degrees is not used. Unity's `==` compares quaternions
        // approximately.
        Assert.True(Builder.BoxPose(new MetaBox { center = new[] { 0f, 0f, 0f }, size = new[] { 1f, 1f, 1f },
            rotation_quaternion_blender_wxyz = new[] { h, 0f, 0f, h }, rotation_z_degrees = 45f }, out c, out s, out q));
        Assert.True(Quaternion.Euler(0f, -90f, 0f) == q);
        // A box with no size in either form is refused.
        Assert.False(Builder.BoxPose(new MetaBox { center = new[] { 0f, 0f, 0f } }, out c, out s, out q));
    }
}
