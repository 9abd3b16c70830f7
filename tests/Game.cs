using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelowTheKeel.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelowTheKeel.Tests
{
    // One game a test: the stand-in world with the plug-in loaded as the example loads it, in a new BepInEx
    // root, with the log read back.
    public sealed class Game : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "keel-" + Guid.NewGuid().ToString("N"));
        public readonly Host Host;
        readonly StringWriter _log = new StringWriter();
        readonly TextWriter _out = Console.Out;

        public Game(string cfg = null, params string[] args)
        {
            if (cfg != null) WriteConfig(cfg);
            Console.SetOut(_log);
            Host = new Host(new[] { "--root", Root }.Concat(args).ToArray());
        }

        public string ConfigPath => Path.Combine(Root, "config", Plugin.Guid + ".cfg");
        public string Log => _log.ToString();
        public List<string> Type(string line) => Host.Type(line);
        public string Say(string line) => string.Join("\n", Host.Type(line));
        public void Wait(float seconds) => Host.Wait(seconds);

        public void WriteConfig(string cfg)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, cfg);
        }

        // The plug-in's own objects that no other of its objects holds.
        public static IEnumerable<GameObject> Omens() =>
            Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name.StartsWith("BelowTheKeel_") && g.activeInHierarchy
                && !Held(g.transform.parent));

        static bool Held(Transform t) => t != null && (t.name.StartsWith("BelowTheKeel_") || Held(t.parent));

        public void Dispose()
        {
            Host.Quit();
            Console.SetOut(_out);
            Directory.Delete(Root, true);
        }
    }
}
