// Stand-in for the game's doors and interaction triggers: DoorLock, AnimatedObjectTrigger, InteractTrigger and its events.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class DoorLock : NetworkBehaviour
{
	public InteractTrigger doorTrigger;
	public InteractTrigger doorTriggerB;
	public DoorLock twinDoor;
	public bool isLocked;

	// Private in the game; the plug-in reaches it by name.
	private bool isDoorOpened;

	private void Awake()
	{
		throw new NotImplementedException();
	}

	public void SetDoorAsOpen(bool isOpen)
	{
		throw new NotImplementedException();
	}

	public void OpenDoorAsEnemy(bool setOpen)
	{
		throw new NotImplementedException();
	}

	[ServerRpc(RequireOwnership = false)]
	public void OpenDoorAsEnemyServerRpc()
	{
		throw new NotImplementedException();
	}

	[ServerRpc(RequireOwnership = false)]
	public void CloseDoorNonPlayerServerRpc()
	{
		throw new NotImplementedException();
	}

	public void UnlockDoor()
	{
		throw new NotImplementedException();
	}

	public void UnlockDoorSyncWithServer()
	{
		throw new NotImplementedException();
	}
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
	public Animator triggerAnimator;
	public Animator triggerAnimatorB;
	public string animationString;
	public bool isBool;
	public bool boolValue;

	public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
	{
		throw new NotImplementedException();
	}

	public void TriggerAnimationNonPlayer(bool playSecondaryAudio = false, bool overrideBool = false, bool setBoolFalse = false)
	{
		throw new NotImplementedException();
	}

	public void SetBoolOnClientOnly(bool setTo)
	{
		throw new NotImplementedException();
	}

	[ServerRpc(RequireOwnership = false)]
	public void UpdateAnimServerRpc(bool setBool)
	{
		throw new NotImplementedException();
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
}

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

[Serializable]
public class InteractEventFloat : UnityEvent<float>
{
}
