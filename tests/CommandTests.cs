/*
 * Drives the anchor console command through a Session and checks both the text it prints and the
 * state it leaves behind. Each test builds a fresh Session, feeds host lines such as "anchor 6 0"
 * or "wait 4" through Run, and matches what those lines printed. Some tests also read the server's
 * copy of a zone's objects through Session.OnServer to see who owns them: owner 0 is nobody and
 * Session.Me is this game. "wait" lines advance time so that wakes, fetches and spawns can finish
 * before the next check.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace RemoteChunk.Tests
{
    public class CommandTests
    {
        [Fact]
        public void AnchorCommandTogglesHereOrByCoordinates()
        {
            using var s = new Session();
            string here = s.Run("wait 0.5", "anchor");
            // You start at (10, 10) in zone (0, 0), whose square runs from -32 to 32 on each axis,
            // so the nearest edge is 32 - 10 = 22 m away.
            Assert.Contains("Zone (0, 0) anchored (1 loaded)\nPosition (10.0, 10.0), 22.0 m from the zone edge", here);
            // A zone never visited has nothing cached, so anchoring it from afar says so, and the
            // loaded count rises to 2.
            Assert.Contains("Zone (6, 0) anchored (2 loaded)\nNo objects cached yet: press Wake in F1 or visit it once", s.Run("anchor 6 0"));
            // Waking and then waiting 4 s lets the zone's objects arrive and be claimed, so the
            // release below has owners to give back.
            s.Run("anchor wake 6 0", "wait 4");
            Assert.Contains("Zone (6, 0) released (1 loaded)", s.Run("anchor 6 0"));
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(0, z.GetOwner()));
            // A bare anchor toggles the zone you stand in, so this second one releases (0, 0).
            Assert.Contains("Zone (0, 0) released (0 loaded)", s.Run("anchor"));
        }

        [Fact]
        public void AnythingElsePrintsTheUsageLine()
        {
            using var s = new Session();
            const string usage = "Usage: anchor [list|show|clear|wake [x y]|sleep [x y]|spawns [x y]|name [text]|<zoneX> <zoneY>]";
            // None of these parse: an unknown word, a single coordinate, a non-number and a
            // non-integer.
            foreach (string line in new[] { "anchor foo", "anchor 6", "anchor 6 x", "anchor 1.5 2" })
            {
                Assert.Contains(usage, s.Run(line));
            }
            // Subcommand words match whatever their case.
            Assert.Contains("Anchored zones in this world: 0", s.Run("anchor LIST"));
        }

        [Fact]
        public void AnchorListDescribesStateOwnersAndHerds()
        {
            using var s = new Session();
            string list = s.Run("anchor 6 0", "anchor wake 6 0", "wait 3.5", "anchor list");
            Assert.Contains("Anchored zones in this world: 1\nYou are in zone (0, 0): Position (10.0, 10.0), 22.0 m from the zone edge", list);
            Assert.Contains("1. Zone (6, 0) Simulating (your game runs it)", list);
            // The centre is 6 × 64 = 384 on x. From (10, 10) that is √(374² + 10²) ≈ 374.1 m,
            // shown as 374.
            Assert.Contains("centre (384, 0), 374 m away, objects 9/9 loaded, owned by you 9 / players 0 / nobody 0, enemy spawns off", list);
            // The pen count of 6 is the 4 adults plus the 2 young, checked against the limit of 8
            // stated below.
            Assert.Contains("Sheep: Breeding · 4 adults: 2 ready, 1 pregnant, 1 hungry · 2 young · pen 6/8 in 10 m", list);
            Assert.Contains("Sheep young: 369 m east of you · 374 m east of you", list);
            Assert.Contains("Pen limit (game rule, young count too) - Sheep: 8 within 10 m, partner within 3 m", list);
            // anchor info prints the same report; the substring drops what the earlier lines of
            // the same Run printed.
            Assert.Equal(list.Substring(list.IndexOf("Anchored zones")), s.Run("anchor info"));
        }

        [Fact]
        public void AnchorClearReleasesEveryAnchorOfThisWorld()
        {
            // The file starts with one stored anchor entry that is not among this world's, as the
            // count of 2 and the file check at the end show.
            using var s = new Session(config: "[Data]\nAnchors = 9999:1,1\n");
            s.Run("anchor", "anchor 6 0", "anchor wake 6 0", "wait 4");
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(Session.Me, z.GetOwner()));
            Assert.Contains("Released all 2 anchored zones.", s.Run("anchor clear"));
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(0, z.GetOwner()));
            // Zone (0, 0), where you stand, stays yours after its anchor is released.
            Assert.All(Session.OnServer(0, 0), z => Assert.Equal(Session.Me, z.GetOwner()));
            Assert.Contains("Anchored zones in this world: 0", s.Run("anchor list"));
            Assert.Contains("No anchors in this world.", s.Run("anchor clear"));
            // Clearing leaves that other entry in the settings file.
            Assert.Contains("Anchors = 9999:1,1", File.ReadAllText(Session.ConfigPath));
        }

        [Fact]
        public void AnchorNameNamesTheZoneYouStandIn()
        {
            using var s = new Session();
            s.Run("wait 0.5", "anchor");
            Assert.Contains("Zone (0, 0) is now called My pen", s.Run("anchor name My pen"));
            Assert.Contains("1. My pen (0, 0) Near you", s.Run("anchor list"));
            Assert.Contains("Zone (0, 0): name cleared", s.Run("anchor name"));
            Assert.Contains("1. Zone (0, 0) Near you", s.Run("anchor list"));
        }

        [Fact]
        public void NamesLoseAngleBracketsAndStopAt32Characters()
        {
            using var s = new Session();
            s.Run("anchor");
            // The brackets themselves are dropped, not the whole tag; the trailing newline proves
            // nothing follows the name.
            Assert.Contains("Zone (0, 0) is now called bHome/b\n", s.Run("anchor name <b>Home</b>"));
            // Forty x's are cut to 32.
            Assert.Contains("is now called " + new string('x', 32) + "\n", s.Run("anchor name " + new string('x', 40)));
            // A name made only of brackets ends up empty, and that clears the name.
            Assert.Contains("Zone (0, 0): name cleared", s.Run("anchor name <>"));
        }

        [Fact]
        public void AnchorSleepParksAZoneAndWakeStartsItAgain()
        {
            using var s = new Session();
            s.Run("anchor 6 0", "anchor wake 6 0", "wait 4");
            // Sleeping hands the zone's objects back (owner 0) and unloads the zone, as the next
            // checks show.
            Assert.Contains("Zone (6, 0): sleeping", s.Run("anchor sleep 6 0"));
            Assert.Contains("1. Zone (6, 0) Sleeping (paused by you", s.Run("wait 0.2", "anchor list"));
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(0, z.GetOwner()));
            Assert.False(ZoneSystem.instance.IsZoneLoaded(new Vector2s(6, 0)));
            Assert.Contains("Zone (6, 0) is already sleeping; press Wake to start it.", s.Run("anchor sleep 6 0"));
            // Wake restarts a sleeping zone; after 4 s it is loaded and owned by you again.
            Assert.Contains("Zone (6, 0): woken from sleep, fetching its objects from the server", s.Run("anchor wake 6 0"));
            s.Run("wait 4");
            Assert.True(ZoneSystem.instance.IsZoneLoaded(new Vector2s(6, 0)));
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(Session.Me, z.GetOwner()));
        }

        [Fact]
        public void AnchorWakeQueuesOnlyFarZonesWithoutObjects()
        {
            using var s = new Session();
            // With AutoWake off, anchoring fetches nothing by itself, so the bare wake below
            // decides what to queue.
            Plugin.AutoWake.Value = false;
            s.Run("anchor", "anchor 6 0", "anchor -5 3", "anchor 9 9", "anchor sleep 9 9");
            // Of the four anchors, (0, 0) is near you and (9, 9) is asleep, which leaves (6, 0)
            // and (-5, 3) to queue.
            Assert.Contains("Waking 2 anchored zones with no objects yet.", s.Run("anchor wake"));
            Assert.Contains("No far anchored zone needs waking.", s.Run("anchor wake"));
            // Both fetches finish within 7 s, in the order they were queued.
            Assert.Matches(@"Zone \(6, 0\) fetched: 9 objects[\s\S]*Zone \(-5, 3\) fetched: 2 objects", s.Run("wait 7"));
            Assert.Contains("No far anchored zone needs waking.", s.Run("anchor wake"));
            // Naming the zone still wakes it even though it already has objects; it is listed
            // second, after (0, 0).
            Assert.Contains("Zone (6, 0): waking, fetching its objects from the server", s.Run("anchor wake 6 0"));
            Assert.Contains("2. Zone (6, 0) Waking", s.Run("anchor list"));
        }

        [Fact]
        public void AnchorSpawnsRunsTheZonesEnemySpawners()
        {
            using var s = new Session();
            // The spawn count is read first and the expected total is taken relative to it, not to
            // 0.
            int before = ZoneStats.SpawnedIn(new Vector2s(-5, 3));
            s.Run("anchor -5 3", "anchor wake -5 3", "wait 6");
            // Spawns start off, so 6 s of simulation brings no wolf.
            Assert.DoesNotContain(Session.OnServer(-5, 3), z => Session.Prefab(z) == "Wolf");
            Assert.Contains("Zone (-5, 3): enemy spawns on", s.Run("anchor spawns -5 3"));
            string list = s.Run("wait 5", "anchor list");
            // With spawns on, 5 s brings exactly one wolf, and the session count in the list rises
            // by one.
            Assert.Single(Session.OnServer(-5, 3), z => Session.Prefab(z) == "Wolf");
            Assert.Contains($"this session: enemies spawned {before + 1},", list);
            Assert.Contains("Zone (-5, 3): enemy spawns off", s.Run("anchor spawns -5 3"));
        }

        [Fact]
        public void WithoutAWorldOrAPlayerTheCommandsSaySo()
        {
            using var s = new Session();
            Player you = Player.m_localPlayer;
            Player.m_localPlayer = null;
            string noPlayer = s.Run("anchor", "anchor show", "anchor name x", "anchor sleep", "anchor spawns");
            // Each of the five lines needs a player and answers with the same sentence.
            Assert.Equal(5, Session.Count(noPlayer, "No local player\\."));
            Player.m_localPlayer = you;
            World world = ZNet.instance.m_world;
            ZNet.instance.m_world = null;
            string noWorld = s.Run("anchor", "key N", "anchor 6 0", "anchor sleep", "anchor spawns", "anchor wake 6 0", "anchor name x", "anchor list", "f1");
            // All nine lines are refused with the same sentence, the key press and F1 included.
            Assert.Equal(9, Session.Count(noWorld, "Join a world first\\."));
            Assert.Contains("No anchors in this world.", s.Run("anchor clear"));
            // Player and world are put back because Dispose runs its closing claim round only when
            // both are present.
            ZNet.instance.m_world = world;
        }

        [Fact]
        public void CommandsOnAFreeZoneSayItIsNotAnchored()
        {
            using var s = new Session();
            string answers = s.Run("anchor sleep 6 0", "anchor spawns 6 0", "anchor wake 6 0", "anchor name x");
            // The three zone commands name (6, 0); name takes text rather than coordinates, so it
            // reports on (0, 0), where you stand.
            Assert.Equal(3, Session.Count(answers, @"Zone \(6, 0\) is not anchored; anchor it first\."));
            Assert.Contains("Zone (0, 0) is not anchored; anchor it first.", answers);
        }
    }
}
