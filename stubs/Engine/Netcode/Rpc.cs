// Stand-in for Unity.Netcode's RPC attributes and parameters: RPC methods run their bodies directly (no IL post-processing).
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
	[AttributeUsage(AttributeTargets.Method)]
	public abstract class RpcAttribute : Attribute
	{
	}

	public class ServerRpcAttribute : RpcAttribute
	{
		public bool RequireOwnership = true;
	}

	public class ClientRpcAttribute : RpcAttribute
	{
	}

	public struct ServerRpcParams
	{
		public ServerRpcReceiveParams Receive;
	}

	public struct ServerRpcReceiveParams
	{
		public ulong SenderClientId;
	}

	public struct ClientRpcParams
	{
		public ClientRpcSendParams Send;
	}

	public struct ClientRpcSendParams
	{
		public IReadOnlyList<ulong> TargetClientIds;
	}
}
