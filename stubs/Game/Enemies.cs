// Stand-in for the game's enemy types: EnemyAI (fields the plug-in reads, the virtuals it overrides), EnemyType, vents and collision detectors.
using System;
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

	public virtual void Awake()
	{
		throw new NotImplementedException();
	}

	public virtual void Start()
	{
		throw new NotImplementedException();
	}

	public virtual void Update()
	{
		throw new NotImplementedException();
	}

	public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
	{
		throw new NotImplementedException();
	}

	public virtual void KillEnemy(bool destroy = false)
	{
		throw new NotImplementedException();
	}

	public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
	{
		throw new NotImplementedException();
	}

	public virtual void CancelSpecialAnimationWithPlayer()
	{
		throw new NotImplementedException();
	}

	public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
	{
		throw new NotImplementedException();
	}

	public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkInVehicle = false)
	{
		throw new NotImplementedException();
	}

	public void SyncPositionToClients()
	{
		throw new NotImplementedException();
	}

	[ClientRpc]
	public void ChangeEnemyOwnerClientRpc(int playerVal)
	{
		throw new NotImplementedException();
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

public class EnemyAICollisionDetect : MonoBehaviour
{
	public EnemyAI mainScript;
}

public class EnemyVent : MonoBehaviour
{
	public EnemyType enemyType;
}

public interface IHittable
{
	bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}
