/*
 * Runs the host's debugging and map console commands, checking the PNG, CSV and text files they
 * write and the log lines they print. ReadPng and Rgb decode the host's uncompressed-filter RGBA
 * PNGs so that tests can look at single pixels. One test checks the location maps agree on where a
 * location lies by converting between pixel and world coordinates. Other tests pair a host server
 * with a client, or edit biomes.cfg while the host runs and compare pt_linedump output before and
 * after the reload.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace ProceduralTerrain.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// The signature check covers only bytes 1 to 3 ("PNG"), plus a minimum length of 100
        /// bytes.
        /// </summary>
        private static void AssertPng(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            Assert.True(b.Length > 100 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G', path);
        }

        // A map PNG's size and unfiltered RGBA rows, top row first, as the stand-in writes them.
        private static (int res, byte[] rows) ReadPng(string path)
        {
            // Chunks start after the 8-byte signature, and each is a 4-byte length, a 4-byte type,
            // n data bytes and a 4-byte CRC, hence the step n + 12. Only the type's first two
            // bytes are compared to find IDAT. The width is read at offset 16, the first IHDR
            // field, and stands in for both dimensions.
            byte[] b = File.ReadAllBytes(path);
            var idat = new MemoryStream();
            for (int i = 8, n; i < b.Length; i += n + 12)
            {
                n = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(i));
                if (b[i + 4] == 'I' && b[i + 5] == 'D') idat.Write(b, i + 8, n);
            }
            idat.Position = 0;
            var raw = new MemoryStream();
            // The IDAT data together form one zlib stream. The result is rows, each starting with
            // a filter byte.
            new ZLibStream(idat, CompressionMode.Decompress).CopyTo(raw);
            return (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), raw.ToArray());
        }

        private static bool Rgb((int res, byte[] rows) p, int x, int row, Func<byte, byte, byte, bool> test)
        {
            // A row is res * 4 + 1 bytes because of that filter byte. For res 512, x = 10 and row
            // = 2, the offset is 2 * 2049 + 1 + 40 = 4139.
            int o = row * (p.res * 4 + 1) + 1 + x * 4;
            return test(p.rows[o], p.rows[o + 1], p.rows[o + 2]);
        }

        private static bool LocationRed(byte r, byte g, byte b) => r > 200 && g < 60 && b < 60;

        private static double P(Group g) => double.Parse(g.Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// RightToLeft returns the last match in the log. With no match the group value is empty.
        /// </summary>
        private static string Last(string log, string pattern) => Regex.Match(log, pattern, RegexOptions.RightToLeft).Groups[1].Value;

        [Fact]
        public void MapCommandsWritePngsAndGotoAtriumMovesThePlayer()
        {
            var run = new HostRun();
            string log = run.Run("pt_noisemap 50\npt_forestmap 200\npt_locmap 1000\npt_canalmap 1000\npt_voronoi 2000 400 50 1\n"
                + "pt_gradmap 1 32\npt_atriums 2000\npt_gotoatrium 1\npos\npt_bake 100\nwait 12\npt_bakemap\n");
            foreach (string f in new[] { "pt_noise_raw", "pt_noise_warped", "pt_grad", "pt_sdf_slice", "pt_forest_raw", "pt_forest_mask",
                         "pt_locmap", "pt_canalmap", "pt_voronoi", "pt_bakemap" })
                AssertPng(Path.Combine(run.ConfigDir, f + ".png"));
            foreach (string f in new[] { "gradmap_height", "gradmap_smooth", "gradmap_field" })
                AssertPng(Path.Combine(run.GameDir, "BepInEx", f + ".png"));
            Assert.Contains("bakemap: 4/4 baked zones in window (centre 0,0,", log);
            // North up: the northmost whole location core of pt_locmap (1000 m around the player) is where the
            // canal and corridor maps, centred on the player too, draw a location.
            var loc = ReadPng(Path.Combine(run.ConfigDir, "pt_locmap.png"));
            // Scans rows 40 to 511 of the 512-pixel map in row-major order, so the first red pixel
            // found is the northmost below that margin.
            int top = Enumerable.Range(40 * 512, 472 * 512).First(i => Rgb(loc, i % 512, i / 512, LocationRed));
            // Collects red pixels within 29 pixels of that first one on both axes, which gives the
            // core of a single location.
            var core = Enumerable.Range(0, 512 * 512).Where(i => Math.Abs(i / 512 - top / 512) < 30 && Math.Abs(i % 512 - top % 512) < 30
                && Rgb(loc, i % 512, i / 512, LocationRed)).ToList();
            // A pixel is 1000/256 ≈ 3.9 m, centred on 255.5. The z sign flips because rows grow
            // southward. For example, a mean column of 300.5 gives wx = 45 * 3.906 ≈ 176 m east.
            double wx = (core.Average(i => i % 512) - 255.5) * 1000 / 256, wz = (255.5 - core.Average(i => i / 512)) * 1000 / 256;
            Assert.True(wz > 100, $"{wx},{wz}");
            foreach (var (map, range) in new[] { ("pt_canalmap", 1000.0), ("pt_voronoi", 2000.0) })
            {
                var png = ReadPng(Path.Combine(run.ConfigDir, map + ".png"));
                // Maps world back to pixels. For range 1000 and res 512, step is 3.906, and wx =
                // 176 lands in column (1176 / 3.906) ≈ 301.
                double step = range * 2 / png.res;
                Assert.True(Rgb(png, (int)Math.Round((wx + range) / step), (int)Math.Round((range - wz) / step), LocationRed), map);
            }
            // pt_bakemap fits its window's centre to the zones' origins, so the zones' squares lie north of it.
            var bake = ReadPng(Path.Combine(run.ConfigDir, "pt_bakemap.png"));
            var green = Enumerable.Range(0, bake.res * bake.res).Where(i => Rgb(bake, i % bake.res, i / bake.res, (r, g, b) => g > 200 && r < 100)).ToList();
            // The lowest plus the highest green row below res - 20 puts the rows' midpoint more
            // than 10 rows above the centre, meaning north of it.
            Assert.True(green.Count > 0 && green.Min() / bake.res + green.Max() / bake.res < bake.res - 20, $"{green.Min() / bake.res}..{green.Max() / bake.res}");
            Assert.Matches(@"canalmap: \d+ sites, [1-9]\d* coast seeds, routed [1-9]", log);
            Assert.Matches(@"voronoi \(global graph\): \d+ locs \(spacing 400, ≥25m clearance\) → \d+ verts / \d+ edges \([1-9]\d* steiner-touching\), "
                + @"\d+ junctions \(green\), [1-9]\d* network canals \(black\), [1-9]\d* atriums .*corridor MST [1-9]", log);

            // The nearest atrium listed is where pt_gotoatrium 1 puts the player, 3 m above its surface.
            var first = Regex.Match(log, @"nearest atriums .*\n  \((-?\d+), (-?\d+)\)  surfH=(-?\d+)");
            Assert.True(first.Success, log);
            Assert.Contains($"teleporting to atrium #1/", log);
            var pos = Regex.Match(log, @"Player position \(X,Y,Z\): \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)", RegexOptions.RightToLeft);
            // X and z must be within 1 m of the listed atrium, and y within 1.5 m of its surface
            // plus 3.
            Assert.Equal(int.Parse(first.Groups[1].Value), P(pos.Groups[1]), 1.0);
            Assert.Equal(int.Parse(first.Groups[2].Value), P(pos.Groups[3]), 1.0);
            Assert.Equal(int.Parse(first.Groups[3].Value) + 3, P(pos.Groups[2]), 1.5);
        }

        [Fact]
        public void FileAndPrintCommandsAndTheirUsageMessages()
        {
            var run = new HostRun();
            // pt_gotoloc and pt_carvezone are given no arguments so that their usage messages
            // appear.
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
            // The site count printed in the log must equal the CSV's lines minus the header.
            Assert.Equal(Last(log, @"dumplocs: wrote (\d+) site"), (locs.Length - 1).ToString());
            // The header has to repeat the player position exactly as pos printed it.
            Assert.StartsWith($"# worldX,worldZ,protectRadius ; center={pos.Groups[1].Value},{pos.Groups[3].Value} range=800", locs[0]);
            Assert.Contains("Beech1", File.ReadAllLines(Path.Combine(run.ConfigDir, "prefab_names.txt")));
            string[] veg = File.ReadAllLines(Path.Combine(run.ConfigDir, "pt_vegdump.txt"));
            Assert.Contains($"vegdump: {veg.Length - 1} vegetation entries matching 'Swamp'", log);
            // The fourth tab-separated field of every entry line must name Swamp.
            Assert.All(veg.Skip(1), l => Assert.Contains("Swamp", l.Split('\t')[3]));
            // The \1 backreference requires the count in the header to equal the count shown for
            // Beech1.
            Assert.Matches(@"loaded networked objects: (\d+) matching 'Beech' \(top 30\):\s+\1  Beech1", log);
            Assert.Contains("[PT] loc_probe at (0.0, 0.0)", log);
            Assert.Contains("[PT] final LocationFactor = 0.000", log);   // the start temple stands at the origin
            // pt_linedump 10 1 samples 0 to 10 in steps of 1, giving 11 rows plus a header.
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
            // Binding port 0 lets the OS choose a free port. The listener is stopped so that the
            // server can bind the port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The server runs with --vanilla, so the client receives no locations from it.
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
            // Adds a canals mode before [Pipeline], puts it in the pipeline and the Base profile,
            // and switches composemode to 1. Each Replace needs the embedded text exactly,
            // including the trailing space.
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
            // pt_linedump 8 2 samples 0, 2, 4, 6 and 8, which is where the "5 samples" comes from.
            Assert.True(h.WaitFor("linedump: 5 samples"), h.Output);
            // Read now because the second linedump overwrites the same CSV.
            string[] off = File.ReadAllLines(csv);

            // Later waits start at this offset, so the first "Config reloaded" and "linedump"
            // lines cannot satisfy them.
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
