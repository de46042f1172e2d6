using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteChunk.Tests
{
    /// <summary>
    /// The example host in a fresh working folder (so the settings file starts empty) with the console captured.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        internal const long Me = 1001;
        internal const long Friend = 2002;
        internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", "vh.remotechunk.cfg");
        private static readonly string World = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.txt"));

        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private readonly string _home = Directory.GetCurrentDirectory();
        private readonly string _folder = Directory.CreateTempSubdirectory("remotechunk-").FullName;
        private readonly string _world;
        private Host _host;

        /// <summary>Joins the example world plus <paramref name="moreWorld"/>, with <paramref name="config"/> as the settings file.</summary>
        internal Session(string moreWorld = "", string config = null)
        {
            Directory.SetCurrentDirectory(_folder);
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            Console.SetOut(_output);
            _world = World + "\n" + moreWorld;
            _host = new Host(_world);
        }

        /// <summary>Everything printed so far, the plug-in's start included.</summary>
        internal string Output => _output.ToString();

        /// <summary>Runs host lines and returns what they printed.</summary>
        internal string Run(params string[] lines)
        {
            int start = _output.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                _host.Run(line);
            }
            return _output.ToString().Substring(start);
        }

        /// <summary>Quits and starts the game again in the same folder.</summary>
        internal void Reopen()
        {
            _host.Close();
            _host = new Host(_world);
        }

        /// <summary>The objects of a zone as the server holds them.</summary>
        internal static List<ZDO> OnServer(int x, int y)
        {
            return ZNet.instance.m_server.m_objects.Values.Where(z => z.GetSector() == new Vector2s(x, y)).ToList();
        }

        /// <summary>This game's copy of an object, null when it was never received.</summary>
        internal static ZDO Cached(ZDO zdo) => ZDOMan.instance.GetZDO(zdo.m_uid);

        internal static string Prefab(ZDO zdo) => ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name;

        internal static int Count(string text, string pattern) => Regex.Matches(text, pattern).Count;

        public void Dispose()
        {
            try
            {
                // The plug-in remembers its last claims per zone in statics that outlive a host; a claim
                // round with you in another zone forgets them, so the next test starts clean.
                if (Player.m_localPlayer && ZNet.instance.m_world != null)
                {
                    Run("goto 3200 3200", "wait 2.1");
                }
                _host.Close();
            }
            finally
            {
                Console.SetOut(_console);
                Directory.SetCurrentDirectory(_home);
                Directory.Delete(_folder, true);
            }
        }
    }
}
