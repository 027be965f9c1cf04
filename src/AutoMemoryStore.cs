using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace BraroLin
{
    /// <summary>
    /// What automatic selection remembers across runs: one AutoNetMemory per network key and the
    /// switch history the tab shows. Callers hold the selector's gate while they read or change it;
    /// Save runs outside that gate.
    /// </summary>
    internal sealed class AutoMemoryStore
    {
        public Dictionary<string, AutoNetMemory> Networks = new Dictionary<string, AutoNetMemory>(StringComparer.Ordinal);
        public List<AutoHistoryItem> History = new List<AutoHistoryItem>();

        /// <summary>A missing, unreadable or damaged file gives an empty store, so the selector starts without memory.</summary>
        internal static AutoMemoryStore Load(string path)
        {
            AutoMemoryStore store = null;
            try
            {
                if (File.Exists(path))
                    store = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                        .Deserialize<AutoMemoryStore>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch { }
            if (store == null) store = new AutoMemoryStore();
            if (store.Networks == null) store.Networks = new Dictionary<string, AutoNetMemory>(StringComparer.Ordinal);
            if (store.History == null) store.History = new List<AutoHistoryItem>();
            return store;
        }

        /// <summary>
        /// Writes the whole store. A failure (disk, or a change made by the tick while the store is
        /// being serialized) is dropped: the next save, two minutes on, writes it again.
        /// </summary>
        internal void Save(string path)
        {
            try
            {
                string json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(this);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// The memory of one network; each lookup marks the network as seen now. Returns null for an
        /// unknown network unless create is true.
        /// </summary>
        internal AutoNetMemory Net(string key, bool create, long now)
        {
            AutoNetMemory net;
            if (!Networks.TryGetValue(key, out net))
            {
                if (!create) return null;
                Networks[key] = net = new AutoNetMemory();
            }
            net.SeenMs = now;
            return net;
        }

        /// <summary>Keeps the last HistoryLimit switches, oldest dropped first.</summary>
        internal void AddHistory(AutoHistoryItem item)
        {
            History.Add(item);
            if (History.Count > AutoSelectorCore.HistoryLimit)
                History.RemoveRange(0, History.Count - AutoSelectorCore.HistoryLimit);
        }

        /// <summary>
        /// Forgets networks not seen for MemoryDays, then keeps only the MaxNetworks most recently
        /// seen ones.
        /// </summary>
        internal void Prune(long now)
        {
            long oldest = now - AutoSelectorCore.MemoryDays * 24L * 60 * 60 * 1000;
            foreach (string key in Networks.Where(n => n.Value == null || n.Value.SeenMs < oldest).Select(n => n.Key).ToList())
                Networks.Remove(key);
            foreach (string key in Networks.OrderByDescending(n => n.Value.SeenMs).Skip(AutoSelectorCore.MaxNetworks).Select(n => n.Key).ToList())
                Networks.Remove(key);
        }
    }
}
