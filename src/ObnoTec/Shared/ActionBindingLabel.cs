using System;
using System.Collections.Generic;

namespace ObnoTec.Shared;

/// Display strings for an input action's bindings, picked per active device class.
/// Pure string work: the first non-composite binding with a display string whose effective
/// path names a control of the requested device class is used.
internal static class ActionBindingLabel
{
    /// <summary>
    /// Returned when nothing matches, including for an empty list.
    /// </summary>
    internal const string Unbound = "unbound";

    internal static string Pick(IReadOnlyList<Binding> bindings, bool controller)
    {
        // Order matters: the first matching binding wins.
        for (int i = 0; i < bindings.Count; i++)
        {
            Binding binding = bindings[i];
            if (!binding.IsComposite
                && !string.IsNullOrEmpty(binding.DisplayString)
                && UsesDevice(binding.EffectivePath, controller))
            {
                return binding.DisplayString;
            }
        }

        return Unbound;
    }

    // Gamepad layouts carry names like <XInputController>/buttonSouth, so "Controller" also
    // counts as a gamepad device.
    private static bool UsesDevice(string effectivePath, bool controller)
    {
        if (string.IsNullOrEmpty(effectivePath) || effectivePath[0] != '<')
        {
            return false;
        }

        int close = effectivePath.IndexOf('>');
        // Rejects a missing '>' (-1) and an empty name like "<>". For "<Keyboard>/space", close is
        // 9 and the device is "Keyboard".
        if (close < 2)
        {
            return false;
        }

        string device = effectivePath.Substring(1, close - 1);
        if (controller)
        {
            // A case-insensitive substring match, so any layout name containing Gamepad or
            // Controller counts.
            return device.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0
                   || device.IndexOf("Controller", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Keyboard and mouse must match the device name exactly.
        return string.Equals(device, "Keyboard", StringComparison.OrdinalIgnoreCase)
               || string.Equals(device, "Mouse", StringComparison.OrdinalIgnoreCase);
    }

    internal readonly struct Binding
    {
        internal Binding(string effectivePath, string displayString, bool isComposite)
        {
            EffectivePath = effectivePath;
            DisplayString = displayString;
            IsComposite = isComposite;
        }

        internal string EffectivePath { get; }

        internal string DisplayString { get; }

        internal bool IsComposite { get; }
    }
}
