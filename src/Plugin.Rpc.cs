/*
 * Runs the plug-in's networking between server and clients over routed RPCs. The server sends its
 * biome and placement config text, its location instances and its bake file to clients, and runs
 * bake commands only for admins. Clients apply the received config, rebuild location instances
 * from prefab hashes and download the bake in chunks; each of these paths ends by setting
 * _hotReloadPending so terrain is recarved. The bake download is a chain of messages: a query
 * carrying the client's cfg hash, an info reply with a size, a request, the chunks, then an end
 * message. SDF gradient helpers and distance-based location falloff helpers sit alongside.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace ProceduralTerrain
{
    public partial class Plugin : BaseUnityPlugin
    {
        // SDF gradient at a voxel; missing neighbours fall back to the centre sample.
        private static Vector3 GradientNormal(ZoneField e, int ix, int iz, int cyAbs, int width)
        {
            // A NaN from SdfByte means no sample there; a missing centre is treated as 0 so the
            // fallbacks below still give finite differences.
            float centre = SdfByte(e, ix, iz, cyAbs, width);
            if (float.IsNaN(centre)) centre = 0f;

            // A neighbour without data returns the centre value, so that side of the central
            // difference adds zero instead of NaN.
            float Sample(int x, int z, int y)
            {
                float v = SdfByte(e, x, z, y, width);
                return float.IsNaN(v) ? centre : v;
            }

            // Central differences across two voxels. SdfByte takes (x, z, y), so the middle
            // component comes from the cyAbs neighbours and the result is in x, y, z order.
            var grad = new Vector3(
                Sample(ix + 1, iz, cyAbs) - Sample(ix - 1, iz, cyAbs),
                Sample(ix, iz, cyAbs + 1) - Sample(ix, iz, cyAbs - 1),
                Sample(ix, iz + 1, cyAbs) - Sample(ix, iz - 1, cyAbs));
            // A flat or fully missing neighbourhood has no direction, so it defaults to straight
            // up.
            return grad.sqrMagnitude < 1e-6f ? Vector3.up : grad.normalized;
        }

        // As GradientNormal, also returning the gradient magnitude and the
        // estimated distance (in voxels) from the centre sample to the surface.
        private static Vector3 GradientNormalSnap(ZoneField e, int ix, int iz, int cyAbs, int width,
            out float distVox, out float gm)
        {
            float centre = SdfByte(e, ix, iz, cyAbs, width);
            if (float.IsNaN(centre)) centre = 0f;

            float Sample(int x, int z, int y)
            {
                float v = SdfByte(e, x, z, y, width);
                return float.IsNaN(v) ? centre : v;
            }

            var grad = new Vector3(
                Sample(ix + 1, iz, cyAbs) - Sample(ix - 1, iz, cyAbs),
                Sample(ix, iz, cyAbs + 1) - Sample(ix, iz, cyAbs - 1),
                Sample(ix, iz + 1, cyAbs) - Sample(ix, iz - 1, cyAbs));
            gm = grad.magnitude;
            // Below this magnitude the division would blow up, so the distance is reported as 0
            // with an upward normal.
            if (gm < 0.0001f)
            {
                distVox = 0f;
                return Vector3.up;
            }
            // The differences span two voxels, so gm * 0.5 is the slope per voxel and centre
            // divided by it is a linear distance estimate: centre 0.6 with gm 2 gives 0.6 voxels.
            // Moving -distVox along the returned normal reaches the estimated zero crossing.
            distVox = centre / (gm * 0.5f);
            return grad / gm;
        }

        // Reads (position, exterior radius, prefab hash) of every live location
        // instance via reflection on ZoneSystem.m_locationInstances.
        private static List<(Vector3 pos, float extR, int hash)> ReadLocationInstances()
        {
            var result = new List<(Vector3 pos, float extR, int hash)>();
            var zs = ZoneSystem.instance;
            if (zs == null || _locationInstancesField == null) return result;

            object dict = _locationInstancesField.GetValue(zs);
            if (dict == null) return result;
            // The dictionary is read through its Values property by reflection, so only
            // IEnumerable is relied on for its value type.
            if (!(dict.GetType().GetProperty("Values")?.GetValue(dict) is System.Collections.IEnumerable values))
                return result;

            FieldInfo posField = null, locField = null;
            foreach (object inst in values)
            {
                if (inst == null) continue;
                // The field handles are looked up once from the first non-null instance and reused
                // for the rest of the loop.
                if (posField == null) posField = inst.GetType().GetField("m_position");
                if (locField == null) locField = inst.GetType().GetField("m_location");
                if (!(posField?.GetValue(inst) is Vector3 pos)) continue;
                var zloc = locField?.GetValue(inst) as ZoneSystem.ZoneLocation;
                // An instance without a ZoneLocation is still listed, with radius 0 and hash 0;
                // RPC_ReceiveLocationList treats hash 0 as unknown.
                float extR = zloc != null ? zloc.m_exteriorRadius : 0f;
                int hash = zloc != null ? zloc.m_prefabName.GetStableHashCode() : 0;
                result.Add((pos, extR, hash));
            }
            return result;
        }

        private static void BuildLocationCache()
        {
            // Once built, later calls do nothing while _locationsCached stays true.
            if (_locationsCached) return;
            var zs = ZoneSystem.instance;
            if (zs == null || !zs.LocationsGenerated) return;

            var instances = ReadLocationInstances();
            // An empty list leaves the cache unbuilt, so a later call tries again.
            if (instances.Count == 0) return;

            _locationPositions.Clear();
            foreach (var (pos, extR, _) in instances)
                _locationPositions.Add((new Vector2(pos.x, pos.z), extR));

            _locationsCached = true;
            // Requests a recarve so terrain produced before the cache existed is redone with the
            // locations.
            _hotReloadPending = true;
            Log.LogInfo($"[ProceduralTerrain] Location cache built: {_locationPositions.Count} location(s) loaded.");
        }


        // ---- Location protect ----
        // Radius enlarged by terrain modifiers near each location centre, so
        // modifiers sticking past the exterior radius stay covered. 4m slack.
        private static float LocProtectRadius(Vector2 pos, float extR)
        {
            // Starts from the larger of the exterior radius and LocProtectR. It then grows to the
            // far edge of each modifier whose near edge lies no more than 4 m outside the current
            // radius. r grows during the loop, so later modifiers are tested against the larger
            // value and skipped ones are not rechecked. Example: r 20, modifier at distance 22
            // with radius 3; 22 is not above 27, so r becomes 25.
            float r = Mathf.Max(extR, LocProtectR);
            var mods = TerrainModifier.GetAllInstances();
            for (int i = 0; i < mods.Count; i++)
            {
                TerrainModifier m = mods[i];
                if (m == null) continue;
                var tp = m.transform.position;
                // pos.y holds the location's world z, since positions are stored as (x, z).
                float dx = tp.x - pos.x, dz = tp.z - pos.y;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                float mr = m.GetRadius();
                if (d > r + mr + 4f) continue;
                float need = d + mr;
                if (need > r) r = need;
            }
            return r;
        }

        // Blend width: at least LocFadeR, or twice the exterior radius if larger.
        internal static float LocFade(float extR) =>
            Mathf.Max(LocFadeR, extR * 2f);

        // Location blend: 0 inside protect+ext radius, ramps to 1 across blend width.
        private static float LocFactor(
            (Vector2 pos, float extR) loc, float worldX, float worldZ)
        {
            float dx = worldX - loc.pos.x, dz = worldZ - loc.pos.y;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            // Example, assuming LocProtectR is below 30 and LocFadeR below 60: with extR 30, a
            // point 75 m away gives (75 - 30) / 60 = 0.75. Anything within 30 m gives 0, and
            // anything beyond 90 m gives 1.
            float inner = Mathf.Max(loc.extR, LocProtectR);
            return Mathf.Clamp01((d - inner) / LocFade(loc.extR));
        }

        /// <summary>
        /// Plain horizontal distance to the location centre, ignoring its radius.
        /// </summary>
        private static float LocDist(
            (Vector2 pos, float extR) loc, float worldX, float worldZ)
        {
            float dx = worldX - loc.pos.x, dz = worldZ - loc.pos.y;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static float LocationFactor(
            float worldX, float worldZ,
            List<(Vector2 pos, float extR)> nearbyLocs)
        {
            // 1 means no damping: protection is off or no locations are nearby. With several
            // locations the smallest factor wins, so the strongest protection decides.
            if (!_protectLocations || nearbyLocs.Count == 0) return 1f;
            float f = 1f;
            for (int i = 0; i < nearbyLocs.Count; i++)
            {
                float lf = LocFactor(nearbyLocs[i], worldX, worldZ);
                if (lf < f) f = lf;
            }
            return f;
        }

        // Send the current cfg (+hash) to one connected client.
        internal static void SendCfgSyncToPeer(long peerID)
        {
            // Sends the server's own raw cfg text (no normalization) so clients hash the received content.
            string cfgPath = ConfigPath;
            // A missing file is sent as an empty string, which the client splits into a single
            // empty line.
            string cfgText = File.Exists(cfgPath) ? File.ReadAllText(cfgPath) : "";
            string placementPath = PlacementConfigPath;
            string placementText = File.Exists(placementPath) ? File.ReadAllText(placementPath) : "";
            // The hash comes from ComputeCfgHash, not from the text written here; the client
            // stores it as _serverCfgHash.
            uint hash = ComputeCfgHash();
            var pkg = new ZPackage();
            // Field order is cfg text, hash, then placement text. RPC_ReceiveCfgSync reads them in
            // the same order and treats the last one as optional.
            pkg.Write(cfgText);
            pkg.Write(hash);
            pkg.Write(placementText);
            ZRoutedRpc.instance.InvokeRoutedRPC(peerID, "PTCfgSync", pkg);
            Log.LogInfo($"[ProceduralTerrain] Sent cfg to peer {peerID} (hash={hash:X8}, {cfgText.Length} biome + {placementText.Length} placement chars).");
        }

        internal static void BroadcastCfgSyncToPeers()
        {
            var zn = ZNet.instance;
            // Only the server broadcasts, and peers whose uid is still 0 are skipped.
            if (zn == null || !zn.IsServer()) return;
            var peers = zn.GetConnectedPeers();
            if (peers == null) return;
            int n = 0;
            foreach (var p in peers)
            {
                if (p == null || p.m_uid == 0) continue;
                SendCfgSyncToPeer(p.m_uid);
                n++;
            }
            if (n > 0)
                Log.LogInfo($"[ProceduralTerrain] Broadcast reloaded cfg to {n} peer(s).");
        }

        internal static void RPC_ReceiveCfgSync(long sender, ZPackage pkg)
        {
            // Only the server's peer ID is accepted, so another client cannot replace this
            // client's config.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID())
            { Log.LogWarning($"[ProceduralTerrain] Cfg sync from non-server peer {sender} rejected."); return; }
            // Store the RAW server cfg + hash; clients hash the received raw text.
            string text = pkg.ReadString();
            uint hash = pkg.ReadUInt();
            // Stored before the config is applied below.
            _serverCfgLines = text.Split('\n');
            _serverCfgHash = hash;
            // The placement text is optional: older senders send the biome cfg only.
            if (pkg.GetPos() < pkg.Size())
            {
                _serverPlacementLines = pkg.ReadString().Split('\n');
                LoadPlacementConfig();
            }
            LoadBiomeConfig();  // apply server cfg on THIS client now
            _hotReloadPending = true;  // request a recarve
            Log.LogInfo($"[ProceduralTerrain] Applied server cfg (hash={hash:X8}) — scheduling recarve.");
        }

        internal static void SendLocationListToPeer(long peerID)
        {
            // Each location instance is sent as position + prefab hash.
            var instances = ReadLocationInstances();
            // Format: a count, then position and prefab hash per instance. The exterior radius is
            // not sent; the client looks it up from the hash.
            var pkg = new ZPackage();
            pkg.Write(instances.Count);
            foreach (var (pos, _, hash) in instances) { pkg.Write(pos); pkg.Write(hash); }
            ZRoutedRpc.instance.InvokeRoutedRPC(peerID, "PTLocationList", pkg);
            Log.LogInfo($"[ProceduralTerrain] Sent {instances.Count} location instances (pos+hash) to peer {peerID}.");
        }

        // Resolves a ZoneLocation from its prefab-name hash, so connected
        // clients can rebuild location instances.
        private static ZoneSystem.ZoneLocation GetZoneLocationByHash(ZoneSystem zs, int hash)
        {
            // Tries the non-public field first, then the public one, and caches the FieldInfo. A
            // missing field, a missing key or an exception gives null.
            try
            {
                if (_locByHashField == null)
                    _locByHashField = typeof(ZoneSystem).GetField("m_locationsByHash",
                        BindingFlags.Instance | BindingFlags.NonPublic)
                        ?? typeof(ZoneSystem).GetField("m_locationsByHash",
                        BindingFlags.Instance | BindingFlags.Public);
                if (_locByHashField?.GetValue(zs) is System.Collections.IDictionary d && d.Contains(hash))
                    return d[hash] as ZoneSystem.ZoneLocation;
            }
            catch (Exception ex) { Log.LogWarning("[PT] loc-by-hash: " + ex.Message); }
            return null;
        }

        private static void ClearClientLocationInstances()
        {
            try
            {
                var zs = ZoneSystem.instance;
                if (zs == null || _locationInstancesField == null) return;
                // Empties the live dictionary in place, so ZoneSystem keeps the same object.
                if (_locationInstancesField.GetValue(zs) is System.Collections.IDictionary ints)
                    ints.Clear();
            }
            catch (Exception ex) { Log.LogWarning("[PT] clear loc instances: " + ex.Message); }
        }

        // Inject a location into the client's LIVE m_locationInstances dict
        // under ITS OWN zone key (GetZone(pos)). The dict-VALUE instance type
        // is internal, so its fields are written via reflection.
        private static bool AddClientLocationInstance(
            ZoneSystem zs, ZoneSystem.ZoneLocation zloc, Vector3 pos)
        {
            try
            {
                if (!(_locationInstancesField?.GetValue(zs) is System.Collections.IDictionary inst))
                    return false;
                // The value type is taken from the dictionary's second generic argument, and its
                // fields are cached once for all later calls.
                if (_locInstType == null)
                {
                    var typeArgs = inst.GetType().GetGenericArguments();
                    if (typeArgs.Length != 2) return false;
                    _locInstType = typeArgs[1];
                    _liLoc = _locInstType.GetField("m_location");
                    _liPos = _locInstType.GetField("m_position");
                    _liPlaced = _locInstType.GetField("m_placed");
                }
                // Keyed by the zone containing pos. If that zone already has an instance, the new
                // one is dropped and false is returned, so each zone holds at most one location
                // and the first one received wins.
                Vector2s key = ZoneSystem.GetZone(pos);
                if (inst.Contains(key)) return false;
                var v = Activator.CreateInstance(_locInstType);
                _liLoc?.SetValue(v, zloc);
                _liPos?.SetValue(v, pos);
                _liPlaced?.SetValue(v, true);
                inst[key] = v;
                return true;
            }
            catch (Exception ex) { Log.LogWarning("[PT] add loc instance: " + ex.Message); return false; }
        }

        internal static void RPC_ReceiveLocationList(long sender, ZPackage pkg)
        {
            // Reads the format written by SendLocationListToPeer; the local position list is
            // replaced, not merged.
            int count = pkg.ReadInt();
            _locationPositions.Clear();
            var zs = ZoneSystem.instance;
            int injected = 0, unknown = 0;
            // Clear the client's location instances BEFORE injecting, so stale
            // entries don't survive a changed instance list.
            ClearClientLocationInstances();
            for (int i = 0; i < count; i++)
            {
                Vector3 wp = pkg.ReadVector3();
                int hash = pkg.ReadInt();
                // Hash 0 or an unresolved hash still adds the position, with radius 0, to the
                // protection list. No live instance is injected for it, and it counts as unknown.
                ZoneSystem.ZoneLocation zloc = (zs != null && hash != 0)
                    ? GetZoneLocationByHash(zs, hash) : null;
                float ext = zloc != null ? zloc.m_exteriorRadius : 0f;
                _locationPositions.Add((new Vector2(wp.x, wp.z), ext));
                if (zloc != null) { if (AddClientLocationInstance(zs, zloc, wp)) injected++; }
                else { unknown++; }
            }
            // An empty list leaves _locationsCached unchanged and requests no recarve.
            if (_locationPositions.Count > 0)
            {
                _locationsCached = true;
                _hotReloadPending = true;
                Log.LogInfo($"[ProceduralTerrain] Received {_locationPositions.Count} location instances from server — rebuilt {injected} into m_locationInstances ({unknown} unknown type) — scheduling recarve.");
            }
            // Runs whether or not any locations arrived.
            if (_bakeAutoDownload) SendBakeQuery("auto on connect");
        }


        // Query the server for its bake file; the client downloads it if present.
        internal static void SendBakeQuery(string reason)
        {
            // Clients only. The client's own cfg hash is sent, and the server answers with size 0
            // unless it equals the server's hash.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            var pkg = new ZPackage();
            pkg.Write(ComputeCfgHash());
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PTBakeQuery", pkg);
            Log.LogInfo($"[ProceduralTerrain] Sent PTBakeQuery to server ({reason}, cfgHash={ComputeCfgHash():X8}).");
        }

        internal static void RPC_BakeProgress(long sender, ZPackage pkg)
        {
            int done = pkg.ReadInt();
            int total = pkg.ReadInt();

            // Progress is stored on every message; the first message of a bake starts the timer
            // and shows the bar.
            _bakeProgressDone = done;
            _bakeProgressTotal = total;

            if (!_bakeInProgress)
            {
                _bakeInProgress = true;
                _bakeProgressTimer = System.Diagnostics.Stopwatch.StartNew();
                BakeProgressUI.ShowBake();
            }

            // done >= total ends the bake, for example 40 of 40; clients with auto download then
            // ask for the finished file.
            if (done >= total)
            {
                _bakeInProgress = false;
                BakeProgressUI.HideBake();
                if (_bakeAutoDownload && ZNet.instance != null && !ZNet.instance.IsServer())
                    SendBakeQuery("server bake complete");
            }
        }

        internal static void RPC_ClearBake(long sender, ZPackage pkg)
        {
            bool admin = sender == 0L; // DS console
            if (!admin)
            {
                var p = ZNet.instance?.GetPeer(sender);
                var host = p?.m_rpc?.GetSocket()?.GetHostName();
                // A remote sender counts as admin only if its socket host name is on the server's
                // admin list; a peer without an RPC or socket fails the check.
                admin = host != null && (ZNet.instance?.GetAdminList()?.Contains(host) ?? false);
            }
            if (!admin)
            { Log.LogWarning($"[ProceduralTerrain] ClearBake from non-admin peer {sender} rejected."); return; }

            // Optional any-world flag: wipe EVERY bake file (any seed / cfg hash).
            bool anyWorld = pkg != null && pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            int seed = WorldSeed();
            string pattern = anyWorld ? "procedural_terrain_bake_*.bin"
                                      : $"procedural_terrain_bake_{seed:X8}_*.bin";
            var files = Directory.GetFiles(PTConfigDir, pattern);
            string msg;
            if (files.Length > 0)
            {
                // The bake stream is closed before the files are deleted. Cached bake data is then
                // dropped and the rolling bake restarted, so the next read goes back to disk.
                CloseBakeStream();
                foreach (var f in files) File.Delete(f);
                _bakeData = null;              // force reload
                _bakeLoadAttempted = false;
                RollingBake.RestartForDeletedBake();
                RecarveAll();                  // regenerate live terrain
                msg = $"Deleted {files.Length} server bake file(s).";
                Log.LogInfo($"[ProceduralTerrain] {msg}");
            }
            else
            {
                msg = "No server bake file found.";
                Log.LogInfo($"[ProceduralTerrain] {msg}");
            }

            // Console requests (sender 0) only log; a remote admin gets the message back through
            // PTClearBakeResult.
            if (sender != 0L)
            {
                var result = new ZPackage(); result.Write(msg);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTClearBakeResult", result);
            }
        }

        internal static void RPC_ClearBakeResult(long sender, ZPackage pkg)
        {
            string msg = pkg.ReadString();
            Log.LogInfo($"[ProceduralTerrain] Server: {msg}");
            Console.instance?.Print($"[ProceduralTerrain] Server: {msg}");
        }

        internal static void RPC_ListBakes(long sender, ZPackage _pkg)
        {
            bool admin = sender == 0L;
            if (!admin)
            {
                var p = ZNet.instance?.GetPeer(sender);
                var host = p?.m_rpc?.GetSocket()?.GetHostName();
                admin = host != null && (ZNet.instance?.GetAdminList()?.Contains(host) ?? false);
            }
            if (!admin)
            { Log.LogWarning($"[ProceduralTerrain] ListBakes from non-admin peer {sender} rejected."); return; }

            // Lists every bake file regardless of seed. Format: a count, then file name and byte
            // length per file.
            var files = Directory.GetFiles(PTConfigDir, "procedural_terrain_bake_*.bin");
            var resp = new ZPackage();
            resp.Write(files.Length);
            foreach (var f in files)
            {
                resp.Write(Path.GetFileName(f));
                resp.Write(new FileInfo(f).Length);
            }

            // For the local console the reply is decoded directly. A new package over the written
            // bytes is needed because resp's position sits at its end after writing.
            if (sender == 0L)
                RPC_ListBakesResult(0L, new ZPackage(resp.GetArray()));
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTListBakesResult", resp);
        }

        internal static void RPC_ListBakesResult(long sender, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            if (count == 0)
            { Console.instance?.Print($"[ProceduralTerrain] Server: No bake files found."); return; }
            Console.instance?.Print($"[ProceduralTerrain] Server: {count} bake file(s):");
            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                // Integer division, so files under 1 MB show as 0 MB.
                long size = pkg.ReadLong() / (1024 * 1024);
                Console.instance?.Print($"  {name}  ({size} MB)");
            }
        }

        internal static void RPC_BakeExecute(long sender, ZPackage pkg)
        {
            float radius = pkg.ReadSingle();
            float centerX = 0f, centerZ = 0f;
            // Backwards compat: older clients send only the radius
            if (pkg.Size() - pkg.GetPos() >= 8)
            {
                centerX = pkg.ReadSingle();
                centerZ = pkg.ReadSingle();
            }

            bool admin = sender == 0L;
            if (!admin)
            {
                var p = ZNet.instance?.GetPeer(sender);
                var host = p?.m_rpc?.GetSocket()?.GetHostName();
                admin = host != null && (ZNet.instance?.GetAdminList()?.Contains(host) ?? false);
            }
            if (!admin)
            {
                Log.LogWarning($"[ProceduralTerrain] Bake request from non-admin peer {sender} rejected.");
                return;
            }

            Log.LogInfo($"[ProceduralTerrain] Bake request accepted from peer {sender} — running server-side (background). centre={(centerX != 0f || centerZ != 0f ? $"{centerX:F0},{centerZ:F0}" : "origin")}");
            // The bake runs on a thread-pool task, and the continuation clears _bakeInProgress
            // whether WriteBakeFile returned or threw. A new CancellationTokenSource replaces the
            // previous one; RPC_BakeCancel signals it.
            _bakeInProgress = true;
            _bakeCts?.Dispose();
            _bakeCts = new System.Threading.CancellationTokenSource();
            System.Threading.Tasks.Task.Run(() =>
            {
                WriteBakeFile(radius, centerX, centerZ);  // radius + optional centre offset
            }).ContinueWith(_ => { _bakeInProgress = false; });
        }

        internal static void RPC_BakeCancel(long sender, ZPackage pkg)
        {
            bool admin = sender == 0L;
            if (!admin)
            {
                var p = ZNet.instance?.GetPeer(sender);
                var host = p?.m_rpc?.GetSocket()?.GetHostName();
                admin = host != null && (ZNet.instance?.GetAdminList()?.Contains(host) ?? false);
            }
            if (!admin)
            { Log.LogWarning($"[ProceduralTerrain] Bake cancel from non-admin peer {sender} rejected."); return; }

            // A cancel is accepted only while _bakeInProgress is set and a token source exists;
            // otherwise it just logs.
            if (!_bakeInProgress || _bakeCts == null)
            {
                Log.LogInfo($"[ProceduralTerrain] Bake cancel from {sender}: no bake in progress.");
                return;
            }

            _bakeCts.Cancel();
            Log.LogInfo($"[ProceduralTerrain] Bake cancel accepted from peer {sender} — finalizing partial bake.");
        }

        internal static void RPC_BakeQuery(long sender, ZPackage pkg)
        {
            uint clientHash = pkg.ReadUInt();
            int seed = WorldSeed();
            uint cfgHash = ComputeCfgHash();

            string expectedPath = BakeFilePath(seed, cfgHash);

            ZPackage resp;
            // Size 0 in PTBakeInfo means there is nothing to download. It is sent while a parallel
            // bake runs, when the client's cfg hash differs from the server's, or when the file is
            // absent.
            if (_parallelBakeActive)
            {
                resp = new ZPackage();
                resp.Write(0L);
                Log.LogInfo($"[ProceduralTerrain] Bake query from {sender}: bake in progress, not yet available.");
            }
            else if (clientHash == cfgHash && File.Exists(expectedPath))
            {
                // Only the size is sent; the client decides whether to request the bytes.
                long size = new FileInfo(expectedPath).Length;
                resp = new ZPackage();
                resp.Write(size);
                Log.LogInfo($"[ProceduralTerrain] Bake query from {sender}: sending info (size={size}).");
            }
            else
            {
                resp = new ZPackage();
                resp.Write(0L);
                Log.LogInfo($"[ProceduralTerrain] Bake query from {sender}: no compatible bake file.");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeInfo", resp);
        }

        internal static void RPC_BakeRequest(long sender, ZPackage _pkg)
        {
            // The bake is streamed from a coroutine in 256 KB chunks, paced on the
            // peer's send queue size, followed by an end message with the byte count.
            int seed = WorldSeed();
            uint cfgHash = ComputeCfgHash();
            string bakePath = BakeFilePath(seed, cfgHash);
            if (_parallelBakeActive)
            {
                // No response while a bake is running (client times out).
                Log.LogInfo($"[ProceduralTerrain] Bake request from {sender} refused: bake still running.");
                return;
            }
            // A missing file also gets no reply.
            if (!File.Exists(bakePath))
                return;

            byte[] data = File.ReadAllBytes(bakePath);
            // The whole file is held in memory and split into ceil(length / BakeChunkSize) chunks.
            // At 256 KB per chunk, 600,000 bytes give 3 chunks, the last one 75,712 bytes.
            int total = (int)Math.Ceiling(data.Length / (double)BakeChunkSize);
            Log.LogInfo($"[ProceduralTerrain] Streaming bake to {sender}: {data.Length} bytes in {total} chunks.");
            ZNetScene.instance.StartCoroutine(StreamBakeCoroutine(sender, data, total));
        }

        private static System.Collections.IEnumerator StreamBakeCoroutine(long sender, byte[] data, int total)
        {
            // The peer is looked up once; if it is already gone, the first check ends the stream.
            var peer = ZNet.instance?.GetPeer(sender);
            for (int i = 0; i < total; i++)
            {
                // Waits one frame at a time while more than BakeSendWindowBytes are queued for the
                // peer.
                while (peer != null && (peer.m_socket?.GetSendQueueSize() ?? 0) > BakeSendWindowBytes)
                    yield return null; // pace below ~2 MB queued
                if (peer == null || !peer.m_socket.IsConnected())
                    { yield break; } // receiver gone mid-stream
                int off = i * BakeChunkSize;
                // The last chunk takes whatever remains, so it may be shorter.
                int len = Math.Min(BakeChunkSize, data.Length - off);
                var chunk = new byte[len];
                Array.Copy(data, off, chunk, 0, len);
                var cp = new ZPackage();
                // Each chunk carries its index and the chunk count for the client's progress
                // tracking.
                cp.Write(i);
                cp.Write(total);
                cp.Write(chunk);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeChunk", cp);
                yield return null; // let the socket drain between 256 KB frames
            }
            var ep = new ZPackage();
            // The end message carries the full byte count, which RPC_BakeEnd compares with what it
            // assembled.
            ep.Write(data.Length);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeEnd", ep);
        }

        internal static void RPC_BakeInfo(long sender, ZPackage pkg)
        {
            long size = pkg.ReadLong();
            // Zero or below means the server has nothing compatible.
            if (size <= 0)
            { Log.LogInfo($"[ProceduralTerrain] Server has no bake file — using live calc."); return; }

            int seed = WorldSeed();
            uint hash = ComputeCfgHash();
            string localPath = BakeFilePath(seed, hash);
            // A local file for the same seed and cfg hash counts as a match when its byte length
            // is equal; contents are not compared.
            if (File.Exists(localPath) && new FileInfo(localPath).Length == size)
            {
                Log.LogInfo($"[ProceduralTerrain] Local bake matches server ({size / 1024 / 1024} MB) — skipping download.");
                return;
            }

            // Larger sizes are rejected because the chunk count and PTBakeEnd's byte count are
            // ints.
            if (size > int.MaxValue)
            { Log.LogWarning($"[ProceduralTerrain] Server bake too large to download ({size} bytes) — using live calc."); return; }

            Log.LogInfo($"[ProceduralTerrain] Server bake available ({size / 1024 / 1024} MB) — requesting download.");
            // Download state is set up before the request so chunks arriving afterwards have a
            // buffer; the rolling bake is stopped meanwhile.
            _bakeDownloadBuffer = new MemoryStream();
            _bakeChunksExpected = (int)Math.Ceiling(size / (double)BakeChunkSize);
            _bakeChunksReceived = 0;
            _bakeDownloadActive = true;
            RollingBake.Stop();
            _bakeDownloadTimer = System.Diagnostics.Stopwatch.StartNew();
            BakeProgressUI.Show();

            var req = new ZPackage();
            // Sent back to the peer that answered the query.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PTBakeRequest", req);
        }

        internal static void RPC_BakeChunk(long sender, ZPackage pkg)
        {
            // Chunks outside an active download are dropped. Bytes are appended in arrival order
            // and the index only sets the received count, so chunks must arrive in order.
            if (!_bakeDownloadActive || _bakeDownloadBuffer == null) return;
            int idx = pkg.ReadInt();
            int total = pkg.ReadInt();
            byte[] chunk = pkg.ReadByteArray();
            _bakeDownloadBuffer.Write(chunk, 0, chunk.Length);
            _bakeChunksReceived = idx + 1;
            _bakeChunksExpected = total;
        }

        internal static void RPC_BakeEnd(long sender, ZPackage pkg)
        {
            if (!_bakeDownloadActive || _bakeDownloadBuffer == null)
                return;
            int totalBytes = pkg.ReadInt();
            // The download state ends here even if the data proves bad, so later chunks are
            // ignored.
            _bakeDownloadActive = false;
            BakeProgressUI.Hide();

            byte[] data = _bakeDownloadBuffer.ToArray();
            _bakeDownloadBuffer.Dispose();
            _bakeDownloadBuffer = null;

            // A length mismatch discards the download and keeps the existing bake data.
            if (data.Length != totalBytes)
            {
                Log.LogError($"[ProceduralTerrain] Bake download corrupt: got {data.Length} bytes, expected {totalBytes}.");
                return;
            }

            int seed = WorldSeed();
            uint hash = ComputeCfgHash();
            // The data is merged under the client's own seed and cfg hash. Cached bake data is
            // then dropped so the next access reloads it, and a recarve is requested.
            RollingMergeAndPromoteDownload(data, seed, hash);
            long elapsedMs = _bakeDownloadTimer?.ElapsedMilliseconds ?? 0L;
            Log.LogInfo($"[ProceduralTerrain] Bake downloaded in {elapsedMs / 1000d:F1}s. Reloading.");
            _bakeData = null;
            _bakeLoadAttempted = false;
            _hotReloadPending = true;
        }
    }
}
