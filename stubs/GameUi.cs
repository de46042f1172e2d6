// Stand-in for the game's console, message display and input: only the members that the plug-in and the host
// call. Everything shown goes to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;

        public string this[int index] => Args[index];
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();

    /// <summary>Registers the console commands anew.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        commands.Clear();
        new ConsoleCommand("help", "- lists the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
            {
                args.Context.AddString(command.Command + " " + command.Description);
            }
        });
    }

    public void TryRunCommand(string line)
    {
        ConsoleEventArgs args = new(line, this);
        if (args.Length == 0)
        {
            return;
        }
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            command.RunAction(args);
        }
        else
        {
            AddString("Unknown command " + args[0]);
        }
    }

    public void AddString(string text)
    {
        Console.WriteLine(text);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text)
    {
        Console.WriteLine("[" + type + "] " + text);
    }
}

public static class ZInput
{
    /// <summary>The keys the host presses for the current frame.</summary>
    public static readonly HashSet<KeyCode> m_keysDown = new();

    public static bool GetKeyDown(KeyCode key) => m_keysDown.Contains(key);

    /// <summary>
    /// GetKey reads the same set as GetKeyDown, so a held key counts only on frames where the host
    /// presses it again. In Unity, GetKey stays true on every frame until the key is released.
    /// </summary>
    public static bool GetKey(KeyCode key) => m_keysDown.Contains(key);
}
