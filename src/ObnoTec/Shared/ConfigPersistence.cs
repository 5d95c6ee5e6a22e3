/*
 * Scopes a batch of BepInEx config bindings. Creating the scope turns off save-on-set and records
 * whether the file already existed. Dispose turns autosave back on, saves once and logs the
 * outcome. BeginBinding must be called before the Bind calls, and Dispose after them.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ObnoTec.Shared;

internal sealed class ConfigPersistence : IDisposable
{
    private readonly ConfigFile _config;
    private readonly ManualLogSource? _log;
    private readonly string _creatureName;
    /// <summary>
    /// Captured before any binding, since the save in Dispose creates the file and would hide
    /// whether it was new.
    /// </summary>
    private readonly bool _configExisted;
    private readonly bool _autosaveWasEnabled;
    private bool _disposed;

    private ConfigPersistence(ConfigFile config, ManualLogSource? log, string creatureName)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _log = log;
        // Blank names fall back to Creature in log prefixes.
        _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
        _configExisted = File.Exists(config.ConfigFilePath);
        _autosaveWasEnabled = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
    }

    internal static ConfigPersistence BeginBinding(ConfigFile config, ManualLogSource? log, string creatureName)
    {
        return new ConfigPersistence(config, log, creatureName);
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Autosave is enabled even when it was off beforehand, and the warning below reports that.
        _config.SaveOnConfigSet = true;
        if (!_autosaveWasEnabled)
        {
            _log?.LogWarning($"[{_creatureName}] Config autosave was disabled before binding. It has been enabled so changes made through config UIs persist.");
        }

        try
        {
            _config.Save();
        }
        catch (Exception ex)
        {
            _log?.LogError($"[{_creatureName}] Could not save config '{_config.ConfigFilePath}': {ex.Message}");
            // A failed save is logged, and the created-file message is skipped.
            return;
        }

        if (!_configExisted)
        {
            _log?.LogInfo($"[{_creatureName}] Created config '{_config.ConfigFilePath}'.");
        }
    }
}
