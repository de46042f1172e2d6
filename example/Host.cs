/*
 * Drives the plug-in without the game. The constructor builds the scene objects the plug-in
 * expects, then reads a world description with one object per line. Run turns each input line into
 * frames, a key press, a player move, a settings-window pass, a queued click or typed text, a dump
 * of the drawn border lines, or a console command. Time moves only through EngineLoop.Frame, which
 * is called by wait, key and Close. Clicks and typed text take effect on the next f1 pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RemoteChunk;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Does the host's part and no more: the game's scene and world, the mod loader creating the plug-in, the game's
    /// console and the settings window, driven by lines of text.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Each simulated frame advances the clock by an eighth of a second.
        /// </summary>
        private const float FrameSeconds = 0.125f;

        private readonly Plugin _plugin;
        private readonly Terminal _terminal = new Terminal();

        /// <summary>Starts the game, loads the plug-in as the mod loader does, then joins the world the text describes.</summary>
        public Host(string world)
        {
            ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("ZNetScene").AddComponent<ZNetScene>();
            MessageHud.instance = new MessageHud();
            // AddComponent calls the plug-in's Awake at once, so it runs before any world, player
            // or object line below has been read.
            _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Terminal.InitTerminal();
            foreach (string line in world.Split('\n'))
            {
                // Null separators with RemoveEmptyEntries split on any run of whitespace, so blank
                // lines give no words and are skipped with the # comment lines.
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }
                switch (words[0])
                {
                    case "world":
                        net.m_world = new World { m_uid = long.Parse(words[1], CultureInfo.InvariantCulture) };
                        break;
                    case "player":
                    case "online":
                        // A player line reads "player uid x z name", and its height is always 0.
                        Player player = new GameObject(words[4]).AddComponent<Player>();
                        player.m_uid = long.Parse(words[1], CultureInfo.InvariantCulture);
                        player.transform.position = Position(words[2], words[3]);
                        // Only a "player" line sets the local player and creates the ZDOMan;
                        // "online" lines add other players only.
                        if (words[0] == "player")
                        {
                            Player.m_localPlayer = player;
                            new ZDOMan(player.m_uid);
                        }
                        break;
                    case "object":
                        // The words after the position are passed on unchanged as the object's
                        // extra data.
                        net.m_server.Add(words[1], Position(words[2], words[3]), words.Skip(4));
                        break;
                }
            }
        }

        private static Vector3 Position(string x, string z)
        {
            return new Vector3(float.Parse(x, CultureInfo.InvariantCulture), 0f, float.Parse(z, CultureInfo.InvariantCulture));
        }

        /// <summary>One line of input: a host command, or else a line typed into the game's console.</summary>
        public void Run(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            switch (words[0])
            {
                case "wait":
                    Wait(float.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "key":
                    // The key is matched ignoring case and is held for exactly one frame.
                    ZInput.m_keysDown.Add(Enum.Parse<KeyCode>(words[1], true));
                    EngineLoop.Frame(FrameSeconds);
                    ZInput.m_keysDown.Clear();
                    break;
                case "goto":
                    // A fourth word picks the player by uid; First throws if no player has it.
                    Player player = words.Length > 3
                        ? Player.GetAllPlayers().First(p => p.m_uid == long.Parse(words[3], CultureInfo.InvariantCulture))
                        : Player.m_localPlayer;
                    player.transform.position = Position(words[1], words[2]);
                    break;
                case "f1":
                    DrawSettings();
                    break;
                case "click":
                    int n = 1;
                    // A trailing number counts as the button index only when a label comes before
                    // it. "click Wake 2" presses the second Wake button, while "click 2" presses a
                    // button labelled "2".
                    bool numbered = words.Length > 2 && int.TryParse(words[^1], out n);
                    // This only records the click; the button returns true during the next f1
                    // pass.
                    GUILayout.Click(string.Join(" ", words, 1, words.Length - (numbered ? 2 : 1)), numbered ? n : 1);
                    break;
                case "text":
                    GUILayout.Type(int.Parse(words[1]), string.Join(" ", words, 2, words.Length - 2));
                    break;
                case "look":
                    foreach (LineRenderer lines in Object.FindObjectsOfType<LineRenderer>())
                    {
                        // Each line prints its start colour and then its corner points.
                        IEnumerable<string> corners = Enumerable.Range(0, lines.positionCount).Select(i => lines.GetPosition(i).ToString());
                        Console.WriteLine(lines.startColor + " " + string.Join(" ", corners));
                    }
                    break;
                default:
                    // Any other first word is passed whole to the game's console.
                    _terminal.TryRunCommand(line);
                    break;
            }
        }

        public void Wait(float seconds)
        {
            // The half-frame margin rounds to the nearest whole number of frames. For example, 1
            // second runs 8 frames, 0.3 runs 2, and 0.05 runs none.
            for (float waited = 0f; waited < seconds - FrameSeconds / 2f; waited += FrameSeconds)
            {
                EngineLoop.Frame(FrameSeconds);
            }
        }

        /// <summary>Draws the entries that have a CustomDrawer, as the settings manager does, and prints them.</summary>
        private void DrawSettings()
        {
            foreach (ConfigEntryBase entry in _plugin.Config.Values)
            {
                foreach (object tag in entry.Description.Tags)
                {
                    // The tag's type is read by reflection, and tags without a CustomDrawer field
                    // holding an Action<ConfigEntryBase> are skipped.
                    FieldInfo drawer = tag.GetType().GetField("CustomDrawer");
                    if (drawer?.GetValue(tag) is Action<ConfigEntryBase> draw)
                    {
                        Console.WriteLine("== " + tag.GetType().GetField("DispName").GetValue(tag) + " ==");
                        // BeginPass has to come before each drawer, so that the pending click and
                        // text become current and Drawn holds only this drawer's lines.
                        GUILayout.BeginPass();
                        draw(entry);
                        GUILayout.Drawn.ForEach(Console.WriteLine);
                    }
                }
            }
        }

        /// <summary>Leaves the world, unloads the plug-in and then the scene.</summary>
        public void Close()
        {
            ZNet.instance.m_world = null;
            // One frame runs with no world, so behaviours see the world being left before they are
            // destroyed.
            EngineLoop.Frame(FrameSeconds);
            Object.Destroy(_plugin.gameObject);
            // The array is a snapshot, so destroying objects during the loop is fine. A GameObject
            // reached again through a second component is already destroyed and returns early.
            foreach (Component component in Object.FindObjectsOfType<Component>())
            {
                Object.Destroy(component.gameObject);
            }
            // The static reference outlives the destroyed scene, so it is cleared by hand.
            Player.m_localPlayer = null;
        }
    }
}
