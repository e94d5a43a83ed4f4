// Plain stand-in for Valheim's game session (assembly_valheim): Game starts a world as the game's world
// load does (the world saved under <game>/worlds_local, WorldGenerator, ZNetScene, ZoneSystem with its
// locations and global keys, the distant terrain, mist, spawning, the console, a camera and the player at
// the start temple), or joins the server's world; UnifiedPopup is the game's yes/no dialog, answered by a
// typed "yes" or "no"; GameCamera follows the player.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>While true, the world stays on its loading screen: no zones spawn and the player does not enter.</summary>
    public static bool LoadingHeld;

    public static string GameDir { get; private set; }
    public static string WorldsDir => Path.Combine(GameDir, "worlds_local");
    public static Vector3 SpawnPoint { get; private set; }

    private static readonly List<GameObject> s_objects = new List<GameObject>();
    private bool m_withPlayer;

    /// <summary>Single player or server: loads the world <paramref name="worldName"/> from the game folder, or
    /// creates it from <paramref name="seedName"/> (running World's constructor) and saves it.</summary>
    public static void StartWorld(string gameDir, string worldName, string seedName, bool withPlayer)
    {
        GameDir = gameDir;
        Directory.CreateDirectory(WorldsDir);
        string meta = Path.Combine(WorldsDir, worldName + ".fwl");
        World world;
        if (File.Exists(meta))
        {
            string[] l = File.ReadAllLines(meta);
            world = new World { m_name = l[0], m_seedName = l[1], m_seed = int.Parse(l[2], CultureInfo.InvariantCulture) };
        }
        else
        {
            world = new World(worldName, seedName);
            File.WriteAllLines(meta, new[] { world.m_name, world.m_seedName, world.m_seed.ToString(CultureInfo.InvariantCulture) });
        }
        CreateScene(withPlayer);
        ZoneSystem zs = ZoneSystem.instance;
        zs.m_globalKeysFile = Path.Combine(WorldsDir, worldName + ".db");
        zs.LoadGlobalKeys();
        WorldGenerator.Initialize(world);
        zs.GenerateLocations();
        SpawnPoint = zs.FindLocation(GameData.StartLocation, out Vector3 p) ? p : Vector3.zero;
        Debug.Log($"[Game] world '{world.m_name}' seed '{world.m_seedName}' ({world.m_seed}), spawn {SpawnPoint}");
    }

    /// <summary>Client (after ZNet.StartClient): the scene is made now; the world, its seed and the spawn point
    /// arrive from the server when it greets this peer.</summary>
    public static void JoinWorld(string gameDir, bool withPlayer)
    {
        GameDir = gameDir;
        CreateScene(withPlayer);
    }

    private static void CreateScene(bool withPlayer)
    {
        StopWorld();
        GameObject Obj(string name, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            s_objects.Add(go);
            return go;
        }
        Obj("_NetScene", typeof(ZNetScene));
        Obj("_ZoneSystem", typeof(ZoneSystem));
        Obj("_TerrainLod", typeof(TerrainLod));
        Obj("_Mist", typeof(ParticleSystem), typeof(ParticleMist));
        GameData.BuildSpawnTable(Obj("_SpawnSystem", typeof(SpawnSystem)).GetComponent<SpawnSystem>());
        Obj("_Console", typeof(Console));
        GameObject cam = Obj("Main Camera", typeof(Camera), typeof(GameCamera));
        cam.tag = "MainCamera";
        Obj("_Game", typeof(Game)).GetComponent<Game>().m_withPlayer = withPlayer;
    }

    /// <summary>Leaves the world: every object of it is destroyed now (OnDestroy runs).</summary>
    public static void StopWorld()
    {
        if (Player.m_localPlayer != null) DestroyImmediate(Player.m_localPlayer.gameObject);
        for (int i = s_objects.Count - 1; i >= 0; i--)
        {
            if (s_objects[i] != null) DestroyImmediate(s_objects[i]);
        }
        s_objects.Clear();
        WorldGenerator.Deinitialize();
        UnifiedPopup.Clear();
        LoadingHeld = false;
    }

    /// <summary>As the game's logout: leave the world and the network session.</summary>
    public static void Logout()
    {
        StopWorld();
        ZNet.Quit();
    }

    /// <summary>One line typed by the user: "yes"/"no" answer an open popup, anything else goes to the console.</summary>
    public static void TypeLine(string line)
    {
        string t = line.Trim().ToLowerInvariant();
        if (UnifiedPopup.IsVisible() && (t == "yes" || t == "no"))
        {
            UnifiedPopup.Answer(t == "yes");
            return;
        }
        if (Console.instance != null) Console.instance.TryRunCommand(line);
        else System.Console.Out.WriteLine("(no console: not in a world)");
    }

    internal static ZPackage WorldInfoPackage()
    {
        World w = WorldGenerator.instance.m_world;
        var pkg = new ZPackage();
        pkg.Write(w.m_name);
        pkg.Write(w.m_seedName);
        pkg.Write(w.m_seed);
        pkg.Write(SpawnPoint);
        return pkg;
    }

    internal static void OnWorldInfo(ZPackage pkg)
    {
        var w = new World { m_name = pkg.ReadString(), m_seedName = pkg.ReadString(), m_seed = pkg.ReadInt() };
        SpawnPoint = pkg.ReadVector3();
        WorldGenerator.Initialize(w);
        Debug.Log($"[Game] joined world '{w.m_name}' seed '{w.m_seedName}' ({w.m_seed}), spawn {SpawnPoint}");
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The player enters once the world is known and the loading screen is not held.</summary>
    private void Update()
    {
        if (!m_withPlayer || Player.m_localPlayer != null || LoadingHeld || WorldGenerator.instance == null) return;
        var go = new GameObject("Player");
        go.transform.position = new Vector3(SpawnPoint.x,
            Mathf.Max(WorldGenerator.instance.GetHeight(SpawnPoint.x, SpawnPoint.z), WorldGenerator.waterLevel), SpawnPoint.z);
        Player.m_localPlayer = go.AddComponent<Player>();
        m_withPlayer = false;
        Debug.Log("[Game] player spawned at " + go.transform.position);
    }
}

/// <summary>The main camera: at the player's eyes, looking where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        transform.position = p.transform.position + new Vector3(0f, 1.7f, 0f);
        transform.rotation = p.transform.rotation;
    }
}

public delegate void PopupButtonCallback();

public class PopupBase
{
    public string m_header;
    public string m_text;
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback m_yesCallback;
    public PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true)
    {
        m_header = header;
        m_text = text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }
}

/// <summary>The game's popup stack. The top popup is printed; a YesNoPopup is answered with Game.TypeLine("yes"/"no").</summary>
public static class UnifiedPopup
{
    private static readonly List<PopupBase> s_stack = new List<PopupBase>();

    public static void Push(PopupBase popup)
    {
        s_stack.Add(popup);
        Show();
    }

    public static void Pop()
    {
        if (s_stack.Count == 0) return;
        s_stack.RemoveAt(s_stack.Count - 1);
        Show();
    }

    public static bool IsVisible() => s_stack.Count > 0;

    internal static void Clear() => s_stack.Clear();

    /// <summary>Presses Yes or No on the top popup; it is closed afterwards unless its callback already did.</summary>
    public static bool Answer(bool yes)
    {
        if (s_stack.Count == 0 || !(s_stack[s_stack.Count - 1] is YesNoPopup p)) return false;
        (yes ? p.m_yesCallback : p.m_noCallback)?.Invoke();
        if (s_stack.Count > 0 && s_stack[s_stack.Count - 1] == p) Pop();
        return true;
    }

    private static void Show()
    {
        if (s_stack.Count == 0) return;
        PopupBase p = s_stack[s_stack.Count - 1];
        System.Console.Out.WriteLine($"[Popup] {p.m_header}: {p.m_text}" + (p is YesNoPopup ? " (type yes or no)" : ""));
        System.Console.Out.Flush();
    }
}
