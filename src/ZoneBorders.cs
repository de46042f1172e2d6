using System.Collections.Generic;
using UnityEngine;

namespace RemoteChunk
{
    /// <summary>
    /// Square outlines on the ground around the zone you stand in and its eight neighbours: green =
    /// anchored, orange = anchored with enemy spawns, yellow = your zone, white = other zones.
    /// </summary>
    internal static class ZoneBorders
    {
        private const float LineWidth = 0.3f;
        // 1 ring of neighbours: 3×3 squares.
        private const int Rings = 1;

        private static readonly Color Orange = new Color(1f, 0.5f, 0f);
        private static readonly List<GameObject> Lines = new List<GameObject>();

        private static ZoneBordersTicker _ticker;
        private static bool _alwaysOn;
        private static float _hideAt;
        private static Vector2s _drawnZone;
        private static int _drawnVersion;

        /// <summary>
        /// Draws the borders around the position for a few seconds; 0 draws nothing and leaves
        /// borders that are on alone.
        /// </summary>
        internal static void Show(Vector3 position, float seconds)
        {
            if (seconds <= 0f)
            {
                return;
            }
            EnsureTicker();
            Draw(position);
            // Ignored while always-on is on; the lines then stay until it is turned off.
            _hideAt = Time.time + seconds;
        }

        /// <summary>Turns the borders that follow you on or off; returns the message for the HUD.</summary>
        internal static string ToggleAlwaysOn(Vector3 position)
        {
            EnsureTicker();
            _alwaysOn = !_alwaysOn;
            if (!_alwaysOn)
            {
                Clear();
                return "Zone borders off";
            }
            Draw(position);
            return "Zone borders on (press " + Plugin.BordersKey.Value.MainKey + " again to hide)";
        }

        /// <summary>Called every frame by the ticker: follows you while on, else hides timed borders.</summary>
        internal static void Tick()
        {
            if (!_alwaysOn)
            {
                if (Lines.Count > 0 && Time.time >= _hideAt)
                {
                    Clear();
                }
                return;
            }
            // Nothing to follow without a live player; the last lines stay where they are.
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }
            Vector3 position = player.transform.position;
            if (ZoneSystem.GetZone(position) != _drawnZone || AnchorManager.Version != _drawnVersion)
            {
                Draw(position);
            }
        }

        private static void EnsureTicker()
        {
            // Created once; made again only if something destroyed it.
            if (!_ticker)
            {
                _ticker = new GameObject("RemoteChunk zone borders").AddComponent<ZoneBordersTicker>();
            }
        }

        private static void Draw(Vector3 position)
        {
            Clear();
            Vector2s here = ZoneSystem.GetZone(position);
            float half = AnchorManager.ZoneSize / 2f;
            for (int dy = -Rings; dy <= Rings; dy++)
            {
                for (int dx = -Rings; dx <= Rings; dx++)
                {
                    Vector2s zone = new Vector2s(here.x + dx, here.y + dy);
                    Vector3 centre = ZoneSystem.GetZonePos(zone);
                    GameObject holder = new GameObject("RemoteChunk border " + AnchorManager.Format(zone));
                    LineRenderer line = holder.AddComponent<LineRenderer>();
                    line.positionCount = 4;
                    // The corners sit at the height you stand at, so the square lies on the ground around you.
                    line.SetPositions(new[]
                    {
                        new Vector3(centre.x - half, position.y, centre.z - half),
                        new Vector3(centre.x + half, position.y, centre.z - half),
                        new Vector3(centre.x + half, position.y, centre.z + half),
                        new Vector3(centre.x - half, position.y, centre.z + half),
                    });
                    line.loop = true;
                    line.startWidth = LineWidth;
                    line.endWidth = LineWidth;
                    Color colour = ColourOf(zone, here);
                    line.startColor = colour;
                    line.endColor = colour;
                    Lines.Add(holder);
                }
            }
            _drawnZone = here;
            _drawnVersion = AnchorManager.Version;
        }

        private static Color ColourOf(Vector2s zone, Vector2s here)
        {
            if (AnchorManager.IsAnchored(zone))
            {
                return AnchorManager.SpawnsEnabled(zone) ? Orange : Color.green;
            }
            return zone == here ? Color.yellow : Color.white;
        }

        private static void Clear()
        {
            foreach (GameObject holder in Lines)
            {
                Object.Destroy(holder);
            }
            Lines.Clear();
        }
    }

    /// <summary>Gives the borders a per-frame update; nothing else in the plug-in ticks them.</summary>
    internal class ZoneBordersTicker : MonoBehaviour
    {
        private void Update()
        {
            ZoneBorders.Tick();
        }
    }
}
