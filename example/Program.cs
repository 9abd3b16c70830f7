// The start: the host's part. Starts the game stand-in's world, loads Below the Keel as the loader does, then
// reads lines: "wait <seconds>" lets that much game time pass, "quit" or the end of input unloads the plug-in,
// and every other line is typed into the game's console, whose lines are printed.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace BelowTheKeel.Example
{
    public sealed class Host
    {
        const float FrameSeconds = 1f / 30f;
        readonly GameObject _manager;
        readonly Terminal _console;
        // A server or a player joined to one runs in real time, so the two keep pace.
        readonly bool _realTime;
        int _printed;

        // --root DIR, --at X Z, --speed M, --server PORT, --connect PORT.
        public Host(params string[] args)
        {
            string root = "BepInEx";
            float x = 2000f, z = 1500f, speed = 4f;
            int server = 0, connect = 0;
            for (int i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--root": root = args[++i]; break;
                    case "--at": x = float.Parse(args[++i], CultureInfo.InvariantCulture); z = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--speed": speed = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--server": server = int.Parse(args[++i]); break;
                    case "--connect": connect = int.Parse(args[++i]); break;
                }
            Serving = server != 0;
            _realTime = server != 0 || connect != 0;
            BepInEx.Paths.BepInExRootPath = root;
            _console = StandInWorld.Start(x, z, speed, server, connect);
            _manager = new GameObject("BepInEx_Manager");
            _manager.AddComponent<Plugin>();
        }

        public bool Serving { get; }

        // Types the line into the game's console and gives the lines it printed.
        public List<string> Type(string line)
        {
            _console.TryRunCommand(line);
            List<string> lines = _console.m_chatBuffer.Skip(_printed).ToList();
            _printed = _console.m_chatBuffer.Count;
            return lines;
        }

        public void Wait(float seconds)
        {
            for (int i = 0; i < Mathf.CeilToInt(seconds / FrameSeconds - 0.001f); i++) Step();
        }

        public void Step()
        {
            Engine.Frame(FrameSeconds);
            if (_realTime) Thread.Sleep((int)(FrameSeconds * 1000f));
        }

        // Unloads the plug-in: its object is destroyed at the end of the frame.
        public void Quit()
        {
            Object.Destroy(_manager);
            Engine.Frame(FrameSeconds);
        }

        // One line of input; false once it says quit.
        public bool Run(string line)
        {
            string[] words = line.Trim().Split(' ');
            if (words[0] == "quit") return false;
            if (words[0] == "wait" && words.Length > 1) Wait(float.Parse(words[1], CultureInfo.InvariantCulture));
            else if (words[0] != "") foreach (string printed in Type(line)) System.Console.WriteLine(printed);
            return true;
        }

        public static void Main(string[] args)
        {
            var host = new Host(args);
            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                for (string l; (l = System.Console.ReadLine()) != null;) input.Add(l);
                input.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (true)
            {
                // A dedicated server keeps running its frames while it waits for a line.
                if (!input.TryTake(out string line, host.Serving ? 0 : Timeout.Infinite))
                {
                    if (input.IsCompleted) break;
                    host.Step();
                }
                else if (!host.Run(line)) break;
            }
            host.Quit();
        }
    }
}
