using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeaveHo.Shared
{
    /// <summary>
    /// Settings the server owns. Each is bound in the plug-in's own config file; a server sends their values
    /// to every player who joins it, and the player's game then uses them in place of its own, without
    /// saving them into the player's file. A single-player game keeps its own values.
    /// </summary>
    public sealed class ServerSettings : IDisposable
    {
        private readonly string _rpc;
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // The peers that have had the values.
        private readonly HashSet<long> _sent = new HashSet<long>();
        private ZRoutedRpc _registered;
        private bool _disposed;

        public ServerSettings(string guid, ConfigFile config, ManualLogSource log)
        {
            _rpc = guid + ".ServerSettings";
            _config = config;
            _log = log;
            Register();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description, AcceptableValueBase acceptableValues = null)
        {
            ConfigEntry<T> entry = _config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
            _entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Each frame: registers the call once the game has its routed calls (the plug-in may load before any
        /// world), and on a server sends the values to each peer that has joined since it last looked.
        /// </summary>
        public void Update()
        {
            if (!Register() || !ZNet.instance.IsServer()) return;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            _sent.RemoveWhere(uid => !peers.Exists(p => p.m_uid == uid));
            foreach (ZNetPeer peer in peers)
            {
                if (!_sent.Add(peer.m_uid)) continue;
                var pkg = new ZPackage();
                pkg.Write(_entries.Count);
                foreach (ConfigEntryBase entry in _entries)
                {
                    pkg.Write(entry.Definition.Section);
                    pkg.Write(entry.Definition.Key);
                    pkg.Write(entry.GetSerializedValue());
                }
                _registered.InvokeRoutedRPC(peer.m_uid, _rpc, pkg);
            }
        }

        // Registers the call with the game's routed calls, once for each; false while there are none.
        private bool Register()
        {
            if (_disposed || ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            if (_registered == ZRoutedRpc.instance) return true;
            _registered = ZRoutedRpc.instance;
            _registered.Register<ZPackage>(_rpc, Receive);
            _sent.Clear();
            return true;
        }

        private void Receive(long sender, ZPackage pkg)
        {
            if (_disposed || ZNet.instance == null || ZNet.instance.IsServer()) return;
            bool save = _config.SaveOnConfigSet;
            // The server's values are used, not written into the player's own file.
            _config.SaveOnConfigSet = false;
            try
            {
                for (int n = pkg.ReadInt(); n > 0; n--)
                {
                    string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                    _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key)?.SetSerializedValue(value);
                }
            }
            finally { _config.SaveOnConfigSet = save; }
            _log.LogInfo("Using the server's settings");
        }

        public void Dispose()
        {
            _disposed = true;
            _registered = null;
            _entries.Clear();
        }
    }
}
