/*
 * Builds the test mod's pieces folder before the world loads. Each Pack call writes one folder
 * holding a 1 m cube mesh and a JSON sidecar that names the folder, gives one render part with a
 * material role, and adds any extra fields. Write packs every test piece, then overwrites or
 * deletes some files and adds the folder-level text lists, a texture and material bindings. The
 * result is a set of pieces in many shapes: some valid, one with no mesh, one with no colliders,
 * one with malformed JSON.
 */
using System.IO;

// The tests' own pieces folder: small OBJ text and JSON sidecars, written before the world starts.
public static class Packs
{
    // A 1 m cube in Blender's Z-up axes, standing on the origin.
    public const string Cube = "v -0.5 -0.5 0\nv 0.5 -0.5 0\nv 0.5 0.5 0\nv -0.5 0.5 0\nv -0.5 -0.5 1\nv 0.5 -0.5 1\nv 0.5 0.5 1\nv -0.5 0.5 1\n"
        + "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n";
    /// <summary>
    /// The collider box fits the cube exactly: centred at half its 1 m height.
    /// </summary>
    public const string Box = "{\"center\":[0,0,0.5],\"size\":[1,1,1]}";
    /// <summary>
    /// Snap points on the cube's left and right faces, 1 m apart.
    /// </summary>
    public const string Snaps = "[{\"name\":\"s_left\",\"position_blender_z_up\":[-0.5,0,0]},{\"name\":\"s_right\",\"position_blender_z_up\":[0.5,0,0]}]";

    /// <summary>
    /// extra must not be null; pass "" for no extra fields. A non-empty extra is joined in after a
    /// comma. file chooses the sidecar name.
    /// </summary>
    public static void Pack(string pieces, string folder, string sidecar, string extra, string role = "wood", string file = "piece_metadata.json")
    {
        var dir = Path.Combine(pieces, folder);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "m.obj"), Cube);
        File.WriteAllText(Path.Combine(dir, file), "{\"name\":\"" + folder + "\",\"render_parts\":[{\"model\":\"m.obj\",\"material_role\":\"" + role + "\"}]"
            + (extra.Length > 0 ? "," + extra : "") + "}");
    }

    // The three mounts in slot order, as the rack's sidecar gives them.
    public static string Mounts(string g0, string g1, string g2, string forward)
    {
        // Only the saddle's forward vector is supplied by the caller; the two weapon mounts always
        // face +Z.
        return "[{\"name\":\"shield_saddle\",\"item_group\":\"" + g0 + "\",\"position_unity_xyz\":[0,1.2,0.1],\"forward_unity_xyz\":" + forward + ",\"up_unity_xyz\":[0,1,0]},"
            + "{\"name\":\"short_weapon_fork\",\"item_group\":\"" + g1 + "\",\"position_unity_xyz\":[-0.6,0.9,0.1],\"forward_unity_xyz\":[0,0,1],\"up_unity_xyz\":[0,1,0]},"
            + "{\"name\":\"long_weapon_shoe\",\"item_group\":\"" + g2 + "\",\"position_unity_xyz\":[0.6,0.5,0.1],\"forward_unity_xyz\":[0,0,1],\"up_unity_xyz\":[0,1,0]}]";
    }

    // A strip of 1136 quads: the rack's reviewed 2272 triangles.
    public static string RackMesh()
    {
        var b = new System.Text.StringBuilder();
        // Writes 1137 pairs of vertices stepped 1 mm along x, one at z 0 and one at z 1. The
        // invariant culture keeps '.' as the decimal sign in every locale. Pair i is numbered 2i+1
        // (bottom) and 2i+2 (top).
        for (int i = 0; i <= 1136; i++) b.Append("v " + (i * 0.001f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 0\nv "
            + (i * 0.001f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 1\n");
        // Quad i joins pair i to pair i+1; for i = 0 the face is "f 1 3 4 2". 1136 quads of two
        // triangles each give 2272 triangles.
        for (int i = 0; i < 1136; i++) b.Append("f " + (2 * i + 1) + " " + (2 * i + 3) + " " + (2 * i + 4) + " " + (2 * i + 2) + "\n");
        return b.ToString();
    }

    public static void Write(string pieces)
    {
        // vrh_dump expects only the Wood cost in the dump of this wall.
        Pack(pieces, "t_wall", null, "\"kind\":\"wall\",\"label\":\"Test wall\",\"box_colliders_blender_z_up\":[" + Box + "],\"snap_points\":" + Snaps
            + ",\"cost\":[{\"item\":\"Wood\",\"amount\":2},{\"item\":\"Unobtainium\",\"amount\":1}]");
        Pack(pieces, "t_post", null, "\"kind\":\"post\",\"station\":\"moonforge\",\"box_colliders_blender_z_up\":[" + Box + "]");
        Pack(pieces, "t_odd", null, "\"kind\":\"spaceship\",\"box_colliders_blender_z_up\":[" + Box + "]");
        // The base uses the stone role and is read from base_metadata.json.
        Pack(pieces, "t_base", null, "\"box_colliders_blender_z_up\":[" + Box + "]", "stone", "base_metadata.json");
        Pack(pieces, "t_diagnostic_probe", null, "\"kind\":\"wall\",\"box_colliders_blender_z_up\":[" + Box + "]");
        Pack(pieces, "t_decor", null, "\"kind\":\"decor\",\"box_colliders_blender_z_up\":[" + Box + "]", "stone");
        Pack(pieces, "t_noparts", null, "\"kind\":\"wall\",\"box_colliders_blender_z_up\":[" + Box + "]");
        // Removing the mesh leaves the sidecar pointing at an m.obj that does not exist.
        File.Delete(Path.Combine(pieces, "t_noparts", "m.obj"));
        Pack(pieces, "t_nobox", null, "\"kind\":\"wall\"");
        Pack(pieces, "t_retired", null, "\"kind\":\"wall\",\"box_colliders_blender_z_up\":[" + Box + "]");
        // The name is written in upper case with spaces around it, after a comment line.
        File.WriteAllText(Path.Combine(pieces, "retired.txt"), "# old\n T_RETIRED \n");
        Pack(pieces, "t_hidden", null, "\"kind\":\"wall\",\"box_colliders_blender_z_up\":[" + Box + "]");
        // The hidden name is followed by a trailing comment.
        File.WriteAllText(Path.Combine(pieces, "menu_hidden.txt"), "t_hidden # duplicate of t_wall\n");
        // This extra repeats the render_parts key, this time with wood and daub parts.
        Pack(pieces, "t_bound", null, "\"kind\":\"furniture\",\"station\":\"none\",\"placement_ground_offset_m\":0.5,\"box_colliders_blender_z_up\":[" + Box
            + "],\"render_parts\":[{\"model\":\"m.obj\",\"material_role\":\"wood\"},{\"model\":\"m.obj\",\"material_role\":\"daub\"}]");
        File.WriteAllBytes(Path.Combine(pieces, "t_bound", "albedo.png"), System.Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAYAAAD0In+KAAAAEUlEQVR4nGM4kWLUwCUixwAADVECG7JHIzUAAAAASUVORK5CYII="));
        // Only the wood role is bound. Its Bilinear filter is what vrh_mat reset restores.
        File.WriteAllText(Path.Combine(pieces, "t_bound", "material_bindings.json"), "{\"roles\":{\"wood\":{\"albedo\":\"albedo.png\",\"filter\":\"Bilinear\","
            + "\"wrap\":\"Clamp\",\"texture_scale\":[2,3],\"texture_offset\":[0.5,0.25]}}}");
        // The sleep anchor at Blender (0, 0.5, 0.4) is reported in Unity axes as (0, 0.4, 0.5).
        Pack(pieces, "t_bed", null, "\"kind\":\"bed\",\"comfort\":\"bed\",\"comfort_level\":2,\"box_colliders_blender_z_up\":[" + Box
            + "],\"effect_anchors\":[{\"name\":\"sleep\",\"position_blender_z_up\":[0,0.5,0.4],\"facing_degrees\":90}]");
        // vrh_interior reports this chest as 4x8.
        Pack(pieces, "t_chest", null, "\"kind\":\"chest\",\"container_width\":4,\"container_height\":12,\"box_colliders_blender_z_up\":[" + Box + "]");
        // The vd_ prefix makes this the dock piece: vrh_docks shows its rain wear switched off.
        Pack(pieces, "vd_t_pier", null, "\"kind\":\"floor\",\"box_colliders_blender_z_up\":[" + Box + "]");
        // The door frame has only a lintel collider at z 2.1. Its leaf hinges at x −0.5, opens
        // 100°, and carries its own part and collider.
        Pack(pieces, "t_door", null, "\"kind\":\"door\",\"box_colliders_blender_z_up\":[{\"center\":[0,0,2.1],\"size\":[1.2,0.2,0.2]}],"
            + "\"interactive_components\":[{\"name\":\"leaf\",\"hinge_blender_z_up\":[-0.5,0,0],\"open_degrees\":100,"
            + "\"render_parts\":[{\"model\":\"m.obj\",\"material_role\":\"wood\"}],\"box_colliders_blender_z_up\":[{\"center\":[0,0,1],\"size\":[1,0.1,2]}]}]");
        // Two seats, of which only seat_b gives a facing.
        Pack(pieces, "t_bench", null, "\"kind\":\"furniture\",\"box_colliders_blender_z_up\":[{\"center\":[0,0,0.2],\"size\":[2,0.5,0.4]}],"
            + "\"effect_anchors\":[{\"name\":\"seat_a\",\"position_blender_z_up\":[-0.5,0,0.4]},{\"name\":\"seat_b\",\"position_blender_z_up\":[0.5,0,0.4],\"facing_degrees\":90}]");
        Pack(pieces, "t_stand", null, "\"kind\":\"item_stand\",\"stand\":\"weapon\",\"box_colliders_blender_z_up\":[" + Box
            + "],\"effect_anchors\":[{\"name\":\"item\",\"position_blender_z_up\":[0,-0.6,0.5]}]");
        // Three hanging lamps follow: one with a hook anchor, one without, and one whose box spans
        // z −1 to 0, below the origin.
        Pack(pieces, "t_lamp", null, "\"kind\":\"decor\",\"hangs\":true,\"box_colliders_blender_z_up\":[" + Box
            + "],\"effect_anchors\":[{\"name\":\"hook\",\"position_blender_z_up\":[0,0,0.8]}]");
        Pack(pieces, "t_lamp_box", null, "\"kind\":\"decor\",\"hangs\":true,\"box_colliders_blender_z_up\":[" + Box + "]");
        Pack(pieces, "t_lamp_low", null, "\"kind\":\"decor\",\"hangs\":true,\"box_colliders_blender_z_up\":[{\"center\":[0,0,-0.5],\"size\":[1,1,1]}]");
        // A wall section on a 4 m circle whose centre lies 4 m along Blender y, covering 22.5°.
        Pack(pieces, "t_ring", null, "\"kind\":\"wall\",\"radius_m\":4,\"angle_degrees\":22.5,\"circle_center_blender_z_up\":[0,4,0],"
            + "\"box_colliders_blender_z_up\":[{\"center\":[0,0,1],\"size\":[1.5,0.2,2]}]");
        Pack(pieces, "t_hearth", null, "\"kind\":\"firepit\",\"box_colliders_blender_z_up\":[{\"center\":[0,0,0.15],\"size\":[1.6,1.6,0.3]}],"
            + "\"effect_anchors\":[{\"name\":\"flame\",\"position_blender_z_up\":[0,0,0.3]},{\"name\":\"spit_a\",\"position_blender_z_up\":[0.6,0,0.7]},"
            + "{\"name\":\"spit_b\",\"position_blender_z_up\":[-0.6,0,0.7]},{\"name\":\"spit_c\",\"position_blender_z_up\":[0,0.6,0.7]}]");
        Pack(pieces, "t_fort", null, "\"kind\":\"fort_wall\",\"box_colliders_blender_z_up\":[" + Box + "]");
        // The rack's three mounts take shield, one-handed and two-handed groups.
        Pack(pieces, "shield_weapon_rack", null, "\"kind\":\"furniture\",\"box_colliders_blender_z_up\":[{\"center\":[0,0.3,1],\"size\":[2,0.1,2]}],"
            + "\"item_display_mounts\":" + Mounts("shield", "one_handed", "two_handed", "[0,0,1]"));
        // Replaces the cube that Pack wrote with the 2272-triangle strip.
        File.WriteAllText(Path.Combine(pieces, "shield_weapon_rack", "m.obj"), RackMesh());
        Pack(pieces, "t_broken", null, "\"kind\":\"wall\"");
        // Overwrites the sidecar with JSON that ends in a trailing comma.
        File.WriteAllText(Path.Combine(pieces, "t_broken", "piece_metadata.json"), "{\"name\":\"t_broken\",}");
        // The fire that vrh_hearth reports on in CommandTests.
        Pack(pieces, "t_fire", null, "\"kind\":\"firepit\",\"box_colliders_blender_z_up\":[" + Box + "],\"effect_anchors\":[{\"name\":\"flame\",\"position_blender_z_up\":[0,0,0.2]}]");
    }
}
