// Stand-in for the game's world, network, object cache and scene, and for its server: only the members that
// the plug-in and the host call, following the plain rules in the README.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Zone coordinates.</summary>
public record struct Vector2s(int x, int y);

/// <summary>The id of a network object: the session that created it and a number.</summary>
public record struct ZDOID(long UserID, uint ID)
{
    public bool IsNone() => UserID == 0 && ID == 0;
}

public class World
{
    public long m_uid;
}

public class ZNetPeer
{
    public long m_uid;
}

/// <summary>A network object: one copy on the server, one in each game's cache.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    public int m_prefab;
    public Vector3 m_position;
    private long m_owner;
    private Dictionary<string, bool> m_bools = new();

    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;

    /// <summary>A change made in this game's cache reaches the server at once.</summary>
    public void SetOwner(long uid)
    {
        m_owner = uid;
        ZNet.instance.m_server.Store(this);
    }

    public void Set(string name, bool value)
    {
        m_bools[name] = value;
        ZNet.instance.m_server.Store(this);
    }

    internal void CopyFrom(ZDO other)
    {
        m_uid = other.m_uid;
        Persistent = other.Persistent;
        m_prefab = other.m_prefab;
        m_position = other.m_position;
        m_owner = other.m_owner;
        m_bools = new Dictionary<string, bool>(other.m_bools);
    }
}

/// <summary>
/// The server: it holds every object of the world. Every 2 s it gives an object in a player's active area to that
/// player unless a player whose active area holds it owns it, and takes back (no owner) an object owned by a
/// player that lies within that player's near distance but outside their active area.
/// </summary>
public class GameServer
{
    public const int NearZones = 2;
    private const float ReleaseInterval = 2f;

    public readonly long m_uid = 1;
    public readonly Dictionary<ZDOID, ZDO> m_objects = new();
    private uint m_nextId = 1;
    private float m_releaseTimer;

    /// <summary>Adds a world object with no owner; the host loads the world through it.</summary>
    public void Add(string prefab, Vector3 position, IEnumerable<string> flags)
    {
        ZDO zdo = new() { m_uid = new ZDOID(m_uid, m_nextId++), m_prefab = prefab.GetHashCode(), m_position = position };
        m_objects[zdo.m_uid] = zdo;
        foreach (string flag in flags)
        {
            zdo.Set(flag, true);
        }
    }

    internal void Store(ZDO zdo)
    {
        if (!m_objects.TryGetValue(zdo.m_uid, out ZDO stored))
        {
            m_objects[zdo.m_uid] = stored = new ZDO();
        }
        if (stored != zdo)
        {
            stored.CopyFrom(zdo);
        }
    }

    internal void Send(ZDOMan cache, ZDOID id)
    {
        if (m_objects.TryGetValue(id, out ZDO zdo))
        {
            cache.Receive(zdo);
        }
    }

    /// <summary>One frame: the ownership rules every 2 s, then the objects near the game's reference position.</summary>
    internal void Update(float dt, ZDOMan cache, Vector3 referencePosition)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer >= ReleaseInterval)
        {
            m_releaseTimer = 0f;
            Release(referencePosition);
        }
        Vector2s centre = ZoneSystem.GetZone(referencePosition);
        foreach (ZDO zdo in m_objects.Values)
        {
            if (Within(zdo.GetSector(), centre, NearZones))
            {
                cache.Receive(zdo);
            }
        }
    }

    private void Release(Vector3 referencePosition)
    {
        // Each online player's zone; this game is where its reference position is.
        Dictionary<long, Vector2s> players = new();
        foreach (Player player in Player.GetAllPlayers())
        {
            players[player.m_uid] = ZoneSystem.GetZone(player == Player.m_localPlayer ? referencePosition : player.transform.position);
        }
        foreach (ZDO zdo in m_objects.Values)
        {
            Vector2s sector = zdo.GetSector();
            bool online = players.TryGetValue(zdo.GetOwner(), out Vector2s ownerZone);
            if (online && Within(sector, ownerZone, 1))
            {
                continue;
            }
            long taker = 0;
            foreach (KeyValuePair<long, Vector2s> player in players)
            {
                if (Within(sector, player.Value, 1))
                {
                    taker = player.Key;
                    break;
                }
            }
            if (taker != 0)
            {
                zdo.SetOwner(taker);
            }
            else if (online && Within(sector, ownerZone, NearZones))
            {
                zdo.SetOwner(0);
            }
        }
    }

    internal static bool Within(Vector2s zone, Vector2s centre, int zones)
    {
        return System.Math.Abs(zone.x - centre.x) <= zones && System.Math.Abs(zone.y - centre.y) <= zones;
    }
}

/// <summary>This game's connection to the world and its server.</summary>
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connected }

    public struct PlayerInfo
    {
        public ZDOID m_characterID;
    }

    public struct SimulationDistance
    {
        public int NearSimulationDistance;
    }

    public static ZNet instance;
    public readonly GameServer m_server = new();
    public World m_world;
    private Vector3 m_referencePosition;

    private void Awake()
    {
        instance = this;
    }

    public static ConnectionStatus GetConnectionStatus() => instance != null && instance.m_world != null ? ConnectionStatus.Connected : ConnectionStatus.None;

    public bool IsDedicated() => false;

    public World GetWorld() => m_world;

    public long GetWorldUID() => m_world.m_uid;

    public Vector3 GetReferencePosition() => m_referencePosition;

    public void SetReferencePosition(Vector3 position)
    {
        m_referencePosition = position;
    }

    public SimulationDistance GetSyncedSimulationDistance() => new() { NearSimulationDistance = GameServer.NearZones };

    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new();
        foreach (Player player in Player.GetAllPlayers())
        {
            list.Add(new PlayerInfo { m_characterID = new ZDOID(player.m_uid, 1) });
        }
        return list;
    }

    public ZNetPeer GetServerPeer() => new() { m_uid = m_server.m_uid };

    /// <summary>The reference position follows the local player at the start of each frame.</summary>
    private void Update()
    {
        if (Player.m_localPlayer)
        {
            m_referencePosition = Player.m_localPlayer.transform.position;
        }
    }

    private void LateUpdate()
    {
        if (m_world != null)
        {
            m_server.Update(Time.deltaTime, ZDOMan.instance, m_referencePosition);
        }
    }
}

/// <summary>This game's cache of network objects.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new();
    private readonly HashSet<ZoneSystem.SectorIndex> m_visitedSectorIndices = new();
    private uint m_nextId = 1;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Asks the server about one object; its answer lands in the cache at once.</summary>
    public void RequestZDO(ZDOID id)
    {
        ZNet.instance.m_server.Send(this, id);
    }

    /// <summary>A new object owned by this game, on the server too.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new() { m_uid = new ZDOID(s_sessionID, m_nextId++), m_prefab = prefab, m_position = position };
        Receive(zdo);
        zdo = GetZDO(zdo.m_uid);
        zdo.SetOwner(s_sessionID);
        return zdo;
    }

    internal void Receive(ZDO sent)
    {
        if (!m_objectsByID.TryGetValue(sent.m_uid, out ZDO zdo))
        {
            zdo = new ZDO();
            zdo.CopyFrom(sent);
            m_objectsByID[zdo.m_uid] = zdo;
            if (!m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list))
            {
                m_objectsBySector[zdo.GetSector()] = list = new List<ZDO>();
            }
            list.Add(zdo);
            return;
        }
        zdo.CopyFrom(sent);
    }

    /// <summary>The cached objects of the zones within area zones of sector.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, int area, List<ZDO> sectorObjects)
    {
        m_visitedSectorIndices.Clear();
        for (int dy = -area; dy <= area; dy++)
        {
            for (int dx = -area; dx <= area; dx++)
            {
                FindObjects(new Vector2s(sector.x + dx, sector.y + dy), sectorObjects, m_visitedSectorIndices);
            }
        }
    }

    private void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (visited.Add(new ZoneSystem.SectorIndex(sector)) && m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
        {
            objects.AddRange(list);
        }
    }
}

/// <summary>Loads the terrain of zones: the active area around the reference position and the zones poked.</summary>
public class ZoneSystem : MonoBehaviour
{
    public record struct SectorIndex(Vector2s Sector);

    public static ZoneSystem instance;
    private readonly HashSet<Vector2s> m_loadedZones = new();
    private readonly HashSet<Vector2s> m_pokedZones = new();

    private void Awake()
    {
        instance = this;
    }

    public static Vector2s GetZone(Vector3 point) => new(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    public static Vector3 GetZonePos(Vector2s zone) => new(zone.x * 64f, 0f, zone.y * 64f);

    public bool IsZoneLoaded(Vector2s zone) => m_loadedZones.Contains(zone);

    /// <summary>Unloads the zones not poked since the last update, then loads the active area.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_loadedZones.IntersectWith(m_pokedZones);
        m_pokedZones.Clear();
        Vector2s centre = GetZone(ZNet.instance.GetReferencePosition());
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                PokeLocalZone(new Vector2s(centre.x + dx, centre.y + dy));
            }
        }
    }

    /// <summary>Keeps a zone loaded until the next update; true when it was loaded now.</summary>
    private bool PokeLocalZone(Vector2s zone)
    {
        m_pokedZones.Add(zone);
        return m_loadedZones.Add(zone);
    }
}

/// <summary>Creates instances of the cached objects around the reference position and destroys the others.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new();

    /// <summary>The prefabs of this stand-in: a breeding animal and its young, an enemy and its spawner, an item, a wall.</summary>
    private void Awake()
    {
        instance = this;
        GameObject sheep = Creature("Sheep");
        sheep.AddComponent<Tameable>();
        Procreation procreation = sheep.AddComponent<Procreation>();
        GameObject lamb = Creature("Lamb");
        lamb.AddComponent<Growup>().m_grownPrefab = sheep;
        procreation.m_offspring = lamb;
        GameObject wolf = Creature("Wolf");
        Prefab("Spawner_Wolf").AddComponent<CreatureSpawner>().m_creaturePrefab = wolf;
        Prefab("Berries").AddComponent<ItemDrop>();
        Prefab("Wall");
    }

    private GameObject Creature(string name)
    {
        GameObject prefab = Prefab(name);
        prefab.AddComponent<Character>();
        prefab.AddComponent<BaseAI>();
        return prefab;
    }

    private GameObject Prefab(string name)
    {
        GameObject prefab = new(name);
        prefab.AddComponent<ZNetView>();
        m_namedPrefabs[name.GetHashCode()] = prefab;
        return prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetHashCode());

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo.m_uid, out ZNetView view) ? view : null;

    public static bool InActiveArea(Vector3 point, Vector3 referencePoint) => GameServer.Within(ZoneSystem.GetZone(point), ZoneSystem.GetZone(referencePoint), 1);

    public bool OutsideActiveArea(Vector3 point) => !InActiveArea(point, ZNet.instance.GetReferencePosition());

    private void Update()
    {
        CreateDestroyObjects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        List<ZDO> objects = new();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), 1, objects);
        HashSet<ZDOID> wanted = new();
        foreach (ZDO zdo in objects)
        {
            wanted.Add(zdo.m_uid);
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || m_instances.ContainsKey(zdo.m_uid) || !ZoneSystem.instance.IsZoneLoaded(zdo.GetSector()))
            {
                continue;
            }
            GameObject created = Object.Instantiate(prefab);
            created.transform.position = zdo.GetPosition();
            ZNetView view = created.GetComponent<ZNetView>();
            view.m_zdo = zdo;
            m_instances[zdo.m_uid] = view;
        }
        foreach (ZDOID id in new List<ZDOID>(m_instances.Keys))
        {
            if (!wanted.Contains(id))
            {
                Object.Destroy(m_instances[id].gameObject);
                m_instances.Remove(id);
            }
        }
    }
}

/// <summary>Ties an instance to its network object.</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;

    /// <summary>Behaviours run only where this game owns the object; a prefab has none.</summary>
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
}
