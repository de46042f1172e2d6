using System;
using System.Collections.Generic;
using UnityEngine;

namespace RemoteChunk
{
    /// <summary>
    /// Keeps the objects of far anchored zones up to date by asking the server about a few of them
    /// every second, creatures first, so a player taking over a zone is noticed.
    /// </summary>
    internal static class ZoneRefresher
    {
        private static readonly Queue<ZDOID> Prioritized = new Queue<ZDOID>();
        private static readonly Queue<ZDOID> Pending = new Queue<ZDOID>();
        private static readonly List<ZDO> TempCreatures = new List<ZDO>();
        private static readonly List<ZDO> TempOthers = new List<ZDO>();
        private static readonly Func<ZDO, bool> IsCreature = HasCharacter;
        private static float _budget;

        /// <summary>Drops the queue, prioritised ids included; it is refilled from the current anchors.</summary>
        internal static void Reset()
        {
            Prioritized.Clear();
            Pending.Clear();
        }

        /// <summary>Asks the server about one object at once, outside the per-second budget.</summary>
        internal static void RequestNow(ZDOID id)
        {
            if (ZDOMan.instance != null)
            {
                ZDOMan.instance.RequestZDO(id);
            }
        }

        /// <summary>Puts these objects ahead of everything else in the queue.</summary>
        internal static void Prioritize(List<ZDO> zdos)
        {
            // The list is the caller's reused temp list, so only the ids are kept.
            foreach (ZDO zdo in zdos)
            {
                Prioritized.Enqueue(zdo.m_uid);
            }
        }

        internal static void Update(float dt)
        {
            int rate = Plugin.RefreshRate.Value;
            if (rate <= 0 || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            // Capped at one second's worth, so a long frame or a pause does not cause a burst.
            _budget = Mathf.Min(_budget + rate * dt, rate);
            bool refilled = false;
            while (_budget >= 1f)
            {
                if (Prioritized.Count == 0 && Pending.Count == 0)
                {
                    // At most one refill per frame, so a queue of vanished objects cannot spin.
                    if (refilled || !Refill())
                    {
                        break;
                    }
                    refilled = true;
                }
                ZDOID id = Prioritized.Count > 0 ? Prioritized.Dequeue() : Pending.Dequeue();
                // Objects that left the cache since they were queued are skipped for free.
                if (ZDOMan.instance.GetZDO(id) == null)
                {
                    continue;
                }
                ZDOMan.instance.RequestZDO(id);
                _budget -= 1f;
            }
        }

        private static bool Refill()
        {
            TempCreatures.Clear();
            TempOthers.Clear();
            AnchorManager.CollectRefreshTargets(TempCreatures, TempOthers, IsCreature);
            // Creatures move and breed, so they are asked about before the rest.
            foreach (ZDO zdo in TempCreatures)
            {
                Pending.Enqueue(zdo.m_uid);
            }
            foreach (ZDO zdo in TempOthers)
            {
                Pending.Enqueue(zdo.m_uid);
            }
            return Pending.Count > 0;
        }

        private static bool HasCharacter(ZDO zdo)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            return prefab != null && prefab.GetComponent<Character>() != null;
        }
    }
}
