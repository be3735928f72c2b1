// Stand-in for BepInEx: the plugin base class, which hands each plugin its config file, logger and info.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(type.FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(meta.Name);
            // Passes saveOnInit true, where BepInEx passes false, so a missing file is written
            // immediately.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Info = new PluginInfo { Location = Chainloader.PendingLocation ?? type.Assembly.Location };
        }
    }
}
