// The start: does BepInEx's and the game's part and no more. It lays out a game folder, lists Voxheim (and
// FarLands) as loaded plug-ins, creates the ProceduralTerrain plug-in as BepInEx does (GameObject +
// AddComponent, so Awake runs), starts the network role and the world, then runs frames and types each line
// of standard input into the game console until input ends.
//
//   dotnet run --project examples/Host -- [--game DIR] [--world NAME] [--seed SEED]
//                                         [--server PORT | --connect 127.0.0.1:PORT] [--farlands] [--vanilla] [--wait SECONDS] [--debug]
//
// Lines of input: a console command (pt_*, goto x z, pos, ...); `yes`/`no` to answer a popup; `key F8` to
// press a key; `tab text` to complete text as the Tab key does and run it; `wait S` to run frames for S
// seconds before the next line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        string game = "game", world = "Dev", seed = "ptseed", connect = null;
        int server = 0;
        bool farlands = false, vanilla = false;
        float endWait = 1f;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--game": game = args[++i]; break;
                case "--world": world = args[++i]; break;
                case "--seed": seed = args[++i]; break;
                case "--server": server = int.Parse(args[++i]); break;
                case "--connect": connect = args[++i]; break;
                case "--farlands": farlands = true; break;
                case "--vanilla": vanilla = true; break;
                case "--debug": BepInEx.Logging.ManualLogSource.ConsoleLevels = BepInEx.Logging.LogLevel.All; break;
                case "--wait": endWait = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                default: System.Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        game = Path.GetFullPath(game);
        Paths.SetGameRoot(game);

        // BepInEx's part: the dependencies first, then the plug-in.
        Chainloader.Register(new GameObject("Voxheim").AddComponent<Voxheim.VoxheimPlugin>());
        if (farlands) Chainloader.Register(new GameObject("FarLands").AddComponent<FarLands.FarLandsPlugin>());
        if (!vanilla) Chainloader.Register(new GameObject("ProceduralTerrain").AddComponent<ProceduralTerrain.Plugin>());

        // The game's part: network role, then the world.
        if (connect != null)
        {
            string[] hp = connect.Split(':');
            ZNet.StartClient(hp[0], int.Parse(hp[1]));
            Game.JoinWorld(game, true);
        }
        else
        {
            if (server > 0) ZNet.StartServer(server); else ZNet.StartSinglePlayer();
            Game.StartWorld(game, world, seed, server == 0);
        }

        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string l;
            while ((l = System.Console.In.ReadLine()) != null) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        var clock = Stopwatch.StartNew();
        double waitUntil = 3; // let the first zones spawn before the first line
        while (true)
        {
            Frame();
            if (clock.Elapsed.TotalSeconds < waitUntil) continue;
            if (!lines.TryTake(out string line, 20))
            {
                if (!lines.IsCompleted) continue;
                // Input ended: run frames a little longer so pending work reports, then quit.
                waitUntil = clock.Elapsed.TotalSeconds + endWait;
                while (clock.Elapsed.TotalSeconds < waitUntil) Frame();
                break;
            }
            string t = line.Trim();
            if (t.Length == 0 || t.StartsWith("#")) continue;
            System.Console.Out.WriteLine("> " + t);
            if (t.StartsWith("wait ")) waitUntil = clock.Elapsed.TotalSeconds + double.Parse(t.Substring(5), System.Globalization.CultureInfo.InvariantCulture);
            else if (t.StartsWith("key ")) EngineLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), t.Substring(4), true));
            else if (t.StartsWith("tab ") && Console.instance != null)
            {
                string done = Console.instance.TabComplete(t.Substring(4));
                System.Console.Out.WriteLine("> " + done);
                Game.TypeLine(done);
            }
            else Game.TypeLine(t);
        }
        Game.Logout();
        EngineLoop.Frame();
        System.Console.Out.Flush();
        return 0;
    }

    private static string _gui = "";

    private static void Frame()
    {
        EngineLoop.Frame();
        ZNet.instance?.Poll();
        // The HUD text drawn this frame, printed when it changes.
        string gui = EngineLoop.GuiText ?? "";
        if (gui != _gui)
        {
            _gui = gui;
            System.Console.Out.WriteLine("[HUD] " + (gui.Length > 0 ? gui.Replace("\n", " | ") : "(none)"));
        }
        Thread.Sleep(5);
    }
}
