// Plain stand-in for Valheim's console (assembly_valheim): Terminal with its command table (ConsoleCommand
// registers itself on construction), TryRunCommand parsing a typed line, the game's own `goto`, `pos` and
// `find` (objects of the world by name: place, active, particles, children), tab completion, and Console,
// whose output lines go to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Commands enter one static table when constructed, and InitTerminal fills it once per process on
/// the first Awake; TryRunCommand looks up a line's first word there, runs the action, and reports
/// every reply through AddString.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool OnlyAdmin;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool onlyAdmin = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyInDebugBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool s_terminalInitialized;

    protected virtual void Awake()
    {
        InitTerminal();
    }

    private static void InitTerminal()
    {
        if (s_terminalInitialized) return;
        s_terminalInitialized = true;
        new ConsoleCommand("goto", "goto x z — teleport to x, z (on the ground)", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null || WorldGenerator.instance == null) { args.Context.AddString("No player."); return; }
            if (args.Length < 3 || !TryFloat(args[1], out float x) || !TryFloat(args[args.Length - 1], out float z))
            {
                args.Context.AddString("Usage: goto x z");
                return;
            }
            float y = args.Length >= 4 && TryFloat(args[2], out float gy)
                ? gy : Mathf.Max(WorldGenerator.instance.GetHeight(x, z), WorldGenerator.waterLevel);
            p.TeleportTo(new Vector3(x, y, z), p.transform.rotation, true);
            args.Context.AddString($"Teleported to ({x:0.0}, {y:0.0}, {z:0.0})");
        }, true);
        new ConsoleCommand("pos", "pos — print the player's position", args =>
        {
            Player p = Player.m_localPlayer;
            if (p == null) { args.Context.AddString("No player."); return; }
            Vector3 v = p.transform.position;
            args.Context.AddString(string.Format(CultureInfo.InvariantCulture, "Player position (X,Y,Z): ({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z));
        });
        new ConsoleCommand("find", "find text — list the world's objects whose name holds text", args =>
        {
            if (args.Length < 2) { args.Context.AddString("Usage: find text"); return; }
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(GameObject)))
            {
                var go = (GameObject)o;
                Transform root = go.transform;
                while (root.parent != null) root = root.parent;
                if (!root.gameObject.activeSelf || go.name.IndexOf(args[1], StringComparison.OrdinalIgnoreCase) < 0) continue;
                Vector3 v = go.transform.position;
                ParticleSystem ps = go.GetComponent<ParticleSystem>();
                int kids = go.transform.childCount, on = 0;
                for (int i = 0; i < kids; i++) if (go.transform.GetChild(i).gameObject.activeSelf) on++;
                args.Context.AddString(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.00}, {2:0.00}, {3:0.00}) active={4}{5}{6}",
                    go.name, v.x, v.y, v.z, go.activeSelf, ps != null ? " particles=" + ps.particleCount : "",
                    kids > 0 ? $" children={kids} ({on} active)" : ""));
            }
        }, true);
        new ConsoleCommand("help", "help — list the commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string n in names) args.Context.AddString(commands[n].Description);
        });
    }

    private static bool TryFloat(string s, out float v)
        => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>Runs a typed line: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        text = text?.Trim() ?? "";
        if (text.Length == 0) return;
        var args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        // IsCheat is never checked before a command runs, so goto and find work here without
        // cheats enabled; Valheim refuses a cheat command until devcommands is turned on.
        try
        {
            cmd.RunAction(args);
        }
        catch (Exception ex)
        {
            AddString("Command " + args[0] + " failed: " + ex.Message);
        }
    }

    /// <summary>Tab in the input line: the last word is completed from the command's tab options (the command
    /// names for the first word); the first option that starts with it wins.</summary>
    public string TabComplete(string text)
    {
        int sp = text.LastIndexOf(' ');
        string word = text.Substring(sp + 1);
        IEnumerable<string> options = sp < 0 ? commands.Keys
            : commands.TryGetValue(text.Substring(0, text.IndexOf(' ')).ToLowerInvariant(), out ConsoleCommand cmd)
                ? cmd.m_tabOptionsFetcher?.Invoke() : null;
        foreach (string o in options ?? new List<string>())
        {
            if (o.StartsWith(word, StringComparison.OrdinalIgnoreCase)) return text.Substring(0, sp + 1) + o;
        }
        return text;
    }

    /// <summary>A console line: written to standard output.</summary>
    public void AddString(string text)
    {
        // In this stub lines go to standard output; Valheim instead appends them to the console
        // window's text buffer.
        System.Console.Out.WriteLine(text);
        System.Console.Out.Flush();
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Print(string text) => AddString(text);
}
