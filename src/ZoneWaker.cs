using System.Collections.Generic;

namespace RemoteChunk
{
    /// <summary>
    /// Fetches the objects of far anchored zones from the server, one zone at a time, by holding this
    /// game's reference position at the zone centre for a few seconds.
    /// </summary>
    internal static class ZoneWaker
    {
        /// <summary>
        /// Seconds after joining a world before AutoWake looks for zones with no objects.
        /// </summary>
        private const float AutoWakeDelay = 5f;
        /// <summary>
        /// How long one zone is held; the server sends the objects near the reference position
        /// every frame, so a few seconds is plenty.
        /// </summary>
        private const float FetchSeconds = 3f;

        private static readonly List<Vector2s> Queue = new List<Vector2s>();
        private static bool _fetching;
        private static Vector2s _current;
        private static float _fetchTimer;
        private static bool _wasInWorld;
        private static bool _autoWakeDone;
        private static float _joinTimer;

        /// <summary>Wakes a sleeping anchor and queues its zone to be fetched, even when it already has objects.</summary>
        internal static string Wake(Vector2s zone)
        {
            if (!AnchorManager.InWorld)
            {
                return "Join a world first.";
            }
            if (!AnchorManager.IsAnchored(zone))
            {
                return "Zone " + AnchorManager.Format(zone) + " is not anchored; anchor it first.";
            }
            bool woken = AnchorManager.Awaken(zone);
            if (!IsPending(zone))
            {
                Queue.Add(zone);
            }
            return AnchorManager.Title(zone) + (woken ? ": woken from sleep, " : ": waking, ") +
                   "fetching its objects from the server";
        }

        /// <summary>Queues every awake, far anchored zone with no cached objects; returns how many were queued.</summary>
        internal static int WakeAllNeeded()
        {
            if (!AnchorManager.InWorld)
            {
                return 0;
            }
            int queued = 0;
            foreach (Vector2s zone in AnchorManager.AnchorsInWorld())
            {
                // Zones near the player get their objects from the game's own streaming.
                if (AnchorManager.IsSleeping(zone) || AnchorManager.IsNearPlayer(zone) || IsPending(zone) ||
                    AnchorManager.CountCached(zone) > 0)
                {
                    continue;
                }
                Queue.Add(zone);
                queued++;
            }
            return queued;
        }

        /// <summary>Whether the zone is queued or being fetched right now.</summary>
        internal static bool IsPending(Vector2s zone)
        {
            return (_fetching && _current == zone) || Queue.Contains(zone);
        }

        internal static void Update(float dt)
        {
            // Leaving the world drops everything; the next join starts the AutoWake delay again.
            if (!AnchorManager.InWorld)
            {
                Queue.Clear();
                _fetching = false;
                _wasInWorld = false;
                return;
            }
            if (!_wasInWorld)
            {
                _wasInWorld = true;
                _autoWakeDone = false;
                _joinTimer = 0f;
            }
            if (!_autoWakeDone)
            {
                _joinTimer += dt;
                if (_joinTimer >= AutoWakeDelay)
                {
                    // Only once per join, whether or not AutoWake is on at that moment.
                    _autoWakeDone = true;
                    if (Plugin.AutoWake.Value)
                    {
                        int queued = WakeAllNeeded();
                        if (queued > 0)
                        {
                            Plugin.Log.LogInfo($"AutoWake: fetching {queued} far anchored zones with no objects yet");
                        }
                    }
                }
            }
            Fetch(dt);
        }

        private static void Fetch(float dt)
        {
            // A zone released or put to sleep while it was queued or held is dropped.
            if (_fetching && !StillWanted(_current))
            {
                _fetching = false;
            }
            // Checked before holding the zone again, so the objects of the last held frame have
            // already arrived when they are counted.
            if (_fetching && _fetchTimer >= FetchSeconds)
            {
                _fetching = false;
                Plugin.Log.LogInfo($"Zone {AnchorManager.Format(_current)} fetched: {AnchorManager.CountCached(_current)} objects");
            }
            while (!_fetching && Queue.Count > 0)
            {
                Vector2s next = Queue[0];
                Queue.RemoveAt(0);
                if (StillWanted(next))
                {
                    _current = next;
                    _fetching = true;
                    _fetchTimer = 0f;
                }
            }
            if (!_fetching)
            {
                return;
            }
            // The game puts the reference position back on the player at the start of every frame,
            // so it has to be moved again each frame while the zone is held.
            ZNet.instance.SetReferencePosition(ZoneSystem.GetZonePos(_current));
            _fetchTimer += dt;
        }

        private static bool StillWanted(Vector2s zone)
        {
            return AnchorManager.IsAnchored(zone) && !AnchorManager.IsSleeping(zone);
        }
    }
}
