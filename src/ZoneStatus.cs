using System.Collections.Generic;
using UnityEngine;

namespace RemoteChunk
{
    /// <summary>What is happening to an anchored zone, as shown in the list and the zone table.</summary>
    internal enum ZoneState
    {
        Sleeping,
        Waking,
        NeedsVisit,
        Loading,
        NearYou,
        TooClose,
        NearRunning,
        PlayerThere,
        Simulating,
        Starting,
        NotClaiming
    }

    /// <summary>One anchored zone as seen right now: its settings, counts, herds and state.</summary>
    internal class ZoneStatus
    {
        public Vector2s Zone;
        public string Name;
        public Vector3 Centre;
        public bool TerrainLoaded;
        public bool Spawns;
        public bool Sleeping;
        public int EnemiesSpawned;
        public int AnimalsBorn;
        /// <summary>Objects of the zone in this game's network cache.</summary>
        public int Cached;
        public float Distance;
        public List<Herd> Animals;
        /// <summary>Cached objects that have an instance in the scene.</summary>
        public int Instantiated;
        public int Mine;
        public int Players;
        public int Unowned;
        public ZoneState State;
    }
}
