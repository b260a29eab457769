using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Netcode;

namespace ELNEVEX.MilitaryTruck
{
    // Keeps the truck's behaviour the same across the lobby by sending the host's copy of the plugin config
    // and applying it to the client's ENTRIES IN MEMORY ONLY - the file on disk is left alone, and Restore
    // puts the client's own values back when the host is gone. The Hands and General sections stay local.
    internal static class ConfigSync
    {
        /// <summary>
        /// Holds the client's own value for each entry. It is recorded only on the first override,
        /// so later syncs can't replace it with a host value.
        /// </summary>
        private static readonly Dictionary<ConfigDefinition, string> _orig = new Dictionary<ConfigDefinition, string>();

        private static bool Synced(ConfigDefinition d) { return d.Section != "Hands" && d.Section != "General"; }

        internal static void SendTo(ulong client)
        {
            ConfigFile f = Plugin.Instance.Config;
            List<(string, string, string)> list = new List<(string, string, string)>();
            foreach (var kvp in f)
            {
                if (Synced(kvp.Key)) list.Add((kvp.Key.Section, kvp.Key.Key, kvp.Value.GetSerializedValue()));
            }
            TruckNet.Send(TruckNet.Msg.Config, (ref FastBufferWriter w) =>
            {
                // The count goes first, and Read loops on it.
                w.WriteValueSafe(list.Count);
                // Section, key and value must be written in the same order Read expects.
                foreach (var (section, key, value) in list) { w.WriteValueSafe(section, false); w.WriteValueSafe(key, false); w.WriteValueSafe(value, false); }
            }, true, client);
        }

        internal static void Read(ref FastBufferReader r)
        {
            ConfigFile f = Plugin.Instance.Config;
            bool save = f.SaveOnConfigSet;
            f.SaveOnConfigSet = false; // in-memory only; the host's copy must not land on disk here
            r.ReadValueSafe(out int cnt);
            int applied = 0;
            for (int i = 0; i < cnt; i++)
            {
                r.ReadValueSafe(out string sec, false);
                r.ReadValueSafe(out string key, false);
                r.ReadValueSafe(out string val, false);
                ConfigDefinition def = new ConfigDefinition(sec, key);
                // Unknown entries are skipped only after all three strings are read, so the stream
                // stays aligned for the entries that follow.
                if (!f.ContainsKey(def)) continue;
                ConfigEntryBase e = f[def];
                if (!_orig.ContainsKey(def)) _orig[def] = e.GetSerializedValue();
                e.SetSerializedValue(val);
                applied++;
            }
            // Puts the caller's save setting back once the loop is done.
            f.SaveOnConfigSet = save;
            Plugin.Log.LogInfo(string.Format("Using the host's truck settings ({0}).", applied));
        }

        internal static void Restore()
        {
            if (_orig.Count == 0) return;
            ConfigFile f = Plugin.Instance.Config;
            bool save = f.SaveOnConfigSet;
            f.SaveOnConfigSet = false;
            // Every overridden entry gets back the value it had before the host's settings were first applied.
            foreach (var kvp in _orig)
            {
                if (f.ContainsKey(kvp.Key)) f[kvp.Key].SetSerializedValue(kvp.Value);
            }
            f.SaveOnConfigSet = save;
            // Cleared so the next host session records fresh originals.
            _orig.Clear();
            Plugin.Log.LogInfo("Back to my own truck settings.");
        }
    }
}
