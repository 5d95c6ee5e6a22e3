/*
 * Clears a static vent cache held by another loaded plugin, but only while that cache still points
 * at the vent passed in. Field looks up the plugin's assembly, type and static field by reflection
 * on its first call and keeps the result, including a null result. After that, Clear costs one
 * field read and at most one write.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace BrataVex.Patches;

internal static class LethalLevelLoaderVentCache
{
    private const string PluginGuid = "imabatby.lethallevelloader";
    private const string TypeName = "LethalLevelLoader.EventPatches";
    private const string FieldName = "cachedSelectedVent";

    private static FieldInfo? _field;
    /// <summary>
    /// Set on the first lookup whether or not it succeeds, so a missing plugin or field is searched
    /// for and logged only once per process.
    /// </summary>
    private static bool _resolved;

    internal static void Clear(EnemyVent vent)
    {
        FieldInfo? field = Field();
        // Only the given vent is cleared; if the cache already names another vent, it is left
        // alone. With no field resolved, the call does nothing.
        if (field != null && ReferenceEquals(field.GetValue(null), vent))
        {
            field.SetValue(null, null);
        }
    }

    private static FieldInfo? Field()
    {
        if (_resolved)
        {
            return _field;
        }

        _resolved = true;
        Type? type = ObnoTec.Shared.LoadedPlugins.TryGetAssembly(PluginGuid, out Assembly? assembly)
            ? assembly!.GetType(TypeName, false)
            : null;
        FieldInfo? field = type != null ? AccessTools.Field(type, FieldName) : null;
        // Only a static field is kept, since GetValue(null) and SetValue(null, null) read and
        // write it without an instance.
        _field = field != null && field.IsStatic ? field : null;
        Plugin.Log.LogInfo(_field != null
            ? "[Type05] LethalLevelLoader vent cache found (LethalLevelLoader.EventPatches.cachedSelectedVent); a roll that spawns no robot clears it."
            : "[Type05] LethalLevelLoader vent cache not found (LethalLevelLoader.EventPatches.cachedSelectedVent); nothing to clear.");
        return _field;
    }
}
