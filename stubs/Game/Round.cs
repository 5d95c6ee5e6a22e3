// Stand-in for the game's round and session objects: RoundManager, StartOfRound, SelectableLevel, TimeOfDay, GameNetworkManager, BreakerBox, QuicksandTrigger.
using System;
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class RoundManager : NetworkBehaviour
{
	public static RoundManager Instance { get; set; }

	public SelectableLevel currentLevel;
	public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
	public float currentEnemyPower;
	public bool bakedNavMesh;
	public bool powerOffPermanently;
	public List<Light> allPoweredLights = new List<Light>();
	public EnemyVent[] allEnemyVents = new EnemyVent[0];
	public GameObject[] insideAINodes = new GameObject[0];
	/// <summary>Stand-in for the game's hourly enemy batches: seconds between two vent rolls once the ship has landed.</summary>
	public float ventRollInterval = 60f;
	/// <summary>Seconds from a vent's roll until its enemy comes out.</summary>
	public float ventSpawnDelay = 10f;

	System.Random _enemyRandom = new System.Random();
	float _nextRollAt;

	private void Awake()
	{
		Instance = this;
	}

	/// <summary>At level load: the level's vents and AI nodes, and no enemy counted yet.</summary>
	public void RefreshEnemiesList()
	{
		SpawnedEnemies.Clear();
		currentEnemyPower = 0f;
		foreach (SpawnableEnemyWithRarity enemy in currentLevel.Enemies)
			enemy.enemyType.numberSpawned = 0;
		allEnemyVents = FindObjectsOfType<EnemyVent>();
		var nodes = new List<GameObject>();
		foreach (GameObject node in FindObjectsOfType<GameObject>())
			if (node.CompareTag("AINode")) nodes.Add(node);
		insideAINodes = nodes.ToArray();
		_enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + 40);
		_nextRollAt = 0f;
	}

	/// <summary>Server, while landed: a free vent rolls an enemy every interval; a vent whose time has come lets it out.</summary>
	private void Update()
	{
		StartOfRound start = StartOfRound.Instance;
		if (!IsServer || start == null || !start.shipHasLanded || start.shipIsLeaving) return;
		float now = Time.time;
		if (now >= _nextRollAt)
		{
			_nextRollAt = now + ventRollInterval;
			var free = new List<EnemyVent>();
			foreach (EnemyVent vent in allEnemyVents)
				if (vent != null && !vent.occupied) free.Add(vent);
			if (free.Count > 0) AssignRandomEnemyToVent(free[_enemyRandom.Next(free.Count)], now + ventSpawnDelay);
		}
		foreach (EnemyVent vent in allEnemyVents)
			if (vent != null && vent.occupied && now >= vent.spawnTime) SpawnEnemyFromVent(vent);
	}

	/// <summary>The level's enemies despawn as the ship leaves, before the scene goes.</summary>
	public void UnloadSceneObjectsEarly()
	{
		if (!IsServer) return;
		foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
			if (enemy != null && enemy.IsSpawned) enemy.NetworkObject.Despawn(true);
		SpawnedEnemies.Clear();
		currentEnemyPower = 0f;
	}

	/// <summary>Picks an inside enemy by its rarity among those under their count and the level's power; false when none fits.</summary>
	public bool AssignRandomEnemyToVent(EnemyVent vent, float spawnTime)
	{
		List<SpawnableEnemyWithRarity> enemies = currentLevel.Enemies;
		int[] weights = new int[enemies.Count];
		int total = 0;
		for (int i = 0; i < enemies.Count; i++)
		{
			EnemyType type = enemies[i].enemyType;
			bool fits = type.numberSpawned < type.MaxCount && currentEnemyPower + type.PowerLevel <= currentLevel.maxEnemyPowerCount;
			weights[i] = fits ? Math.Max(0, enemies[i].rarity) : 0;
			total += weights[i];
		}
		if (total == 0) return false;
		int pick = _enemyRandom.Next(total);
		int index = 0;
		while (pick >= weights[index])
			pick -= weights[index++];
		EnemyType chosen = enemies[index].enemyType;
		chosen.numberSpawned++;
		currentEnemyPower += chosen.PowerLevel;
		vent.enemyType = chosen;
		vent.enemyTypeIndex = index;
		vent.spawnTime = spawnTime;
		vent.occupied = true;
		return true;
	}

	public void SpawnEnemyFromVent(EnemyVent vent)
	{
		SpawnEnemyGameObject(vent.floorNode.position, vent.floorNode.eulerAngles.y, vent.enemyTypeIndex);
		vent.occupied = false;
	}

	public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
	{
		EnemyType type = enemyType != null ? enemyType : currentLevel.Enemies[enemyNumber].enemyType;
		GameObject enemy = Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
		SpawnedEnemies.Add(enemy.GetComponent<EnemyAI>());
		NetworkObject networkObject = enemy.GetComponent<NetworkObject>();
		networkObject.Spawn(true);
		return new NetworkObjectReference(networkObject);
	}

	/// <summary>Every live enemy within range hears the noise; one inside the closed ship carries half as far.</summary>
	public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
	{
		if (noiseIsInsideClosedShip) noiseRange /= 2f;
		foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
			if (enemy != null && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
				enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
	}
}

public class StartOfRound : NetworkBehaviour
{
	public static StartOfRound Instance { get; set; }

	public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
	public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
	public AllItemsList allItemsList;
	public DissonanceComms voiceChatModule;
	public int randomMapSeed;
	public int collidersAndRoomMask;
	public int collidersAndRoomMaskAndDefault;
	public int playersMask;
	public bool shipHasLanded;
	public bool shipIsLeaving;
	public bool inShipPhase = true;
	public bool newGameIsLoading;
	public bool allPlayersDead;
	public bool localPlayerUsingController;

	private void Awake()
	{
		Instance = this;
	}

	private void Start()
	{
		Instance = this;
	}

	/// <summary>Stand-in host API: a controlled player for a client, standing at a point, in the next slot.</summary>
	public PlayerControllerB SpawnPlayer(ulong clientId, Vector3 position)
	{
		int slot = allPlayerScripts.Length;
		int layer = 0;
		while (layer < 31 && (playersMask & (1 << layer)) == 0) layer++;
		var body = new GameObject("Player" + slot) { layer = layer };
		body.transform.position = position;
		body.AddComponent<NetworkObject>();
		// The body's gait: its sprint state carries the "Sprinting" tag the other peers read.
		var gait = new RuntimeAnimatorController();
		gait.AddBoolState("Sprinting", false, new AnimationClip { name = "Walk" });
		gait.AddBoolState("Sprinting", true, new AnimationClip { name = "Sprint" }, "Sprinting");
		body.AddComponent<Animator>().runtimeAnimatorController = gait;
		CharacterController controller = body.AddComponent<CharacterController>();
		controller.center = Vector3.up * (0.5f * controller.height);
		var eye = new GameObject("PlayerEye");
		eye.transform.SetParent(body.transform, false);
		eye.transform.localPosition = Vector3.up * PlayerControllerB.EyeHeight;
		Camera camera = eye.AddComponent<Camera>();
		PlayerControllerB player = body.AddComponent<PlayerControllerB>();
		player.playerClientId = (ulong)slot;
		player.actualClientId = clientId;
		player.isHostPlayerObject = slot == 0;
		player.isPlayerControlled = true;
		player.isInsideFactory = true;
		player.health = 100;
		player.thisController = controller;
		player.thisPlayerBody = body.transform;
		player.playerEye = eye.transform;
		player.gameplayCamera = camera;
		player.playerBodyAnimator = body.GetComponent<Animator>();
		Array.Resize(ref allPlayerScripts, slot + 1);
		allPlayerScripts[slot] = player;
		ClientPlayerList[clientId] = slot;
		NetworkObject networkObject = body.GetComponent<NetworkObject>();
		networkObject.Spawn();
		if (clientId != NetworkManager.ServerClientId) networkObject.ChangeOwnership(clientId);
		if (clientId == NetworkManager.Singleton.LocalClientId && GameNetworkManager.Instance != null)
			GameNetworkManager.Instance.localPlayerController = player;
		return player;
	}

	/// <summary>Every controlled player comes back whole for the next round.</summary>
	public void ReviveDeadPlayers()
	{
		allPlayersDead = false;
		foreach (PlayerControllerB player in allPlayerScripts)
		{
			if (player == null || !ClientPlayerList.ContainsKey(player.actualClientId)) continue;
			player.isPlayerDead = false;
			player.isPlayerControlled = true;
			player.health = 100;
			player.inSpecialInteractAnimation = false;
			player.inAnimationWithEnemy = null;
		}
	}

	public void OnShipLandedMiscEvents()
	{
		shipHasLanded = true;
		inShipPhase = false;
	}

	public void ShipLeave()
	{
		shipHasLanded = false;
		shipIsLeaving = true;
	}

	public override void OnDestroy()
	{
		if (Instance == this) Instance = null;
		base.OnDestroy();
	}
}

public class AllItemsList : ScriptableObject
{
	public List<Item> itemsList = new List<Item>();
}

public class SelectableLevel : ScriptableObject
{
	public string PlanetName;
	/// <summary>The moon's risk grade as the terminal shows it, such as "D", "B" or "S+".</summary>
	public string riskLevel;
	public int maxEnemyPowerCount;
	public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

[Serializable]
public class SpawnableEnemyWithRarity
{
	public EnemyType enemyType;
	public int rarity;
}

public class TimeOfDay : NetworkBehaviour
{
	public static TimeOfDay Instance { get; set; }

	public bool currentDayTimeStarted;
}

public class GameNetworkManager : MonoBehaviour
{
	public static GameNetworkManager Instance { get; set; }

	public PlayerControllerB localPlayerController;

	private void Awake()
	{
		Instance = this;
	}
}

public class BreakerBox : NetworkBehaviour
{
	public bool isPowerOn;
}

public class QuicksandTrigger : MonoBehaviour
{
	public bool isWater;
}
