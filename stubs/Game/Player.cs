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
		public float fearLevel;
		public InteractTrigger hoveringOverTrigger;

		// The plug-in reads and writes these look fields by name.
		private float cameraUp;
		private float oldCameraUp;
		private float previousYRot;

		// Seen from the gameplay camera: nearer than range, within width degrees of where it looks (or nearer
		// than proximityAwareness), and no wall between. A mask of -1 stands for the game's walls.
		public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
		{
			Transform view = gameplayCamera.transform;
			float distance = Vector3.Distance(view.position, pos);
			if (distance >= range || distance >= proximityAwareness && Vector3.Angle(view.forward, pos - view.position) >= width)
			{
				return false;
			}
			if (layerMask == -1)
			{
				layerMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
			}
			return !Physics.Linecast(view.position, pos, layerMask, QueryTriggerInteraction.Ignore);
		}

		// Called each frame something frightens the player: fear rises with the frame's time, up to cap.
		public void IncreaseFearLevelOverTime(float amountMultiplier = 1f, float cap = 1f)
		{
			if (fearLevel < cap)
			{
				fearLevel = Mathf.Min(cap, fearLevel + Time.deltaTime * amountMultiplier);
			}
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

		// The stand-in plays no footstep or landing audio; the plug-in only watches these calls.
		public void PlayFootstepSound()
		{
		}

		public void PlayHitGroundAudio(bool hitHard)
		{
		}

		// The item leaves the player's hands and lands at its targetFloorPosition (local to its parent).
		public void SetObjectAsNoLongerHeld(GrabbableObject dropObject)
		{
			if (currentlyHeldObjectServer == dropObject)
			{
				currentlyHeldObjectServer = null;
			}
			dropObject.playerHeldBy = null;
			dropObject.isPocketed = false;
			dropObject.transform.localPosition = dropObject.targetFloorPosition;
		}
	}
}
