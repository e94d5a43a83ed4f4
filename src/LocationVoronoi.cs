/*
 * Builds and caches a corridor graph from the known location positions and a canal/atrium network
 * derived from it, both in the XZ plane with Vector2.y standing for world z. Get deduplicates the
 * sites, adds lattice points, and turns CanalRouter's Delaunay triangulation into Voronoi vertices
 * and edges. GetNetwork takes that graph, keeps a sea-avoiding spanning forest from BuildMST,
 * walks it into corridors, clusters junctions into atriums and routes canals through RoutePath.
 * Both caches and the stats string share one lock, and a network is rebuilt whenever Get returns a
 * different graph object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ProceduralTerrain;

public partial class Plugin
{
    /// <summary>
    /// The corridor graph: the Voronoi diagram of the cached location sites, plus an optional jittered
    /// Steiner lattice (its points closer than extR + clearance to a location dropped). Corridors run
    /// along Voronoi edges, between the locations. On top of it sits the canal/atrium network: a
    /// length-weighted MST of the graph, atriums where at least three of its corridors converge, and
    /// canals routed inland from its coastal exits. Graphs and networks are cached until Invalidate().
    /// </summary>
    internal static class LocationVoronoi
    {
        /// <summary>
        /// A and B index Graph.Verts; Length is their Euclidean distance and is the weight BuildMST
        /// sorts by.
        /// </summary>
        public struct Edge { public int A, B; public bool Steiner; public float Length; }

        public sealed class Graph
        {
            /// <summary>
            /// Voronoi vertices that survived the bounding cut in Build, compacted so edge indices
            /// stay dense.
            /// </summary>
            public Vector2[] Verts;
            public Edge[] Edges;
            internal (Vector2 pos, float r)[] Sites;   // the locations (deduplicated), for routing clearance
            internal int LocCount;                     // _locationPositions.Count at build time (staleness)
        }

        /// <summary>
        /// Conv is the number of corridors leaving the merged junction cluster; Links holds
        /// positions of atriums reached by a corridor, or null when there are none.
        /// </summary>
        public sealed class Atrium { public Vector2 Pos; public int Conv; public Vector2[] Links; }

        public sealed class Network
        {
            internal Graph Graph;
            internal string Stats;
            public readonly List<Vector3[]> Canals = new List<Vector3[]>();
            public readonly List<Atrium> Atriums = new List<Atrium>();

            /// <summary>Canals with a segment within r of c.</summary>
            public void CanalsNear(Vector2 c, float r, List<Vector3[]> outp)
            {
                // Each canal is tested segment by segment in XZ, its last point acting as a
                // zero-length segment; the break adds a canal at most once.
                foreach (var cp in Canals)
                    for (int k = 0; k < cp.Length; k++)
                    {
                        var a = new Vector2(cp[k].x, cp[k].z);
                        var d = k + 1 < cp.Length ? new Vector2(cp[k + 1].x, cp[k + 1].z) : a;
                        var ab = d - a;
                        // t is the projection of c clamped to 0..1, so distance is measured to the
                        // nearest point on the segment, not the infinite line.
                        float t = ab.sqrMagnitude > 1e-9f ? Mathf.Clamp01(Vector2.Dot(c - a, ab) / ab.sqrMagnitude) : 0f;
                        if ((a + ab * t - c).sqrMagnitude <= r * r) { outp.Add(cp); break; }
                    }
            }

            public void AtriumsNear(Vector2 c, float r, List<Atrium> outp)
            {
                foreach (var a in Atriums) if ((a.Pos - c).sqrMagnitude <= r * r) outp.Add(a);
            }
        }

        /// <summary>
        /// Holds the funnel text of the network GetNetwork last returned, or a marker after startup
        /// or Invalidate.
        /// </summary>
        internal static string _netBuildStats = "(not built)";
        private static readonly object _lock = new object();
        private static readonly Dictionary<(float, float), Graph> _graphs = new Dictionary<(float, float), Graph>();
        /// <summary>
        /// Keyed on every GetNetwork parameter with exact float equality, so a slightly different
        /// value builds a separate network.
        /// </summary>
        private static readonly Dictionary<(float, float, float, float, float, float, float, float, int), Network> _nets =
            new Dictionary<(float, float, float, float, float, float, float, float, int), Network>();
        private const int MaxSteiner = 4000;   // the lattice is coarsened past this many points (Bowyer-Watson is ~n²)

        public static void Invalidate()
        {
            lock (_lock) { _graphs.Clear(); _nets.Clear(); _netBuildStats = "(invalidated)"; }
        }

        /// <summary>The graph for this lattice spacing and clearance, or null with fewer than 3 locations.</summary>
        public static Graph Get(float steinerSpacing, float clearance)
        {
            // The lock is re-entrant, which GetNetwork relies on when it calls Get while already
            // holding it.
            lock (_lock)
            {
                var key = (steinerSpacing, clearance);
                int n = _locationPositions.Count;
                // Staleness is judged only by the location count, compared against the raw
                // pre-deduplication count that Build stores.
                if (_graphs.TryGetValue(key, out var g) && g.LocCount == n) return g;
                g = Build(steinerSpacing, clearance);
                // A null result removes any old entry, so a later call tries the build again.
                if (g != null) _graphs[key] = g; else _graphs.Remove(key);
                return g;
            }
        }

        private static Graph Build(float spacing, float clearance)
        {
            var raw = _locationPositions.ToArray();
            var seen = new HashSet<(int, int)>();
            var sites = new List<(Vector2 pos, float r)>();
            foreach (var (p, r) in raw)
                if (seen.Add((Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y)))) sites.Add((p, r));
            if (sites.Count < 3) return null;

            var pts = sites.Select(s => s.pos).ToList();
            // Locations occupy indices below nLoc and lattice points are appended after them; the
            // Steiner test in the edge loop depends on this order.
            int nLoc = pts.Count;
            float minX = pts.Min(p => p.x), maxX = pts.Max(p => p.x), minZ = pts.Min(p => p.y), maxZ = pts.Max(p => p.y);
            if (spacing > 0f)
            {
                float sp = spacing;
                // Counts lattice cells over the box widened by one spacing per side; past
                // MaxSteiner the spacing grows by the square root of the excess. A 10000 m square
                // at spacing 100 gives 10404 cells, so sp becomes about 161 m.
                float cells = (maxX - minX + 2f * sp) * (maxZ - minZ + 2f * sp) / (sp * sp);
                if (cells > MaxSteiner) sp *= Mathf.Sqrt(cells / MaxSteiner);
                for (int i = 0; minX - sp + i * sp <= maxX + sp; i++)
                    for (int j = 0; minZ - sp + j * sp <= maxZ + sp; j++)
                    {
                        // Jitter (±0.35 spacing) keeps the lattice off co-circular degeneracies.
                        var q = new Vector2(minX - sp + (i + 0.7f * (HashNoise01(i, j, 1) - 0.5f)) * sp,
                                            minZ - sp + (j + 0.7f * (HashNoise01(i, j, 2) - 0.5f)) * sp);
                        // A lattice point survives only at least r + clearance from every site;
                        // the strict test keeps a point exactly on that circle.
                        bool clear = true;
                        foreach (var (p, r) in sites)
                            if ((q - p).sqrMagnitude < (r + clearance) * (r + clearance)) { clear = false; break; }
                        if (clear) pts.Add(q);
                    }
            }

            var vpts = VList(pts);
            var tris = CanalRouter.Delaunay(vpts);
            // As used below, vv holds one circumcentre per triangle and ve pairs triangles sharing
            // a Delaunay edge, so both index into tris.
            var (vv, ve) = CanalRouter.Voronoi(tris, vpts);
            // Hull triangles put circumcentres far outside; keep vertices near the sites.
            float bound = pts.Max(p => p.magnitude) + Mathf.Max(spacing, 500f);
            var remap = new int[vv.Count];
            var verts = new List<Vector2>();
            for (int i = 0; i < vv.Count; i++)
            {
                var p = new Vector2((float)vv[i].x, (float)vv[i].z);
                // remap is -1 for a dropped vertex, and the edge loop skips any edge touching one.
                remap[i] = p.magnitude <= bound ? verts.Count : -1;
                if (remap[i] >= 0) verts.Add(p);
            }
            var edges = new List<Edge>();
            foreach (var (ta, tb) in ve)
            {
                int a = remap[ta], b = remap[tb];
                if (a < 0 || b < 0) continue;
                // The Voronoi edge is dual to the Delaunay edge the two triangles share; it is a
                // Steiner edge when that edge has a lattice point as an end.
                bool st = false;
                foreach (int s in tris[ta]) if (s >= nLoc && Array.IndexOf(tris[tb], s) >= 0) st = true;
                edges.Add(new Edge { A = a, B = b, Steiner = st, Length = Vector2.Distance(verts[a], verts[b]) });
            }
            // LocCount is raw.Length rather than sites.Count so Get's count comparison still
            // matches when duplicates were dropped.
            return new Graph { Verts = verts.ToArray(), Edges = edges.ToArray(), Sites = sites.ToArray(), LocCount = raw.Length };
        }

        /// <summary>Edge indices of a length-weighted minimum spanning forest (Kruskal); with excludeSea, edges
        /// lying fully at sea (every sample below the water level) are left out, so coastal exits stay.</summary>
        public static IEnumerable<int> BuildMST(Graph g, bool excludeSea)
        {
            var wg = WorldGenerator.instance;
            var parent = Enumerable.Range(0, g.Verts.Length).ToArray();
            // Union-find with path halving: each step repoints x to its grandparent, flattening
            // the tree as it climbs.
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            var res = new List<int>();
            foreach (int ei in Enumerable.Range(0, g.Edges.Length).OrderBy(i => g.Edges[i].Length))
            {
                var e = g.Edges[ei];
                int ra = Find(e.A), rb = Find(e.B);
                // The cycle test runs first, so AtSea samples heights only for edges that would
                // join two components.
                if (ra == rb) continue;
                // A skipped sea edge joins nothing, so the result can split into several trees;
                // with no world generator nothing is excluded.
                if (excludeSea && wg != null && AtSea(wg, g.Verts[e.A], g.Verts[e.B], RiverWaterLevel)) continue;
                parent[ra] = rb;
                res.Add(ei);
            }
            return res;
        }

        private static bool AtSea(WorldGenerator wg, Vector2 a, Vector2 b, float water)
        {
            // At least two intervals, else one per 25 m; a 60 m edge gives n = 3 and samples at 0,
            // 20, 40 and 60 m. Any sample at or above water makes it land.
            int n = Mathf.Max(2, Mathf.CeilToInt(Vector2.Distance(a, b) / 25f));
            for (int k = 0; k <= n; k++)
            {
                var p = Vector2.Lerp(a, b, (float)k / n);
                if (wg.GetHeight(p.x, p.y) >= water) return false;
            }
            return true;
        }

        /// <summary>The canal/atrium network, cached per parameter set; null while locations or the world
        /// generator are not ready.</summary>
        public static Network GetNetwork(float steiner, float clearance, float density, float mergeRadius,
            float atriumClearance, float minHeight, float waterLevel, float reach, int biomeMask)
        {
            var wg = WorldGenerator.instance;
            if (wg == null) return null;
            lock (_lock)
            {
                var g = Get(steiner, clearance);
                if (g == null) return null;
                var key = (steiner, clearance, density, mergeRadius, atriumClearance, minHeight, waterLevel, reach, biomeMask);
                // A cached network is reused only while it references the exact graph Get
                // returned; a rebuilt graph forces a rebuild here too.
                if (!_nets.TryGetValue(key, out var net) || net.Graph != g)
                    _nets[key] = net = BuildNetwork(g, wg, density, mergeRadius, atriumClearance, minHeight, waterLevel, reach, biomeMask);
                _netBuildStats = net.Stats;   // the funnel of the network last asked for
                return net;
            }
        }

        private static Network BuildNetwork(Graph g, WorldGenerator wg, float density, float mergeRadius,
            float atriumClearance, float minHeight, float water, float reach, int biomeMask)
        {
            var net = new Network { Graph = g };
            int nv = g.Verts.Length;
            var mst = BuildMST(g, true).ToList();
            // Undirected adjacency over MST edges only, each stored at both ends with its edge
            // index so chain walks avoid stepping back.
            var adj = new List<(int to, int e)>[nv];
            for (int i = 0; i < nv; i++) adj[i] = new List<(int, int)>();
            foreach (int ei in mst) { var e = g.Edges[ei]; adj[e.A].Add((e.B, ei)); adj[e.B].Add((e.A, ei)); }

            // Corridors: MST chains between vertices whose degree is not 2.
            var chains = new List<(int a, int b)>();
            var used = new HashSet<int>();
            for (int v = 0; v < nv; v++)
            {
                if (adj[v].Count == 2 || adj[v].Count == 0) continue;
                foreach (var (to, e0) in adj[v])
                {
                    // Every edge of a walked chain lands in used, so the same chain met from its
                    // far end is skipped at its first edge. Junction v to degree-2 u to leaf w
                    // yields one chain (v, w).
                    if (!used.Add(e0)) continue;
                    int cur = to, last = e0;
                    // Ends because the forest has no cycles, so a run of degree-2 vertices must
                    // reach a leaf or junction.
                    while (adj[cur].Count == 2)
                    {
                        var nx = adj[cur][0].e == last ? adj[cur][1] : adj[cur][0];
                        used.Add(nx.e); last = nx.e; cur = nx.to;
                    }
                    chains.Add((v, cur));
                }
            }

            // Junctions (MST degree ≥ 3) clustered greedily within mergeRadius.
            var cluster = Enumerable.Repeat(-1, nv).ToArray();
            var cSum = new List<Vector2>(); var cN = new List<int>(); var cSeed = new List<Vector2>();
            int junctions = 0;
            for (int v = 0; v < nv; v++)
            {
                if (adj[v].Count < 3) continue;
                junctions++;
                int c = -1;
                // Greedy in vertex order: a junction joins the first cluster whose seed (its first
                // member) lies within mergeRadius, else seeds a new one; mergeRadius 0 or less
                // keeps each junction alone.
                for (int k = 0; k < cSeed.Count && mergeRadius > 0f; k++)
                    if ((cSeed[k] - g.Verts[v]).sqrMagnitude <= mergeRadius * mergeRadius) { c = k; break; }
                if (c < 0) { c = cSeed.Count; cSeed.Add(g.Verts[v]); cSum.Add(Vector2.zero); cN.Add(0); }
                cluster[v] = c; cSum[c] += g.Verts[v]; cN[c]++;
            }
            // Conv counts the corridors leaving a cluster; a corridor joining two clusters links them.
            var conv = new int[cSeed.Count];
            var links = Enumerable.Range(0, cSeed.Count).Select(_ => new HashSet<int>()).ToArray();
            foreach (var (a, b) in chains)
            {
                int ca = cluster[a], cb = cluster[b];
                // Chains inside one cluster, and leaf-to-leaf chains (both -1), are not corridors.
                // Two merged degree-3 junctions joined by one chain leave 4 outgoing corridors, so
                // Conv is 4.
                if (ca == cb) continue;
                if (ca >= 0) conv[ca]++;
                if (cb >= 0) conv[cb]++;
                if (ca >= 0 && cb >= 0) { links[ca].Add(cb); links[cb].Add(ca); }
            }

            int nConv = 0, nHigh = 0, nBiome = 0;
            var atriumOf = new Atrium[cSeed.Count];
            for (int c = 0; c < cSeed.Count; c++)
            {
                // Each later filter step bumps its own counter, giving the survivor counts in
                // Stats.
                if (conv[c] < 3) continue;
                nConv++;
                var p = cSum[c] / cN[c];
                if (wg.GetHeight(p.x, p.y) - water < minHeight) continue;
                nHigh++;
                if (biomeMask != 0 && (biomeMask & (int)wg.GetBiome(p.x, p.y, 0.02f, false)) == 0) continue;
                nBiome++;
                bool clear = true;
                foreach (var (sp, r) in g.Sites)
                {
                    // Clearance uses the larger of the site radius and LocProtectR, plus
                    // atriumClearance.
                    float rr = Mathf.Max(r, LocProtectR) + atriumClearance;
                    if ((sp - p).sqrMagnitude < rr * rr) { clear = false; break; }
                }
                if (!clear) continue;
                net.Atriums.Add(atriumOf[c] = new Atrium { Pos = p, Conv = conv[c] });
            }
            for (int c = 0; c < cSeed.Count; c++)
            {
                if (atriumOf[c] == null) continue;
                // Links keep only clusters that became atriums, stored as positions rather than
                // indices.
                var lk = links[c].Where(o => atriumOf[o] != null).Select(o => atriumOf[o].Pos).ToArray();
                atriumOf[c].Links = lk.Length > 0 ? lk : null;
            }

            // Canals: from each coastal exit (an MST edge with one end below water), routed inland up to reach;
            // density thins the exits by a position hash.
            int exits = 0, seeded = 0;
            var done = new HashSet<int>();
            if (reach > 0f)
                foreach (int ei in mst)
                {
                    var e = g.Edges[ei];
                    bool wa = wg.GetHeight(g.Verts[e.A].x, g.Verts[e.A].y) < water, wb = wg.GetHeight(g.Verts[e.B].x, g.Verts[e.B].y) < water;
                    // A coastal exit has exactly one end strictly below water; that end is where
                    // the canal starts.
                    if (wa == wb) continue;
                    int sea = wa ? e.A : e.B, land = wa ? e.B : e.A;
                    // done is filled before the density test, so a sea vertex on several MST edges
                    // is counted and tried once, even when thinned out.
                    if (!done.Add(sea)) continue;
                    exits++;
                    var sp = g.Verts[sea];
                    // Density 1 or more keeps every exit; otherwise an exit survives when the hash
                    // of its rounded position (channel 7) is below density.
                    if (density < 1f && HashNoise01(Mathf.RoundToInt(sp.x), Mathf.RoundToInt(sp.y), 7) >= density) continue;
                    seeded++;
                    // MinProgress is half the reach capped at 80: reach 100 gives 50, reach 400
                    // gives 80.
                    var pr = new CanalRouter.Params { InlandGoal = reach, MinProgress = Math.Min(80.0, 0.5 * reach) };
                    pr.ClearR0 = Math.Max(pr.ClearR0, atriumClearance);
                    // The start direction points from the sea vertex toward its land neighbour.
                    var route = RoutePath(g, sp, (g.Verts[land] - sp).normalized, pr, water);
                    if (route != null) net.Canals.Add(route.ToArray());
                }

            net.Stats = $"{nv} verts / {g.Edges.Length} edges → MST {mst.Count} → {chains.Count} corridors; " +
                             $"{junctions} junctions → {cSeed.Count} merged (r {mergeRadius:F0}) → {nConv} conv≥3 → {nHigh} ≥{minHeight:F0}m above water → " +
                             $"{nBiome} in biome mask → {net.Atriums.Count} atriums clear of locations; " +
                             $"{exits} coastal exits → {seeded} kept (density {density:F2}) → {net.Canals.Count} canals (reach {reach:F0})";
            return net;
        }

        /// <summary>A canal from endXZ (its coastal end) heading along startDir, routed over the graph's vertices
        /// within InlandGoal + 300 m, avoiding the locations there; points at waterLevel, or null.</summary>
        public static List<Vector3> RoutePath(Graph g, Vector2 endXZ, Vector2 startDir, CanalRouter.Params opts, float waterLevel)
        {
            if (g == null || opts == null) return null;
            // Routing uses only vertices within InlandGoal + 300 m of the coastal end, e.g. 800 m
            // for reach 500; idx maps global indices to local ones, -1 outside.
            float cut = (float)opts.InlandGoal + 300f;
            var idx = new int[g.Verts.Length];
            var local = new List<Vector2>();
            for (int i = 0; i < idx.Length; i++)
            {
                idx[i] = (g.Verts[i] - endXZ).sqrMagnitude <= cut * cut ? local.Count : -1;
                if (idx[i] >= 0) local.Add(g.Verts[i]);
            }
            if (local.Count < 2) return null;
            var edges = new List<(int, int)>();
            foreach (var e in g.Edges) if (idx[e.A] >= 0 && idx[e.B] >= 0) edges.Add((idx[e.A], idx[e.B]));
            var sites = new List<CanalRouter.Site>();
            foreach (var (p, r) in g.Sites)
                if ((p - endXZ).sqrMagnitude <= cut * cut) sites.Add(new CanalRouter.Site(p.x, p.y, Mathf.Max(r, LocProtectR)));

            var path = CanalRouter.RouteOne(VList(local), edges, new CanalRouter.V(endXZ.x, endXZ.y), new CanalRouter.V(startDir.x, startDir.y),
                opts, v => CanalRouter.GroundClearance(v, sites), (a, b) => CanalRouter.EdgeCost(a, b, sites, opts));
            if (path == null) return null;
            // Smoothing can leave fewer than two points, which cannot form a canal.
            var smooth = CanalRouter.Chaikin(path, opts.Smooth);
            if (smooth.Count < 2) return null;
            var res = new List<Vector3>(smooth.Count);
            foreach (var v in smooth) res.Add(new Vector3((float)v.x, waterLevel, (float)v.z));
            return res;
        }

        /// <summary>
        /// Vector2.y becomes the second component of CanalRouter.V, which the code reads back as z.
        /// </summary>
        private static List<CanalRouter.V> VList(List<Vector2> pts) => pts.Select(p => new CanalRouter.V(p.x, p.y)).ToList();
    }
}
