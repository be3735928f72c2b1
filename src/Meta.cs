/*
 * Turns a JSON text into a Meta record that describes one placeable piece: its size and shape,
 * render parts, snap points, box colliders, hinged interactive components, effect anchors, build
 * cost and gameplay settings. Read parses the root object and fills each field with the Json
 * helpers, and Box is shared by the top-level colliders, each component's colliders and the
 * cauldron target. Lists are built up and then stored as arrays, so the Meta is complete once Read
 * returns.
 */
using System.Collections.Generic;
using UnityEngine;
namespace TelneRex{internal class Meta{public string schema,name,label,import_contract_revision,kind,exact_collision_model;public float radius_m,height_m,angle_degrees,pitch_degrees;public float[] circle_center;public float ground_offset;public bool inverse;public MetaSnap[] snap_points;public MetaBox[] box_colliders_blender_z_up;public MetaPart[] render_parts;public MetaLeaf[] interactive_components;public MetaSnap[] effect_anchors;public Vector3[] rackMounts;public MetaBox cauldron_target;
/// <summary>
/// Copies the Blender-frame and Unity-frame values just as the JSON gives them; nothing here
/// converts between the two frames.
/// </summary>
internal static MetaBox Box(Dictionary<string,object> o)=>new MetaBox{name=Json.S(o,"name"),center=Json.Floats(o,"center"),size=Json.Floats(o,"size"),rotation_z_degrees=Json.F(o,"rotation_z_degrees"),rotation_quaternion_blender_wxyz=Json.Floats(o,"rotation_quaternion_blender_wxyz"),center_unity_xyz=Json.Floats(o,"center_unity_xyz"),size_unity_xyz=Json.Floats(o,"size_unity_xyz"),rotation_unity_xyzw=Json.Floats(o,"rotation_unity_xyzw")};
public string station, material; public float health;
public bool ground_only, has_ground_only; public string comfort; public int comfort_level;
public int container_width, container_height;
public string stand; public bool hangs;
/// <summary>
/// Starts as an empty list rather than null, so a piece with no valid cost entries yields zero
/// pairs.
/// </summary>
public List<KeyValuePair<string,int>> cost=new List<KeyValuePair<string,int>>();
/// <summary>
/// Returns null when the root is not a JSON object. The "pitch_degrees" key takes priority, and
/// "pitch_family_degrees" is read only when it is absent.
/// </summary>
internal static Meta Read(string text){var r=Json.Parse(text) as Dictionary<string,object>;if(r==null)return null;var m=new Meta{schema=Json.S(r,"schema"),name=Json.S(r,"name"),label=Json.S(r,"label"),import_contract_revision=Json.S(r,"import_contract_revision"),kind=Json.S(r,"kind"),exact_collision_model=Json.S(r,"exact_collision_model"),radius_m=Json.F(r,"radius_m"),height_m=Json.F(r,"height_m"),angle_degrees=Json.F(r,"angle_degrees"),pitch_degrees=r.ContainsKey("pitch_degrees")?Json.F(r,"pitch_degrees"):Json.F(r,"pitch_family_degrees"),inverse=Json.B(r,"inverse"),ground_offset=Json.F(r,"placement_ground_offset_m"),circle_center=Json.Floats(r,"circle_center_blender_z_up")};
var parts=new List<MetaPart>();foreach(var o in Json.Objects(r,"render_parts"))parts.Add(new MetaPart{model=Json.S(o,"model"),material_role=Json.S(o,"material_role")});m.render_parts=parts.ToArray();
// Rack mounts are read only for this one name; every other piece keeps rackMounts null.
if(m.name=="shield_weapon_rack")m.rackMounts=RackSetup.ReadMounts(r);
var snap=new List<MetaSnap>();foreach(var o in Json.Objects(r,"snap_points"))snap.Add(new MetaSnap{name=Json.S(o,"name"),position_blender_z_up=Json.Floats(o,"position_blender_z_up")});m.snap_points=snap.ToArray();
var boxes=new List<MetaBox>();foreach(var o in Json.Objects(r,"box_colliders_blender_z_up"))boxes.Add(Box(o));m.box_colliders_blender_z_up=boxes.ToArray();
// Each component carries its own parts, colliders and hinge, and open_degrees defaults to 90 when
// the key is absent.
var leaves=new List<MetaLeaf>();foreach(var o in Json.Objects(r,"interactive_components")){var rp=new List<MetaPart>();foreach(var p in Json.Objects(o,"render_parts"))rp.Add(new MetaPart{model=Json.S(p,"model"),material_role=Json.S(p,"material_role")});var bx=new List<MetaBox>();foreach(var p in Json.Objects(o,"box_colliders_blender_z_up"))bx.Add(Box(p));leaves.Add(new MetaLeaf{name=Json.S(o,"name"),render_parts=rp.ToArray(),hinge_blender_z_up=Json.Floats(o,"hinge_blender_z_up"),open_degrees=o.ContainsKey("open_degrees")?Json.F(o,"open_degrees"):90f,boxes=bx.ToArray()});}
m.interactive_components=leaves.ToArray();
// facing_degrees defaults to 0 when the key is absent.
var fx=new List<MetaSnap>();foreach(var o in Json.Objects(r,"effect_anchors"))fx.Add(new MetaSnap{name=Json.S(o,"name"),position_blender_z_up=Json.Floats(o,"position_blender_z_up"),facing_degrees=o.ContainsKey("facing_degrees")?Json.F(o,"facing_degrees"):0f});m.effect_anchors=fx.ToArray();
// The target stays null unless the key exists and holds an object.
object ctv;if(r.TryGetValue("cauldron_target",out ctv)){var ctm=ctv as Dictionary<string,object>;if(ctm!=null)m.cauldron_target=Box(ctm);}
// Amounts are rounded with Math.Round, so 2.6 becomes 3 and 0.4 becomes 0. Entries with an empty
// item name or a resulting amount of 0 or less are dropped.
foreach(var o in Json.Objects(r,"cost")){string item=Json.S(o,"item");int amt=(int)System.Math.Round(Json.F(o,"amount"));if(!string.IsNullOrEmpty(item)&&amt>0)m.cost.Add(new KeyValuePair<string,int>(item,amt));}
m.station=Json.S(r,"station");m.material=Json.S(r,"material");m.health=Json.F(r,"health");
// has_ground_only records whether the key was present, so callers can tell an explicit false from
// an absent setting. The cast truncates comfort_level, so 2.9 becomes 2.
m.has_ground_only=r.ContainsKey("ground_only");m.ground_only=Json.B(r,"ground_only");m.comfort=Json.S(r,"comfort");m.comfort_level=(int)Json.F(r,"comfort_level");
m.container_width=(int)Json.F(r,"container_width");m.container_height=(int)Json.F(r,"container_height");
m.stand=Json.S(r,"stand");m.hangs=Json.B(r,"hangs");
return m;}}}
