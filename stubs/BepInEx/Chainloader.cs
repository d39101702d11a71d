// Stand-in for the BepInEx plugin loader: the Chainloader that orders plugins and adds them to the manager object.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Infos of the plugins being added, read by the BaseUnityPlugin constructor before Awake runs.
        internal static readonly Dictionary<Type, PluginInfo> Pending = new Dictionary<Type, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        internal static PluginInfo ToPluginInfo(Type type)
        {
            return new PluginInfo
            {
                Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)),
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
                TypeName = type.FullName
            };
        }

        // Stand-in only: does the loader's work for the given plugin types and returns the manager object.
        public static GameObject Load(params Type[] pluginTypes)
        {
            var found = new Dictionary<string, (Type type, PluginInfo info)>();
            foreach (Type t in pluginTypes)
            {
                PluginInfo info = ToPluginInfo(t);
                if (info.Metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t))
                    Log.LogError($"Skipping type {t.FullName}: not a BaseUnityPlugin with a BepInPlugin attribute");
                else if (PluginInfos.ContainsKey(info.Metadata.GUID) || found.ContainsKey(info.Metadata.GUID))
                    Log.LogError($"Skipping [{Title(info)}]: a plugin with GUID {info.Metadata.GUID} is already loaded");
                else found.Add(info.Metadata.GUID, (t, info));
            }

            // Each plugin comes after its dependencies in the set. State: 1 visiting, 2 to load, 3 skipped.
            var state = new Dictionary<string, int>();
            var order = new List<(Type type, PluginInfo info)>();
            int Visit(string guid)
            {
                if (state.TryGetValue(guid, out int s)) return s;
                state[guid] = 1;
                var p = found[guid];
                string why = null;
                foreach (BepInDependency d in p.info.Dependencies)
                {
                    bool hard = (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                    int ds = found.ContainsKey(d.DependencyGUID) ? Visit(d.DependencyGUID) : PluginInfos.ContainsKey(d.DependencyGUID) ? 2 : 0;
                    if (hard && ds != 2) why ??= (ds == 0 ? "its missing dependency " : ds == 1 ? "a dependency cycle with " : "its skipped dependency ") + d.DependencyGUID;
                }
                if (why != null) Log.LogError($"Could not load [{Title(p.info)}] because of {why}");
                else order.Add(p);
                return state[guid] = why == null ? 2 : 3;
            }
            foreach (string guid in found.Keys) Visit(guid);

            foreach (var p in order) (PluginInfos[p.info.Metadata.GUID], Pending[p.type]) = (p.info, p.info);
            var manager = new GameObject("BepInEx_Manager");
            foreach (var p in order)
            {
                Log.LogInfo($"Loading [{Title(p.info)}]");
                try { manager.AddComponent(p.type); }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{Title(p.info)}]: {e}");
                    PluginInfos.Remove(p.info.Metadata.GUID);
                }
                finally { Pending.Remove(p.type); }
            }
            return manager;
        }

        // Stand-in only: forgets the loaded plugins so a test can load again in the same process.
        public static void Reset()
        {
            PluginInfos.Clear();
            Pending.Clear();
        }

        private static string Title(PluginInfo info) => info.Metadata.Name + " " + info.Metadata.Version;
    }
}
