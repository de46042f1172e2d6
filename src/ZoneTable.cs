using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RemoteChunk
{
    /// <summary>
    /// The anchored zones of this world as a table in the settings window: state, counts and herds of
    /// each zone, with buttons to wake, sleep, switch enemy spawns, release and name it.
    /// </summary>
    internal static class ZoneTable
    {
        /// <summary>
        /// Seconds a built list is reused; building it walks every anchored zone's objects, too much
        /// for every GUI pass.
        /// </summary>
        private const float RebuildInterval = 1f;
        private const string PenFullMarker = "[pen full] ";

        private static List<ZoneStatus> _statuses = new List<ZoneStatus>();
        /// <summary>What is typed in each zone's name field, until the Name button applies it.</summary>
        private static Dictionary<Vector2s, string> _editNames = new Dictionary<Vector2s, string>();
        private static float _builtAt;
        private static int _builtVersion;
        private static bool _dirty = true;
        private static string _message;

        /// <summary>The settings window's drawer for the saved anchors, called on every GUI pass.</summary>
        internal static void Draw(ConfigEntryBase entry)
        {
            if (!AnchorManager.InWorld)
            {
                GUILayout.Label("Join a world first.");
                // the list is built afresh on joining
                _dirty = true;
                return;
            }
            if (_dirty || AnchorManager.Version != _builtVersion || Time.time - _builtAt >= RebuildInterval)
            {
                Rebuild();
            }
            if (_statuses.Count == 0)
            {
                GUILayout.Label("No anchored zones in this world. Press " + Plugin.ToggleKey.Value.MainKey + " in a zone or use the 'anchor' command.");
            }
            foreach (ZoneStatus status in _statuses)
            {
                DrawZone(status);
            }
            if (!string.IsNullOrEmpty(_message))
            {
                GUILayout.Label(_message);
            }
        }

        private static void Rebuild()
        {
            _statuses = AnchorManager.GetStatuses();
            _builtAt = Time.time;
            _builtVersion = AnchorManager.Version;
            _dirty = false;
            // Edit text is kept only for zones still listed, so a zone anchored again starts from its
            // saved name.
            Dictionary<Vector2s, string> kept = new Dictionary<Vector2s, string>();
            foreach (ZoneStatus status in _statuses)
            {
                if (_editNames.TryGetValue(status.Zone, out string text))
                {
                    kept[status.Zone] = text;
                }
            }
            _editNames = kept;
        }

        private static void DrawZone(ZoneStatus s)
        {
            Vector2s zone = s.Zone;
            GUILayout.Label(AnchorManager.Title(zone) + ": " + AnchorManager.StateLabel(s.State) + " - " + AnchorManager.StateHint(s.State));
            GUILayout.Label($"{s.Distance:0} m away, objects {s.Instantiated}/{s.Cached} loaded, " +
                            $"enemies spawned {AnchorManager.CapCount(s.EnemiesSpawned)}, animals born {AnchorManager.CapCount(s.AnimalsBorn)}");
            foreach (Herd herd in s.Animals)
            {
                GUILayout.Label((Breeding.PenFull(herd) ? PenFullMarker : "") + Breeding.Describe(herd));
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Wake"))
            {
                Done(ZoneWaker.Wake(zone));
            }
            if (GUILayout.Button("Sleep"))
            {
                Done(AnchorManager.Sleep(zone));
            }
            // The button shows the current state; clicking switches it.
            if (GUILayout.Button(AnchorManager.SpawnsEnabled(zone) ? "Enemy spawns on" : "Enemy spawns off"))
            {
                Done(AnchorManager.ToggleSpawns(zone));
            }
            if (GUILayout.Button("Release"))
            {
                Done(AnchorManager.Toggle(zone));
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (!_editNames.TryGetValue(zone, out string edit))
            {
                edit = AnchorManager.GetName(zone) ?? "";
            }
            edit = GUILayout.TextField(edit);
            if (edit.Length > AnchorManager.MaxNameLength)
            {
                edit = edit.Substring(0, AnchorManager.MaxNameLength);
            }
            _editNames[zone] = edit;
            if (GUILayout.Button("Name"))
            {
                // The field starts again from the name as stored, which may be trimmed.
                _editNames.Remove(zone);
                Done(AnchorManager.SetName(zone, edit));
            }
            GUILayout.EndHorizontal();
        }

        // Keeps a button's message and rebuilds the list on the next pass; Version changes for most
        // buttons anyway, but not for naming or fetching a zone that is awake.
        private static void Done(string message)
        {
            _message = message;
            _dirty = true;
        }
    }
}
