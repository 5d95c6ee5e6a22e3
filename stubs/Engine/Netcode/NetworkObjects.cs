// Stand-in for Unity.Netcode's NetworkManager, NetworkObject and NetworkBehaviour: one process is the host (server and local client 0).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
	public class NetworkManager : MonoBehaviour
	{
		public const ulong ServerClientId = 0;

		readonly Dictionary<ulong, NetworkClient> _connectedClients = new Dictionary<ulong, NetworkClient>();

		public static NetworkManager Singleton { get; private set; }

		public bool IsServer { get; private set; }
		public bool IsListening { get; private set; }
		public bool ShutdownInProgress { get; private set; }
		public ulong LocalClientId { get; private set; }
		public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
		public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _connectedClients;

		/// <summary>Server time: the host's clock, so it follows <see cref="Time"/>.</summary>
		public NetworkTime ServerTime => new NetworkTime(TickRate, Time.timeAsDouble);

		const uint TickRate = 30;

		void OnEnable()
		{
			if (Singleton == null) Singleton = this;
		}

		public bool StartHost()
		{
			if (IsListening) return false;
			Singleton = this;
			IsServer = IsListening = true;
			LocalClientId = ServerClientId;
			_connectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
			return true;
		}
	}

	public class NetworkClient
	{
		public ulong ClientId;
	}

	public class NetworkSpawnManager
	{
		ulong _lastId;

		public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

		// Ids start at 1: 0 is never a spawned object.
		internal ulong NextId() => ++_lastId;
	}

	public struct NetworkTime
	{
		public NetworkTime(uint tickRate, double timeSec)
		{
			TickRate = tickRate;
			Time = timeSec;
		}

		public uint TickRate { get; }
		public double Time { get; }
	}

	public sealed class NetworkObject : MonoBehaviour
	{
		// Written by reflection when a prefab is registered (PrefabPrep.AssignNetworkHash).
		[SerializeField]
		internal uint GlobalObjectIdHash;

		NetworkManager _owner;

		public ulong NetworkObjectId { get; internal set; }
		public ulong OwnerClientId { get; internal set; }
		public bool IsSpawned { get; internal set; }
		public NetworkManager NetworkManager => _owner != null ? _owner : NetworkManager.Singleton;
		public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

		/// <summary>
		/// destroyWithScene is ignored in this stub, while in Unity Netcode it decides whether the
		/// spawned object is destroyed when its scene unloads.
		/// </summary>
		public void Spawn(bool destroyWithScene = false)
		{
			var manager = NetworkManager;
			if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
			if (IsSpawned) throw new InvalidOperationException("Object is already spawned.");
			_owner = manager;
			NetworkObjectId = manager.SpawnManager.NextId();
			OwnerClientId = NetworkManager.ServerClientId;
			IsSpawned = true;
			manager.SpawnManager.SpawnedObjects.Add(NetworkObjectId, this);
			foreach (var behaviour in ChildNetworkBehaviours()) behaviour.OnNetworkSpawn();
		}

		public void Despawn(bool destroy = true)
		{
			var manager = NetworkManager;
			if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only the server can despawn NetworkObjects.");
			if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
			foreach (var behaviour in ChildNetworkBehaviours()) behaviour.OnNetworkDespawn();
			manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
			IsSpawned = false;
			if (destroy) Destroy(gameObject);
		}

		public void ChangeOwnership(ulong newOwnerClientId)
		{
			var manager = NetworkManager;
			if (manager == null || !manager.IsServer) throw new InvalidOperationException("Only the server can change ownership.");
			if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
			// Only the owner id changes in this stub and no behaviour is told of it, whereas Unity
			// Netcode calls OnLostOwnership and OnGainedOwnership on the object's behaviours.
			OwnerClientId = newOwnerClientId;
		}

		// The behaviours this object carries: those below it whose nearest NetworkObject is this one.
		internal List<NetworkBehaviour> ChildNetworkBehaviours()
		{
			var list = new List<NetworkBehaviour>();
			foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
				if (behaviour.NetworkObject == this) list.Add(behaviour);
			return list;
		}

		internal ushort GetNetworkBehaviourOrderIndex(NetworkBehaviour instance)
		{
			int index = ChildNetworkBehaviours().IndexOf(instance);
			if (index < 0) throw new ArgumentException("The behaviour is not on this NetworkObject.", nameof(instance));
			return (ushort)index;
		}

		internal NetworkBehaviour GetNetworkBehaviourAtOrderIndex(ushort index)
		{
			var list = ChildNetworkBehaviours();
			return index < list.Count ? list[index] : null;
		}
	}

	public abstract class NetworkBehaviour : MonoBehaviour
	{
		public enum __RpcExecStage
		{
			None = 0,
			Send = 1,
			Execute = 2,
		}

		// What the IL post-processor's RPC code sets around an RPC body; the game's RPC bodies read it.
		public __RpcExecStage __rpc_exec_stage;

		public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
		public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
		public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
		public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
		public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
		public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
		public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
		public ushort NetworkBehaviourId => NetworkObject.GetNetworkBehaviourOrderIndex(this);

		public virtual void OnNetworkSpawn() { }

		public virtual void OnNetworkDespawn() { }

		// The stand-in holds no network resources to release here.
		public virtual void OnDestroy() { }
	}
}
