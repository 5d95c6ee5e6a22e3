// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): the fields the plug-in reads and the methods it calls or patches.
using System;
using UnityEngine;
using Unity.Netcode;

namespace GameNetcodeStuff
{
	public class PlayerControllerB : NetworkBehaviour
	{
		public ulong playerClientId;
		public ulong actualClientId;
		public bool isHostPlayerObject;
		public bool isPlayerControlled;
		public bool isPlayerDead;
		public int health;
		public bool isInsideFactory;
		public bool isCrouching;
		public bool isSprinting;
		public bool isClimbingLadder;
		public bool inSpecialInteractAnimation;
		public bool inVehicleAnimation;
		public EnemyAI inAnimationWithEnemy;
		public bool disableLookInput;
		public bool disableMoveInput;
		public float insanityLevel;
		public float maxInsanityLevel;
		public Camera gameplayCamera;
		public Transform playerEye;
		public Transform thisPlayerBody;
		public Transform smoothLookTurnCompass;
		public CharacterController thisController;
		public SkinnedMeshRenderer thisPlayerModel;
		public SkinnedMeshRenderer thisPlayerModelArms;
		public Animator playerBodyAnimator;
		public Light[] allHelmetLights;
		public GrabbableObject currentlyHeldObjectServer;
		public GrabbableObject pocketedFlashlight;
		public InteractTrigger hoveringOverTrigger;

		// The plug-in reads and writes these look fields by name.
		private float cameraUp;
		private float oldCameraUp;
		private float previousYRot;

		public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
		{
			throw new NotImplementedException();
		}

		public void IncreaseFearLevelOverTime(float amountMultiplier = 1f, float cap = 1f)
		{
			throw new NotImplementedException();
		}

		public void TeleportPlayer(Vector3 pos)
		{
			transform.position = pos;
		}

		public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true)
		{
			if (isPlayerDead)
			{
				return;
			}
			health = Math.Max(0, health - damageNumber);
			if (health == 0)
			{
				KillPlayer(Vector3.zero);
			}
		}

		public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
		{
			if (isPlayerDead)
			{
				return;
			}
			health = 0;
			isPlayerDead = true;
			isPlayerControlled = false;
		}

		public void PlayFootstepSound()
		{
			throw new NotImplementedException();
		}

		public void PlayHitGroundAudio(bool hitHard)
		{
			throw new NotImplementedException();
		}

		public void SetObjectAsNoLongerHeld(GrabbableObject dropObject)
		{
			throw new NotImplementedException();
		}
	}
}
