/*
 * Keeps per-world lists of anchored zones and keeps them running while the player is elsewhere.
 * Load and Save convert between these lists and one config string; each zone can also carry an
 * enemy-spawn flag, a sleep flag and a name. KeepTerrainLoaded and AppendAnchorObjects extend
 * loading and object lookup to a square of NeighbourRadius zones around every awake anchor. Update
 * is driven with frame time and runs timed passes: unowned persistent objects are claimed, zones
 * another connected owner runs are paused and probed, and a summary is logged. Most helpers fill
 * the shared scratch list TempZdos through CollectObjects, so its contents only hold until the
 * next collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace RemoteChunk;

internal static class AnchorManager
{
    /// <summary>
    /// Bound once, when the class is first used, to the non-public ZoneSystem.PokeLocalZone; the
    /// instance goes in as the first argument. KeepTerrainLoaded stops walking as soon as this
    /// returns true.
    /// </summary>
    private static readonly System.Func<ZoneSystem, Vector2s, bool> PokeLocalZone =
        AccessTools.MethodDelegate<System.Func<ZoneSystem, Vector2s, bool>>(
            AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone"));

    /// <summary>
    /// Bound to the non-public ZDOMan.FindObjects, which takes a zone, an output list and a sector
    /// set. The set is passed unchanged through all calls of one collection pass, and
    /// CollectObjects clears it together with TempZdos before each pass.
    /// </summary>
    private static readonly System.Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>> FindObjects =
        AccessTools.MethodDelegate<System.Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>>(
            AccessTools.Method(typeof(ZDOMan), "FindObjects"));

    /// <summary>
    /// Returned by ActiveAnchors when there is no world or no entry, so callers can loop without
    /// null checks; nothing adds to it.
    /// </summary>
    private static readonly List<Vector2s> NoAnchors = [];

    /// <summary>
    /// Keyed by world UID. List order is insertion order and is also the order Save writes.
    /// ActiveAnchors hands out this live list, not a copy.
    /// </summary>
    private static readonly Dictionary<long, List<Vector2s>> Anchors = [];
    /// <summary>
    /// Flag sets per world. They only receive zones that are also in Anchors: Load adds flags only
    /// to parsed zones, and the setters refuse zones that are not anchored. Toggle and ClearAll
    /// remove the flags again.
    /// </summary>
    private static readonly Dictionary<long, HashSet<Vector2s>> SpawnZones = [];
    private static readonly Dictionary<long, Dictionary<Vector2s, string>> Names = [];
    private static readonly Dictionary<long, HashSet<Vector2s>> SleepZones = [];
    /// <summary>
    /// Rebuilt by RefreshConnectedOwners from the player list and the server peer. An owner id
    /// missing here, including 0, is counted as "nobody" and may be claimed.
    /// </summary>
    private static readonly HashSet<long> ConnectedOwners = [];
    /// <summary>
    /// Scratch collections shared by many methods. Each method that fills one uses the contents
    /// before it calls another collecting method.
    /// </summary>
    private static readonly List<ZDO> TempZdos = [];
    private static readonly HashSet<ZoneSystem.SectorIndex> TempVisited = [];
    private static readonly HashSet<Vector2s> TempCovered = [];
    private static readonly List<Vector2s> TempSingle = [];
    /// <summary>
    /// Zones last seen with an object owned by another connected owner. Adding or removing a zone
    /// here is what triggers the paused and resumed notices in UpdateTakeover.
    /// </summary>
    private static readonly HashSet<Vector2s> TakenOver = [];
    /// <summary>
    /// Ids of the objects claimed in each zone's last pass. ServerKeepsReleasing compares them with
    /// current owners; the set is cleared whenever the player changes zone.
    /// </summary>
    private static readonly Dictionary<Vector2s, HashSet<ZDOID>> LastClaims = [];
    /// <summary>
    /// Zones handed back to the game. IsNearPlayer reports them as near for as long as the player
    /// stays in _flipPlayerZone.
    /// </summary>
    private static readonly HashSet<Vector2s> Flipping = [];
    /// <summary>
    /// At most one running probe per zone. NextProbe holds the Time.time before which no new probe
    /// may start.
    /// </summary>
    private static readonly Dictionary<Vector2s, Probe> Probes = [];
    private static readonly Dictionary<Vector2s, float> NextProbe = [];
    /// <summary>
    /// Cache from prefab hash to RunKind, so the component lookup in GetRunKind runs once per
    /// prefab. Unknown prefabs are cached as None too.
    /// </summary>
    private static readonly Dictionary<int, RunKind> RunPrefabs = [];
    /// <summary>
    /// Counts logged in the last summary, per zone. Since turns them into "+n" deltas.
    /// </summary>
    private static readonly Dictionary<Vector2s, int> SummarySpawned = [];
    private static readonly Dictionary<Vector2s, int> SummaryBorn = [];

    /// <summary>
    /// One probe: the object claimed for testing, the owner it was taken from, and the Time.time of
    /// the claim.
    /// </summary>
    private struct Probe
    {
        public ZDOID Id;
        public long Owner;
        public float Started;
    }

    private enum RunKind { None, Simulated, Spawner }

    /// <summary>
    /// Period of the main claim pass in Update. ProbeTakenZone advances only on this pass, so the
    /// probe timings below happen in 2-second steps.
    /// </summary>
    private const float ClaimInterval = 2f;
    // How often to look for objects of takenover nearby zones whose owner left.
    private const float FirstProbeDelay = 10f;
    /// <summary>
    /// Wait before probing again after a probe found the owner still present.
    /// </summary>
    private const float ProbeInterval = 30f;
    /// <summary>
    /// How long a probed object stays claimed before its owner is checked.
    /// </summary>
    private const float ProbeSeconds = 6f;

    // "Run zones next to you" fights the server there as often as it likes,
    // so it is handled faster than an anchored zone.
    private const float NearClaimInterval = 0.2f;
    /// <summary>
    /// Seconds between LogSummary calls.
    /// </summary>
    private const float SummaryInterval = 60f;

    /// <summary>
    /// Side of one zone in metres; DescribePosition uses half of it (32).
    /// </summary>
    internal const float ZoneSize = 64f;
    internal const int MaxNameLength = 32;

    /// <summary>
    /// Player zone seen by the last claim pass. It starts at (0, 0), and any change clears Flipping
    /// and LastClaims.
    /// </summary>
    private static Vector2s _flipPlayerZone;
    private static float _claimTimer;
    private static float _nearClaimTimer;
    private static float _summaryTimer;

    /// <summary>
    /// Raised by anchoring, releasing, clearing, sleeping, waking and spawn toggling; SetName
    /// leaves it unchanged.
    /// </summary>
    internal static int Version { get; private set; }

    /// <summary>
    /// Parses "world:zone|zone;world:..." into the four maps and replaces their previous contents.
    /// Transient claim state is left alone. Example: "7:1,2,s|3,4,n=Home" gives world 7 the anchors
    /// (1,2) and (3,4), enemy spawns on for (1,2) and the name "Home" for (3,4). Malformed entries,
    /// zones and flags are logged and skipped; the rest is kept.
    /// </summary>
    internal static void Load(string saved)
    {
        Anchors.Clear();
        SpawnZones.Clear();
        Names.Clear();
        SleepZones.Clear();
        // RemoveEmptyEntries makes an empty string, or a trailing ';', yield no entries, so every
        // map ends up empty.
        string[] entries = saved.Split([';'], System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string entry in entries)
        {
            // The world id is the text before the first colon. NumberStyles.Integer allows a
            // leading sign and surrounding whitespace, and the invariant culture keeps parsing the
            // same on every locale.
            int colon = entry.IndexOf(':');
            if (colon < 0 ||
                !long.TryParse(entry.Substring(0, colon),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long world))
            {
                Plugin.Log.LogWarning($"Ignoring malformed anchor entry '{entry}'");
                continue;
            }
            // "x,y[,s][,z][,n=name]" separated by "|": parts other than the zone
            // are flags ("s" = enemy spawns on for this zone - animals always
            // run - "z" = sleeping, "n=" = your name for the zone, percent escaped).
            List<Vector2s> zones = [];
            HashSet<Vector2s> spawning = [];
            Dictionary<Vector2s, string> named = [];
            HashSet<Vector2s> sleeping = [];
            foreach (string part in entry.Substring(colon + 1).Split(['|'], System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Fields past the first two are flags. A zone with too few or non-numeric
                // coordinates is dropped together with its flags.
                string[] xy = part.Split(',');
                if (xy.Length < 2 ||
                    !int.TryParse(xy[0], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int x) ||
                    !int.TryParse(xy[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int y))
                {
                    Plugin.Log.LogWarning($"Ignoring malformed anchor zone '{part}'");
                    continue;
                }
                Vector2s zone = new(x, y);
                // A duplicated zone keeps its first position in the list, but the flags of every
                // copy still apply.
                if (!zones.Contains(zone))
                {
                    zones.Add(zone);
                }
                for (int i = 2; i < xy.Length; i++)
                {
                    if (xy[i] == "s")
                    {
                        spawning.Add(zone);
                    }
                    else if (xy[i] == "z")
                    {
                        sleeping.Add(zone);
                    }
                    else if (xy[i].StartsWith("n="))
                    {
                        // Save escaped the name, so it is decoded here. Unlike SetName, no
                        // trimming or length limit is applied to loaded names.
                        named[zone] = System.Uri.UnescapeDataString(xy[i].Substring(2));
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"Ignoring unknown anchor flag '{xy[i]}' for zone {Format(zone)}");
                    }
                }
            }
            // Only non-empty maps are stored. A world whose zones all failed to parse gets no
            // entry at all.
            if (zones.Count > 0)
            {
                Anchors[world] = zones;
            }
            if (spawning.Count > 0)
            {
                SpawnZones[world] = spawning;
            }
            if (named.Count > 0)
            {
                Names[world] = named;
            }
            if (sleeping.Count > 0)
            {
                SleepZones[world] = sleeping;
            }
        }
    }

    /// <summary>
    /// Inverse of Load, written to the config entry. Example: world 7 with (1,2) spawning and (3,4)
    /// named "My Pen" becomes "7:1,2,s|3,4,n=My%20Pen". Flags always come out in the order s, z, n.
    /// </summary>
    private static void Save()
    {
        var entries = new StringBuilder();
        foreach ((long world, List<Vector2s> zones) in Anchors)
        {
            // Toggle and ClearAll leave empty lists behind. Skipping them here drops those worlds
            // from the saved text.
            if (zones.Count == 0)
            {
                continue;
            }
            if (entries.Length > 0)
            {
                entries.Append(';');
            }
            entries.Append(world.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':');
            // TryGetValue leaves the out variables null when absent, which is why each flag check
            // below tests for null.
            SpawnZones.TryGetValue(world, out HashSet<Vector2s> spawning);
            Names.TryGetValue(world, out Dictionary<Vector2s, string> named);
            SleepZones.TryGetValue(world, out HashSet<Vector2s> sleeping);
            for (int i = 0; i < zones.Count; i++)
            {
                Vector2s zone = zones[i];
                if (i > 0)
                {
                    entries.Append('|');
                }
                entries.Append(zone.x.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(',').Append(zone.y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (spawning != null && spawning.Contains(zone))
                {
                    entries.Append(",s");
                }
                if (sleeping != null && sleeping.Contains(zone))
                {
                    entries.Append(",z");
                }
                if (named != null && named.TryGetValue(zone, out string title))
                {
                    entries.Append(",n=").Append(System.Uri.EscapeDataString(title));
                }
            }
        }
        Plugin.SavedAnchors.Value = entries.ToString();
    }

    /// <summary>
    /// Example: (3, -2) gives "(3, -2)".
    /// </summary>
    internal static string Format(Vector2s zone) => $"({zone.x}, {zone.y})";

    /// <summary>
    /// Null when not in a world or when the zone has no name.
    /// </summary>
    internal static string GetName(Vector2s zone) =>
        TryGetWorld(out long world) && Names.TryGetValue(world, out Dictionary<Vector2s, string> named) &&
        named.TryGetValue(zone, out string title)
            ? title
            : null;

    /// <summary>
    /// Example: "Zone (3, 4)" without a name, "Home (3, 4)" with one.
    /// </summary>
    internal static string Title(Vector2s zone)
    {
        string named = GetName(zone);
        return named == null ? "Zone " + Format(zone) : named + " " + Format(zone);
    }

    /// <summary>
    /// Returns a message for the player. Only anchored zones of the current world can be named.
    /// Renaming does not raise Version.
    /// </summary>
    internal static string SetName(Vector2s zone, string name)
    {
        if (!TryGetWorld(out long world))
        {
            return "Join a world first.";
        }
        if (!Anchors.TryGetValue(world, out List<Vector2s> anchors) || !anchors.Contains(zone))
        {
            return "Zone " + Format(zone) + " is not anchored; anchor it first.";
        }
        if (!Names.TryGetValue(world, out Dictionary<Vector2s, string> named))
        {
            Names[world] = named = [];
        }
        // Null becomes empty, and empty clears the name. Angle brackets are removed so a name
        // cannot form markup tags. Trimming happens before the cut, so a 40-character name keeps
        // its first 32 characters and any space at the cut stays.
        name = (name ?? "").Replace("<", "").Replace(">", "").Trim();
        if (name.Length > MaxNameLength)
        {
            name = name.Substring(0, MaxNameLength);
        }
        if (name.Length == 0)
        {
            named.Remove(zone);
            Save();
            return "Zone " + Format(zone) + ": name cleared";
        }
        named[zone] = name;
        Save();
        Plugin.Log.LogInfo($"Named zone {Format(zone)} '{name}' in world {world}");
        return "Zone " + Format(zone) + " is now called " + name;
    }

    /// <summary>
    /// Example: 99 gives "99"; 100 and above give "100+".
    /// </summary>
    internal static string CapCount(int count) => count < 100 ? count.ToString() : "100+";

    /// <summary>
    /// Distance to the nearest zone border along x or z. Example: zone centre (64, 0) and position
    /// (90, 10): 32 - 26 = 6 and 32 - 10 = 22, so the result reads "6.0 m from the zone edge".
    /// </summary>
    internal static string DescribePosition(Vector3 pos)
    {
        Vector3 centre = ZoneSystem.GetZonePos(ZoneSystem.GetZone(pos));
        float half = ZoneSize / 2f;
        float edge = Mathf.Min(half - Mathf.Abs(pos.x - centre.x), half - Mathf.Abs(pos.z - centre.z));
        return $"Position ({pos.x:0.0}, {pos.z:0.0}), {edge:0.0} m from the zone edge";
    }

    /// <summary>
    /// Also true for sleeping zones, because ActiveAnchors does not filter them.
    /// </summary>
    internal static bool IsAnchored(Vector2s zone) => ActiveAnchors().Contains(zone);

    internal static bool InWorld => TryGetWorld(out _);

    /// <summary>
    /// Ignores sleep. SpawnsEnabledAt is the variant that also treats a sleeping zone as off.
    /// </summary>
    internal static bool SpawnsEnabled(Vector2s zone)
    {
        return TryGetWorld(out long world) && SpawnZones.TryGetValue(world, out HashSet<Vector2s> spawning) &&
               spawning.Contains(zone);
    }

    /// <summary>
    /// Returns early when the world has no spawning zones, so the common case costs no zone lookup.
    /// </summary>
    internal static bool SpawnsEnabledAt(Vector3 point)
    {
        if (!TryGetWorld(out long world) || !SpawnZones.TryGetValue(world, out HashSet<Vector2s> spawning) || spawning.Count == 0)
        {
            return false;
        }
        Vector2s zone = ZoneSystem.GetZone(point);
        return spawning.Contains(zone) &&
               !(SleepZones.TryGetValue(world, out HashSet<Vector2s> sleeping) && sleeping.Contains(zone));
    }

    internal static bool IsSleeping(Vector2s zone)
    {
        return TryGetWorld(out long world) && SleepZones.TryGetValue(world, out HashSet<Vector2s> sleeping) &&
               sleeping.Contains(zone);
    }

    /// <summary>
    /// Returns null instead of an empty set, so callers test "sleeping != null" before every
    /// Contains.
    /// </summary>
    private static HashSet<Vector2s> SleepingInWorld()
    {
        return TryGetWorld(out long world) && SleepZones.TryGetValue(world, out HashSet<Vector2s> sleeping) &&
               sleeping.Count > 0
            ? sleeping
            : null;
    }

    // A sleeping zone keeps its anchor, spawn and name settings and is simply
    // skipped everywhere the mod would otherwise pay attention to it - loading,
    // fetching, claiming and refreshing - so an anchor can be parked while the
    // player is not using it.
    internal static string Sleep(Vector2s zone)
    {
        if (!TryGetWorld(out long world))
        {
            return "Join a world first.";
        }
        if (!Anchors.TryGetValue(world, out List<Vector2s> anchors) || !anchors.Contains(zone))
        {
            return "Zone " + Format(zone) + " is not anchored; anchor it first.";
        }
        // The sleeping set is created only when needed, and Add doubles as the duplicate check. A
        // repeated Sleep therefore returns before any state is touched.
        if (!SleepZones.TryGetValue(world, out HashSet<Vector2s> sleeping))
        {
            SleepZones[world] = sleeping = [];
        }
        if (!sleeping.Add(zone))
        {
            return Title(zone) + " is already sleeping; press Wake to start it.";
        }
        // Probe and claim tracking is dropped so that nothing resumes the zone while it sleeps.
        TakenOver.Remove(zone);
        LastClaims.Remove(zone);
        Probes.Remove(zone);
        NextProbe.Remove(zone);
        ZoneRefresher.Reset();
        // The zone is already in the sleeping set, so Running leaves it out and its objects are
        // released. Neighbours still inside an awake anchor's square keep their owner.
        ReleaseOwnership(zone, Running(world, anchors));
        Version++;
        Save();
        Plugin.Log.LogInfo($"Zone {Format(zone)} put to sleep in world {world}");
        return Title(zone) + ": sleeping";
    }

    /// <summary>
    /// Returns the same list instance, not a copy, when nothing sleeps; otherwise it returns a new
    /// filtered list.
    /// </summary>
    private static List<Vector2s> Running(long world, List<Vector2s> zones)
    {
        if (!SleepZones.TryGetValue(world, out HashSet<Vector2s> sleeping) || sleeping.Count == 0)
        {
            return zones;
        }
        List<Vector2s> running = [];
        foreach (Vector2s awake in zones)
        {
            if (!sleeping.Contains(awake))
            {
                running.Add(awake);
            }
        }
        return running;
    }

    // Returns whether there was anything to wake.
    internal static bool Awaken(Vector2s zone)
    {
        // Does not check that the zone is anchored; it only removes it from the sleeping set.
        // Claiming and loading pick the zone up again on their next passes.
        if (!TryGetWorld(out long world) || !SleepZones.TryGetValue(world, out HashSet<Vector2s> sleeping) ||
            !sleeping.Remove(zone))
        {
            return false;
        }
        Version++;
        Save();
        Plugin.Log.LogInfo($"Zone {Format(zone)} woken up in world {world}");
        return true;
    }

    // Only enemy spawning is toggled: animals always run for an anchored zone.
    internal static string ToggleSpawns(Vector2s zone)
    {
        // Returns a message for the player; the flag is kept only for anchored zones.
        if (!TryGetWorld(out long world))
        {
            return "Join a world first.";
        }
        if (!Anchors.TryGetValue(world, out List<Vector2s> anchors) || !anchors.Contains(zone))
        {
            return "Zone " + Format(zone) + " is not anchored; anchor it first.";
        }
        if (!SpawnZones.TryGetValue(world, out HashSet<Vector2s> spawning))
        {
            SpawnZones[world] = spawning = [];
        }
        // Add returns false when the flag was already set, so that case removes it. "on" is
        // therefore the new state.
        bool on = spawning.Add(zone);
        if (!on)
        {
            spawning.Remove(zone);
        }
        Version++;
        Save();
        Plugin.Log.LogInfo($"Enemy spawns {(on ? "on" : "off")} for zone {Format(zone)} in world {world}");
        return Title(zone) + ": enemy spawns " + (on ? "on" : "off");
    }

    /// <summary>
    /// The default branch covers NotClaiming and any other value.
    /// </summary>
    internal static string StateLabel(ZoneState state)
    {
        switch (state)
        {
            case ZoneState.Sleeping: return "Sleeping";
            case ZoneState.Waking: return "Waking";
            case ZoneState.NeedsVisit: return "Needs visit";
            case ZoneState.Loading: return "Loading";
            case ZoneState.NearYou: return "Near you";
            case ZoneState.TooClose: return "Too close";
            case ZoneState.NearRunning: return "Running (near)";
            case ZoneState.PlayerThere: return "Player there";
            case ZoneState.Simulating: return "Simulating";
            case ZoneState.Starting: return "Starting";
            default: return "Loaded only";
        }
    }

    internal static string StateHint(ZoneState state)
    {
        switch (state)
        {
            case ZoneState.Sleeping:
                return "paused by you: not loaded, not run, no network use - press Wake to start it again";
            case ZoneState.Waking:
                return "fetching its objects from the server (a few seconds; your map marker jumps there meanwhile)";
            case ZoneState.NeedsVisit:
                return "no objects received this session - press Wake or walk through it once";
            case ZoneState.Loading:
                return "terrain or objects are still being created";
            case ZoneState.NearYou:
                return "inside your own area - the game runs it normally";
            case ZoneState.TooClose:
                return "about 2 zones from you: the server takes it back every 2 s, so it stays frozen like in the normal game - go 3+ zones away (or into it), or turn on 'Run zones next to you'";
            case ZoneState.NearRunning:
                return "about 2 zones from you: the server takes it back every 2 s and the mod takes its animals and food back right away ('Run zones next to you' is on)";
            case ZoneState.PlayerThere:
                return "another player (or the server) runs it - paused; checked every 30 s, resumes when they've left";
            case ZoneState.Simulating:
                return "your game runs it";
            case ZoneState.Starting:
                return "taking control of objects (every 2 s)";
            default:
                return "ClaimOwnership is off - loaded but not run";
        }
    }

    /// <summary>
    /// Builds one status per anchor, sleeping ones included, from objects in the zone itself only
    /// (radius 0). Each iteration refills TempZdos, so herd inspection and counting happen before
    /// the next zone is collected. Without a local player, distances are measured from the network
    /// reference position.
    /// </summary>
    internal static List<ZoneStatus> GetStatuses()
    {
        List<ZoneStatus> result = [];
        if (!TryGetWorld(out long world))
        {
            return result;
        }
        Vector3 playerPos = Player.m_localPlayer
            ? Player.m_localPlayer.transform.position
            : ZNet.instance.GetReferencePosition();
        RefreshConnectedOwners();
        long me = ZDOMan.GetSessionID();
        // A local one-element list, kept separate from TempSingle.
        List<Vector2s> single = new(1);
        foreach (Vector2s zone in ActiveAnchors())
        {
            single.Clear();
            single.Add(zone);
            CollectObjects(single, 0);
            var status = new ZoneStatus
            {
                Zone = zone,
                Name = GetName(zone),
                Centre = ZoneSystem.GetZonePos(zone),
                TerrainLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(zone),
                Spawns = SpawnsEnabled(zone),
                Sleeping = IsSleeping(zone),
                EnemiesSpawned = ZoneStats.SpawnedIn(zone),
                AnimalsBorn = ZoneStats.BornIn(zone),
                Cached = TempZdos.Count,
            };
            status.Distance = Vector2.Distance(new Vector2(playerPos.x, playerPos.z), new Vector2(status.Centre.x, status.Centre.z));
            status.Animals = Breeding.Inspect(TempZdos);
            foreach (ZDO zdo in TempZdos)
            {
                if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null)
                {
                    status.Instantiated++;
                }
                // Non-persistent objects count toward Cached and Instantiated, but they fall in no
                // ownership bucket.
                if (!zdo.Persistent)
                {
                    continue;
                }
                // Three buckets: this session, a connected player or the server, and everyone
                // else. "Everyone else" includes owner 0 and owners who have disconnected.
                long owner = zdo.GetOwner();
                if (owner == me)
                {
                    status.Mine++;
                }
                else if (ConnectedOwners.Contains(owner))
                {
                    status.Players++;
                }
                else
                {
                    status.Unowned++;
                }
            }
            status.State = Classify(status, playerPos);
            result.Add(status);
        }
        return result;
    }

    /// <summary>
    /// The first matching case wins. Example: an awake zone two zones away, with 40 objects cached
    /// and instantiated, outside the active area and with RunNearZones off, returns TooClose. With
    /// the option on it returns PlayerThere if any connected owner holds an object, otherwise
    /// NearRunning.
    /// </summary>
    private static ZoneState Classify(ZoneStatus status, Vector3 playerPos)
    {
        if (status.Sleeping)
        {
            return ZoneState.Sleeping;
        }
        if (ZoneWaker.IsPending(status.Zone))
        {
            return ZoneState.Waking;
        }
        // An empty cache counts as NeedsVisit before loading is even checked, so a never-visited
        // zone does not show as Loading forever.
        if (status.Cached == 0)
        {
            return ZoneState.NeedsVisit;
        }
        if (!status.TerrainLoaded || status.Instantiated == 0)
        {
            return ZoneState.Loading;
        }
        if (ZNetScene.InActiveArea(status.Centre, playerPos))
        {
            return ZoneState.NearYou;
        }
        if (IsNearPlayer(status.Zone))
        {
            if (!Plugin.RunNearZones.Value || !Plugin.ClaimOwnership.Value)
            {
                return ZoneState.TooClose;
            }
            return status.Players > 0 ? ZoneState.PlayerThere : ZoneState.NearRunning;
        }
        if (status.Players > 0)
        {
            return ZoneState.PlayerThere;
        }
        if (!Plugin.ClaimOwnership.Value)
        {
            return ZoneState.NotClaiming;
        }
        return status.Mine > 0 ? ZoneState.Simulating : ZoneState.Starting;
    }

    /// <summary>
    /// Fails, with worldUid 0, on a dedicated server, when not connected, or with no world loaded.
    /// Every per-world lookup goes through this, so anchors only act on a connected client or a
    /// non-dedicated host.
    /// </summary>
    internal static bool TryGetWorld(out long worldUid)
    {
        worldUid = 0;
        ZNet net = ZNet.instance;
        if (net == null || net.IsDedicated() || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected ||
            net.GetWorld() == null)
        {
            return false;
        }
        worldUid = net.GetWorldUID();
        return true;
    }

    /// <summary>
    /// Returns the live stored list or the shared empty list. Outside callers get a copy through
    /// AnchorsInWorld.
    /// </summary>
    private static List<Vector2s> ActiveAnchors()
    {
        return TryGetWorld(out long world) && Anchors.TryGetValue(world, out List<Vector2s> zones) ? zones : NoAnchors;
    }

    internal static List<Vector2s> AnchorsInWorld() => new(ActiveAnchors());

    /// <summary>
    /// A zone is near when both coordinate differences are within max(NearSimulationDistance, 2).
    /// Example with 2: player in (0,0), zone (2,-1) is near and (3,0) is not.
    /// </summary>
    internal static bool IsNearPlayer(Vector2s zone)
    {
        Player local = Player.m_localPlayer;
        if (local == null || ZNet.instance == null)
        {
            return false;
        }
        Vector2s playerZone = ZoneSystem.GetZone(local.transform.position);
        // Checked before distance, so a flipped zone counts as near however far away it is, until
        // the player changes zone.
        if (Flipping.Contains(zone) && playerZone == _flipPlayerZone)
        {
            return true;
        }
        // the near simulation distance, at least two zones: within it the
        // server claims the zone back within two seconds, so the mod does not fight it.
        int half = Mathf.Max(ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance, 2);
        return System.Math.Abs(zone.x - playerZone.x) <= half && System.Math.Abs(zone.y - playerZone.y) <= half;
    }

    /// <summary>
    /// Adds the zone if absent, otherwise removes it with all its flags. Version and the refresher
    /// are reset in both cases.
    /// </summary>
    internal static string Toggle(Vector2s zone)
    {
        if (!TryGetWorld(out long world))
        {
            return "Join a world first.";
        }
        if (!Anchors.TryGetValue(world, out List<Vector2s> zones))
        {
            Anchors[world] = zones = [];
        }
        ZoneRefresher.Reset();
        Version++;
        if (zones.Contains(zone))
        {
            // The title is read before the name is deleted, so the release message still shows it.
            string title = Title(zone);
            zones.Remove(zone);
            TakenOver.Remove(zone);
            LastClaims.Remove(zone);
            Probes.Remove(zone);
            NextProbe.Remove(zone);
            if (SpawnZones.TryGetValue(world, out HashSet<Vector2s> spawning))
            {
                spawning.Remove(zone);
            }
            if (Names.TryGetValue(world, out Dictionary<Vector2s, string> named))
            {
                named.Remove(zone);
            }
            if (SleepZones.TryGetValue(world, out HashSet<Vector2s> sleeping))
            {
                sleeping.Remove(zone);
            }
            // Running excludes sleeping anchors, so neighbours covered only by a sleeping anchor
            // are released too.
            ReleaseOwnership(zone, Running(world, zones));
            Save();
            Plugin.Log.LogInfo($"Released zone {Format(zone)} in world {world}");
            return $"{title} released ({zones.Count} loaded)";
        }
        zones.Add(zone);
        Save();
        Plugin.Log.LogInfo($"Anchored zone {Format(zone)} in world {world}");
        string message = $"Zone {Format(zone)} anchored ({zones.Count} loaded)";
        // CountCached overwrites TempZdos; this runs after all other uses in this call.
        if (CountCached(zone) == 0)
        {
            message += "\nNo objects cached yet: press Wake in F1 or visit it once";
        }
        return message;
    }

    /// <summary>
    /// Returns a message for the player. Claim and probe state is cleared for every zone, because
    /// those collections are not keyed by world.
    /// </summary>
    internal static string ClearAll()
    {
        if (!TryGetWorld(out long world) || !Anchors.TryGetValue(world, out List<Vector2s> zones) || zones.Count == 0)
        {
            return "No anchors in this world.";
        }
        int released = zones.Count;
        // Copied before Clear, because the loop below needs the old zones while releasing against
        // the now empty list.
        List<Vector2s> wasAnchored = new(zones);
        zones.Clear();
        SpawnZones.Remove(world);
        Names.Remove(world);
        SleepZones.Remove(world);
        TakenOver.Clear();
        LastClaims.Clear();
        Probes.Clear();
        NextProbe.Clear();
        ZoneRefresher.Reset();
        Version++;
        foreach (Vector2s zone in wasAnchored)
        {
            // Passing the emptied list means no zone is covered, so every owned object in each
            // released square goes back to nobody, except objects in the player's own area.
            ReleaseOwnership(zone, zones);
        }
        Save();
        Plugin.Log.LogInfo($"Cleared {released} anchors in world {world}");
        return $"Released all {released} anchored zones.";
    }

    /// <summary>
    /// Pokes every zone in a (2r+1)×(2r+1) square around each awake anchor; radius 1 gives 9 zones
    /// per anchor, and overlapping squares poke shared zones twice.
    /// </summary>
    internal static void KeepTerrainLoaded(ZoneSystem zoneSystem)
    {
        int radius = Plugin.NeighbourRadius.Value;
        HashSet<Vector2s> sleeping = SleepingInWorld();
        foreach (Vector2s anchor in ActiveAnchors())
        {
            if (sleeping != null && sleeping.Contains(anchor))
            {
                continue;
            }
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    Vector2s zone = new(anchor.x + dx, anchor.y + dy);
                    if (sleeping != null && sleeping.Contains(zone))
                    {
                        continue;
                    }
                    if (PokeLocalZone(zoneSystem, zone))
                    {
                        // The whole walk stops at the first poke that returns true, and the next
                        // call starts again from the first anchor.
                        return; // allocates; continue next frame
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds objects of the same squares to the caller's list and visited set, but only for zones
    /// whose terrain is loaded. Sleeping anchors and sleeping neighbours are skipped, as in
    /// KeepTerrainLoaded.
    /// </summary>
    internal static void AppendAnchorObjects(ZDOMan zdoMan, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        int radius = Plugin.NeighbourRadius.Value;
        HashSet<Vector2s> sleeping = SleepingInWorld();
        ZoneSystem zoneSystem = ZoneSystem.instance;
        if (zoneSystem == null)
        {
            return;
        }
        foreach (Vector2s anchor in ActiveAnchors())
        {
            if (sleeping != null && sleeping.Contains(anchor))
            {
                continue;
            }
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    Vector2s zone = new(anchor.x + dx, anchor.y + dy);
                    if (sleeping != null && sleeping.Contains(zone))
                    {
                        continue;
                    }
                    if (zoneSystem.IsZoneLoaded(zone))
                    {
                        FindObjects(zdoMan, zone, objects, visited);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The refresher and waker advance on every call. Near claims run every 0.2 s and the summary
    /// every 60 s, both before the 2-second gate of the main claim pass. Timers reset to zero
    /// instead of subtracting, so one long frame fires each pass only once.
    /// </summary>
    internal static void Update(float dt)
    {
        ZoneRefresher.Update(dt);
        ZoneWaker.Update(dt);
        _nearClaimTimer += dt;
        if (_nearClaimTimer >= NearClaimInterval)
        {
            _nearClaimTimer = 0f;
            ClaimNearZones();
        }
        _summaryTimer += dt;
        if (_summaryTimer >= SummaryInterval)
        {
            _summaryTimer = 0f;
            LogSummary();
        }
        _claimTimer += dt;
        if (_claimTimer < ClaimInterval)
        {
            return;
        }
        _claimTimer = 0f;
        if (Player.m_localPlayer == null || ZNetScene.instance == null)
        {
            return;
        }
        List<Vector2s> anchors = ActiveAnchors();
        if (anchors.Count == 0)
        {
            return;
        }
        RefreshConnectedOwners();
        long me = ZDOMan.GetSessionID();
        // Moving to another zone ends the hand-over of zones left to the game
        // and forgets the last claims.
        Vector2s playerZone = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        // Runs only after the gate, so a zone change is noticed on the next 2-second pass.
        if (playerZone != _flipPlayerZone)
        {
            _flipPlayerZone = playerZone;
            Flipping.Clear();
            LastClaims.Clear();
        }
        int claimed = 0;
        HashSet<Vector2s> sleeping = SleepingInWorld();
        foreach (Vector2s zone in anchors)
        {
            if (sleeping != null && sleeping.Contains(zone))
            {
                continue;
            }
            // Near zones lose all tracking here. ClaimNearZones takes them over, and only when
            // RunNearZones is on.
            if (IsNearPlayer(zone))
            {
                TakenOver.Remove(zone);
                LastClaims.Remove(zone);
                Probes.Remove(zone);
                NextProbe.Remove(zone);
                continue;
            }
            // Fills TempZdos with this zone's objects. UpdateTakeover, ProbeTakenZone and the
            // claim loop below all read it.
            TempSingle.Clear();
            TempSingle.Add(zone);
            CollectObjects(TempSingle, 0);
            // The takeover check runs even when ClaimOwnership is off, so pause and resume notices
            // still appear.
            if (UpdateTakeover(zone, me))
            {
                if (Plugin.ClaimOwnership.Value)
                {
                    ProbeTakenZone(zone, me);
                }
                continue;
            }
            // Judges the claims of the previous pass before this pass replaces them in LastClaims.
            if (!Plugin.ClaimOwnership.Value || ServerKeepsReleasing(zone, me))
            {
                continue;
            }
            // A new set each pass, so LastClaims only ever reflects the most recent claim.
            var ids = new HashSet<ZDOID>();
            foreach (ZDO zdo in TempZdos)
            {
                if (!zdo.Persistent)
                {
                    continue;
                }
                long owner = zdo.GetOwner();
                if (owner == me || ConnectedOwners.Contains(owner))
                {
                    continue;
                }
                // only objects that already exist in this game simulate
                if (ZNetScene.instance.FindInstance(zdo) == null)
                {
                    continue;
                }
                zdo.SetOwner(me);
                ids.Add(zdo.m_uid);
            }
            LastClaims[zone] = ids;
            claimed += ids.Count;
        }
        if (claimed > 0)
        {
            Plugin.Log.LogDebug($"Claimed {claimed} objects in {anchors.Count} anchored zones");
        }
    }

    // When the server takes back at least half of what was claimed last time,
    // the zone is left to the game until the player moves to another zone;
    // the anchor stays in the list.
    private static bool ServerKeepsReleasing(Vector2s zone, long me)
    {
        // Fewer than 5 earlier claims are too few to judge. Example: 10 claimed and 5 now owned by
        // nobody: 5 × 2 = 10 is not below 10, so the zone flips; 4 lost gives 8 < 10, and claiming
        // continues. Objects that vanished, or that went to connected owners, do not count as
        // lost.
        if (!LastClaims.TryGetValue(zone, out HashSet<ZDOID> ours) || ours.Count < 5)
        {
            return false;
        }
        int lost = 0;
        foreach (ZDOID id in ours)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.GetOwner() != me && !ConnectedOwners.Contains(zdo.GetOwner()))
            {
                lost++;
            }
        }
        if (lost * 2 < ours.Count)
        {
            return false;
        }
        Flipping.Add(zone);
        LastClaims.Remove(zone);
        Plugin.Log.LogInfo($"Server keeps releasing zone {Format(zone)} ({lost}/{ours.Count}); leaving it to the game while you stay in zone {Format(_flipPlayerZone)}");
        return true;
    }

    /// <summary>
    /// Any persistent object held by another connected owner marks the zone as taken over. Only the
    /// change between states logs, notifies and resets the probe schedule; staying in a state does
    /// nothing.
    /// </summary>
    private static bool UpdateTakeover(Vector2s zone, long me)
    {
        bool takenOver = false;
        foreach (ZDO zdo in TempZdos)
        {
            long owner = zdo.GetOwner();
            if (zdo.Persistent && owner != me && ConnectedOwners.Contains(owner))
            {
                takenOver = true;
                break;
            }
        }
        if (takenOver)
        {
            if (TakenOver.Add(zone))
            {
                ZoneRefresher.Prioritize(TempZdos);
                // left alone for a while in case the player leaves the zone
                NextProbe[zone] = Time.time + FirstProbeDelay;
                LastClaims.Remove(zone);
                Plugin.Log.LogInfo($"Zone {Format(zone)} is being run by another player; paused");
                Plugin.Notify(Title(zone) + ": another player is there, paused", MessageHud.MessageType.TopLeft);
            }
        }
        else if (TakenOver.Remove(zone))
        {
            Probes.Remove(zone);
            NextProbe.Remove(zone);
            Plugin.Log.LogInfo($"Zone {Format(zone)} is free again; resumed");
            Plugin.Notify(Title(zone) + ": resumed", MessageHud.MessageType.TopLeft);
        }
        return takenOver;
    }

    /// <summary>
    /// Near by IsNearPlayer but outside the game's own active area.
    /// </summary>
    private static bool IsTooClose(Vector2s zone, Vector3 playerPos)
    {
        return IsNearPlayer(zone) && !ZNetScene.InActiveArea(ZoneSystem.GetZonePos(zone), playerPos);
    }

    /// <summary>
    /// Claims near zones every 0.2 s, but only with both RunNearZones and ClaimOwnership on.
    /// Because IsNearPlayer counts flipped zones as near, a zone left to the game by
    /// ServerKeepsReleasing is also picked up here while it lies outside the active area. Connected
    /// owners are refreshed once, and only when some zone qualifies.
    /// </summary>
    private static void ClaimNearZones()
    {
        if (!Plugin.RunNearZones.Value || !Plugin.ClaimOwnership.Value)
        {
            return;
        }
        if (Player.m_localPlayer == null || ZNetScene.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        List<Vector2s> anchors = ActiveAnchors();
        if (anchors.Count == 0)
        {
            return;
        }
        HashSet<Vector2s> sleeping = SleepingInWorld();
        Vector3 playerPos = Player.m_localPlayer.transform.position;
        long me = ZDOMan.GetSessionID();
        bool refreshed = false;
        foreach (Vector2s zone in anchors)
        {
            if (sleeping != null && sleeping.Contains(zone))
            {
                continue;
            }
            // only zones near the player but outside the game's own active area
            if (!IsTooClose(zone, playerPos))
            {
                continue;
            }
            if (!refreshed)
            {
                RefreshConnectedOwners();
                refreshed = true;
            }
            TempSingle.Clear();
            TempSingle.Add(zone);
            CollectObjects(TempSingle, 0);
            // One object held by another connected owner skips the whole zone, unlike the main
            // pass, which hands such zones to probing.
            if (OwnedByAnotherPlayer(me))
            {
                // live players keep their own zones
                continue;
            }
            bool spawns = SpawnsEnabled(zone);
            foreach (ZDO zdo in TempZdos)
            {
                if (!zdo.Persistent)
                {
                    continue;
                }
                long owner = zdo.GetOwner();
                if (owner == me || ConnectedOwners.Contains(owner))
                {
                    continue;
                }
                // Only creatures and item drops are taken; spawners are taken only when the zone's
                // enemy spawns are on. Other prefabs stay with whoever owns them.
                RunKind kind = GetRunKind(zdo);
                if (kind == RunKind.None)
                {
                    continue;
                }
                if (kind == RunKind.Spawner && !spawns)
                {
                    continue;
                }
                if (ZNetScene.instance.FindInstance(zdo) == null)
                {
                    continue;
                }
                zdo.SetOwner(me);
            }
        }
    }

    // Whether a connected player or the server owns any collected object.
    private static bool OwnedByAnotherPlayer(long me)
    {
        // Same test as UpdateTakeover, applied to whatever TempZdos holds now.
        foreach (ZDO zdo in TempZdos)
        {
            long owner = zdo.GetOwner();
            if (zdo.Persistent && owner != me && ConnectedOwners.Contains(owner))
            {
                return true;
            }
        }
        return false;
    }

    // Creatures and items always run near the player; creature spawners and
    // spawn areas only when the zone's enemy spawning is switched on.
    private static RunKind GetRunKind(ZDO zdo)
    {
        // Character is tested first, so a prefab with both a Character and a spawner component
        // counts as Simulated. A missing prefab becomes None.
        int prefab = zdo.GetPrefab();
        if (!RunPrefabs.TryGetValue(prefab, out RunKind kind))
        {
            GameObject instance = ZNetScene.instance.GetPrefab(prefab);
            kind = instance != null && (instance.GetComponent<Character>() != null ||
                                        instance.GetComponent<ItemDrop>() != null)
                ? RunKind.Simulated
                : instance != null && instance.GetComponent<CreatureSpawner>() != null ||
                  instance != null && instance.GetComponent<SpawnArea>() != null
                    ? RunKind.Spawner
                    : RunKind.None;
            RunPrefabs[prefab] = kind;
        }
        return kind;
    }

    // A zone someone else runs is paused; now and then one of its objects is
    // claimed for a few seconds, and if it stays ours the last owner has left
    // and the rest of their objects are taken over.
    private static void ProbeTakenZone(Vector2s zone, long me)
    {
        // With RefreshRate at 0 or below no probe ever runs, and the zone stays paused until
        // UpdateTakeover sees the other owner's objects go.
        if (Plugin.RefreshRate.Value <= 0)
        {
            return;
        }
        float now = Time.time;
        // Runs on the 2-second pass. A probe started at t = 110 requests refreshes at about 112
        // and 114 and is judged at 116, once 6 seconds have passed.
        if (Probes.TryGetValue(zone, out Probe probe))
        {
            ZDO zdo = ZDOMan.instance.GetZDO(probe.Id);
            if (zdo == null)
            {
                // The object is gone, so the probe is dropped without setting a wait, and a new
                // probe can start on the next pass.
                Probes.Remove(zone);
                return;
            }
            if (now - probe.Started < ProbeSeconds)
            {
                ZoneRefresher.RequestNow(probe.Id);
                return;
            }
            Probes.Remove(zone);
            if (zdo.GetOwner() != me)
            {
                NextProbe[zone] = now + ProbeInterval; // the owner is still there
                return;
            }
            // The object stayed ours, so every instantiated persistent object of the probed owner
            // is claimed. The logged count adds 1 for the probe object itself.
            int taken = 0;
            foreach (ZDO candidate in TempZdos)
            {
                // only objects that already exist in this game simulate
                if (candidate.Persistent && candidate.GetOwner() == probe.Owner &&
                    ZNetScene.instance.FindInstance(candidate) != null)
                {
                    candidate.SetOwner(me);
                    taken++;
                }
            }
            Plugin.Log.LogInfo($"Zone {Format(zone)}: its last owner left; took over {taken + 1} objects");
            return;
        }
        if (NextProbe.TryGetValue(zone, out float next) && now < next)
        {
            return;
        }
        // Picks the first persistent object held by a connected other owner; with none, nothing
        // starts.
        foreach (ZDO zdo in TempZdos)
        {
            long owner = zdo.GetOwner();
            if (!zdo.Persistent || owner == me || !ConnectedOwners.Contains(owner))
            {
                continue;
            }
            Probes[zone] = new Probe { Id = zdo.m_uid, Owner = owner, Started = now };
            // claimed for the probe only; the result is checked a few seconds later
            zdo.SetOwner(me);
            Plugin.Log.LogDebug($"Probing zone {Format(zone)} with one object owned by {owner}");
            return;
        }
    }

    /// <summary>
    /// Objects to refresh come from awake anchors that are not near the player, plus their
    /// neighbours within the radius. A neighbour's object is kept only if this session owns it; an
    /// anchor zone's objects are kept whatever their owner. The predicate sorts them into creatures
    /// and others. TempSingle is reused here as the anchor list.
    /// </summary>
    internal static void CollectRefreshTargets(List<ZDO> creatures, List<ZDO> others, System.Func<ZDO, bool> isCreature)
    {
        List<Vector2s> anchors = ActiveAnchors();
        if (anchors.Count == 0 || ZDOMan.instance == null || Player.m_localPlayer == null)
        {
            return;
        }
        long me = ZDOMan.GetSessionID();
        int radius = Plugin.NeighbourRadius.Value;
        HashSet<Vector2s> sleeping = SleepingInWorld();
        TempSingle.Clear(); // the anchors whose objects are refreshed
        foreach (Vector2s anchor in anchors)
        {
            // zones near the player are left to the game's own streaming
            if (!IsNearPlayer(anchor) && (sleeping == null || !sleeping.Contains(anchor)))
            {
                TempSingle.Add(anchor);
            }
        }
        CollectObjects(TempSingle, radius);
        foreach (ZDO zdo in TempZdos)
        {
            if (!zdo.Persistent)
            {
                continue;
            }
            if (TempSingle.Contains(zdo.GetSector()) || zdo.GetOwner() == me)
            {
                (isCreature(zdo) ? creatures : others).Add(zdo);
            }
        }
    }

    // Lines describing every anchored zone of the current world.
    internal static IEnumerable<string> Describe()
    {
        // An iterator: nothing runs until the caller enumerates, and the world check happens at
        // that time.
        if (!TryGetWorld(out long world))
        {
            yield return "Join a world first.";
            yield break;
        }
        // Unity's implicit bool on the player object selects the network reference position when
        // there is no local player.
        Vector3 position = Player.m_localPlayer
            ? Player.m_localPlayer.transform.position
            : ZNet.instance.GetReferencePosition();
        List<ZoneStatus> statuses = GetStatuses();
        yield return $"Anchored zones in this world: {statuses.Count}";
        yield return "You are in zone " + Format(ZoneSystem.GetZone(position)) + ": " + DescribePosition(position);
        for (int i = 0; i < statuses.Count; i++)
        {
            ZoneStatus s = statuses[i];
            yield return $"{i + 1}. {Title(s.Zone)} {StateLabel(s.State)} ({StateHint(s.State)})";
            // the state decides what actually happens; the raw numbers stay
            // visible so a zone that never gets anywhere is easy to report.
            yield return $"   centre ({s.Centre.x:0}, {s.Centre.z:0}), {s.Distance:0} m away, " +
                         $"objects {s.Instantiated}/{s.Cached} loaded, " +
                         $"owned by you {s.Mine} / players {s.Players} / nobody {s.Unowned}, " + "enemy spawns " + (s.Spawns ? "on" : "off");
            yield return $"   this session: enemies spawned {CapCount(s.EnemiesSpawned)}, animals born {s.AnimalsBorn}";
            foreach (Herd herd in s.Animals)
            {
                yield return "   " + Breeding.Describe(herd);
                string young = Breeding.DescribeYoung(herd, position);
                if (young != null)
                {
                    yield return "   " + young;
                }
                string rule = Breeding.Rule(herd);
                if (rule != null)
                {
                    yield return "   Pen limit (game rule, young count too) - " + rule;
                }
            }
        }
    }

    private static void LogSummary()
    {
        // Also skips when there is no local player, so no summary is logged while loading.
        if (Player.m_localPlayer == null || ActiveAnchors().Count == 0)
        {
            return;
        }
        Vector3 position = Player.m_localPlayer.transform.position;
        List<string> lines =
        [
            $"Zone summary at {System.DateTime.Now:HH:mm:ss}, you are in zone {Format(ZoneSystem.GetZone(position))}, " +
            "Run zones next to you: " + (Plugin.RunNearZones.Value ? "on" : "off"),
        ];
        List<string> sleeping = [];
        foreach (ZoneStatus s in GetStatuses())
        {
            // Called before the sleeping check, so the stored counts keep moving while a zone
            // sleeps and the first summary after waking shows only new growth.
            string spawned = Since(SummarySpawned, s.Zone, s.EnemiesSpawned);
            string born = Since(SummaryBorn, s.Zone, s.AnimalsBorn);
            if (s.State == ZoneState.Sleeping)
            {
                // sleeping zones are listed together on one line
                sleeping.Add(Title(s.Zone));
                continue;
            }
            lines.Add($"  {Title(s.Zone)}: {StateLabel(s.State)}, {s.Distance:0} m, objects {s.Instantiated}/{s.Cached} " +
                      $"(yours {s.Mine}, players {s.Players}, nobody {s.Unowned}), spawns {(s.Spawns ? "on" : "off")}, " +
                      $"enemies {s.EnemiesSpawned}{spawned}, born {s.AnimalsBorn}{born}");
            foreach (Herd herd in s.Animals)
            {
                lines.Add("    " + Breeding.Describe(herd));
                string young = Breeding.DescribeYoung(herd, position);
                if (young != null)
                {
                    lines.Add("    " + young);
                }
            }
        }
        if (sleeping.Count > 0)
        {
            lines.Add("  Sleeping: " + string.Join(", ", sleeping));
        }
        Plugin.Log.LogInfo(string.Join(System.Environment.NewLine, lines));
    }

    // "+3" next to a running count; empty when nothing was added since last time
    private static string Since(Dictionary<Vector2s, int> last, Vector2s zone, int now)
    {
        // Example: stored 5, now 8 returns " (+3)" and stores 8. The first call for a zone
        // compares against 0, and a smaller count returns "".
        last.TryGetValue(zone, out int before);
        last[zone] = now;
        return now > before ? $" (+{now - before})" : "";
    }

    // How many objects the network cache holds for one zone.
    internal static int CountCached(Vector2s zone)
    {
        // Overwrites TempZdos; the result is read right away.
        CollectObjects([zone], 0);
        return TempZdos.Count;
    }

    // Gathers the cached objects of the given zones and their neighbours
    // within the radius into TempZdos.
    private static void CollectObjects(List<Vector2s> anchors, int radius)
    {
        // Both scratch sets are cleared first, so the visited set spans exactly one call. Without
        // a ZDOMan the list stays empty.
        TempZdos.Clear();
        TempVisited.Clear();
        if (ZDOMan.instance == null)
        {
            return;
        }
        foreach (Vector2s anchor in anchors)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    Vector2s zone = new(anchor.x + dx, anchor.y + dy);
                    FindObjects(ZDOMan.instance, zone, TempZdos, TempVisited);
                }
            }
        }
    }

    /// <summary>
    /// Gives this session's objects back to owner 0. Objects in the released zone go back even when
    /// another anchor covers it; neighbours go back only when no remaining anchor covers them.
    /// Objects in the player's active area are kept. Example with radius 1: releasing (0,0) while
    /// (1,0) stays anchored sends objects in (0,0) and (-1,0) back, but keeps (1,1).
    /// </summary>
    private static void ReleaseOwnership(Vector2s released, List<Vector2s> remaining)
    {
        if (ZNet.instance == null)
        {
            return;
        }
        int radius = Plugin.NeighbourRadius.Value;
        // Objects of the released zone, and of neighbours no remaining anchor
        // covers, go back to nobody - except those in the player's own area.
        TempCovered.Clear();
        foreach (Vector2s anchor in remaining)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    TempCovered.Add(new Vector2s(anchor.x + dx, anchor.y + dy));
                }
            }
        }
        long me = ZDOMan.GetSessionID();
        Vector3 playerPos = ZNet.instance.GetReferencePosition();
        CollectObjects([released], radius);
        foreach (ZDO zdo in TempZdos)
        {
            Vector2s sector = zdo.GetSector();
            if (zdo.GetOwner() != me || ZNetScene.InActiveArea(zdo.GetPosition(), playerPos))
            {
                continue;
            }
            if (sector == released || !TempCovered.Contains(sector))
            {
                zdo.SetOwner(0);
            }
        }
    }

    /// <summary>
    /// Includes each listed player with a character, by UserID, plus the server peer when there is
    /// one. Players without a character are left out.
    /// </summary>
    private static void RefreshConnectedOwners()
    {
        ConnectedOwners.Clear();
        foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
        {
            if (!player.m_characterID.IsNone())
            {
                ConnectedOwners.Add(player.m_characterID.UserID);
            }
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server != null)
        {
            ConnectedOwners.Add(server.m_uid);
        }
    }
}
