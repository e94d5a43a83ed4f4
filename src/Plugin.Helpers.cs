/*
 * Helper code for the terrain plugin: ref-passed context structs, flood-fill seeding, trilinear
 * sampling of a coarse signed-distance grid, weighted cave object placement, debug map drawing and
 * two per-zone caches of ground data. The enqueue helpers write into the shared static
 * _cb.visitedBuf and _cb.islandQueue and advance scan.qTail, so a caller reads the queue length
 * back from the IslandScan it passed by ref. TryPlace runs a chain of rejection tests, then
 * orients, offsets and spawns one prefab, and records the placement in its PlaceState only after a
 * successful spawn. PickPlacement chooses the candidate that TryPlace is given. The canvas helpers
 * map world x/z to pixels and draw into MapCanvas.px, which NorthUp flips before use as a texture.
 * ZoneGradCache and VanillaHeight memoise per-64 m zone results until their Clear methods run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // State shared by the island flood fill helpers.
        private struct IslandScan
        {
            /// <summary>
            /// The buffer index is x * stX + y * bwZ + z, so bwZ is both the z span and the y
            /// stride. bhZ is the vertical cell count, and qTail is the next free slot in
            /// _cb.islandQueue.
            /// </summary>
            public int bwZ, bhZ, extLo, stX, qTail;
            /// <summary>
            /// Field values per cell: neighbour seeding takes only cells below zero, while
            /// EnqueueOpenCell takes only cells at or above zero.
            /// </summary>
            public float[] buf;
        }

        // Coarse run-SDF grid layout read by the trilinear sampler.
        private struct RunGrid
        {
            /// <summary>
            /// World x and z are divided by s, offset by ox0/oz0 and divided by cvXZ to give
            /// fractional cell coordinates in 0..cw4-1.
            /// </summary>
            public float s;
            public int cw4;
            public WorldGenerator wg;
            /// <summary>
            /// World y maps to a layer as (wy - extLoS2) / yStep, over ch layers.
            /// </summary>
            public float cvXZ, extLoS2, yStep;
            public int ch;
            public float ox0, oz0;
        }

        // Per-zone placement context.
        private struct PlaceContext
        {
            /// <summary>
            /// Holds one PlaceState per Placement, created on first use by GetPlaceState, so caps
            /// and spacing carry across every cell of the zone.
            /// </summary>
            public Dictionary<Placement, PlaceState> states;
            public LitField litField;
            public float s;
            public ZoneField zone;
            public WorldGenerator wg;
            public List<Vector3> nearAtriums;
            /// <summary>
            /// Grid width, used by ColumnKey and by the floor and ceiling normal helpers.
            /// </summary>
            public int width;
            /// <summary>
            /// Zone offsets added to local ix/iz before each CCRand call, so random choices depend
            /// on the global cell rather than the zone-local one.
            /// </summary>
            public int ox, oz;
            public bool ghost;
            public List<GameObject> spawnedObjects;
        }

        // Debug map pixel canvas centred on (cx, cz).
        private struct MapCanvas
        {
            /// <summary>
            /// range is the half-extent in world units around (cx, cz), and step is world units per
            /// pixel. px is res by res and row-major, with row 0 at the largest z.
            /// </summary>
            public float cx, cz, range, step;
            public int res;
            public Color[] px;
            /// <summary>
            /// Side length and output folder used by SaveGrayPng.
            /// </summary>
            public int cw;
            public string dir;
        }

        // Profile sections parsed so far, and their per-mode parameter overlays.
        private struct ConfigParseAccumulator
        {
            public Dictionary<string, TerrainProfile> namedProfiles;
            public Dictionary<string, Dictionary<string, Dictionary<string, float>>> allProfileParamOverrides;
        }

        // Per-bake context.
        private struct BakeCtx
        {
            public Dictionary<Heightmap.Biome, CaveProfile> profs;
        }

        // Fill/blur working set of one zone's field buffer.
        private struct FillWithCavesCtx
        {
            public int bw, bh, extLo, cw4Early;
            public float[] buf, tmp, orig;
        }

        // The blur pass's profile and cell count.
        private struct FillWithCavesLocalBufs
        {
            public CaveProfile blurProf;
            public int pbSz;
        }

        // Flood-queue tail plus the x stride.
        private struct FillWithCavesQueueTail
        {
            public int qTail, stride_x;
        }

        private struct FloodFillQueueTail
        {
            public int qTail;
        }

        /// <summary>
        /// Seeds the flood fill from a neighbour zone's boolean face mask. The mask is read as ny *
        /// nBw + c, and ny is shifted by the difference in extLo so both zones index the same world
        /// layer. For example, our extLo 10 and nExtLo 8 give ny = 2 at dy = 0. When iterateCz is
        /// true our face is the x slice ourCx and c runs along z; otherwise ourCx is used as the z
        /// index and c runs along x. Each cell that is flagged, below zero and unvisited is marked
        /// visited and appended to the queue.
        /// </summary>
        private static void SeedFromNeighborFace(bool[] nFace, int nExtLo, int nBh, int nBw, int ourCx, bool iterateCz, ref IslandScan scan)
        {
            // A neighbour without a face mask contributes no seeds.
            if (nFace == null) return;
            int span = scan.bwZ;
            for (int c = 0; c < span; c++)
            {
                for (int dy = 0; dy < scan.bhZ; dy++)
                {
                    int ny = scan.extLo + dy - nExtLo;
                    // Layers that the neighbour does not cover are skipped.
                    if (ny < 0 || ny >= nBh) continue;
                    int fi = ny * nBw + c;
                    if (fi >= nFace.Length || !nFace[fi]) continue;
                    int idx = iterateCz ? ourCx * scan.stX + dy * scan.bwZ + c : c * scan.stX + dy * scan.bwZ + ourCx;
                    if (scan.buf[idx] < 0f && !_cb.visitedBuf[idx])
                    {
                        _cb.visitedBuf[idx] = true;
                        _cb.islandQueue[scan.qTail++] = idx;
                    }
                }
            }
        }

        /// <summary>
        /// Marks a cell visited at the moment it is queued, so a cell enters the queue at most once
        /// however many neighbours reach it. Only cells whose value is zero or more are taken.
        /// </summary>
        private static void EnqueueOpenCell(int idx, ref IslandScan scan)
        {
            if (!_cb.visitedBuf[idx] && scan.buf[idx] >= 0f)
            {
                _cb.visitedBuf[idx] = true;
                _cb.islandQueue[scan.qTail++] = idx;
            }
        }

        /// <summary>
        /// Trilinear sample of the coarse run grid at a world point. The point is converted to
        /// fractional cell coordinates the same way InsideRunGrid does, interpolated along y first,
        /// then z, then x. For example, fx = 3.4 gives x0 = 3, x1 = 4 and tx = 0.4.
        /// </summary>
        private static float SampleRunSdf(float wx, float wy, float wz, ref RunGrid g)
        {
            float fx = (wx / g.s - g.ox0) / g.cvXZ;
            float fz = (wz / g.s - g.oz0) / g.cvXZ;
            float fy = (wy - g.extLoS2) / g.yStep;
            // Clamping to size - 1.001 keeps the floored index at or below size - 2, so the +1
            // neighbour stays inside the grid. Points outside the grid take the value of the
            // nearest boundary cells.
            fx = Mathf.Clamp(fx, 0f, g.cw4 - 1.001f);
            fz = Mathf.Clamp(fz, 0f, g.cw4 - 1.001f);
            fy = Mathf.Clamp(fy, 0f, g.ch - 1.001f);
            int x0 = (int)fx, z0 = (int)fz, y0 = (int)fy;
            float tx = fx - x0, tz = fz - z0, ty = fy - y0;
            int x1 = x0 + 1, z1 = z0 + 1, y1 = y0 + 1;
            float c00 = RunSdfAt(x0, z0, y0, ref g) + (RunSdfAt(x0, z0, y1, ref g) - RunSdfAt(x0, z0, y0, ref g)) * ty;
            float c01 = RunSdfAt(x0, z1, y0, ref g) + (RunSdfAt(x0, z1, y1, ref g) - RunSdfAt(x0, z1, y0, ref g)) * ty;
            float c10 = RunSdfAt(x1, z0, y0, ref g) + (RunSdfAt(x1, z0, y1, ref g) - RunSdfAt(x1, z0, y0, ref g)) * ty;
            float c11 = RunSdfAt(x1, z1, y0, ref g) + (RunSdfAt(x1, z1, y1, ref g) - RunSdfAt(x1, z1, y0, ref g)) * ty;
            float c0 = c00 + (c01 - c00) * tz;
            float c1 = c10 + (c11 - c10) * tz;
            return c0 + (c1 - c0) * tx;
        }

        /// <summary>
        /// Layout is x-major, then z, with y contiguous. With cw4 = 4 and ch = 10, cell (1, 2, 3)
        /// is index (4 + 2) * 10 + 3 = 63.
        /// </summary>
        private static float RunSdfAt(int x, int z, int y, ref RunGrid g)
        {
            return _runSDF[(x * g.cw4 + z) * g.ch + y];
        }

        /// <summary>
        /// Takes the fractional part of a scaled sine of a weighted sum of the three integers. The
        /// result lies in [0, 1) and repeats exactly for the same inputs.
        /// </summary>
        internal static float HashNoise01(int a, int b, int c2)
        {
            float num = Mathf.Sin(a * 127.1f + b * 311.7f + c2 * 74.7f) * 43758.547f;
            return num - Mathf.Floor(num);
        }

        /// <summary>
        /// Ignores the grid layout and only uses the generator it carries.
        /// </summary>
        private static float SurfaceHeightAt(float wx, float wz, ref RunGrid g)
        {
            return ComposedSurfaceHeight(wx, wz, g.wg);
        }

        /// <summary>
        /// True when the point maps inside the range that SampleRunSdf uses without clamping, so
        /// callers can tell real samples from boundary-extended ones.
        /// </summary>
        private static bool InsideRunGrid(float wx, float wy, float wz, ref RunGrid g)
        {
            float fx = (wx / g.s - g.ox0) / g.cvXZ;
            float fz = (wz / g.s - g.oz0) / g.cvXZ;
            float fy = (wy - g.extLoS2) / g.yStep;
            return fx >= 0f && fx <= g.cw4 - 1.001f && fz >= 0f && fz <= g.cw4 - 1.001f && fy >= 0f && fy <= g.ch - 1.001f;
        }

        /// <summary>
        /// Returns the largest value at idx in map mapIndex across every biome in _biomeParams,
        /// never less than fallback. Biomes with a missing map or a short array are skipped. With
        /// fallback 0 and biome values 2 and 5 the result is 5; if all values are below fallback,
        /// fallback is returned.
        /// </summary>
        private static float MaxBiomeParam(int idx, float fallback, int mapIndex)
        {
            float best = fallback;
            foreach (KeyValuePair<Heightmap.Biome, float[][]> kv in _biomeParams)
            {
                float[][] maps = kv.Value;
                if (maps != null && mapIndex < maps.Length && maps[mapIndex] != null && idx < maps[mapIndex].Length && maps[mapIndex][idx] > best)
                    best = maps[mapIndex][idx];
            }
            return best;
        }

        /// <summary>
        /// Mixes slot into hash with integer multiply and xor-shift steps, using wrap-around
        /// arithmetic. It then divides the unsigned 32-bit result by 2^32 as a float, giving a
        /// value in [0, 1].
        /// </summary>
        private static float RandFromHash(int slot, uint hash)
        {
            int h = (int)hash + slot * -1640531535;
            h = (h ^ (int)((uint)h >> 15)) * -2048144777;
            return (uint)(h ^ (int)((uint)h >> 13)) / 4.2949673e+09f;
        }

        /// <summary>
        /// Offsets each coordinate by 100000 and packs the three in base 200003. Keys are therefore
        /// distinct while each coordinate lies in -100000..100002.
        /// </summary>
        internal static long VoxelKey(int bx, int by, int bz)
        {
            return ((bx + 100000) * 200003L + (by + 100000)) * 200003L + (bz + 100000);
        }

        /// <summary>
        /// Creates and stores an empty state the first time a placement is seen in this context.
        /// </summary>
        private static PlaceState GetPlaceState(Placement p, ref PlaceContext ctx)
        {
            PlaceState state;
            if (!ctx.states.TryGetValue(p, out state))
            {
                state = new PlaceState();
                ctx.states[p] = state;
            }
            return state;
        }

        /// <summary>
        /// Tries to place one instance of p at a cell. Tests run in this order: surface and height,
        /// noise cluster, light, biome, depth below the vanilla ground, atrium, cap, floor rule,
        /// spacing, floor slope and cover. Any failure returns false without spawning. The rotation
        /// then follows the first matching mode, and embed, tilt and lift adjust the spawn
        /// position. The recorded point is pos, which includes any face-normal snap and jitter but
        /// excludes embed and lift.
        /// </summary>
        private static bool TryPlace(ref PlaceContext ctx, Placement p, int ix, int iz, int ci, bool isFloor, bool isSurface, float cyY, float worldX, float worldZ, float yaw, Vector3? wallNormal = null)
        {
            if (isSurface && !p.Surface) return false;
            if (p.Hang && (isFloor || isSurface)) return false;
            if (cyY < p.MinY || cyY > p.MaxY) return false;
            // Rejects cells where cluster noise at the scaled world position is below
            // ClusterThresh. The test is skipped when no noise pool exists.
            if (p.ClusterFreq > 0f && _noisePool != null && _noisePool[1].GetNoise(worldX * p.ClusterFreq, 0f, worldZ * p.ClusterFreq) < p.ClusterThresh)
                return false;
            if (p.LightRange > 0f && ctx.litField != null)
            {
                // Converts the world height to a zone-local layer: round(cyY / s) - extLo. For
                // example, cyY 40 with s 2 and extLo 15 gives layer 5.
                int cy = Mathf.RoundToInt(cyY / ctx.s) - ctx.zone.extLo;
                if (!ctx.litField.Lit(ix, iz, cy, p.LightRange)) return false;
            }
            if (p.BiomePure > 0f && ctx.wg.GetBiomeArea(new Vector3(worldX, 0f, worldZ)) == Heightmap.BiomeArea.Edge)
                return false;
            // The placement must sit at least MinAboveVanilla metres above GroundHeight at the
            // same x/z.
            if (p.MinAboveVanilla > 0f && cyY - GroundHeight(worldX, worldZ, ctx.wg) < p.MinAboveVanilla)
                return false;
            if (p.AtriumOnly > 0f)
            {
                if (ctx.nearAtriums == null || ctx.nearAtriums.Count == 0) return false;
                // Compares squared distances to the AtriumOnly radius so no square root is needed.
                float r2 = p.AtriumOnly * p.AtriumOnly;
                bool near = false;
                foreach (Vector3 atrium in ctx.nearAtriums)
                {
                    float dx = atrium.x - worldX;
                    float dy = atrium.y - cyY;
                    float dz = atrium.z - worldZ;
                    if (dx * dx + dy * dy + dz * dz <= r2)
                    {
                        near = true;
                        break;
                    }
                }
                if (!near) return false;
            }

            // A negative Cap means unlimited.
            int cap = p.Cap < 0 ? int.MaxValue : p.Cap;
            PlaceState state = GetPlaceState(p, ref ctx);
            if (state.count >= cap) return false;
            if (p.FloorOnly && !isFloor) return false;

            // A negative Spacing falls back to the global default for spawners or for objects.
            float spacing = p.Spacing < 0f ? (p.Kind == PlacementKind.Spawner ? _ccSpawnerSpacing : _ccObjectSpacing) : p.Spacing;
            Vector3 pos = new Vector3(worldX, cyY, worldZ);
            if (TooClose(state.pts, pos, spacing)) return false;
            // Floor-only objects are rejected where the floor normal's y component is below
            // MinNormalY, that is on steep slopes.
            if (p.Kind == PlacementKind.Object && p.FloorOnly && CaveFloorNormal(ctx.zone, ix, iz, ctx.width, cyY, ctx.s).y < p.MinNormalY)
                return false;

            // Cover test: samples the surface height at the point and at four points Cover metres
            // away on the x and z axes. Clearance is the smallest surface height minus cyY among
            // the samples that hit. The placement fails if nothing hits or the clearance is below
            // Cover. For example, Cover 10 at cyY -20 with surfaces at 5 and 3 gives clearance 23,
            // which passes.
            if (p.Cover > 0f)
            {
                float cover = p.Cover;
                float clearance = float.PositiveInfinity;
                float[] offX = new float[] { 0f, cover, -cover, 0f, 0f };
                float[] offZ = new float[] { 0f, 0f, 0f, cover, -cover };
                int hits = 0;
                for (int k = 0; k < 5; k++)
                {
                    float sy;
                    if (TrySampleSurfaceY(worldX + offX[k], worldZ + offZ[k], out sy))
                    {
                        hits++;
                        float depth = sy - cyY;
                        if (depth < clearance) clearance = depth;
                    }
                }
                if (hits == 0 || clearance < cover) return false;
                // Only the first 60 cover placements are logged.
                if (_ccLogged < 60)
                {
                    _ccLogged++;
                    Log.LogDebug(string.Format("[PT-cover] {0} placed depth-clearance={1:F1}m (cover={2:F0}, hits={3}) at ({4:F0},{5:F0},{6:F0})",
                        p.Name, clearance, cover, hits, worldX, cyY, worldZ));
                }
            }

            Vector3 spawnPos = pos;
            // Surface cells face straight up; other cells use the cave floor normal or the ceiling
            // normal.
            Vector3 surfNormal = isSurface ? Vector3.up
                : isFloor ? CaveFloorNormal(ctx.zone, ix, iz, ctx.width, cyY, ctx.s)
                : CaveCeilingNormal(ctx.zone, ix, iz, ctx.width, cyY, ctx.s);
            Quaternion baseRot = Quaternion.Euler(p.RotX, p.RotY, p.RotZ);
            Vector3 embedAxis = Vector3.up;
            Quaternion rot;

            // Rotation modes are checked in priority order: unaligned, facing the normal, hanging,
            // floor-aligned object, then plain yaw.
            if (p.NoAlign || p.Kind == PlacementKind.Spawner || p.Upright)
            {
                rot = Quaternion.Euler(0f, yaw, 0f) * baseRot;
            }
            else if (p.FaceNormal)
            {
                Vector3 n;
                if (wallNormal.HasValue)
                {
                    n = wallNormal.Value;
                }
                else
                {
                    // Without a given wall normal, the normal and a snap offset come from the
                    // field gradient. Low confidence or an offset over 1.2 cells rejects the spot.
                    // Otherwise the position moves by offset * s along -n onto the surface.
                    int cy = Mathf.RoundToInt(cyY / ctx.s) - ctx.zone.extLo;
                    float offset, confidence;
                    n = GradientNormalSnap(ctx.zone, ix, iz, cy, ctx.width, out offset, out confidence);
                    if (confidence < 1f || Mathf.Abs(offset) > 1.2f) return false;
                    pos -= n * (offset * ctx.s);
                    spawnPos = pos;
                }
                // The reference axis must not be nearly parallel to n. up is that axis with its
                // component along n removed, which keeps LookRotation well defined.
                Vector3 refAxis = Mathf.Abs(n.y) > 0.9f ? Vector3.forward : Vector3.up;
                Vector3 up = (refAxis - Vector3.Dot(refAxis, n) * n).normalized;
                // Forward points into the wall (-n), so the prefab's forward axis faces the
                // surface.
                rot = Quaternion.LookRotation(-n, up) * baseRot;
                embedAxis = n;
                if (p.JitterYaw > 0f)
                    rot = Quaternion.AngleAxis((CCRand(ctx.ox + ix, ctx.oz + iz, ci, 61) - 0.5f) * 2f * p.JitterYaw, n) * rot;
                if (p.JitterPos > 0f)
                {
                    // Position jitter stays in the wall plane, spanned by up and side, so the
                    // offset does not move the object off the surface.
                    Vector3 side = Vector3.Cross(n, up);
                    pos += up * ((CCRand(ctx.ox + ix, ctx.oz + iz, ci, 67) - 0.5f) * 2f * p.JitterPos)
                         + side * ((CCRand(ctx.ox + ix, ctx.oz + iz, ci, 71) - 0.5f) * 2f * p.JitterPos);
                    spawnPos = pos;
                }
            }
            else if (p.Hang)
            {
                rot = Quaternion.FromToRotation(Vector3.up, surfNormal) * Quaternion.Euler(0f, yaw, 0f) * baseRot;
                embedAxis = surfNormal;
            }
            else if (isFloor && p.Kind == PlacementKind.Object)
            {
                rot = Quaternion.FromToRotation(Vector3.up, surfNormal) * Quaternion.Euler(0f, yaw, 0f) * baseRot;
                embedAxis = surfNormal;
            }
            else
            {
                rot = Quaternion.Euler(0f, yaw, 0f) * baseRot;
            }

            // Embed sinks the spawn point along the surface normal, or along world up in the
            // plain-yaw modes.
            if (p.Embed > 0f) spawnPos -= embedAxis * p.Embed;
            if (p.RandTilt > 0f)
            {
                // A tilt of up to RandTilt degrees about a random horizontal axis, applied after
                // every other rotation.
                float tilt = CCRand(ctx.ox + ix, ctx.oz + iz, ci, 31) * p.RandTilt;
                float dir = CCRand(ctx.ox + ix, ctx.oz + iz, ci, 37) * 6.2831855f;
                rot = Quaternion.AngleAxis(tilt, new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir))) * rot;
            }
            // Lift raises floor placements and lowers all others.
            if (p.Lift != 0f) spawnPos += (isFloor ? Vector3.up : Vector3.down) * p.Lift;

            // CCRand scaled by the candidate count picks a prefab, and Math.Min keeps a value of
            // exactly 1 inside the array. For example, 3 candidates and a roll of 0.5 give index
            // 1.
            GameObject prefab = p.Resolved.Length == 1
                ? p.Resolved[0]
                : p.Resolved[Math.Min(p.Resolved.Length - 1, (int)(CCRand(ctx.ox + ix, ctx.oz + iz, ci, 43) * p.Resolved.Length))];
            // Scale lies between 1 - JitterScale and 1 + JitterScale.
            float scale = p.JitterScale > 0f ? 1f + (CCRand(ctx.ox + ix, ctx.oz + iz, ci, 73) - 0.5f) * 2f * p.JitterScale : 1f;
            if (!SpawnCave(prefab, spawnPos, rot, ctx.ghost, ctx.spawnedObjects, p.CreatureHash, p.Inert, scale, p))
                return false;
            // The count and spacing point are recorded only after SpawnCave reports success.
            state.count++;
            state.pts.Add(pos);
            return true;
        }

        /// <summary>
        /// Weighted roulette over the pool. The weight of each entry is Weight times its depth
        /// ramp, and entries with a zero ramp or a floor-only rule on a non-floor cell are
        /// excluded. The second pass repeats the same filter so the running sum matches the total.
        /// For example, weights 2 (ramp 1) and 1 (ramp 0.5) give a total of 2.5, and a pick of 2.2
        /// selects the second entry. Returns null when nothing is eligible.
        /// </summary>
        private static Placement PickPlacement(ref PlaceContext ctx, List<Placement> pool, bool isFloor, float depth, int ix, int iz, int ci, int salt)
        {
            float total = 0f;
            for (int k = 0; k < pool.Count; k++)
            {
                Placement p = pool[k];
                if (p.FloorOnly && !isFloor) continue;
                float ramp = p.Ramp(depth);
                if (ramp <= 0f) continue;
                total += p.Weight * ramp;
            }
            if (total <= 0f) return null;

            float pick = CCRand(ctx.ox + ix, ctx.oz + iz, ci, salt) * total;
            float acc = 0f;
            for (int k = 0; k < pool.Count; k++)
            {
                Placement p = pool[k];
                if (p.FloorOnly && !isFloor) continue;
                float ramp = p.Ramp(depth);
                if (ramp <= 0f) continue;
                acc += p.Weight * ramp;
                if (pick < acc) return p;
            }
            return null;
        }

        private static long ColumnKey(int cx, int cz, int cy, ref PlaceContext ctx)
        {
            // Column index cx * width + cz goes in the bits above 20 and cy in the low bits, so
            // keys stay distinct while cy is between 0 and 2^20 - 1.
            return (long)(cx * ctx.width + cz) << 20 | (uint)cy;
        }

        private static Placement MakeObjectPlacement(string name, string[] cands, float weight, float embed, bool floorOnly, float depthMin, float depthFull, float spacing, IEnumerable<Heightmap.Biome> biomes)
        {
            // Fields not set here keep their Placement defaults.
            return new Placement
            {
                Name = name,
                Kind = PlacementKind.Object,
                Biomes = new HashSet<Heightmap.Biome>(biomes),
                PrefabCands = cands,
                Weight = weight,
                Embed = embed,
                FloorOnly = floorOnly,
                DepthMin = depthMin,
                DepthFull = depthFull,
                Spacing = spacing
            };
        }

        private static Placement MakeSpawnerPlacement(string name, string[] cands, string creature, float weight, int cap, IEnumerable<Heightmap.Biome> biomes = null)
        {
            // Spawners default to the Mountain biome, are always floor-only and reach full depth
            // weight at 60.
            return new Placement
            {
                Name = name,
                Kind = PlacementKind.Spawner,
                Biomes = new HashSet<Heightmap.Biome>(biomes ?? new[] { Heightmap.Biome.Mountain }),
                PrefabCands = cands,
                CreatureOverride = creature,
                Weight = weight,
                Cap = cap,
                FloorOnly = true,
                DepthFull = 60f
            };
        }

        private static int PixelX(float wx, ref MapCanvas m)
        {
            // The left edge, cx - range, maps to column 0. With cx 0, range 100 and step 2, wx -50
            // maps to column 25.
            return Mathf.RoundToInt((wx - (m.cx - m.range)) / m.step);
        }

        private static int PixelY(float wz, ref MapCanvas m)
        {
            // Rows count downward from the top edge cz + range, so larger z gives smaller rows.
            return Mathf.RoundToInt((m.cz + m.range - wz) / m.step);
        }

        // The canvas keeps row 0 at the top (maximum z); a texture's row 0 is its bottom row.
        private static Color[] NorthUp(ref MapCanvas m)
        {
            // Writes into a new array and leaves m.px as it is, which assumes px holds res * res
            // pixels.
            var rows = new Color[m.px.Length];
            for (int r = 0; r < m.res; r++)
                Array.Copy(m.px, r * m.res, rows, (m.res - 1 - r) * m.res, m.res);
            return rows;
        }

        private static void FillDisc(int x, int y, float rad, Color c, ref MapCanvas m)
        {
            // Paints every pixel within rad of the centre and silently clips at the canvas edges.
            int r = Mathf.CeilToInt(rad);
            for (int dy = -r; dy <= r; dy++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    if (dx * dx + dy * dy > rad * rad) continue;
                    int px = x + dx, py = y + dy;
                    if (px >= 0 && py >= 0 && px < m.res && py < m.res)
                        m.px[py * m.res + px] = c;
                }
            }
        }

        private static void DrawThickLine(float x0, float y0, float x1, float y1, float th, Color c, ref MapCanvas m)
        {
            // The step count is roughly the length in pixels plus one, so consecutive discs are at
            // most about a pixel apart and the line has no gaps. th is the disc radius.
            int steps = (int)Mathf.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) + 1;
            for (int k = 0; k <= steps; k++)
            {
                float t = k / (float)steps;
                FillDisc((int)(x0 + (x1 - x0) * t), (int)(y0 + (y1 - y0) * t), th, c, ref m);
            }
        }

        private static void DrawLine(float x0, float y0, float x1, float y1, Color c, ref MapCanvas m)
        {
            int steps = (int)Mathf.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) + 1;
            for (int k = 0; k <= steps; k++)
            {
                float t = k / (float)steps;
                int px = (int)(x0 + (x1 - x0) * t);
                int py = (int)(y0 + (y1 - y0) * t);
                if (px >= 0 && py >= 0 && px < m.res && py < m.res)
                    m.px[py * m.res + px] = c;
            }
        }

        /// <summary>
        /// Paints pixels whose squared distance lies between (rad - 1.3)^2 and rad^2, giving an
        /// outline about 1.3 pixels thick.
        /// </summary>
        private static void DrawRing(int x, int y, float rad, Color c, ref MapCanvas m)
        {
            int r = Mathf.CeilToInt(rad);
            float inner = (rad - 1.3f) * (rad - 1.3f);
            float outer = rad * rad;
            for (int dy = -r; dy <= r; dy++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    int d2 = dx * dx + dy * dy;
                    if (d2 < inner || d2 > outer) continue;
                    int px = x + dx, py = y + dy;
                    if (px >= 0 && py >= 0 && px < m.res && py < m.res)
                        m.px[py * m.res + px] = c;
                }
            }
        }

        private static void MarkPoint(float wx, float wz, Color c, ref MapCanvas m)
        {
            // Marks a world point with a filled disc of radius 4 pixels.
            FillDisc(PixelX(wx, ref m), PixelY(wz, ref m), 4f, c, ref m);
        }

        /// <summary>
        /// Writes a cw by cw grayscale PNG into st.dir, stretching data from its minimum (black) to
        /// its maximum (white). data is read as x * cw + y, with y used as the texture row counted
        /// from the bottom.
        /// </summary>
        private static void SaveGrayPng(float[] data, string name, ref MapCanvas st)
        {
            int cw = st.cw;
            string dir = st.dir;
            float min = float.MaxValue;
            float max = float.MinValue;
            foreach (float v in data)
            {
                if (v < min) min = v;
                if (v > max) max = v;
            }
            // The range is floored at 0.001, so constant data comes out all black instead of
            // dividing by zero.
            float range = Mathf.Max(max - min, 0.001f);
            Texture2D tex = new Texture2D(cw, cw, TextureFormat.RGB24, false);
            for (int x = 0; x < cw; x++)
            {
                for (int y = 0; y < cw; y++)
                {
                    float g = (data[x * cw + y] - min) / range;
                    tex.SetPixel(x, y, new Color(g, g, g));
                }
            }
            tex.Apply();
            File.WriteAllBytes(Path.Combine(dir, name), ImageConversion.EncodeToPNG(tex));
            // Destroys the temporary texture once the bytes are written.
            UnityEngine.Object.Destroy(tex);
        }

        /// <summary>Per-zone blurred ground gradient (direction x, direction z, magnitude),
        /// smoothly blended between neighbouring zone centres.</summary>
        internal static class ZoneGradCache
        {
            private const float ZoneSize = 64f;
            private static readonly Dictionary<(int, int), (float, float, float)> _cache = new Dictionary<(int, int), (float, float, float)>();
            private static readonly object _lock = new object();

            public static void Clear()
            {
                lock (_lock)
                {
                    _cache.Clear();
                }
            }

            /// <summary>
            /// Samples GroundHeight around the zone centre at distance r (at least 32) in eight
            /// directions. The x and z slopes are weighted differences with the axis samples
            /// counted twice, divided by 4r. For a plane rising 1 m per metre in x, east - west =
            /// 2r and each diagonal pair differs by 2r, so gx = (2r + 0.5 * 4r) / 4r = 1. The
            /// returned direction is divided by mag + 0.001, so a flat zone gives a near-zero
            /// direction rather than a division by zero.
            /// </summary>
            private static (float, float, float) Compute(WorldGenerator wg, int zx, int zz, float blurRadius)
            {
                float cx = (zx + 0.5f) * ZoneSize;
                float cz = (zz + 0.5f) * ZoneSize;
                float r = Mathf.Max(blurRadius, 32f);
                float east = Plugin.GroundHeight(cx + r, cz, wg);
                float west = Plugin.GroundHeight(cx - r, cz, wg);
                float north = Plugin.GroundHeight(cx, cz + r, wg);
                float south = Plugin.GroundHeight(cx, cz - r, wg);
                float ne = Plugin.GroundHeight(cx + r, cz + r, wg);
                float sw = Plugin.GroundHeight(cx - r, cz - r, wg);
                float se = Plugin.GroundHeight(cx + r, cz - r, wg);
                float nw = Plugin.GroundHeight(cx - r, cz + r, wg);
                float gx = (east - west + 0.5f * (ne - nw + (se - sw))) / (4f * r);
                float gz = (north - south + 0.5f * (ne - se + (nw - sw))) / (4f * r);
                float mag = Mathf.Sqrt(gx * gx + gz * gz);
                float inv = 1f / (mag + 0.001f);
                return (gx * inv, gz * inv, mag);
            }

            /// <summary>
            /// The lock is released while Compute runs, so two threads may compute the same zone;
            /// the later store replaces the earlier one. blurRadius is not part of the key, so the
            /// first radius used for a zone stays cached until Clear.
            /// </summary>
            private static (float, float, float) Get(WorldGenerator wg, int zx, int zz, float blurRadius)
            {
                (float, float, float) cached;
                lock (_lock)
                {
                    if (_cache.TryGetValue((zx, zz), out cached)) return cached;
                }
                (float, float, float) value = Compute(wg, zx, zz, blurRadius);
                lock (_lock)
                {
                    _cache[(zx, zz)] = value;
                    return value;
                }
            }

            public static (float dirx, float dirz, float mag) Sample(WorldGenerator wg, float wx, float wz, float blurRadius)
            {
                // Subtracting 0.5 puts zone centres on whole numbers. For example, wx = 96 gives
                // fx = 1.0, zx = 1 and tx = 0, which is exactly zone 1's centre.
                float fx = wx / ZoneSize - 0.5f;
                float fz = wz / ZoneSize - 0.5f;
                int zx = Mathf.FloorToInt(fx);
                int zz = Mathf.FloorToInt(fz);
                // SmoothStep flattens the blend weights near each centre, so values change
                // gradually across zone borders.
                float tx = Mathf.SmoothStep(0f, 1f, fx - zx);
                float tz = Mathf.SmoothStep(0f, 1f, fz - zz);
                var g00 = Get(wg, zx, zz, blurRadius);
                var g10 = Get(wg, zx + 1, zz, blurRadius);
                var g01 = Get(wg, zx, zz + 1, blurRadius);
                var g11 = Get(wg, zx + 1, zz + 1, blurRadius);
                float w00 = (1f - tx) * (1f - tz);
                float w10 = tx * (1f - tz);
                float w01 = (1f - tx) * tz;
                float w11 = tx * tz;
                float dx = g00.Item1 * w00 + g10.Item1 * w10 + g01.Item1 * w01 + g11.Item1 * w11;
                float dz = g00.Item2 * w00 + g10.Item2 * w10 + g01.Item2 * w01 + g11.Item2 * w11;
                float mag = g00.Item3 * w00 + g10.Item3 * w10 + g01.Item3 * w01 + g11.Item3 * w11;
                float len = Mathf.Sqrt(dx * dx + dz * dz);
                // The blended direction is renormalised unless it is shorter than 0.001.
                if (len > 0.001f)
                {
                    dx /= len;
                    dz /= len;
                }
                return (dx, dz, mag);
            }
        }

        /// <summary>Vanilla base heights per 64 m zone, built through the game's own
        /// heightmap builder and bilinearly sampled; falls back to WorldGenerator.GetHeight.</summary>
        internal static class VanillaHeight
        {
            /// <summary>
            /// 64 cells per side, hence 65 height samples per side.
            /// </summary>
            private const int Wv = 64;
            private const int Num = 65;
            private const float ZoneSize = 64f;
            private const float ZoneHalf = 32f;
            private static MethodInfo _build;
            private static object _builder;
            /// <summary>
            /// _init is set before the attempt, so a failed lookup is not retried and every later
            /// call falls back to GetHeight.
            /// </summary>
            private static bool _init;
            private static bool _ok;
            private static readonly ConcurrentDictionary<(int, int), float[]> _cache = new ConcurrentDictionary<(int, int), float[]>();

            public static void Clear()
            {
                _cache.Clear();
            }

            private static void Init()
            {
                if (_init) return;
                _init = true;
                try
                {
                    _builder = HeightmapBuilder.instance;
                    // Build is a non-public instance method and is reached through reflection.
                    _build = typeof(HeightmapBuilder).GetMethod("Build", BindingFlags.Instance | BindingFlags.NonPublic);
                    _ok = _builder != null && _build != null;
                    if (!_ok)
                        Plugin.Log.LogWarning("[ProceduralTerrain] VanillaHeight: reflection unavailable, using GetHeight fallback");
                }
                catch (Exception ex)
                {
                    _ok = false;
                    Plugin.Log.LogWarning("[ProceduralTerrain] VanillaHeight init failed: " + ex.Message);
                }
            }

            private static float[] BuildZone((int, int) zone, WorldGenerator wg)
            {
                try
                {
                    var data = new HeightmapBuilder.HMBuildData(new Vector3(zone.Item1 * ZoneSize, 0f, zone.Item2 * ZoneSize), Wv, 1f, false, wg);
                    _build.Invoke(_builder, new object[] { data });
                    List<float> heights = data.m_baseHeights;
                    // Returns null when fewer than 65 * 65 heights come back, and Sample then
                    // falls back to GetHeight.
                    return heights != null && heights.Count >= Num * Num ? heights.ToArray() : null;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[ProceduralTerrain] VanillaHeight build failed: " + ex.Message);
                    return null;
                }
            }

            public static float Sample(float wx, float wz, WorldGenerator wg)
            {
                Init();
                if (!_ok) return wg.GetHeight(wx, wz);
                // Zone zx covers world x from zx * 64 - 32 to zx * 64 + 32. For example, wx = 100
                // gives (100 + 32) / 64 = 2.06, so zx = 2, originX = 96 and lx = 4.
                int zx = Mathf.FloorToInt((wx + ZoneHalf) / ZoneSize);
                int zz = Mathf.FloorToInt((wz + ZoneHalf) / ZoneSize);
                // A null result is cached as well, so that zone keeps using the fallback until
                // Clear.
                float[] heights = _cache.GetOrAdd((zx, zz), key => BuildZone(key, wg));
                if (heights == null) return wg.GetHeight(wx, wz);
                float originX = zx * ZoneSize - ZoneHalf;
                float originZ = zz * ZoneSize - ZoneHalf;
                // Clamping lx to 64 and ix to 63 keeps ix + 1 within the 65 samples of a row. Rows
                // are z (iz * Num + ix).
                float lx = Mathf.Clamp(wx - originX, 0f, ZoneSize);
                float lz = Mathf.Clamp(wz - originZ, 0f, ZoneSize);
                int ix = Mathf.Min((int)lx, Wv - 1);
                int iz = Mathf.Min((int)lz, Wv - 1);
                float tx = lx - ix;
                float tz = lz - iz;
                float h00 = heights[iz * Num + ix];
                float h10 = heights[iz * Num + ix + 1];
                float h01 = heights[(iz + 1) * Num + ix];
                float h11 = heights[(iz + 1) * Num + ix + 1];
                float h0 = h00 + (h10 - h00) * tx;
                float h1 = h01 + (h11 - h01) * tx;
                return h0 + (h1 - h0) * tz;
            }
        }

        /// <summary>
        /// Running count and accepted positions of one placement within a zone, used for its cap
        /// and spacing tests.
        /// </summary>
        private sealed class PlaceState
        {
            public int count;
            public List<Vector3> pts = new List<Vector3>();
        }

        internal sealed class LitField
        {
            public int width;
            public int yLo;
            public int H;
            public float s;
            /// <summary>
            /// Laid out (ix * width + iz) * H + vy. At returns MaxValue outside the grid, so
            /// out-of-range cells never count as lit.
            /// </summary>
            public float[] dist = Array.Empty<float>();

            private float At(int ix, int iz, int vy)
            {
                if (ix < 0 || ix >= width || iz < 0 || iz >= width || vy < 0 || vy >= H) return float.MaxValue;
                return dist[(ix * width + iz) * H + vy];
            }

            /// <summary>
            /// A cell counts as lit when the smallest distance over itself and its six axis
            /// neighbours is at most range. The given layer is shifted by yLo first.
            /// </summary>
            public bool Lit(int ix, int iz, int worldCy, float range)
            {
                int vy = worldCy - yLo;
                float d = At(ix, iz, vy);
                d = Mathf.Min(d, At(ix + 1, iz, vy));
                d = Mathf.Min(d, At(ix - 1, iz, vy));
                d = Mathf.Min(d, At(ix, iz + 1, vy));
                d = Mathf.Min(d, At(ix, iz - 1, vy));
                d = Mathf.Min(d, At(ix, iz, vy + 1));
                d = Mathf.Min(d, At(ix, iz, vy - 1));
                return d <= range;
            }

            public float DistAt(int ix, int iz, int worldCy)
            {
                return At(ix, iz, worldCy - yLo);
            }
        }

        internal sealed partial class BakeZone
        {
            public int extLo;
            public int bh;
            public int bw;
            public int step;
            public int nsx;
            public int nsy;
            public int nsz;
            public int cOrigin;
            public float[] colCross;
            public byte[] colNCross;
            public float crossSlope;
            public int[] colXOff;
        }
    }
}
