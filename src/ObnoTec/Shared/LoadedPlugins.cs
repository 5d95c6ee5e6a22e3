using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace ObnoTec.Shared;

/// <summary>Reaches other loaded BepInEx plug-ins by GUID.</summary>
internal static class LoadedPlugins
{
    /// <summary>The assembly of the loaded plug-in with this GUID; false when it is not loaded.</summary>
    internal static bool TryGetAssembly(string guid, out Assembly assembly)
    {
        assembly = Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null
            ? info.Instance.GetType().Assembly
            : null;
        return assembly != null;
    }
}
