/*
 * Drives the host game process through console commands to check terrain baking end to end: full
 * and cancelled bakes, serving from the bake file, reload of an older or cut-short file, rolling
 * bakes, prefetch carving and debug line objects. Each test prepares a fresh game folder through
 * HostRun, optionally writes config files first, then types commands and reads the combined
 * output. WaitFor calls gate each next command on a printed line, and a saved output length acts
 * as a mark so later waits and checks see only text printed after it. Bin locates the single bake
 * file that several tests inspect, rewrite or truncate.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProceduralTerrain.Tests
{
    public class BakeTests
    {
        /// <summary>
        /// Writes client.cfg before any Start, so the host reads the settings at launch rather than
        /// through a reload.
        /// </summary>
        private static HostRun WithClientCfg(string text)
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.ConfigDir);
            File.WriteAllText(Path.Combine(run.ConfigDir, "client.cfg"), text);
            return run;
        }

        /// <summary>
        /// Reads the default config text embedded in the plugin assembly, so tests can derive a
        /// variant with one setting replaced instead of keeping a full copy.
        /// </summary>
        private static string Default(string name) =>
            new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("ProceduralTerrain." + name)).ReadToEnd();

        /// <summary>
        /// Single throws when there is no .bin file or more than one, so a test that calls this
        /// also asserts that exactly one bake file exists.
        /// </summary>
        private static string Bin(HostRun run) => Directory.GetFiles(run.ConfigDir, "*.bin").Single();

        [Fact]
        public void BakeIsWrittenWithProgressServedAfterRestartAndCleared()
        {
            var run = new HostRun();
            string log;
            using (var h = run.Start())
            {
                h.Type("pt_bake 200");
                // Checks up to 120 seconds for the bake to finish; pt_bakestats is typed only
                // afterwards so the stats describe the completed bake.
                Assert.True(h.WaitFor("bake stats →", 120), h.Output);
                h.Type("pt_bakestats");
                log = h.Stop();
            }
            Assert.Contains("bake: 32/32 zones — 0:00 remaining", log);
            Assert.Contains("Bake written (v5 streamed): 32 zones", log);
            Assert.Contains("\"zonesCarved\": 32,\n  \"zonesPreserved\": 0,", log);
            string bin = Bin(run);
            Assert.True(File.Exists(Path.ChangeExtension(bin, ".json")));
            // The progress box rises while the bake runs and is gone when it ends.
            var pct = Regex.Matches(log, @"\[HUD\] ProceduralTerrain \| Baking terrain…  (\d+)%").Select(m => int.Parse(m.Groups[1].Value)).ToList();
            // The HUD percentages must take at least three distinct values and never decrease,
            // e.g. 12,40,40,88,100 passes but 12,40,30 fails.
            Assert.True(pct.Distinct().Count() >= 3 && pct.SequenceEqual(pct.OrderBy(p => p)), string.Join(",", pct));
            // Searching only after the last progress line makes sure the HUD was cleared when the
            // bake ended, not just at some earlier point.
            Assert.Contains("[HUD] (none)", log.Substring(log.LastIndexOf("Baking terrain…")));

            // A restart serves the baked zones (all the loaded ones) from the file instead of carving them.
            using (var h = run.Start("--debug --farlands"))
            {
                // The second start reuses the same game folder, so it finds the file written by
                // the first run.
                Assert.True(h.WaitFor("[PT-serve] (-32,-32)") && h.WaitFor("[PT-serve] (-96,-96)"), h.Output);
                h.Type("pt_bakeinfo");
                h.Type("pt_bakemap");
                // Tab completes the file name; the file is deleted and none is listed.
                h.Type("tab pt_clearbake proc");
                h.Type("pt_listbakes");
                Assert.True(h.WaitFor("No local bake files found."), h.Output);
                // A changed terrain config gives a new hash and file name.
                string cfg = Path.Combine(run.ConfigDir, "biomes.cfg");
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("bakestep = 8", "bakestep = 4"));
                // Taking the output length as the mark makes the next waits ignore the first
                // pt_bakeinfo output, which already holds "  network:".
                int mark = h.Output.Length;
                Assert.True(h.WaitFor("Config reloaded", 60, mark), h.Output);
                h.Type("pt_bakeinfo");
                Assert.True(h.WaitFor("  network:", 60, mark), h.Output);
                log = h.Stop();
            }
            Assert.Contains("Bake streamed: 32 zones (v5), index-only, from " + bin, log);
            // Any "zone (x,y) biome=" line before the first pt_bakeinfo would mean a zone was
            // carved live at startup instead of served from the file.
            Assert.DoesNotMatch(@"\] zone \(-?\d+,-?\d+\) biome=", log.Substring(0, log.IndexOf("> pt_bakeinfo")));
            Assert.Contains("[PT-FarLands] delta registered", log);
            Assert.Contains("[PT] bakemap: 32/32 baked zones in window", log);
            Assert.True(File.Exists(Path.Combine(run.ConfigDir, "pt_bakemap.png")));
            // The echoed command holds the full file name, which shows that Tab completed the
            // typed prefix "proc".
            Assert.Contains("> pt_clearbake " + Path.GetFileName(bin), log);
            Assert.False(File.Exists(bin));
            // The backreference requires the file name to end with the same eight characters as
            // the cfgHash above it; two distinct hashes show the changed bakestep produced a new
            // name.
            Assert.Equal(2, Regex.Matches(log, @"cfgHash=(\w{8})\n  file: procedural_terrain_bake_\w{8}_\1\.bin").Select(m => m.Groups[1].Value).Distinct().Count());
        }

        [Fact]
        public void CancelledBakeIsAValidPartialFileAndACutFileIsRefused()
        {
            var run = new HostRun();
            using var h = run.Start();
            // With nothing running, this checks the "no bake in progress" reply asserted at the
            // end.
            h.Type("pt_cancel");
            h.Type("goto 1000 -500");
            h.Type("pt_bake 300 here");
            // Waits for the line that announces the zone count, so the cancel lands after the bake
            // has started.
            Assert.True(h.WaitFor("zones)"), h.Output);
            h.Type("pt_cancel");
            Assert.True(h.WaitFor("bake stats →"), h.Output);
            h.Type("pt_bakereload");
            Assert.True(h.WaitFor("[PT] bakereload:"), h.Output);
            string bin = Bin(run);
            string stats = File.ReadAllText(Path.ChangeExtension(bin, ".json"));
            // The same zones as an older v3 file (the header, then the bodies in a row) load into RAM; a
            // bake of the origin zone keeps them in the file it writes.
            byte[] v5 = File.ReadAllBytes(bin);
            // The zone count read at byte offset 18 must match the cancelled count asserted below.
            int n = BitConverter.ToInt32(v5, 18);
            // Rebuilds the file as version 3: the first four bytes, a ushort 3 at offset 4, the
            // next 16 header bytes, then every zone body decompressed and written back to back in
            // index order.
            using (var f = new FileStream(bin, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                f.Write(v5, 0, 4);
                f.Write(BitConverter.GetBytes((ushort)3));
                f.Write(v5, 6, 16);
                // The final eight bytes give the index offset; each 20-byte index entry holds the
                // body's offset at +8 (Int64) and its compressed length at +16 (Int32).
                for (long at = BitConverter.ToInt64(v5, v5.Length - 8); at < v5.Length - 8; at += 20)
                    new GZipStream(new MemoryStream(v5, (int)BitConverter.ToInt64(v5, (int)at + 8), BitConverter.ToInt32(v5, (int)at + 16)), CompressionMode.Decompress).CopyTo(f);
            }
            int ram = h.Output.Length;
            h.Type("pt_bakereload");
            Assert.True(h.WaitFor($"Bake loaded: {n} zones (v3 sparse, RAM)", 60, ram), h.Output);
            // A radius-0 bake carves one zone and keeps the n loaded ones, so the written file
            // holds n + 1 zones.
            h.Type("pt_bake 0");
            Assert.True(h.WaitFor("bake stats →", 120, ram), h.Output);
            Assert.Contains($"Bake written (v5 streamed): {n + 1} zones", h.Output.Substring(ram));
            // Cut the file short: the loader refuses it and the world carves live again.
            using (var f = new FileStream(bin, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) f.SetLength(f.Length - 5);
            int mark = h.Output.Length;
            h.Type("pt_bakereload");
            Assert.True(h.WaitFor("Hot-reload: re-activating", 60, mark), h.Output);
            string log = h.Stop();
            Assert.Contains("[ProceduralTerrain] no bake in progress.", log);
            Assert.Contains("bake: centred on world (1000,-500) → zone index (15,-8).", log);
            Assert.Equal(n, int.Parse(Regex.Match(log, @"bake cancelled after (\d+) zones; finalizing partial bake").Groups[1].Value));
            int total = int.Parse(Regex.Match(log, @"bake: (\d+) zones to carve \(radius=300m").Groups[1].Value);
            // The bake must have stopped partway: at least one zone written, yet fewer than the
            // planned total.
            Assert.True(n > 0 && n < total, log);
            Assert.Contains($"Bake streamed: {n} zones (v5)", log);
            Match carved = Regex.Match(stats, "\"cancelled\": true,\n  \"zonesCarved\": (\\d+),\n  \"zonesPreserved\": 0,");
            // The stats may count more carved zones than the file holds, but never fewer and never
            // the whole total.
            Assert.True(carved.Success && int.Parse(carved.Groups[1].Value) is int c && c >= n && c < total, log);
            Assert.Matches(@"bake: incomplete/corrupt \(cnt=\d+, indexOff=-?\d+\) — likely an interrupted bake", log.Substring(mark));
            Assert.Contains("[PT] bakereload: no bake found — still live-carving", log);
        }

        [Fact]
        public void StepOneCrossingsBakeIsServedWithoutCarving()
        {
            var run = WithClientCfg("[Bake]\nbakeformat = crossings\n");
            // A bakestep of 1 replaces the default 8 before launch, so the first bake already uses
            // the step-1 crossings format.
            File.WriteAllText(Path.Combine(run.ConfigDir, "biomes.cfg"), Default("biomes.cfg").Replace("bakestep = 8", "bakestep = 1"));
            using var h = run.Start("--debug --farlands");
            h.Type("pt_bake 100");
            Assert.True(h.WaitFor("bake stats →"), h.Output);
            int mark = h.Output.Length;
            h.Type("pt_bakereload");
            // The re-skin message shows the reload replaced zone -32,-32 in place instead of
            // carving it.
            Assert.True(h.WaitFor("Hot-reload: re-skinned zone -32,-32.", 60, mark), h.Output);
            // FarLands reads the baked surface less the game's height (pt_linedump's surfH - vanillaH from the
            // player at the origin looking north), 0 outside the bake, and a hash that follows biomes.cfg.
            foreach (string line in new[] { "pt_linedump 20 10", "fl_delta 0 10", "fl_delta 0 20", "fl_delta 400 400" })
                h.Type(line);
            // Waiting on the last command's output ensures that all four commands, including
            // pt_linedump's CSV, have finished.
            Assert.True(h.WaitFor("fl_delta 400 400: delta=0.00 hash=", 60, mark), h.Output);
            string cfg = Path.Combine(run.ConfigDir, "biomes.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("bakestep = 1", "bakestep = 2"));
            // The search starts at the first fl_delta 400 400 result so it only matches the reload
            // caused by this edit.
            Assert.True(h.WaitFor("Config reloaded", 60, h.Output.IndexOf("fl_delta 400 400:")), h.Output);
            h.Type("fl_delta 400 400");
            string log = h.Stop().Substring(mark);
            Assert.Contains("Bake streamed: 4 zones (v6)", log);
            Assert.DoesNotContain("zone (-32,-32) biome=", log);
            // After Skip(2), rows[i] is compared with the i-th fl_delta result, so those rows must
            // come in the same order as the two points.
            var rows = File.ReadAllLines(Path.Combine(run.ConfigDir, "pt_linedump.csv")).Skip(2)
                .Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
            var deltas = Regex.Matches(log, @"fl_delta 0 (\d+): delta=(-?[\d.]+)").Select(m => double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).ToList();
            Assert.Equal(2, deltas.Count);
            for (int i = 0; i < 2; i++)
                Assert.Equal(rows[i][4] - rows[i][3], deltas[i], 2);
            Assert.True(deltas[0] != 0 && deltas[0] != deltas[1], log);
            var hashes = Regex.Matches(log, @"fl_delta \S+ \S+: delta=\S+ hash=(\w+)").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(4, hashes.Count);
            // The first three hashes come from the same biomes.cfg and must match; the fourth
            // follows the bakestep edit and must differ.
            Assert.Single(hashes.Take(3).Distinct());
            Assert.NotEqual(hashes[0], hashes[3]);
        }

        [Fact]
        public void RollingBakeGrowsTheFileAsThePlayerWalksAndF8TogglesItsHud()
        {
            var run = WithClientCfg("[Debug]\nrollingbake = 1\nrollingradius = 100\nrollingthreads = 2\nrollingflushseconds = 1\n");
            using var h = run.Start();
            // Waiting for a flush means the bake file exists before Bin reads its size.
            Assert.True(h.WaitFor("[PT-rolling] armed: radius=100m, 2 worker(s)") && h.WaitFor("[PT-rolling] flushed"), h.Output);
            int mark = h.Output.Length;
            h.Type("key F8");
            Assert.True(h.WaitFor("[HUD] (none)", 30, mark), h.Output);
            mark = h.Output.Length;
            h.Type("key F8");
            Assert.True(h.WaitFor("[HUD] PT rolling bake  ·  2 worker(s)", 30, mark), h.Output);
            long size = new FileInfo(Bin(run)).Length;
            h.Type("goto 600 600");
            // The second wait begins at the goto echo so the baked-zone message must come from the
            // new position.
            Assert.True(h.WaitFor("> goto") && h.WaitFor("current zone: FULL-RES (baked)", 120, h.Output.IndexOf("> goto")), h.Output);
            h.Type("pt_bakeinfo");
            string log = h.Stop();
            Assert.True(new FileInfo(Bin(run)).Length > size);
            // [1-9]\d* requires the HUD to report at least one saved zone, so zero does not pass.
            Assert.Matches(@"queue \d+   carving \d+ \(oldest \d+s\)   [\d.]+ z/s \| saved [1-9]\d* zones", log);
            Assert.Matches(@"rolling: ON, running \(radius 100m, \+[1-9]\d* zones this session\)", log);
        }

        [Fact]
        public void PrefetchCarvesZonesAheadOfTheirSpawn()
        {
            var run = WithClientCfg("[Debug]\nprefetch = 1\nprefetchthreads = 2\n");
            using var h = run.Start("--debug");
            Assert.True(h.WaitFor("[PT-prefetch] started 2 worker(s)"), h.Output);
            h.Type("goto 600 600");
            Assert.True(h.WaitFor("> goto"), h.Output);
            int mark = h.Output.IndexOf("> goto");
            // The search starts at the goto echo; zone(640,640) having vegetation shows the area
            // around the destination has been spawned.
            Assert.True(h.WaitFor("PlaceVegetation zone(640,640)", 120, mark), h.Output);
            // Every zone there was carved by a prefetch worker before the game spawned it.
            Assert.DoesNotContain("(live/unbaked)", h.Stop().Substring(mark));
        }

        [Fact]
        public void DebugVizBuildsLineObjectsPerZoneAndClears()
        {
            var run = WithClientCfg("[Debug]\ndebugviz = 1\n");
            // Adds a blobs mode with sequential composition and its own section, giving the debug
            // view a second mode to draw.
            File.WriteAllText(Path.Combine(run.ConfigDir, "biomes.cfg"), Default("biomes.cfg").Replace("modes = formation", "modes = formation, blobs")
                .Replace("composemode = 0", "composemode = sequential") + "\n[Mode:blobs]\ntype = surface_blobs\n");
            using var h = run.Start();
            Assert.True(h.WaitFor("PlaceVegetation zone(0,0)"), h.Output);
            // Four finds sample zone -32,-32's line object: after spawn, after the light-seed
            // markers, after moving far away and after the clear.
            foreach (string line in new[] { "find PTViz_-32_-32", "pt_lightfield 64", "wait 1", "find PTViz_-32_-32", "goto 600 600", "wait 1",
                "find PTViz_-32_-32", "pt_viz_clear", "wait 1", "find PTViz_-32_-32" })
                h.Type(line);
            string log = h.Stop();
            // The children group is optional; when it is missing the count and active count both
            // become 0.
            var kids = Regex.Matches(log, @"PTViz_-32_-32 \(0\.00, 0\.00, 0\.00\) active=True(?: children=(\d+) \((\d+) active\))?")
                .Select(m => (n: m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0, on: m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0)).ToList();
            // The regex requires active=True, so all four finds must return the object itself,
            // even after the clear.
            Assert.True(kids.Count == 4, log);
            // Carved zone lines, more with the light-seed markers, all culled far away, none after the clear.
            Assert.True(kids[0].n > 0 && kids[1].n > kids[0].n && kids[1].on > 0, log);
            Assert.True(kids[2].n == kids[1].n && kids[2].on == 0 && kids[3].n == 0, log);
        }
    }
}
