// Stand-in for the game's players, creatures, items and spawners: only the members that the plug-in and the host
// call. Object state (tamed, hungry, alerted, pregnant) is kept on the network object; behaviours run only where
// this game owns it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    /// <summary>The session of the game this player plays in.</summary>
    public long m_uid;

    private void Awake()
    {
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>False while a menu or the chat holds input; the host has none.</summary>
    private bool TakeInput() => true;

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
        {
            if (Vector3.Distance(player.transform.position, point) < range)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Players here make no noise to tell apart, so only the range counts.</summary>
    public static bool IsPlayerInRange(Vector3 point, float range, float minNoise) => IsPlayerInRange(point, range);
}

public class Character : MonoBehaviour
{
    public bool IsTamed() => GetComponent<ZNetView>().GetZDO().GetBool("tamed");
}

public class BaseAI : MonoBehaviour
{
    public bool IsAlerted() => GetComponent<ZNetView>().GetZDO().GetBool("alerted");
}

public class Tameable : MonoBehaviour
{
    public bool IsHungry() => GetComponent<ZNetView>().GetZDO().GetBool("hungry");
}

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;
}

public class ItemDrop : MonoBehaviour
{
}

/// <summary>A pregnant adult gives birth to one tamed offspring after a few seconds.</summary>
public class Procreation : MonoBehaviour
{
    public int m_maxCreatures = 8;
    public float m_totalCheckRange = 10f;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyDuration = 5f;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    private float m_pregnancyTimer;

    private void Update()
    {
        if (!GetComponent<ZNetView>().IsOwner() || !IsPregnant())
        {
            return;
        }
        m_pregnancyTimer += Time.deltaTime;
        if (m_pregnancyTimer >= m_pregnancyDuration)
        {
            m_pregnancyTimer = 0f;
            GiveBirth();
        }
    }

    private bool IsPregnant() => GetComponent<ZNetView>().GetZDO().GetBool("pregnant");

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GiveBirth()
    {
        GetComponent<ZNetView>().GetZDO().Set("pregnant", false);
        ZDOMan.instance.CreateNewZDO(transform.position + new Vector3(1f, 0f, 0f), m_offspring.name.GetHashCode()).Set("tamed", true);
    }
}

/// <summary>Spawns its creature when a player is in range inside the active area and none of it is near.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_triggerDistance = 60f;
    public float m_spawnInterval = 4f;
    private float m_timer;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_spawnInterval)
        {
            m_timer = 0f;
            UpdateSpawner();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawner()
    {
        Vector3 position = transform.position;
        if (!GetComponent<ZNetView>().IsOwner() || SpawnSystem.GetNrOfInstances(m_creaturePrefab, position, m_triggerDistance) > 0)
        {
            return;
        }
        if (!Player.IsPlayerInRange(position, m_triggerDistance) || ZNetScene.instance.OutsideActiveArea(position))
        {
            return;
        }
        Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn()
    {
        ZDOMan.instance.CreateNewZDO(transform.position + new Vector3(2f, 0f, 0f), m_creaturePrefab.name.GetHashCode());
    }
}

/// <summary>Spawns creatures one at a time while fewer than m_maxNear are around and a player is in range inside the active area.</summary>
public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;
    public int m_maxNear = 3;
    public float m_spawnRadius = 10f;
    public float m_triggerDistance = 60f;
    public float m_spawnInterval = 4f;
    private float m_timer;

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= m_spawnInterval)
        {
            m_timer = 0f;
            UpdateSpawn();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawn()
    {
        Vector3 position = transform.position;
        if (!GetComponent<ZNetView>().IsOwner() || SpawnSystem.GetNrOfInstances(m_prefab, position, m_spawnRadius) >= m_maxNear)
        {
            return;
        }
        if (!Player.IsPlayerInRange(position, m_triggerDistance, 0f) || ZNetScene.instance.OutsideActiveArea(position))
        {
            return;
        }
        SpawnOne();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnOne()
    {
        ZDOMan.instance.CreateNewZDO(transform.position + new Vector3(0f, 0f, 2f), m_prefab.name.GetHashCode());
    }
}

public static class SpawnSystem
{
    /// <summary>Instances of a prefab within range of a point; procreationOnly counts tamed ones only.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        int count = 0;
        foreach (ZNetView view in ZNetScene.instance.m_instances.Values)
        {
            Vector3 offset = view.transform.position - center;
            if (Utils.GetPrefabName(view.gameObject) == prefab.name && new Vector2(offset.x, offset.z).magnitude <= maxRange &&
                (!procreationOnly || view.GetComponent<Character>().IsTamed()))
            {
                count++;
            }
        }
        return count;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}
