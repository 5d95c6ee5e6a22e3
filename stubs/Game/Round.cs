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

	private void Update()
	{
		throw new NotImplementedException();
	}

	public void RefreshEnemiesList()
	{
		throw new NotImplementedException();
	}

	public void UnloadSceneObjectsEarly()
	{
		throw new NotImplementedException();
	}

	public bool AssignRandomEnemyToVent(EnemyVent vent, float spawnTime)
	{
		throw new NotImplementedException();
	}

	public void SpawnEnemyFromVent(EnemyVent vent)
	{
		throw new NotImplementedException();
	}

	public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
	{
		throw new NotImplementedException();
	}

	public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
	{
		throw new NotImplementedException();
	}
}

public class StartOfRound : NetworkBehaviour
{
	public static StartOfRound Instance { get; set; }

	public PlayerControllerB[] allPlayerScripts;
	public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
	public AllItemsList allItemsList;
	public DissonanceComms voiceChatModule;
	public int randomMapSeed;
	public int collidersAndRoomMask;
	public int collidersAndRoomMaskAndDefault;
	public int playersMask;
	public bool shipHasLanded;
	public bool shipIsLeaving;
	public bool inShipPhase;
	public bool newGameIsLoading;
	public bool allPlayersDead;
	public bool localPlayerUsingController;

	private void Start()
	{
		throw new NotImplementedException();
	}

	public void ReviveDeadPlayers()
	{
		throw new NotImplementedException();
	}

	public void OnShipLandedMiscEvents()
	{
		throw new NotImplementedException();
	}

	public void ShipLeave()
	{
		throw new NotImplementedException();
	}

	public override void OnDestroy()
	{
		throw new NotImplementedException();
	}
}

public class AllItemsList : ScriptableObject
{
	public List<Item> itemsList = new List<Item>();
}

public class SelectableLevel : ScriptableObject
{
	public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

[Serializable]
public class SpawnableEnemyWithRarity
{
	public EnemyType enemyType;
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
}

public class BreakerBox : NetworkBehaviour
{
	public bool isPowerOn;
}

public class QuicksandTrigger : MonoBehaviour
{
	public bool isWater;
}
