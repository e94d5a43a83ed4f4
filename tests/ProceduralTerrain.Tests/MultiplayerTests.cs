/*
 * Starts a host as server and another as client over loopback and checks what crosses between
 * them. That covers the client taking the server's configs until it leaves, admin-only bake
 * commands, bake downloads merged with locally rolled zones, and deleting server bake files.
 * Helpers read the embedded default configs and find the last line or hash in a log before a given
 * marker. The last test plays the server itself, using Send, Receive and SendRpc to write and read
 * the length-prefixed package frames directly.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace ProceduralTerrain.Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// Port 0 lets the OS pick a port. It is released at once so that the server process can
        /// bind it.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string Default(string name)
        {
            // Default configs are embedded resources named "ProceduralTerrain." plus the file
            // name.
            using var s = typeof(Plugin).Assembly.GetManifestResourceStream("ProceduralTerrain." + name);
            return new StreamReader(s).ReadToEnd();
        }

        private static void WriteCfg(HostRun run, string name, string text)
        {
            Directory.CreateDirectory(run.ConfigDir);
            File.WriteAllText(Path.Combine(run.ConfigDir, name), text);
        }

        /// <summary>
        /// Returns the last 8 upper-case hex digits following the prefix, or an empty string if
        /// there are none.
        /// </summary>
        private static string LastHash(string log, string prefix) =>
            Regex.Match(log, Regex.Escape(prefix) + "([0-9A-F]{8})", RegexOptions.RightToLeft).Groups[1].Value;

        // The last line holding `what` before the first `anchor`.
        private static string LineBefore(string log, string anchor, string what)
        {
            // Searches backward from the first anchor. It throws if either string is missing, or
            // if the found line has no newline after it.
            int i = log.LastIndexOf(what, log.IndexOf(anchor), System.StringComparison.Ordinal);
            return log.Substring(i, log.IndexOf('\n', i) - i);
        }

        [Fact]
        public void JoinUsesTheServerConfigUntilLeavingAndRefusesANonAdmin()
        {
            HostRun server = new HostRun(), client = new HostRun();
            // The server's biomes.cfg adds a profile (12 instead of the default 11) and changes
            // bakecoarsexz. The client can only report these values if it loaded the server's
            // config.
            string biomes = Default("biomes.cfg").Replace("bakecoarsexz = 1", "bakecoarsexz = 4") + "\n[Profile:Extra]\nprofiles = Base\n";
            WriteCfg(server, "biomes.cfg", biomes);
            WriteCfg(server, "placements.cfg", Default("placements.cfg").Replace("maxtilt = 30", "maxtilt = 45"));
            int port = FreePort();
            using var s = server.Start("--server " + port);
            Assert.True(s.WaitFor("server listening"), s.Output);
            using var c = client.Start("--connect 127.0.0.1:" + port);
            Assert.True(c.WaitFor("from server — rebuilt"), c.Output);
            string log = c.Output;
            Assert.Contains("12 profiles", LineBefore(log, "Applied server cfg", "Config reloaded"));
            Assert.Contains("maxTilt=45", LineBefore(log, "Applied server cfg", "Placement config loaded"));
            // The location count is taken from the server's log, and the client must report
            // rebuilding that same number.
            string n = Regex.Match(s.Output, @"Sent (\d+) location instances").Groups[1].Value;
            Assert.Contains($"Received {n} location instances from server — rebuilt {n} into", log);

            // The client here is not an admin, so the server must refuse each bake command.
            // pt_bakeinfo reports each side's network role.
            foreach (string cmd in new[] { "pt_bake 200", "pt_cancel", "pt_listbakes server", "pt_clearbake server", "pt_bakeinfo" })
                c.Type(cmd);
            s.Type("pt_bakeinfo");
            Assert.True(s.WaitFor("ClearBake from non-admin peer") && s.WaitFor("network: host/server"), s.Output);
            Assert.True(c.WaitFor("network: client"), c.Output);
            foreach (string refused in new[] { "Bake request from non-admin", "Bake cancel from non-admin", "ListBakes from non-admin" })
                Assert.Contains(refused, s.Output);
            Assert.DoesNotContain("Bake request accepted", s.Output);
            string hash = LastHash(s.Output, "cfgHash=");
            Assert.Equal(hash, LastHash(c.Output, "cfgHash="));

            // A change of the server's biomes.cfg reaches the connected client.
            int mark = c.Output.Length;
            // Editing the server's file while the client is connected must push a new config. It
            // is identified by the "(hash=" lines, not "cfgHash=".
            File.WriteAllText(Path.Combine(server.ConfigDir, "biomes.cfg"), biomes.Replace("bakecoarsey = 1", "bakecoarsey = 2"));
            Assert.True(c.WaitFor("Applied server cfg", 60, mark), c.Output);
            string changed = LastHash(c.Output, "(hash=");
            Assert.NotEqual(hash, changed);
            Assert.Equal(changed, LastHash(s.Output, "(hash="));

            // Leaving restores the client's own configs.
            log = c.Stop();
            // Stopping the client logs it out. The last reloads before the revert messages must
            // show its own 11 profiles and maxTilt 30, and its own biomes.cfg must never have been
            // given the server's Extra profile.
            Assert.Contains("11 profiles", LineBefore(log, "Server cfg cleared — reverted to local config.", "Config reloaded"));
            Assert.Contains("maxTilt=30", LineBefore(log, "Server placements cleared", "Placement config loaded"));
            Assert.DoesNotContain("Extra", File.ReadAllText(Path.Combine(client.ConfigDir, "biomes.cfg")));
        }

        [Fact]
        public void AdminBakesOnTheServerAndTheClientDownloadsAndMerges()
        {
            HostRun server = new HostRun(), client = new HostRun();
            WriteCfg(server, "biomes.cfg", Default("biomes.cfg").Replace("bakecoarsexz = 1", "bakecoarsexz = 4"));
            // Listing the loopback address makes the connecting client an admin.
            File.WriteAllText(Path.Combine(server.GameDir, "adminlist.txt"), "127.0.0.1\n");
            // Client settings: rolling bake on, HUD text for rolling off, flush every second, and
            // automatic bake download.
            WriteCfg(client, "client.cfg", Default("client.cfg").Replace("rollingbake = 0", "rollingbake = 1")
                .Replace("rollinghud = 1", "rollinghud = 0").Replace("rollingflushseconds = 5", "rollingflushseconds = 1")
                .Replace("bakeautodownload = 0", "bakeautodownload = 1"));
            int port = FreePort();
            using var s = server.Start("--server " + port);
            Assert.True(s.WaitFor("server listening"), s.Output);
            using var c = client.Start("--connect 127.0.0.1:" + port);
            Assert.True(c.WaitFor("Sent PTBakeQuery to server (auto on connect") && c.WaitFor("Server has no bake file"), c.Output);

            // The server bakes its centre zone; the client fetches it when the bake ends and keeps the zones it rolled.
            Assert.True(c.WaitFor("[PT-rolling] flushed") && c.WaitFor("[PT-rolling] flushed", 60, c.Output.IndexOf("[PT-rolling] flushed") + 1), c.Output);
            c.Type("pt_bake 0");
            Assert.True(c.WaitFor("Sent PTBakeQuery to server (server bake complete") && c.WaitFor("bake download promoted"), c.Output);
            Assert.True(c.WaitFor("Bake streamed:", 60, c.Output.IndexOf("bake download promoted")), c.Output);
            Match m = Regex.Match(c.Output, @"bake download promoted \(merged (\d+) rolled-only zones\) → (\S+)");
            Assert.True(m.Success, c.Output);
            // The streamed bake holds the server's zone plus the merged rolled-only ones. "merged
            // 3" must read "Bake streamed: 4 zones".
            Assert.Contains($"Bake streamed: {1 + int.Parse(m.Groups[1].Value)} zones (v5), index-only, from {m.Groups[2].Value}", c.Output);
            Assert.Contains(Path.GetFileName(m.Groups[2].Value), s.Output);

            // A bake of more than 50 zones shows its progress on the client.
            c.Type("pt_bake 300");
            Assert.True(c.WaitFor("[HUD] ProceduralTerrain | Baking terrain…"), c.Output);

            // pt_cancel stops a running bake; its end closes the client's box, which then fetches the partial file.
            Assert.True(c.WaitFor("Bake streamed:", 60, c.Output.LastIndexOf("Baking terrain")), c.Output);
            int mark = s.Output.Length;
            c.Type("pt_bake 700");
            // Waits for a progress line from the server for this bake, after the mark, before the
            // client's HUD is checked.
            Assert.True(s.WaitFor(" zones — ", 60, mark), s.Output);
            Assert.True(c.WaitFor("[HUD] ProceduralTerrain | Baking terrain…", 60, c.Output.LastIndexOf("> pt_bake 700")), c.Output);
            mark = c.Output.Length;
            c.Type("pt_cancel");
            Assert.True(s.WaitFor("bake cancelled after"), s.Output);
            // "[HUD] (none)" shows the progress box closed after the cancel, and the client
            // queries the server for the partial file.
            Assert.True(c.WaitFor("[HUD] (none)", 60, mark) && c.WaitFor("Sent PTBakeQuery to server (server bake complete", 60, mark), c.Output);
            Assert.True(c.WaitFor("bake download promoted", 60, mark), c.Output);

            // A bake of another world: the client's clear takes this world's file, "all" on the server's console the rest.
            string name = Path.GetFileName(m.Groups[2].Value), other = "procedural_terrain_bake_00000000_00000000.bin";
            // The copy gives the server two bake files. The client's clear removes only the
            // current world's file.
            File.Copy(Path.Combine(server.ConfigDir, name), Path.Combine(server.ConfigDir, other));
            foreach (string cmd in new[] { "pt_listbakes server", "pt_clearbake server" })
                c.Type(cmd);
            Assert.True(c.WaitFor("Server: Deleted 1 server bake file(s)."), c.Output);
            Assert.Matches($"Server: 2 bake file\\(s\\):\n(  \\S+ +\\(\\d+ MB\\)\n)*  {name} +\\(", c.Output);
            mark = s.Output.Length;
            foreach (string cmd in new[] { "pt_listbakes server", "pt_clearbake all server" })
                s.Type(cmd);
            Assert.True(s.WaitFor("Deleted 1 server bake file(s).", 60, mark), s.Output);
            Assert.Contains($"Server: 1 bake file(s):\n  {other}  (0 MB)", s.Output.Substring(mark));
            c.Type("pt_listbakes server");
            Assert.True(c.WaitFor("Server: No bake files found."), c.Output);
            Assert.Empty(Directory.GetFiles(server.ConfigDir, "*.bin"));
        }

        // The stand-in's peer frames: a 4-byte length, then the package; a routed call is kind 2.
        private static void Send(Stream s, ZPackage p)
        {
            // The length prefix uses BitConverter, so it is in the machine's byte order, and the
            // matching Receive reads it the same way.
            byte[] d = p.GetArray();
            s.Write(System.BitConverter.GetBytes(d.Length));
            s.Write(d);
        }

        private static ZPackage Receive(Stream s)
        {
            var h = new byte[4];
            // ReadExactly throws if the client closes the connection before a whole frame arrives.
            s.ReadExactly(h);
            var d = new byte[System.BitConverter.ToInt32(h)];
            s.ReadExactly(d);
            return new ZPackage(d);
        }

        private static void SendRpc(Stream s, string method, ZPackage arg)
        {
            var args = new ZPackage();
            args.Write(arg);
            var f = new ZPackage();
            // A routed frame is written as the int 2, the long 1, the target Everybody, the method
            // name and then the argument package's bytes. The receive loop below reads it in that
            // same order.
            f.Write(2); f.Write(1L); f.Write(ZRoutedRpc.Everybody); f.Write(method); f.Write(args.GetArray());
            Send(s, f);
        }

        [Fact]
        public void DownloadWhoseLengthDoesNotMatchIsDropped()
        {
            // The server here is the test: it answers the client's bake query with 10 bytes and an end saying 11.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new HostRun();
            using var c = client.Start("--connect 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            // Poll waits up to 60,000,000 µs (60 s) for the client's incoming connection.
            Assert.True(listener.Server.Poll(60_000_000, SelectMode.SelectRead), c.Output);
            using TcpClient peer = listener.AcceptTcpClient();
            listener.Stop();
            peer.ReceiveTimeout = 60_000;
            Stream s = peer.GetStream();
            // The client's first frame is discarded, and the test answers it with a frame holding
            // the int 1 and the long 1.
            Receive(s);
            var hello = new ZPackage(); hello.Write(1); hello.Write(1L);
            Send(s, hello);
            c.Type("pt_download");
            // Skips frames of any other kind and routed calls other than PTBakeQuery, so the
            // replies only go out once the client has asked.
            while (true)
            {
                ZPackage f = Receive(s);
                if (f.ReadInt() != 2) continue;
                f.ReadLong(); f.ReadLong();
                if (f.ReadString() == "PTBakeQuery") break;
            }
            // The info announces 10 bytes. The chunk carries the ints 0 and 1 and 10 zero bytes,
            // and the end gives 11. That mismatch is what the client must reject.
            var info = new ZPackage(); info.Write(10L);
            var chunk = new ZPackage(); chunk.Write(0); chunk.Write(1); chunk.Write(new byte[10]);
            var end = new ZPackage(); end.Write(11);
            SendRpc(s, "PTBakeInfo", info);
            SendRpc(s, "PTBakeChunk", chunk);
            SendRpc(s, "PTBakeEnd", end);
            Assert.True(c.WaitFor("Bake download corrupt: got 10 bytes, expected 11."), c.Output);
            string log = c.Stop();
            Assert.DoesNotContain("bake download promoted", log);
            // The "*.bin*" pattern also matches any leftover partial-download files, so neither a
            // promoted nor a partial file may remain.
            Assert.Empty(Directory.GetFiles(client.ConfigDir, "*.bin*"));
        }
    }
}
