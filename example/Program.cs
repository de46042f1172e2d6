using System;
using System.IO;

namespace Example
{
    /// <summary>Loads the world file given as the first argument, then runs the lines of standard input.</summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Host host = new Host(File.ReadAllText(args[0]));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                host.Run(line);
            }
            host.Close();
        }
    }
}
