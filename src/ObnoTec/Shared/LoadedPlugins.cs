using System;
using System.Reflection;

namespace ObnoTec.Shared;

/// <summary>Reaches other loaded BepInEx plug-ins by GUID.</summary>
internal static class LoadedPlugins
{
    /// <summary>The assembly of the loaded plug-in with this GUID; false when it is not loaded.</summary>
    internal static bool TryGetAssembly(string guid, out Assembly assembly)
    {
        throw new NotImplementedException();
    }
}
