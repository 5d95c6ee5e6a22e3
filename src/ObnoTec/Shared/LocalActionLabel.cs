/*
 * Builds each action's label from its bindings through ActionBindingLabel.Pick and keeps it in
 * Labels under the action name. The whole cache is cleared in two cases: when the input system
 * reports changed bound controls, and when the local player's controller flag differs from the one
 * seen on the previous call. The change handler is attached lazily, on the first lookup.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace ObnoTec.Shared
{
    // Display label for a local input action, cached until the bindings change
    // or the local player switches between keyboard and controller.
    internal static class LocalActionLabel
    {
        static bool s_subscribed;
        static bool s_controller;

        internal static string Of(string actionName)
        {
            // The handler is added once and never removed; s_subscribed keeps repeat calls from
            // adding it twice.
            if (!s_subscribed)
            {
                InputSystem.onActionChange += OnActionChange;
                s_subscribed = true;
            }
            // With no StartOfRound instance the player counts as not using a controller.
            var controller = StartOfRound.Instance != null && StartOfRound.Instance.localPlayerUsingController;
            if (controller != s_controller)
            {
                s_controller = controller;
                Labels.Clear();
            }
            // Whatever Build returns is cached, including the result for an action name that was
            // not found, until the next clear.
            if (!Labels.TryGetValue(actionName, out var label))
            {
                label = Build(actionName, controller);
                Labels[actionName] = label;
            }
            return label;
        }

        static void OnActionChange(object changed, InputActionChange change)
        {
            if (change == InputActionChange.BoundControlsChanged)
            {
                Labels.Clear();
            }
        }

        static string Build(string actionName, bool controller)
        {
            // Scratch is shared between calls and cleared on every build, so Pick must not keep a
            // reference to it.
            Scratch.Clear();
            var asset = InputSystem.actions;
            var action = asset != null ? asset.FindAction(actionName) : null;
            if (action != null)
            {
                var bindings = action.bindings;
                for (var i = 0; i < bindings.Count; i++)
                {
                    var binding = bindings[i];
                    // The composite flag is set both on a composite binding and on each of its
                    // parts. The display string is fetched by the same index i.
                    Scratch.Add(new ActionBindingLabel.Binding(
                        binding.effectivePath,
                        action.GetBindingDisplayString(i),
                        binding.isComposite || binding.isPartOfComposite));
                }
            }
            return ActionBindingLabel.Pick(Scratch, controller);
        }

        static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        static readonly List<ActionBindingLabel.Binding> Scratch = new List<ActionBindingLabel.Binding>();
    }
}
