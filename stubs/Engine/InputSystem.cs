// Stand-in for Unity's Input System (UnityEngine.InputSystem): the action asset, actions and their bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
	public enum InputActionChange
	{
		ActionEnabled = 0,
		BoundControlsChanged = 8,
	}

	public struct InputBinding
	{
		public string path { get; set; }
		public string overridePath { get; set; }
		public bool isComposite { get; set; }
		public bool isPartOfComposite { get; set; }
		public string effectivePath => overridePath ?? path;
	}

	public sealed class InputAction
	{
		internal readonly List<InputBinding> _bindings = new List<InputBinding>();

		public InputAction(string name = null) { this.name = name; }

		public string name { get; }
		public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());
	}

	public sealed class InputActionAsset : ScriptableObject
	{
		internal readonly List<InputAction> _actions = new List<InputAction>();

		/// <summary>The action with this name (case-insensitive), or null.</summary>
		public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
		{
			foreach (var a in _actions)
				if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
			if (throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'.", nameof(actionNameOrId));
			return null;
		}

		/// <summary>Stand-in host API: an action bound to one control path such as "&lt;Keyboard&gt;/e".</summary>
		public InputAction AddAction(string name, string binding)
		{
			var action = new InputAction(name);
			action._bindings.Add(new InputBinding { path = binding });
			_actions.Add(action);
			return action;
		}
	}

	public static class InputActionRebindingExtensions
	{
		/// <summary>The bound control's name as shown to the player: "&lt;Keyboard&gt;/e" shows "E".</summary>
		public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
		{
			string path = action._bindings[bindingIndex].effectivePath ?? "";
			string control = path.Substring(path.LastIndexOf('/') + 1);
			return control.Length == 0 ? "" : char.ToUpperInvariant(control[0]) + control.Substring(1);
		}
	}

	public static class InputSystem
	{
		public static InputActionAsset actions { get; set; }

		/// <summary>
		/// Nothing here raises this event, whereas the Input System raises it when actions are
		/// enabled or their bound controls change.
		/// </summary>
		public static event Action<object, InputActionChange> onActionChange;
	}
}

namespace UnityEngine.InputSystem.Utilities
{
	public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
	{
		readonly TValue[] _array;

		public ReadOnlyArray(TValue[] array) { _array = array; }

		public int Count => _array?.Length ?? 0;
		public TValue this[int index] => _array[index];
		public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? new TValue[0])).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
