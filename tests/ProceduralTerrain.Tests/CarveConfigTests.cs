/*
 * Runs the plugin's host through scripted console input and checks what it carves and how it loads
 * its configs, reading the log it returns and the files it leaves in its config folder. Columns
 * turns the log's vx_column lines into run lists, and most tests compare those lists between two
 * runs or against pt_linedump's CSV. Live tests type commands into a running host and remember a
 * log offset before each step. WaitFor and Columns then look only at output written after that
 * step. Configs written before Start replace the defaults the host would otherwise create.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProceduralTerrain.Tests
{
    public class CarveConfigTests
    {
        // "vx_column x z zone (ox,oz): air 87..65 solid 64..58 ..." -> the runs, top first.
        private static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean", "None" };

        /// <summary>
        /// Multiline anchoring makes each log line a separate candidate, and lines of any other
        /// form are skipped. The list keeps log order, so index i belongs to the i-th vx_column
        /// command typed.
        /// </summary>
        private static List<string> Columns(string log) =>
            Regex.Matches(log, @"^vx_column \S+ \S+ zone \([-\d,]+\): (.+)$", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Value.Trim()).ToList();

        /// <summary>
        /// Throws if the host never wrote the named file, which fails the test that asked for it.
        /// </summary>
        private static string Cfg(HostRun h, string name) => File.ReadAllText(Path.Combine(h.ConfigDir, name));

        [Fact]
        public void ZonesAreCarvedIntoVoxelsAndZoneCommandsWork()
        {
            var h = new HostRun();
            // The goto and wait let the zones around the player load before anything is sampled.
            // The loop's z = 10, 12, …, 30 gives 11 columns, matching the 11 rows pt_linedump 20 2
            // writes. The assertions below pair row i with column i.
            var input = "goto -60 10\nwait 4\npt_linedump 20 2\n";
            for (int z = 10; z <= 30; z += 2) input += $"vx_column -60 {z}\n";
            // pt_carvezone with no arguments is there only to produce the usage message checked
            // further down.
            input += "pt_probe 0 0\npt_dump\npt_interp trilinear\nwait 4\npt_carvezone 0 0\npt_carvezone\nwait 2\n";
            string log = h.Run(input);

            Assert.Contains("PTGenerator registered with Voxheim.", log);
            // Each column's solid/air boundaries sit at the carved field's crossings (pt_linedump).
            var cols = Columns(log);
            // Skip(1) drops the CSV header. Invariant parsing reads '.' as the decimal point
            // whatever the machine's culture.
            var rows = File.ReadAllLines(Path.Combine(h.ConfigDir, "pt_linedump.csv")).Skip(1)
                .Select(l => l.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
            Assert.Equal(11, cols.Count);
            Assert.Equal(11, rows.Count);
            bool carved = false;
            for (int i = 0; i < cols.Count; i++)
            {
                // Each match keeps the run's kind and its first (top) y, so "air 87..65 solid
                // 64..58" becomes (air, 87), (solid, 64).
                var runs = Regex.Matches(cols[i], @"(air|solid) (-?\d+)\.\.(-?\d+)").Select(m => (m.Groups[1].Value, int.Parse(m.Groups[2].Value))).ToList();
                Assert.True(runs[0].Item1 == "air" && runs.Any(r => r.Item1 == "solid"), cols[i]);
                // Fields from index 5 on are the field's crossings, one per boundary between runs,
                // hence runs.Count - 1 of them.
                var crossings = rows[i].Skip(5).ToArray();
                Assert.Equal(runs.Count - 1, crossings.Length);
                for (int k = 1; k < runs.Count; k++)
                    Assert.InRange(crossings[k - 1] - runs[k].Item2, 0f, 1.01f);
                // Passing requires just one of the 11 columns to lie more than 2 apart, so a carve
                // that copied the heights everywhere would fail.
                carved |= rows[i][4] - rows[i][3] > 2f;   // carved surface vs the game's height
            }
            Assert.True(carved, log);

            Assert.Contains("center cell fractions: Meadows=1.00", log);
            Assert.Matches(@"\[0\] formation  amplitude=14 ", log);
            Assert.Matches(@"\[PT-carvezone\] DONE zone \(0,0\) in \d+ms", log);
            Assert.Contains("usage: pt_carvezone <ox> <oz>", log);
            // LastIndexOf returns -1 when no hot reload happened, so this also fails if pt_interp
            // never triggered one.
            Assert.True(log.LastIndexOf("Hot-reload: re-activating") > log.IndexOf("bake interp = trilinear"), log);
            var dumps = Directory.GetFiles(Path.Combine(h.GameDir, "BepInEx", "config"), "voxcaves_dump_*.json");
            Assert.Equal(9, dumps.Length);
            // Only the first file the directory listing returns is opened. Its sdfSlice data array
            // must be non-empty.
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(dumps[0]));
            Assert.True(doc.RootElement.GetProperty("sdfSlice").GetProperty("data").GetArrayLength() > 0);
        }

        [Fact]
        public void ADifferentSeedGivesADifferentField()
        {
            // Three columns in different places, run once with the default seed and once with
            // --seed. A difference in any one column is enough.
            string input = "vx_column -60 10\nvx_column 40 -70\nvx_column 70 60\n";
            var a = Columns(new HostRun().Run(input));
            var b = Columns(new HostRun().Run(input, "--seed otherseed"));
            Assert.Equal(3, a.Count);
            Assert.Equal(3, b.Count);
            Assert.NotEqual(string.Join("|", a), string.Join("|", b));
        }

        [Fact]
        public void EmptyGameFolderGetsTheThreeConfigsWithClientKeysApart()
        {
            var h = new HostRun();
            // Nothing is written beforehand, so every config the host reads is one it created
            // itself.
            string log = h.Run("wait 5\n");
            // Loaded at start, at world start and at logout: the change poll sees no edit.
            Assert.Equal(3, Regex.Matches(log, "Config reloaded").Count);
            foreach (string b in Biomes) Assert.Contains($"[PT-modes] {b}: formation=14", log);
            Assert.Contains("Config reloaded: 1 modes, 11 profiles, 10 biomes, pipeline=1.", log);
            Assert.Contains("Placement config loaded: 12 placements, cavecontent=False", log);
            Assert.Contains("[Placement:bat]", Cfg(h, "placements.cfg"));
            // Removes '#' comments and section headers and keeps the trimmed text before '='.
            // "rollingbake = 0 # x" yields "rollingbake".
            HashSet<string> Keys(string text) => text.Split('\n').Select(l => l.Split('#')[0])
                .Where(l => l.Contains('=') && !l.TrimStart().StartsWith("[")).Select(l => l.Split('=')[0].Trim()).ToHashSet();
            var clientKeys = Keys(Cfg(h, "client.cfg"));
            Assert.Contains("rollingbake", clientKeys);
            // No key may appear in both files.
            Assert.Empty(clientKeys.Intersect(Keys(Cfg(h, "biomes.cfg"))));
        }

        [Fact]
        public void ConfigRulesProfileOrderBadModeClientKeyMoveAndBuiltinPlacements()
        {
            var h = new HostRun();
            Directory.CreateDirectory(h.ConfigDir);
            // Profile C names its parent B before B is declared, and B names A, so resolution must
            // not depend on file order. D names a missing parent. Meadows uses C, so it should
            // inherit A's amplitude 22 and floordepth 12. The [Debug] key is one that belongs in
            // client.cfg.
            File.WriteAllText(Path.Combine(h.ConfigDir, "biomes.cfg"),
                "[Mode:formation]\ntype = isotropic_formation\n[Mode:X]\ntype = nosuch\n" +
                "[Profile:C]\nprofiles = B\n[Profile:A]\nmodes = formation\nformation.amplitude = 22\nfloordepth = 12\n" +
                "[Profile:B]\nprofiles = A\n[Profile:D]\nprofiles = Nowhere\n[Meadows]\nprofile = C\n[Debug]\nrollingradius = 300\n");
            // This file only turns CaveContent on. The count check below shows the built-in
            // placements still load alongside it.
            File.WriteAllText(Path.Combine(h.ConfigDir, "placements.cfg"), "[CaveContent]\nenabled = 1\n");
            string log = h.Run("pt_probe 0 0\n");

            Assert.Contains("Mode 'X': unknown type 'NOSUCH'", log);
            Assert.Contains("Profile 'D': unresolved parent", log);
            Assert.DoesNotContain("Profile 'C': unresolved", log);
            Assert.Contains("[PT-modes] Meadows: formation=22", log);
            // Only formation counts as a mode because X is rejected. All four profiles count,
            // including the unresolved D.
            Assert.Contains("Config reloaded: 1 modes, 4 profiles, 10 biomes, pipeline=1.", log);
            Assert.Matches(@"\[Meadows\] .* floorDepth=12\.0", log);
            Assert.Contains("Created client.cfg (1 keys migrated from biomes.cfg)", log);
            Assert.Contains("rollingradius = 300", Cfg(h, "client.cfg"));
            Assert.DoesNotContain("rollingradius", Cfg(h, "biomes.cfg"));
            Assert.Contains("Placement config loaded: 12 placements, cavecontent=True", log);
        }

        [Fact]
        public void SdfBlendWithTheModeOffInOneBiomeMatchesTheParameterBlend()
        {
            // Meadows switches formation off next to BlackForest: in "sdf" mode its zero column only fades the
            // amplitude, so the field equals the blended-parameter one (blendmode 0).
            string cfg = Cfg0().Replace("[Profile:Meadows]\nprofiles = Base\n", "[Profile:Meadows]\nprofiles = Base\nformation.amplitude = 0\n");
            var input = "goto -600 400\nwait 5\n";
            // Five x positions from -640 to -560, each at two z, give the 10 columns asserted
            // below.
            for (int x = -640; x <= -560; x += 20) input += $"vx_column {x} 380\nvx_column {x} 420\n";
            List<string> Run(string c)
            {
                var h = new HostRun();
                Directory.CreateDirectory(h.ConfigDir);
                File.WriteAllText(Path.Combine(h.ConfigDir, "biomes.cfg"), c);
                return Columns(h.Run(input));
            }
            var sdf = Run(cfg);
            Assert.Equal(10, sdf.Count);
            // The second run differs only in blendmode, and every column must come out identical.
            Assert.Equal(string.Join("|", Run(Regex.Replace(cfg, @"blendmode = sdf", "blendmode = 0"))), string.Join("|", sdf));
        }

        [Fact]
        public void TheFaceFixpointEmptiesNoZone()
        {
            // A tunnel mode makes zones leak at their faces; the neighbours' flood then grows the shared marks.
            var h = new HostRun();
            Directory.CreateDirectory(h.ConfigDir);
            // Formation joins with min and tunnels with max. The loop below gives every biome,
            // None included, the Caves profile.
            string cfg = "[Mode:formation]\ntype = isotropic_formation\nblend = min\n[Mode:tunnels]\ntype = isotropic_tunnel\n" +
                "blend = max\namplitude = 0.6\ndepthlo = 4\ndepthhi = 30\n[Pipeline]\nmodes = formation, tunnels\n" +
                "[Profile:Caves]\nmodes = formation, tunnels\nfloordepth = 40\n";
            foreach (string b in Biomes)
                cfg += $"[{b}]\nprofile = Caves\n";
            File.WriteAllText(Path.Combine(h.ConfigDir, "biomes.cfg"), cfg);
            string input = "";
            // A 5×5 grid from -80 to 80 in steps of 40 gives 25 columns.
            for (int x = -80; x <= 80; x += 40)
                for (int z = -80; z <= 80; z += 40) input += $"vx_column {x} {z}\n";
            // The tunnels make these zones slow to carve: read the columns once all nine have spawned.
            using var live = h.Start();
            Assert.True(live.WaitFor("PlaceVegetation zone(64,64)"), live.Output);
            live.Type(input.TrimEnd('\n'));
            var cols = Columns(live.Stop());
            Assert.Equal(25, cols.Count);
            // Every column must still contain solid, so no sampled zone was carved empty.
            Assert.All(cols, c => Assert.Contains("solid", c));
            // More than 10 of the 25 columns must have two or more solid runs, meaning the tunnels
            // cut through them.
            Assert.True(cols.Count(c => Regex.Matches(c, "solid").Count > 1) > 10, string.Join("\n", cols));
        }

        private static string Cfg0()
        {
            // Reads the default biomes.cfg embedded in the plugin assembly. A wrong resource name
            // yields a null stream, and the StreamReader constructor then throws.
            using var r = new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("ProceduralTerrain.biomes.cfg"));
            return r.ReadToEnd();
        }

        [Fact]
        public void EditingBiomesCfgWhileRunningRecarvesTheLoadedZones()
        {
            var h = new HostRun();
            using var live = h.Start();
            const string cols = "vx_column -60 10\nvx_column 40 -70\nvx_column 70 60\nvx_column 20 40\n";
            live.Type(cols.TrimEnd());
            Assert.True(live.WaitFor("vx_column 20 40 zone", 60), live.Output);
            // This offset splits the log into output from before the edit and after it, both for
            // WaitFor and for the substrings below.
            int edit = live.Output.Length;
            string path = Path.Combine(h.ConfigDir, "biomes.cfg");
            // The \b boundary changes every "amplitude = 14" but leaves values such as 140 alone.
            File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), @"amplitude = 14\b", "amplitude = 40"));
            Assert.True(live.WaitFor("Hot-reload: re-activating", 60, edit), live.Output);
            // The second batch of columns is searched only from this point, so the first batch
            // cannot satisfy WaitFor.
            int after = live.Output.Length;
            live.Type(cols.TrimEnd());
            Assert.True(live.WaitFor("vx_column 20 40 zone", 60, after), live.Output);
            string log = live.Stop();

            string reload = log.Substring(edit);
            Assert.Contains("[PT-modes] Meadows: formation=40", reload);
            Assert.Contains("Config reloaded", reload);
            var before = Columns(log.Substring(0, edit));
            var now = Columns(log.Substring(after));
            Assert.Equal(4, before.Count);
            Assert.Equal(4, now.Count);
            Assert.NotEqual(string.Join("|", before), string.Join("|", now));
        }
    }
}
