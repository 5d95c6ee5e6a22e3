using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ObnoTec.Shared;
using UnityEngine;

namespace BrataVex;

/// <summary>
/// On the robot prefab: holds the caught player at the grab socket on every peer, applies the
/// catch effects the server sends, and lets go on release, cancel or teleport. Only the peer
/// where the victim is local acts: it owns the player, so its moves reach everyone else.
/// </summary>
internal sealed class Type05VictimHold : MonoBehaviour
{
    private const string HoldName = "Type05VictimHold";
    private const string DazeName = "Type05VictimDaze";

    /// <summary>A flight still going after this long is set down where it is.</summary>
    private const float MaxFlight = 4f;

    private const float FloorSearch = 50f;
    private const float PitchLimit = 80f;

    /// <summary>Holds with a player in hand or in flight, for the teleport patch to find.</summary>
    private static readonly List<Type05VictimHold> Holding = new List<Type05VictimHold>();
    private static readonly HashSet<PlayerControllerB> Teleports = new HashSet<PlayerControllerB>();

    private Type05AI _owner;
    private Transform _socket;
    private PlayerControllerB _player;
    private int _serial;
    private float _headHeight;
    private float _floor;
    private Vector3 _cameraSample;
    private bool _cameraTaken;
    private OwnRendererHide _hide;
    private bool _flying;
    private Vector3 _origin;
    private float _yaw, _speed, _lift;
    private double _launchTime;
    private int _damage;
    private float _slowSeconds;
    private PlayerControllerB _dazed;
    private double _dazedUntil;

    /// <summary>Whether this player is inside a teleport begun by <see cref="BeginTeleport"/>.</summary>
    internal static bool Teleporting(PlayerControllerB player)
    {
        return player != null && Teleports.Contains(player);
    }

    /// <summary>The player's head height above their feet.</summary>
    internal static float HeadHeight(PlayerControllerB player)
    {
        return player.gameplayCamera != null
            ? player.gameplayCamera.transform.position.y - player.transform.position.y
            : player.thisController.height;
    }

    /// <summary>Where a held player's root goes for the socket at <paramref name="socket"/>.</summary>
    internal static Vector3 HeldRoot(Vector3 socket, float headHeight, float floor)
    {
        // The hand holds the head; the feet hang below it but never sink through the floor the
        // victim stood on.
        return new Vector3(socket.x, Mathf.Max(socket.y - headHeight, floor), socket.z);
    }

    /// <summary>
    /// Marks a teleport of the player as running. Returns the player to hand to
    /// <see cref="EndTeleport"/>, or null when nothing was marked.
    /// </summary>
    internal static PlayerControllerB BeginTeleport(PlayerControllerB player)
    {
        if (player == null || !Teleports.Add(player))
        {
            return null;
        }
        // A held player is let go before the teleport moves them, so the hold cannot pull them
        // back; the robot's cancel sees the mark and names the teleport.
        for (int i = Holding.Count - 1; i >= 0; i--)
        {
            if (Holding[i]._player == player)
            {
                Holding[i]._owner.CancelSpecialAnimationWithPlayer();
            }
        }
        return player;
    }

    internal static void EndTeleport(PlayerControllerB player)
    {
        if (player != null)
        {
            Teleports.Remove(player);
        }
    }

    internal void Bind(Type05AI owner, Transform socket)
    {
        _owner = owner;
        _socket = socket;
    }

    internal void OnControl(int serial, int slot, ulong clientId)
    {
        PlayerControllerB player = LocalVictim(slot, clientId);
        if (player == null)
        {
            return;
        }
        End("replaced", false);
        string refusal = player.isPlayerDead || !player.isPlayerControlled ? "dead"
            : player.inSpecialInteractAnimation || player.inAnimationWithEnemy != null && player.inAnimationWithEnemy != _owner ? "busy"
            : !PlayerInputLock.Acquire(player, HoldName) ? "input"
            : null;
        if (refusal != null)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] victim refused robot {_owner.NetworkObjectId} serial {serial} slot {slot} reason {refusal}"));
            _owner.SendCatchStatus(serial, Type05CatchStatus.Refused);
            return;
        }
        _player = player;
        _serial = serial;
        _flying = false;
        _cameraTaken = false;
        _headHeight = HeadHeight(player);
        _floor = player.transform.position.y;
        if (player.gameplayCamera != null)
        {
            _cameraSample = player.gameplayCamera.transform.localPosition;
        }
        player.inAnimationWithEnemy = _owner;
        _hide.HideArms(player);
        _hide.HideBody(player);
        Holding.Add(this);
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] victim hold robot {_owner.NetworkObjectId} serial {serial} slot {slot} head {_headHeight:F2}"));
    }

    internal void OnEffect(
        int serial,
        int slot,
        ulong clientId,
        Type05CatchEffect effect,
        Vector3 origin,
        float yaw,
        float speed,
        float lift,
        double launchTime,
        int damage,
        float slowSeconds)
    {
        PlayerControllerB player = LocalVictim(slot, clientId);
        if (player == null)
        {
            return;
        }
        // A slap's damage comes without a hold; the launch and the kill need this catch's hold.
        bool held = _player == player && _serial == serial;
        if (effect == Type05CatchEffect.Damage)
        {
            Hit(player, serial, damage, slowSeconds);
        }
        else if (held && effect == Type05CatchEffect.Launch && !_flying)
        {
            _flying = true;
            _origin = origin;
            _yaw = yaw;
            _speed = speed;
            _lift = lift;
            _launchTime = launchTime;
            _damage = damage;
            _slowSeconds = slowSeconds;
            player.transform.position = origin;
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] victim launch robot {_owner.NetworkObjectId} serial {serial} yaw {yaw:F1} speed {speed:F2} lift {lift:F2}"));
        }
        else if (held && effect == Type05CatchEffect.Kill)
        {
            Kill(player);
        }
    }

    /// <summary>Drops the local hold without telling the server.</summary>
    internal void CancelLocal()
    {
        End("cancel", false);
    }

    internal void Release(string reason)
    {
        End(reason, true);
    }

    private PlayerControllerB LocalVictim(int slot, ulong clientId)
    {
        // Sent to the victim alone; any other peer that runs it finds no local victim here.
        PlayerControllerB player = VictimRpc.LocalVictimFromSlot((ulong)slot);
        return player != null && player.actualClientId == clientId ? player : null;
    }

    private void LateUpdate()
    {
        if (_dazed != null && Time.timeAsDouble >= _dazedUntil)
        {
            PlayerInputLock.Release(_dazed, DazeName);
            _dazed = null;
        }
        if (_player == null)
        {
            return;
        }
        if (_player.isPlayerDead || !_player.isPlayerControlled)
        {
            End("dead", false);
        }
        else if (_flying)
        {
            Fly();
        }
        else if (_owner.State.CatchStage is not (Type05CatchStage.Held or Type05CatchStage.Thrown))
        {
            // The server closed the catch without a throw: a release, an abort or a refusal.
            End("server", false);
        }
        else
        {
            Pin();
        }
    }

    private void OnDestroy()
    {
        if (_dazed != null)
        {
            PlayerInputLock.Release(_dazed, DazeName);
        }
    }

    private void Pin()
    {
        Transform player = _player.transform;
        player.position = HeldRoot(_socket.position, _headHeight, _floor);
        Vector3 robot = _owner.transform.position - player.position;
        PlayerLook.BodyOf(_player).rotation = Quaternion.Euler(0f, Type05CatchRules.DirectionYaw(robot.x, robot.z), 0f);
        Camera camera = _player.gameplayCamera;
        if (camera == null || _cameraTaken)
        {
            return;
        }
        // The hold only turns the camera, so a camera that moved was taken by someone else.
        if (PlayerLook.CameraMovedByAnotherOwner(camera.transform, _cameraSample))
        {
            _cameraTaken = true;
            return;
        }
        // The held player looks up at the robot's head.
        Transform view = camera.transform;
        Vector3 toEye = (_owner.eye != null ? _owner.eye.position : _owner.transform.position) - view.position;
        float pitch = -Mathf.Atan2(toEye.y, new Vector2(toEye.x, toEye.z).magnitude) * Mathf.Rad2Deg;
        Vector3 local = view.localEulerAngles;
        view.localEulerAngles = new Vector3(Mathf.Clamp(pitch, -PitchLimit, PitchLimit), local.y, local.z);
    }

    private void Fly()
    {
        float time = Mathf.Clamp((float)(_owner.ServerNow - _launchTime), 0f, MaxFlight);
        Vector3 from = _player.transform.position;
        Vector3 next = Type05ThrowLane.PointAt(_origin, _yaw, _speed, _lift, time);
        Type05PlayerCapsule capsule = Type05PlayerCapsule.Of(_player);
        if (!capsule.Sweep(from, next, out _) && time < MaxFlight)
        {
            _player.transform.position = next;
            return;
        }
        // Set down on the floor under the last free point. The capsule stands a skin above its
        // root, so the root may already be in the floor: the ray starts from the free head.
        if (Physics.Raycast(from + Vector3.up * _headHeight, Vector3.down, out RaycastHit floor, FloorSearch, capsule.Mask, QueryTriggerInteraction.Ignore))
        {
            from = floor.point;
        }
        PlayerControllerB player = _player;
        int serial = _serial;
        _player.transform.position = from;
        End("landed", false);
        Hit(player, serial, _damage, _slowSeconds);
        _owner.SendCatchStatus(serial, Type05CatchStatus.Landed);
    }

    /// <summary>Damage, then the player held still for <paramref name="slowSeconds"/>.</summary>
    private void Hit(PlayerControllerB player, int serial, int damage, float slowSeconds)
    {
        if (damage > 0)
        {
            player.DamagePlayer(damage);
        }
        if (slowSeconds > 0f && !player.isPlayerDead && PlayerInputLock.Acquire(player, DazeName))
        {
            _dazed = player;
            _dazedUntil = Time.timeAsDouble + slowSeconds;
        }
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] victim hit robot {_owner.NetworkObjectId} serial {serial} damage {damage} slow {slowSeconds:F2} health {player.health} dead {(player.isPlayerDead ? 1 : 0)}"));
    }

    private void Kill(PlayerControllerB player)
    {
        player.KillPlayer(Vector3.zero);
        if (!player.isPlayerDead)
        {
            // The hold stays until the server lets go.
            Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] victim kill robot {_owner.NetworkObjectId} serial {_serial} refused"));
            _owner.SendCatchStatus(_serial, Type05CatchStatus.KillRefused);
            return;
        }
        // Only a dead victim's head is crushed.
        bool crushed = Type05BloodFxBridge.TryHeadCrush(player, out bool installed, out bool resolved, out int mask);
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] victim kill robot {_owner.NetworkObjectId} serial {_serial} crush {(crushed ? 1 : 0)} installed {(installed ? 1 : 0)} resolved {(resolved ? 1 : 0)} mask {mask}"));
        End("killed", false);
    }

    /// <summary>Lets go of the player, handing back their view, their renderers and their input.</summary>
    private void End(string reason, bool report)
    {
        PlayerControllerB player = _player;
        if (player == null)
        {
            return;
        }
        _player = null;
        _flying = false;
        Holding.Remove(this);
        if (report)
        {
            _owner.SendCatchStatus(_serial, Type05CatchStatus.Cancelled);
        }
        // A dead player's view and body belong to the game's death, a moved camera to whoever
        // moved it.
        bool othersOwn = _cameraTaken || player.isPlayerDead;
        if (!othersOwn && player.gameplayCamera != null)
        {
            // The player keeps the view the hold left them with.
            Vector3 look = player.gameplayCamera.transform.localEulerAngles;
            PlayerLook.HandBackPitch(player, Plugin.Log, Mathf.DeltaAngle(0f, look.x), look.y, look.z);
            PlayerLook.InvalidateSentLook(player, Plugin.Log);
        }
        _hide.Restore(player, othersOwn);
        PlayerInputLock.Release(player, HoldName);
        if (player.inAnimationWithEnemy == _owner)
        {
            player.inAnimationWithEnemy = null;
        }
        Plugin.Log.LogInfo(FormattableString.Invariant($"[Type05] victim release robot {_owner.NetworkObjectId} serial {_serial} reason {reason}"));
    }
}
