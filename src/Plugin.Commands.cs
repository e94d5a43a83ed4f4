/*
 * Registers the plugin's debug, map and bake-management console commands with the game's Terminal,
 * each as a delegate that runs when its name is typed. Most diagnostics take the local player's
 * position and the world generator, sample a field over a square window, write PNG, CSV or text
 * files to the config directory, and echo a one-line summary to both the log and the console. The
 * map commands share a MapCanvas value with the PixelX, PixelY, FillDisc, DrawLine and NorthUp
 * helpers, and several read the shared location registry `_locationPositions`. The bake commands
 * read and reset static state shared with the bake subsystem: `_bakeData`, `_bakeIndex`,
 * `_bakeLoadAttempted`, `_hotReloadPending`, `_bakeInProgress` and `_bakeCts`. On a connected
 * client, `pt_bake`, `pt_cancel`, `pt_clearbake server` and `pt_listbakes server` send a routed
 * RPC with target 0 instead of acting locally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace ProceduralTerrain;

public partial class Plugin : BaseUnityPlugin {


	// ==========================================================================
	// Console commands
	// ==========================================================================
	internal static void RegisterConsoleCommands()
	{
		// None of the constructed commands is kept in a variable, so each is expected to register
		// itself when its constructor runs.
		new Terminal.ConsoleCommand("pt_viz_clear", "pt_viz_clear — clear the debug brush overlay (seed/path lines)",
			delegate(Terminal.ConsoleEventArgs _) {
				// Wipes every overlay drawn through DebugViz, including the light-seed markers
				// from pt_lightfield.
				DebugViz.ClearAll();
				Log.LogInfo("[ProceduralTerrain] debug viz cleared");
			});

		new Terminal.ConsoleCommand("pt_guardtest", "pt_guardtest — stamp this world's PT version tag to a dummy old version (0.0.0) so the NEXT load trips the world-version guard. Log out and back in to verify it holds you on the loading screen with a mismatch prompt (Yes re-stamps to current).",
			delegate(Terminal.ConsoleEventArgs _) {
				var zs = ZoneSystem.instance;
				if (zs == null) { Console.instance?.Print("[PT] guardtest: no ZoneSystem (load a world first)."); return; }
				// The world's version tag is held as a ZoneSystem global key, with the version
				// text after a space. Only the write happens here, and the guard reads the key on
				// the next world load. Answering Yes at that prompt re-stamps the key to the
				// current version.
				zs.SetGlobalKey("pt_ver 0.0.0");
				Console.instance?.Print("[PT] guardtest: world tag set to v0.0.0. Log out and back in — the guard should hold you on the loading screen and prompt.");
			});

		new Terminal.ConsoleCommand("pt_interp", "pt_interp [tricubic|trilinear] — A/B the step>1 bake rehydration interp on the SAME bake (re-serves loaded zones)",
			delegate(Terminal.ConsoleEventArgs args) {
				// With an argument, any word other than "trilinear" (compared case-insensitively)
				// selects tricubic, so "pt_interp foo" also picks tricubic. With no argument the
				// flag simply toggles.
				if (args.Length >= 2)
					_bakeTrilinear = args[1].Trim().Equals("trilinear", StringComparison.OrdinalIgnoreCase);
				else
					_bakeTrilinear = !_bakeTrilinear;
				_hotReloadPending = true; // force a recarve of the loaded zones
				string msg = "[ProceduralTerrain] bake interp = " + (_bakeTrilinear ? "trilinear (C0, cheap)" : "tricubic (Catmull-Rom, smooth)") + " — re-serving loaded zones.";
				Log.LogInfo(msg);
				Console.instance?.Print(msg);
			});

		new Terminal.ConsoleCommand("pt_dump", "pt_dump — dump SDF + biome blend data for the next 9 zones processed to BepInEx/config/voxcaves_dump_*.json",
			delegate(Terminal.ConsoleEventArgs _) {
				// Setting the counter always restarts it at 9 rather than adding to a countdown
				// already in progress, so running the command twice still dumps 9 zones.
				_dumpZonesRemaining = 9;
				Log.LogInfo("[ProceduralTerrain] Will dump next 9 zones to voxcaves_dump_*.json");
			});

		new Terminal.ConsoleCommand("pt_probe", "pt_probe [x z] — print biome blend breakdown + profile params at world pos (default: player pos)",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var wg = WorldGenerator.instance;
					if (wg == null) {
						Log.LogWarning("[ProceduralTerrain] probe: WorldGenerator not ready.");
						return;
					}
					// An unset or non-positive `_scale` falls back to 1. The value is only passed
					// on to ProbeBlend.
					float scale = (_scale.HasValue && _scale.Value > 0f) ? _scale.Value : 1.0f;
					float px, pz, yAtPos;
					// The explicit form needs both numbers to parse, using the current culture. If
					// either fails, the probe quietly uses the player instead. With explicit
					// coordinates the height comes from GroundHeight, not from the player, so the
					// probe height is the vanilla ground height at that spot.
					if (args.Length >= 3 && float.TryParse(args[1], out px) && float.TryParse(args[2], out pz)) {
						yAtPos = GroundHeight(px, pz, wg);
					} else {
						var p = Player.m_localPlayer;
						if (p == null) {
							Log.LogWarning("[ProceduralTerrain] probe: no player; pass x z args.");
							return;
						}
						Vector3 wp = p.transform.position;
						px = wp.x;
						yAtPos = wp.y;
						pz = wp.z;
					}
					string hdr = $"[ProceduralTerrain] Probing at world ({px:F1}, {yAtPos:F1}, {pz:F1}):";
					Log.LogInfo(hdr);
					Console.instance?.Print(hdr);
					ProbeBlend(px, pz, yAtPos, wg, scale);
				} catch (Exception e) {
					Log.LogError($"[ProceduralTerrain] probe exception: {e}");
				}
			});

		new Terminal.ConsoleCommand("pt_noisemap", "pt_noisemap [radius] — write diagnostic PNG images to BepInEx/config folder",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var wg = WorldGenerator.instance;
					if (wg == null || _noisePool == null) {
						Log.LogWarning("[PT] noisemap: not ready."); return;
					}
					var p = Player.m_localPlayer;
					if (p == null) { Log.LogWarning("[PT] noisemap: no player."); return; }
					Vector3 wp = p.transform.position;
					float cx = wp.x, cz = wp.z;
					float radius = 200f;
					// The default radius is 200 m, so the window is 400 m wide and each of the 512
					// pixels covers 400 / 512 = 0.78125 m.
					if (args.Length >= 2 && float.TryParse(args[1], out float r)) radius = r;

					// res / 2 is the integer 256, so pixel 256 on each axis lands exactly on the
					// player's x or z, and the window spans pixels −256 to +255 around it.
					const int res = 512;
					float step = radius * 2f / res;
					// These fixed constants only shape the diagnostic images. Changing them here
					// changes no terrain.
					float smallFreq = 0.02f, warpStrength = 26f, warpFreq = 0.01f, ellipseY = 0.4f;
					float threshold = 7f;
					var tRaw  = new Texture2D(res, res, TextureFormat.RGBA32, false);
					var tWarp = new Texture2D(res, res, TextureFormat.RGBA32, false);
					var tGrad = new Texture2D(res, res, TextureFormat.RGBA32, false);
					var tSdf  = new Texture2D(res, res, TextureFormat.RGBA32, false);
					for (int iz = 0; iz < res; iz++) {
						for (int ix = 0; ix < res; ix++) {
							float gx = cx + (ix - res / 2) * step;
							float gz = cz + (iz - res / 2) * step;
							// The y coordinate is fixed at threshold × ellipseY × smallFreq = 7 × 0.4 × 0.02 =
							// 0.056, so every pixel samples the same horizontal slice of the 3D
							// noise. × 0.5 + 0.5 remaps a [-1, 1] noise value to [0, 1] for the
							// grey level.
							float nRaw = _noisePool[7].GetNoise(gx * smallFreq, threshold * ellipseY * smallFreq, gz * smallFreq) * 0.5f + 0.5f;
							// SetPixel is given iz as the row. Unity textures have row 0 at the
							// bottom, so +z points up in the saved image.
							tRaw.SetPixel(ix, iz, new Color(nRaw, nRaw, nRaw));
							// Domain warp: two independent noises shift the sample point by up to
							// warpStrength (26) times their output on each axis before the warped
							// lookup.
							float wx = _noisePool[3].GetNoise(gx * warpFreq, gz * warpFreq) * warpStrength;
							float wz = _noisePool[4].GetNoise(gx * warpFreq, gz * warpFreq) * warpStrength;
							float nWarp = _noisePool[7].GetNoise((gx + wx) * smallFreq, threshold * ellipseY * smallFreq, (gz + wz) * smallFreq);
							float nWarpN = nWarp * 0.5f + 0.5f;
							tWarp.SetPixel(ix, iz, new Color(nWarpN, nWarpN, nWarpN));
							// ground height gradient (central difference)
							float dd = 2f;
							// Central difference over ±2 m gives height change per metre along
							// each axis. Every pixel costs four GroundHeight calls, about a
							// million for the 512² image.
							float gdx = (GroundHeight(gx + dd, gz, wg) - GroundHeight(gx - dd, gz, wg)) / (2f * dd);
							float gdz = (GroundHeight(gx, gz + dd, wg) - GroundHeight(gx, gz - dd, wg)) / (2f * dd);
							float mag = Mathf.Sqrt(gdx * gdx + gdz * gdz);
							// Red is the slope magnitude clamped to 1, which is a 45° slope. Green
							// and blue map each signed component from [−1, 1] to [0, 1], so a flat
							// spot reads (0, 0.5, 0.5).
							tGrad.SetPixel(ix, iz, new Color(Mathf.Clamp01(mag), gdx * 0.5f + 0.5f, gdz * 0.5f + 0.5f));
							// SDF slice from the warped noise
							// dist = 7 − 14 × nWarp, then v = dist / 2 + 0.5 clamped. For example,
							// nWarp = 0.5 gives dist 0 and mid-grey 0.5; nWarp ≤ 0.43 is already
							// white.
							float dist = threshold - nWarp * 14f; float v = Mathf.Clamp01(dist * 0.5f + 0.5f);
							tSdf.SetPixel(ix, iz, new Color(v, v, v));
						}
					}
					// All four images go beside ConfigPath under fixed names, so each run
					// overwrites the last.
					string dir = Path.GetDirectoryName(ConfigPath);
					File.WriteAllBytes(Path.Combine(dir, "pt_noise_raw.png"),    tRaw.EncodeToPNG());
					File.WriteAllBytes(Path.Combine(dir, "pt_noise_warped.png"), tWarp.EncodeToPNG());
					File.WriteAllBytes(Path.Combine(dir, "pt_grad.png"),         tGrad.EncodeToPNG());
					File.WriteAllBytes(Path.Combine(dir, "pt_sdf_slice.png"),    tSdf.EncodeToPNG());
					string msg = "[PT] noisemap written to " + dir;
					Log.LogInfo(msg);
					Console.instance?.Print(msg);
					// The textures are only needed for encoding, so they are destroyed right after
					// the files are written.
					UnityEngine.Object.Destroy(tRaw); UnityEngine.Object.Destroy(tWarp);
					UnityEngine.Object.Destroy(tGrad); UnityEngine.Object.Destroy(tSdf);
				} catch (Exception e) {
					Log.LogError($"[PT] noisemap exception: {e}");
				}
			});

		new Terminal.ConsoleCommand("pt_forestmap", "pt_forestmap [radius] [gate] — write the REAL GetForestFactor field + pedestal-gate mask PNGs (+ value range) to BepInEx/config folder",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var p = Player.m_localPlayer;
					if (p == null) { Log.LogWarning("[PT] forestmap: no player."); return; }
					Vector3 wp = p.transform.position;
					// The defaults are a 1000 m radius and a 0.85 gate. At 512 pixels that is 2000
					// / 512 ≈ 3.9 m per pixel. The second argument is read only as the gate.
					float radius = 1000f, gate = 0.85f;
					if (args.Length >= 2 && float.TryParse(args[1], out float rr)) radius = rr;
					if (args.Length >= 3 && float.TryParse(args[2], out float gg)) gate = gg;
					const int res = 512;
					float step = radius * 2f / res;
					float[] field = new float[res * res];
					float vmin = 9999f, vmax = -9999f, mean = 0f;
					int belowGate = 0, belowVanilla = 0;
					// One flat loop over 512 × 512 = 262144 samples. ix = i % res and iz = i / res
					// recover the column and row, and the same layout is reused for the texture
					// pass below.
					for (int i = 0; i < res * res; i++) {
						int ix = i % res, iz = i / res;
						float gx = wp.x + (ix - res / 2) * step, gz = wp.z + (iz - res / 2) * step;
						float f = WorldGenerator.GetForestFactor(new Vector3(gx, 0f, gz));
						field[i] = f; mean += f;
						// vmin and vmax start at ±9999, so any realistic forest factor replaces
						// them on the first sample.
						if (f < vmin) vmin = f; if (f > vmax) vmax = f;
						if (f <= gate) belowGate++;
						if (f < 1.15f) belowVanilla++;   // 1.15 = vanilla IsForested threshold (inForest:0 coverage)
					}
					// The sum is divided only after the loop, so `mean` holds a running total
					// until this line.
					mean /= res * res;
					var tRaw = new Texture2D(res, res, TextureFormat.RGBA32, false);
					var tMask = new Texture2D(res, res, TextureFormat.RGBA32, false);
					for (int i = 0; i < res * res; i++) {
						int ix = i % res, iz = i / res;
						float f = field[i];
						// Normalisation is inverted, so f = vmax maps to 0 (black) and f = vmin to
						// 1 (white). If the field is constant, vmax − f is 0 everywhere and the
						// whole image is black. Max(…, 0.0001) keeps that case from dividing by
						// zero.
						float g01 = Mathf.Clamp01((vmax - f) / Mathf.Max(vmax - vmin, 0.0001f));  // invert: high=black
						tRaw.SetPixel(ix, iz, new Color(g01, g01, g01));
						// mask: green where pedestals pass the gate (f <= gate), grey where vanilla-forested but fails gate
						tMask.SetPixel(ix, iz, f <= gate ? new Color(0.1f, 1f, 0.1f) : f < 1.15f ? new Color(0.25f, 0.25f, 0.25f) : Color.black);
					}
					string dir = Path.GetDirectoryName(ConfigPath);
					File.WriteAllBytes(Path.Combine(dir, "pt_forest_raw.png"), tRaw.EncodeToPNG());
					File.WriteAllBytes(Path.Combine(dir, "pt_forest_mask.png"), tMask.EncodeToPNG());
					UnityEngine.Object.Destroy(tRaw); UnityEngine.Object.Destroy(tMask);
					// Both percentages are out of all 262144 samples. The gate test uses ≤ while
					// the vanilla test uses a strict <, matching the loop above.
					string msg = $"[PT] forestmap: range [{vmin:F2}..{vmax:F2}] mean {mean:F2} | gate(≤{gate:F2}) covers {100f*belowGate/(res*res):F0}% | vanilla-forest(<1.15) {100f*belowVanilla/(res*res):F0}% | written to {dir}";
					Log.LogInfo(msg);
					Console.instance?.Print(msg);
				} catch (Exception e) {
					Log.LogError($"[PT] forestmap exception: {e}");
				}
			});

		new Terminal.ConsoleCommand("pt_locmap", "pt_locmap [radius] — write the location-protection field PNG (black=protected/no-carve, white=free) to BepInEx/config/ProceduralTerrain/pt_locmap.png",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var p = Player.m_localPlayer;
					if (p == null) { Log.LogWarning("[PT] locmap: no player."); return; }
					Vector3 wp0 = p.transform.position; float ccx = wp0.x, ccz = wp0.z;
					float radius = 1000f;
					// The radius sets the half-width of the square window. A window of 2000 m at
					// 512 pixels gives about 3.9 m per pixel.
					if (args.Length >= 2 && float.TryParse(args[1], out float rr)) radius = rr;
					var active = new List<(Vector2 pos, float r)>();
					// With the default radius of 1000 m, locations up to 2000 m from the player
					// are kept. The window corner is only about 1414 m away, so the extra distance
					// lets a location just outside the window still reach into it with its
					// protection radius.
					float search = radius * 1.5f + 500f;
					// Each registry entry pairs a horizontal position with a radius, and pos.y
					// holds the world z coordinate.
					foreach (var (pos, flatR) in _locationPositions) {
						float ddx = pos.x - ccx, ddz = pos.y - ccz;
						if (ddx * ddx + ddz * ddz >= search * search) continue;
						// The protection radius is worked out once per location here, not once per
						// pixel inside LocationFactor.
						active.Add((pos, LocProtectRadius(pos, flatR)));
					}
					const int res = 512;
					float step = radius * 2f / res;
					var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
					int blocked = 0;
					for (int iz = 0; iz < res; iz++) {
						for (int ix = 0; ix < res; ix++) {
							float gx = ccx + (ix - res / 2) * step, gz = ccz + (iz - res / 2) * step;
							// f is 1 where carving is free and falls toward 0 under protection.
							// Any value below 0.999 counts as protected. Values at or below 0.001
							// are painted red, and everything else gets a grey level equal to f.
							float f = LocationFactor(gx, gz, active);
							if (f < 0.999f) blocked++;
							var col = f <= 0.001f ? new Color(0.8f, 0.1f, 0.1f) : new Color(f, f, f);
							tex.SetPixel(ix, iz, col);
						}
					}
					string dir = Path.GetDirectoryName(ConfigPath);
					File.WriteAllBytes(Path.Combine(dir, "pt_locmap.png"), tex.EncodeToPNG());
					UnityEngine.Object.Destroy(tex);
					// The file is written to the ConfigPath directory, not the ProceduralTerrain
					// subfolder named in the help text.
					string msg = $"[PT] locmap: {active.Count} location(s) in range, protectLocations={_protectLocations}, {100f*blocked/(res*res):F0}% of a {radius*2:F0}m window protected → {dir}\\pt_locmap.png";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] locmap exception: {e}"); }
			});

		new Terminal.ConsoleCommand("pt_canalmap", "pt_canalmap [radius] [coastDist] — seed from the real ocean coastline, route canals through the location-corridor graph, and render a PNG (no carving). -> BepInEx/config/ProceduralTerrain/pt_canalmap.png",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var p = Player.m_localPlayer; var wg = WorldGenerator.instance;
					if (p == null || wg == null) { Log.LogWarning("[PT] canalmap: no player/worldgen."); return; }
					Vector3 wp0 = p.transform.position; float cx = wp0.x, cz = wp0.z;
					// The first argument sets the half-width of the scan square, and the second
					// the distance within which an ocean cell makes a land cell a seed.
					float range = 1000f; float coast = 150f;
					if (args.Length >= 2 && float.TryParse(args[1], out float rr)) range = rr;
					if (args.Length >= 3 && float.TryParse(args[2], out float cd)) coast = cd;

					// Nodes: active locations in range.
					var sites = new List<CanalRouter.Site>();
					// Sites are gathered with the same 1.5 × range + 500 m reach that pt_locmap
					// uses, so both commands see the same locations for a given radius.
					float search = range * 1.5f + 500f;
					foreach (var (pos, flatR) in _locationPositions) {
						float ddx = pos.x - cx, ddz = pos.y - cz;
						if (ddx * ddx + ddz * ddz >= search * search) continue;
						sites.Add(new CanalRouter.Site(pos.x, pos.y, LocProtectRadius(pos, flatR)));
					}

					// Seeds: land cells with an ocean cell within coastDist.
					var seeds = new List<(Vector2 coast, Vector2 interior)>();
					// One seed test per 120 metres on each axis, over a (2 × range)² square,
					// so a larger range grows the cost quadratically.
					float scanStep = 120f;                       // coarse grid; fine for a coast map
					// With the default range of 1000 m, x runs −1000, −880, …, 920 around the
					// player (1040 would overshoot), so 17 × 17 = 289 cells are tested.
					for (float x = cx - range; x <= cx + range; x += scanStep) {
						for (float z = cz - range; z <= cz + range; z += scanStep) {
							// Ocean cells are never seeds. Only the other cells are checked for
							// nearby ocean.
							if (wg.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Ocean) continue;   // skip ocean cells
							// The seed tuple stores the scanned land point first and the ocean
							// cell found by CanalNearestOcean second.
							if (!CanalNearestOcean(wg, x, z, coast, out var ocCell)) continue;
							seeds.Add((new Vector2(x, z), ocCell));
						}
					}

					// Only InlandGoal is set, to 90% of the range (900 m by default). Every other
					// routing parameter keeps its default.
					var routeParams = new CanalRouter.Params { InlandGoal = range * 0.9f };
					// The seed-marker loop below reads `routed[i]` for seed i, so it relies on one
					// entry per seed, with null for a seed that terminated.
					var routed = CanalRouter.Route(sites, seeds, routeParams, out int okCount, out int deadCount);

					// Render.
					const int res = 640;
					// 640 pixels over 2000 m gives 3.125 m per pixel.
					var ms = new MapCanvas { res = res, cx = cx, cz = cz, range = range, step = range * 2f / res };
					ms.px = new Color[res * res];
					for (int i = 0; i < ms.px.Length; i++) ms.px[i] = Color.white;
					// A pale disc of radius (r + 10 m) is drawn first, then the red protection
					// disc on top of it. For example, r = 40 m at 3.125 m/px gives a 16 px ring
					// around a 12.8 px disc.
					foreach (var s in sites) { FillDisc(PixelX((float)s.x, ref ms), PixelY((float)s.z, ref ms), (float)(s.r + 10d) / ms.step, new Color(0.93f, 0.93f, 0.93f), ref ms);
					  FillDisc(PixelX((float)s.x, ref ms), PixelY((float)s.z, ref ms), (float)s.r / ms.step, new Color(0.82f, 0.2f, 0.2f), ref ms); }
					foreach (var path in routed) {
						if (path == null) continue;
						// Each routed path is drawn as joined segments 2.2 px thick. Paths with
						// fewer than two points draw nothing.
						for (int k = 0; k < path.Count - 1; k++) DrawThickLine(PixelX(path[k].x, ref ms), PixelY(path[k].y, ref ms), PixelX(path[k + 1].x, ref ms), PixelY(path[k + 1].y, ref ms), 2.2f, new Color(0.0f, 0.35f, 0.8f), ref ms);
					}
					// Seed markers: green = routed to inland, grey = dead-ended.
					for (int i = 0; i < seeds.Count; i++) FillDisc(PixelX(seeds[i].coast.x, ref ms), PixelY(seeds[i].coast.y, ref ms), 3.5f, routed[i] != null ? new Color(0f, 0.6f, 0f) : new Color(0.6f, 0.6f, 0.6f), ref ms);

					var tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
					// The canvas is handed over through NorthUp rather than directly, and the
					// texture is then encoded to PNG.
					tex.SetPixels(NorthUp(ref ms)); tex.Apply();
					string dir = Path.GetDirectoryName(ConfigPath);
					File.WriteAllBytes(Path.Combine(dir, "pt_canalmap.png"), tex.EncodeToPNG());
					UnityEngine.Object.Destroy(tex);
					string msg = $"[PT] canalmap: {sites.Count} sites, {seeds.Count} coast seeds, routed {okCount} / terminated {deadCount} → {dir}\\pt_canalmap.png";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] canalmap exception: {e}"); }
			});

		new Terminal.ConsoleCommand("pt_voronoi", "pt_voronoi [radius] [steinerSpacing] [clearance] — build the location Voronoi corridor graph for a window, render it with the COASTLINE overlaid. With steinerSpacing>0, overlay a jittered background lattice at that spacing and triangulate the union; edges that touch a Steiner point (the densified fill) draw in a DISTINCT color. clearance>0 prunes Steiner points within (loc.extR + clearance) of any location, guaranteeing ≥clearance/2 margin on orange edges. select=1 overlays the selected corridor network (length-weighted MST; only fully-at-sea edges excluded, so coastal exits are kept) in magenta. atriumMerge (arg6) clusters merge-junctions within that radius into cyan atrium sites (dome candidates); defaults to 0.6×steiner. -> BepInEx/config/ProceduralTerrain/pt_voronoi.png",
			delegate(Terminal.ConsoleEventArgs args) {
				// The canvas is declared before the try and starts as the struct default. Its
				// fields are filled in step by step as the arguments are read.
				MapCanvas v = default;
				try {
					var p = Player.m_localPlayer; var wg = WorldGenerator.instance;
					if (p == null || wg == null) { Log.LogWarning("[PT] voronoi: no player/worldgen."); return; }
					Vector3 wp0 = p.transform.position;
					// The default half-width is 2000 m, a 4 km square.
					v.cx = wp0.x; v.cz = wp0.z; v.range = 2000f;   // 2km window by default
					if (args.Length >= 2 && float.TryParse(args[1], out float rr)) v.range = rr;
					float spacing = _corridorSteiner; if (args.Length >= 3 && float.TryParse(args[2], out float ss)) spacing = ss;
					float clearance = _corridorClearance; if (args.Length >= 4 && float.TryParse(args[3], out float cc)) clearance = cc;
					// Select mode is on only when the fourth argument is exactly "1" or any casing
					// of "true".
					bool selectMode = args.Length >= 5 && (args[4] == "1" || args[4].ToLowerInvariant() == "true");
					// The merge radius defaults to 0.6 × spacing, falling back to 300 m when
					// spacing is 0 or less. For example, spacing 500 also gives 300 m.
					float atriumMerge = spacing > 0f ? spacing * 0.6f : 300f;
					if (args.Length >= 6 && float.TryParse(args[5], out float am)) atriumMerge = am;

					// The timing covers only LocationVoronoi.Get, so a cached graph reports a
					// near-zero time.
					var sw = Stopwatch.StartNew();
					var g = LocationVoronoi.Get(spacing, clearance);
					sw.Stop();
					if (g == null) { Log.LogWarning("[PT] voronoi: locations not ready (need ≥3). Explore/generate first."); return; }
					var verts = g.Verts; var edges = g.Edges;
					// This counts every location in the registry, not just those inside the render
					// window.
					int active = _locationPositions.Count;

					const int res = 900;
					// 900 pixels over the default 4000 m gives about 4.44 m per pixel.
					v.res = res; v.step = v.range * 2f / res;
					v.px = new Color[res * res];
					for (int i = 0; i < v.px.Length; i++) v.px[i] = Color.white;

					// Coastline: ocean cells vs the rest, with a shore outline.
					var land = new bool[res * res];
					for (int iz = 0; iz < res; iz++)
						for (int ix = 0; ix < res; ix++) {
							// Row iz = 0 is the northern edge (z = cz + range), and z drops by one
							// step per row. Column ix = 0 is the western edge.
							float gx = v.cx - v.range + ix * v.step, gz = v.cz + v.range - iz * v.step;
							land[iz * res + ix] = wg.GetBiome(gx, gz, 0.02f, false) != Heightmap.Biome.Ocean;
						}
					Color shore = new Color(0.1f, 0.5f, 0.55f);
					for (int iz = 0; iz < res; iz++)
						for (int ix = 0; ix < res; ix++) {
							bool l = land[iz * res + ix];
							// Each cell is compared only with its right and lower neighbours, so
							// the shore line is one pixel thick on one side of each boundary.
							// Ocean cells away from the shore are pale blue, and land stays white.
							bool edge = (ix + 1 < res && land[iz * res + ix + 1] != l) || (iz + 1 < res && land[(iz + 1) * res + ix] != l);
							if (edge) v.px[iz * res + ix] = shore; else if (!l) v.px[iz * res + ix] = new Color(0.88f, 0.94f, 0.97f);
						}

					// Corridor graph: location Voronoi edges.
					Color dualCol = new Color(0, 0.45f, 0.85f);
					Color steinerEdgeCol = new Color(0.95f, 0.55f, 0f);   // edges that reach a Steiner vertex
					int steinerEdgeCount = 0;
					// Every edge of the global graph is drawn, including those outside the window.
					// Steiner-touching edges are drawn orange and counted.
					for (int ei = 0; ei < edges.Length; ei++) {
						var e = edges[ei];
						if (e.Steiner) steinerEdgeCount++;
						DrawLine(PixelX(verts[e.A].x, ref v), PixelY(verts[e.A].y, ref v), PixelX(verts[e.B].x, ref v), PixelY(verts[e.B].y, ref v), e.Steiner ? steinerEdgeCol : dualCol, ref v);
					}
					foreach (var (pos, locR) in _locationPositions) {
						// Locations are culled by a circle of radius `range`, so any in the
						// square's corners are not drawn. Each disc is at least 1.5 px, using the
						// larger of the location radius and LocProtectR.
						if ((pos.x - v.cx) * (pos.x - v.cx) + (pos.y - v.cz) * (pos.y - v.cz) >= v.range * v.range) continue;
						FillDisc(PixelX(pos.x, ref v), PixelY(pos.y, ref v), Mathf.Max(1.5f, Mathf.Max(locR, LocProtectR) / v.step), new Color(0.82f, 0.2f, 0.2f), ref v);
					}

					// Junctions (deg>=3) — highlight in green
					int[] degMap = new int[verts.Length];
					// The degree of each vertex is counted over the whole edge list before any
					// window culling.
					foreach (var e in edges) { degMap[e.A]++; degMap[e.B]++; }
					int junctionCount = 0;
					Color junctionCol = new Color(0.15f, 0.7f, 0.2f);
					for (int i = 0; i < verts.Length; i++) {
						// Vertices where three or more edges meet are junctions. Only those inside
						// the range circle are counted and drawn.
						if (degMap[i] < 3) continue;
						float vx2 = verts[i].x, vz2 = verts[i].y;
						if ((vx2 - v.cx) * (vx2 - v.cx) + (vz2 - v.cz) * (vz2 - v.cz) >= v.range * v.range) continue;
						junctionCount++;
						FillDisc(PixelX(vx2, ref v), PixelY(vz2, ref v), 2.6f, junctionCol, ref v);
					}

					// Corridor selection (length-weighted MST; only fully-at-sea segments excluded).
					int corridorCount = 0;
					float corridorLength = 0f;
					if (selectMode) {
						// BuildMST is only run in select mode. It returns edge indices into
						// `edges`, whose lengths are summed for the report.
						var mst = LocationVoronoi.BuildMST(g, true);
						Color selCol = new Color(0.65f, 0f, 0.55f);   // magenta
						foreach (int ei in mst) {
							var e = edges[ei];
							corridorCount++;
							corridorLength += e.Length;
							float ax = PixelX(verts[e.A].x, ref v), az = PixelY(verts[e.A].y, ref v);
							float bx2 = PixelX(verts[e.B].x, ref v), bz2 = PixelY(verts[e.B].y, ref v);
							// Drawn three times, offset by a pixel, so it reads as selected.
							DrawLine(ax, az, bx2, bz2, selCol, ref v);
							DrawLine(ax + 1f, az, bx2 + 1f, bz2, selCol, ref v);
							DrawLine(ax, az + 1f, bx2, bz2 + 1f, selCol, ref v);
						}
					}

					// Corridor network: canals in black, atriums as cyan dots.
					int netCount = 0; int netAtriums = 0;
					float netLen = 0f;   // total emitted channel length
					Color netCol = new Color(0f, 0f, 0f);
					var atriumCol = new Color(0f, 0.75f, 0.85f);   // cyan dots: atrium sites (merge junctions)
					// The clearance passed here is 28 + max(clearance, 20), so a clearance of 0
					// gives 48 m. pt_atriums and pt_gotoatrium call GetNetwork with the same
					// trailing constants, so changing them in one place alone makes the commands
					// describe different networks.
					var net = LocationVoronoi.GetNetwork(spacing, clearance, 0.6f, atriumMerge,
						28f + Mathf.Max(clearance, 20f), 18f, RiverWaterLevel, 600f, AtriumBiomeMask());
					if (net != null) {
						foreach (var cp in net.Canals) {
							bool any = false;
							for (int k = 0; k < cp.Length - 1; k++) {
								float ax = cp[k].x, az = cp[k].z, bx2 = cp[k + 1].x, bz2 = cp[k + 1].z;
								// The length is added before the window test, so `netLen` totals
								// every canal segment in the network, not only the ones drawn.
								netLen += Mathf.Sqrt((bx2 - ax) * (bx2 - ax) + (bz2 - az) * (bz2 - az));
								// A segment is skipped only when both ends are outside the range
								// circle. A canal counts toward `netCount` if at least one segment
								// was drawn.
								if ((ax - v.cx) * (ax - v.cx) + (az - v.cz) * (az - v.cz) >= v.range * v.range &&
								    (bx2 - v.cx) * (bx2 - v.cx) + (bz2 - v.cz) * (bz2 - v.cz) >= v.range * v.range) continue;
								DrawLine(PixelX(ax, ref v), PixelY(az, ref v), PixelX(bx2, ref v), PixelY(bz2, ref v), netCol, ref v);
								any = true;
							}
							if (any) netCount++;
						}
						// Atrium dots, sized by convergence.
						foreach (var at in net.Atriums) {
							if ((at.Pos.x - v.cx) * (at.Pos.x - v.cx) + (at.Pos.y - v.cz) * (at.Pos.y - v.cz) >= v.range * v.range) continue;
							netAtriums++;
							// The dot radius is 3 + Conv clamped to [4, 10] pixels, so Conv 0 or 1
							// gives 4, Conv 5 gives 8, and Conv 7 or more gives 10.
							FillDisc(PixelX(at.Pos.x, ref v), PixelY(at.Pos.y, ref v), Mathf.Clamp(3f + at.Conv, 4f, 10f), atriumCol, ref v);
						}
					}

					var tex = new Texture2D(v.res, v.res, TextureFormat.RGBA32, false);
					tex.SetPixels(NorthUp(ref v)); tex.Apply();
					string dir = Path.GetDirectoryName(ConfigPath);
					File.WriteAllBytes(Path.Combine(dir, "pt_voronoi.png"), tex.EncodeToPNG());
					UnityEngine.Object.Destroy(tex);
					// The reported margin is half the clearance, matching the ≥ clearance/2 margin
					// promised in the help text.
					string clr = clearance > 0f ? $", ≥{clearance * 0.5f:F0}m clearance" : "";
					string selMsg = selectMode ? $", corridor MST {corridorCount} edges / {corridorLength:F0}m (magenta)" : "";
					string msg = $"[PT] voronoi (global graph): {active} locs (spacing {spacing:F0}{clr}) → {verts.Length} verts / {edges.Length} edges ({steinerEdgeCount} steiner-touching), {junctionCount} junctions (green), {netCount} network canals (black), {netAtriums} atriums (cyan, merge {atriumMerge:F0}m){selMsg}, built/cached in {sw.Elapsed.TotalMilliseconds:F0}ms (render window {v.range * 2f:F0}m) → {dir}\\pt_voronoi.png";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] voronoi: {e}"); }
			});

		new Terminal.ConsoleCommand("pt_atriums", "pt_atriums [radius] [mergeRadius] — list the nearest atrium (merge-junction) world coords + surface height using the live corridorGraph cfg, so you can navigate to one. Prints a map ping for the nearest.",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var p = Player.m_localPlayer; var wg = WorldGenerator.instance;
					if (p == null || wg == null) { Log.LogWarning("[PT] atriums: no player/worldgen."); return; }
					// The default listing radius is 4 km.
					float radius = 4000f;                      // list out to this distance (m)
					if (args.Length >= 2 && float.TryParse(args[1], out float rr)) radius = rr;
					float atriumMerge = 300f;
					if (args.Length >= 3 && float.TryParse(args[2], out float am)) atriumMerge = am;
					// For example, a configured clearance of 30 gives 28 + 30 = 58. Any value
					// below 20 is treated as 20, giving 48.
					float clearance = 28f + Mathf.Max(_corridorClearance, 20f);
					var net = LocationVoronoi.GetNetwork(_corridorSteiner, _corridorClearance, 0.6f, atriumMerge,
						clearance, 18f, RiverWaterLevel, 600f, AtriumBiomeMask());
					if (net == null) { Log.LogWarning("[PT] atriums: locations not ready (explore/generate first)."); return; }
					// The atriums are copied before sorting, so the network's own list is never
					// reordered.
					var cand = new List<LocationVoronoi.Atrium>(net.Atriums);
					var pp = new Vector2(p.transform.position.x, p.transform.position.z);
					// Comparing squared distances gives the same order as true distances without
					// any square roots.
					cand.Sort((a, b) => (a.Pos - pp).sqrMagnitude.CompareTo((b.Pos - pp).sqrMagnitude));
					var sb = new System.Text.StringBuilder(); int listed = 0;
					foreach (var at in cand) {
						var pos = at.Pos;
						float dist = Vector2.Distance(pos, pp);
						// Because the list is sorted nearest first, the first atrium beyond the
						// radius ends the listing.
						if (dist > radius) break;                // sorted → rest are farther
						// The composed surface is sampled only for atriums that get listed, at
						// most 15.
						float h = ComposedSurfaceSample(pos.x, pos.y, wg);
						sb.AppendLine($"  ({pos.x:F0}, {pos.y:F0})  surfH={h:F0}  conv={at.Conv}  links={at.Links?.Length ?? 0}  dist={dist:F0}m");
						// The listing stops after 15 entries even if more fall within the radius.
						if (++listed >= 15) break;
					}
					string msg = $"[PT] {listed} nearest atriums (merge {atriumMerge:F0}, within {radius:F0}m):\n{sb}" +
					              $"  NETWORK FUNNEL: {LocationVoronoi._netBuildStats}";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] atriums: {e}"); }
			});

		// Teleport to the Nth-nearest atrium of the corridor network, a few metres above the composed surface.
		new Terminal.ConsoleCommand("pt_gotoatrium", "pt_gotoatrium [n] — teleport to the Nth-nearest atrium the carve ACTUALLY emitted (default 1). These are recorded as zones generate, so explore some plains first if none are found.",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var p = Player.m_localPlayer; var wg = WorldGenerator.instance;
					if (p == null || wg == null) { Log.LogWarning("[PT] gotoatrium: no player/worldgen."); return; }
					int n = 1;
					// n below 1 is raised to 1, so "pt_gotoatrium 0" goes to the nearest atrium.
					if (args.Length >= 2 && int.TryParse(args[1], out int nn)) n = Math.Max(1, nn);
					float clearance = 28f + Mathf.Max(_corridorClearance, 20f);
					// The merge radius is fixed at 300 m here, the same default pt_atriums uses,
					// so the atrium count matches an argument-free pt_atriums.
					var net = LocationVoronoi.GetNetwork(_corridorSteiner, _corridorClearance, 0.6f, 300f, clearance, 18f, RiverWaterLevel, 600f, AtriumBiomeMask());
					if (net == null || net.Atriums.Count == 0) { Log.LogWarning("[PT] gotoatrium: no atriums (locations not ready, or network empty)."); return; }
					var cand = new List<LocationVoronoi.Atrium>(net.Atriums);
					var pp = new Vector2(p.transform.position.x, p.transform.position.z);
					cand.Sort((a, b) => (a.Pos - pp).sqrMagnitude.CompareTo((b.Pos - pp).sqrMagnitude));
					// n is clamped to the list, so asking for #20 with 12 atriums picks the
					// farthest one. The message below still prints the requested n.
					Vector2 pos = cand[Math.Min(n - 1, cand.Count - 1)].Pos;
					float h = ComposedSurfaceSample(pos.x, pos.y, wg);                            // ground level at the site
					// Landing 3 m above the composed surface rather than the vanilla ground keeps
					// the player from arriving below the carved surface.
					Vector3 dest = new Vector3(pos.x, h + 3f, pos.y);                            // a few m above the ground
					// The destination keeps the player's current rotation, and true is passed as
					// the third argument.
					p.TeleportTo(dest, p.transform.rotation, true);
					string msg = $"[PT] teleporting to atrium #{n}/{net.Atriums.Count} at ({pos.x:F0}, {pos.y:F0}) surfH={h:F0}, dist={Vector2.Distance(pos, pp):F0}m. Look for the breach pit / dig down.";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] gotoatrium: {e}"); }
			});

		// Teleport to the Nth-nearest LOCATION matching a prefab-name substring (case-insensitive), e.g.
		// `pt_gotoloc WoodFarm`. Locations are recorded only as zones generate, so explore some first.
		new Terminal.ConsoleCommand("pt_gotoloc", "pt_gotoloc <name> [n] — teleport to the Nth-nearest location whose prefab name contains <name> (case-insensitive), e.g. pt_gotoloc WoodFarm. Reads the location registry.",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var p = Player.m_localPlayer;
					var wg = WorldGenerator.instance;
					if (p == null || wg == null) { Log.LogWarning("[PT] gotoloc: no player/worldgen."); return; }
					if (args.Length < 2) { Console.instance?.Print("[PT] usage: pt_gotoloc <name> [n]"); return; }
					// Both the search text and each prefab name are lower-cased, so "woodfarm" and
					// "WoodFarm" match the same names.
					string want = args[1].ToLowerInvariant();
					int n = 1;
					if (args.Length >= 3 && int.TryParse(args[2], out int nn)) n = Math.Max(1, nn);
					var zs = ZoneSystem.instance;
					if (_locationInstancesField == null)
						_locationInstancesField = typeof(ZoneSystem).GetField("m_locationInstances", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
					object loci = _locationInstancesField == null ? null : _locationInstancesField.GetValue(zs);
					if (loci == null) { Log.LogWarning("[PT] gotoloc: no location registry."); return; }
					// The registry's Values are read through reflection, so any dictionary-like
					// object exposing a Values property works. If it has none, the command returns
					// silently.
					System.Collections.IEnumerable vals = loci.GetType().GetProperty("Values")?.GetValue(loci) as System.Collections.IEnumerable;
					if (vals == null) return;

					Vector3 pp3 = p.transform.position;
					Vector2 pp = new Vector2(pp3.x, pp3.z);
					System.Reflection.FieldInfo posF = null, locF = null;
					var matches = new List<(Vector3 pos, string name)>();
					foreach (var li in vals) {
						if (li == null) continue;
						// The field handles are taken from the first non-null entry and reused, so
						// every entry is read as the same type.
						if (posF == null) posF = li.GetType().GetField("m_position");
						if (locF == null) locF = li.GetType().GetField("m_location");   // ZoneLocation; prefab name is m_location.m_prefabName
						// Entries whose position does not read as a Vector3 are skipped.
						if (!((posF != null ? posF.GetValue(li) : null) is Vector3 lp)) continue;
						var zl = locF != null ? locF.GetValue(li) as ZoneSystem.ZoneLocation : null;
						if (zl == null || string.IsNullOrEmpty(zl.m_prefabName)) continue;
						if (!zl.m_prefabName.ToLowerInvariant().Contains(want)) continue;
						matches.Add((lp, zl.m_prefabName));
					}
					if (matches.Count == 0) { Console.instance?.Print($"[PT] gotoloc: no location matching '{want}'."); return; }
					// Matches are sorted by horizontal distance only. Height difference is
					// ignored.
					matches.Sort((a, b) => (new Vector2(a.pos.x, a.pos.z) - pp).sqrMagnitude.CompareTo((new Vector2(b.pos.x, b.pos.z) - pp).sqrMagnitude));
					var pick = matches[Math.Min(n - 1, matches.Count - 1)];
					float surf = ComposedSurfaceSample(pick.pos.x, pick.pos.z, wg);
					// The landing height is the higher of the stored location height and the
					// composed surface, plus 3 m. This keeps the player above both the location
					// and the carved ground.
					float destY = System.Math.Max(pick.pos.y, surf);
					Vector3 dest = new Vector3(pick.pos.x, destY + 3f, pick.pos.z);
					p.TeleportTo(dest, p.transform.rotation, true);
					string msg = $"[PT] teleporting to {pick.name} #{n}/{matches.Count} at ({pick.pos.x:F0},{pick.pos.z:F0}), dist={Vector2.Distance(new Vector2(pick.pos.x, pick.pos.z), pp):F0}m.";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] gotoloc: {e}"); }
			});

		// Dump location sites (world x,z + protect radius) around the player to a CSV, for offline prototyping
		// of the canal-path network (coastal-location seeding, graph, routing). Columns: worldX,worldZ,protectRadius.
		new Terminal.ConsoleCommand("pt_dumplocs", "pt_dumplocs [radius] — write location sites (worldX,worldZ,protectRadius CSV) around the player to BepInEx/config/ProceduralTerrain/pt_locs.csv (for offline canal-path prototyping)",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var p = Player.m_localPlayer;
					if (p == null) { Log.LogWarning("[PT] dumplocs: no player."); return; }
					Vector3 wp0 = p.transform.position; float ccx = wp0.x, ccz = wp0.z;
					float radius = 1000f;
					if (args.Length >= 2 && float.TryParse(args[1], out float rr)) radius = rr;
					var sb = new System.Text.StringBuilder();
					// The first line starts with '#' and records the centre, range and a fixed
					// fade value. Data rows follow as x, z and protection radius, each to two
					// decimals.
					sb.AppendLine("# worldX,worldZ,protectRadius ; center=" + $"{ccx:F1},{ccz:F1}" + " range=" + radius.ToString("F0") + " fade=10");
					int n = 0;
					// The same 1.5 × radius + 500 m reach as pt_locmap and pt_canalmap, so the CSV
					// holds the sites those commands would use.
					float search = radius * 1.5f + 500f;
					foreach (var (pos, locR) in _locationPositions) {
						float ddx = pos.x - ccx, ddz = pos.y - ccz;
						if (ddx * ddx + ddz * ddz >= search * search) continue;
						float prot = LocProtectRadius(pos, locR);
						sb.AppendLine($"{pos.x:F2},{pos.y:F2},{prot:F2}");
						n++;
					}
					string dir = Path.GetDirectoryName(ConfigPath);
					File.WriteAllText(Path.Combine(dir, "pt_locs.csv"), sb.ToString());
					string msg = $"[PT] dumplocs: wrote {n} site(s) to {dir}\\pt_locs.csv (center {ccx:F0},{ccz:F0})";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] dumplocs exception: {e}"); }
			});

		// Write the full ZNetScene prefab-name list to a file. The name registry is populated on ZNetScene
		// Awake, so the full list is only complete once a world has loaded.
		new Terminal.ConsoleCommand("pt_dumpprefabs", "pt_dumpprefabs — write every ZNetScene prefab name (sorted) to BepInEx/config/ProceduralTerrain/prefab_names.txt",
			delegate(Terminal.ConsoleEventArgs _) {
				try {
					var zn = ZNetScene.instance;
					if (zn == null) { Console.instance?.Print("[PT] ZNetScene not ready (load a world first)."); return; }
					// m_namedPrefabs is a non-public field read through reflection.
					var fld = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.NonPublic | BindingFlags.Instance);
					var names = new List<string>();
					// If the field is missing or is not an IDictionary, `names` stays empty and an
					// empty file is still written. Only GameObject values are listed.
					if (fld?.GetValue(zn) is System.Collections.IDictionary d) {
						foreach (var val in d.Values) {
							if (val is GameObject go) names.Add(go.name);
						}
					}
					// The sort ignores case, so names with different capitalisation sort together.
					names.Sort(StringComparer.OrdinalIgnoreCase);
					// CreateDirectory does nothing if the folder already exists. Calling it first
					// means the write below never fails just because the folder is missing.
					Directory.CreateDirectory(PTConfigDir);
					string path = Path.Combine(PTConfigDir, "prefab_names.txt");
					File.WriteAllLines(path, names);
					string msg = $"[PT] wrote {names.Count} prefab names → {path}";
					Log.LogInfo(msg);
					Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] dumpprefabs: {e}"); }
			});

		// Draw a marker at every ivy light seed around the player (debug overlay; pt_viz_clear wipes it).
		new Terminal.ConsoleCommand("pt_lightfield", "pt_lightfield [radius] — draw a cyan marker at every ivy LIGHT SEED (sky-opening: shaft/breach, a local depression) around you. These are the only spots light enters; ivy is allowed within lightrange of them. If markers appear in dark roofed spots, the seed detection is wrong. pt_viz_clear wipes.",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var player = Player.m_localPlayer;
					if (player == null) { Console.instance?.Print("[PT] lightfield: no player."); return; }
					float rad = 64f;
					// The default radius is 64 m.
					if (args.Length >= 2 && float.TryParse(args[1], out float r)) rad = r;
					DebugViz.Enabled = true;
					// The overlay radius only ever grows, and only when it is already positive.
					// For example, 32 becomes 64, 100 stays 100, and 0 stays 0.
					if (DebugViz.Radius > 0f && DebugViz.Radius < rad) DebugViz.Radius = rad;
					DrawLightSeeds(player.transform.position, rad);
				} catch (Exception e) { Log.LogError($"[PT] lightfield: {e}"); }
			});

		// Diagnostic for spawn-count lag: tally every currently-loaded networked object (ZNetView) by
		// prefab name, show the top 30 plus a total. No args = whole loaded scene; pass a substring to
		// filter.
		new Terminal.ConsoleCommand("pt_spawncount", "pt_spawncount [filter] — tally all LOADED networked objects (ZNetViews in the active area) by prefab name, top 30 (or only names containing [filter]). Diagnose spawn-count/draw-call lag — run it standing still.",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					string filter = args.Length >= 2 ? args[1] : null;
					var counts = new Dictionary<string, int>();
					int total = 0;
					// FindObjectsOfType returns only active ZNetView components in the loaded
					// scene, so objects in unloaded zones are not counted.
					foreach (var znv in UnityEngine.Object.FindObjectsOfType<ZNetView>()) {
						if (znv == null) continue;
						// Removing "(Clone)" merges spawned instances with their prefab name, so
						// "Rock(Clone)" and "Rock" count as one entry.
						string name = znv.gameObject.name.Replace("(Clone)", "");
						if (filter != null && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
						// A missing name leaves c at 0, so the first sighting stores 1.
						counts.TryGetValue(name, out int c);
						counts[name] = c + 1;
						total++;
					}
					var sorted = new List<KeyValuePair<string, int>>(counts);
					// Sorting is by count, largest first, and the header's total still covers
					// every match, not only the top 30.
					sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
					var sb = new System.Text.StringBuilder();
					sb.AppendLine($"[PT] loaded networked objects: {total}" + (filter != null ? $" matching '{filter}'" : "") + " (top 30):");
					for (int i = 0; i < sorted.Count && i < 30; i++)
						sb.AppendLine($"  {sorted[i].Value,6}  {sorted[i].Key}");
					Log.LogInfo(sb.ToString());
					Console.instance?.Print(sb.ToString());
				} catch (Exception e) { Log.LogError($"[PT] spawncount: {e}"); }
			});

		// Dump the whole ZoneSystem vegetation table (every spawn entry the base game places at world gen)
		// with each one's biome, rate and distribution params to a file.
		new Terminal.ConsoleCommand("pt_vegdump", "pt_vegdump [biome] — write the FULL ZoneSystem vegetation table (every spawn incl. pickables/berries, with biomes + rates) to BepInEx/config/ProceduralTerrain/pt_vegdump.txt. Optional biome filter (e.g. Swamp).",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var zs = ZoneSystem.instance;
					if (zs == null || zs.m_vegetation == null) { Console.instance?.Print("[PT] ZoneSystem/vegetation not ready (load a world)."); return; }
					string filter = args.Length >= 2 ? args[1].Trim() : "";
					// The header has 19 tab-separated columns. The forestThr column packs the
					// minimum and maximum forest thresholds into one bracketed cell, which is why
					// the format below takes 20 values.
					var lines = new List<string> { "name\tprefab\tkind\tbiome\tenable\tmin\tmax\tgrpMin\tgrpMax\tgrpRadius\tinForest\tforestThr\taltMin\taltMax\ttiltMin\ttiltMax\tscaleMin\tscaleMax\tsnapWater" };
					int shown = 0;
					foreach (var v in zs.m_vegetation) {
						if (v == null) continue;
						string b = v.m_biome.ToString();
						// The filter is a case-insensitive substring match on the biome's text
						// form.
						if (filter.Length > 0 && b.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
						string pname = v.m_prefab != null ? v.m_prefab.name : "(null)";
						// classify roughly from which component the prefab carries
						string kind = "Other";
						if (v.m_prefab != null) {
							// The checks run in a fixed order and the first match wins. A prefab
							// carrying both TreeBase and Destructible is reported as Tree.
							if (v.m_prefab.GetComponentInChildren<TreeBase>() != null) kind = "Tree";
							else if (v.m_prefab.GetComponentInChildren<Pickable>() != null) kind = "Pickable";
							else if (v.m_prefab.GetComponentInChildren<Destructible>() != null) kind = "Destructible";
						}
						lines.Add(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5:F2}\t{6:F2}\t{7}\t{8}\t{9:F0}\t{10}\t[{11:F2},{12:F2}]\t{13:F0}\t{14:F0}\t{15:F0}\t{16:F0}\t{17:F2}\t{18:F2}\t{19}",
							v.m_name, pname, kind, b, v.m_enable, v.m_min, v.m_max, v.m_groupSizeMin, v.m_groupSizeMax, v.m_groupRadius,
							v.m_inForest, v.m_forestTresholdMin, v.m_forestTresholdMax, v.m_minAltitude, v.m_maxAltitude,
							v.m_minTilt, v.m_maxTilt, v.m_scaleMin, v.m_scaleMax, v.m_snapToWater));
						shown++;
					}
					Directory.CreateDirectory(PTConfigDir);
					string path = Path.Combine(PTConfigDir, "pt_vegdump.txt");
					File.WriteAllLines(path, lines);
					// The wording switches between "entry" and "entries" on the count. The filter
					// is echoed only when one was given.
					string msg = $"[PT] vegdump: {shown} vegetation entr{(shown==1?"y":"ies")}" + (filter.Length>0?$" matching '{filter}'":"") + $" → {path}";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] vegdump: {e}"); }
			});

		new Terminal.ConsoleCommand("pt_bakereload", "pt_bakereload — re-scan and load the bake file without restarting (use after uploading a .bin to a running server), then recarve loaded zones",
			delegate(Terminal.ConsoleEventArgs _) {
				try {
					_bakeLoadAttempted = false;   // force a fresh scan/open
					LoadBakeFile();
					_bakeLoadAttempted = true;    // don't re-trigger LoadBakeFile
					_hotReloadPending = true;     // recarve the zones already loaded
					// A null `_bakeIndex` after the rescan means no streamed bake was found, and
					// zones keep being carved live. The recarve is scheduled either way.
					string msg = "[PT] bakereload: " + (_bakeIndex != null ? _bakeIndex.Count + " zones indexed" : "no bake found — still live-carving") + "; scheduling recarve.";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] bakereload: {e}"); }
			});

		new Terminal.ConsoleCommand("pt_bake", "pt_bake [radius] [player] — bake terrain SDF for a radius in meters; runs on server (admin only). add 'player' to centre the disc on your position instead of world origin.",
			delegate(Terminal.ConsoleEventArgs args) {
				// Server-side bake: clients send RPC to server, server does the work.
				float radius = _bakeRadius;
				// The radius is parsed with the invariant culture, so "1500.5" reads the same on
				// every locale. An argument that does not parse keeps the configured bake radius.
				if (args.Length >= 2 && float.TryParse(args[1], System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out float parsed))
					radius = parsed;
				float centerX = 0f, centerZ = 0f;
				// Either "player" or "here" in the second argument position centres the bake on
				// the player.
				bool hereFlag = args.Length >= 3
					&& (args[2].Equals("player", StringComparison.OrdinalIgnoreCase)
					 || args[2].Equals("here", StringComparison.OrdinalIgnoreCase));
				if (hereFlag) {
					var p = Player.m_localPlayer;
					if (p != null) {
						Vector3 wp = p.transform.position; centerX = wp.x; centerZ = wp.z;
					} else {
						Log.LogWarning("[ProceduralTerrain] pt_bake player: no local player — falling back to world origin.");
						hereFlag = false;
					}
				}

				// Only a live client forwards the request. With no ZNet instance at all, the bake
				// runs locally as on a host.
				if (ZNet.instance != null && !ZNet.instance.IsServer()) {
					// Client: forward to server.
					var pkg = new ZPackage();
					// Radius, centre x and centre z are written in that order, and the server-side
					// handler has to read them back in the same order.
					pkg.Write(radius); pkg.Write(centerX); pkg.Write(centerZ);
					ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PTBakeExecute", pkg);
					Log.LogInfo($"[ProceduralTerrain] Bake request sent to server (radius={radius}, centre={(hereFlag ? $"{centerX:F0},{centerZ:F0}" : "origin")}).");
				} else {
					// Server (or single-player world host) — run the bake here.
					_bakeInProgress  = true;
					// The progress counters are reset before the task starts, so the UI never
					// shows values left over from a previous bake.
					_bakeProgressDone  = 0;
					_bakeProgressTotal = 0;
					_bakeProgressTimer = Stopwatch.StartNew();
					// The previous token source is disposed before being replaced. pt_cancel
					// cancels whichever source is current.
					_bakeCts?.Dispose();
					_bakeCts = new CancellationTokenSource();
					// The progress UI is shown on the calling thread, before the work moves to the
					// background.
					BakeProgressUI.Show();
					// Run entirely on a background thread so the game loop is never blocked.
					Task.Run(() => WriteBakeFile(radius, centerX, centerZ))
						.ContinueWith(_ => { _bakeInProgress = false; });
				}
			});

		new Terminal.ConsoleCommand("pt_cancel", "pt_cancel — stop a running pt_bake (runs on the server if you're a client, admin only); the zones carved so far are finalized into a valid, loadable partial bake",
			delegate(Terminal.ConsoleEventArgs args) {
				// Clients forward to the server — the bake (and its cancellation token) lives there, mirroring pt_bake.
				if (ZNet.instance != null && !ZNet.instance.IsServer()) {
					ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PTBakeCancel", new ZPackage());
					Log.LogInfo("[ProceduralTerrain] pt_cancel: cancel request sent to server.");
					args.Context?.AddString("[ProceduralTerrain] bake cancel request sent to server.");
					return;
				}
				// Cancelling needs both a bake running and a token source. Otherwise the command
				// only reports that nothing is running.
				if (!_bakeInProgress || _bakeCts == null) {
					args.Context?.AddString("[ProceduralTerrain] no bake in progress.");
					return;
				}
				// Cancel only signals the token. `_bakeInProgress` stays true until the
				// continuation set up in pt_bake runs after the bake task ends.
				_bakeCts.Cancel();
				Log.LogInfo("[ProceduralTerrain] pt_cancel: cancelling bake — partial bake will be finalized.");
				args.Context?.AddString("[ProceduralTerrain] bake cancelling; partial bake will be saved.");
			});

		new Terminal.ConsoleCommand("pt_bakeinfo", "pt_bakeinfo — current bake status: file, whether a bake is loaded/serving, rolling-bake state, download mode",
			delegate(Terminal.ConsoleEventArgs args) {
				// World seed → the exact bake file this world needs, + whether it's on disk and whether it's being used.
				int seed = WorldSeed();
				// BakeFilePath takes both the seed and the config hash, so the reported file
				// follows the current config as well as the world.
				uint cfgHash = ComputeCfgHash();
				string seedName = WorldGenerator.instance?.m_world?.m_seedName;
				string path = BakeFilePath(seed, cfgHash);
				string file = Path.GetFileName(path);
				bool exists = File.Exists(path);
				// The file size is shown in MB (bytes / 1048576), or a dash when the file does not
				// exist.
				string sizeStr = exists ? $"{new FileInfo(path).Length / 1048576f:F1} MB" : "—";
				// The seed prints as 8 hex digits plus its decimal value, along with the seed name
				// when the world has one.
				string seedDesc = string.IsNullOrEmpty(seedName) ? $"seed={seed:X8} ({seed})" : $"seed=\"{seedName}\" → {seed:X8} ({seed})";

				// Zones from the in-RAM bake and the streamed index are added together. In the
				// mode string, in-RAM takes precedence when both are set.
				int loadedCount = (_bakeData?.Count ?? 0) + (_bakeIndex?.Count ?? 0);
				string mode = _bakeData != null ? "in-RAM" : (_bakeIndex != null ? $"streamed v{(_bakeFileV6 ? 6 : 5)}" : "none");
				string bakedNow = loadedCount > 0 ? $"YES ({loadedCount} zones, {mode})" : "no — live-carving";

				// The rolling-bake states are checked in order: disabled, running, dedicated
				// server, paused for a download, and otherwise arming.
				string rbState = !RollingBake.Enabled ? "disabled (cfg rollingbake=0)"
				               : RollingBake.IsRunning ? $"ON, running (radius {RollingBake.RadiusMeters:F0}m, +{RollingBake.SessionPersisted} zones this session)"
				               : (ZNet.instance != null && ZNet.instance.IsDedicated()) ? "enabled but off (dedicated server)"
				               : _bakeDownloadActive ? "enabled, paused (download in progress)"
				               : "enabled, arming…";
				// On a client this shows the server's config hash if one was received, plus the
				// auto-download setting.
				string net = ZNet.instance == null ? "not connected"
				           : ZNet.instance.IsServer() ? "host/server (bake is local)"
				           : "client (serverCfgHash=" + (_serverCfgHash.HasValue ? _serverCfgHash.Value.ToString("X8") : "none")
				             + ", autoDownload=" + (_bakeAutoDownload ? "on" : "off") + (_bakeDownloadActive ? ", DOWNLOADING" : "") + ")";

				string info = $"[ProceduralTerrain] {seedDesc}  cfgHash={cfgHash:X8}\n"
					        + $"  file: {file}  exists={exists} ({sizeStr})\n"
					        + $"  serving from bake: {bakedNow}\n  rolling: {rbState}\n  network: {net}";
				Log.LogInfo(info);
				args.Context?.AddString(info);
			});

		new Terminal.ConsoleCommand("pt_bakestats", "pt_bakestats — print the bake stats sidecar (timings, distribution, GC/CPU/RAM) for the current world/config; the raw per-zone array is in the .json file on disk",
			delegate(Terminal.ConsoleEventArgs args) {
				// The stats sidecar sits next to the bake file with the same name and a .json
				// extension.
				string jpath = Path.ChangeExtension(BakeFilePath(WorldSeed(), ComputeCfgHash()), ".json");
				if (!File.Exists(jpath)) {
					args.Context?.AddString("[ProceduralTerrain] no stats sidecar at " + Path.GetFileName(jpath) + " (bake first).");
					return;
				}
				string all = File.ReadAllText(jpath);
				int arr = all.IndexOf("\"zones\"");
				// Everything before the "zones" key is kept, trailing newlines, spaces and commas
				// are trimmed, and "\n}" closes the object. For example, `{"t":5,\n"zones":[…]}`
				// prints as `{"t":5` followed by a newline and `}`. If the key is missing or at
				// position 0, the whole file is printed.
				string summary = arr > 0 ? all.Substring(0, arr).TrimEnd('\n', ' ', ',') + "\n}" : all;   // drop the big per-zone array
				Log.LogInfo("[ProceduralTerrain] bake stats (" + jpath + "):\n" + summary);
				args.Context?.AddString(summary);
				args.Context?.AddString("[ProceduralTerrain] full per-zone data: " + jpath);
			});

		// Repro for the rolling-bake hang: carve ONE zone at EXACTLY the bake's resolution on a background
		// thread and report how long it takes. If this never prints "DONE", the full-resolution carve itself
		// never returns. Usage:
		//   pt_carvezone <ox> <oz>
		new Terminal.ConsoleCommand("pt_carvezone", "pt_carvezone <ox> <oz> — carve one zone at full BAKE resolution on a background thread and time it (repro for a rolling-bake hang). Logs begin + elapsed; no completion line = it hung.",
			delegate(Terminal.ConsoleEventArgs args) {
				int ox, oz;
				// Both zone coordinates must parse as integers, or only the usage line is printed.
				if (args.Length < 3 || !int.TryParse(args[1], out ox) || !int.TryParse(args[2], out oz)) {
					args.Context?.AddString("usage: pt_carvezone <ox> <oz>");
					return;
				}
				args.Context?.AddString($"[ProceduralTerrain] carving zone ({ox},{oz}) at full res on a bg thread — watch the log.");
				Log.LogWarning($"[PT-carvezone] BEGIN zone ({ox},{oz}) full-res carve…");
				// The task is never awaited. Its try/catch is the only thing that reports
				// failures, and a hang shows up as a BEGIN line with no DONE line.
				Task.Run(() => {
					var sw = Stopwatch.StartNew();
					try {
						// The carve hands back a pooled buffer, which is returned to the shared
						// ArrayPool here because the result is not used.
						bool modified = RollingCarveBlock(ox, oz, out byte[] buf, out _);
						if (buf != null) System.Buffers.ArrayPool<byte>.Shared.Return(buf);
						sw.Stop();
						Log.LogWarning($"[PT-carvezone] DONE zone ({ox},{oz}) in {sw.ElapsedMilliseconds}ms (modified={modified})");
					} catch (Exception ex) {
						sw.Stop();
						Log.LogError($"[PT-carvezone] zone ({ox},{oz}) threw after {sw.ElapsedMilliseconds}ms: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
					}
				});
			});

		new Terminal.ConsoleCommand("pt_download", "pt_download — pull the server's bake for this world and merge it into your local bake (opt-in; the transfer is slow for big bakes). No-op on the host/server. Rolling bake fills the rest as you roam.",
			delegate(Terminal.ConsoleEventArgs args) {
				// The checks run in order: not connected, then host (whose bake is already local),
				// then a download already running. Only after all three pass is the server asked.
				if (ZNet.instance == null) { args.Context?.AddString("[ProceduralTerrain] not connected."); return; }
				if (ZNet.instance.IsServer()) { args.Context?.AddString("[ProceduralTerrain] you're the host — the bake is already local."); return; }
				if (_bakeDownloadActive) { args.Context?.AddString("[ProceduralTerrain] a bake download is already in progress."); return; }
				// Ask the server for its bake.
				SendBakeQuery("pt_download");
				args.Context?.AddString("[ProceduralTerrain] asked the server for its bake; downloading if available (watch the progress bar).");
			});

		// Render the bake coverage as a PNG: every baked zone in green over an ocean map with a teal
		// outline. Auto-fits the baked extent; an optional radius centres the view on the player instead.
		new Terminal.ConsoleCommand("pt_bakemap", "pt_bakemap [radius] — render a PNG of which zones ARE/AREN'T baked for the current world, over a coastline map. auto-fits to the baked extent; pass a radius (m, centred on you) to override. -> BepInEx/config/ProceduralTerrain/pt_bakemap.png",
			delegate(Terminal.ConsoleEventArgs args) {
				MapCanvas m = default;
				try {
					var wg = WorldGenerator.instance;
					if (wg == null) { Log.LogWarning("[PT] bakemap: no worldgen."); return; }
					// baked zone lists: in-RAM bake and streamed index
					var zones = new List<(int cx, int cz)>();
					// The zone list merges keys from both the in-RAM bake and the streamed index.
					if (_bakeData != null) zones.AddRange(_bakeData.Keys);
					if (_bakeIndex != null) foreach (var k in _bakeIndex.Keys) zones.Add(k);
					if (zones.Count == 0) { args.Context?.AddString("[ProceduralTerrain] no bake loaded — nothing to map (run pt_bakeinfo)."); return; }
					float scale = (_scale.HasValue && _scale.Value > 0f) ? _scale.Value : 1.0f;
					// One zone is 64 m times the world scale.
					float zone = 64f * scale;

					// View: auto-fit the baked extent plus a margin; an explicit radius overrides.
					Vector3 pp = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
					// An explicit radius centres the view on the player, or on the world origin
					// when there is no player.
					if (args.Length >= 2 && float.TryParse(args[1], out float rr)) { m.cx = pp.x; m.cz = pp.z; m.range = rr; }
					else {
						float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
						foreach (var (gcx, gcz) in zones) {
							// Zone keys are multiplied by the scale to get world coordinates. Each
							// zone is then drawn from that point to one zone length beyond it.
							float wx = gcx * scale, wz = gcz * scale;
							if (wx < minX) minX = wx; if (wx > maxX) maxX = wx;
							if (wz < minZ) minZ = wz; if (wz > maxZ) maxZ = wz;
						}
						m.cx = (minX + maxX) * 0.5f; m.cz = (minZ + maxZ) * 0.5f;
						// The range is half the larger extent plus 4 zones, and at least 200 m.
						// For example, keys spanning 1280 m in x and 640 m in z at scale 1 give
						// 640 + 256 = 896 m.
						m.range = Mathf.Max(maxX - minX, maxZ - minZ) * 0.5f + zone * 4f;   // +4 zones margin each side
						m.range = Mathf.Max(m.range, 200f);
					}
					const int res = 900;
					m.res = res; m.step = m.range * 2f / res;
					m.px = new Color[res * res];

					// base: ocean cells pale, the rest dark
					var oceanCell = new bool[res * res];
					for (int iz = 0; iz < res; iz++)
						for (int ix = 0; ix < res; ix++) {
							// Row 0 is the northern edge and column 0 the western edge, as in
							// pt_voronoi's coastline pass.
							float gx = m.cx - m.range + ix * m.step, gz = m.cz + m.range - iz * m.step;
							bool isOcean = wg.GetBiome(gx, gz, 0.02f, false) == Heightmap.Biome.Ocean;
							oceanCell[iz * res + ix] = isOcean;
							m.px[iz * res + ix] = isOcean ? new Color(0.82f, 0.9f, 0.95f) : new Color(0.2f, 0.19f, 0.16f);
						}
					// teal outline: cells whose right or lower neighbour differs
					Color shore = new Color(0.1f, 0.5f, 0.55f);
					for (int iz = 0; iz < res; iz++)
						for (int ix = 0; ix < res; ix++) {
							bool l = oceanCell[iz * res + ix];
							bool edge = (ix + 1 < res && oceanCell[iz * res + ix + 1] != l) || (iz + 1 < res && oceanCell[(iz + 1) * res + ix] != l);
							if (edge) m.px[iz * res + ix] = shore;
						}
					// green: baked zones
					Color zc = new Color(0.25f, 0.85f, 0.3f);
					int bakedN = 0;
					foreach (var (gcx, gcz) in zones) {
						float ax = gcx * scale, az = gcz * scale;
						// The fill loop runs from z1 to z2, so it relies on PixelY giving the
						// zone's northern edge the smaller row.
						int x0 = PixelX(ax, ref m), x1 = PixelX(ax + zone, ref m), z1 = PixelY(az + zone, ref m), z2 = PixelY(az, ref m);
						// Zones entirely off the canvas are skipped and left out of the in-window
						// count. Partly visible zones are clipped by the loops below.
						if (x1 < 0 || z2 < 0 || x0 >= m.res || z1 >= m.res) continue;     // outside the view
						bakedN++;
						for (int iz = Mathf.Max(0, z1); iz <= Mathf.Min(m.res - 1, z2); iz++)
							for (int ix = Mathf.Max(0, x0); ix <= Mathf.Min(m.res - 1, x1); ix++)
								m.px[iz * m.res + ix] = zc;
					}
					// player + origin markers
					MarkPoint(0f, 0f, new Color(0.1f, 0.3f, 0.95f), ref m);
					if (Player.m_localPlayer != null) MarkPoint(pp.x, pp.z, new Color(0.95f, 0.15f, 0.1f), ref m);

					var tex = new Texture2D(m.res, m.res, TextureFormat.RGBA32, false);
					tex.SetPixels(NorthUp(ref m)); tex.Apply();
					string path = Path.Combine(Path.GetDirectoryName(ConfigPath), "pt_bakemap.png");
					File.WriteAllBytes(path, tex.EncodeToPNG());
					string msg = $"[PT] bakemap: {bakedN}/{zones.Count} baked zones in window (centre {m.cx:F0},{m.cz:F0}, range {m.range:F0}m, zone {zone:F0}m) → {path}";
					Log.LogInfo(msg);
					args.Context?.AddString(msg);
				} catch (Exception e) { Log.LogWarning("[PT] bakemap failed: " + e.Message); }
			});


		new Terminal.ConsoleCommand("pt_clearbake",
			"pt_clearbake [filename|all|server] — delete a local bake file (default: current world); 'all' deletes every local bake; 'server' deletes this world from the server; 'all server' deletes every world from the server (admin only)",
			delegate(Terminal.ConsoleEventArgs args) {
				// Parse tokens — 'server' and 'all' can appear in any combination/order.
				bool clearServer = false, clearAll = false;
				// Every argument is scanned, so "server" and "all" work in any order or
				// combination. Other tokens are ignored.
				for (int i = 1; i < args.Length; i++) {
					string tok = args[i].ToLower();
					if (tok == "server") clearServer = true;
					else if (tok == "all") clearAll = true;
				}
				// A file name is taken only when neither keyword is present.
				string filename = (!clearServer && !clearAll && args.Length >= 2) ? args[1] : "";

				// --- server path ---
				if (clearServer) {
					var pkg = new ZPackage();
					// The only payload is the "all" flag.
					pkg.Write(clearAll);
					if (ZNet.instance != null && !ZNet.instance.IsServer()) {
						ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PTClearBake", pkg);
						Log.LogInfo($"[ProceduralTerrain] Clear bake request sent to server (all={clearAll}).");
					} else {
						// The host calls the handler directly with a copy made from the written
						// bytes, so reading starts from the beginning rather than after the write.
						RPC_ClearBake(0L, new ZPackage(pkg.GetArray()));
					}
					return;
				}

				// --- local: delete all ---
				if (clearAll) {
					// Every local bake matching the file pattern is targeted. Failures are logged
					// and skipped, so the reported count covers only the files actually deleted.
					CloseBakeStream();   // release the handle so every file is deletable
					string[] binFiles = Directory.GetFiles(PTConfigDir, "procedural_terrain_bake_*.bin");
					int deleted = 0;
					foreach (string f in binFiles) {
						try { File.Delete(f); deleted++; }
						catch (Exception ex) { Log.LogWarning($"[ProceduralTerrain] Could not delete {Path.GetFileName(f)}: {ex.Message}"); }
					}
					// Dropping the loaded bake and clearing the load flag lets the next access
					// rescan. The rolling bake restarts, and loaded zones are recarved from clean
					// terrain.
					_bakeData = null;
					_bakeLoadAttempted = false;
					RollingBake.RestartForDeletedBake();
					RecarveAll();   // hot-reload to clean terrain
					Console.instance?.Print($"[ProceduralTerrain] Deleted {deleted} local bake file(s).");
					Log.LogInfo($"[ProceduralTerrain] Deleted {deleted} local bake file(s) via 'all'.");
					return;
				}

				// --- local: delete one ---
				string name = filename;
				if (name.Length == 0) {
					// default: delete the bake for the current world (matches what the game is actually using)
					int seed = WorldSeed();
					uint cfgHash = ComputeCfgHash();
					string curPath = BakeFilePath(seed, cfgHash);
					if (File.Exists(curPath)) {
						// The stream is closed before deleting so the open handle does not block
						// the delete.
						CloseBakeStream();
						File.Delete(curPath);
						if (Path.GetFullPath(curPath) == Path.GetFullPath(BakeFilePath(WorldSeed(), ComputeCfgHash()))) {
							_bakeData = null;
							_bakeLoadAttempted = false;
							RollingBake.RestartForDeletedBake();
							RecarveAll();
						}
						Console.instance?.Print($"[ProceduralTerrain] Deleted: {Path.GetFileName(curPath)}");
						Log.LogInfo($"[ProceduralTerrain] Deleted local bake file: {curPath}");
					} else {
						Console.instance?.Print($"[ProceduralTerrain] File not found: {curPath}");
					}
				} else {
					// Resolve relative path within the config dir
					string resolved = Path.IsPathRooted(name) ? name : Path.Combine(PTConfigDir, name);
					if (File.Exists(resolved)) {
						// CloseBakeStream runs before any deletion, even when the file belongs to
						// another world.
						CloseBakeStream();
						File.Delete(resolved);
						// The loaded state is reset only when the deleted file is the current
						// world's bake. Full paths are compared so relative and absolute forms
						// match.
						if (Path.GetFullPath(resolved) == Path.GetFullPath(BakeFilePath(WorldSeed(), ComputeCfgHash()))) {
							_bakeData = null;
							_bakeLoadAttempted = false;
							RollingBake.RestartForDeletedBake();
							RecarveAll();
						}
						Console.instance?.Print($"[ProceduralTerrain] Deleted: {Path.GetFileName(resolved)}");
						Log.LogInfo($"[ProceduralTerrain] Deleted local bake file: {resolved}");
					} else {
						Console.instance?.Print($"[ProceduralTerrain] File not found: {resolved}");
					}
				}
			},
			false,
			false,
			false,
			false,
			false,
			false,
			new Terminal.ConsoleOptionsFetcher(() => {
				// Tab completion offers the two keywords followed by the name of every local bake
				// file.
				var options = new List<string> { "all", "server" };
				options.AddRange(
					Directory.GetFiles(PTConfigDir, "procedural_terrain_bake_*.bin")
					         .Select(Path.GetFileName)
				);
				return options;
			}),
			false,
			false,
			false
		);

		new Terminal.ConsoleCommand("pt_listbakes",
			"pt_listbakes [server] — list local bake files with sizes; 'server' queries server list (admin only)",
			delegate(Terminal.ConsoleEventArgs args) {
				// Only "server" as the first argument takes the server path. Anything else lists
				// local files.
				if (args.Length > 1 && args[1].Equals("server", StringComparison.OrdinalIgnoreCase)) {
					// Server query
					if (ZNet.instance == null || ZNet.instance.IsServer()) {
						RPC_ListBakes(0L, new ZPackage());
					} else {
						ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PTListBakes", new ZPackage());
						Console.instance?.Print("[ProceduralTerrain] Querying server bake files…");
					}
					return;
				}
				// Local listing
				string dir = PTConfigDir;
				string[] files = Directory.GetFiles(dir, "procedural_terrain_bake_*.bin");
				if (files.Length == 0) {
					Console.instance?.Print("[ProceduralTerrain] No local bake files found.");
					return;
				}
				Console.instance?.Print($"[ProceduralTerrain] {files.Length} bake file(s) in {dir}:");
				foreach (string f in files) {
					// Sizes are whole MB, truncated, so a 900 KB file shows as 0 MB.
					long mb = new FileInfo(f).Length / (1024 * 1024);
					Console.instance?.Print($"  {Path.GetFileName(f)}  ({mb} MB)");
				}
			},
			false,
			false,
			false,
			false,
			false,
			false,
			new Terminal.ConsoleOptionsFetcher(() => new List<string> { "server" }),
			false,
			false,
			false
		);


		new Terminal.ConsoleCommand("pt_linedump", "pt_linedump [len] [step] — walk the player's facing line and dump the REAL carved surface + all field crossings (relief floor, caves) per column to pt_linedump.csv, for terrace diagnosis",
			delegate(Terminal.ConsoleEventArgs args) {
				try {
					var p = Player.m_localPlayer;
					if (p == null) { Log.LogWarning("[PT] linedump: no player."); return; }
					float len = 40f;
					// The default line is 40 m long with 0.25 m steps, and no step may be finer
					// than 0.05 m.
					if (args.Length >= 2 && float.TryParse(args[1], out float L)) len = L;
					float step = 0.25f;
					if (args.Length >= 3 && float.TryParse(args[2], out float sr)) step = Mathf.Max(0.05f, sr);

					Vector3 o = p.transform.position;
					// The facing direction is flattened to horizontal. When the player looks
					// almost straight up or down, +z is used instead.
					Vector3 f = p.transform.forward; f.y = 0f;
					if (f.sqrMagnitude < 1e-4f) f = Vector3.forward;
					f = f.normalized;

					var wg = WorldGenerator.instance;
					var sb = new System.Text.StringBuilder();
					sb.Append("dist,wx,wz,vanillaH,surfH,crossings(top..bottom)\n");
					// The sample count is rounded and at least 1, and the loop includes both ends.
					// For example, the 40 m / 0.25 m default gives 160 steps and 161 rows.
					int n = Mathf.Max(1, Mathf.RoundToInt(len / step));
					for (int i = 0; i <= n; i++) {
						float d = i * step;
						float x = o.x + f.x * d, z = o.z + f.z * d;
						// The vanilla height falls back to 0 without a world generator.
						float vh = wg != null ? GroundHeight(x, z, wg) : 0f;
						// A failed surface sample writes NaN, so rows stay aligned.
						float sy = TrySampleSurfaceY(x, z, out float s) ? s : float.NaN;
						var xs = DecodeColumnCrossings(x, z);
						// The crossings are sorted top to bottom, and each row has as many
						// trailing columns as the column had crossings.
						xs.Sort((a, b) => b.CompareTo(a));   // descending: top of column → bottom
						sb.Append($"{d:F2},{x:F2},{z:F2},{vh:F3},{sy:F3}");
						foreach (var v in xs) sb.Append($",{v:F3}");
						sb.Append('\n');
					}
					string path = Path.Combine(Path.GetDirectoryName(ConfigPath), "pt_linedump.csv");
					File.WriteAllText(path, sb.ToString());
					string msg = $"[PT] linedump: {n + 1} samples over {len:F0}m from ({o.x:F0},{o.z:F0}) dir ({f.x:F2},{f.z:F2}) → {path}";
					Log.LogInfo(msg); Console.instance?.Print(msg);
				} catch (Exception e) { Log.LogError($"[PT] linedump: {e}"); }
			});

		new Terminal.ConsoleCommand("pt_loc_probe", "pt_loc_probe [x z] — print nearby locations and location protection factor at world pos (default: player pos)",
			delegate(Terminal.ConsoleEventArgs args) {
				float px, pz;
				if (args.Length >= 3 && float.TryParse(args[1], out float ax) && float.TryParse(args[2], out float az)) {
					px = ax; pz = az;
				} else {
					var p = Player.m_localPlayer;
					if (p == null) { Console.instance?.Print("[PT] No player."); return; }
					px = p.transform.position.x; pz = p.transform.position.z;
				}
				// The header shows the protection switch, whether the location cache is filled,
				// and the registry size.
				string hdr = $"[PT] loc_probe at ({px:F1}, {pz:F1})  protectLocations={_protectLocations}  cached={_locationsCached}  total={_locationPositions.Count}";
				Console.instance?.Print(hdr); Log.LogInfo(hdr);
				float worst = 1f;
				(Vector2 pos, float r) worstLoc = default;
				foreach (var loc in _locationPositions) {
					float f     = LocFactor(loc, px, pz);
					float dist  = LocDist(loc, px, pz);
					// The protection distance is at least LocProtectR. A location is listed if the
					// point is within that distance plus its fade plus 10 m.
					float prot  = Mathf.Max(loc.r, LocProtectR);
					if (dist < prot + LocFade(loc.r) + 10f) {
						string s = $"  loc ({loc.pos.x:F0},{loc.pos.y:F0}) extR={loc.r:F1} dist={dist:F1} factor={f:F3}";
						Console.instance?.Print(s); Log.LogInfo(s);
					}
					// The worst factor is tracked over every location, not only the listed ones.
					if (f < worst) { worst = f; worstLoc = loc; }
				}
				if (worst < 1f) {
					string wl = $"  worst: loc ({worstLoc.pos.x:F0},{worstLoc.pos.y:F0}) extR={worstLoc.r:F1} dist={LocDist(worstLoc,px,pz):F1} factor={worst:F3}";
					Console.instance?.Print(wl); Log.LogInfo(wl);
				} else {
					Console.instance?.Print("[PT] No locations nearby."); Log.LogInfo("[PT] No locations nearby.");
				}
				// The final factor is worked out over the whole registry, so it can be checked
				// against the per-location worst above.
				string result = $"[PT] final LocationFactor = {LocationFactor(px, pz, _locationPositions):F3}";
				Console.instance?.Print(result); Log.LogInfo(result);
			});

		// Heightmap-gradient diagnostic: around the player at 4wu per pixel, write the raw ground height,
		// the smoothed height and a gradient field (hue = direction, brightness = relative magnitude) as
		// PNGs to the BepInEx root folder.
		//
		// Usage: pt_gradmap [zones] [blurRadius]
		//   zones      = half-radius in zones (default 3)
		//   blurRadius = smoothing radius in world units (default 64)
		new Terminal.ConsoleCommand("pt_gradmap", "pt_gradmap [zones] [blurRadius] — save height/smooth/gradient PNGs at terrain coarse resolution (4wu/px); zones=half-radius in zones (default 3), blurRadius in wu (default 64)",
			delegate(Terminal.ConsoleEventArgs args) {
				MapCanvas st = default;
				var wg = WorldGenerator.instance;
				if (wg == null) { Console.instance?.Print("[PT] WorldGenerator not ready."); return; }
				var player = Player.m_localPlayer;
				if (player == null) { Console.instance?.Print("[PT] No player."); return; }

				int zones = 3;
				if (args.Length >= 2 && int.TryParse(args[1], out int zArg)) zones = zArg;
				float blurRadius = 64f;
				if (args.Length >= 3 && float.TryParse(args[2], out float blArg)) blurRadius = blArg;

				// The grid is (2 × zones + 1) × 16 + 1 pixels wide. With the default of 3 zones
				// that is 113 pixels, spanning 448 m at 4 m per pixel.
				st.cw = (2 * zones + 1) * 16 + 1;
				float cx = player.transform.position.x;
				float cz = player.transform.position.z;
				// The start sits 56 pixels (224 m) west and south of the player, so the player
				// lands on the middle pixel.
				float startX = cx - (st.cw / 2) * 4f;
				float startZ = cz - (st.cw / 2) * 4f;
				// These images go to the BepInEx root folder, not the config folder used by the
				// other commands.
				st.dir = BepInEx.Paths.BepInExRootPath;

				// ---- Raw ground height on the 4wu grid ----
				var heights = new float[st.cw * st.cw];
				for (int ix = 0; ix < st.cw; ix++)
				{
					for (int iz = 0; iz < st.cw; iz++)
					{
						// The index is ix × cw + iz, x-major, and every array filled below shares
						// this layout.
						heights[ix * st.cw + iz] = GroundHeight(startX + ix * 4f, startZ + iz * 4f, wg);
					}
				}

				// ---- Gradient field (x/z components, smoothed height, magnitude) ----
				const float pixelSize = 4f;
				var gx = new float[st.cw * st.cw];
				var gz = new float[st.cw * st.cw];
				var smoothed = new float[st.cw * st.cw];
				var magPx = new float[st.cw * st.cw];
				// ComputeGradField fills the two gradient components, the smoothed height and the
				// magnitude in place, using the same start, size and 4 m pixel pitch.
				ComputeGradField(wg, startX, startZ, st.cw, blurRadius, pixelSize, gx, gz, smoothed, magPx);
				SaveGrayPng(heights, "gradmap_height.png", ref st);
				SaveGrayPng(smoothed, "gradmap_smooth.png", ref st);

				// Starting the maximum at 1e-5 keeps a perfectly flat area from dividing by zero.
				float maxMag = 1e-5f;
				foreach (float v in magPx) if (v > maxMag) maxMag = v;

				// ---- Field PNG: hue = gradient direction, value = magnitude / max (saturation 1) ----
				var texField = new UnityEngine.Texture2D(st.cw, st.cw, TextureFormat.RGB24, false);
				for (int ix = 0; ix < st.cw; ix++)
				{
					for (int iz = 0; iz < st.cw; iz++)
					{
						int idx = ix * st.cw + iz;
						// Atan2 gives a value in [−π, π]. Dividing by 2π, adding 1 and taking the
						// remainder maps it to [0, 1). For example, a gradient along +z gives
						// 0.25, and one along −x gives 0.5.
						float hue = (Mathf.Atan2(gz[idx], gx[idx]) / (2f * Mathf.PI) + 1f) % 1f;
						float val = magPx[idx] / maxMag;
						float sector = hue * 6f;
						int sectorIndex = (int)sector;
						float frac = sector - sectorIndex;
						float falling = val * (1f - frac);
						float rising = val * frac;
						float cr, cg, cb;
						// A standard HSV-to-RGB conversion with full saturation and value `val`.
						// For example, hue 0.25 is sector 1.5, which is case 1 with frac 0.5,
						// giving red = val × 0.5 and green = val, a yellow-green.
						switch (sectorIndex % 6)
						{
							case 0: cr = val; cg = rising; cb = 0f; break;
							case 1: cr = falling; cg = val; cb = 0f; break;
							case 2: cr = 0f; cg = val; cb = rising; break;
							case 3: cr = 0f; cg = falling; cb = val; break;
							case 4: cr = rising; cg = 0f; cb = val; break;
							default: cr = val; cg = 0f; cb = falling; break;
						}
						// Pixel (ix, iz) uses the same index as the arrays, so +z is up in the
						// saved image.
						texField.SetPixel(ix, iz, new UnityEngine.Color(cr, cg, cb));
					}
				}
				// Apply runs before encoding, and the texture is destroyed once the file is
				// written.
				texField.Apply();
				File.WriteAllBytes(Path.Combine(st.dir, "gradmap_field.png"), texField.EncodeToPNG());

				UnityEngine.Object.Destroy(texField);
				string msg = $"[PT] saved gradmap_height/smooth/field.png  ({st.cw}x{st.cw}px @ 4wu/px, blur={blurRadius}wu)";
				Console.instance?.Print(msg); Log.LogInfo(msg);
			});
	}
}
