// Stand-in for the game's start: one process is one game, a server (dedicated, or a listen server whose
// host plays with --player) or a client. Loads the plugins the way the loader does, then runs frames:
// network messages and typed commands, then Update of every component, then coroutines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        if (args.Length == 0 || (args[0] != "server" && args[0] != "client"))
        {
            Console.Error.WriteLine("usage: Game server [--root DIR] [--port N] [--player NAME] [--language English|Russian]\n       Game client [--root DIR] --connect HOST:PORT --id ACCOUNT --name NAME [--language English|Russian]");
            return 2;
        }
        Dictionary<string, string> options = new Dictionary<string, string>();
        for (int i = 1; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        string Option(string key, string fallback) { string value; return options.TryGetValue(key, out value) ? value : fallback; }
        bool server = args[0] == "server";
        string root = Path.GetFullPath(Option("root", "."));
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        FileHelpers.CloudFolder = Path.Combine(root, "cloud");
        new Localization(Option("language", "English"), Path.Combine(AppContext.BaseDirectory, "localization.csv"));
        new ZDOMan();
        string playerName = server ? Option("player", null) : Option("name", "Player");
        Player player = null;
        if (playerName != null)
        {
            new GameObject("Hud", typeof(Canvas), typeof(MessageHud), typeof(Chat));
            player = new GameObject("Player").AddComponent<Player>();
            player.m_playerName = playerName;
            player.m_zdoid = new ZDOID(Random.Shared.NextInt64(1, long.MaxValue), 1);
            ZDOMan.instance.CreateZDO(player.m_zdoid);
            Player.m_localPlayer = player;
        }
        Chainloader.LoadPlugins(Path.Combine(root, "BepInEx", "plugins"), new GameObject("BepInEx_Manager"));

        ZNet net = new ZNet(server, Path.Combine(root, "save"));
        try
        {
            if (server) net.Listen(int.Parse(Option("port", "2456")));
            else
            {
                string[] at = Option("connect", "127.0.0.1:2456").Split(':');
                net.Connect(at[0], int.Parse(at[1]), Option("id", "76561198000000001"), playerName, player.m_zdoid);
            }
        }
        catch (Exception e) { Console.WriteLine("[Game] Could not start the network: " + e.Message); return 1; }

        ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) typed.Enqueue(line); }) { IsBackground = true }.Start();
        while (!net.Closed)
        {
            net.Update();
            while (typed.TryDequeue(out string line)) if (!Command(line, player)) net.Closed = true;
            Engine.Frame();
            Thread.Sleep(16);
        }
        Engine.Quit();
        net.Shutdown();
        Console.WriteLine("[Game] Quit.");
        return 0;
    }

    // Runs one typed command; false for quit.
    static bool Command(string line, Player player)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        if (words[0] == "quit") return false;
        if (player == null && (words[0] == "die" || words[0] == "respawn")) { Console.WriteLine("[Game] No local player here."); return true; }
        HitData.HitType type;
        if (words[0] == "respawn") player.Respawn();
        else if (words[0] == "die" && words.Length > 1 && Enum.TryParse(words[1], out type))
        {
            Character attacker = null;
            if (words.Length > 2) attacker = words[2].StartsWith("@") ? new Player { m_playerName = words[2].Substring(1) } : new Character { m_name = words[2] };
            player.m_lastHit = new HitData { m_hitType = type, m_attacker = attacker };
            player.OnDeath();
        }
        else Console.WriteLine("[Game] Commands: die HITTYPE [ATTACKER], respawn, quit.");
        return true;
    }
}
