/*
 * Resolves robot damage on the server and shows its results on every machine. A hit that reaches
 * HitEnemy on the spawned server goes to ReceiveHit. ReceiveHit decides whether the hit struck the
 * chest from the attacker's camera ray, has Type05DamageRules work out the new plate and reactor
 * values, and then starts a hurt clip, writes the new values, or calls Deplete for a timed
 * shutdown or a permanent death. UpdateDamage advances those phases each tick, through stumble,
 * reboot, waking, falling, death and corpse removal. ApplyDamage turns a previous and current
 * replicated state into shown HP, plate visibility, loose plate debris, spark timing and dead
 * presentation. KillEnemy lets the base kill run only when the server has set _finalKill, or when
 * a client sees the Dead phase.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using BrataVex.World;

namespace BrataVex
{
    // Type05AI robot damage: the client reports a hit, the server resolves
    // and replicates the plate, reactor and reboot.
    public sealed partial class Type05AI
    {
        private void OnNetworkSpawnDamage()
        {
            // Looked up before the server check, so every machine has _core and _plateRenderer;
            // ApplyDamage and UpdateDamagePresentation need them on clients as well.
            _core = PrefabPrep.FindChildRecursive(transform, "core");
            Transform plate = PrefabPrep.FindChildRecursive(transform, "Type05Plate");
            _plateRenderer = plate != null ? plate.GetComponent<Renderer>() : null;
            if (!IsServer || _declined)
            {
                return;
            }
            Type05Config config = Plugin.ModConfig;
            float plateMax = config.PlateHealth.Value;
            _reactorMax = config.ReactorHealth.Value;
            // Fills both health values to their configured maximum and copies the electrical-fault
            // and plate-debris switches into the replicated state, so clients read them from State
            // rather than from their own config.
            _state.Value = new Type05NetState
            {
                Value = Type05ClipPlan.WithDamagePolicy(
                    Type05ClipPlan.WithPools(State, plateMax, _reactorMax),
                    config.ElectricalFault.Value,
                    config.PlateDebris.Value)
            };
            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Type05] damage ready robot={0} plate={1:F2} reactor={2:F2} armour={3:F2} "
                + "destructible={4} recovery={5:F2} canDie={6} canBeStunned={7}",
                NetworkObjectId, plateMax, _reactorMax, config.Armour.Value,
                Flag(config.Destructible.Value), config.RecoverySeconds.Value,
                Flag(enemyType.canDie), Flag(enemyType.canBeStunned)));
        }

        public override void HitEnemy(int force = 1,
            PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // The base hit runs on every machine; only a spawned server goes on to resolve damage.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (!IsServer || !IsSpawned)
            {
                return;
            }
            ReceiveHit(force, playerWhoHit, hitID);
        }

        private void ReceiveHit(int force, PlayerControllerB playerWhoHit, int hitID)
        {
            Type05State state = State;
            double clipNow = ServerNow;
            // A hit in Dormant, Shutdown, Dying or Dead is logged with a reason and dropped
            // without touching the health values; in Shutdown the log also gives the reboot time
            // _recoverAt.
            string skip = state.Phase == Type05Phase.Dormant
                ? "dormant"
                : state.Phase == Type05Phase.Shutdown
                    ? "offline"
                    : state.Phase == Type05Phase.Dying || state.Phase == Type05Phase.Dead
                        ? "dead"
                        : null;
            if (skip != null)
            {
                string deadline = state.Phase == Type05Phase.Shutdown
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F3}", _recoverAt)
                    : "-";
                Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[Type05] damage ignored robot={0} reason={1} force={2} deadline={3}",
                    NetworkObjectId, skip, force, deadline));
                return;
            }
            // Zero or negative force is dropped silently, but only after the phase check, so such
            // a hit on a dormant robot is still logged as ignored.
            if (force <= 0)
            {
                return;
            }
            // Centre of the body, half the agent height above the root; it stays the hit spot when
            // there is no aim ray to use.
            Vector3 body = transform.position + Vector3.up * agent.height * 0.5f;
            Vector3 core = _core.position;
            Vector3 spot = body;
            bool chest = false;
            string source = "unlocated";
            string missDistance = "-";
            // A null attacker, one in a vehicle animation, or one with no camera leaves chest
            // false and spot at the body, so the hit counts as elsewhere.
            if (playerWhoHit != null && playerWhoHit.inVehicleAnimation)
            {
                source = "vehicle";
            }
            else if (playerWhoHit != null && playerWhoHit.gameplayCamera != null)
            {
                source = "host-aim";
                Transform eye = playerWhoHit.gameplayCamera.transform;
                Type05Point origin = ToPoint(eye.position);
                Type05Point look = ToPoint(eye.forward);
                // RayMiss measures how far the core lies from the attacker's view ray, and IsChest
                // classifies the hit from that distance; spot becomes the point on the ray nearest
                // the body centre and later drives the choice of hurt variant.
                float miss = Type05DamageRules.RayMiss(origin, look, ToPoint(core));
                chest = Type05DamageRules.IsChest(miss);
                missDistance = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:F3}", miss);
                spot = ToVector(Type05DamageRules.ClosestOnRay(origin, look, ToPoint(body)));
            }

            Type05Config config = Plugin.ModConfig;
            float plate = state.PlateHealth;
            float reactor = state.ReactorHealth;
            // Only computes the new values from the old ones, force, zone and armour; nothing is
            // written to the state until WriteState, StartHurt or Deplete runs.
            Type05DamageRules.ApplyHit(plate, reactor, force, chest,
                config.Armour.Value, out float nextPlate, out float nextReactor);
            _hitSeq++;
            int playerId = playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1;
            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Type05] damage hit robot={0} seq={1} zoneSource={2} zone={3} force={4} "
                + "player={5} hitID={6} plate={7:F2}->{8:F2} reactor={9:F2}->{10:F2} "
                + "core=({11:F2},{12:F2},{13:F2}) miss={14}",
                NetworkObjectId, _hitSeq, source, chest ? "chest" : "elsewhere", force,
                playerId, hitID, plate, nextPlate, reactor, nextReactor,
                core.x, core.y, core.z, missDistance));
            // HitNotice is told whether this hit empties the reactor.
            HitNotice(playerWhoHit, hitID, nextReactor <= 0f);
            // An empty reactor credits the hitter and depletes the robot; the hurt reaction is
            // skipped, and Deplete writes the zeroed values together with the new phase.
            if (nextReactor <= 0f)
            {
                NoteDepletedBy(playerWhoHit);
                Deplete(state, clipNow);
                return;
            }
            // Both flags use the plate value from before this hit: a chest hit on an already bare
            // plate is passed as head, and a chest hit while the plate still held is passed as
            // willLand.
            bool head = chest && plate <= 0f;
            bool willLand = chest && plate > 0f;
            Type05State next = Type05ClipPlan.WithPools(state, nextPlate, nextReactor);
            // Returns a reason string or null, based on the hurt-animation switch, the phase,
            // stun, and the _nextHurt cooldown.
            string block = Type05DamageRules.HurtBlocked(config.HurtAnimations.Value,
                state.Phase, EnemyStun.IsStunned(this), clipNow, _nextHurt);
            Vector3 local = transform.InverseTransformPoint(spot);
            // SelectHurt may advance _movingCycle through ref; when it picks a clip, StartHurt
            // writes the new values together with the hurt phase.
            if (block == null && Type05DamageRules.SelectHurt(willLand, head, Planar(agent.velocity),
                config.MovementVariants.Value, ref _movingCycle, _random,
                Vector3.Distance(spot, body), Vector3.Distance(spot, _headBone.position),
                local.y, agent.height, local.x, out Type05Clip clip))
            {
                StartHurt(next, clip, clipNow);
                return;
            }
            // Reached when the reaction is blocked or no clip is chosen, so only the health values
            // change.
            WriteState(next);
            // A failed selection is logged only for a bare-plate chest hit, with reason core; an
            // unblocked non-chest miss stays silent.
            if (block != null || head)
            {
                Plugin.Log.LogInfo(string.Format(
                    "[Type05] damage reaction blocked robot={0} reason={1}",
                    NetworkObjectId, block ?? "core"));
            }
        }

        /// <summary>
        /// Clears any grab, then stores the stumble direction and speed, stops door work, stepping
        /// and sensing, sets _nextHurt from the clip length to throttle the next reaction, and
        /// writes the hurt phase in a single WritePhase.
        /// </summary>
        private void StartHurt(Type05State state, Type05Clip clip, double clipNow)
        {
            // The hit wins over a grab in progress.
            if (state.Phase == Type05Phase.Attacking)
            {
                AbortCatch("hurt", false);
                state = Type05ClipPlan.EndCatch(state);
            }
            Vector3 planar = agent.velocity;
            planar.y = 0f;
            float speed = planar.magnitude;
            // For example, a velocity of (3, 0, 4) gives speed 5 and direction (0.6, 0, 0.8); a
            // robot standing still gets a zero direction.
            _hurtDirection = speed > 0f ? planar / speed : Vector3.zero;
            _hurtSpeed = Type05DamageRules.StumbleSpeed(clip, speed);
            DoorEvent(Type05DoorEvent.Hurt, "hurt");
            AbortStep(clipNow);
            CancelSense("hurt", clipNow);
            // ClipLengths is indexed by the clip's enum value.
            float length = Plugin.ClipLengths[(int)clip];
            _nextHurt = Type05DamageRules.NextHurt(clipNow, length);
            // BeginHurt receives the loop clip and offset that ShownPose reports as shown for this
            // state at clipNow.
            ShownPose(in state, clipNow, out Type05Clip loop, out float offset);
            WritePhase(Type05ClipPlan.EndDoorOp(
                Type05ClipPlan.BeginHurt(state, clipNow, clip, loop, offset)));
            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Type05] damage reaction robot={0} clip={1} speed={2:F2} end={3:F3} next={4:F3}",
                NetworkObjectId, Type05ClipPlan.StateName(clip), _hurtSpeed, clipNow + length,
                _nextHurt));
        }

        /// <summary>
        /// Nothing happens without senses or while idle. A running verify has the scanner cue
        /// running, so it is stopped. A search ends its action. The hunt handle and pickup
        /// failure are cleared either way, and the outcome is reported as -1.
        /// </summary>
        private void CancelSense(string reason, double clipNow)
        {
            Type05SensePhase phase = State.SensePhase;
            if (_senses == null || phase == Type05SensePhase.Idle)
            {
                return;
            }
            if (phase == Type05SensePhase.Verifying)
            {
                StopCueGroupHost(Type05CueGroup.Scanner);
            }
            if (phase == Type05SensePhase.Searching)
            {
                EndSearchAction(reason, clipNow, false);
            }
            LogHuntCancel(reason);
            _hunt.ClearHandle();
            _pickupFailure = null;
            _senses.Outcome(-1, false, false);
        }

        private void Deplete(Type05State state, double clipNow)
        {
            // Destructible picks permanent death; otherwise the robot shuts down for
            // RecoverySeconds and then reboots.
            Type05Config config = Plugin.ModConfig;
            bool permanent = config.Destructible.Value;
            float recovery = config.RecoverySeconds.Value;
            float corpseLifetime = config.CorpseLifetimeSeconds.Value;
            NoteDepletion(clipNow);
            AbortCatch(permanent ? "dying" : "shutdown", false);
            state = Type05ClipPlan.EndCatch(state);
            // ReceiveHit does not skip Waking, so a hit can land here mid-reboot; the reboot flag
            // and any stumble speed are cleared before the new phase is written.
            _rebooting = false;
            _hurtSpeed = 0f;
            DoorEvent(permanent ? Type05DoorEvent.FinalDeath : Type05DoorEvent.Shutdown, permanent ? "dying" : "shutdown");
            AbortStep(clipNow);
            CancelSense(permanent ? "dying" : "shutdown", clipNow);
            _hearing?.Clear();
            if (inSpecialAnimationWithPlayer != null)
            {
                CancelSpecialAnimationWithPlayer();
            }
            // Doors are not opened while down; Reboot restores the multiplier from
            // enemyType.doorSpeedMultiplier.
            openDoorSpeedMultiplier = 0f;
            // Both values are forced to exactly zero, however far the hit overshot.
            state = Type05ClipPlan.WithPools(state, 0f, 0f);
            ShownPose(in state, clipNow, out Type05Clip loop, out float loopOffset);

            if (!permanent)
            {
                // _cycle counts shutdowns for the logs, and the stored position lets Reboot log
                // how far the robot drifted while down.
                _cycle++;
                _recoverAt = Type05DamageRules.RecoverAt(clipNow, recovery);
                _shutdownPosition = transform.position;
                WritePhase(Type05ClipPlan.EndDoorOp(
                    Type05ClipPlan.BeginShutdown(state, clipNow, loop, loopOffset)));
                Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[Type05] damage shutdown robot={0} cycle={1} start={2:F3} clipEnd={3:F3} "
                    + "recoverAt={4:F3} killCalls={5}",
                    NetworkObjectId, _cycle, clipNow,
                    clipNow + Plugin.ClipLengths[(int)Type05Clip.Shutdown],
                    _recoverAt, _killCalls));
                return;
            }
            // Kept until the Dead phase starts, when CorpseRemoveAt uses it.
            _corpseLifetime = corpseLifetime;
            WritePhase(Type05ClipPlan.EndDoorOp(
                Type05ClipPlan.BeginDying(state, clipNow, Type05Clip.FallStart, loop, loopOffset)));
            LogFinal(Type05Phase.Dying, Type05Clip.FallStart, clipNow);
        }

        // True while the damage state owns the robot; the caller then skips its
        // own machines for the tick.
        private bool UpdateDamage(double clipNow)
        {
            Type05State state = State;
            switch (state.Phase)
            {
                case Type05Phase.Hurt:
                    // The stumble moves the agent by direction times speed times the frame time
                    // each tick, and only while it is on the NavMesh.
                    if (_hurtSpeed > 0f && agent.isOnNavMesh)
                    {
                        agent.Move(_hurtDirection * (_hurtSpeed * Time.deltaTime));
                    }
                    // For example, a clip that starts at 10.0 and lasts 1.5 ends at 11.5;
                    // ContinueAfterStop is given 11.5 rather than the tick time, so the next state
                    // begins at the clip's exact end.
                    double clipEnd = state.ClipStartTime + Plugin.ClipLengths[(int)state.Clip];
                    if (clipNow >= clipEnd)
                    {
                        if (_hurtSpeed > 0f)
                        {
                            // The last bit of travel must land on the wire too.
                            ForceTransformSend();
                        }
                        _hurtSpeed = 0f;
                        ContinueAfterStop(SenseNext.FreshStop, clipEnd);
                    }
                    return true;

                case Type05Phase.Shutdown:
                    if (clipNow >= _recoverAt)
                    {
                        // Passed _recoverAt rather than clipNow, so the wake clip starts on
                        // schedule even when this tick runs late.
                        Reboot(_recoverAt);
                    }
                    return true;

                case Type05Phase.Waking:
                    // Waking without _rebooting returns false, which lets the caller's own
                    // machines run this tick.
                    if (_rebooting)
                    {
                        float wakeLength = Plugin.ClipLengths[(int)Type05Clip.Wake];
                        if (Type05ClipPlan.WakeDone(in state, clipNow, wakeLength))
                        {
                            _rebooting = false;
                            // The loop resumes from the exact end of the wake clip, not from the
                            // tick time.
                            StartLoop(state.ClipStartTime + wakeLength);
                            Type05State now = State;
                            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "[Type05] damage resumed robot={0} cycle={1} phase={2} sense={3}",
                                NetworkObjectId, _cycle, now.Phase, now.SensePhase));
                        }
                        return true;
                    }
                    return false;

                case Type05Phase.Dying:
                    double end = state.ClipStartTime + Plugin.ClipLengths[(int)state.Clip];
                    if (clipNow < end)
                    {
                        return true;
                    }
                    // Dying plays FallStart and then FallEnd, which starts at FallStart's end with
                    // no loop clip, passed as -1.
                    if ((Type05Clip)state.Clip == Type05Clip.FallStart)
                    {
                        WritePhase(Type05ClipPlan.BeginDying(state, end, Type05Clip.FallEnd, (Type05Clip)(-1), 0f));
                        LogFinal(Type05Phase.Dying, Type05Clip.FallEnd, end);
                        return true;
                    }
                    // HoldsFallForHandover can keep the robot in FallEnd past the clip's end.
                    if (HoldsFallForHandover())
                    {
                        return true;
                    }
                    // The server writes Dead, then FinalKill runs the base kill and the corpse
                    // removal time is set from the stored lifetime.
                    WritePhase(Type05ClipPlan.Dead(state));
                    DoorEvent(Type05DoorEvent.FinalDeath, "death");
                    FinalKill();
                    _corpseRemoveAt = Type05DamageRules.CorpseRemoveAt(clipNow, _corpseLifetime);
                    LogFinal(Type05Phase.Dead, Type05Clip.FallEnd, clipNow);
                    return true;

                case Type05Phase.Dead:
                    if (clipNow >= _corpseRemoveAt)
                    {
                        // Set to infinity so the despawn is requested once, even if this case runs
                        // again before the object leaves.
                        _corpseRemoveAt = double.PositiveInfinity;
                        Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "[Type05] damage corpse removed robot={0} at={1:F3}", NetworkObjectId, clipNow));
                        NetworkObject.Despawn(true);
                    }
                    return true;

                default:
                    return false;
            }
        }

        private void LogFinal(Type05Phase phase, Type05Clip clip, double at)
        {
            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Type05] damage final robot={0} phase={1} clip={2} at={3:F3} killCalls={4}",
                NetworkObjectId, phase, Type05ClipPlan.StateName(clip), at, _killCalls));
        }

        private void Reboot(double at)
        {
            // Logs the conditions during shutdown (drift from the stored position, lamp, door
            // multiplier), then restores doors and starts the wake clip.
            string lamp = _lamp != null ? Flag(_lamp.enabled) : "-";
            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Type05] damage gate robot={0} phase=Shutdown speed={1:F2} drift={2:F3} "
                + "senses=skipped lamp={3} doors={4:F2}",
                NetworkObjectId, Planar(agent.velocity),
                Vector3.Distance(transform.position, _shutdownPosition),
                lamp, openDoorSpeedMultiplier));
            openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
            _rebooting = true;
            // Only the reactor refills at reboot; the plate stays at zero.
            Type05State now = Type05ClipPlan.WithPools(State, 0f, _reactorMax);
            ShownPose(in now, at, out Type05Clip loop, out float loopOffset);
            now = Type05ClipPlan.BeginRebooting(now, at, loop, loopOffset);
            Vector3 pose = transform.position;
            // The reboot state carries the current position and yaw in its Transfer fields.
            now.TransferX = pose.x;
            now.TransferY = pose.y;
            now.TransferZ = pose.z;
            now.TransferYaw = transform.eulerAngles.y;
            WritePhase(now);
            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Type05] damage reboot robot={0} cycle={1} at={2:F3} plate={3:F2} reactor={4:F2}/{5:F2} "
                + "clip={6} pose=({7:F2},{8:F2},{9:F2}) yaw={10:F1} gen={11}",
                NetworkObjectId, _cycle, at, now.PlateHealth, now.ReactorHealth, _reactorMax,
                Type05ClipPlan.StateName(Type05Clip.Wake), pose.x, pose.y, pose.z, now.TransferYaw,
                now.TransferGeneration));
        }

        // True when the stun owns the tick.
        private bool UpdateStun(double clipNow)
        {
            StunEdge edge = EnemyStun.TrackStun(this, ref _wasStunned);
            if (edge != StunEdge.None)
            {
                // A predicted recovery time is shown only for a timed stun that has just started,
                // for example 50.0 plus a timer of 1.0 times a multiplier of 2 gives 52.000.
                string timer = edge == StunEdge.Started && stunnedIndefinitely <= 0
                    ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:F3}", clipNow + stunNormalizedTimer * enemyType.stunTimeMultiplier)
                    : "-";
                Plugin.Log.LogInfo(string.Format(
                    "[Type05] damage stun robot={0} edge={1} phase={2} recoverAt={3}",
                    NetworkObjectId, edge, State.Phase, timer));
            }
            // A stun that starts during door work interrupts that work.
            if (edge == StunEdge.Started && DoorBusy)
            {
                StunDoorWork(clipNow);
            }
            // While stunned, the agent is held every tick and the stun owns the tick.
            if (_wasStunned)
            {
                EnemyStun.HoldAgent(this);
                return true;
            }
            // The agent is released at the end of the stun only if the current motion step is
            // Walk.
            if (edge == StunEdge.Ended && _step == MotionStep.Walk)
            {
                EnemyStun.ReleaseAgent(this);
            }
            return false;
        }

        private void FinalKill()
        {
            // _finalKill is the server-side permission that KillEnemy checks; canDie is true only
            // for this call and is put back in finally, even if the kill throws.
            _finalKill = true;
            _killCalls++;
            enemyType.canDie = true;
            try
            {
                KillEnemyOnOwnerClient();
            }
            finally
            {
                enemyType.canDie = false;
            }
        }

        // Game entry points are observed and cannot pass this guard except while
        // the damage graph authorises terminal presentation.
        public override void KillEnemy(bool destroy = false)
        {
            // A robot already dead ignores any further kill.
            if (isEnemyDead)
            {
                return;
            }
            string machine = IsServer ? "host" : "client";
            // The server requires _finalKill; a client requires the replicated Dead phase.
            bool authorised = IsServer ? _finalKill : State.Phase == Type05Phase.Dead;
            if (!authorised)
            {
                // A client refused during Dying sets _killDeferred, and ApplyDamage calls
                // KillEnemy again once Dead arrives.
                bool deferred = !IsServer && State.Phase == Type05Phase.Dying;
                _killDeferred |= deferred;
                Plugin.Log.LogInfo(string.Format(
                    "[Type05] damage kill {0} robot={1} machine={2} phase={3}",
                    deferred ? "deferred" : "refused", NetworkObjectId, machine, State.Phase));
                return;
            }
            // The base kill runs with creatureAnimator set to null and canDie true; both are
            // restored in finally.
            Animator restore = creatureAnimator;
            creatureAnimator = null;
            enemyType.canDie = true;
            try
            {
                base.KillEnemy();
            }
            finally
            {
                enemyType.canDie = false;
                creatureAnimator = restore;
            }
            Plugin.Log.LogInfo(string.Format(
                "[Type05] damage killed robot={0} machine={1} killCalls={2}",
                NetworkObjectId, machine, IsServer ? _killCalls.ToString() : "-"));
        }

        private void ApplyDamage(in Type05State previous, in Type05State current, bool spawn)
        {
            // Shown HP follows the reactor through ShownHealth, and the plate mesh is visible only
            // while plate health is above zero.
            enemyHP = Type05DamageRules.ShownHealth(current.ReactorHealth);
            bool attached = current.PlateHealth > 0f;
            if (_plateRenderer != null)
            {
                _plateRenderer.enabled = attached;
            }
            // When the plate breaks, its slot gets one loose plate if debris is on and the slot is
            // empty; the log records spawned or disabled.
            if (Type05DamageRules.PlateBreaks(
                previous.PlateHealth, current.PlateHealth,
                previous.BodyIndex, current.BodyIndex, spawn))
            {
                int slot = PlateSlot(current.BodyIndex);
                if (current.PlateDebris && _loosePlates[slot] == null)
                {
                    DropLoosePlate(slot);
                }
                LogPlate(current.PlateDebris ? "spawned" : "disabled");
            }
            else if (spawn && !attached)
            {
                LogPlate("initially-bare");
            }
            // A join or relevance resync asks the state, not a remembered spark
            // instant.
            if (spawn)
            {
                float[] sparks = Type05DamageRules.SparkTimes(current.Phase, (Type05Clip)current.Clip);
                _sparkNext = sparks != null
                    ? Type05DamageRules.FirstSpark(sparks, (float)(ServerNow - current.ClipStartTime))
                    : 0;
            }
            else if (previous.Phase != current.Phase || previous.Clip != current.Clip)
            {
                _sparkNext = 0;
            }
            if (spawn || !previous.PlateHealth.Equals(current.PlateHealth)
                || !previous.ReactorHealth.Equals(current.ReactorHealth)
                || (previous.Phase != current.Phase
                    && (DamagePhase(previous.Phase) || DamagePhase(current.Phase))))
            {
                Plugin.Log.LogInfo(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "[Type05] damage sync robot={0} machine={1} plate={2:F2} reactor={3:F2} hp={4} phase={5} spawnApply={6}",
                    NetworkObjectId, IsServer ? "host" : "client", current.PlateHealth,
                    current.ReactorHealth, enemyHP, current.Phase, Flag(spawn)));
            }
            // Only a Dead state on a robot not yet marked dead goes further.
            if (current.Phase != Type05Phase.Dead || isEnemyDead)
            {
                return;
            }
            // A spawn into Dead is only presented as dead, without the kill path; a client with a
            // deferred kill runs KillEnemy now that Dead allows it.
            if (spawn)
            {
                PresentDead();
            }
            else if (!IsServer && _killDeferred)
            {
                _killDeferred = false;
                KillEnemy();
            }
        }

        private static bool DamagePhase(Type05Phase phase)
        {
            return phase == Type05Phase.Hurt || phase == Type05Phase.Shutdown
                || phase == Type05Phase.Dying || phase == Type05Phase.Dead;
        }

        private static int PlateSlot(int body)
        {
            // Bodies 0 to 7 keep their own slot; any other index, for example -1 or 8, shares slot
            // 8.
            return body < 0 || body >= 8
                ? 8
                : body;
        }

        private int LoosePlateCount()
        {
            int count = 0;
            for (int i = 0; i < _loosePlates.Length; i++)
            {
                if (_loosePlates[i] != null)
                {
                    count++;
                }
            }
            return count;
        }

        private void LogPlate(string debris)
        {
            // The layer is reported as 12, the same value DropLoosePlate assigns.
            Plugin.Log.LogInfo(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "[Type05] damage plate robot={0} attached=false debris={1} layer={2} count={3}",
                NetworkObjectId, debris, 12, LoosePlateCount()));
        }

        private void PresentDead()
        {
            // Marks the robot dead locally and turns off its scan collider and nav agent, without
            // going through the base kill.
            isEnemyDead = true;
            ScanNodeProperties scan = GetComponentInChildren<ScanNodeProperties>();
            Collider scanCollider = scan != null ? scan.GetComponent<Collider>() : null;
            if (scanCollider != null)
            {
                scanCollider.enabled = false;
            }
            if (agent != null)
            {
                agent.enabled = false;
            }
        }

        private void UpdateDamagePresentation()
        {
            Type05State state = State;
            // Sparks play only with the electrical fault on and a core present, and only for
            // phases and clips that have a spark table.
            if (!state.ElectricalFault || _core == null)
            {
                return;
            }
            float[] sparks = Type05DamageRules.SparkTimes(state.Phase, (Type05Clip)state.Clip);
            if (sparks == null)
            {
                return;
            }
            float local = (float)(ServerNow - state.ClipStartTime);
            // Plays every spark whose time has passed; for sparks {0.2, 0.5} at 0.6 s with the
            // index at 0, both play and the index becomes 2.
            while (_sparkNext < sparks.Length && sparks[_sparkNext] <= local)
            {
                Type05Body.PlaySpark(_core.position, _core);
                _sparkNext++;
            }
        }

        private void DropLoosePlate(int slot)
        {
            if (_plateRenderer == null)
            {
                return;
            }
            Transform source = _plateRenderer.transform;
            Vector3 scale = source.lossyScale;
            Mesh mesh;
            // A skinned plate is baked into a new mesh that _loosePlateMeshes owns until
            // CleanupLoosePlates destroys it, and its scale stays at one; a plain plate shares its
            // existing mesh and keeps the source's world scale.
            if (_plateRenderer is SkinnedMeshRenderer skinned)
            {
                Mesh baked = new Mesh { name = "Type05LoosePlate" };
                skinned.BakeMesh(baked);
                baked.RecalculateBounds();
                _loosePlateMeshes[slot] = baked;
                mesh = baked;
                scale = Vector3.one;
            }
            else
            {
                MeshFilter source_filter = _plateRenderer.GetComponent<MeshFilter>();
                mesh = source_filter != null ? source_filter.sharedMesh : null;
            }
            // With no usable mesh, no loose object is made and the slot stays empty.
            if (mesh == null)
            {
                return;
            }
            GameObject loose = new GameObject("Type05LoosePlate") { layer = 12 };
            _loosePlates[slot] = loose;
            loose.transform.SetPositionAndRotation(source.position, source.rotation);
            loose.transform.localScale = scale;
            loose.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer cloneRenderer = loose.AddComponent<MeshRenderer>();
            cloneRenderer.sharedMaterials = _plateRenderer.sharedMaterials;

            Texture release;
            // A blood coat is taken for the current BloodLevel, and any coat already held by this
            // slot is released before the new one is stored.
            RenderTexture coat = _bloodCoat?.AcquirePlate(State.BloodLevel, out release);
            ReleaseLoosePlateCoat(slot);
            if (coat != null)
            {
                _loosePlateCoats[slot] = coat;
                Type05BloodCoat.SetBaseMap(cloneRenderer, 0, coat);
            }

            BoxCollider collider = loose.AddComponent<BoxCollider>();
            Bounds bounds = mesh.bounds;
            collider.center = bounds.center;
            collider.size = bounds.size;
            collider.includeLayers = 855638016;
            collider.excludeLayers = 1074790912;

            Rigidbody rigidbody = loose.AddComponent<Rigidbody>();
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // The plate leaves at 0.635 forward and 0.381 down, with a random spin of up to 45
            // degrees per second on each axis.
            rigidbody.velocity = transform.forward * 0.635f + Vector3.down * 0.381f;
            const float maxAngular = 45f * Mathf.Deg2Rad;
            rigidbody.angularVelocity = new Vector3(
                UnityEngine.Random.Range(-maxAngular, maxAngular),
                UnityEngine.Random.Range(-maxAngular, maxAngular),
                UnityEngine.Random.Range(-maxAngular, maxAngular));
        }

        private void OnNetworkDespawnDamage()
        {
            CleanupLoosePlates(true);
        }

        private void CleanupLoosePlates(bool log)
        {
            // The count is taken before anything is destroyed, so the log reports how many loose
            // plates existed.
            int count = LoosePlateCount();
            for (int i = 0; i < _loosePlates.Length; i++)
            {
                if (_loosePlates[i] != null)
                {
                    Destroy(_loosePlates[i]);
                }
                if (_loosePlateMeshes[i] != null)
                {
                    Destroy(_loosePlateMeshes[i]);
                }
                ReleaseLoosePlateCoat(i);
                _loosePlates[i] = null;
                _loosePlateMeshes[i] = null;
            }
            if (log)
            {
                Plugin.Log.LogInfo(string.Format(
                    "[Type05] damage cleanup robot={0} loosePlate={1}", NetworkObjectId, count));
            }
        }

        private void ReleaseLoosePlateCoat(int slot)
        {
            // The coat is released, then the slot is set to null; an empty slot is simply set to
            // null again.
            if (_loosePlateCoats[slot] is object)
            {
                Type05BloodAssets.Release(_loosePlateCoats[slot]);
            }
            _loosePlateCoats[slot] = null;
        }
    }
}
