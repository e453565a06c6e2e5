// Stand-in for the host game's Terminal (global namespace): the console's command table and runner.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    // Every registered command by its lower-case name.
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // Whether cheat commands may run (the devcommands switch).
    public static bool m_cheat;

    public static bool m_terminalInitialized;

    // Every line this terminal has shown, oldest first.
    public List<string> m_chatBuffer = new List<string>();

    // Raised for every line any terminal shows.
    public static event Action<Terminal, string> OnString;

    public virtual void Awake()
    {
        InitTerminal();
    }

    // Registers the built-in commands; the host calls it when a console starts.
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;

        new ConsoleCommand("help", "Shows the available commands", args =>
        {
            var names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                ConsoleCommand command = commands[name];
                if (command.IsSecret || (command.IsCheat && !m_cheat)) continue;
                args.Context.AddString(command.Command + " " + command.Description);
            }
        });

        new ConsoleCommand("devcommands", "Toggles cheat commands", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.Out.WriteLine(text);
        OnString?.Invoke(this, text);
    }

    // Runs one typed line: the first word names the command, the rest are its arguments.
    // Returns whether a command ran.
    public bool TryRunCommand(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return false;
        }
        if (command.IsCheat && !m_cheat)
        {
            AddString("'" + command.Command + "' is a cheat command; enable devcommands first");
            return false;
        }
        if (command.OnlyServer && ZNet.instance != null && !ZNet.instance.IsServer())
        {
            AddString("'" + command.Command + "' runs only on the server");
            return false;
        }
        command.RunAction(args);
        return true;
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool RemoteCommand;
        public bool OnlyAdmin;
        public bool AlwaysRefreshTabOptions;
        public ConsoleEvent action;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        public List<string> m_tabOptions;

        // Constructing a command registers it under its name (a later one of the same name wins).
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            action?.Invoke(args);
        }

        // The completions for the command's argument, fetched once unless asked to refresh.
        public List<string> GetTabOptions()
        {
            if (m_tabOptionsFetcher == null) return null;
            if (m_tabOptions == null || AlwaysRefreshTabOptions) m_tabOptions = m_tabOptionsFetcher();
            return m_tabOptions;
        }
    }
}
