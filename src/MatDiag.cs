// Material/mesh diagnostics for the Roundhouse pieces.
//
// vrh_probe reports the nearest placed Roundhouse piece: its transform, per renderer the mesh
// (with vertex state), the material, shader and every keyword it carries, and the piece's
// components. vrh_mat toggles exactly one adjustment at a time, live on all our materials, so the
// experiments are console commands rather than rebuilds: vrh_mat, vrh_mat parallax off, vrh_mat
// vnoise off, vrh_mat vcolor black, vrh_mat gloss off, vrh_mat snow off, vrh_mat noise off,
// vrh_mat triplanar off, vrh_mat filter point, vrh_mat all off, vrh_mat reset. Our materials only,
// never shared with terrain or the rest of the scene.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using BepInEx.Configuration;

using HarmonyLib;

using UnityEngine;
using UnityEngine.Rendering;

namespace TelneRex
{
	/// <summary>
	/// Keeps two registries that Track and TrackMesh fill: materials with a snapshot of their
	/// original state, and meshes with a vertex hash. Run and Probe then read these registries and
	/// change the tracked items in place.
	/// </summary>
	internal static class MatDiag
	{
		// The Materials config section that decides which adjustments shape the boot look.
		// Materials are process-wide singletons, so Track applies the configured state at creation.
		internal static ConfigEntry<bool> Parallax;
		internal static ConfigEntry<bool> ValueNoise;
		internal static ConfigEntry<bool> Triplanar;
		internal static ConfigEntry<string> Filter;
		// The shader-property descriptor of each material is a diagnostic; it lives behind a
		// toggle. Off by default.
		internal static ConfigEntry<bool> DumpMaterials;

		/// <summary>
		/// Must run before the first Track call for the config to shape new materials. While a
		/// ConfigEntry field is still null, Track leaves that setting at its original look.
		/// </summary>
		internal static void Bind(ConfigFile c)
		{
			Parallax = c.Bind("Materials", "Parallax", true,
				"Keep the vanilla _PARALLAXMAP keyword on Roundhouse materials (0.5.10 look). Warp test: false. Restart to apply; vrh_mat parallax off tries it live.");
			ValueNoise = c.Bind("Materials", "ValueNoise", true,
				"Keep the vanilla world-space value noise on Roundhouse materials (0.5.10 look). Restart to apply; vrh_mat noise off tries it live.");
			Triplanar = c.Bind("Materials", "Triplanar", true,
				"Keep the vanilla _TriplanarMap value on Roundhouse materials (0.5.10 look). false forces the authored UVs. Restart to apply; vrh_mat triplanar off tries it live.");
			DumpMaterials = c.Bind("Materials", "DumpMaterials", false,
				"0.5.16: write every shader property of the Roundhouse base and bound materials to the log at startup (warp-test diagnostic, about 475 lines). Off by default.");
			Filter = c.Bind("Materials", "Filter", "",
				"Override texture filtering of bound textures: empty = as authored (Point), or Bilinear / Point. Restart to apply; vrh_mat filter tries it live.");
		}
		/// <summary>
		/// Tracked materials in tracking order. Each appears once, because Track skips any material
		/// already in s_orig. Every Run experiment iterates this list.
		/// </summary>
		private static readonly List<Material> s_ours = new List<Material>();
		/// <summary>
		/// Original state per tracked material, captured before any configured change, so that "on"
		/// and reset can restore it.
		/// </summary>
		private static readonly Dictionary<Material, Orig> s_orig = new Dictionary<Material, Orig>();
		/// <summary>
		/// Keys of what|name already dumped. HashSet.Add returns false on a repeat, which stops a
		/// second dump.
		/// </summary>
		private static readonly HashSet<string> s_dumped = new HashSet<string>();
		/// <summary>
		/// Meshes that VColor repaints. TrackMesh adds without a duplicate check, so a mesh tracked
		/// twice is painted and counted twice.
		/// </summary>
		private static readonly List<Mesh> s_meshes = new List<Mesh>();
		// Per mesh a vertex-content hash taken when tracked, to tell whether its vertices changed since.
		private static readonly Dictionary<Mesh, int> s_vhash = new Dictionary<Mesh, int>();
		/// <summary>
		/// Order-sensitive fold: start at 17, mix in each vertex as h*31 + hash, then XOR the
		/// length. unchecked lets the multiply wrap. An empty array gives 17 ^ 0 = 17. A differing
		/// hash proves a change, but an equal hash does not prove equality.
		/// </summary>
		private static int VHash(Vector3[] v)
		{
			unchecked
			{
				int h = 17;
				foreach (Vector3 p in v) h = h * 31 + p.GetHashCode();
				return h ^ v.Length;
			}
		}
		/// <summary>
		/// Float fields default to NaN, so a material that lacks a property is told apart from one
		/// whose value is 0.
		/// </summary>
		private sealed class Orig
		{
			internal bool Parallax, Gloss, Snow, NoiseKw;
			internal Texture GlossTex;
			internal float ValueNoise = float.NaN, ValueNoiseVertex = float.NaN, Triplanar = float.NaN;
			internal FilterMode Filter;
			internal bool HasTex;
		}

		// One-off shader-property descriptor, shown once per distinct (what|name) -- only with
		// DumpMaterials on.
		internal static void DumpOnce(string what, Material m)
		{
			// Both the entry and its value are checked, so calls made before Bind do nothing.
			if (DumpMaterials == null || !DumpMaterials.Value) return;
			// The key is added before Describe runs, so a dump that throws still counts as done
			// and is never retried.
			if (m == null || m.shader == null || !s_dumped.Add(what + "|" + m.name)) return;
			try { Plugin.Note("material " + what + ": " + Describe(m, true)); }
			catch (Exception e) { Plugin.Warn("material dump " + what + ": " + e.Message); }
		}

		// Records a material's original state and applies the configured choices.
		internal static void Track(Material m)
		{
			// A material already tracked keeps its first snapshot. Re-tracking would otherwise
			// record already-adjusted values as the original.
			if (m == null || s_orig.ContainsKey(m)) return;
			// Filter state is recorded from the main texture only; no other texture slot is
			// snapshotted.
			Texture mainTex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
			var o = new Orig {
				Parallax = m.IsKeywordEnabled("_PARALLAXMAP"),
				Gloss = m.IsKeywordEnabled("_METALLICGLOSSMAP"),
				Snow = m.IsKeywordEnabled("_ADDSNOW_ON"),
				NoiseKw = m.IsKeywordEnabled("_VALUENOISEVERTEX_ON"),
				GlossTex = m.HasProperty("_MetallicTex") ? m.GetTexture("_MetallicTex") : null,
				ValueNoise = m.HasProperty("_ValueNoise") ? m.GetFloat("_ValueNoise") : float.NaN,
				ValueNoiseVertex = m.HasProperty("_ValueNoiseVertex") ? m.GetFloat("_ValueNoiseVertex") : float.NaN,
				Triplanar = m.HasProperty("_TriplanarMap") ? m.GetFloat("_TriplanarMap") : float.NaN,
				HasTex = mainTex != null, Filter = mainTex != null ? mainTex.filterMode : FilterMode.Point,
			};
			// The snapshot is stored before any configured change below, so s_orig holds
			// pre-adjustment values.
			s_orig[m] = o;
			s_ours.Add(m);
			// Apply the configured Materials choices to the process-wide singletons, once, at creation.
			if (Parallax != null && !Parallax.Value) SetParallax(m, false);
			if (ValueNoise != null && !ValueNoise.Value) SetNoise(m, false);
			if (Triplanar != null && !Triplanar.Value) SetTriplanar(m, false);
			// A value SetFilter doesn't recognise (anything but bilinear, point or trilinear)
			// leaves the texture as it is.
			if (Filter != null && !string.IsNullOrEmpty(Filter.Value)) SetFilter(m, Filter.Value);
		}

		// Records a mesh and the hash of its vertices as loaded.
		internal static void TrackMesh(Mesh m)
		{
			if (m == null) return;
			s_meshes.Add(m);
			// The hash of the vertices as they are now is the baseline Probe compares against.
			s_vhash[m] = VHash(m.vertices);
		}

		internal static List<string> Probe()
		{
			var lines = new List<string>();
			Player p = Player.m_localPlayer;
			if (p == null) { lines.Add("vrh_probe: no local player."); return lines; }
			Piece best = null;
			// Squared distances avoid a square root: 20 * 20 = 400 admits only pieces closer than
			// 20 m. Only a strictly closer candidate replaces the current best.
			float bestD = 20f * 20f;
			foreach (Piece m in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
			{
				// Only GameObjects whose name starts with VRH_ count, compared ordinally.
				if (m == null || !m.gameObject.name.StartsWith("VRH_", StringComparison.Ordinal)) continue;
				float d = (m.transform.position - p.transform.position).sqrMagnitude;
				if (d < bestD) { bestD = d; best = m; }
			}
			if (best == null) { lines.Add("vrh_probe: no Roundhouse piece within 20 m."); return lines; }
			Transform tr = best.transform;
			lines.Add("vrh_probe 0.5.19: " + tr.name + " at " + tr.position.ToString("F3") + " rot " + tr.rotation.eulerAngles.ToString("F2")
				+ " lossyScale " + tr.lossyScale.ToString("F4") + " parent " + (tr.parent != null ? tr.parent.name : "none"));
			int shown = 0;
			// false excludes renderers on inactive objects; disabled renderers on active objects
			// are skipped below.
			foreach (Renderer r in tr.GetComponentsInChildren<Renderer>(false))
			{
				if (!r.enabled) continue;
				// shown is tested before it increments, so renderers 0 to 12 (thirteen in all) are
				// listed.
				if (shown++ > 12) continue;   // large pieces carry many renderers; only the first ones are listed
				MeshFilter mf = r.GetComponent<MeshFilter>();
				Mesh mesh = mf != null ? mf.sharedMesh : null;
				// A tracked mesh has its current vertex hash compared with the load-time one; an
				// untracked mesh is flagged instead.
				string meshDesc = mesh == null ? "no mesh" : mesh.name + " v" + mesh.vertexCount
					+ (s_vhash.ContainsKey(mesh) ? (VHash(mesh.vertices) == s_vhash[mesh] ? " vertices=as loaded" : " VERTICES CHANGED") : " NOT OUR MESH")
					+ (mesh.colors != null && mesh.colors.Length > 0 ? " vcolor" : "") + (mesh.isReadable ? "" : " unreadable");
				// Only the first material is described; the number of further materials is
				// appended at the end.
				Material m = r.sharedMaterial;
				// "ours" means the material is a key in s_orig, i.e. it was passed to Track.
				string matDesc = m == null ? "no material"
					: m.name + " [" + (m.shader != null ? m.shader.name : "?") + "] " + (s_orig.ContainsKey(m) ? "ours" : "NOT OURS")
					+ " kw: " + string.Join(" ", m.shaderKeywords);
				lines.Add("  " + r.GetType().Name + " " + r.name + " ls " + r.transform.lossyScale.ToString("F4")
					+ " static " + r.gameObject.isStatic + " | " + meshDesc + " | " + matDesc
					+ (r.sharedMaterials.Length > 1 ? " (+" + (r.sharedMaterials.Length - 1) + " more)" : ""));
			}
			// Lists components on the piece root only, not on its children.
			foreach (Component c in tr.GetComponents<Component>())
				if (c != null) lines.Add("  component " + c.GetType().FullName);
			// Also logged, not only returned: a console command's returned list appears only while
			// the console is open.
			foreach (string l in lines) Plugin.Note(l);
			return lines;
		}

		// vrh_mat <what> [off|on|colour] : "" reports; otherwise apply one experiment.
		internal static List<string> Run(string[] a)
		{
			var lines = new List<string>();
			// Destroyed Unity objects compare equal to null, so pruning them first keeps the loops
			// below off dead materials.
			s_ours.RemoveAll(x => x == null);
			string what = (a.Length > 1 ? a[1] : "").ToLowerInvariant();
			string arg = (a.Length > 2 ? a[2] : "").ToLowerInvariant();
			// Any argument other than on, 1 or true means off, including an empty or misspelled
			// one.
			bool on = arg == "on" || arg == "1" || arg == "true";
			int n = 0;
			switch (what)
			{
				// An empty subcommand changes nothing and falls through to the summary and
				// listing.
				case "":          break;
				case "parallax":  foreach (Material m in s_ours) { SetParallax(m, on); n++; } break;
				case "vnoise":    foreach (Material m in s_ours) { SetVNoise(m, on); n++; } break;
				// vcolor acts on tracked meshes, so here n counts meshes, not materials.
				case "vcolor":    n = VColor(arg); break;
				case "gloss":     foreach (Material m in s_ours) { SetGloss(m, on); n++; } break;
				case "snow":      foreach (Material m in s_ours) { SetSnow(m, on); n++; } break;
				case "noise":     foreach (Material m in s_ours) { SetNoise(m, on); n++; } break;
				case "triplanar": foreach (Material m in s_ours) { SetTriplanar(m, on); n++; } break;
				case "filter":    foreach (Material m in s_ours) { SetFilter(m, arg); n++; } break;
				// For "all on", parallax returns to its snapshot value while gloss and snow apply
				// their own snapshot checks. Noise and triplanar take the flag in both directions,
				// and the filter is not touched.
				case "all":
					foreach (Material m in s_ours)
					{
						if (on)
						{
							SetParallax(m, s_orig[m].Parallax);
							SetGloss(m, true);
							SetSnow(m, true);
						}
						else
						{
							SetParallax(m, false);
							SetGloss(m, false);
							SetSnow(m, false);
						}
						SetNoise(m, on);
						SetTriplanar(m, on);
						n++;
					}
					break;
				// Each setter called with true restores from the snapshot. The main-texture filter
				// is restored only if a texture existed when the material was tracked. Vertex
				// colours are left alone.
				case "reset":
					foreach (Material m in s_ours)
						if (s_orig.TryGetValue(m, out Orig o))
						{
							SetParallax(m, o.Parallax); SetVNoise(m, true); SetGloss(m, true); SetSnow(m, true); SetNoise(m, true); SetTriplanar(m, true);
							Texture t = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
							if (t != null && o.HasTex) t.filterMode = o.Filter;
							n++;
						}
					break;
				default:
					// An unknown subcommand returns at once, with no log line and no summary.
					lines.Add("vrh_mat: unknown '" + what + "'. Use: vrh_mat | parallax off|on | vnoise off|on | vcolor black|white|grey|none | gloss off|on | snow off|on | noise off|on | triplanar off|on | filter point|bilinear | all off|on | reset");
					return lines;
			}
			// Only commands that change something are logged; a bare report is not.
			if (what.Length > 0) Plugin.Note("vrh_mat " + what + " " + arg + " -> " + n + " materials");
			// Counts read the live state after any change, so they show what actually took effect.
			int p = 0, v = 0, tp = 0, fl = 0, gl = 0, sn = 0, vn = 0;
			foreach (Material m in s_ours)
			{
				if (m.IsKeywordEnabled("_PARALLAXMAP")) p++;
				if (m.IsKeywordEnabled("_METALLICGLOSSMAP")) gl++;
				if (m.IsKeywordEnabled("_VALUENOISEVERTEX_ON")) vn++;
				if (m.IsKeywordEnabled("_ADDSNOW_ON")) sn++;
				// A float property counts as on only when its value is above zero.
				if (m.HasProperty("_ValueNoise") && m.GetFloat("_ValueNoise") > 0f) v++;
				if (m.HasProperty("_TriplanarMap") && m.GetFloat("_TriplanarMap") > 0f) tp++;
				Texture t = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
				if (t != null && t.filterMode != FilterMode.Point) fl++;
			}
			lines.Add("vrh_mat: " + (what.Length > 0 ? what + " " + arg + " on " + n + " materials. " : "") + s_ours.Count + " Roundhouse materials: parallax on " + p
				+ ", value noise on " + v + ", triplanar on " + tp + ", smooth filter " + fl + ".");
			if (what.Length == 0)
			{
				// One line per distinct tracked material, up to eight.
				var shown = new HashSet<string>();
				foreach (Material m in s_ours)
				{
					string d = Describe(m, false);
					// Materials are de-duplicated by name, so instances sharing a name appear
					// once; Describe still runs for each one visited.
					if (shown.Add(m.name)) lines.Add("  " + d);
					if (shown.Count >= 8) break;
				}
			}
			return lines;
		}

		/// <summary>
		/// Full mode adds one line per shader property; both modes end with the keyword list.
		/// m.shader must not be null, which DumpOnce checks before calling.
		/// </summary>
		private static string Describe(Material m, bool full)
		{
			var sb = new StringBuilder();
			sb.Append(m.name).Append(" (").Append(m.shader.name).Append(")");
			if (full)
			{
				Shader sh = m.shader;
				int count = sh.GetPropertyCount();
				for (int i = 0; i < count; i++)
				{
					string pn = sh.GetPropertyName(i);
					ShaderPropertyType t = sh.GetPropertyType(i);
					string val = "";
					try
					{
						// Types not matched by the branches below (Float and Range) are read with
						// GetFloat.
						if (t == ShaderPropertyType.Texture)
						{
							Texture tex = m.GetTexture(pn);
							val = tex != null ? tex.name + " " + tex.width + "x" + tex.height + " " + tex.filterMode : "null";
						}
						else if (t == ShaderPropertyType.Color)
							val = m.GetColor(pn).ToString();
						else if (t == ShaderPropertyType.Vector)
							val = m.GetVector(pn).ToString();
						else if (t == ShaderPropertyType.Int)
							val = m.GetInteger(pn).ToString(CultureInfo.InvariantCulture);
						else
							val = m.GetFloat(pn).ToString(CultureInfo.InvariantCulture);
					}
					catch { }
					// The empty catch leaves val blank when a getter throws, so the property is
					// still listed.
					sb.Append("\n  ").Append(pn).Append(" (").Append(t).Append(") = ").Append(val);
				}
			}
			sb.Append(full ? "\n  keywords: " : " keywords: ").Append(m.shaderKeywords.Length == 0 ? "(none)" : string.Join(" ", m.shaderKeywords));
			return sb.ToString();
		}

		// Toggle a keyword and, where present, its backing property, restoring original values on "on".
		private static void SetParallax(Material m, bool on)
		{
			// This is the only setter that does not consult the snapshot: on always enables the
			// keyword. Callers that want the original pass o.Parallax.
			if (on) m.EnableKeyword("_PARALLAXMAP"); else m.DisableKeyword("_PARALLAXMAP");
		}
		private static void SetGloss(Material m, bool on)
		{
			// o is null for an untracked material; the keyword is then enabled unconditionally
			// when on.
			s_orig.TryGetValue(m, out Orig o);
			if (on)
			{
				if (o == null || o.Gloss) m.EnableKeyword("_METALLICGLOSSMAP");
				// Puts back the texture reference captured at tracking, which may itself be null.
				if (m.HasProperty("_MetallicTex") && o != null) m.SetTexture("_MetallicTex", o.GlossTex);
			}
			else
			{
				m.DisableKeyword("_METALLICGLOSSMAP");
				if (m.HasProperty("_MetallicTex")) m.SetTexture("_MetallicTex", null);
			}
		}
		private static void SetSnow(Material m, bool on)
		{
			s_orig.TryGetValue(m, out Orig o);
			if (on) { if (o == null || o.Snow) m.EnableKeyword("_ADDSNOW_ON"); }
			else m.DisableKeyword("_ADDSNOW_ON");
			if (m.HasProperty("_AddSnow"))
			{
				// _AddSnow is set to 1 only when turning on and the snapshot had snow, or there is
				// no snapshot. Any exception from SetInt is swallowed, keeping the keyword change.
				try { m.SetInt("_AddSnow", on && (o == null || o.Snow) ? 1 : 0); }
				catch { }
			}
		}
		private static void SetNoise(Material m, bool on)
		{
			s_orig.TryGetValue(m, out Orig o);
			if (m.HasProperty("_ValueNoise"))
				m.SetFloat("_ValueNoise", on ? (o != null && !float.IsNaN(o.ValueNoise) ? o.ValueNoise : 0.9f) : 0f);
			if (m.HasProperty("_ValueNoiseVertex"))
				m.SetFloat("_ValueNoiseVertex", on ? (o != null && !float.IsNaN(o.ValueNoiseVertex) ? o.ValueNoiseVertex : 0f) : 0f);
			// The vertex-noise keyword follows the same flag, so "noise off" also covers what
			// "vnoise off" does.
			SetVNoise(m, on);
		}
		private static void SetVNoise(Material m, bool on)
		{
			s_orig.TryGetValue(m, out Orig o);
			if (on) { if (o == null || o.NoiseKw) m.EnableKeyword("_VALUENOISEVERTEX_ON"); }
			else m.DisableKeyword("_VALUENOISEVERTEX_ON");
		}
		private static void SetTriplanar(Material m, bool on)
		{
			s_orig.TryGetValue(m, out Orig o);
			if (m.HasProperty("_TriplanarMap"))
				m.SetFloat("_TriplanarMap", on ? (o != null && !float.IsNaN(o.Triplanar) ? o.Triplanar : 0f) : 0f);
		}
		/// <summary>
		/// Sets filterMode on the Texture object itself, so every material that uses that texture
		/// is affected.
		/// </summary>
		private static void SetFilter(Material m, string f)
		{
			Texture t = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
			if (t == null) return;
			if (string.Equals(f, "bilinear", StringComparison.OrdinalIgnoreCase)) t.filterMode = FilterMode.Bilinear;
			else if (string.Equals(f, "point", StringComparison.OrdinalIgnoreCase)) t.filterMode = FilterMode.Point;
			else if (string.Equals(f, "trilinear", StringComparison.OrdinalIgnoreCase)) t.filterMode = FilterMode.Trilinear;
		}

		// Vertex colour probe: fills every tracked mesh's vertex colours with one colour, or clears them.
		private static int VColor(string arg)
		{
			Color c;
			bool none = false;
			switch (arg)
			{
				case "black": c = Color.black; break;
				case "white": c = Color.white; break;
				// Grey carries alpha 0.5, while black and white have alpha 1.
				case "grey": case "gray": c = new Color(0.5f, 0.5f, 0.5f, 0.5f); break;
				case "none": c = Color.clear; none = true; break;
				// An unknown colour returns 0 without touching any mesh, and Run reports 0.
				default: return 0;
			}
			int n = 0;
			foreach (Mesh m in s_meshes)
			{
				if (m == null) continue;
				// Assigning null removes the vertex colour channel from the mesh.
				if (none) m.colors = null;
				else
				{
					// The colour array has exactly vertexCount entries, the length Unity requires
					// for Mesh.colors.
					var cs = new Color[m.vertexCount];
					for (int i = 0; i < cs.Length; i++) cs[i] = c;
					m.colors = cs;
				}
				n++;
			}
			return n;
		}

		/// <summary>
		/// A Harmony postfix on Terminal.InitTerminal registers both console commands once the
		/// terminal has initialised. Each registration is wrapped separately, so one failing does
		/// not block the other.
		/// </summary>
		internal static class Register
		{
			[HarmonyPatch(typeof(Terminal), "InitTerminal")]
			[HarmonyPostfix]
			private static void Postfix()
			{
				try
				{
					new Terminal.ConsoleCommand("vrh_mat",
						"Roundhouse warp test: vrh_mat | parallax/vnoise/gloss/snow/noise/triplanar off|on | vcolor black|white|grey|none | filter point|bilinear | all off | reset (our materials only, live)",
						args =>
						{
							// Exceptions from Run appear as a console line instead of escaping the
							// command handler.
							try { foreach (string l in Run(args.Args)) args.Context.AddString(l); }
							catch (Exception e) { args.Context.AddString("vrh_mat failed: " + e.Message); }
						});
				}
				catch (Exception e)
				{
					Plugin.Warn("vrh_mat not registered: " + e.Message);
				}
				try
				{
					new Terminal.ConsoleCommand("vrh_probe",
						"Roundhouse warp test: report material, mesh and scale of the nearest placed Roundhouse piece (also written to the log)",
						args =>
						{
							try { foreach (string l in Probe()) args.Context.AddString(l); }
							catch (Exception e) { args.Context.AddString("vrh_probe failed: " + e.Message); }
						});
				}
				catch (Exception e)
				{
					Plugin.Warn("vrh_probe not registered: " + e.Message);
				}
			}
		}
	}
}
