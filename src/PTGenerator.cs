using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Voxheim.Core;

namespace ProceduralTerrain
{
    /// <summary>
    /// IVoxelBaselineGenerator: fills each zone's voxel field from the cached
    /// per-zone SDF. A zone with no cached field is carved live first and then
    /// read back from the cache. When groundwork is enabled, columns changed by
    /// location terrain modifiers are written from a groundwork overlay instead
    /// of the cached SDF.
    /// </summary>
    internal sealed class PTGenerator : IVoxelBaselineGenerator
    {
        /// <summary>
        /// Revision is returned as a fixed string beside Id.
        /// </summary>
        public string Id => "com.jaldevo.procedural_terrain";
        public string Revision => "1";

        // Cached reflection handles for AuthorityHeadlessExtractor.TryBuild.
        // Resolved once on first call.
        private static Type _extractorType;
        /// <summary>
        /// Left null when the lookup fails; the lookup is never retried, because _extractorResolved
        /// is set first.
        /// </summary>
        private static MethodInfo _tryBuildMethod;
        private static bool _extractorResolved;

        public void Generate(VoxelBaselineContext context, VoxelBaselineBuilder builder)
        {
            int originX = context.OriginX;
            int originZ = context.OriginZ;
            int width = context.Width;
            // The same "x,z" origin form is used by ZonePrefetcher for _sdfCache keys.
            string key = $"{originX},{originZ}";

            // Lazy-load the baked SDF on first use. Idempotent.
            Plugin.EnsureBakeLoaded();
            bool bakedFile = Plugin._sdfCache.TryGetValue(key, out Plugin.ZoneField baked);

            // GC counters before the load, so collections during this zone can be reported.
            int g0pre = GC.CollectionCount(0), g1pre = GC.CollectionCount(1),
                g2pre = GC.CollectionCount(2);

            // `gen` marks a zone that had no cached field and was carved live.
            bool gen = !bakedFile;

            if (!bakedFile)
            {
                // No cached field for this zone: carve it now and read it back from the cache.
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                // A failed carve returns before SetFloor, so nothing at all is written for this
                // zone.
                try { Plugin.Carve(context.Heights, originX, originZ, width, context.InitialScanLo, context.InitialScanHi, context.Heights.Scale, context.Heights, context.Floor.Y); }
                catch (Exception ex) { Plugin.Log.LogError($"[PT] Carve ({originX},{originZ}): {ex.Message}"); return; }
                // Ticks to milliseconds: with Frequency = 10,000,000, a 30,000-tick carve is 3.00
                // ms, which is not above the 3.0 ms logging threshold.
                double gms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                PtPerf.CarveMs += gms;
                if (gms > 3.0) Plugin.Log.LogDebug($"[PT-load] Carve ({originX},{originZ}) = {gms:F2}ms (live/unbaked)");
                // If the carve left no entry under this key, the zone stays unwritten.
                if (!Plugin._sdfCache.TryGetValue(key, out baked)) return;
            }

            // Groundwork: heights with location terrain modifiers applied. Used only
            // when at least one modifier contributed.
            HeightGrid groundworked = null;
            HeightGrid vanillaGrid = null;
            if (Plugin._applyGroundwork)
            {
                int nmods;
                groundworked = BuildGroundworkedHeights(context, out nmods, out vanillaGrid);
                // A grid with no contributing modifier is dropped, so every column then comes from
                // the cached SDF.
                if (groundworked == null || nmods == 0)
                    groundworked = null;
            }

            builder.SetFloor(context.Floor);
            // The range is inclusive: extLo = -10 and bh = 40 give -10..29.
            builder.IncludeY(baked.extLo, baked.extLo + baked.bh - 1);

            int floorY = context.Floor.Y;
            float scale = context.Heights.Scale;
            var groundwork = groundworked != null
                ? Plugin.BuildGroundworkOverlay(groundworked, vanillaGrid, width, scale, baked.extLo, baked.bh)
                : null;
            int conformed = 0;
            long wt0 = System.Diagnostics.Stopwatch.GetTimestamp();
            int setCount = 0;
            var writer = new Plugin.BrickWriter(builder.Field);

            for (int cx = 0; cx < width; cx++)
            {
                for (int cz = 0; cz < width; cz++)
                {
                    int worldX = originX + cx;
                    int worldZ = originZ + cz;

                    // -- Groundwork override column: per-voxel via the overlay.
                    if (groundwork != null && groundwork.IsOverride(cx, cz))
                    {
                        // Override columns cover the whole baked height range, ignoring
                        // colStart/colLen.
                        for (int cy = baked.extLo; cy < baked.extLo + baked.bh; cy++)
                        {
                            // Any value other than ±127 is always written, whatever its side of
                            // the floor.
                            sbyte gwValue = groundwork.Sample(cx, cz, cy);
                            // 127 is written only below the floor, -127 only at or above it.
                            if (gwValue != 127 || cy < floorY)
                                if (gwValue != -127 || cy >= floorY)
                                {
                                    writer.Set(worldX, cy, worldZ, gwValue);
                                    setCount++;
                                }
                        }
                        conformed++;
                        // The cached column is not read at all for an override column.
                        continue;
                    }

                    // -- Non-override column: read pre-computed colOff/colLen.
                    // Row stride = baked.width.
                    int fieldIndex = cx * baked.width + cz;
                    int colLen = baked.colLen[fieldIndex];
                    if (colLen == 0) continue;  // nothing stored for this column

                    // colStart is relative to extLo, and colOff indexes into band; the column
                    // occupies band[colOff .. colOff + colLen - 1].
                    int colStart = baked.colStart[fieldIndex];
                    int colOffset = baked.colOff[fieldIndex];

                    // Inner y loop: only the stored range colStart..colStart+colLen-1.
                    for (int i = 0; i < colLen; i++)
                    {
                        // Example: extLo = -10, colStart = 3, i = 0 writes worldY = -7.
                        int worldY = baked.extLo + colStart + i;
                        writer.Set(worldX, worldY, worldZ, baked.band[colOffset + i]);
                        setCount++;
                    }
                }
            }
            double wms = (System.Diagnostics.Stopwatch.GetTimestamp() - wt0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            PtPerf.SetMs += wms;
            if (groundworked != null)
                Plugin.Log.LogDebug($"[PT-conform] zone ({originX},{originZ}) groundwork overlay: "
                    + $"override columns={conformed}");
            if (wms > 2.0) Plugin.Log.LogDebug(
                $"[PT-load] Field.Set zone ({originX},{originZ}) = {wms:F2}ms set={setCount} ({width}x{width}x{baked.bh})");

            // Report any GC collections that ran while this zone was loaded.
            int gc0 = GC.CollectionCount(0) - g0pre;
            int gc1 = GC.CollectionCount(1) - g1pre;
            int gc2 = GC.CollectionCount(2) - g2pre;
            // GC.CollectionCount is process-wide, so these deltas include collections caused by
            // other threads, such as the prefetch workers.
            if (gc0 > 0 || gc1 > 0 || gc2 > 0)
                Plugin.Log.LogDebug($"[PT-gc] zone ({originX},{originZ}) load triggered GC: "
                    + $"gen0+{gc0} gen1+{gc1} gen2+{gc2}  (gen={gen})");
        }

        /// <summary>
        /// Build the groundwork-applied height grid for a zone: first via Voxheim's
        /// AuthorityHeadlessExtractor; otherwise by gathering the non-player terrain
        /// modifiers near the zone, requesting the vanilla heightmap and applying the
        /// modifiers through HeadlessBaselineBuilder. Results are cached per zone.
        /// Returns null when no modifier applies or on any failure; vanillaGrid then
        /// receives the heights before the modifiers.
        /// </summary>
        internal static HeightGrid BuildGroundworkedHeights(VoxelBaselineContext context,
            out int nmods, out HeightGrid vanillaGrid)
            => BuildGroundworkedHeights(context.CenterX, context.CenterY, context.CenterZ,
                context.Width, context.Scale, out nmods, out vanillaGrid);

        // Center-based form; the context overload above delegates here.
        internal static HeightGrid BuildGroundworkedHeights(
            float centerX, float centerY, float centerZ, int width, float scale,
            out int nmods, out HeightGrid vanillaGrid)
        {
            // Outs are set first, so every early null return reports nmods = 0 and vanillaGrid =
            // null.
            nmods = 0;
            vanillaGrid = null;
            var wgen = WorldGenerator.instance;
            if (wgen == null) return null;

            // Periodic counters: how often the extractor serves a zone versus the fallback.
            if (((Plugin._gwCalls = Plugin._gwCalls + 1) % 50) == 1)
                Plugin.Log.LogInfo($"[PT-gw] BuildGroundworkedHeights calls={Plugin._gwCalls} | extractorOk="
                    + $"{Plugin._gwExtractorOk} extractorEmpty(changed=0)={Plugin._gwExtractorEmpty} "
                    + $"transientFallback={Plugin._gwTransientFallbacks}");

            // This key is the ZoneSystem zone id, not the origin key that Generate uses for
            // _sdfCache.
            Vector2s zoneId = ZoneSystem.GetZone(new Vector3(centerX, 0f, centerZ));
            string key = $"{zoneId.x},{zoneId.y}";
            // Only successful builds are cached; a zone that returns null is rebuilt on every
            // call.
            if (Plugin._groundworkCache.TryGetValue(key, out var cachedZone))
            {
                nmods = cachedZone.Item3;
                vanillaGrid = cachedZone.Item2;
                return cachedZone.Item1;
            }

            // Fast path: Voxheim's AuthorityHeadlessExtractor returns the effective and
            //   base heights for the zone directly.
            if (TryVoxheimGroundwork(centerX, centerZ, width, scale,
                    out float[] effHeights, out float[] baseHeights2, out int changed) &&
                effHeights != null && baseHeights2 != null && changed > 0)
            {
                if (((Plugin._gwExtractorOk = Plugin._gwExtractorOk + 1) % 25) == 1)
                    Plugin.Log.LogInfo($"[PT-gw] extractor OK changed={changed} at {key} "
                        + $"(total ok={Plugin._gwExtractorOk}).");
                nmods = changed;
                var grid = new HeightGrid(width, scale, effHeights);
                var v = new HeightGrid(width, scale, baseHeights2);
                vanillaGrid = v;
                Plugin._groundworkCache[key] = (grid, v, nmods);
                return grid;
            }

            // Fallback (extractor unavailable or no changes): gather location
            // modifiers in-plugin and feed them through HeadlessBaselineBuilder.
            var pos = new Vector3(centerX, centerY, centerZ);
            // Half the zone extent: width 64 at scale 1 gives 32, so a modifier with r = 10 is
            // kept within 46 on each axis. This is a square test, not a circular one.
            float half = width * scale * 0.5f;
            var modList = new List<ModifierDescriptor>();
            var all = TerrainModifier.GetAllInstances();
            int levels = 0, smooths = 0;
            float minLvl = 9999f, maxLvl = -9999f, maxRadius = 0f;
            for (int i = 0; i < all.Count; i++)
            {
                var m = all[i];
                // Player-made modifications are excluded; only location modifiers shape
                // groundwork.
                if (m == null || m.m_playerModifiction) continue;
                var mp = m.transform.position;
                float r = m.GetRadius();
                if (Math.Abs(mp.x - pos.x) > half + r + 4f)
                    continue;
                if (Math.Abs(mp.z - pos.z) > half + r + 4f)
                    continue;
                modList.Add(new ModifierDescriptor(
                    mp.x, mp.y, mp.z,
                    m.m_playerModifiction,
                    m.m_sortOrder,
                    0L,
                    m.m_levelOffset, m.m_level, m.m_levelRadius,
                    m.m_smooth, m.m_smoothRadius, m.m_smoothPower,
                    m.m_square, m.m_paintCleared, m.m_paintRadius));
                if (m.m_level)
                {
                    levels++;
                    float lvl = mp.y + m.m_levelOffset;
                    if (lvl < minLvl) minLvl = lvl;
                    if (lvl > maxLvl) maxLvl = lvl;
                }
                if (m.m_smooth) smooths++;
                float rr = Mathf.Max(m.m_levelRadius, m.m_smoothRadius);
                if (rr > maxRadius) maxRadius = rr;
            }
            // nmods is set before the empty check, so an empty gather returns null with nmods = 0.
            nmods = modList.Count;
            if (modList.Count == 0) return null;
            // Sort matching the engine's modifier comparer.
            try { modList.Sort(ModifierDescriptor.CompareVanilla); }
            catch (InvalidOperationException ex)
            {
                Plugin.Log.LogWarning($"[PT] groundwork modifier sort failed ({ex.Message}) — "
                    + $"proceeding unsorted for this zone.");
            }
            var hm = HeightmapBuilder.instance; if (hm == null) return null;
            HeightmapBuilder.HMBuildData data;
            try { data = hm.RequestTerrainSync(pos, width, scale, false, wgen); }
            catch (Exception ex) { Plugin.Log.LogError($"[PT] HMBuildData: {ex.Message}"); return null; }
            // Exactly four corner biomes are required, because indexes 0–3 are read below.
            if (data == null || data.m_baseHeights == null
                || data.m_cornerBiomes == null || data.m_cornerBiomes.Length != 4)
            {
                return null;
            }

            float[] rawBase = data.m_baseHeights.ToArray();
            // Vanilla base = rawBase before the modifiers are applied.
            //   Clone before ApplyGroundworkInPlace mutates rawBase.
            float[] fallbackBase = (float[])rawBase.Clone();
            // Seed 0 is used when no world is loaded.
            int baseSeed = wgen.m_world != null ? wgen.m_world.m_seed : 0;
            try
            {
                var input = new HeadlessZoneInput(
                    pos.x, pos.y, pos.z, width, scale,
                    data.m_cornerBiomes[0].Biome, data.m_cornerBiomes[1].Biome,
                    data.m_cornerBiomes[2].Biome, data.m_cornerBiomes[3].Biome,
                    rawBase, modList,
                    null, null,
                    8f,
                    baseSeed);
                HeadlessBaselineBuilder.ApplyGroundworkInPlace(rawBase, modList, input);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[PT] groundwork build: {ex.Message}");
                return null;
            }

            var grid2 = new HeightGrid(width, scale, rawBase);
            var vanilla = new HeightGrid(width, scale, fallbackBase);
            vanillaGrid = vanilla;
            Plugin._groundworkCache[key] = (grid2, vanilla, nmods);
            return grid2;
        }

        /// <summary>
        /// Runs Voxheim's AuthorityHeadlessExtractor.TryBuild (resolved once via
        /// reflection) for the zone containing the given center and copies its
        /// effective and base heights. <paramref name="changed"/> counts the columns
        /// where the two differ by more than 0.01.
        /// </summary>
        private static bool TryVoxheimGroundwork(float centerX, float centerZ, int width, float scale,
                                                 out float[] effective, out float[] baseHeights, out int changed)
        {
            effective = null; baseHeights = null; changed = 0;

            if (!_extractorResolved)
            {
                _extractorResolved = true;
                _extractorType = Plugin.FindType("Voxheim.Unity.AuthorityHeadlessExtractor", "Voxheim");
                // Only a static non-public TryBuild is found; any other signature leaves the
                // method null.
                _tryBuildMethod = _extractorType?.GetMethod("TryBuild",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (_tryBuildMethod == null)
                    Plugin.Log.LogWarning("[ProceduralTerrain] AuthorityHeadlessExtractor.TryBuild not found — "
                        + "using fallback groundwork gather.");
            }
            if (_tryBuildMethod == null) return false;
            if (ZoneSystem.instance == null) return false;

            Vector2s zoneId = ZoneSystem.GetZone(new Vector3(centerX, 0f, centerZ));
            var zone = new ZoneKey(zoneId.x, zoneId.y);

            // TryBuild(ZoneKey zone, out ModifierSnapshot snap, int width, float scale,
            //          out HeadlessBaselineResult result, out string reason)
            object[] args = { zone, null, width, scale, null, null };
            bool ok;
            HeadlessBaselineResult result;
            try { ok = (bool)_tryBuildMethod.Invoke(null, args); }
            catch (Exception ex)
            {
                // Exceptions thrown by the method arrive wrapped in TargetInvocationException, so
                // the inner message is preferred.
                Plugin.Log.LogWarning("[ProceduralTerrain] TryBuild threw: " + (ex.InnerException?.Message ?? ex.Message));
                return false;
            }
            if (!ok || (result = args[4] as HeadlessBaselineResult) == null)
            {
                Plugin.Log.LogWarning($"[PT-gw] TryBuild({zone}) failed: {args[5] as string ?? "no baseline"}");
                return false;
            }

            var ef = result.EffectiveHeights;
            var bs = result.BaseHeights;
            // Length follows the effective heights; missing base entries copy the effective value
            // and are not counted as changed.
            int n = ef.Count;
            effective = new float[n];
            baseHeights = new float[n];
            for (int i = 0; i < n; i++)
            {
                effective[i] = ef[i];
                baseHeights[i] = i < bs.Count ? bs[i] : ef[i];
                // Differences of 0.01 or less are not counted; for example, 10.005 against 10.0 is
                // unchanged.
                if (i < bs.Count && Math.Abs(ef[i] - bs[i]) > 0.01f) changed++;
            }
            Plugin.Log.LogDebug($"[PT-gw] zone {zone} extractor ok: changed="
                + $"{changed}/{n} (0 ⇒ extractor found no location modifiers here)");
            return true;
        }
    }
}
