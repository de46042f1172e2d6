/*
 * Runs anchored zones in a simulated session and checks how the plugin handles them over time. It
 * covers fetching far zones, keeping neighbouring zones loaded, claiming object ownership so the
 * game simulates them, backing off when the server or another player holds them, and logging.
 * Server copies come from Session.OnServer and this client's copies from Session.Cached, with
 * owners compared against Session.Me and Session.Friend. Zones are 64 m wide and centred on
 * multiples of 64, so zone (6, 0) is centred at x = 384.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RemoteChunk.Tests
{
    public class ZoneRunTests
    {
        /// <summary>
        /// The owner defaults to 0, which the tests treat as nobody owning the object.
        /// </summary>
        private static void TakeBack(IEnumerable<ZDO> objects, long owner = 0)
        {
            // what the server does when it takes objects back, then this game hears of it
            foreach (ZDO zdo in objects)
            {
                zdo.SetOwner(owner);
                ZDOMan.instance.RequestZDO(zdo.m_uid);
            }
        }

        [Fact]
        public void AutoWakeFetchesFarAnchorsSoonAfterJoining()
        {
            using var s = new Session();
            // Four seconds is too soon for AutoWake, so nothing from zone (6, 0) is cached yet.
            string before = s.Run("anchor 6 0", "wait 4", "anchor list");
            Assert.Contains("1. Zone (6, 0) Needs visit", before);
            Assert.All(Session.OnServer(6, 0), z => Assert.Null(Session.Cached(z)));
            string waking = s.Run("wait 1.5", "anchor list");
            Assert.Contains("AutoWake: fetching 1 far anchored zones with no objects yet", waking);
            Assert.Contains("1. Zone (6, 0) Waking", waking);
            // While waking, the reference position moves to the centre of zone (6, 0), 6 × 64 =
            // 384, so that zone's objects get sent to this game.
            Assert.Equal(new Vector3(384f, 0f, 0f), ZNet.instance.GetReferencePosition());
            Assert.Contains("Zone (6, 0) fetched: 9 objects", s.Run("wait 3"));
            Assert.All(Session.OnServer(6, 0), z => Assert.NotNull(Session.Cached(z)));
        }

        [Fact]
        public void AnchoredZonesKeepTerrainAndObjectsLoaded()
        {
            using var s = new Session();
            bool Loaded(int x, int y) => ZoneSystem.instance.IsZoneLoaded(new Vector2s(x, y));
            s.Run("anchor 6 0", "anchor wake 6 0", "wait 4");
            // The default NeighbourRadius of 1 keeps a 3 × 3 block loaded, zones 5 to 7 by -1 to
            // 1, and (8, 0) falls outside it.
            Assert.True(Loaded(5, -1) && Loaded(6, 0) && Loaded(7, 1));
            Assert.False(Loaded(8, 0));
            Assert.All(Session.OnServer(6, 0), z => Assert.NotNull(ZNetScene.instance.FindInstance(z)));
            Plugin.NeighbourRadius.Value = 0;
            s.Run("wait 0.2");
            Assert.True(Loaded(6, 0));
            Assert.False(Loaded(7, 0));
            Plugin.NeighbourRadius.Value = 2;
            s.Run("wait 4");
            Assert.True(Loaded(4, -2) && Loaded(8, 2));
            // Anchoring an already anchored zone removes the anchor, so its terrain and objects
            // unload.
            s.Run("anchor 6 0", "wait 0.2");
            Assert.False(Loaded(6, 0));
            Assert.All(Session.OnServer(6, 0), z => Assert.Null(ZNetScene.instance.FindInstance(z)));
        }

        [Fact]
        public void FarAnchoredZonesAreClaimedSoAnimalsBreed()
        {
            using var s = new Session();
            int born = ZoneStats.BornIn(new Vector2s(6, 0));
            // With no manual wake, AutoWake fetches and claims the zone, and 13 s is expected to
            // be enough for one lamb to be born.
            string list = s.Run("anchor 6 0", "wait 13", "anchor list");
            Assert.Equal(3, Session.OnServer(6, 0).Count(z => Session.Prefab(z) == "Lamb"));
            Assert.Contains($"animals born {born + 1}", list);
            TakeBack(Session.OnServer(6, 0));
            s.Run("wait 2.1");
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(Session.Me, z.GetOwner()));
            // With ClaimOwnership off, the zone stays loaded but the taken-back objects are left
            // unowned.
            Plugin.ClaimOwnership.Value = false;
            TakeBack(Session.OnServer(6, 0));
            Assert.Contains("1. Zone (6, 0) Loaded only", s.Run("wait 2.1", "anchor list"));
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(0, z.GetOwner()));
        }

        [Fact]
        public void ServerTakingBackHalfTheClaimsLeavesTheZoneToTheGame()
        {
            // Six berry bushes at z = 512 lie in zone (0, 8), while the player stays in zone (0,
            // 0).
            using var s = new Session("object Berries 0 512\nobject Berries 2 512\nobject Berries 4 512\nobject Berries 6 512\nobject Berries 8 512\nobject Berries 10 512\n");
            List<ZDO> field = Session.OnServer(0, 8);
            string NextRound()
            {
                // frames until a claim round has taken the objects back, or 3 s
                string log = "";
                for (int i = 0; i < 30 && field.Any(z => Session.Cached(z).GetOwner() == 0); i++)
                {
                    log += s.Run("wait 0.1");
                }
                return log;
            }
            s.Run("anchor 0 8", "anchor wake 0 8", "wait 5");
            TakeBack(field);
            NextRound();
            // Losing two of the six objects in a round stays below the limit, but losing three,
            // half of them, makes the plugin give up the zone while the player stays put.
            TakeBack(field.Take(2));
            Assert.DoesNotContain("Server keeps releasing", NextRound());
            TakeBack(field.Take(2));
            Assert.DoesNotContain("Server keeps releasing", NextRound());
            TakeBack(field);
            NextRound();
            TakeBack(field.Take(3));
            Assert.Contains("Server keeps releasing zone (0, 8) (3/6); leaving it to the game while you stay in zone (0, 0)", NextRound());
            Assert.All(field.Take(3), z => Assert.Equal(0, z.GetOwner()));
            Assert.Contains("1. Zone (0, 8) Too close", s.Run("anchor list"));
            // x = 74 lies in zone (1, 0), so the player has left zone (0, 0) and claiming resumes.
            s.Run("goto 74 10");
            NextRound();
            Assert.All(field, z => Assert.Equal(Session.Me, z.GetOwner()));
            // released and anchored again right after a claim round, the zone is run again
            TakeBack(field);
            NextRound();
            s.Run("anchor 0 8", "anchor 0 8");
            Assert.DoesNotContain("Server keeps releasing", NextRound());
            Assert.All(field, z => Assert.Equal(Session.Me, z.GetOwner()));
        }

        [Fact]
        public void AnotherPlayersZoneIsPausedAndResumedAfterTheyLeave()
        {
            using var s = new Session();
            s.Run("anchor 6 0", "anchor wake 6 0", "wait 4");
            // This goto places another player at x = 384, inside zone (6, 0), so the zone pauses
            // and its objects go to that player.
            string paused = s.Run("goto 384 0 2002", "wait 5", "anchor list");
            Assert.Contains("[TopLeft] Zone (6, 0): another player is there, paused", paused);
            Assert.Contains("1. Zone (6, 0) Player there", paused);
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(Session.Friend, z.GetOwner()));
            // z = -640 lies in zone (0, -10), which empties zone (6, 0), and 20 s is allowed for
            // the plugin to notice and take over.
            string resumed = s.Run("goto 0 -640 2002", "wait 20");
            Assert.Matches(@"Zone \(6, 0\): its last owner left; took over \d+ objects", resumed);
            Assert.Contains("[TopLeft] Zone (6, 0): resumed", resumed);
            Assert.All(Session.OnServer(6, 0), z => Assert.Equal(Session.Me, z.GetOwner()));
        }

        [Fact]
        public void RunNearZonesTakesBackTooCloseAnimalsAndItems()
        {
            // x = 128 to 135 lies in zone (2, 0), two zones from the player, which by default
            // counts as too close to run.
            using var s = new Session("object Sheep 128 0 tamed\nobject Berries 130 2\nobject Wall 135 5\n");
            List<ZDO> near = Session.OnServer(2, 0);
            ZDO sheep = near.Single(z => Session.Prefab(z) == "Sheep");
            ZDO berries = near.Single(z => Session.Prefab(z) == "Berries");
            ZDO wall = near.Single(z => Session.Prefab(z) == "Wall");
            Assert.Contains("1. Zone (2, 0) Too close", s.Run("anchor 2 0", "wait 3", "anchor list"));
            Assert.All(near, z => Assert.Equal(0, z.GetOwner()));
            Plugin.RunNearZones.Value = true;
            s.Run("wait 1");
            int frames = 0, mine = 0, wallMine = 0;
            for (; frames < 30; frames++)
            {
                // the server takes them back every 2 s; they are to be ours again within 0.2 s
                s.Run("wait 0.1");
                mine += sheep.GetOwner() == Session.Me && berries.GetOwner() == Session.Me ? 1 : 0;
                wallMine += wall.GetOwner() == Session.Me ? 1 : 0;
            }
            // At most five of the 30 frames may show the sheep or berries unowned, while the wall
            // is never to be claimed.
            Assert.InRange(mine, 25, 30);
            Assert.Equal(0, wallMine);
            Assert.Contains("1. Zone (2, 0) Running (near)", s.Run("anchor list"));
        }

        [Fact]
        public void RefreshRateAsksAboutCreaturesFirstAndNoticesATakeover()
        {
            using var s = new Session("object Berries 766 0\nobject Berries 767 1\nobject Sheep 768 2 tamed\n");
            Plugin.AutoWake.Value = false;
            // With RefreshRate 0 the cached sheep is expected to stay ours, even though the server
            // copy now names Friend.
            Plugin.RefreshRate.Value = 0;
            s.Run("anchor 12 0", "anchor wake 12 0", "wait 4");
            List<ZDO> field = Session.OnServer(12, 0);
            ZDO sheep = field.Single(z => Session.Prefab(z) == "Sheep");
            foreach (ZDO zdo in field)
            {
                zdo.SetOwner(Session.Friend); // another player took the zone over on the server
            }
            s.Run("wait 3");
            Assert.Equal(Session.Me, Session.Cached(sheep).GetOwner());
            Plugin.RefreshRate.Value = 1;
            string log = s.Run("anchor 20 20", "wait 1.5"); // anchoring restarts the queue
            Assert.Equal(Session.Friend, Session.Cached(sheep).GetOwner());
            // Within 1.5 s at rate 1 the sheep is refreshed but not all three objects are, because
            // creatures are asked about first.
            Assert.True(field.Count(z => Session.Cached(z).GetOwner() == Session.Friend) <= 2);
            log += s.Run("wait 2.1");
            Assert.Contains("Zone (12, 0) is being run by another player; paused", log);
        }

        [Fact]
        public void SummaryOfAnchoredZonesIsLoggedEveryMinute()
        {
            using var s = new Session();
            s.Run("anchor 6 0", "anchor 9 9", "anchor sleep 9 9", "anchor wake 6 0", "wait 10");
            string log = s.Run("wait 60");
            // Exactly one summary falls within the 60 s wait.
            Assert.Equal(1, Session.Count(log, "Zone summary at"));
            Assert.Contains("you are in zone (0, 0), Run zones next to you: off", log);
            Assert.Contains("  Zone (6, 0): Simulating, 374 m, objects 10/10 (yours 10, players 0, nobody 0), spawns off, enemies 0, born ", log);
            Assert.Contains("    Sheep: Breeding · 4 adults: 3 ready, 1 hungry · 3 young", log);
            Assert.Contains("  Sleeping: Zone (9, 9)", log);
        }
    }
}
