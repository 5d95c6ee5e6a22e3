using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrataVex;

/// <summary>Blood dripping from the hand after a kill.</summary>
internal sealed class Type05BloodDrip
{
	/// <summary>Unity's default gravity, which the game keeps.</summary>
	private const float Gravity = 9.81f;

	private readonly GameObject _host;
	private readonly ParticleSystem _drops;

	/// <summary>Server times the live drops fell at, oldest first.</summary>
	private readonly Queue<double> _fellAt = new Queue<double>();

	private double _nextDrop;

	public Type05BloodDrip(ulong robotId)
	{
		_host = new GameObject("Type05BloodDrip " + robotId);
		_drops = _host.AddComponent<ParticleSystem>();
		_drops.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		// Drops are emitted by hand; the system only moves them, in world space so they leave the hand behind.
		ParticleSystem.MainModule main = _drops.main;
		main.playOnAwake = false;
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.startLifetime = Type05BloodTuning.DropLifetime;
		main.startSize = Type05BloodTuning.DropStartSize;
		main.gravityModifier = Type05BloodTuning.DropGravity / Gravity;
		ParticleSystem.EmissionModule emission = _drops.emission;
		emission.enabled = false;
		ParticleSystem.SizeOverLifetimeModule size = _drops.sizeOverLifetime;
		size.enabled = true;
		size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, Type05BloodTuning.DropEndSize / Type05BloodTuning.DropStartSize));
		// A drop ends where it lands.
		ParticleSystem.CollisionModule collision = _drops.collision;
		collision.enabled = true;
		collision.type = ParticleSystemCollisionType.World;
		collision.quality = ParticleSystemCollisionQuality.Low;
		collision.lifetimeLoss = 1f;
		ParticleSystemRenderer renderer = _host.GetComponent<ParticleSystemRenderer>();
		renderer.sharedMaterial = Type05BloodAssets.Drip;
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		_drops.Play();
	}

	public int ActiveDrops => _fellAt.Count;

	/// <summary>Spawns and moves drops; hand and ring may be null.</summary>
	public void Tick(double now, double killAt, bool awake, Vector3 velocity, Transform hand, Transform ring)
	{
		while (_fellAt.Count > 0 && now - _fellAt.Peek() >= Type05BloodTuning.DropLifetime)
		{
			_fellAt.Dequeue();
		}
		// The drop leaves from the finger ring when the rig has one, else from the hand.
		Transform from = ring != null ? ring : hand;
		if (from == null || !Type05BloodRules.DripLive(killAt, now, awake) || now < _nextDrop)
		{
			return;
		}
		_drops.Emit(new ParticleSystem.EmitParams
		{
			position = from.position,
			velocity = velocity * Type05BloodTuning.DropInheritVelocity + Vector3.down * Type05BloodTuning.DropFallSpeed
		}, 1);
		_fellAt.Enqueue(now);
		_nextDrop = now + Type05BloodRules.DripInterval(killAt, now);
	}

	public void Release()
	{
		Object.Destroy(_host);
		_fellAt.Clear();
	}
}
