using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ProceduralTerrain.Tests
{
    public class VegetationTests
    {
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static HostRun WithConfig(string file, string text)
        {
            var run = new HostRun();
            Directory.CreateDirectory(run.ConfigDir);
            File.WriteAllText(Path.Combine(run.ConfigDir, file), text);
            return run;
        }

        [Fact]
        public void TreesAndLocationsStandOnTheCarvedSurface()
        {
            HostRun run = WithConfig("placements.cfg", "[Location]\nprotectlocations = 0\nflatplanelocations = 0\napplygroundwork = 0\n");
            string log = run.Run("find (Clone)\nfind StartTemple\npt_linedump 1 1\ngoto 0 90 0\nwait 0.3\nfind Terrain_lod\nfind _Mist\n"
                + "goto 0 40 0\nwait 0.3\nfind Terrain_lod\n");
            // A conformed spot moved by more than half a metre from the stand-in's height has an object at the new height.
            var objs = Regex.Matches(log, @"^\w+\(Clone\) \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)", RegexOptions.Multiline)
                .Select(m => (x: F(m.Groups[1].Value), y: F(m.Groups[2].Value), z: F(m.Groups[3].Value))).ToList();
            bool onCarved = Regex.Matches(log, @"CONFORM \((-?\d+),(-?\d+)\) snapY (-?[\d.]+)→(-?[\d.]+) n\.y=[\d.]+ keep")
                .Any(m => Math.Abs(F(m.Groups[3].Value) - F(m.Groups[4].Value)) > 0.5f
                    && objs.Any(o => Math.Round(o.x) == F(m.Groups[1].Value) && Math.Round(o.z) == F(m.Groups[2].Value)
                        && Math.Abs(o.y - F(m.Groups[4].Value)) < 0.06f));
            Assert.True(onCarved, log);
            // The start temple (the player stands at its centre) is on the carved surface, not the stand-in's height.
            float templeY = F(Regex.Match(log, @"^StartTemple \(0\.00, (-?[\d.]+), 0\.00\)", RegexOptions.Multiline).Groups[1].Value);
            string[] row = File.ReadAllLines(Path.Combine(run.ConfigDir, "pt_linedump.csv"))[1].Split(',');
            Assert.True(Math.Abs(templeY - F(row[4])) < 0.1f && F(row[4]) - F(row[3]) > 1f, string.Join(",", row) + " temple " + templeY);
            // Without hidelodmeshes/hidemist the distant terrain and the mist stay above ground; underground
            // (lodunderground) the distant terrain is hidden.
            string above = log.Substring(log.IndexOf("> goto 0 90 0")), under = log.Substring(log.IndexOf("> goto 0 40 0"));
            Assert.Contains("Terrain_lod (0.00, 0.00, 0.00) active=True", above);
            Assert.Matches(@"_Mist \(.*\) active=True particles=[1-9]", above);
            Assert.Contains("Terrain_lod (0.00, 0.00, 0.00) active=False", under);
        }

        [Fact]
        public void ClientKnobsForceTheSeedOfNewWorldsAndHideLodAndMist()
        {
            HostRun run = WithConfig("client.cfg", "[Debug]\nseed = forcedseed\nhidelodmeshes = 1\nhidemist = 1\n");
            string log = run.Run("goto 0 90 0\nwait 1.5\nfind Terrain_lod\nfind _Mist\npt_dumpprefabs\n");
            Assert.Contains("PT SEED OVERRIDE ════════ new world forced to seed \"forcedseed\"", log);
            Assert.Contains("[Game] world 'Dev' seed 'forcedseed'", log);
            Assert.Contains("Terrain_lod (0.00, 0.00, 0.00) active=False", log);
            Assert.Contains("hideMist ON", log);
            Assert.Matches(@"_Mist \(.*\) active=True particles=0\b", log);
            // ZNetScene's Awake got the cave dust-mote prefab.
            Assert.Contains("PT_DustMotes", File.ReadAllText(Path.Combine(run.ConfigDir, "prefab_names.txt")));
            // A saved world keeps its seed: another forced seed is not applied to it.
            File.WriteAllText(Path.Combine(run.ConfigDir, "client.cfg"), "[Debug]\nseed = otherseed\n");
            log = run.Run("pos\n");
            Assert.DoesNotContain("PT SEED OVERRIDE", log);
            Assert.Contains("[Game] world 'Dev' seed 'forcedseed'", log);
        }

        [Fact]
        public void CaveContentSpawnsWithoutVegetationAndItsTagsApplyWhenObjectsWake()
        {
            HostRun run = WithConfig("placements.cfg", "[CaveContent]\nenabled = 1\n"
                + "[Placement:flint]\nkind = object\nbiome = Mountain\nprefab = Pickable_Flint\ninert = 1\nweight = 7\ndepthfull = 60\n"
                + "[Placement:wolf]\nkind = spawner\nbiome = Mountain\nprefab = Spawner_Ulv\ncreature = Wolf\nweight = 8\ncap = 7\nfloor = 1\ndepthfull = 60\n"
                + "[Vegetation]\ndisable = 1\n");
            string log = run.Run("pt_gotoloc MountainGrave01\nwait 5\npt_spawncount\ngoto -300 -2800\nwait 2\n"
                + "pt_gotoloc MountainGrave01\nwait 3\npt_spawncount\n", "--debug");
            Assert.Contains("[PT-cave] resolve wolf (Spawner): pool=1/1 [Spawner_Ulv] → Wolf", log);
            Assert.Matches(@"\[PT-cave\] zone \(-?\d+,-?\d+\):.* wolf=\d", log);
            Assert.Matches(@"\[PT-cave\] zone \(-?\d+,-?\d+\):.* flint=\d", log);
            Assert.Contains("disableVeg=True", log);
            string first = log.Substring(log.IndexOf("> pt_spawncount"));
            first = first.Substring(0, first.IndexOf("> goto"));
            Assert.Matches(@"\d+  Spawner_Ulv", first);
            Assert.DoesNotContain("FirTree", first);
            // Back in the generated zones nothing is placed again: the objects come back from their ZDOs and
            // their tags act on wake (flint stripped, the spawners make wolves instead of their own Ulv).
            string back = log.Substring(log.LastIndexOf("> pt_gotoloc"));
            Assert.DoesNotContain("PlaceVegetation", back);
            Assert.Contains("[PT-cave] inert: stripped Pickable from Pickable_Flint(Clone)", back);
            Assert.Matches(@"\d+  Wolf", back);
            Assert.DoesNotMatch(@"\d+  Ulv\b", back);
        }
    }
}
