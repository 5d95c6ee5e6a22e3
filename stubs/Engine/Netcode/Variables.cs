// Stand-in for Unity.Netcode's synced state: NetworkVariable, NetworkList and the object references; values are kept locally and changes raise their events.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
	public enum NetworkVariableReadPermission
	{
		Everyone,
	}

	public enum NetworkVariableWritePermission
	{
		Server,
	}

	public class NetworkVariable<T>
	{
		public delegate void OnValueChangedDelegate(T previousValue, T newValue);

		public OnValueChangedDelegate OnValueChanged;

		public readonly NetworkVariableReadPermission ReadPerm;
		public readonly NetworkVariableWritePermission WritePerm;

		T _value;

		public NetworkVariable(T value = default,
			NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
			NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
		{
			_value = value;
			ReadPerm = readPerm;
			WritePerm = writePerm;
		}

		public virtual T Value
		{
			get => _value;
			// No write permission is checked in this stub, so any caller can set the value, while
			// in Unity Netcode a client without write permission cannot.
			set
			{
				if (EqualityComparer<T>.Default.Equals(_value, value)) return;
				T previous = _value;
				_value = value;
				OnValueChanged?.Invoke(previous, value);
			}
		}
	}

	public struct NetworkListEvent<T>
	{
		public enum EventType : byte
		{
			Add,
			Insert,
			Remove,
			RemoveAt,
			Value,
			Clear,
			Full,
		}

		public EventType Type;
		public T Value;
		public T PreviousValue;
		public int Index;
	}

	public class NetworkList<T> where T : unmanaged, IEquatable<T>
	{
		public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

		public event OnListChangedDelegate OnListChanged;

		readonly List<T> _list = new List<T>();

		public int Count => _list.Count;

		public T this[int index]
		{
			get => _list[index];
			set
			{
				T previous = _list[index];
				_list[index] = value;
				OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Value, Index = index, Value = value, PreviousValue = previous });
			}
		}

		public void Add(T item)
		{
			_list.Add(item);
			OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.Add, Index = _list.Count - 1, Value = item });
		}

		public void RemoveAt(int index)
		{
			T removed = _list[index];
			_list.RemoveAt(index);
			OnListChanged?.Invoke(new NetworkListEvent<T> { Type = NetworkListEvent<T>.EventType.RemoveAt, Index = index, Value = removed });
		}
	}

	/// <summary>Marks a plain struct that is sent as its raw bytes.</summary>
	public interface INetworkSerializeByMemcpy
	{
	}

	/// <summary>
	/// Unlike Unity Netcode's struct, this one does not implement INetworkSerializable; it only
	/// holds the id for lookups in the local spawn table.
	/// </summary>
	public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
	{
		// What a reference to no object holds.
		const ulong NullId = ulong.MaxValue;

		ulong _networkObjectId;

		public NetworkObjectReference(NetworkObject networkObject)
		{
			if (networkObject == null)
			{
				_networkObjectId = NullId;
				return;
			}
			if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
			_networkObjectId = networkObject.NetworkObjectId;
		}

		public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
		{
			networkObject = Resolve(this, networkManager);
			return networkObject != null;
		}

		static NetworkObject Resolve(NetworkObjectReference reference, NetworkManager networkManager)
		{
			networkManager = networkManager != null ? networkManager : NetworkManager.Singleton;
			if (networkManager == null || reference._networkObjectId == NullId) return null;
			return networkManager.SpawnManager.SpawnedObjects.TryGetValue(reference._networkObjectId, out var found) ? found : null;
		}

		public bool Equals(NetworkObjectReference other) => _networkObjectId == other._networkObjectId;
		public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
		public override int GetHashCode() => _networkObjectId.GetHashCode();

		public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
	}

	public struct NetworkBehaviourReference : IEquatable<NetworkBehaviourReference>
	{
		NetworkObjectReference _networkObjectReference;
		ushort _networkBehaviourId;

		public NetworkBehaviourReference(NetworkBehaviour networkBehaviour)
		{
			if (networkBehaviour == null) throw new ArgumentNullException(nameof(networkBehaviour));
			if (networkBehaviour.NetworkObject == null) throw new ArgumentException("The behaviour has no NetworkObject.", nameof(networkBehaviour));
			_networkObjectReference = networkBehaviour.NetworkObject;
			_networkBehaviourId = networkBehaviour.NetworkBehaviourId;
		}

		public bool TryGet(out NetworkBehaviour networkBehaviour, NetworkManager networkManager = null)
		{
			networkBehaviour = _networkObjectReference.TryGet(out var networkObject, networkManager)
				? networkObject.GetNetworkBehaviourAtOrderIndex(_networkBehaviourId)
				: null;
			return networkBehaviour != null;
		}

		public bool TryGet<T>(out T networkBehaviour, NetworkManager networkManager = null) where T : NetworkBehaviour
		{
			TryGet(out NetworkBehaviour found, networkManager);
			networkBehaviour = found as T;
			return networkBehaviour != null;
		}

		public bool Equals(NetworkBehaviourReference other) =>
			_networkObjectReference.Equals(other._networkObjectReference) && _networkBehaviourId == other._networkBehaviourId;
		public override bool Equals(object obj) => obj is NetworkBehaviourReference other && Equals(other);
		public override int GetHashCode() => (_networkObjectReference.GetHashCode() * 397) ^ _networkBehaviourId;

		public static implicit operator NetworkBehaviourReference(NetworkBehaviour networkBehaviour) => new NetworkBehaviourReference(networkBehaviour);
	}
}
