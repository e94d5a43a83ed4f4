// Stand-in for BepInEx.Bootstrap.Chainloader and BepInEx.Configuration (BepInEx.dll): the table of loaded
// plug-ins, which the host fills as it creates them.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Records a created plug-in under its [BepInPlugin] GUID and returns its entry.</summary>
        public static PluginInfo Register(BaseUnityPlugin plugin)
        {
            var info = plugin.Info;
            PluginInfos[info.Metadata.GUID] = info;
            return info;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A plug-in's .cfg file. The plug-in only imports this namespace; kept as the path alone.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
        }
    }
}
