// Stand-in for UnityEngine.Events: UnityAction and UnityEvent with runtime listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction<T0>(T0 arg0);

	public class UnityEvent<T0>
	{
		readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

		public void Invoke(T0 arg0)
		{
			foreach (var call in _listeners.ToArray()) call(arg0);
		}
	}
}
