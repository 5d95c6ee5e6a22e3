using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ObnoTec.Shared;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex.World;

/// <summary>
/// The magnetic weld the Type05 seals a door with.
///
/// A weld of a pair of doors lays one seal across both leaves, with a joint
/// instead of a strip. Every press is asked of the host through the weld's owner.
///
/// The seal is placed by measuring the leaf colliders in the door object's own
/// space rather than by trusting a prefab.
/// </summary>
internal sealed class Type05WeldHold : MonoBehaviour
{
    private static readonly Vector3 SeamScale = new(2.24f, 1.4f, 4.2f);
    private static readonly Vector3 JointScale = new(1f, 1f, 2.5f);
    /// <summary>
    /// One shared scratch buffer for every hold. Each FillCorners call overwrites all eight
    /// entries, so a caller must read them before the next fill.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[8];
    private static readonly int[] Faces = { -1, 1 };
    private static readonly AccessTools.FieldRef<DoorLock, bool> DoorOpenedRef =
        AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");

    private const string PromptOwner = "type05-weld";
    private const string PromptTypeName = "ZENRIRIXCompany.Experience.UITheme.HudCriticalPrompt, ZENRIRIXCore";
    private const string WeldObjectName = "Type05Weld";
    private const string InteractTag = "InteractTrigger";
    private const int InteractableLayer = 9;
    private const string InteractAction = "Interact";
    private const int MapRadarLayer = 14;
    private const float BlockerMargin = 0.02f; // A nudge past the leaf box, so the closed-door collider always overlaps it.
    private const float TriggerMargin = 0.05f;
    private const float PairedLeafSpread = 0.4f;

    /// <summary>
    /// At most one weld shows the HUD prompt at a time, across all holds.
    /// </summary>
    private static Type05WeldHold _prompted;
    private static bool _promptResolved;
    private static MethodInfo _promptBegin;
    private static MethodInfo _promptEnd;
    /// <summary>
    /// Holds whose Guarded is true; _listed mirrors membership. An empty list lets the static
    /// checks return early.
    /// </summary>
    private static readonly List<Type05WeldHold> Guarding = new();
    /// <summary>
    /// Reused argument array for every prompt Invoke.
    /// </summary>
    private static readonly object[] PromptArgs = { PromptOwner };

    /// <summary>The door this hold welds.</summary>
    internal DoorLock Door { get; private set; }

    private Animator _animator;
    private Collider[] _leaf;

    /// <summary>The animated picture that opens and closes the door, or null.</summary>
    internal AnimatedObjectTrigger Picture { get; private set; }

    /// <summary>The door's own transform: the weld's parent and the measurement reference.</summary>
    internal Transform Frame { get; private set; }

    /// <summary>The leaf colliders' bounds measured once in door space, at rest.</summary>
    internal Bounds LeafBox { get; private set; }

    /// <summary>False when the leaf could not be measured; then no weld art is built.</summary>
    internal bool HasLeafBox { get; private set; }

    /// <summary>
    /// Door-local axis the leaf panel is thin along: the swing direction, so a
    /// seam spans it and clasps the leaf edge. 0 or 2.
    /// </summary>
    internal int ThicknessAxis { get; private set; }

    /// <summary>How far the pressable trigger volumes stand off the closed leaf along its thickness.</summary>
    internal float TriggerReach { get; private set; }

    /// <summary>The door's hinge, in door-local space, measured once at rest.</summary>
    internal Vector3 Hinge { get; private set; }

    /// <summary>True when the leaf colliders are spread wide enough to be two separate leaves.</summary>
    internal bool PairedLeaves { get; private set; }

    /// <summary>The weld state last applied locally: host-replayed state.</summary>
    internal Type05DoorStatus AppliedStatus { get; private set; }

    /// <summary>The weld id last applied locally: host-replayed state.</summary>
    internal int AppliedWeldId { get; private set; }

    /// <summary>The weld integrity last applied locally.</summary>
    internal int AppliedIntegrity { get; private set; }

    /// <summary>Pass stamp that tells a held door the host dropped it from its set.</summary>
    internal int ReconcilePass { get; set; }

    /// <summary>The other of a pair of doors the host welded onto the same seal, or null for a lone strip.</summary>
    private Type05WeldHold _twin;

    /// <summary>True while any host Type05 watches this door and so grounds it.</summary>
    internal bool Guarded => _weldOwner != null || SealGuarded;

    /// <summary>True while at least one sealer holds this door.</summary>
    internal bool SealGuarded => _sealOwners is { Count: > 0 };

    /// <summary>True when the door must stay closed while it is guarded.</summary>
    private bool RefusingOpen => Guarded && (Picture == null || !Picture.boolValue);

    private GameObject _weld;
    private BoxCollider _blocker;
    private InteractTrigger _trigger;
    private string _tipKey;
    private int _tipLeft;
    private int _seams;

    /// <summary>True while this door's weld art is on the hull.</summary>
    internal bool WeldShown => _weld != null;

    /// <summary>Seams built for the weld.</summary>
    internal int SeamCount => _seams;

    /// <summary>The Type05 whose weld holds this door, or null.</summary>
    private Type05AI _weldOwner;
    private List<Type05AI> _sealOwners;
    private bool _listed;

    /// <summary>True while the door's animator is enabled and any of its leaf colliders is active.</summary>
    internal bool LeafPresent
    {
        get
        {
            if (_animator == null || !_animator.enabled || _leaf == null) return false;
            foreach (var part in _leaf)
            {
                if (part != null && part.enabled && part.gameObject.activeInHierarchy)
                    return true;
            }
            return false;
        }
    }

    /// <summary>True while the leaf is in the middle of its swing.</summary>
    internal bool LeafMoving =>
        _animator != null && _animator.isActiveAndEnabled && _animator.runtimeAnimatorController != null
        && (_animator.IsInTransition(0) || _animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f);

    /// <summary>True when the door already stands open.</summary>
    internal bool DoorOpened => Door != null && DoorOpenedRef(Door);

    /// <summary>Attaches a hold to a door that has none yet.</summary>
    internal static void Attach(DoorLock door)
    {
        if (door != null && !door.TryGetComponent(out Type05WeldHold _))
            Add(door);
    }

    /// <summary>The hold on <paramref name="door"/>, adding one when the door has never been seen.</summary>
    internal static Type05WeldHold Of(DoorLock door)
    {
        if (door == null) return null;
        return door.TryGetComponent(out Type05WeldHold hold) ? hold : Add(door);
    }

    private static Type05WeldHold Add(DoorLock door)
    {
        var hold = door.gameObject.AddComponent<Type05WeldHold>();
        // Stays disabled, so Update does not run until ApplyWeld turns it on.
        hold.enabled = false;
        hold.Measure(door);
        return hold;
    }

    /// <summary>True when a host Type05 holds this door welded shut against anything that walks into it.</summary>
    internal static bool Holds(DoorLock door) =>
        Guarding.Count != 0 && door != null && door.TryGetComponent(out Type05WeldHold hold) && hold.Guarded;

    /// <summary>True when this door must stay shut while a Type05 still refuses it.</summary>
    internal static bool RefusesOpen(DoorLock door) =>
        Guarding.Count != 0 && door != null && door.TryGetComponent(out Type05WeldHold hold) && hold.RefusingOpen;

    /// <summary>True when this door's picture must stay shut while a Type05 still refuses it.</summary>
    internal static bool RefusesOpen(AnimatedObjectTrigger picture) =>
        Guarding.Count != 0 && picture != null && picture.TryGetComponent(out Type05WeldHold hold) && hold.RefusingOpen;

    /// <summary>Re-sends a weld door's opener after an open that a refusal rolled back.</summary>
    internal static void ResyncRefusedOpen(AnimatedObjectTrigger picture)
    {
        if (!picture.TryGetComponent(out Type05WeldHold hold)) return;
        // The weld owner is preferred, then the first sealer. With neither, nothing is sent.
        var owner = hold._weldOwner != null ? hold._weldOwner : hold.SealGuarded ? hold._sealOwners[0] : null;
        if (owner != null)
            owner.HostSendDoorPicture(hold.Door, picture.boolValue);
    }

    /// <summary>Drops every guarded hold at once: its weld, its weld owner and its sealers.</summary>
    internal static void ReleaseEvery(string reason)
    {
        var holds = 0;
        var seams = 0;
        // Counted before EndPrompt clears _prompted.
        var prompts = _prompted != null ? 1 : 0;
        EndPrompt(reason);
        // Pops from the end and clears _listed and the sealers before ReleaseWeld, so that
        // SetWeldOwner(null) finds the hold already unlisted and does not touch Guarding again for
        // this hold. A twin released here can still remove itself from Guarding; the loop reads
        // Count afresh each pass, so that is fine.
        while (Guarding.Count > 0)
        {
            var hold = Guarding[Guarding.Count - 1];
            Guarding.RemoveAt(Guarding.Count - 1);
            if (hold == null) continue;
            hold._listed = false;
            hold._sealOwners?.Clear();
            if (hold.AppliedStatus == Type05DoorStatus.Welded)
            {
                seams += hold._seams;
                hold.ReleaseWeld(reason);
            }
            hold._weldOwner = null;
            holds++;
        }
        if (holds > 0 || prompts > 0)
            Plugin.Log.LogInfo($"[Type05] door-reset reason={reason} holds={holds} seams={seams} prompts={prompts}");
    }

    /// <summary>Adds a sealer that holds this door.</summary>
    internal void SetSealOwner(Type05AI ai)
    {
        // Created on first use; a sealer already present is not added again.
        _sealOwners ??= new List<Type05AI>(2);
        if (!_sealOwners.Contains(ai))
            _sealOwners.Add(ai);
        UpdateGuarding();
    }

    /// <summary>Removes a sealer from this door.</summary>
    internal void ClearSealOwner(Type05AI ai)
    {
        if (_sealOwners != null && _sealOwners.Remove(ai))
            UpdateGuarding();
    }

    /// <summary>
    /// Closes a guarded door, its picture and the door both, by the same
    /// networked path its own openers use, so <c>isDoorOpened</c> moves too.
    /// </summary>
    internal void CloseNetworked()
    {
        if (Door == null || !Door.IsSpawned) return;
        // Only bool pictures are animated. The RPC runs when either the picture or isDoorOpened
        // says open.
        var open = Picture != null && Picture.isBool && Picture.boolValue;
        if (open) Picture.TriggerAnimationNonPlayer(false, false, false);
        if (open || DoorOpened) Door.CloseDoorNonPlayerServerRpc();
    }

    /// <summary>Opens a door, same networked path as CloseNetworked.</summary>
    internal void OpenNetworked()
    {
        if (Door == null || !Door.IsSpawned) return;
        var closed = Picture != null && Picture.isBool && !Picture.boolValue;
        if (closed) Picture.TriggerAnimationNonPlayer(false, true, false);
        if (closed || !DoorOpened) Door.OpenDoorAsEnemyServerRpc();
    }

    /// <summary>Unlocks the host door if it is still locked, same networked unlock its own opener uses.</summary>
    internal void UnlockNetworked()
    {
        if (Door != null && Door.IsSpawned && Door.isLocked)
            Door.UnlockDoorSyncWithServer();
    }

    /// <summary>Open and unlocked on this machine, the state a cut weld leaves.</summary>
    internal void ApplyCutLocal()
    {
        if (Door == null) return;
        if (Door.isLocked) Door.UnlockDoor();
        ShowPicture(true);
    }

    /// <summary>Sets the door's picture booleans and animator parameters locally, and the door's open state with them.</summary>
    internal void ShowPicture(bool open)
    {
        // No-op while the leaf is absent or its animator is disabled.
        if (Door == null || !LeafPresent) return;
        var changed = Picture != null && Picture.isBool && Picture.boolValue != open;
        if (changed)
        {
            Picture.boolValue = open;
            if (Picture.triggerAnimator != null)
                Picture.triggerAnimator.SetBool(Picture.animationString, open);
            if (Picture.triggerAnimatorB != null)
                Picture.triggerAnimatorB.SetBool("on", open);
        }
        // Corrects isDoorOpened even when the picture already matched.
        if (changed || DoorOpened != open)
            Door.SetDoorAsOpen(open);
    }

    /// <summary>
    /// Puts the weld art on a door just welded: strip or joint, blocker, press
    /// trigger and hover tip. A twin shares the weld owner.
    /// </summary>
    internal void ApplyWeld(Type05AI owner, Type05WeldHold twin, int weldId, int integrity, Vector3 seamLocal)
    {
        _twin = twin;
        AppliedStatus = Type05DoorStatus.Welded;
        AppliedWeldId = weldId;
        AppliedIntegrity = integrity;
        // The twin gets the same owner so both doors are guarded; the art is built on this door
        // only, spanning both leaves.
        SetWeldOwner(owner);
        if (twin != null)
            twin.SetWeldOwner(owner);
        // An unmeasured door is still guarded and enabled, but has no trigger, so Update has
        // nothing to show.
        if (HasLeafBox && Frame != null)
            BuildWeld(seamLocal);
        UpdateHoverTip();
        enabled = true;
    }

    internal void SetIntegrity(int integrity)
    {
        AppliedIntegrity = integrity;
        UpdateHoverTip();
    }

    internal void ReleaseWeld(string reason)
    {
        // Calling this again after a release does nothing.
        if (AppliedStatus != Type05DoorStatus.Welded) return;
        if (_prompted == this) EndPrompt(reason);
        if (_weld != null)
        {
            // Hide now: Destroy only takes effect at the end of the frame.
            _weld.SetActive(false);
            UnityEngine.Object.Destroy(_weld);
        }
        // Captured before the owner is cleared. The twin is let go only while the same owner still
        // holds it, so a weld that has since taken the twin is left alone.
        var owner = _weldOwner;
        _weld = null;
        _blocker = null;
        _trigger = null;
        _seams = 0;
        AppliedStatus = Type05DoorStatus.None;
        AppliedWeldId = 0;
        AppliedIntegrity = 0;
        SetWeldOwner(null);
        if (_twin != null && _twin._weldOwner == owner)
            _twin.SetWeldOwner(null);
        _twin = null;
        enabled = false;
    }

    private void Update()
    {
        UpdateHoverTip();
        var game = GameNetworkManager.Instance;
        var player = game != null ? game.localPlayerController : null;
        var alive = player != null && player.isPlayerControlled && !player.isPlayerDead;
        var reachable = alive && InReach(player);
        // Written only when the value changes.
        if (_trigger != null && _trigger.interactable != reachable)
            _trigger.interactable = reachable;
        if (reachable && _trigger != null && player.hoveringOverTrigger == _trigger)
        {
            if (_prompted != this)
                BeginPrompt(this);
        }
        else if (_prompted == this)
            EndPrompt(!alive ? "death" : !reachable ? "range" : "look-away");
    }

    /// <summary>True when the player's camera is close enough to the weld's blocker.</summary>
    private bool InReach(GameNetcodeStuff.PlayerControllerB player)
    {
        if (_blocker == null || player.gameplayCamera == null) return false;
        var eye = player.gameplayCamera.transform.position;
        var nearest = _blocker.ClosestPoint(eye);
        // Compared as a squared distance to avoid a square root each frame. The reach itself is
        // about 2.16 units from the camera to the nearest point of the blocker.
        return (nearest - eye).sqrMagnitude <= 4.6612806f;
    }

    private void OnDestroy()
    {
        if (_prompted == this) EndPrompt("destroy");
        // Keeps the static list from holding a destroyed hold.
        Guarding.Remove(this);
    }

    /// <summary>
    /// The press handler. Only the local player's press counts; it is sent to
    /// the host through the weld's owner.
    /// </summary>
    private void OnPressed(GameNetcodeStuff.PlayerControllerB player)
    {
        var game = GameNetworkManager.Instance;
        // Presses from other clients' players are ignored here.
        if (player == null || game == null || player != game.localPlayerController) return;
        // Sends only while welded and owned, carrying the weld id last applied.
        if (_weldOwner != null && AppliedStatus == Type05DoorStatus.Welded)
            _weldOwner.SendWeldPress(Door, AppliedWeldId);
    }

    private void SetWeldOwner(Type05AI ai)
    {
        _weldOwner = ai;
        UpdateGuarding();
    }

    private void UpdateGuarding()
    {
        var guarded = Guarded;
        // Guards against adding twice and skips needless removals.
        if (guarded == _listed) return;
        _listed = guarded;
        if (guarded) Guarding.Add(this);
        else Guarding.Remove(this);
    }

    private void Measure(DoorLock door)
    {
        Door = door;
        Picture = door.TryGetComponent(out AnimatedObjectTrigger picture) ? picture : null;
        // The math runs in the door's networked object's space, so every door is
        // measured the same way.
        Frame = door.GetComponentInParent<NetworkObject>() is { } netObject ? netObject.transform : door.transform;
        _animator = Picture != null ? Picture.triggerAnimator : null;
        _leaf = LeafColliders(_animator);
        HasLeafBox = TryMeasure(_leaf, out var box);
        LeafBox = box;
        if (!HasLeafBox) return;

        // The thin axis is chosen by world-scaled size, x against z, and a tie picks x. Example:
        // size x 1.2, z 0.1 at scale 1 gives 1.2 > 0.1, so the axis is 2.
        ThicknessAxis = box.size.x * AxisScale(0) <= box.size.z * AxisScale(2) ? 0 : 2;
        // Valid only when HasLeafBox is true, because a measured leaf implies a non-null animator;
        // LeafColliders returns empty without one.
        Hinge = Frame.InverseTransformPoint(_animator.transform.position);
        // A pair needs leaf centres spread over more than 40% of the leaf width. Example: width
        // 2.0 with centres at -0.5 and 0.5 gives 1.0 > 0.8, so the leaves are paired. A single
        // collider spreads 0 and is never paired.
        PairedLeaves = LeafSpread(box) > PairedLeafSpread * box.size[2 - ThicknessAxis];
        TriggerReach = MeasureTriggerReach(door, box);
    }

    private static Collider[] LeafColliders(Animator animator)
    {
        if (animator == null) return Array.Empty<Collider>();
        // The default GetComponentsInChildren skips inactive objects; the surviving leaf parts are
        // compacted in place and the array is trimmed.
        var all = animator.GetComponentsInChildren<Collider>();
        var count = 0;
        for (var index = 0; index < all.Length; index++)
        {
            if (IsLeafPart(all[index])) all[count++] = all[index];
        }
        Array.Resize(ref all, count);
        return all;
    }

    private static bool IsLeafPart(Collider collider) =>
        collider.enabled && !collider.isTrigger && collider.gameObject.layer != MapRadarLayer;

    private bool TryMeasure(Collider[] colliders, out Bounds box)
    {
        box = default;
        var any = false;
        for (var index = 0; index < colliders.Length; index++)
        {
            FillCorners(colliders[index]);
            for (var point = 0; point < Corners.Length; point++)
            {
                var local = Frame.InverseTransformPoint(Corners[point]);
                // The first corner seeds the box, so the origin is never pulled into the bounds.
                if (any) box.Encapsulate(local);
                else { box = new Bounds(local, Vector3.zero); any = true; }
            }
        }
        return any;
    }

    private float LeafSpread(Bounds box)
    {
        var across = 2 - ThicknessAxis;
        var least = float.MaxValue;
        var most = float.MinValue;
        for (var index = 0; index < _leaf.Length; index++)
        {
            var centre = Frame.InverseTransformPoint(CentreOf(_leaf[index]))[across];
            least = Mathf.Min(least, centre);
            most = Mathf.Max(most, centre);
        }
        return _leaf.Length > 1 ? most - least : 0f;
    }

    private float MeasureTriggerReach(DoorLock door, Bounds box)
    {
        // Starts from the leaf's half-thickness in door units and is converted to world units at
        // the end.
        var reach = box.extents[ThicknessAxis];
        reach = Mathf.Max(reach, TriggerReachOf(door.gameObject, box));
        if (door.doorTrigger != null)
            reach = Mathf.Max(reach, TriggerReachOf(door.doorTrigger.gameObject, box));
        if (door.doorTriggerB != null)
            reach = Mathf.Max(reach, TriggerReachOf(door.doorTriggerB.gameObject, box));
        return reach * AxisScale(ThicknessAxis);
    }

    private float TriggerReachOf(GameObject owner, Bounds box)
    {
        var reach = 0f;
        foreach (var collider in owner.GetComponents<Collider>())
        {
            if (!collider.isTrigger) continue;
            FillCorners(collider);
            for (var point = 0; point < Corners.Length; point++)
            {
                var local = Frame.InverseTransformPoint(Corners[point]);
                reach = Mathf.Max(reach, Mathf.Abs(local[ThicknessAxis] - box.center[ThicknessAxis]));
            }
        }
        return reach;
    }

    private static void FillCorners(Collider collider)
    {
        // Box colliders give exact oriented corners. Any other collider falls back to its world
        // AABB, which is looser for rotated shapes.
        if (collider is BoxCollider box)
        {
            var half = box.size * 0.5f;
            var frame = box.transform;
            for (var index = 0; index < Corners.Length; index++)
                Corners[index] = frame.TransformPoint(box.center + Corner(half, index));
            return;
        }
        var bounds = collider.bounds;
        for (var index = 0; index < Corners.Length; index++)
            Corners[index] = bounds.center + Corner(bounds.extents, index);
    }

    private static void FillCorners(Bounds box)
    {
        for (var index = 0; index < Corners.Length; index++)
            Corners[index] = box.center + Corner(box.extents, index);
    }

    private static Vector3 CentreOf(Collider collider) =>
        collider is BoxCollider box ? box.transform.TransformPoint(box.center) : collider.bounds.center;

    /// <summary>
    /// Bits 0, 1 and 2 of the index pick the x, y and z signs, so 0 to 7 gives all eight corners.
    /// </summary>
    private static Vector3 Corner(Vector3 half, int index) => new(
        (index & 1) == 0 ? -half.x : half.x,
        (index & 2) == 0 ? -half.y : half.y,
        (index & 4) == 0 ? -half.z : half.z);

    private void BuildWeld(Vector3 seamLocal)
    {
        if (_weld != null)
        {
            // Hide now: Destroy only takes effect at the end of the frame.
            _weld.SetActive(false);
            UnityEngine.Object.Destroy(_weld);
        }

        var box = GroupBox(_twin);
        var across = ThicknessAxis;
        var along = 2 - across;
        var thickness = AxisScale(across);
        var blockerSize = box.size;
        // Margins are in world units, so they are divided by the frame scale before being added to
        // door-local sizes. Example: 0.02 at scale 1 adds 0.04 in total.
        blockerSize[across] += BlockerMargin * 2f / thickness;
        // The trigger stands off the closed leaf at least as far as the door's
        // own hover triggers reach, the further of the two across a pair.
        var reach = Mathf.Max(TriggerReach, _twin != null ? _twin.TriggerReach : 0f);
        // The trigger reaches at least past the blocker face, then adds TriggerMargin. Example:
        // half-thickness 0.05, TriggerReach 0.3 and scale 1 give max(0.3, 0.07) + 0.05 = 0.35, so
        // the trigger is 0.7 thick.
        reach = Mathf.Max(reach, box.extents[across] * thickness + BlockerMargin) + TriggerMargin;
        var triggerSize = box.size;
        triggerSize[across] = 2f * reach / thickness;
        // Adds 0.1 world units of slack along the width and in height.
        triggerSize[along] += 0.1f / AxisScale(along);
        triggerSize.y += 0.1f / AxisScale(1);

        _weld = new GameObject(WeldObjectName);
        // Kept inactive while components are added, so the blocker, trigger and obstacle come live
        // together once activated at the end.
        _weld.SetActive(false);
        _weld.layer = InteractableLayer;
        _weld.tag = InteractTag;
        // Parented with no world offset, so box.center, which is measured in Frame space, can be
        // used as the local collider centre directly.
        _weld.transform.SetParent(Frame, false);

        _blocker = _weld.AddComponent<BoxCollider>();
        _blocker.center = box.center;
        _blocker.size = blockerSize;

        var trigger = _weld.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = box.center;
        trigger.size = triggerSize;

        var obstacle = _weld.AddComponent<NavMeshObstacle>();
        obstacle.shape = NavMeshObstacleShape.Box;
        obstacle.center = box.center;
        obstacle.size = blockerSize;
        obstacle.carving = true;
        obstacle.carveOnlyStationary = true;

        _trigger = AddTrigger(_weld);
        // Clearing the cached key forces the next UpdateHoverTip to write the tip onto the new
        // trigger.
        _tipKey = null;
        _seams = AddSeams(seamLocal, box);

        _weld.SetActive(true);
    }

    /// <summary>
    /// The leaf box of the welded door and, for a pair, its twin's laid into the
    /// same frame.
    /// </summary>
    internal Bounds GroupBox(Type05WeldHold twin)
    {
        var box = LeafBox;
        if (twin == null || !twin.HasLeafBox || twin.Frame == null || Frame == null) return box;
        // The twin's leaf in this door's space, so both doors lay under one strip.
        FillCorners(twin.LeafBox);
        for (var index = 0; index < Corners.Length; index++)
            box.Encapsulate(Frame.InverseTransformPoint(twin.Frame.TransformPoint(Corners[index])));
        return box;
    }

    /// <summary>The object's scale along one door-local axis, floored so a degenerate transform cannot divide by zero.</summary>
    internal float AxisScale(int axis) =>
        Frame != null ? Mathf.Max(Mathf.Abs(Frame.lossyScale[axis]), 1e-4f) : 1f;

    internal bool NearestWeldPoint(Vector3 point, out Vector3 nearest)
    {
        nearest = point;
        if (_blocker == null) return false;
        nearest = _blocker.ClosestPoint(point);
        return true;
    }

    internal bool OwnsCollider(Collider collider) =>
        collider != null && Frame != null && collider.transform.IsChildOf(Frame);

    private InteractTrigger AddTrigger(GameObject weld)
    {
        var trigger = weld.AddComponent<InteractTrigger>();
        trigger.hoverIcon = Door.doorTrigger != null ? Door.doorTrigger.hoverIcon : null;
        trigger.disabledHoverTip = "Too far";
        trigger.interactable = false;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        trigger.holdInteraction = false;
        trigger.interactCooldown = false;
        // Fresh event containers, so none of them is null.
        trigger.disableTriggerMesh = false;
        trigger.holdingInteractEvent = new InteractEventFloat();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.onInteract.AddListener(OnPressed);
        return trigger;
    }

    private int AddSeams(Vector3 seamLocal, Bounds leaves)
    {
        // One seam on each face of the leaf, facing outward; a pair gets the
        // joint art instead of the strip.
        var paired = _twin != null || PairedLeaves;
        var prefab = paired ? Plugin.WeldJointPrefab : Plugin.WeldSeamPrefab;
        // Without a prefab, neither seams nor burn strips are placed and the count is 0. The
        // blocker and trigger remain.
        if (prefab == null) return 0;

        var across = ThicknessAxis;
        var along = 2 - across;
        var outward = Vector3.zero;
        outward[across] = 1f;
        var scaleRatio = paired ? JointScale : SeamScale;
        var prefabScale = prefab.transform.localScale;
        // Divided by the frame scale because the seam sits under Frame; x spans the width, z the
        // thickness.
        var seamScale = new Vector3(
            prefabScale.x * scaleRatio.x / AxisScale(2 - across),
            prefabScale.y * scaleRatio.y / AxisScale(1),
            prefabScale.z * scaleRatio.z / AxisScale(across));
        var placed = 0;

        for (var index = 0; index < Faces.Length; index++)
        {
            var faceLocal = seamLocal;
            faceLocal[across] = leaves.center[across] + Faces[index] * leaves.extents[across];
            var normal = Frame.TransformDirection(outward * Faces[index]);
            // Flattened to horizontal. A face whose normal points straight up or down in world
            // space gets no seam.
            normal.y = 0f;
            if (normal.sqrMagnitude < 1e-8f) continue;

            normal.Normalize();
            var seam = UnityEngine.Object.Instantiate(prefab, Frame.TransformPoint(faceLocal),
                Quaternion.LookRotation(normal, Vector3.up), _weld.transform);
            seam.transform.localScale = seamScale;
            AddPermanentBurnStrip(faceLocal, along, leaves, normal);
            placed++;
        }
        return placed;
    }

    /// <summary>Adds a dark scorch patch and a bead strip to the weld art at the seam's face. Local art only; not network state.</summary>
    private void AddPermanentBurnStrip(Vector3 faceLocal, int across, Bounds leaves, Vector3 faceNormal)
    {
        var zone = faceLocal;
        if (_twin == null && !PairedLeaves)
        {
            // A lone strip is pulled to the leaf edge nearer the seam point, inset by the smaller
            // of 0.06 and 20% of the half-width. Example: a half-width of 0.45 gives 0.09, so the
            // inset is 0.06. A pair keeps the seam point for its joint.
            var inset = Mathf.Min(0.06f, leaves.extents[across] * 0.20f);
            zone[across] = faceLocal[across] <= leaves.center[across] ? leaves.min[across] + inset : leaves.max[across] - inset;
        }

        // Stands just off the leaf face; the bead sits a further 0.004 in front of the scorch.
        var worldCenter = Frame.TransformPoint(zone) + faceNormal * 0.015f;
        // A Unity quad's visible side faces its local -Z, so looking along -normal shows the patch
        // outward.
        var worldRot = Quaternion.LookRotation(-faceNormal, Vector3.up);

        EnsureWeldBurnMaterials();
        if (_sharedScorchMat != null)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Type05WeldScorch";
            var col = quad.GetComponent<Collider>();
            // The primitive's collider is removed so the art never blocks or takes a hit. Destroy
            // runs at the end of the frame.
            if (col != null) UnityEngine.Object.Destroy(col);
            quad.transform.SetParent(_weld.transform, false);
            quad.transform.SetPositionAndRotation(worldCenter, worldRot);
            quad.transform.localScale = new Vector3(0.085f / AxisScale(across), 0.85f / AxisScale(1), 1f);
            var renderer = quad.GetComponent<Renderer>();
            renderer.sharedMaterial = _sharedScorchMat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        if (_sharedMetalBeadMat != null)
        {
            var edge = GameObject.CreatePrimitive(PrimitiveType.Quad);
            edge.name = "Type05WeldBead";
            var col = edge.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            edge.transform.SetParent(_weld.transform, false);
            edge.transform.SetPositionAndRotation(worldCenter + faceNormal * 0.004f, worldRot);
            edge.transform.localScale = new Vector3(0.024f / AxisScale(across), 0.78f / AxisScale(1), 1f);
            var renderer = edge.GetComponent<Renderer>();
            renderer.sharedMaterial = _sharedMetalBeadMat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    private static Material _sharedScorchMat;
    private static Material _sharedMetalBeadMat;
    private static readonly int ScorchUnlitColorId = Shader.PropertyToID("_UnlitColor");
    private static readonly int ScorchBaseColorId = Shader.PropertyToID("_BaseColor");

    private static void EnsureWeldBurnMaterials()
    {
        // Built once and shared by every weld.
        if (_sharedScorchMat != null && _sharedMetalBeadMat != null) return;

        // Prefers HDRP/Unlit and falls back to HDRP/Lit. With neither, no burn art is drawn.
        var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit");
        if (shader == null) return;

        if (_sharedScorchMat == null)
        {
            _sharedScorchMat = new Material(shader) { name = "Type05PermanentScorchMat" };
            var col = new Color(0.03f, 0.02f, 0.02f, 1f);
            // Sets whichever colour property the chosen shader has.
            if (_sharedScorchMat.HasProperty(ScorchUnlitColorId)) _sharedScorchMat.SetColor(ScorchUnlitColorId, col);
            if (_sharedScorchMat.HasProperty(ScorchBaseColorId)) _sharedScorchMat.SetColor(ScorchBaseColorId, col);
        }

        if (_sharedMetalBeadMat == null)
        {
            _sharedMetalBeadMat = new Material(shader) { name = "Type05PermanentBeadMat" };
            var col = new Color(0.320f, 0.14f, 0.05f, 1f);
            if (_sharedMetalBeadMat.HasProperty(ScorchUnlitColorId)) _sharedMetalBeadMat.SetColor(ScorchUnlitColorId, col);
            if (_sharedMetalBeadMat.HasProperty(ScorchBaseColorId)) _sharedMetalBeadMat.SetColor(ScorchBaseColorId, col);
        }
    }

    private void UpdateHoverTip()
    {
        if (_trigger == null) return;
        var key = LocalActionLabel.Of(InteractAction);
        var left = Type05DoorRules.PressesToBreak(AppliedIntegrity);
        // Runs every frame, so the string is rebuilt only when the key label or the count of
        // presses left changes.
        if (key == _tipKey && left == _tipLeft) return;
        _tipKey = key;
        _tipLeft = left;
        _trigger.hoverTip = $"Break weld : [{key}] ({left} left)";
    }

    private static void BeginPrompt(Type05WeldHold hold)
    {
        // Switching welds ends the previous prompt first.
        if (_prompted != null) EndPrompt("switch");
        _prompted = hold;
        var shown = InvokePrompt(true);
        Plugin.Log.LogInfo($"[Type05] door-prompt owner={PromptOwner} door={DoorId(hold)} weld={hold.AppliedWeldId} action=begin reason=aim ui={shown}");
    }

    private static void EndPrompt(string reason)
    {
        var hold = _prompted;
        // A reference test, so a hold that Unity has destroyed but is still referenced here still
        // gets its prompt ended.
        if (hold is null) return;
        _prompted = null;
        var hidden = InvokePrompt(false);
        Plugin.Log.LogInfo($"[Type05] door-prompt owner={PromptOwner} door={DoorId(hold)} action=end reason={reason} ui={hidden}");
    }

    private static ulong DoorId(Type05WeldHold hold) =>
        hold != null && hold.Door != null ? hold.Door.NetworkObjectId : 0UL;

    private static bool InvokePrompt(bool begin)
    {
        // Resolved only once. When Begin or End is missing, the HUD prompt is never used.
        if (!_promptResolved)
        {
            _promptResolved = true;
            var type = Type.GetType(PromptTypeName, throwOnError: false);
            var args = new[] { typeof(string) };
            _promptBegin = type?.GetMethod("Begin", BindingFlags.Static | BindingFlags.Public, null, args, null);
            _promptEnd = type?.GetMethod("End", BindingFlags.Static | BindingFlags.Public, null, args, null);
            if (_promptBegin == null || _promptEnd == null)
                Plugin.Log.LogInfo("[Type05] door-prompt: no HudCriticalPrompt in ZENRIRIX Core; the weld shows its hover tip alone.");
        }
        var method = begin ? _promptBegin : _promptEnd;
        if (method == null) return false;
        try
        {
            method.Invoke(null, PromptArgs);
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"[Type05] door-prompt: HudCriticalPrompt.{method.Name} failed; the weld shows its hover tip alone: {exception}");
            // After one failure both methods are dropped, so later calls return false without
            // retrying.
            _promptBegin = null;
            _promptEnd = null;
            return false;
        }
    }
}
