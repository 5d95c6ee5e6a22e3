// Stand-in for the game's items and scan nodes: GrabbableObject, Item and the item kinds the plug-in listens to, ScanNodeProperties.
using System;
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

	public virtual void ItemActivate(bool used, bool buttonDown = true)
	{
		throw new NotImplementedException();
	}
}

public class Item : ScriptableObject
{
	public GameObject spawnPrefab;
	public AudioClip dropSFX;
}

public class FlashlightItem : GrabbableObject
{
	public override void ItemActivate(bool used, bool buttonDown = true)
	{
		throw new NotImplementedException();
	}
}

public class ShotgunItem : GrabbableObject
{
	public void ShootGun()
	{
		throw new NotImplementedException();
	}
}

public class Shovel : GrabbableObject
{
	[ServerRpc]
	public void HitShovelServerRpc()
	{
		throw new NotImplementedException();
	}
}

public class LungProp : GrabbableObject
{
	public GameObject sparkParticle;
}

public class Landmine : NetworkBehaviour
{
	public static void SpawnExplosion(Vector3 explosionPosition, float damageRange)
	{
		throw new NotImplementedException();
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
