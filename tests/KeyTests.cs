/*
 * Checks the two key bindings: the anchor key, which toggles the zone you stand in, and the
 * borders key, which draws zone outlines. Each test presses keys through Session.Run ("key N",
 * "key K") and reads what is drawn with "look", which prints every outline with its colour and
 * four corners. Lines counts those outlines, so 9 means the 3 × 3 zones around you. The colour
 * constants are the RGBA strings that the outlines are matched against.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace RemoteChunk.Tests
{
    public class KeyTests
    {
        private const string Green = "RGBA(0.000, 1.000, 0.000, 1.000)";
        private const string Orange = "RGBA(1.000, 0.500, 0.000, 1.000)";
        private const string Yellow = "RGBA(1.000, 0.920, 0.016, 1.000)";
        private const string White = "RGBA(1.000, 1.000, 1.000, 1.000)";

        private static int Lines(string look) => Session.Count(look, "RGBA");

        [Fact]
        public void AnchorKeyAnchorsTheZoneYouStandIn()
        {
            using var s = new Session();
            string pressed = s.Run("wait 0.5", "key N", "look");
            Assert.Contains("[Center] Zone (0, 0) anchored (1 loaded)\nPosition (10.0, 10.0), 22.0 m from the zone edge", pressed);
            Assert.Equal(9, Lines(pressed));
            // Zone (0, 0) is the 64 m square centred on the origin, so its corners sit at ±32.
            Assert.Contains(Green + " (-32.0, 0.0, -32.0) (32.0, 0.0, -32.0) (32.0, 0.0, 32.0) (-32.0, 0.0, 32.0)", pressed);
            // The outline drawn by the key press is still there after 4.8 s and gone by 5.1 s.
            Assert.Equal(9, Lines(s.Run("wait 4.8", "look")));
            Assert.Equal(0, Lines(s.Run("wait 0.3", "look")));
            Assert.Contains("[Center] Zone (0, 0) released (0 loaded)", s.Run("key N"));
        }

        [Fact]
        public void BordersKeyShowsColouredZonesThatFollowYou()
        {
            using var s = new Session();
            s.Run("anchor 1 0", "anchor 0 1", "anchor spawns 0 1");
            string on = s.Run("key K", "wait 6", "look");
            Assert.Contains("[TopLeft] Zone borders on (press K again to hide)", on);
            Assert.Equal(9, Lines(on));
            // Yellow marks the zone you stand in, green an anchored zone, orange (0, 1), which is
            // anchored with spawns on, and white a free neighbour such as (-1, -1), whose corner
            // is at -96.
            Assert.Contains(Yellow + " (-32.0, 0.0, -32.0)", on);
            Assert.Contains(Green + " (32.0, 0.0, -32.0)", on);
            Assert.Contains(Orange + " (-32.0, 0.0, 32.0)", on);
            Assert.Contains(White + " (-96.0, 0.0, -96.0)", on);
            // At x = 138 you are in zone 2, which spans 96 to 160, so the yellow square and its
            // white neighbour move with you.
            string moved = s.Run("goto 138 10", "wait 0.1", "look");
            Assert.Contains(Yellow + " (96.0, 0.0, -32.0)", moved);
            Assert.Contains(White + " (160.0, 0.0, -32.0)", moved);
            Assert.Contains(Green + " (160.0, 0.0, -32.0)", s.Run("anchor 3 0", "wait 0.1", "look"));
            string off = s.Run("key K", "look");
            Assert.Contains("[TopLeft] Zone borders off", off);
            Assert.Equal(0, Lines(off));
        }

        [Fact]
        public void AnchorShowDrawsBordersForAtLeastFiveSeconds()
        {
            using var s = new Session();
            // With BorderSeconds at 0 the key draws nothing, but anchor show still draws outlines
            // for at least 5 s.
            Plugin.BorderSeconds.Value = 0f;
            Assert.Equal(0, Lines(s.Run("key N", "look")));
            string shown = s.Run("goto 10 90", "anchor show", "wait 4.8", "look");
            // At z = 90 you are in zone (0, 1), which ends at 96, so you are 6 m from its edge.
            Assert.Contains("Position (10.0, 90.0), 6.0 m from the zone edge", shown);
            Assert.Equal(9, Lines(shown));
            Assert.Equal(0, Lines(s.Run("wait 0.3", "look")));
        }

        [Fact]
        public void KeysNeedTheirModifiersAndNoTextFocus()
        {
            using var s = new Session();
            Plugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.N, KeyCode.LeftControl);
            // The shortcut needs LeftControl held, so N alone does nothing.
            Assert.DoesNotContain("anchored", s.Run("key N"));
            ZInput.m_keysDown.Add(KeyCode.LeftControl);
            Assert.Contains("Zone (0, 0) anchored", s.Run("key N"));
            // A focused text field blocks the key while the cursor is free; once the cursor is
            // locked, the key works again.
            GUIUtility.keyboardControl = 1;
            try
            {
                ZInput.m_keysDown.Add(KeyCode.LeftControl);
                Assert.DoesNotContain("released", s.Run("key N"));
                Cursor.lockState = CursorLockMode.Locked;
                ZInput.m_keysDown.Add(KeyCode.LeftControl);
                Assert.Contains("Zone (0, 0) released", s.Run("key N"));
            }
            finally
            {
                // These statics outlive the test, so they are reset even if an assertion fails.
                GUIUtility.keyboardControl = 0;
                Cursor.lockState = CursorLockMode.None;
            }
            // A shortcut of None never fires.
            Plugin.ToggleKey.Value = new KeyboardShortcut(KeyCode.None);
            Assert.DoesNotContain("anchored", s.Run("key None"));
        }
    }
}
