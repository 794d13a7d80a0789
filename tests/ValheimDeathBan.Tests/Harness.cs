/*
 * Builds throwaway game folders and runs the game two ways for tests: inside this process, or as a
 * separate dotnet process driven through its console. Folders.NewRoot lays out a fresh temp tree
 * holding the plugin's config file and a copy of the plugin assembly. InProcessGame points the
 * BepInEx config path and cloud folder at that tree, captures Console output, creates ZDOMan and
 * ZNet, then loads the plugins folder through the Chainloader. Join, Until and Run step ZNet and
 * Engine frames so that timers and coroutines move forward. The assembly attribute turns off xUnit
 * parallelism because the console, the config path and the game singletons are shared across the
 * whole process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimDeathBan.Tests
{
    internal static class Folders
    {
        /// <summary>
        /// Each call gets a new, unique temp directory, so File.Copy below never meets an existing
        /// file. The config text is written as given, which is an empty file by default.
        /// </summary>
        internal static string NewRoot(string config = "")
        {
            string root = Directory.CreateTempSubdirectory("deathban").FullName;
            string plugins = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "plugins")).FullName;
            string settings = Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config")).FullName;
            File.WriteAllText(Path.Combine(settings, ValheimDeathBanPlugin.GUID + ".cfg"), config);
            File.Copy(typeof(ValheimDeathBanPlugin).Assembly.Location, Path.Combine(plugins, "ValheimDeathBan.dll"));
            return root;
        }

        /// <summary>
        /// Missing files read as "" so that assertions compare against an empty string instead of
        /// throwing.
        /// </summary>
        internal static string Read(string root, params string[] path)
        {
            string file = Path.Combine(root, Path.Combine(path));
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }
    }

    // One game in this process: the plugin loaded by the stand-in chainloader, the console captured.
    internal sealed class InProcessGame : IDisposable
    {
        /// <summary>
        /// Captured once, when the type is initialized, so that Dispose restores the real console
        /// even after several games in a row.
        /// </summary>
        static readonly TextWriter Original = Console.Out;
        readonly StringWriter _text = new StringWriter();
        /// <summary>
        /// All console writes go through this synchronized wrapper, and Log locks the same object
        /// before it reads _text, so a read never overlaps a write from another thread.
        /// </summary>
        readonly TextWriter _log;
        readonly List<TcpClient> _clients = new List<TcpClient>();
        /// <summary>
        /// A value of 0 means nothing is listening yet; Join opens the listener on first use and
        /// reuses the port after that.
        /// </summary>
        int _port;
        internal readonly string Root;

        /// <summary>
        /// Paths are set before ZNet and the Chainloader run, so the plugin finds its config and
        /// the save folder when it loads.
        /// </summary>
        internal InProcessGame(string config = "", bool enforcer = false, string admins = null)
        {
            Root = Folders.NewRoot(config);
            Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
            FileHelpers.CloudFolder = Path.Combine(Root, "cloud");
            // Copying the second assembly into the same plugins folder makes the Chainloader load
            // both plugins.
            if (enforcer) File.Copy(typeof(ValheimEnforcer.EnforcerPlugin).Assembly.Location, Path.Combine(Root, "BepInEx", "plugins", "ValheimEnforcer.dll"));
            Directory.CreateDirectory(Path.Combine(Root, "save"));
            if (admins != null) File.WriteAllText(Path.Combine(Root, "save", "adminlist.txt"), admins + "\n");
            Console.SetOut(_log = TextWriter.Synchronized(_text));
            // Localization is built only once per process, and later games reuse that instance.
            if (Localization.m_instance == null) new Localization("English", Path.Combine(AppContext.BaseDirectory, "localization.csv"));
            new ZDOMan();
            new ZNet(true, Path.Combine(Root, "save"));
            // Clearing the registry means this load starts empty instead of finding entries left
            // by an earlier game in the process.
            Chainloader.PluginInfos.Clear();
            Chainloader.LoadPlugins(Path.Combine(Root, "BepInEx", "plugins"), new GameObject("BepInEx_Manager"));
        }

        internal ValheimDeathBanPlugin Plugin { get { return ValheimDeathBanPlugin.Instance; } }
        internal string Log { get { lock (_log) return _text.ToString(); } }
        internal string Journal(string name) { return Folders.Read(Root, "BepInEx", "config", "ValheimDeathBan", name); }

        // A client joins over loopback as the stand-in's client does; returns its character.
        internal ZDOID Join(string account, string name)
        {
            // Listening on port 0 lets the OS pick a free port.
            if (_port == 0) _port = ZNet.instance.Listen(0);
            TcpClient client = new TcpClient("127.0.0.1", _port);
            _clients.Add(client);
            ZSocket socket = new ZSocket(client);
            // The account name goes out as the first raw message, before any RPC is sent.
            socket.Send(Encoding.UTF8.GetBytes(account));
            // A random positive user ID keeps characters from separate joins distinct. The second
            // field is always 1.
            ZDOID character = new ZDOID(Random.Shared.NextInt64(1, long.MaxValue), 1);
            new ZRpc(socket).Invoke("PeerInfo", name, character);
            // The call returns only after the server has a ready peer carrying this character, so
            // the caller can act on its ZDO at once.
            Until(() => ZNet.instance.GetPeers().Any(p => p.IsReady() && p.m_characterID == character));
            return character;
        }

        // Runs frames, as the game does, until done.
        internal void Until(Func<bool> done, float seconds = 10f)
        {
            // done is checked before each frame, so a condition that is already true runs no
            // frames at all. A timeout fails the test and includes the captured console.
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out. Console:\n" + Log);
                ZNet.instance.Update();
                Engine.Frame();
                Thread.Sleep(10);
            }
        }

        // Runs frames for a while.
        internal void Run(float seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The timeout is one second longer than the run, so the clock ends the loop before the
            // assertion can fire. For example, Run(1.5) times out only at 2.5 s.
            Until(() => clock.Elapsed.TotalSeconds >= seconds, seconds + 1f);
        }

        // Runs a coroutine to its end without waiting.
        internal static void Drain(IEnumerator routine) { while (routine.MoveNext()) { } }

        /// <summary>
        /// Steps run in order: stop the engine, shut down ZNet, close the loopback sockets, then
        /// give the console back.
        /// </summary>
        public void Dispose()
        {
            Engine.Quit();
            ZNet.instance?.Shutdown();
            foreach (TcpClient client in _clients) client.Close();
            Console.SetOut(Original);
        }
    }

    // One stand-in game process, started as the README starts one, its console read line by line.
    internal sealed class GameProcess : IDisposable
    {
        readonly Process _process;
        readonly List<string> _lines = new List<string>();

        internal GameProcess(string root, string arguments)
        {
            // Both paths are quoted so folders containing spaces still work. The root option is
            // always appended after the caller's arguments.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Game.dll") + "\" " + arguments + " --root \"" + root + "\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
            _process = Process.Start(start);
            // The handler is attached before reading starts. A null Data value marks the end of
            // the stream, and the lock is needed because the event fires on another thread.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        internal static GameProcess Server(string root, string arguments, out int port)
        {
            GameProcess server = new GameProcess(root, "server --port 0 " + arguments);
            string line = server.WaitFor("listening on 127.0.0.1:");
            port = int.Parse(line.Substring(line.LastIndexOf(':') + 1).TrimEnd('.'));
            return server;
        }

        internal string Output { get { lock (_lines) return string.Join("\n", _lines); } }
        /// <summary>
        /// Counts matching lines, not matches, so two matches on one line count once.
        /// </summary>
        internal int Count(string text) { lock (_lines) return _lines.Count(l => l.Contains(text)); }
        internal bool Exited { get { return _process.HasExited; } }
        internal void Type(string command) { _process.StandardInput.WriteLine(command); }

        /// <summary>
        /// Waits until at least `times` lines contain the text, polling every 50 ms, then returns
        /// the newest matching line.
        /// </summary>
        internal string WaitFor(string text, int times = 1, int seconds = 20)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (Count(text) < times)
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "No \"" + text + "\" in:\n" + Output);
                Thread.Sleep(50);
            }
            lock (_lines) return _lines.Last(l => l.Contains(text));
        }

        public void Dispose()
        {
            // Sends quit if the process is still alive. An IOException from a closed input pipe is
            // ignored, and the process is killed if it has not exited after 5 s.
            try { if (!_process.HasExited) Type("quit"); } catch (IOException) { }
            if (!_process.WaitForExit(5000)) _process.Kill();
        }
    }
}
