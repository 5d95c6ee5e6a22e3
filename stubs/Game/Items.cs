// Stand-in for the game's items and scan nodes: GrabbableObject, Item and the item kinds the plug-in listens to, ScanNodeProperties.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
	public Item itemProperties;
	public PlayerControllerB playerHeldBy;
	public Vector3 targetFloorPosition;
	public bool isPocketed;
	public bool isBeingUsed;
	public bool isHeldByEnemy;

	// The plain item does nothing on use; the kinds that act override this.
	public virtual void ItemActivate(bool used, bool buttonDown = true)
	{
	}
}

public class Item : ScriptableObject
{
	public GameObject spawnPrefab;
	public AudioClip dropSFX;
}

public class FlashlightItem : GrabbableObject
{
	public Light flashlightBulb;

	// Use switches the torch: used is its new state.
	public override void ItemActivate(bool used, bool buttonDown = true)
	{
		isBeingUsed = used;
		flashlightBulb.enabled = used;
	}
}

public class ShotgunItem : GrabbableObject
{
	public int shellsLoaded;

	const float Range = 15f;

	// A shot spends a loaded shell and hits what is along the holder's view (the gun's own forward when no
	// player aims it) up to the first solid thing; closer hits strike harder.
	public void ShootGun()
	{
		if (shellsLoaded > 0) shellsLoaded--;
		Transform from = playerHeldBy != null && playerHeldBy.gameplayCamera != null ? playerHeldBy.gameplayCamera.transform : transform;
		var hits = new RaycastHit[16];
		int count = Physics.RaycastNonAlloc(from.position, from.forward, hits, Range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
		System.Array.Sort(hits, 0, count, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
		for (int i = 0; i < count; i++)
		{
			Collider c = hits[i].collider;
			if (playerHeldBy != null && c.GetComponentInParent<PlayerControllerB>() == playerHeldBy) continue;
			if (c.TryGetComponent(out IHittable hittable)) hittable.Hit(hits[i].distance < 4f ? 5 : hits[i].distance < 10f ? 3 : 1, from.forward, playerHeldBy, true);
			else if (!c.isTrigger) break;
		}
	}
}

public class Shovel : GrabbableObject
{
	// The game's RPC pattern: a call outside the execute stage is sent to the server, which runs
	// the body at the execute stage. The stand-in's server is this process, so the send arrives at once.
	[ServerRpc]
	public void HitShovelServerRpc()
	{
		var manager = NetworkManager;
		if (manager == null || !manager.IsListening) return;
		if (__rpc_exec_stage != __RpcExecStage.Execute)
		{
			__rpc_exec_stage = __RpcExecStage.Execute;
			HitShovelServerRpc();
			__rpc_exec_stage = __RpcExecStage.None;
			return;
		}
		// Executed: the server would pass the hit on to the clients' hit sound, which the stand-in does not model.
	}
}

public class LungProp : GrabbableObject
{
	public GameObject sparkParticle;
}

public class Landmine : NetworkBehaviour
{
	// The stand-in draws no blast: effects, damage and force are not modelled.
	public static void SpawnExplosion(Vector3 explosionPosition, float damageRange)
	{
	}
}

public class ScanNodeProperties : MonoBehaviour
{
	public string headerText;
	public string subText;
	public int nodeType;
	public int minRange;
	public int maxRange;
	public bool requiresLineOfSight;
	public int creatureScanID;
}
