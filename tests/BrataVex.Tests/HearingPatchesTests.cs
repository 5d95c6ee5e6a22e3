/*
 * Calls each patched game method on a bare host scene, then drains the robot's private hearing
 * queue to see which noise, slot and position each call queued. The constructor starts a host if
 * none is serving, applies the five hearing patch classes under its own Harmony id, builds one
 * player and a StartOfRound that lists it, and installs a Walking robot as the static mind.
 * Dispose clears the mind, removes the patches, restores the earlier round and destroys the level
 * that parents every object made here.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using BrataVex.Patches;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>
/// Each noise source through its patched host method into the listening robot's hearing queue.
/// </summary>
[Collection("Host")]
public class HearingPatchesTests : IDisposable
{
    /// <summary>
    /// Dispose unpatches by this id, so only this class's patches are removed.
    /// </summary>
    private const string HarmonyId = "bratavex.tests.hearing";

    private readonly Harmony _harmony = new Harmony(HarmonyId);
    /// <summary>
    /// Kept so that Dispose can put back the round instance that was current before.
    /// </summary>
    private readonly StartOfRound _previousRound = StartOfRound.Instance;
    /// <summary>
    /// Parent of every object made here, so a single Destroy in Dispose removes them all.
    /// </summary>
    private readonly GameObject _level = new GameObject("Level");
    private readonly Type05AI _robot;
    private readonly PlayerControllerB _player;

    public HearingPatchesTests()
    {
        Plugin.Log ??= new ManualLogSource("HearingPatchesTests");
        // An existing server is reused; otherwise a host is started here.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            new GameObject("Network").AddComponent<NetworkManager>().StartHost();
        }
        foreach (var patch in new[]
                 {
                     typeof(Type05PlayerHearingPatches), typeof(Type05ShovelHearingPatches),
                     typeof(Type05ShotgunHearingPatches), typeof(Type05ExplosionHearingPatches),
                     typeof(Type05FlashlightHearingPatches)
                 })
        {
            _harmony.CreateClassProcessor(patch).Patch();
        }

        // Its X of 4 is the value the footstep test expects the noise position to carry.
        _player = Spawned<PlayerControllerB>("Player", new Vector3(4f, 0f, 2f));
        _player.isPlayerControlled = true;
        StartOfRound.Instance = new GameObject("Round").AddComponent<StartOfRound>();
        StartOfRound.Instance.transform.SetParent(_level.transform, true);
        // The player is the only entry, at index 0, which matches the slot 0 the player noises
        // expect.
        StartOfRound.Instance.allPlayerScripts = new[] { _player };

        // The robot's spawn is not run: the patches read only the mind, its network state, its
        // phase and its hearing.
        _robot = Spawned<Type05AI>("Robot", Vector3.zero);
        var state = Type05State.Initial;
        state.Phase = Type05Phase.Walking;
        // Writes the robot's private network state directly, so its phase reads Walking without a
        // spawn.
        AccessTools.FieldRefAccess<Type05AI, NetworkVariable<Type05NetState>>("_state")(_robot).Value =
            new Type05NetState { Value = state };
        SetMind(_robot);
    }

    public void Dispose()
    {
        SetMind(null);
        _harmony.UnpatchAll(HarmonyId);
        StartOfRound.Instance = _previousRound;
        UnityEngine.Object.Destroy(_level);
    }

    [Fact]
    public void FootstepIsHeardAtThePlayer()
    {
        _player.isSprinting = true;
        _player.PlayFootstepSound();
        var noise = Assert.Single(Heard());
        Assert.Equal(Type05NoiseSource.Footstep, noise.Source);
        Assert.Equal(0, noise.Slot);
        Assert.Equal(4f, noise.Position.X);
    }

    [Fact]
    public void OnlyAHardLandingIsHeard()
    {
        _player.PlayHitGroundAudio(false);
        Assert.Empty(Heard());
        _player.PlayHitGroundAudio(true);
        Assert.Equal(Type05NoiseSource.HardLanding, Assert.Single(Heard()).Source);
    }

    [Fact]
    public void DroppedItemIsHeardWhereItLandsInItsParent()
    {
        var shelf = new GameObject("Shelf");
        shelf.transform.SetParent(_level.transform, true);
        shelf.transform.position = new Vector3(10f, 1f, 0f);
        var item = Held<GrabbableObject>("Item");
        item.transform.SetParent(shelf.transform, true);
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        item.itemProperties.dropSFX = new AudioClip();
        // A shelf at (10, 1, 0) with a local landing target of (0, 0, 3) gives the expected world
        // point (10, 1, 3).
        item.targetFloorPosition = new Vector3(0f, 0f, 3f);
        _player.currentlyHeldObjectServer = item;

        _player.SetObjectAsNoLongerHeld(item);
        var noise = Assert.Single(Heard());
        Assert.Equal(Type05NoiseSource.DroppedItem, noise.Source);
        Assert.Equal((10f, 1f, 3f), (noise.Position.X, noise.Position.Y, noise.Position.Z));
        // The drop also clears the player's held item.
        Assert.Null(_player.currentlyHeldObjectServer);
    }

    [Fact]
    public void ShovelHitIsHeardOnceAtTheExecuteStageOnly()
    {
        Held<Shovel>("Shovel").HitShovelServerRpc();
        Assert.Equal(Type05NoiseSource.ShovelHit, Assert.Single(Heard()).Source);
    }

    [Fact]
    public void ShotIsHeardUnlessAnEnemyFiresIt()
    {
        var gun = Held<ShotgunItem>("Shotgun");
        // A gun held by an enemy queues nothing; the same gun fired by the player is heard.
        gun.isHeldByEnemy = true;
        gun.ShootGun();
        Assert.Empty(Heard());
        gun.isHeldByEnemy = false;
        gun.ShootGun();
        Assert.Equal(Type05NoiseSource.Shotgun, Assert.Single(Heard()).Source);
    }

    [Fact]
    public void FlashlightSwitchIsHeard()
    {
        var torch = Held<FlashlightItem>("Flashlight");
        torch.flashlightBulb = torch.gameObject.AddComponent<Light>();
        torch.ItemActivate(true);
        Assert.True(torch.isBeingUsed && torch.flashlightBulb.enabled);
        Assert.Equal(Type05NoiseSource.Flashlight, Assert.Single(Heard()).Source);
    }

    [Fact]
    public void OnlyAWideEnoughBlastIsHeard()
    {
        // A blast of radius 1 goes unheard and one of 6 is heard; it belongs to no player, so its
        // slot is -1.
        Landmine.SpawnExplosion(new Vector3(0f, 0f, 8f), 1f);
        Assert.Empty(Heard());
        Landmine.SpawnExplosion(new Vector3(0f, 0f, 8f), 6f);
        var noise = Assert.Single(Heard());
        Assert.Equal(Type05NoiseSource.Explosion, noise.Source);
        Assert.Equal(-1, noise.Slot);
    }

    private T Spawned<T>(string name, Vector3 position) where T : NetworkBehaviour
    {
        var go = new GameObject(name);
        go.transform.SetParent(_level.transform, true);
        go.transform.position = position;
        // The NetworkObject is spawned before the behaviour T is added to the same object.
        go.AddComponent<NetworkObject>().Spawn();
        return go.AddComponent<T>();
    }

    private T Held<T>(string name) where T : GrabbableObject
    {
        // Placed at the player and marked as held by that player.
        var item = Spawned<T>(name, _player.transform.position);
        item.playerHeldBy = _player;
        return item;
    }

    private List<Type05Noise> Heard()
    {
        var heard = new List<Type05Noise>();
        // Drains the queue, so each call returns only what has been queued since the last call; a
        // null queue gives an empty list.
        var hearing = AccessTools.FieldRefAccess<Type05AI, Type05HearingState>("_hearing")(_robot);
        while (hearing != null && hearing.TryDequeue(out var noise))
        {
            heard.Add(noise);
        }
        return heard;
    }

    /// <summary>
    /// Sets the static Mind property through reflection; Dispose passes null so no destroyed robot
    /// stays as the mind.
    /// </summary>
    private static void SetMind(Type05AI mind) =>
        typeof(Type05Wake).GetProperty(nameof(Type05Wake.Mind))!.SetValue(null, mind);
}
