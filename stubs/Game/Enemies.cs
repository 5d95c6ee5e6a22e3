// Stand-in for the game's enemy types: EnemyAI (its plain base behaviour, the fields the plug-in reads, the virtuals it overrides), EnemyType, vents and collision detectors.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyAI : NetworkBehaviour
{
	public EnemyType enemyType;
	public NavMeshAgent agent;
	public Animator creatureAnimator;
	public AudioSource creatureSFX;
	public AudioSource creatureVoice;
	public AudioClip dieSFX;
	public Transform eye;
	public GameObject[] allAINodes;
	public bool isEnemyDead;
	public bool isOutside;
	public int enemyHP;
	public bool removedPowerLevel;
	public int currentOwnershipOnThisClient;
	public float AIIntervalTime;
	public float updatePositionThreshold;
	public float syncMovementSpeed;
	public float openDoorSpeedMultiplier;
	public bool moveTowardsDestination;
	public bool movingTowardsTargetPlayer;
	public Vector3 destination;
	public NavMeshPath path1;
	public Vector3 serverPosition;
	public bool inSpecialAnimation;
	public PlayerControllerB inSpecialAnimationWithPlayer;
	public float stunNormalizedTimer;
	public int stunnedIndefinitely;

	// Private in the game; the plug-in reaches them by name.
	private float targetYRotation;
	private float previousYRotation;
	private Vector3 tempVelocity;
	private float updateDestinationInterval;

	// The owner sends its yaw again once it has turned this far.
	const float RotationSendDegrees = 6f;
	// The facility lies below this height; the ground above it.
	const float InsideCeiling = -80f;

	public virtual void Awake()
	{
	}

	public virtual void Start()
	{
		agent = GetComponentInChildren<NavMeshAgent>();
		path1 = new NavMeshPath();
		var nodes = new List<GameObject>();
		foreach (GameObject node in FindObjectsOfType<GameObject>())
			if (node.CompareTag("AINode")) nodes.Add(node);
		allAINodes = nodes.ToArray();
		isOutside = enemyType.isOutsideEnemy;
		serverPosition = transform.position;
		previousYRotation = targetYRotation = transform.eulerAngles.y;
		openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
	}

	/// <summary>The owner runs the AI: DoAIInterval every AIIntervalTime, position and yaw sent as they change; the stun wears off.</summary>
	public virtual void Update()
	{
		if (stunNormalizedTimer > 0f)
			stunNormalizedTimer -= Time.deltaTime / enemyType.stunTimeMultiplier;
		if (isEnemyDead || !IsOwner) return;
		if (updateDestinationInterval >= 0f)
		{
			updateDestinationInterval -= Time.deltaTime;
		}
		else
		{
			updateDestinationInterval = AIIntervalTime;
			DoAIInterval();
		}
		if (Vector3.Distance(serverPosition, transform.position) > updatePositionThreshold)
			SyncPositionToClients();
		float yaw = transform.eulerAngles.y;
		if (Mathf.Abs(Mathf.DeltaAngle(previousYRotation, yaw)) > RotationSendDegrees)
			previousYRotation = targetYRotation = yaw;
	}

	public virtual void DoAIInterval()
	{
		if (moveTowardsDestination && agent != null && NavMesh.CalculatePath(transform.position, destination, agent.areaMask, path1))
			agent.SetPath(path1);
	}

	public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
	{
	}

	public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
	{
		if (!isEnemyDead) enemyHP -= force;
	}

	/// <summary>Destroy removes the enemy; otherwise one that can die dies and stops moving.</summary>
	public virtual void KillEnemy(bool destroy = false)
	{
		if (destroy)
		{
			if (IsServer && IsSpawned) NetworkObject.Despawn(true);
			return;
		}
		if (!enemyType.canDie) return;
		isEnemyDead = true;
		if (agent != null) agent.enabled = false;
	}

	public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
	{
		if (IsOwner) KillEnemy(overrideDestroy || enemyType.destroyOnDeath);
	}

	public virtual void CancelSpecialAnimationWithPlayer()
	{
		if (inSpecialAnimationWithPlayer != null)
		{
			inSpecialAnimationWithPlayer.inSpecialInteractAnimation = false;
			inSpecialAnimationWithPlayer.inAnimationWithEnemy = null;
			inSpecialAnimationWithPlayer = null;
		}
		inSpecialAnimation = false;
	}

	/// <summary>
	/// In range, not behind a wall, and inside the view cone or within the proximity awareness. An enemy
	/// inside sees nothing above the facility's ceiling height (y -80).
	/// </summary>
	public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
	{
		Transform from = overrideEye != null ? overrideEye : eye;
		float distance = Vector3.Distance(from.position, objectPosition);
		if (!isOutside && objectPosition.y > InsideCeiling || distance >= range
			|| Physics.Linecast(from.position, objectPosition, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
			return false;
		return Vector3.Angle(from.forward, objectPosition - from.position) < width || distance < proximityAwareness;
	}

	public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkInVehicle = false)
	{
		if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead || playerScript.inAnimationWithEnemy != null
			|| cannotBeInShip && playerScript.isInHangarShipRoom || checkInVehicle && playerScript.inVehicleAnimation)
			return false;
		return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
	}

	public void SyncPositionToClients()
	{
		serverPosition = transform.position;
	}

	[ClientRpc]
	public void ChangeEnemyOwnerClientRpc(int playerVal)
	{
		currentOwnershipOnThisClient = playerVal;
	}

	public override void OnNetworkDespawn()
	{
		if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
		base.OnNetworkDespawn();
	}
}

public class EnemyType : ScriptableObject
{
	public string enemyName;
	public GameObject enemyPrefab;
	public float PowerLevel;
	public float DiversityPowerLevel;
	public int MaxCount;
	public int numberSpawned;
	public int spawnInGroupsOf;
	public float timeToPlayAudio;
	public float pushPlayerForce;
	public float pushPlayerDistance;
	public bool canDie;
	public bool canBeStunned;
	public bool canBeDestroyed;
	public float stunTimeMultiplier;
	public float stunGameDifficultyMultiplier;
	public bool destroyOnDeath;
	public float doorSpeedMultiplier;
	public bool isOutsideEnemy;
	public bool isDaytimeEnemy;
	public float normalizedTimeInDayToLeave;
	public AnimationCurve probabilityCurve;
	public AnimationCurve numberSpawnedFalloff;
	public bool useNumberSpawnedFalloff;
	public EnemySize EnemySize;
	public bool disableAnimatorWhenFar;
	public NavSizeLimit SizeLimit;
	public AudioClip hitBodySFX;
	public AudioClip stunSFX;
}

public enum EnemySize
{
	Medium,
}

public enum NavSizeLimit
{
	NoLimit,
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
	public EnemyAI mainScript;

	// The game's HitEnemyOnLocalClient reaches HitEnemy on every peer; here the one process is all of them.
	public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
	{
		mainScript.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
		return true;
	}
}

public class EnemyVent : MonoBehaviour
{
	public EnemyType enemyType;
	public int enemyTypeIndex;
	public bool occupied;
	public float spawnTime;
	/// <summary>Where an enemy stands as it comes out.</summary>
	public Transform floorNode;
}

public interface IHittable
{
	bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}
