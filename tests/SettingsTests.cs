/*
 * Checks configuration handling through the Session helper: a Session built from config text
 * starts the plugin, and the tests read back its bound settings, saved file, anchor list, Harmony
 * patches and console help. Anchors sit in one Data value as worldid:zones, with zones separated
 * by '|' and each zone written as x,y followed by optional flags and an escaped n= name. The tests
 * check that saving keeps other worlds' entries and that loading logs and skips bad parts.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace RemoteChunk.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void StartBindsSettingsLoadsAnchorsAndPatches()
        {
            using var s = new Session(config: "[General]\nRefreshRate = 7\n\n[Data]\nAnchors = 4242:6,0\n");
            Assert.Equal(7, Plugin.RefreshRate.Value);
            string file = File.ReadAllText(Session.ConfigPath);
            // Keys absent from the given config text are expected to be written to the file with
            // their default values.
            Assert.Contains("ToggleKey = N", file);
            Assert.Contains("NeighbourRadius = 1", file);
            Assert.Contains("1. Zone (6, 0)", s.Run("anchor list"));
            Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
            Assert.Contains("anchor [list|show|clear", s.Run("help"));
        }

        [Fact]
        public void AnchorsFlagsAndNamesAreSavedPerWorld()
        {
            // World 9999 is not the world this session plays in, since none of its zones appear in
            // the list, so its entry has to survive the save unchanged.
            using var s = new Session(config: "[Data]\nAnchors = 9999:1,1,s\n");
            s.Run("anchor", "anchor name Home, sweet|home;", "anchor 6 0", "anchor spawns 6 0", "anchor -5 3", "anchor sleep -5 3");
            s.Reopen();
            string list = s.Run("wait 0.5", "anchor list");
            Assert.Contains("1. Home, sweet|home; (0, 0) Near you", list);
            Assert.Matches(@"2\. Zone \(6, 0\) .*\n.*enemy spawns on", list);
            Assert.Contains("3. Zone (-5, 3) Sleeping", list);
            Assert.Contains("9999:1,1,s", File.ReadAllText(Session.ConfigPath));
        }

        [Fact]
        public void LoadSkipsMalformedEntriesAndUnescapesNames()
        {
            // The second (6, 0) entry is expected to merge into the named one, so only two anchors
            // remain, and the first shows both the name and enemy spawns.
            using var s = new Session(config: "[Data]\nAnchors = junk;4242:6,0,q,n=Pen%3B%201|x,1|7|6,0,s|-5,3,z;abc:1,1\n");
            Assert.Contains("Ignoring malformed anchor entry 'junk'", s.Output);
            Assert.Contains("Ignoring malformed anchor entry 'abc:1,1'", s.Output);
            Assert.Contains("Ignoring unknown anchor flag 'q' for zone (6, 0)", s.Output);
            Assert.Contains("Ignoring malformed anchor zone 'x,1'", s.Output);
            Assert.Contains("Ignoring malformed anchor zone '7'", s.Output);
            string list = s.Run("anchor list");
            Assert.Contains("Anchored zones in this world: 2", list);
            Assert.Matches(@"1\. Pen; 1 \(6, 0\) .*\n.*enemy spawns on", list);
            Assert.Contains("2. Zone (-5, 3) Sleeping", list);
        }
    }
}
