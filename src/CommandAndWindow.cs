/*
 * Connects the mod to the game. Awake binds the settings, loads the saved anchors and applies
 * every Harmony patch in the assembly. Each frame, Update reads the two hotkeys and drives
 * AnchorManager.Update, and the "anchor" console command sends its subcommands to AnchorManager,
 * ZoneWaker and ZoneBorders. One patch keeps terrain loaded after each ZoneSystem.Update. A second
 * pair of patches shares the CreateDestroyObjectsPatch.Active flag: a sector search adds the
 * objects of anchored zones only while the scene is creating and destroying objects, and every
 * other search is left as it is.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RemoteChunk
{
    internal static class Commands
    {
        /// <summary>
        /// args[0] is the command word, so the mode is args[1], lower-cased with the invariant
        /// culture. The named modes are checked first. A numeric toggle like "anchor 3 4" only runs
        /// when args[1] matches none of them. Every branch reports back through the console as text
        /// lines.
        /// </summary>
        internal static void Anchor(Terminal.ConsoleEventArgs args)
        {
            // With no argument the mode is "", which falls through every named branch to the
            // toggle of the player's own zone at the end.
            string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (mode == "clear")
            {
                args.Context.AddString(AnchorManager.ClearAll());
                return;
            }
            if (mode == "spawns")
            {
                int px, py;
                // Both args[2] and args[3] must parse as invariant-culture integers. For example,
                // "anchor spawns 3 -4" switches zone (3,-4). A missing or malformed pair falls
                // back to the zone the local player stands in.
                if (args.Length >= 4 && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out px) && int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out py))
                {
                    args.Context.AddString(AnchorManager.ToggleSpawns(new Vector2s(px, py)));
                    return;
                }
                if (Player.m_localPlayer != null)
                {
                    Vector2s here = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
                    args.Context.AddString(AnchorManager.ToggleSpawns(here));
                    return;
                }
                args.Context.AddString("No local player.");
                return;
            }
            if (mode == "wake")
            {
                int wx, wy;
                // With coordinates, that one zone is woken whether or not it already has objects.
                // Without them, WakeAllNeeded picks the zones to wake, and its returned count
                // chooses the message.
                if (args.Length >= 4 && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out wx) && int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out wy))
                {
                    args.Context.AddString(ZoneWaker.Wake(new Vector2s(wx, wy)));
                    return;
                }
                int woken = ZoneWaker.WakeAllNeeded();
                // Picks the plural from the count: 1 gives "1 anchored zone", 3 gives "3 anchored
                // zones".
                args.Context.AddString(woken > 0 ? "Waking " + woken + " anchored zone" + (woken == 1 ? "" : "s") + " with no objects yet." : "No far anchored zone needs waking. Use 'anchor wake <x> <y>' to refresh one anyway.");
                return;
            }
            if (mode == "sleep")
            {
                int qx, qy;
                // Same parsing as "spawns": the given zone if both numbers parse, otherwise the
                // player's own zone.
                if (args.Length >= 4 && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out qx) && int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out qy))
                {
                    args.Context.AddString(AnchorManager.Sleep(new Vector2s(qx, qy)));
                    return;
                }
                if (Player.m_localPlayer != null)
                {
                    Vector2s here = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
                    args.Context.AddString(AnchorManager.Sleep(here));
                    return;
                }
                args.Context.AddString("No local player.");
                return;
            }
            if (mode == "name")
            {
                if (Player.m_localPlayer == null)
                {
                    args.Context.AddString("No local player.");
                    return;
                }
                // Joins every argument after "name" with single spaces, so "anchor name my farm"
                // gives "my farm". With no text, an empty name is passed to SetName.
                string name = args.Length > 2 ? string.Join(" ", args.Args, 2, args.Length - 2) : "";
                Vector2s here = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
                args.Context.AddString(AnchorManager.SetName(here, name));
                return;
            }
            if (mode == "show")
            {
                if (Player.m_localPlayer == null)
                {
                    args.Context.AddString("No local player.");
                    return;
                }
                Vector3 position = Player.m_localPlayer.transform.position;
                args.Context.AddString(AnchorManager.DescribePosition(position));
                // Here the borders stay for at least 5 seconds even when BorderSeconds is 0. The
                // hotkey and the bare command pass the setting unchanged, so 0 draws nothing for
                // them.
                ZoneBorders.Show(position, Mathf.Max(Plugin.BorderSeconds.Value, 5f));
                return;
            }
            // "list" and "info" are aliases; Describe yields one console line per entry.
            if (mode == "list" || mode == "info")
            {
                foreach (string line in AnchorManager.Describe())
                {
                    args.Context.AddString(line);
                }
                return;
            }
            int x, y;
            // This branch is reached only when args[1] is not a named mode. It needs two integer
            // zone coordinates, e.g. "anchor 10 -2" toggles zone (10,-2).
            if (args.Length >= 3 && int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out x) && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out y))
            {
                args.Context.AddString(AnchorManager.Toggle(new Vector2s(x, y)));
            }
            else if (mode == "")
            {
                if (Player.m_localPlayer == null)
                {
                    args.Context.AddString("No local player.");
                    return;
                }
                Vector3 position = Player.m_localPlayer.transform.position;
                Vector2s zone = ZoneSystem.GetZone(position);
                args.Context.AddString(AnchorManager.Toggle(zone));
                args.Context.AddString(AnchorManager.DescribePosition(position));
                // Toggles first, then describes the position, so the description already reflects
                // the new anchor state.
                ZoneBorders.Show(position, Plugin.BorderSeconds.Value);
            }
            else
            {
                args.Context.AddString("Usage: anchor [list|show|clear|wake [x y]|sleep [x y]|spawns [x y]|name [text]|<zoneX> <zoneY>]");
            }
        }
    }

    /// <summary>Attributes ConfigurationManager understands; defined locally so no reference is needed.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// ConfigurationManager reads these fields by name, so they must keep these exact names and
        /// types to have any effect.
        /// </summary>
        public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
        public bool? HideSettingName;
        public bool? HideDefaultButton;
        public string Category;
        public string DispName;
        public int? Order;
    }

    [HarmonyPatch(typeof(ZoneSystem), "Update")]
    internal static class ZoneSystemUpdatePatch
    {
        /// <summary>
        /// Runs after every ZoneSystem.Update, so AnchorManager gets a chance to keep terrain
        /// loaded on each frame the zone system updates.
        /// </summary>
        private static void Postfix(ZoneSystem __instance)
        {
            AnchorManager.KeepTerrainLoaded(__instance);
        }
    }

    /// <summary>Marks the time the scene spends creating and destroying objects.</summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
    internal static class CreateDestroyObjectsPatch
    {
        /// <summary>
        /// True only while CreateDestroyObjects is running; FindSectorObjectsPatch reads it to
        /// decide whether to add anything.
        /// </summary>
        internal static bool Active;

        private static void Prefix()
        {
            Active = true;
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original method throws. Without it, an exception
        /// would leave Active set and every later sector search would be extended.
        /// </summary>
        private static void Finalizer()
        {
            Active = false;
        }
    }

    /// <summary>While the scene creates and destroys objects, adds the objects of the anchored zones to the sector search.</summary>
    [HarmonyPatch(typeof(ZDOMan), "FindSectorObjects")]
    internal static class FindSectorObjectsPatch
    {
        /// <summary>
        /// ___m_visitedSectorIndices is Harmony's injection of ZDOMan's private
        /// m_visitedSectorIndices field. It is passed on with the result list to
        /// AppendAnchorObjects.
        /// </summary>
        private static void Postfix(ZDOMan __instance, List<ZDO> sectorObjects, HashSet<ZoneSystem.SectorIndex> ___m_visitedSectorIndices)
        {
            if (!CreateDestroyObjectsPatch.Active)
            {
                return;
            }
            AnchorManager.AppendAnchorObjects(__instance, sectorObjects, ___m_visitedSectorIndices);
        }
    }

    /// <summary>Registers the chat command when the terminal exists.</summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class TerminalPatch
    {
        private static void Postfix()
        {
            // The new command object is not stored; it relies on the ConsoleCommand constructor to
            // register itself with the terminal.
            new Terminal.ConsoleCommand("anchor", "[list|show|clear|wake [x y]|sleep [x y]|spawns [x y]|name [text]|<zoneX> <zoneY>] - toggle keeping a zone loaded and simulated (RemoteChunk)", Commands.Anchor);
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll(Guid) in OnDestroy removes only this plugin's
        /// patches.
        /// </summary>
        public const string Guid = "vh.remotechunk";
        public const string Name = "RemoteChunk";
        public const string Version = "1.0.2";

        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<KeyboardShortcut> BordersKey;
        internal static ConfigEntry<float> BorderSeconds;
        internal static ConfigEntry<int> NeighbourRadius;
        internal static ConfigEntry<bool> ClaimOwnership;
        internal static ConfigEntry<int> RefreshRate;
        internal static ConfigEntry<bool> AutoWake;
        internal static ConfigEntry<bool> RunNearZones;
        /// <summary>
        /// Holds every world's anchors in one string. Awake parses it once through
        /// AnchorManager.Load.
        /// </summary>
        internal static ConfigEntry<string> SavedAnchors;

        /// <summary>
        /// The numeric prefixes make ConfigurationManager list the categories in this order, since
        /// it sorts them by name.
        /// </summary>
        private const string Hotkeys = "1. Hotkeys";
        private const string Zones = "2. Anchored zones";
        private const string Network = "3. Network";
        private const string ZoneList = "4. Zones";

        /// <summary>
        /// Player.TakeInput is not public, so it is bound once to a delegate when the type
        /// initialises instead of being reflected on every frame.
        /// </summary>
        private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        private Harmony _harmony;

        /// <summary>
        /// Order ranks an entry within its category; the settings below give the higher numbers to
        /// the entries meant to come first.
        /// </summary>
        private static ConfigurationManagerAttributes Display(string category, string name, int order)
        {
            return new ConfigurationManagerAttributes { Category = category, DispName = name, Order = order };
        }

        private void Awake()
        {
            Log = Logger;
            ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.N), new ConfigDescription("Press in a zone to anchor it: keep it loaded and running while you are away. Press again in the same zone to release it. Default N. Each press shows a message with the zone and your distance to its edge, and draws the zone borders for 'Border lines after anchor key'.", null, Display(Hotkeys, "Anchor / release key", 3)));
            BorderSeconds = Config.Bind("General", "BorderSeconds", 5f, new ConfigDescription("How many seconds the zone border lines stay on the ground after you press the anchor key (N). 0 = don't draw them. Doesn't affect the borders key (K), which keeps them on until pressed again.", new AcceptableValueRange<float>(0f, 30f), Display(Hotkeys, "Border lines after anchor key (seconds)", 2)));
            BordersKey = Config.Bind("General", "BordersKey", new KeyboardShortcut(KeyCode.K), new ConfigDescription("Press to show the zone border lines around you until you press it again. Default K. They follow you into other zones. Green = anchored, orange = anchored with enemy spawns, yellow = the zone you are in, white = other zones.", null, Display(Hotkeys, "Zone borders on/off key", 1)));
            ClaimOwnership = Config.Bind("General", "ClaimOwnership", true, new ConfigDescription("On: your game takes control of the objects in far anchored zones and runs them, so animals keep breeding and being tamed. It never takes objects from a player who is online. Off: anchored zones stay loaded but frozen, like vanilla when nobody is there.", null, Display(Zones, "Run anchored zones", 3)));
            NeighbourRadius = Config.Bind("General", "NeighbourRadius", 1, new ConfigDescription("How many rings of zones around each anchored zone are also loaded. 0 = only the anchored zone, 1 = 3×3 zones (default), 2 = 5×5. Keeps ground and walls loaded for animals near a zone edge; neighbour zones are loaded but not run. More rings = lower FPS. Applies immediately.", new AcceptableValueRange<int>(0, 2), Display(Zones, "Neighbour zones kept loaded (rings)", 2)));
            AutoWake = Config.Bind("General", "AutoWake", true, new ConfigDescription("About 5 seconds after you join, fetch every far anchored zone that has no objects yet ('Needs visit') from the server, a few seconds each, so you don't have to walk there. While a zone is fetched the server thinks you are there: your map marker jumps and other players' things right around you pause briefly. Off: use the Wake button in the zone list, or walk there.", null, Display(Zones, "Wake zones after joining", 1)));
            RunNearZones = Config.Bind("General", "RunNearZones", false, new ConfigDescription("Anchored zones about 2 zones from you ('Too close') are frozen in the normal game: every 2 s the server takes control of them away from you. On: the mod takes back the animals and the items on the ground there (their food) right after each time, so breeding and feeding go on. Buildings are left alone. Animals may twitch briefly every 2 s; uses a little extra network. Off by default.", null, Display(Zones, "Run zones next to you (Too close)", 0)));
            RefreshRate = Config.Bind("General", "RefreshRate", 100, new ConfigDescription("Not milliseconds: how many objects per second your game asks the server about, to keep far anchored zones up to date and notice when another player is there. Higher = notices sooner but uses more upload (about 6 KB/s at 100). 0 = off: another player in your zone is not noticed and both games would run it. Default 100.", new AcceptableValueRange<int>(0, 500), Display(Network, "Refresh rate (objects per second)", 1)));
            // The drawer below is how it is edited in-game; the raw value is kept out of the manager UI.
            SavedAnchors = Config.Bind("Data", "Anchors", "", new ConfigDescription("Anchored zones per world as worldUid:x,y|x,y entries separated by ';'. Managed by the hotkey, the 'anchor' command and the zone table.", null, new ConfigurationManagerAttributes { CustomDrawer = ZoneTable.Draw, HideSettingName = true, HideDefaultButton = true, Category = ZoneList, DispName = "Anchored zones" }));
            // Anchors are loaded before PatchAll, so no patched method can run against an empty
            // anchor list from this config.
            AnchorManager.Load(SavedAnchors.Value);
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
        }

        private void Update()
        {
            // Nothing to toggle without a player, or while typing in a window.
            Player player = Player.m_localPlayer;
            // Keys count only when a local player exists, no IMGUI text field has focus, and the
            // game says the player takes input (e.g. no open menu or chat).
            bool live = player != null && !TypingInWindow() && TakeInput(player);
            if (live && IsDown(ToggleKey.Value))
            {
                Vector3 position = player.transform.position;
                // The toggle result and the position description go into one centre message,
                // separated by a newline.
                Notify(AnchorManager.Toggle(ZoneSystem.GetZone(position)) + "\n" + AnchorManager.DescribePosition(position));
                ZoneBorders.Show(position, BorderSeconds.Value);
            }
            if (live && IsDown(BordersKey.Value))
            {
                Notify(ZoneBorders.ToggleAlwaysOn(player.transform.position), MessageHud.MessageType.TopLeft);
            }
            // Runs every frame whether or not keys are live, so AnchorManager keeps working while
            // a menu is open or before a player exists.
            AnchorManager.Update(Time.deltaTime);
        }

        private static bool TypingInWindow()
        {
            // A non-zero keyboardControl means an IMGUI control has keyboard focus. Focus alone is
            // not enough: the cursor must also be unlocked, as it is while a window is being used.
            return GUIUtility.keyboardControl != 0 && Cursor.lockState != CursorLockMode.Locked;
        }

        private void OnDestroy()
        {
            // Null-conditional in case Awake never reached creating the Harmony instance.
            _harmony?.UnpatchAll(Guid);
        }

        private static bool IsDown(KeyboardShortcut shortcut)
        {
            // A main key of KeyCode.None disables the shortcut. The main key must go down on this
            // exact frame, not just be held.
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }
            // Each listed modifier must be held, but extra held keys are not rejected. For
            // example, with a plain N shortcut, Ctrl+N also fires.
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!ZInput.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        internal static void Notify(string message, MessageHud.MessageType type = MessageHud.MessageType.Center)
        {
            // Before the HUD exists (e.g. at the main menu) the message is silently dropped.
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(type, message);
            }
        }
    }
}
