// Stand-in for the mod-save library: on save, each loaded plugin that implements IModCanSave
// writes its own block; on load, each gets its block back, or IntoOtherSave when the save has none.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

namespace crecheng.DSPModSave {
    public interface IModCanSave {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }

    public static class ModSaves {
        static IEnumerable<KeyValuePair<string, IModCanSave>> Mods() {
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
                if (kv.Value.Instance is IModCanSave mod) yield return new KeyValuePair<string, IModCanSave>(kv.Key, mod);
        }

        /// <summary>
        /// Runs only when called with a path here, while the library itself writes and reads this
        /// data from patches on the game's own save and load.
        /// </summary>
        public static void Save(string path) {
            using (var w = new BinaryWriter(File.Create(path))) {
                var blocks = new List<KeyValuePair<string, byte[]>>();
                foreach (var mod in Mods()) {
                    var ms = new MemoryStream();
                    using (var bw = new BinaryWriter(ms)) mod.Value.Export(bw);
                    blocks.Add(new KeyValuePair<string, byte[]>(mod.Key, ms.ToArray()));
                }
                w.Write(blocks.Count);
                foreach (var b in blocks) { w.Write(b.Key); w.Write(b.Value.Length); w.Write(b.Value); }
            }
        }

        public static void Load(string path) {
            var blocks = new Dictionary<string, byte[]>();
            if (File.Exists(path))
                using (var r = new BinaryReader(File.OpenRead(path))) {
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++) { string guid = r.ReadString(); blocks[guid] = r.ReadBytes(r.ReadInt32()); }
                }
            foreach (var mod in Mods()) {
                if (blocks.TryGetValue(mod.Key, out byte[] data))
                    using (var br = new BinaryReader(new MemoryStream(data))) mod.Value.Import(br);
                else mod.Value.IntoOtherSave();
            }
        }
    }
}
