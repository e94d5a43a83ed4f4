/*
 * Places cave props, spawners and wall decorations in zones whose signed-distance band is already
 * cached, using hashed rolls keyed on the world seed, so a zone gets the same content on every
 * regeneration. PlaceCaveContent filters placements by the zone's biome into object, spawner and
 * field groups. It offers every solid/air crossing in each column to those groups, then gathers
 * steep exposed voxels into connected patches for wall placements. A shared PlaceContext carries
 * per-placement state, an optional light-distance field and nearby atriums into every TryPlace
 * call. All helpers read the same layout: colStart (negative for an empty column), colLen and
 * colOff index into band, where a negative value means rock.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Voxheim;
using static Heightmap;
using Debug = UnityEngine.Debug;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // --- cave content (live-only, cached SDF path) ------------------------
        // Evaluated only for zones whose SDF is cached, sweeping each column once.

        // Once per process, dump placement-relevant prefab names.
        private static void CaveContentDump()
        {
            // The flag is set before the scene check so concurrent or repeated calls skip the
            // scan; it is cleared again only when the scene is missing, letting a later call
            // retry.
            if (_ccDumped) return;
            _ccDumped = true;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { _ccDumped = false; return; } // retry once the scene is up
            string[] keys = { "mine", "ore", "vein", "copper", "tin", "silver",
                "obsidian", "flint", "mud", "scrap", "rock", "giant", "sword",
                "helm", "skull", "rib", "bone", "corpse", "remains" };
            List<string> found = new List<string>();
            try
            {
                // m_namedPrefabs is private, so it is read by reflection as a non-generic
                // IDictionary; if the field is absent the scan finds nothing and only the count of
                // zero is logged.
                var field = typeof(ZNetScene).GetField("m_namedPrefabs",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (field?.GetValue(scene) is System.Collections.IDictionary dict)
                    foreach (object val in dict.Values)
                        if (val is GameObject go)
                        {
                            // Matching is case-insensitive on the name, and each prefab is added
                            // at most once thanks to the break after the first keyword hit.
                            string n = go.name.ToLowerInvariant();
                            foreach (string k in keys)
                                if (n.Contains(k)) { found.Add(go.name); break; }
                        }
            }
            catch (System.Exception ex) { Log.LogWarning($"[PT-cave] prefab dump failed: {ex.Message}"); }
            found.Sort();
            Log.LogInfo($"[PT-cave] prefab names matching ore/rock keywords ({found.Count}): {string.Join(", ", found)}");
        }

        // Stateless per-placement random: same zone+seed → same content every
        // regen.
        private static float CCRand(int a, int b, int c, int d)
        {
            // FNV-1a style mixing folds the channel d first, then the world seed, then a, b and c,
            // so changing any input or the seed gives an unrelated value.
            int h = (((((unchecked((int)2166136261) ^ d) * 16777619 ^ WorldSeed()) * 16777619 ^ a) * 16777619 ^ b) * 16777619 ^ c) * 16777619;
            // The next three lines are the MurmurHash3 32-bit finaliser, spreading the bits so
            // nearby column coordinates do not give correlated rolls.
            h = (h ^ (int)((uint)h >> 16)) * unchecked((int)0x85ebca6b);
            h = (h ^ (int)((uint)h >> 13)) * unchecked((int)0xc2b2ae35);
            // The low 24 bits are divided by 2^24, so the result lies in [0, 1). For example, a
            // masked value of 8388608 yields exactly 0.5.
            return ((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Entry point per generated zone. It returns with nothing placed if cave content is
        /// disabled, no placements exist, the generator is missing, no placement matches the biome,
        /// or the zone's SDF is not cached.
        /// </summary>
        internal static void PlaceCaveContent(Vector3 zoneCenterPos, object mode, List<GameObject> spawnedObjects)
        {
            // Placements must exist before ResolvePlacements runs; a placement whose Resolved
            // array stays empty is skipped below.
            if (!_caveContent || _placements.Count == 0) return;
            WorldGenerator wg = WorldGenerator.instance;
            if (wg == null) return;
            CaveContentDump();
            ResolvePlacements();
            // Biome is sampled only at the zone centre, so one biome decides the whole zone's
            // candidate placements.
            Biome zoneBiome = wg.GetBiome(zoneCenterPos.x, zoneCenterPos.z, 0.02f);
            if (_ccLogged < 25)
            {
                _ccLogged++;
                Log.LogDebug($"[PT-cave] zone center ({zoneCenterPos.x:F0},{zoneCenterPos.z:F0}) biome={zoneBiome}");
            }
            // Three groups: head placements (objects), spawners, and field
            // placements (those carrying a probability).
            List<Placement> headP = new List<Placement>();
            List<Placement> spawnerP = new List<Placement>();
            List<Placement> fieldP = new List<Placement>();
            foreach (Placement p in _placements)
            {
                // The group a placement joins depends only on its own fields, and list order
                // follows _placements. The field index fi used in rolls below therefore depends on
                // which placements survive this biome filter.
                if (p.Resolved.Length == 0 || !p.Biomes.Contains(zoneBiome)) continue;
                // Any non-negative Prob marks a field placement, even if it is a spawner kind;
                // only Prob < 0 placements reach the spawner or object group.
                if (p.Prob >= 0f) fieldP.Add(p);
                else if (p.Kind == PlacementKind.Spawner) spawnerP.Add(p);
                else headP.Add(p);
            }
            if (headP.Count == 0 && spawnerP.Count == 0 && fieldP.Count == 0) return;
            float S = ActiveScale();
            var (ox, oz) = ZoneOriginFromWorld(zoneCenterPos.x, zoneCenterPos.z, S);
            // The cache key is the zone origin formatted as "x,z", the same format DrawLightSeeds
            // parses back.
            if (!_sdfCache.TryGetValue($"{ox},{oz}", out var f))
            {
                if (_ccLogged < 5) { _ccLogged++; Log.LogWarning($"[PT-cave] zone ({ox},{oz}) SDF not cached — skipped."); }
                return; // cache-hit zones only
            }
            // Ghost mode is detected by the enum's name text, which lets the caller pass the mode
            // as an untyped object.
            bool ghost = mode.ToString() == "Ghost";
            // Per-placement state shared with TryPlace through ctx; its count values feed the
            // summary log at the end.
            Dictionary<Placement, PlaceState> st = new Dictionary<Placement, PlaceState>();
            int objSpawned = 0, spawnerSpawned = 0;
            // Each field placement is switched on or off once per zone. ZoneChance ≥ 1 is always
            // on; otherwise a channel-6 roll on (ox, oz, fi) decides. With ZoneChance 0.3 a zone
            // whose roll is 0.25 is active and one at 0.4 is not.
            bool[] fldActive = new bool[fieldP.Count];
            for (int fi = 0; fi < fieldP.Count; fi++)
                fldActive[fi] = fieldP[fi].ZoneChance >= 1f || CCRand(ox, oz, fi, 6) < fieldP[fi].ZoneChance;
            int width = f.width;

            float maxAtriumOnly = 0f;
            // The largest AtriumOnly radius over all three groups sets how far atriums are
            // gathered, so every placement's radius fits inside the collected set.
            foreach (Placement p in headP) if (p.AtriumOnly > maxAtriumOnly) maxAtriumOnly = p.AtriumOnly;
            foreach (Placement p in spawnerP) if (p.AtriumOnly > maxAtriumOnly) maxAtriumOnly = p.AtriumOnly;
            foreach (Placement p in fieldP) if (p.AtriumOnly > maxAtriumOnly) maxAtriumOnly = p.AtriumOnly;
            List<Vector3> nearAtriums = null;
            // maxAtriumOnly holds the largest AtriumOnly radius. When it is 0, nearAtriums stays
            // null.
            if (maxAtriumOnly > 0f)
            {
                // Example: a largest radius of 40 gives reach 136 and reach2 18496, so an atrium
                // 120 m away horizontally is kept and one 140 m away is dropped; height is
                // ignored.
                nearAtriums = new List<Vector3>();
                // Zone-local queries only: carved atriums farther than the largest
                // AtriumOnly radius plus 96m from the zone centre are ignored.
                float reach = maxAtriumOnly + 96f;
                float reach2 = reach * reach;
                foreach (Vector3 a in SnapshotCarvedAtriums())
                {
                    float adx = a.x - zoneCenterPos.x, adz = a.z - zoneCenterPos.z;
                    if (adx * adx + adz * adz <= reach2) nearAtriums.Add(a);
                }
            }
            // Light field: air-only BFS from each column's top crossing,
            // computed once per zone when any placement has a LightRange.
            float maxLightRange = 0f;
            foreach (Placement p in headP) if (p.LightRange > maxLightRange) maxLightRange = p.LightRange;
            foreach (Placement p in fieldP) if (p.LightRange > maxLightRange) maxLightRange = p.LightRange;
            foreach (Placement p in spawnerP) if (p.LightRange > maxLightRange) maxLightRange = p.LightRange;
            // One BFS serves every placement; it runs to the largest LightRange so each placement
            // can compare against its own range.
            LitField litField = maxLightRange > 0f ? ComputeLitField(f, width, S, maxLightRange) : null;
            var ctx = new PlaceContext { states = st, litField = litField, s = S, zone = f, wg = wg, nearAtriums = nearAtriums, width = width, ox = ox, oz = oz, ghost = ghost, spawnedObjects = spawnedObjects };

            // Column sweep: every sign change between consecutive samples of a
            // column is a candidate crossing.
            for (int cx = 0; cx < width; cx++)
                for (int cz = 0; cz < width; cz++)
                {
                    // Columns are stored x-major, so idx = cx * width + cz; the same formula is
                    // used by every helper here.
                    int idx = cx * width + cz;
                    int start = f.colStart[idx];
                    if (start < 0) continue;                 // all-air XZ column
                    int len = f.colLen[idx], off = f.colOff[idx];
                    // Top sign change in the column; columns without one are skipped.
                    int sweepCyAbs = -1;
                    // Scanning upward and overwriting keeps the last sign change found, so
                    // sweepCyAbs ends as the highest crossing in the band.
                    for (int iy = 1; iy < len; iy++)
                        if ((f.band[off + iy - 1] < 0) != (f.band[off + iy] < 0)) sweepCyAbs = start + iy;
                    if (sweepCyAbs < 0) continue;
                    // cyY is the world height of that top crossing; each crossing's depth below it
                    // becomes conf.
                    float cyY = (f.extLo + sweepCyAbs) * S;
                    float p0X = (ox + cx) * S, p0Z = (oz + cz) * S;
                    // crossN numbers crossings from the bottom of the band upward, starting at 1,
                    // and feeds every roll so each crossing gets its own values.
                    int crossN = 0;
                    for (int iy = 1; iy < len; iy++)
                    {
                        bool lowerSolid = f.band[off + iy - 1] < 0, upperSolid = f.band[off + iy] < 0;
                        if (lowerSolid == upperSolid) continue; // need a sign change
                        int cyAbs = start + iy;
                        crossN++;
                        float zy = (f.extLo + cyAbs) * S;
                        // Example with S = 1 and extLo = -10: a top crossing at cyAbs 40 gives cyY
                        // 30, and a lower crossing at cyAbs 25 gives zy 15, so conf = 15 m of
                        // depth below the top surface.
                        float conf = cyY - zy;
                        // Crossings within 1 m of the top one, including the top itself, count as
                        // flat and get conf 0, so depth ramps treat them as the surface.
                        bool flat = conf <= 1f;
                        if (flat) conf = 0f;
                        // Rock below and air above is a floor; the reverse, air below rock, is a
                        // ceiling.
                        bool isFloor = lowerSolid && !upperSolid;
                        // Stable per-(zone,column,crossing) angle — same every regen.
                        float angle = CCRand(ox + cx, oz + cz, crossN, 7) * 360f;
                        {
                            // Object group: at most one object per crossing roll.
                            if (objSpawned < _ccObjectCap && headP.Count > 0 && CCRand(ox + cx, oz + cz, crossN, 1) < _ccObjectProb)
                            {
                                // PickPlacement gets channel 3 for objects and channel 10 for
                                // spawners, keeping their choices independent even at the same
                                // crossing.
                                Placement ho = PickPlacement(headP, isFloor, conf, cx, cz, crossN, 3, ox, oz);
                                // The cap counts only successful placements, so a failed TryPlace
                                // does not use up the zone's object budget.
                                if (ho != null) { if (TryPlace(ref ctx, ho, cx, cz, crossN, isFloor, flat, zy, p0X, p0Z, angle, null)) objSpawned++; }
                            }
                            // Spawner group, capped by _ccSpawnerCap.
                            if (spawnerSpawned < _ccSpawnerCap && spawnerP.Count > 0 && CCRand(ox + cx, oz + cz, crossN, 2) < _ccSpawnerProb)
                            {
                                Placement hs = PickPlacement(spawnerP, isFloor, conf, cx, cz, crossN, 10, ox, oz);
                                if (hs != null) { if (TryPlace(ref ctx, hs, cx, cz, crossN, isFloor, flat, zy, p0X, p0Z, angle, null)) spawnerSpawned++; }
                            }
                            // Field group: each active placement rolls its own
                            // probability, scaled by its ramp; wall-only ones are
                            // handled by the wall group below.
                            for (int fi = 0; fi < fieldP.Count; fi++)
                            {
                                // Field placements are not capped per zone here; density comes
                                // from Prob times the ramp value at this depth.
                                if (!fldActive[fi]) continue;
                                Placement p = fieldP[fi];
                                if (p.WallOnly) continue;
                                float ramp = p.Ramp(conf);
                                if (ramp <= 0f) continue;
                                // Each field placement uses its own channel 20 + fi, so two field
                                // placements at one crossing roll independently; a roll below Prob
                                // * ramp succeeds.
                                if (CCRand(ox + cx, oz + cz, crossN, 20 + fi) >= p.Prob * ramp) continue;
                                TryPlace(ref ctx, p, cx, cz, crossN, isFloor, flat, zy, p0X, p0Z, angle, null);
                            }
                        }
                    }
                }

            // WALL GROUP: placements flagged Wall source their own candidates from
            // sloped exposed voxels, oriented by the gradient of the neighbouring
            // signs.
            List<Placement> wallP = new List<Placement>();
            // Object and field placements with Wall or WallOnly join here; spawners never take
            // wall candidates.
            foreach (Placement p in headP) if (p.Wall || p.WallOnly) wallP.Add(p);
            foreach (Placement p in fieldP) if (p.Wall || p.WallOnly) wallP.Add(p);
            if (wallP.Count > 0)
            {
                // minWallDot is the smallest WallSlopeMin among wall placements, starting from 90,
                // so the candidate filter admits the loosest slope any of them accepts; each
                // placement re-checks its own limit later.
                float minWallDot = 90f;
                int minClump = 0;
                foreach (Placement p in wallP)
                {
                    if (p.WallSlopeMin < minWallDot) minWallDot = p.WallSlopeMin;
                    // minClump takes the largest WallMinClump among wall placements, and that one
                    // size applies to every wall placement's patches.
                    if (p.WallMinClump > minClump) minClump = p.WallMinClump;
                }
                // A surface normal with |y| ≤ cos(WallSlopeMin) is at least that many degrees away
                // from vertical. For example, 60 gives a limit of 0.5, which rejects floors and
                // ceilings flatter than that.
                float maxWallNormalY = Mathf.Cos(minWallDot * Mathf.Deg2Rad);
                // Keyed by the packed column-and-height key, holding each candidate's outward
                // normal.
                Dictionary<long, Vector3> wCand = new Dictionary<long, Vector3>();
                // First stage: exposed voxels whose gradient normal is steep enough.
                for (int px = 0; px < width; px++)
                    for (int pz = 0; pz < width; pz++)
                    {
                        int i = px * width + pz;
                        int s0 = f.colStart[i];
                        if (s0 < 0) continue;
                        int l = f.colLen[i], o = f.colOff[i];
                        for (int ey = 0; ey < l; ey++)
                        {
                            int cyAbs = s0 + ey;
                            // Every band voxel is tested, not only crossings, so a wall face that
                            // spans many heights gives many candidates.
                            bool isSolid = f.band[o + ey] < 0;
                            bool expSlope = false;
                            // This parses as (sign < 0) != isSolid. The voxel is exposed when a
                            // horizontal neighbour inside a band has the opposite sign; neighbours
                            // that return 0 never count.
                            if (WallSign(f, px + 1, pz, cyAbs, width) != 0f && WallSign(f, px + 1, pz, cyAbs, width) < 0f != isSolid) expSlope = true;
                            else if (WallSign(f, px - 1, pz, cyAbs, width) != 0f && WallSign(f, px - 1, pz, cyAbs, width) < 0f != isSolid) expSlope = true;
                            else if (WallSign(f, px, pz + 1, cyAbs, width) != 0f && WallSign(f, px, pz + 1, cyAbs, width) < 0f != isSolid) expSlope = true;
                            else if (WallSign(f, px, pz - 1, cyAbs, width) != 0f && WallSign(f, px, pz - 1, cyAbs, width) < 0f != isSolid) expSlope = true;
                            // Only voxels with a horizontal neighbour of opposite sign continue,
                            // so pure floor or ceiling boundaries that differ only vertically
                            // never qualify.
                            if (!expSlope) continue;
                            // Gradient over the 3x3x3 sign neighbourhood.
                            Vector3 acc = Vector3.zero;
                            // Each neighbour adds its unit direction weighted by +1 for air or -1
                            // for rock, so acc points from rock toward air.
                            int posN = 0, negN = 0;
                            for (int dx = -1; dx <= 1; dx++)
                                for (int dy = -1; dy <= 1; dy++)
                                    for (int dz = -1; dz <= 1; dz++)
                                    {
                                        if (dx == 0 && dy == 0 && dz == 0) continue;
                                        float m = WallSign(f, px + dx, pz + dz, cyAbs + dy, width);
                                        if (m == 0f) continue;
                                        if (m > 0f) posN++; else negN++;
                                        acc += new Vector3(dx, dy, dz).normalized * m;
                                    }
                            // At least three air and three rock neighbours inside bands are
                            // needed, which drops isolated specks and band-edge voxels with too
                            // little data.
                            if (posN < 3 || negN < 3) continue;
                            // A near-zero sum means the neighbourhood is balanced and has no
                            // usable direction.
                            if (acc.sqrMagnitude < 1e-4f) continue;
                            Vector3 nrm = acc.normalized;
                            // Candidates too close to horizontal surfaces, floor or ceiling, are
                            // dropped using the loosest slope limit from above.
                            if (Mathf.Abs(nrm.y) > maxWallNormalY) continue;
                            wCand[ColumnKey(px, pz, cyAbs, ref ctx)] = nrm;
                        }
                    }
                // Second stage: only 6-connected candidate patches of at least
                // minClump voxels are kept.
                if (wCand.Count > 0)
                {
                    // seen guarantees each candidate enters exactly one component, so the flood
                    // fill is linear in the candidate count.
                    HashSet<long> allowed = new HashSet<long>(), seen = new HashSet<long>();
                    List<long> component = new List<long>();
                    Stack<long> frontier = new Stack<long>();
                    foreach (long start in wCand.Keys)
                    {
                        if (!seen.Add(start)) continue;
                        component.Clear();
                        frontier.Clear();
                        // Depth-first fill over 6-connected candidate keys; neighbours that are
                        // not candidates, including out-of-zone coordinates, fail ContainsKey and
                        // are never pushed.
                        frontier.Push(start);
                        while (frontier.Count > 0)
                        {
                            long key = frontier.Pop();
                            component.Add(key);
                            // Keys are unpacked as the column index in the high bits and cyAbs in
                            // the low 20 bits, with the column split back into px and pz using
                            // width.
                            long col = key >> 20;
                            int cyAbs = (int)(key & 0xFFFFF);
                            int px = (int)(col / width), pz = (int)(col % width);
                            foreach (long nk in new long[] { ColumnKey(px + 1, pz, cyAbs, ref ctx), ColumnKey(px - 1, pz, cyAbs, ref ctx),
                                ColumnKey(px, pz + 1, cyAbs, ref ctx), ColumnKey(px, pz - 1, cyAbs, ref ctx), ColumnKey(px, pz, cyAbs + 1, ref ctx), ColumnKey(px, pz, cyAbs - 1, ref ctx) })
                                if (wCand.ContainsKey(nk) && seen.Add(nk)) frontier.Push(nk);
                        }
                        // With minClump 0 or 1 every candidate survives; with 5, a patch of 4
                        // connected wall voxels is discarded whole.
                        if (component.Count >= minClump)
                            foreach (long key in component) allowed.Add(key);
                    }
                    foreach (long key in allowed)
                    {
                        long col = key >> 20;
                        int cyAbs = (int)(key & 0xFFFFF);
                        int px = (int)(col / width), pz = (int)(col % width);
                        Vector3 nrm = wCand[key];
                        float cyY = (f.extLo + cyAbs) * S;
                        // The voxel's own sign decides which neighbours count as the exposed side,
                        // the same test used for exposure above.
                        bool isSolid = WallSign(f, px, pz, cyAbs, width) < 0f;
                        // Shift the attach point half a cell toward the exposed side.
                        float tu = 0f, tv = 0f; int signN = 0;
                        float sxp = WallSign(f, px + 1, pz, cyAbs, width), sxn = WallSign(f, px - 1, pz, cyAbs, width),
                              szp = WallSign(f, px, pz + 1, cyAbs, width), szn = WallSign(f, px, pz - 1, cyAbs, width);
                        if (sxp != 0f && sxp < 0f != isSolid) { tu += 1f; signN++; }
                        if (sxn != 0f && sxn < 0f != isSolid) { tu -= 1f; signN++; }
                        if (szp != 0f && szp < 0f != isSolid) { tv += 1f; signN++; }
                        if (szn != 0f && szn < 0f != isSolid) { tv -= 1f; signN++; }
                        // Opposite-side exposures cancel. Exposure on +x and +z gives tu = tv =
                        // 0.5 after averaging, so the point moves 0.25 * S along both axes.
                        if (signN > 1) { tu /= signN; tv /= signN; }
                        float px0 = (ox + px) * S + tu * 0.5f * S, pz0 = (oz + pz) * S + tv * 0.5f * S;
                        // Wall rolls use cyAbs in place of crossN, so the angle is stable per
                        // voxel.
                        float wangle = CCRand(ox + px, oz + pz, cyAbs, 7) * 360f;
                        foreach (Placement p in wallP)
                        {
                            // Each placement applies its own WallSlopeMin, which may be stricter
                            // than the shared candidate limit.
                            if (Mathf.Abs(nrm.y) > Mathf.Cos(p.WallSlopeMin * Mathf.Deg2Rad)) continue;
                            // Only placements with a probability roll on channel 23; Prob < 0 wall
                            // placements attempt every surviving candidate.
                            if (p.Prob >= 0f && CCRand(ox + px, oz + pz, cyAbs, 23) >= p.Prob) continue;
                            // cyAbs goes in the crossing slot and the gradient normal is passed,
                            // which is the only case where the last argument is non-null.
                            TryPlace(ref ctx, p, px, pz, cyAbs, false, false, cyY, px0, pz0, wangle, nrm);
                        }
                    }
                }
            }

            // Counts are summed from the shared states, so the log lists only placements that
            // spawned at least once in this zone.
            if (st.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                int total = 0;
                foreach (KeyValuePair<Placement, PlaceState> kv in st)
                    if (kv.Value.count > 0) { sb.Append($" {kv.Key.Name}={kv.Value.count}"); total += kv.Value.count; }
                if (total > 0) Log.LogDebug($"[PT-cave] zone ({ox},{oz}):{sb}");
            }
        }

        private static bool TooClose(List<Vector3> pts, Vector3 p, float min)
        {
            // Squared distances avoid a square root; a point exactly min away does not count as
            // too close.
            float m2 = min * min;
            for (int i = 0; i < pts.Count; i++) if ((pts[i] - p).sqrMagnitude < m2) return true;
            return false;
        }

        /// <summary>
        /// Returns true when instantiation and setup finish without throwing, and false after
        /// logging otherwise. The spawned object is added to spawnedObjects only in ghost mode.
        /// </summary>
        private static bool SpawnCave(GameObject prefab, Vector3 pos, Quaternion rot, bool ghost, List<GameObject> spawnedObjects, int overrideCreature = 0, bool inert = false, float scaleMul = 1f, Placement cfg = null)
        {
            // Fresh instantiate, optional scale and bird tuning, then the inert
            // and creature-override markers.
            try
            {
                // Ghost init must bracket Instantiate so the object's network view starts in ghost
                // mode; FinishGhostInit closes it on both the success and failure paths.
                if (ghost) ZNetView.StartGhostInit();
                GameObject go = Object.Instantiate(prefab, pos, rot);
                if (!go.activeSelf) go.SetActive(true);
                // Scale multiplies the prefab's own scale, so 1.5 on a prefab scaled 2 gives 3.
                if (scaleMul != 1f) go.transform.localScale = go.transform.localScale * scaleMul;
                if (cfg != null) ConfigBird(go, cfg);
                if (ghost) { spawnedObjects.Add(go); ZNetView.FinishGhostInit(); }
                // Inert props are marked in their ZDO and stripped of behaviour.
                if (inert)
                {
                    go.GetComponent<ZNetView>()?.GetZDO()?.Set(InertDecorPatch.Key, 1);
                    InertDecorPatch.StripInertComponents(go, ref _inertLiveLogged);
                }
                // Creature override: stamp it in the ZDO and point the spawner at
                // that prefab when it is a Character.
                if (overrideCreature != 0)
                {
                    // The override is a prefab hash stored in the ZDO, and it is applied to the
                    // live spawner only when the hash resolves to a prefab that has a Character.
                    go.GetComponent<ZNetView>()?.GetZDO()?.Set(CreatureSpawnerOverridePatch.Key, overrideCreature);
                    CreatureSpawner cs = go.GetComponent<CreatureSpawner>();
                    GameObject prefabRef = ZNetScene.instance?.GetPrefab(overrideCreature);
                    if (cs != null && prefabRef != null && prefabRef.GetComponent<Character>() != null)
                        cs.m_creaturePrefab = prefabRef;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Log.LogWarning($"[PT-cave] spawn {prefab.name} failed: {ex.Message}");
                if (ghost) ZNetView.FinishGhostInit();
                return false;
            }
        }

        // Applies the placement's bird settings (negative values keep the
        // prefab's own) and, if a model prefab is named, copies its flying and
        // landed models.
        private static void ConfigBird(GameObject go, Placement p)
        {
            // Non-bird objects are left untouched, so any placement can safely pass its config.
            RandomFlyingBird bird = go.GetComponent<RandomFlyingBird>();
            if (bird == null) return;
            if (p.BirdLandChance >= 0f) bird.m_landChance = p.BirdLandChance;
            if (p.BirdLandDuration >= 0f) bird.m_landDuration = p.BirdLandDuration;
            if (p.BirdNoiseMin >= 0f) bird.m_randomNoiseIntervalMin = p.BirdNoiseMin;
            if (p.BirdNoiseMax >= 0f) bird.m_randomNoiseIntervalMax = p.BirdNoiseMax;
            if (p.BirdFlyRange >= 0f) bird.m_flyRange = p.BirdFlyRange;
            if (p.BirdMinAlt >= 0f) bird.m_minAlt = p.BirdMinAlt;
            if (p.BirdMaxAlt >= 0f) bird.m_maxAlt = p.BirdMaxAlt;
            if (!string.IsNullOrEmpty(p.BirdModel))
            {
                GameObject modelPrefab = ZNetScene.instance?.GetPrefab(p.BirdModel);
                RandomFlyingBird donor = modelPrefab != null ? modelPrefab.GetComponent<RandomFlyingBird>() : null;
                if (donor != null)
                {
                    // Only the model references are copied from the donor; the donor's flight
                    // settings are not.
                    bird.m_flyingModel = donor.m_flyingModel;
                    bird.m_landedModel = donor.m_landedModel;
                }
            }
        }

        // Height of the crossing nearest to targetY in a column; fallback when
        // the column is outside the zone, empty or has no crossing.
        private static float NearestCrossingY(ZoneField e, int nix, int niz, int width, float targetY, float S, float fallback)
        {
            if (nix < 0 || nix >= width || niz < 0 || niz >= width) return fallback;
            int ci = nix * width + niz;
            int colStart = e.colStart[ci];
            if (colStart < 0) return fallback;
            int len = e.colLen[ci], off = e.colOff[ci];
            float offY = fallback;
            // Strict < keeps the first, lowest crossing when two lie the same distance from
            // targetY.
            float best = 1e9f;
            for (int iy = 1; iy < len; iy++)
            {
                // As in the main sweep, the crossing height uses the upper sample of each
                // sign-changing pair.
                if ((e.band[off + iy - 1] < 0) == (e.band[off + iy] < 0)) continue;
                float y = (e.extLo + colStart + iy) * S;
                float d = Mathf.Abs(y - targetY);
                if (d < best) { best = d; offY = y; }
            }
            return offY;
        }

        // Floor normal from the slopes of the nearest crossings in the four
        // neighbouring columns.
        private static Vector3 CaveFloorNormal(ZoneField e, int ix, int iz, int width, float cyY, float S)
        {
            float yPx = NearestCrossingY(e, ix + 1, iz, width, cyY, S, cyY);
            float yNx = NearestCrossingY(e, ix - 1, iz, width, cyY, S, cyY);
            float yPz = NearestCrossingY(e, ix, iz + 1, width, cyY, S, cyY);
            float yNz = NearestCrossingY(e, ix, iz - 1, width, cyY, S, cyY);
            // Central difference over two cells. With S = 1, yPx = 11 and yNx = 9, gx = 1, so the
            // normal tilts to (-1, 1, 0) normalised, about 45° away from +x. A missing neighbour
            // falls back to cyY, leaving only a one-sided slope at half weight.
            float gx = (yPx - yNx) / (2f * S);
            float gz = (yPz - yNz) / (2f * S);
            return new Vector3(-gx, 1f, -gz).normalized;
        }

        /// <summary>
        /// Mirror of CaveFloorNormal: same neighbour slopes, but the normal points downward with
        /// the horizontal terms negated, so it faces the air below a ceiling.
        /// </summary>
        private static Vector3 CaveCeilingNormal(ZoneField e, int ix, int iz, int width, float cyY, float S)
        {
            float yPx = NearestCrossingY(e, ix + 1, iz, width, cyY, S, cyY);
            float yNx = NearestCrossingY(e, ix - 1, iz, width, cyY, S, cyY);
            float yPz = NearestCrossingY(e, ix, iz + 1, width, cyY, S, cyY);
            float yNz = NearestCrossingY(e, ix, iz - 1, width, cyY, S, cyY);
            float gx = (yPx - yNx) / (2f * S);
            float gz = (yPz - yNz) / (2f * S);
            return new Vector3(gx, -1f, gz).normalized;
        }

        // Light-reach BFS over air, 6-neighbour, step = S, seeded at every
        // column's top crossing. Cells at or beyond maxRange are not
        // expanded; unreached cells keep float.MaxValue. Result is a
        // column-padded flat [width*width*H] array.
        private static LitField ComputeLitField(ZoneField e, int width, float S, float maxRange)
        {
            // The vertical span covers every non-empty column's band, so all columns share one
            // index range of height H.
            int yLo = int.MaxValue, yHi = int.MinValue;
            for (int ci = 0; ci < width * width; ci++)
            {
                int s0 = e.colStart[ci];
                if (s0 < 0) continue;
                int len = e.colLen[ci];
                if (s0 < yLo) yLo = s0;
                if (s0 + len > yHi) yHi = s0 + len;
            }
            if (yLo > yHi) return null;
            int H = yHi - yLo;
            if (H <= 0) return null;
            int n = width * width * H;
            // Scratch arrays are per-thread and grow on demand.
            float[] dist = _litScratch;
            if (dist == null || dist.Length < n)
            {
                dist = new float[n];
                _litScratch = dist;
            }
            // float.MaxValue marks unvisited cells, which both guards re-enqueueing and signals
            // unreached light.
            for (int i = 0; i < n; i++) dist[i] = float.MaxValue;
            int[] q = _litQueue;
            if (q == null || q.Length < n)
            {
                q = new int[n];
                _litQueue = q;
            }
            // Each cell is enqueued at most once because dist is set before enqueueing, so a queue
            // of n entries can never overflow.
            int qh = 0, qt = 0;
            // Air = no column, above the column's band, or a non-negative band
            // byte; below the band counts as rock.
            bool IsAir(int ix, int iz, int cy)
            {
                int ci = ix * width + iz;
                int colStart = e.colStart[ci];
                // An empty column counts as all air.
                if (colStart < 0) return true;
                int len = e.colLen[ci];
                if (cy < colStart) return false;
                if (cy >= colStart + len) return true;
                return e.band[e.colOff[ci] + (cy - colStart)] >= 0;
            }
            // Seed: the top crossing of every column.
            for (int ix = 0; ix < width; ix++)
                for (int iz = 0; iz < width; iz++)
                {
                    int ci = ix * width + iz;
                    int colStart = e.colStart[ci];
                    if (colStart < 0) continue;
                    int len = e.colLen[ci], off = e.colOff[ci];
                    int topCrossing = -1;
                    for (int iy = 1; iy < len; iy++)
                        if ((e.band[off + iy - 1] < 0) != (e.band[off + iy] < 0))
                            topCrossing = colStart + iy;
                    if (topCrossing < 0) continue;
                    int v = topCrossing - yLo;
                    if (v < 0 || v >= H) continue;
                    // Flat index is column index times H plus the height offset, so the cells of
                    // one column are contiguous.
                    int idx = (ix * width + iz) * H + v;
                    if (dist[idx] == float.MaxValue)
                    {
                        dist[idx] = 0f;
                        q[qt++] = idx;
                    }
                }
            while (qh < qt)
            {
                int idx = q[qh++];
                float d = dist[idx];
                // Cells at or past maxRange keep their distance but do not spread. With S = 1 and
                // maxRange 3, cells at 0, 1 and 2 expand, so the farthest reached cells hold 3.
                if (d >= maxRange) continue;
                // The index is decoded back into column and absolute height, the reverse of how
                // seed and neighbour indices are built.
                int vyRaw = idx % H;
                int cxy = idx / H;
                int cx = cxy / width, cz = cxy % width;
                int yAbs = vyRaw + yLo;
                void Try(int nix, int niz, int ncy)
                {
                    if (nix < 0 || nix >= width || niz < 0 || niz >= width) return;
                    int nv = ncy - yLo;
                    if (nv < 0 || nv >= H) return;
                    if (!IsAir(nix, niz, ncy)) return;
                    int nidx = (nix * width + niz) * H + nv;
                    if (dist[nidx] == float.MaxValue)
                    {
                        // All steps cost S, so the breadth-first order alone gives shortest
                        // air-path distances, rounded to whole cells.
                        dist[nidx] = d + S;
                        q[qt++] = nidx;
                    }
                }
                Try(cx + 1, cz, yAbs);
                Try(cx - 1, cz, yAbs);
                Try(cx, cz + 1, yAbs);
                Try(cx, cz - 1, yAbs);
                Try(cx, cz, yAbs + 1);
                Try(cx, cz, yAbs - 1);
            }
            return new LitField { dist = dist, width = width, yLo = yLo, H = H, s = S };
        }

        // Debug: lit-air markers for every cached zone within radius. Each
        // marker is a short vertical segment, shaded cyan (near a sky opening)
        // to blue (far); the light range is capped at 28m.
        internal static void DrawLightSeeds(Vector3 center, float radius)
        {
            float S = ActiveScale();
            int drawn = 0;
            float r2 = radius * radius;
            foreach (KeyValuePair<string, ZoneField> kv in _sdfCache)
            {
                string[] parts = kv.Key.Split(',');
                // Keys not in "x,z" integer form are skipped.
                if (parts.Length != 2 || !int.TryParse(parts[0], out int zx) || !int.TryParse(parts[1], out int zz)) continue;
                ZoneField f = kv.Value;
                int width = f.width;
                // The box centre is taken from the cache key as the zone's minimum corner plus
                // half the width; zones whose centre lies beyond radius plus one zone width are
                // skipped.
                float zcx = (zx + width * 0.5f) * S, zcz = (zz + width * 0.5f) * S;
                float reach = radius + width * S;
                if ((zcx - center.x) * (zcx - center.x) + (zcz - center.z) * (zcz - center.z) > reach * reach) continue;
                float range = Mathf.Min(radius, 28f);
                // Each zone gets its own BFS. The shared scratch buffer is reused per zone, and
                // this loop finishes reading it before the next call.
                LitField lit = ComputeLitField(f, width, S, range);
                if (lit == null) continue;
                for (int ix = 0; ix < width; ix++)
                    for (int iz = 0; iz < width; iz++)
                    {
                        int ci = ix * width + iz;
                        int colStart = f.colStart[ci];
                        if (colStart < 0) continue;
                        int len = f.colLen[ci], off = f.colOff[ci];
                        int topCrossing = -1;
                        for (int iy = 1; iy < len; iy++)
                            if ((f.band[off + iy - 1] < 0) != (f.band[off + iy] < 0))
                                topCrossing = colStart + iy;
                        if (topCrossing < 0) continue;
                        float wx = (zx + ix) * S, wz = (zz + iz) * S;
                        if ((wx - center.x) * (wx - center.x) + (wz - center.z) * (wz - center.z) > r2) continue;
                        // Markers go every second cell from the band bottom up to just below the
                        // top crossing, so only sub-surface air is drawn.
                        for (int cy = colStart; cy < topCrossing - 1; cy += 2)
                        {
                            float d = lit.DistAt(ix, iz, cy);
                            // Seeds (distance 0) and unreached or out-of-range cells are skipped.
                            // t runs from 0 near the opening to 1 at the range limit and shifts
                            // the colour from cyan toward blue.
                            if (d <= 0.5f || d > range) continue;
                            float t = d / range;
                            float y = (f.extLo + cy) * S;
                            DebugViz.AddToZone(zx, zz, new[] { new Vector3(wx, y, wz), new Vector3(wx, y + 1.4f, wz) },
                                new Color(0.2f + 0.1f * t, 0.9f - 0.6f * t, 1f), 0.3f);
                            drawn++;
                        }
                    }
            }
            Log.LogInfo($"[PT] lightfield: drew {drawn} lit-air markers within {radius:F0}m");
            Console.instance?.Print($"[PT] lightfield: {drawn} lit-air markers (cyan=near a sky opening → blue=far). These are the sub-surface spots light REACHES through air. pt_viz_clear to wipe.");
        }

        // Sign of a voxel: 1 for air, -1 for rock, 0 outside the zone or the
        // column's band.
        private static float WallSign(ZoneField e, int cx, int cz, int cyAbs, int width)
        {
            // Returning 0 rather than a sign lets callers ignore neighbours with no data instead
            // of treating them as rock or air.
            if (cx < 0 || cx >= width || cz < 0 || cz >= width) return 0f;
            int ci = cx * width + cz;
            int colStart = e.colStart[ci];
            if (colStart < 0) return 0f;
            int rel = cyAbs - colStart;
            if (rel < 0 || rel >= e.colLen[ci]) return 0f;
            // The sign test matches IsAir and the column sweep: a zero band value counts as air.
            return e.band[e.colOff[ci] + rel] >= 0 ? 1f : -1f;
        }

        // SDF byte at an absolute y, clamped into the column's band range;
        // NaN outside the zone or for an empty column.
        private static float SdfByte(ZoneField e, int ix, int iz, int cyAbs, int width)
        {
            if (ix < 0 || ix >= width || iz < 0 || iz >= width) return float.NaN;
            int ci = ix * width + iz;
            int colStart = e.colStart[ci];
            if (colStart < 0) return float.NaN;
            int len = e.colLen[ci];
            int off = e.colOff[ci];
            int rel = cyAbs - colStart;
            // Heights outside the band are clamped to its nearest end value, unlike WallSign and
            // IsAir, which treat them as missing or by position.
            if (rel < 0) rel = 0;
            else if (rel >= len) rel = len - 1;
            return e.band[off + rel];
        }
    }
}
