using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RemoteChunk
{
    /// <summary>Counts, for this session, the enemies spawned and the animals born in each zone.</summary>
    internal static class ZoneStats
    {
        private static readonly Dictionary<Vector2s, int> Spawned = new Dictionary<Vector2s, int>();
        private static readonly Dictionary<Vector2s, int> Born = new Dictionary<Vector2s, int>();

        internal static int SpawnedIn(Vector2s zone) => Spawned.TryGetValue(zone, out int count) ? count : 0;

        internal static int BornIn(Vector2s zone) => Born.TryGetValue(zone, out int count) ? count : 0;

        internal static void CountSpawn(Vector3 position) => Add(Spawned, position);

        internal static void CountBirth(Vector3 position) => Add(Born, position);

        private static void Add(Dictionary<Vector2s, int> counts, Vector3 position)
        {
            Vector2s zone = ZoneSystem.GetZone(position);
            // A missing entry reads as 0.
            counts.TryGetValue(zone, out int count);
            counts[zone] = count + 1;
        }
    }

    /// <summary>Counts an enemy spawned by a single creature spawner, in the spawner's zone.</summary>
    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    internal static class CreatureSpawnerSpawnPatch
    {
        private static void Postfix(CreatureSpawner __instance)
        {
            ZoneStats.CountSpawn(__instance.transform.position);
        }
    }

    /// <summary>Counts an enemy spawned by a spawn area, in the area's zone.</summary>
    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    internal static class SpawnAreaSpawnOnePatch
    {
        private static void Postfix(SpawnArea __instance)
        {
            ZoneStats.CountSpawn(__instance.transform.position);
        }
    }

    /// <summary>Counts an animal born, in the parent's zone.</summary>
    [HarmonyPatch(typeof(Procreation), "GiveBirth")]
    internal static class ProcreationGiveBirthPatch
    {
        private static void Postfix(Procreation __instance)
        {
            ZoneStats.CountBirth(__instance.transform.position);
        }
    }
}
