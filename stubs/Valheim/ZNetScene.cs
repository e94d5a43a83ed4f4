// Plain stand-in for Valheim's networked-object layer (assembly_valheim): ZNetScene (the prefab registry,
// filled on Awake from GameData, and the live networked objects: those outside the loaded zones are removed
// and their ZDOs kept, and made again from their ZDOs when their zone loads), ZNetView (gives each instance
// a ZDO, or the one it is made from), ZDO (the object's prefab, place and key/value data) and the plain
// object behaviours the plug-in looks for (TreeBase, Pickable, Destructible, WearNTear, Plant, Vine,
// TimedDestruction).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly List<ZNetView> m_instances = new List<ZNetView>();
    private readonly List<ZDO> m_stored = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (m_prefabs.Count == 0) m_prefabs.AddRange(GameData.Prefabs());
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    /// <summary>Leaving the world removes every networked object.</summary>
    private void OnDestroy()
    {
        foreach (ZNetView nv in m_instances.ToArray())
        {
            if (nv != null) DestroyImmediate(nv.gameObject);
        }
        m_instances.Clear();
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    internal void AddInstance(ZNetView nv) => m_instances.Add(nv);

    internal void RemoveInstance(ZNetView nv) => m_instances.Remove(nv);

    /// <summary>Every tenth frame: objects (top-level) in zones that are not loaded are destroyed and their ZDOs
    /// kept; kept ZDOs in loaded zones get their objects again (Awake sees the ZDO with its data).</summary>
    private void Update()
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null || Time.frameCount % 10 != 0) return;
        foreach (ZNetView nv in m_instances.ToArray())
        {
            if (nv == null || nv.transform.parent != null || zs.IsZoneLoaded(nv.transform.position)) continue;
            nv.GetZDO().SetPosition(nv.transform.position);
            nv.GetZDO().SetRotation(nv.transform.rotation);
            m_stored.Add(nv.GetZDO());
            Destroy(nv.gameObject);
        }
        for (int i = m_stored.Count - 1; i >= 0; i--)
        {
            ZDO zdo = m_stored[i];
            if (!zs.IsZoneLoaded(zdo.GetPosition())) continue;
            m_stored.RemoveAt(i);
            GameObject prefab = GetPrefab(zdo.GetPrefab()) ?? zs.GetLocationPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.m_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
    }
}

public class ZNetView : MonoBehaviour
{
    private static bool m_ghostInit;
    internal static ZDO m_initZDO;

    private ZDO m_zdo;
    private bool m_ghost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_ghost = m_ghostInit;
        m_zdo = m_initZDO ?? new ZDO(Utils.GetPrefabName(gameObject).GetStableHashCode(), transform.position);
        m_initZDO = null;
        ZNetScene.instance?.AddInstance(this);
    }

    private void OnDestroy()
    {
        ZNetScene.instance?.RemoveInstance(this);
    }

    /// <summary>Objects created between Start/FinishGhostInit belong to a zone generated for saving only.</summary>
    public static void StartGhostInit() => m_ghostInit = true;

    public static void FinishGhostInit() => m_ghostInit = false;

    public bool IsGhost() => m_ghost;

    public ZDO GetZDO() => m_zdo;

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
}

public class ZDO
{
    private readonly int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public ZDO(int prefab, Vector3 position)
    {
        m_prefab = prefab;
        m_position = position;
    }

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos) => m_position = pos;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public void Set(int hash, int value) => m_ints[hash] = value;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
}

public class Pickable : MonoBehaviour
{
    public int m_amount = 1;
}

public class Destructible : MonoBehaviour
{
    public float m_health = 50f;
}

/// <summary>A building piece; the pieces are the static solids of ZoneSystem.GetStaticSolidHeight.</summary>
public class WearNTear : MonoBehaviour
{
    internal static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 400f;
    /// <summary>Height of the piece above its position.</summary>
    public float m_height = 2f;

    private void Awake() => s_allInstances.Add(this);

    private void OnDestroy() => s_allInstances.Remove(this);
}

public class Plant : MonoBehaviour
{
    public float m_growTime = 3000f;
}

public class Vine : MonoBehaviour
{
    public float m_growTime = 60f;
}

/// <summary>Destroys its object after m_timeout seconds.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private void Start() => Destroy(gameObject, m_timeout);
}
