// Stand-in for the game's doors and interaction triggers: DoorLock, AnimatedObjectTrigger, InteractTrigger and its events.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public class DoorLock : NetworkBehaviour
{
	public InteractTrigger doorTrigger;
	public InteractTrigger doorTriggerB;
	public DoorLock twinDoor;
	public bool isLocked;

	// Private in the game; the plug-in reaches it by name.
	private bool isDoorOpened;

	// The door's own carving obstacle: it shuts the NavMesh through the doorway while locked.
	private NavMeshObstacle navMeshObstacle;

	private void Awake()
	{
		navMeshObstacle = GetComponent<NavMeshObstacle>();
		if (navMeshObstacle != null)
		{
			navMeshObstacle.carving = true;
			navMeshObstacle.enabled = isLocked;
		}
	}

	public void SetDoorAsOpen(bool isOpen)
	{
		isDoorOpened = isOpen;
	}

	public void OpenDoorAsEnemy(bool setOpen)
	{
		isDoorOpened = setOpen;
	}

	// RPC bodies run directly: the one process holds every peer's door.
	[ServerRpc(RequireOwnership = false)]
	public void OpenDoorAsEnemyServerRpc()
	{
		OpenDoorAsEnemy(true);
	}

	[ServerRpc(RequireOwnership = false)]
	public void CloseDoorNonPlayerServerRpc()
	{
		isDoorOpened = false;
	}

	public void UnlockDoor()
	{
		isLocked = false;
		if (navMeshObstacle != null) navMeshObstacle.enabled = false;
	}

	public void UnlockDoorSyncWithServer()
	{
		if (isLocked) UnlockDoor();
	}
}

/// <summary>The animated picture of a door: its bool drives the leaf's animators.</summary>
public class AnimatedObjectTrigger : NetworkBehaviour
{
	public Animator triggerAnimator;
	public Animator triggerAnimatorB;
	public string animationString;
	public bool isBool;
	public bool boolValue;

	/// <summary>A player toggles the picture here and has the server pass it on.</summary>
	public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
	{
		if (!isBool) return;
		SetBool(!boolValue);
		UpdateAnimServerRpc(boolValue);
	}

	/// <summary>Toggles the picture, or with <paramref name="overrideBool"/> sets it open unless <paramref name="setBoolFalse"/>.</summary>
	public void TriggerAnimationNonPlayer(bool playSecondaryAudio = false, bool overrideBool = false, bool setBoolFalse = false)
	{
		if (!isBool) return;
		SetBool(overrideBool ? !setBoolFalse : !boolValue);
	}

	public void SetBoolOnClientOnly(bool setTo)
	{
		SetBool(setTo);
	}

	[ServerRpc(RequireOwnership = false)]
	public void UpdateAnimServerRpc(bool setBool)
	{
		SetBool(setBool);
	}

	private void SetBool(bool value)
	{
		boolValue = value;
		if (triggerAnimator != null) triggerAnimator.SetBool(animationString, value);
		if (triggerAnimatorB != null) triggerAnimatorB.SetBool("on", value);
	}
}

public class InteractTrigger : NetworkBehaviour
{
	public string hoverTip;
	public string disabledHoverTip;
	public Sprite hoverIcon;
	public bool interactable;
	public bool oneHandedItemAllowed;
	public bool twoHandedItemAllowed;
	public bool holdInteraction;
	public bool interactCooldown;
	public bool disableTriggerMesh;
	public InteractEventFloat holdingInteractEvent;
	public InteractEvent onInteract;
	public InteractEvent onInteractEarly;
	public InteractEvent onInteractEarlyOtherClients;
	public InteractEvent onStopInteract;
	public InteractEvent onCancelAnimation;

	/// <summary>A player pressing the trigger: only an interactable one answers.</summary>
	public void Interact(Transform playerTransform)
	{
		if (!interactable || onInteract == null) return;
		onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
	}
}

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

[Serializable]
public class InteractEventFloat : UnityEvent<float>
{
}
