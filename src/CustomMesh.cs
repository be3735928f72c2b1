/*
 * Loads Wavefront OBJ geometry into Unity meshes, lifts hanging pieces so their hook sits on a
 * ceiling, writes a JSON capture of two nearby placed pieces, and keeps equipment stored on a
 * three-slot rack. Obj.Pos swaps the file's y and z values, and both the loader and the hook
 * lookup use it. Hang.Register fills a name-to-height table that the placement-ghost postfix reads
 * on each ghost update. The capture is reached only through the console command registered when
 * the terminal initialises. RackStorage turns an interaction into a pending request and polls it
 * until this client owns the rack object, then deposits or drops the item; a destroy prefix keeps
 * the rack while any slot still cannot be emptied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using HarmonyLib;

namespace TelneRex {

internal static class Obj {
  internal sealed class Result { internal Mesh Mesh; internal int Triangles, Reordered; }
  internal static Vector3 Pos(float x, float y, float z) { return new Vector3(x, z, y); }
  /// <summary>
  /// Each face corner becomes its own vertex, so no vertex is shared between triangles. Returns
  /// null when no triangle survives, for example a file with only degenerate faces.
  /// </summary>
  internal static Result Load(string path, string meshName) {
    var P = new List<Vector3>(); var N = new List<Vector3>(); var T = new List<Vector2>();
    var V = new List<Vector3>(); var nn = new List<Vector3>(); var uv = new List<Vector2>(); var IX = new List<int>();
    int filled = 0, tris = 0;
    var sep = new[] { ' ', '\t' };
    foreach (var raw in System.IO.File.ReadAllLines(path)) {
      // Lines shorter than two characters are skipped, so a bare "f" or "v" never reaches the
      // index checks below.
      var L = raw.Trim(); if (L.Length < 2 || L[0] == '#') continue;
      var f = L.Split(sep, StringSplitOptions.RemoveEmptyEntries);
      if (f[0] == "v" && f.Length >= 4) P.Add(Pos(F(f[1]), F(f[2]), F(f[3])));
      else if (f[0] == "vn" && f.Length >= 4) N.Add(Pos(F(f[1]), F(f[2]), F(f[3])).normalized);
      else if (f[0] == "vt" && f.Length >= 3) T.Add(new Vector2(F(f[1]), F(f[2])));
      else if (f[0] == "f" && f.Length >= 4) {
        // k counts the corner fields after the "f" token. a, b and c hold position, texture and
        // normal indices per corner, with -1 where the corner gives none.
        int k = f.Length - 1;
        var a = new int[k]; var b = new int[k]; var c = new int[k];
        for (int j = 0; j < k; j++) {
          var q = f[j + 1].Split('/');
          a[j] = Idx(q[0], P.Count);
          b[j] = q.Length >= 2 && q[1].Length > 0 ? Idx(q[1], T.Count) : -1;
          c[j] = q.Length >= 3 && q[2].Length > 0 ? Idx(q[2], N.Count) : -1;
        }
        // Fan triangulation from corner 0: a quad "f 1 2 3 4" gives k = 4 and yields corner
        // triangles (0,1,2) and (0,2,3).
        for (int t = 1; t + 1 < k; t++) {
          var tri = new[] { 0, t, t + 1 };
          var p0 = P[a[tri[0]]]; var p1 = P[a[tri[1]]]; var p2 = P[a[tri[2]]];
          // Triangles whose cross product is almost zero (collinear or repeated points) are
          // dropped and not counted.
          var fn = Vector3.Cross(p1 - p0, p2 - p0); if (fn.sqrMagnitude < 1e-14f) continue;
          var N3 = Vector3.zero;
          // Sums the corners' file normals. When a face has none, N3 becomes -fn, so flip is true
          // and the corner order is reversed.
          foreach (int j in tri) if (c[j] >= 0) N3 += N[c[j]];
          if (N3.sqrMagnitude < 1e-10f) N3 = -fn;
          bool flip = Vector3.Dot(fn, N3) < 0f;
          // Reversing the order turns the geometric normal into -fn, which is why flat uses -fn in
          // that case. filled counts these reversed triangles.
          if (flip) { tri = new[] { 0, t + 1, t }; filled++; }
          tris++;
          var flat = flip ? (-fn).normalized : fn.normalized;
          foreach (int j in tri) {
            IX.Add(V.Count); V.Add(P[a[j]]); nn.Add(c[j] >= 0 ? N[c[j]] : flat); uv.Add(b[j] >= 0 ? T[b[j]] : Vector2.zero);
          }
        }
      }
    }
    if (IX.Count == 0) return null;
    var mesh = new Mesh(); mesh.name = meshName;
    // Above about 65k vertices a 16-bit index buffer cannot address every vertex, so 32-bit
    // indices are used.
    if (V.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
    mesh.SetVertices(V); mesh.SetNormals(nn); mesh.SetUVs(0, uv); mesh.SetTriangles(IX, 0);
    mesh.RecalculateBounds(); mesh.RecalculateTangents(); MatDiag.TrackMesh(mesh);
    return new Result { Mesh = mesh, Triangles = tris, Reordered = filled };
  }
  /// <summary>
  /// Invariant culture makes "1.5" parse the same whatever the system locale is.
  /// </summary>
  private static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
  /// <summary>
  /// Turns a 1-based or negative OBJ index into a 0-based list index. With count 10, "3" gives 2
  /// and "-1" gives 9. "0" or "11" fall outside the list and throw, which ends the whole load.
  /// </summary>
  private static int Idx(string s, int count) {
    int i = int.Parse(s, CultureInfo.InvariantCulture);
    int u = i > 0 ? i - 1 : count + i;
    if (u < 0 || u >= count) throw new FormatException("index " + s + " out of range");
    return u;
  }
}

/// <summary>
/// s_hook maps a piece prefab name to how far below its hook point the piece origin lies, in
/// metres.
/// </summary>
internal static class Hang {
  private static readonly Dictionary<string, float> s_hook = new Dictionary<string, float>(StringComparer.Ordinal);
  internal static string Register(GameObject piece, Meta meta) {
    float h = 0f;
    // An explicit "hook" anchor wins. Its stored third coordinate becomes Unity y through Pos.
    var hook = Interior.Anchor(meta, "hook");
    if (hook != null) h = Obj.Pos((float)hook.position_blender_z_up[0],
      (float)hook.position_blender_z_up[1], (float)hook.position_blender_z_up[2]).y;
    else foreach (var c in piece.GetComponentsInChildren<BoxCollider>(true)) {
      if (c.isTrigger) continue;
      // Top of each solid box: the collider's local y plus its rotated centre-plus-half-height
      // offset. The tallest top is kept.
      float top = c.transform.localPosition.y
        + (c.transform.localRotation * (c.center + new Vector3(0f, c.size.y * 0.5f, 0f))).y;
      if (top > h) h = top;
    }
    // A height of 0.01 m or less counts as none found, and the piece is not added to s_hook.
    if (h <= 0.01f) {
      Plugin.Warn(meta.name + ": hangs=true but no hook height found; placed like a normal piece.");
      return ", hangs: no hook";
    }
    s_hook[piece.name] = h;
    return ", hangs (hook " + h.ToString("0.00") + " m)";
  }
  internal static class GhostPatch {
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    [HarmonyPostfix]
    private static void Postfix(Player __instance, GameObject ___m_placementGhost, int ___m_placeRayMask) {
      try {
        if (s_hook.Count == 0 || ___m_placementGhost == null || !___m_placementGhost.activeSelf
            || __instance != Player.m_localPlayer) return;
        // Placement ghosts carry a "(Clone)" suffix, so it is stripped before the lookup by prefab
        // name.
        var nm = ___m_placementGhost.name; int p = nm.IndexOf("(Clone)");
        if (p >= 0) nm = nm.Substring(0, p);
        float h; if (!s_hook.TryGetValue(nm.Trim(), out h)) return;
        var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        if (cam == null) return;
        RaycastHit hit;
        if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 50f, ___m_placeRayMask)) return;
        // Only surfaces that face mostly downward, such as a ceiling, trigger the adjustment.
        if (hit.normal.y > -0.5f) return;
        var t = ___m_placementGhost.transform;
        // 0.0004 is 0.02 squared, so the ghost is moved only when the game already put it within 2
        // cm of the ray's hit point. The piece is then lowered by its hook height.
        if ((t.position - hit.point).sqrMagnitude > 0.0004f) return;
        t.position = hit.point - new Vector3(0f, h, 0f);
      } catch { }
    }
  }
}

internal static class Capture {
  /// <summary>
  /// Picks the two VRH_ pieces with valid network views that lie nearest the local player. It pairs
  /// the two closest snap points across them and writes one JSON file, returning a console message
  /// in every case.
  /// </summary>
  private static string Run() {
    var me = Player.m_localPlayer;
    if (me == null) return "vrh_capture: no local player.";
    var list = new List<Piece>();
    foreach (var p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
      if (p != null && p.gameObject.name.StartsWith("VRH_", StringComparison.Ordinal)
          && p.GetComponent<ZNetView>() != null && p.GetComponent<ZNetView>().IsValid()) list.Add(p);
    var me0 = me.transform.position;
    list.Sort((a, b) => {
      var da = a.transform.position - me0; var db = b.transform.position - me0;
      return da.sqrMagnitude.CompareTo(db.sqrMagnitude); });
    if (list.Count < 2) return "vrh_capture: need two placed Roundhouse pieces near you (found " + list.Count + ").";
    var A = list[0]; var B = list[1];
    // The search compares every snap of A with every snap of B and keeps the pair with the
    // smallest squared distance.
    Transform best = null, bestB = null; float bestD = float.MaxValue;
    foreach (var sa in Snaps(A)) foreach (var sb in Snaps(B)) {
      float d = (sa.position - sb.position).sqrMagnitude;
      if (d < bestD) { bestD = d; best = sa; bestB = sb; } }
    if (best == null) return "vrh_capture: the pieces have no snap points.";
    string dir = System.IO.Path.Combine(Paths.ConfigPath, "TelneRex");
    System.IO.Directory.CreateDirectory(dir);
    string file = System.IO.Path.Combine(dir, "captured_pair_" +
      DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
    string json = "{\"provenance\":" + Q("CAPTURED runtime transform pair; TelneRex 0.5.19; "
      + DateTime.UtcNow.ToString("o")) + ",\"instances\":[" + Instance("A", A) + "," + Instance("B", B)
      + "],\"joints\":[{\"a\":\"A\",\"b\":\"B\",\"a_snap\":" + Q(best.name) + ",\"b_snap\":" + Q(bestB.name)
      + ",\"observed_snap_gap_m\":" + N(Mathf.Sqrt(bestD)) + "}]}";
    System.IO.File.WriteAllText(file, json);
    // The gap is shown in millimetres. A squared distance of 0.0001 gives 0.01 m, printed as "10.0
    // mm".
    return "vrh_capture: " + Name(A) + " (" + best.name + ") + " + Name(B) + " (" + bestB.name + "), snap gap "
      + (Mathf.Sqrt(bestD) * 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " mm -> " + file;
  }
  private static System.Collections.Generic.IEnumerable<Transform> Snaps(Piece pc) {
    foreach (var t in pc.GetComponentsInChildren<Transform>(true))
      if (t != pc.transform && t.CompareTag("snappoint")) yield return t;
  }
  private static string Name(Piece pc) {
    var n = pc.gameObject.name.Replace("(Clone)", "").Trim();
    return n.StartsWith("VRH_", StringComparison.Ordinal) ? n.Substring(4) : n;
  }
  /// <summary>
  /// The "rh_new" child, or the root when that child is absent, is expressed relative to the root.
  /// Its matrix is the root's inverse world matrix times the visual's world matrix.
  /// </summary>
  private static string Instance(string id, Piece pc) {
    var t = pc.transform; var visual = t.Find("rh_new") ?? t;
    var local = t.worldToLocalMatrix * visual.localToWorldMatrix;
    return "{\"id\":" + Q(id) + ",\"kit\":\"uniform_kit_v1\",\"piece\":" + Q(Name(pc))
      + ",\"position_unity\":" + V(t.position) + ",\"rotation_xyzw\":" + R(t.rotation)
      + ",\"scale\":" + V(t.lossyScale) + ",\"root_world_matrix\":" + M(t.localToWorldMatrix)
      + ",\"visual_local_matrix\":" + M(local) + ",\"snaps_local_matrix\":" + M(Matrix4x4.identity) + "}";
  }
  private static string Q(string s) {
    var b = new System.Text.StringBuilder("\"");
    foreach (char c in s) {
      if (c == '\\' || c == '"') b.Append('\\').Append(c);
      else if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
      else b.Append(c);
    }
    return b.Append('"').ToString();
  }
  /// <summary>
  /// The round-trip "R" format with invariant culture keeps full float precision and a '.' decimal
  /// separator in the JSON.
  /// </summary>
  private static string N(float x) { return x.ToString("R", CultureInfo.InvariantCulture); }
  private static string V(Vector3 v) { return "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "]"; }
  private static string R(Quaternion q) { return "[" + N(q.x) + "," + N(q.y) + "," + N(q.z) + "," + N(q.w) + "]"; }
  /// <summary>
  /// Writes the matrix as four row arrays, read through m[row, column].
  /// </summary>
  private static string M(Matrix4x4 m) {
    var b = new System.Text.StringBuilder("[");
    for (int r = 0; r < 4; r++) { if (r > 0) b.Append(','); b.Append('[');
      for (int cIdx = 0; cIdx < 4; cIdx++) { if (cIdx > 0) b.Append(','); b.Append(N(m[r, cIdx])); }
      b.Append(']'); }
    return b.Append(']').ToString();
  }
  internal static class Register {
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    [HarmonyPostfix]
    private static void Postfix() {
      try {
        new Terminal.ConsoleCommand("vrh_capture",
          "Roundhouse: write a fitbench capture of the two nearest Roundhouse pieces", args => {
          try { args.Context.AddString(Capture.Run()); }
          catch (Exception e) { args.Context.AddString("vrh_capture failed: " + e.Message); }
        }, isSecret: false);
      } catch (Exception e) { Plugin.Warn("vrh_capture not registered: " + e.Message); }
    }
  }
}

/// <summary>
/// Interaction flow: Begin records a pending request and polls UpdatePending every 0.15 s. A
/// non-owner asks the owner through the RPC, and OnRequestOwnership hands ownership to it. The
/// transfer itself runs only on the owning client.
/// </summary>
public sealed class RackStorage : MonoBehaviour {
  private const string RequestOwnership = "VRH_R13_RequestOwnership";
  private ZNetView view;
  private readonly RackSlot[] targets = new RackSlot[3];
  private RackSlot pending;
  private Player actor;
  private ItemDrop.ItemData offered;
  /// <summary>
  /// The slot revision read at Begin. Both sides compare against it so a slot changed in the
  /// meantime is not acted on.
  /// </summary>
  private int expectedRevision;
  private float expires, nextRequest;
  /// <summary>
  /// Set while a transfer or dismantle runs. Begin, OnRequestOwnership and PrepareRemoval all back
  /// off while it is true.
  /// </summary>
  private bool busy;
  /// <summary>
  /// Cache keyed by the payload array reference, so the item is reloaded only when the ZDO returns
  /// a different array.
  /// </summary>
  private readonly byte[][] displayPayloads = new byte[3][];
  private readonly int[] displayQualities = new int[3];

  private void Start() {
    view = GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return;
    FindTargets();
    view.Register<ZDOID, int, int>(RequestOwnership, OnRequestOwnership);
  }
  private void FindTargets() {
    foreach (var t in GetComponentsInChildren<RackSlot>(true))
      if (RackItemStore.Valid(t.m_slot)) targets[t.m_slot] = t;
  }
  /// <summary>
  /// A slot counts as occupied when its stored item hash is nonzero.
  /// </summary>
  internal bool Occupied(int slot) {
    return view && view.IsValid() && RackItemStore.ItemHash(view.GetZDO(), slot) != 0;
  }
  internal GameObject StoredPrefab(int slot) {
    if (!Occupied(slot) || !ObjectDB.instance) return null;
    return ObjectDB.instance.GetItemPrefab(RackItemStore.ItemHash(view.GetZDO(), slot));
  }
  public string GetStoredItemName(int slot) {
    var prefab = StoredPrefab(slot); return prefab ? prefab.name : string.Empty;
  }
  public int GetStoredVariant(int slot) {
    return view && view.IsValid() ? RackItemStore.Variant(view.GetZDO(), slot) : 0;
  }
  public int GetStoredQuality(int slot) {
    // Empty slots, and payloads of two bytes or fewer, report quality 1. A failed load also leaves
    // 1.
    if (!Occupied(slot)) return 1;
    var zdo = view.GetZDO();
    var payload = RackItemStore.Payload(zdo, slot);
    if (payload == null || payload.Length <= 2)
      return 1;
    if (displayPayloads[slot] != payload) {
      displayPayloads[slot] = payload; displayQualities[slot] = 1;
      var item = new ItemDrop.ItemData();
      try { ItemDrop.LoadFromZDO(item, zdo, slot); displayQualities[slot] = Math.Max(1, item.m_quality); }
      catch (Exception e) { Debug.LogWarning("[TelneRex] Rack visual quality: " + e); }
    }
    return displayQualities[slot];
  }

  /// <summary>
  /// Returns false when the request does not apply to this rack: not the local player, an invalid
  /// view or slot, or taking from an empty slot. Returns true once handled, even when it only shows
  /// a message or does nothing.
  /// </summary>
  internal bool Begin(RackSlot target, Humanoid user, ItemDrop.ItemData item) {
    var player = user as Player;
    if (player == null || player != Player.m_localPlayer || !view || !view.IsValid()
        || !RackItemStore.Valid(target.m_slot) || targets[target.m_slot] != target) return false;
    if (pending || busy) return true;
    if (!CanReach(player, target) || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
    if (item != null) {
      if (!RackGate.DepositsAllowed()) {
        player.Message(MessageHud.MessageType.Center,
          "Rack storage is off here: every player must run Roundhouse 0.5.19.", 0, null); return true;
      }
      if (!RackStorage.Destruction.Ready || !item.m_dropPrefab
          || !RackVisual.Accepts(target.m_slot, item.m_dropPrefab.name) || Occupied(target.m_slot)
          || !player.GetInventory().ContainsItem(item)) {
        player.Message(MessageHud.MessageType.Center, "$piece_armorstand_cantattach", 0, null); return true;
      }
    } else if (!Occupied(target.m_slot)) return false;
    pending = target; actor = player; offered = item;
    expectedRevision = RackItemStore.Revision(view.GetZDO(), target.m_slot);
    // The request gives up after 5 s of real time, and the first ownership request may go out at
    // once.
    expires = Time.realtimeSinceStartup + 5f; nextRequest = 0f;
    // The first check runs immediately, so the owner finishes without ever starting the repeat.
    UpdatePending(); if (pending) InvokeRepeating("UpdatePending", 0.15f, 0.15f);
    return true;
  }
  private static bool CanReach(Player player, RackSlot target) {
    if (!player || !target || player.IsDead() || player.IsTeleporting()) return false;
    var col = target.GetComponent<Collider>();
    if (!col || !player.m_eye) return false;
    var eye = player.m_eye.position;
    return Vector3.Distance(eye, col.ClosestPoint(eye)) <= player.m_maxInteractDistance;
  }
  /// <summary>
  /// Ownership is granted only while idle and at the revision the requester saw, and only to the
  /// peer that owns that player's object and can reach the slot.
  /// </summary>
  private void OnRequestOwnership(long sender, ZDOID playerID, int slot, int revision) {
    if (!view.IsOwner() || busy || pending || !RackItemStore.Valid(slot)
        || RackItemStore.Revision(view.GetZDO(), slot) != revision) return;
    var playerObject = ZNetScene.instance.FindInstance(playerID);
    if (!playerObject) return;
    var playerView = playerObject.GetComponent<ZNetView>();
    if (!playerView || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender) return;
    if (!CanReach(playerObject.GetComponent<Player>(), targets[slot])) return;
    // The rack's ZDO is sent to the requester before the owner changes.
    var zdo = view.GetZDO(); ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid); zdo.SetOwner(sender);
  }
  private void UpdatePending() {
    // Any lost precondition cancels silently: reach, ward access, or the offered item leaving the
    // inventory.
    if (!pending || !actor || actor != Player.m_localPlayer || !view || !view.IsValid()
        || !CanReach(actor, pending) || !PrivateArea.CheckAccess(transform.position, 0f, false, false)
        || (offered != null && !actor.GetInventory().ContainsItem(offered))) { ClearPending(); return; }
    int slot = pending.m_slot;
    if (Time.realtimeSinceStartup >= expires || RackItemStore.Revision(view.GetZDO(), slot) != expectedRevision) {
      actor.Message(MessageHud.MessageType.Center, "Rack changed or is busy. Try again."); ClearPending(); return;
    }
    if (!view.IsOwner()) {
      // Ownership requests are throttled to one every 0.65 s while waiting.
      if (Time.realtimeSinceStartup >= nextRequest) {
        nextRequest = Time.realtimeSinceStartup + 0.65f;
        view.InvokeRPC(RequestOwnership, actor.GetZDOID(), slot, expectedRevision);
      }
      return;
    }
    // After a transfer, whether it succeeds, fails or throws, busy is reset and the request is
    // cleared.
    busy = true;
    try {
      bool done = offered != null
        ? RackStorage.Destruction.Ready && RackGate.DepositsAllowed() && RackItemStore.TryDeposit(view.GetZDO(), slot, actor, offered)
        : Occupied(slot) && Drop(slot);
      if (!done) actor.Message(MessageHud.MessageType.Center, "The item could not be transferred.");
    } catch (Exception e) { Debug.LogWarning("[TelneRex] Rack transfer: " + e); actor.Message(MessageHud.MessageType.Center, "The item could not be transferred."); }
    finally { busy = false; ClearPending(); }
  }
  private void ClearPending() { CancelInvoke("UpdatePending"); pending = null; actor = null; offered = null; }
  private void OnDisable() { ClearPending(); }
  private bool Drop(int slot) {
    var pos = targets[slot] ? targets[slot].transform.position : transform.position;
    // Dropped items appear 0.6 m in front of and 0.4 m above the slot, or above the rack root when
    // the slot is missing.
    return RackItemStore.TryDrop(view.GetZDO(), slot, pos + transform.forward * .6f + transform.up * .4f, transform.rotation);
  }
  /// <summary>
  /// Only the owner may empty the rack. It tries to drop all three slots and reports success only
  /// when every drop succeeded and no transfer was in progress.
  /// </summary>
  private bool PrepareRemoval(WearNTear wear) {
    if (!view) view = GetComponent<ZNetView>();
    if (!view || !view.IsValid() || !view.IsOwner()) return false;
    bool all = !busy;
    if (all) {
      busy = true;
      try {
        ClearPending();
        if (!targets[0]) FindTargets();
        for (int i = 0; i < targets.Length; i++) if (!Drop(i)) all = false;
      } catch (Exception e) { Debug.LogWarning("[TelneRex] Rack dismantle: " + e); all = false; }
      finally { busy = false; }
    }
    if (!all) {
      var zdo = view.GetZDO();
      // When any drop failed, health at zero or below is raised to 1 so the rack stays standing.
      if (zdo.GetFloat(ZDOVars.s_health, wear.m_health) <= 0f)
        zdo.Set(ZDOVars.s_health, 1f);
      Debug.LogWarning("[TelneRex] Rack retained until all stored equipment can be recovered.");
    }
    return all;
  }
  internal static class Destruction { internal static bool Ready;
    [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "Destroy", new Type[] { typeof(HitData), typeof(bool) })]
    private static bool BeforeDestroy(WearNTear __instance) {
      // A Harmony prefix returning false skips the original Destroy, so a rack whose contents
      // could not all be dropped is kept. Pieces without RackStorage are always destroyed as
      // usual.
      var rack = __instance.GetComponent<RackStorage>(); return !rack || rack.PrepareRemoval(__instance); } }
}

} // namespace TelneRex
