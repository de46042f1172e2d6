/*
 * Drives the anchored-zone window through Session commands, where f1 returns the window text and
 * click and text act on its buttons and name field. The tests check each zone's status line, herd
 * summary and the effect of every button.
 */
using Xunit;

namespace RemoteChunk.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ZoneTableShowsEachZoneWithWorkingButtons()
        {
            using var s = new Session();
            // With AutoWake off the far zone is not fetched on its own, so it reads Needs visit
            // until it is woken by hand.
            Plugin.AutoWake.Value = false;
            Assert.Contains("Zone (6, 0): Needs visit - no objects received", s.Run("anchor 6 0", "f1"));
            string table = s.Run("anchor wake 6 0", "wait 4", "f1");
            Assert.Contains("== Anchored zones ==\nZone (6, 0): Simulating - your game runs it\n374 m away, objects 9/9 loaded, enemies spawned 0, animals born ", table);
            Assert.Contains("\nSheep: Breeding · 4 adults: 2 ready, 1 pregnant, 1 hungry · 2 young · pen 6/8 in 10 m\n", table);
            // The spawns button shows the zone's current setting, which is off until clicked.
            Assert.Contains("[Wake]  [Sleep]  [Enemy spawns off]  [Release]\n[#1 ]  [Name]", table);
            Assert.Contains("Zone (6, 0): enemy spawns on", s.Run("click Enemy spawns off", "f1"));
            Assert.Contains("[Enemy spawns on]", s.Run("f1"));
            Assert.Contains("Zone (6, 0) is now called Pen", s.Run("text 1 Pen", "click Name", "f1"));
            string asleep = s.Run("click Sleep", "f1", "f1");
            Assert.Contains("Pen (6, 0): sleeping", asleep);
            Assert.Contains("Pen (6, 0): Sleeping - paused by you", asleep);
            Assert.Contains("Pen (6, 0): woken from sleep, fetching its objects from the server", s.Run("click Wake", "f1"));
            // Release unanchors the only zone, leaving the world with none, so the empty-state
            // hint shows with the default toggle key.
            string released = s.Run("click Release", "f1", "f1");
            Assert.Contains("Pen (6, 0) released (0 loaded)", released);
            Assert.Contains("No anchored zones in this world. Press N in a zone or use the 'anchor' command.", released);
        }

        [Fact]
        public void CrowdedHerdIsMarkedPenFull()
        {
            // Two sheep and six lambs stand within about 2.8 m of each other, and young count
            // toward the limit, so the pen reaches 8/8.
            using var s = new Session("object Sheep 10 -25 tamed\nobject Sheep 11 -25 tamed\nobject Lamb 10 -24 tamed\nobject Lamb 11 -24 tamed\n"
                + "object Lamb 12 -24 tamed\nobject Lamb 10 -26 tamed\nobject Lamb 11 -26 tamed\nobject Lamb 12 -26 tamed\n");
            Assert.Contains("[pen full] Sheep: Pen full · 2 adults: 2 pen full · 6 young · pen 8/8 in 10 m "
                + "(8 or more of this kind within 10 m, young included: move some to a pen at least 10 m away)", s.Run("anchor", "wait 0.5", "f1"));
        }
    }
}
