// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): the fields the plug-in reads and the methods it calls or patches.
using System;
using System.Collections.Generic;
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
		public bool isInHangarShipRoom;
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

		/// <summary>Stand-in: how high the camera stands above the feet, in metres.</summary>
		public const float EyeHeight = 1.6f;
		const float WalkSpeed = 4f;
		const float SprintSpeed = 6.5f;
		const float CrouchSpeed = 1.5f;
		// Seconds between two footsteps while moving.
		const float StepSeconds = 0.45f;
		const float SprintStepSeconds = 0.3f;

		readonly Queue<Vector3> _walk = new Queue<Vector3>();
		float _stepTimer;

		/// <summary>Stand-in host API: walk through these points in turn, at the speed isSprinting and isCrouching give.</summary>
		public void WalkTo(params Vector3[] points)
		{
			foreach (Vector3 point in points) _walk.Enqueue(point);
		}

		public bool IsWalking => _walk.Count > 0;

		/// <summary>The body shows the sprint; a walking player turns to its way, moves and steps on its interval.</summary>
		private void Update()
		{
			if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Sprinting", isSprinting);
			if (_walk.Count == 0 || !isPlayerControlled || isPlayerDead || inSpecialInteractAnimation || disableMoveInput)
			{
				return;
			}
			Vector3 target = _walk.Peek();
			Vector3 way = target - transform.position;
			float stride = (isCrouching ? CrouchSpeed : isSprinting ? SprintSpeed : WalkSpeed) * Time.deltaTime;
			if (way.x * way.x + way.z * way.z > 1e-6f) transform.rotation = Quaternion.LookRotation(new Vector3(way.x, 0f, way.z));
			if (way.magnitude <= stride)
			{
				transform.position = target;
				_walk.Dequeue();
			}
			else
			{
				transform.position += way.normalized * stride;
			}
			_stepTimer += Time.deltaTime;
			float interval = isSprinting ? SprintStepSeconds : StepSeconds;
			if (_stepTimer >= interval)
			{
				_stepTimer -= interval;
				PlayFootstepSound();
			}
		}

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

		/// <summary>The owner's step is a noise the enemies in range hear.</summary>
		public void PlayFootstepSound()
		{
			if (IsOwner && RoundManager.Instance != null)
				RoundManager.Instance.PlayAudibleNoise(transform.position, isSprinting ? 18f : 12f, isCrouching ? 0.25f : 0.5f);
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
