using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace ProceduralTerrain.Tests
{
    public class CommandTests
    {
        private static void AssertPng(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            Assert.True(b.Length > 100 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G', path);
        }

        private static double P(Group g) => double.Parse(g.Value, CultureInfo.InvariantCulture);

        private static string Last(string log, string pattern) => Regex.Match(log, pattern, RegexOptions.RightToLeft).Groups[1].Value;

        [Fact]
        public void MapCommandsWritePngsAndGotoAtriumMovesThePlayer()
        {
            var run = new HostRun();
            string log = run.Run("pt_noisemap 50\npt_forestmap 200\npt_locmap 300\npt_canalmap 600\npt_voronoi 2000 400 50 1\n"
                + "pt_gradmap 1 32\npt_atriums 2000\npt_gotoatrium 1\npos\npt_bake 100\nwait 12\npt_bakemap\n");
            foreach (string f in new[] { "pt_noise_raw", "pt_noise_warped", "pt_grad", "pt_sdf_slice", "pt_forest_raw", "pt_forest_mask",
                         "pt_locmap", "pt_canalmap", "pt_voronoi", "pt_bakemap" })
                AssertPng(Path.Combine(run.ConfigDir, f + ".png"));
            foreach (string f in new[] { "gradmap_height", "gradmap_smooth", "gradmap_field" })
                AssertPng(Path.Combine(run.GameDir, "BepInEx", f + ".png"));
            Assert.Contains("bakemap: 4/4 baked zones in window (centre 0,0,", log);
            Assert.Matches(@"canalmap: \d+ sites, [1-9]\d* coast seeds, routed [1-9]", log);
            Assert.Matches(@"voronoi \(global graph\): \d+ locs \(spacing 400, ≥25m clearance\) → \d+ verts / \d+ edges \([1-9]\d* steiner-touching\), "
                + @"\d+ junctions \(green\), [1-9]\d* network canals \(black\), [1-9]\d* atriums .*corridor MST [1-9]", log);

            // The nearest atrium listed is where pt_gotoatrium 1 puts the player, 3 m above its surface.
            var first = Regex.Match(log, @"nearest atriums .*\n  \((-?\d+), (-?\d+)\)  surfH=(-?\d+)");
            Assert.True(first.Success, log);
            Assert.Contains($"teleporting to atrium #1/", log);
            var pos = Regex.Match(log, @"Player position \(X,Y,Z\): \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)", RegexOptions.RightToLeft);
            Assert.Equal(int.Parse(first.Groups[1].Value), P(pos.Groups[1]), 1.0);
            Assert.Equal(int.Parse(first.Groups[2].Value), P(pos.Groups[3]), 1.0);
            Assert.Equal(int.Parse(first.Groups[3].Value) + 3, P(pos.Groups[2]), 1.5);
        }

        [Fact]
        public void FileAndPrintCommandsAndTheirUsageMessages()
        {
            var run = new HostRun();
            string log = run.Run("pt_gotoloc\npt_carvezone\npt_gotoloc nosuchplace\npt_gotoloc WoodFarm\npos\npt_dumplocs 800\npt_dumpprefabs\n"
                + "pt_vegdump Swamp\npt_spawncount Beech\npt_loc_probe 0 0\npt_linedump 10 1\npt_interp trilinear\npt_lightfield 32\npt_viz_clear\n");
            Assert.Contains("[PT] usage: pt_gotoloc <name> [n]", log);
            Assert.Contains("usage: pt_carvezone <ox> <oz>", log);
            Assert.Contains("[PT] gotoloc: no location matching 'nosuchplace'.", log);

            var to = Regex.Match(log, @"teleporting to (WoodFarm\d) #1/\d+ at \((-?\d+),(-?\d+)\)");
            Assert.True(to.Success, log);
            var pos = Regex.Match(log, @"Player position \(X,Y,Z\): \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
            Assert.Equal(int.Parse(to.Groups[2].Value), P(pos.Groups[1]), 1.0);
            Assert.Equal(int.Parse(to.Groups[3].Value), P(pos.Groups[3]), 1.0);

            string[] locs = File.ReadAllLines(Path.Combine(run.ConfigDir, "pt_locs.csv"));
            Assert.Equal(Last(log, @"dumplocs: wrote (\d+) site"), (locs.Length - 1).ToString());
            Assert.StartsWith($"# worldX,worldZ,protectRadius ; center={pos.Groups[1].Value},{pos.Groups[3].Value} range=800", locs[0]);
            Assert.Contains("Beech1", File.ReadAllLines(Path.Combine(run.ConfigDir, "prefab_names.txt")));
            string[] veg = File.ReadAllLines(Path.Combine(run.ConfigDir, "pt_vegdump.txt"));
            Assert.Contains($"vegdump: {veg.Length - 1} vegetation entries matching 'Swamp'", log);
            Assert.All(veg.Skip(1), l => Assert.Contains("Swamp", l.Split('\t')[3]));
            Assert.Matches(@"loaded networked objects: (\d+) matching 'Beech' \(top 30\):\s+\1  Beech1", log);
            Assert.Contains("[PT] loc_probe at (0.0, 0.0)", log);
            Assert.Contains("[PT] final LocationFactor = 0.000", log);   // the start temple stands at the origin
            Assert.Equal(12, File.ReadAllLines(Path.Combine(run.ConfigDir, "pt_linedump.csv")).Length);
            Assert.Contains("bake interp = trilinear", log);
            Assert.Matches(@"lightfield: drew \d+ lit-air markers within 32m", log);
            Assert.Contains("debug viz cleared", log);
            Assert.DoesNotContain("exception", log);
        }

        [Fact]
        public void WithoutLocationsTheCorridorCommandsSaySo()
        {
            // A client of a server without the mod knows no locations.
            HostRun server = new HostRun(), client = new HostRun();
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            using var s = server.Start($"--server {port} --vanilla");
            Assert.True(s.WaitFor("server listening"), s.Output);
            string log = client.Run("pt_voronoi\npt_atriums\npt_gotoatrium\n", $"--connect 127.0.0.1:{port}");
            Assert.Contains("[PT] voronoi: locations not ready (need ≥3). Explore/generate first.", log);
            Assert.Contains("[PT] atriums: locations not ready (explore/generate first).", log);
            Assert.Contains("[PT] gotoatrium: no atriums (locations not ready, or network empty).", log);
            Assert.False(File.Exists(Path.Combine(client.ConfigDir, "pt_voronoi.png")));
        }

        [Fact]
        public void CorridorGraphCarvesTheAtrium()
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.ConfigDir);
            string cfg;
            using (var st = typeof(Plugin).Assembly.GetManifestResourceStream("ProceduralTerrain.biomes.cfg"))
                cfg = new StreamReader(st).ReadToEnd();
            cfg = cfg.Replace("[Pipeline]\nmodes = formation", "[Mode:canals]\ntype = surface_blobs\namplitude = 6\ncoverage = 1\nchain = 20\n"
                    + "chainstep = 4\nchainroute = 1\natriumradius = 12\natriummindepth = 5\n\n[Pipeline]\nmodes = formation,canals")
                .Replace("[Profile:Base]\nmodes = formation", "[Profile:Base]\nmodes = formation,canals")
                .Replace("composemode = 0 ", "composemode = 1 ");
            string path = Path.Combine(run.ConfigDir, "biomes.cfg"), csv = Path.Combine(run.ConfigDir, "pt_linedump.csv");
            File.WriteAllText(path, cfg);
            using var h = run.Start();
            Assert.True(h.WaitFor("Ready."), h.Output);
            h.Type("pt_gotoatrium 1");
            h.Type("wait 8");
            h.Type("pt_linedump 8 2");
            Assert.True(h.WaitFor("linedump: 5 samples"), h.Output);
            string[] off = File.ReadAllLines(csv);

            int mark = h.Output.Length;
            File.WriteAllText(path, cfg.Replace("corridorgraph = 0 ", "corridorgraph = 1 "));
            Assert.True(h.WaitFor("Config reloaded", 30, mark), h.Output);
            h.Type("wait 8");
            h.Type("pt_linedump 8 2");
            Assert.True(h.WaitFor("linedump: 5 samples", 60, mark), h.Output);
            string[] on = File.ReadAllLines(csv);
            h.Stop();
            // Same columns; at the atrium the carved surface drops from the ground to near the water (30 m).
            Assert.Equal(off[1].Split(',').Take(4), on[1].Split(',').Take(4));
            float surfOff = float.Parse(off[1].Split(',')[4], CultureInfo.InvariantCulture), surfOn = float.Parse(on[1].Split(',')[4], CultureInfo.InvariantCulture);
            Assert.True(surfOff > 40f && surfOn < 35f, string.Join("\n", off.Concat(on)));
        }
    }
}
