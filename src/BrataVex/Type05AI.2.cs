/*
 * Runs the robot's footstep blood prints, the shared list of live robots and the bodies they
 * occupy, and the server side of its catch attack. A footstep raycasts under the foot, keeps the
 * nearest solid floor, rejects missing, steep or watery ground and prints placed too close
 * together, then places a pooled print and spends one unit of the blood budget. On network spawn
 * the server takes a spawn decision from Type05Wake. That decision makes the robot the mind on a
 * body, holds it dormant, raises it in place, or marks it declined for despawn. Later handovers
 * arrive as state changes, and ApplyBodies turns them into pose snaps and body refreshes on every
 * peer. AdmitCatch snapshots config and picks an action; UpdateCatch and StepCatch then play that
 * action's timeline effects against the victim, while GuardCatch and PinCatchRoot keep the robot
 * anchored and abort on stun or a lost victim.
 */
using System;
using System.Globalization;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using BrataVex.World;
using Random = UnityEngine.Random;

namespace BrataVex
{
    /// <summary>
    /// One robot, server authoritative: body handover, blood prints and the catch.
    /// </summary>
    public sealed partial class Type05AI : EnemyAI
    {
        /// <summary>
        /// Handles one footstep event. Side 1 is the left foot, side 2 the right, and any other
        /// value alternates from the previous step. Each placed print costs one unit of
        /// _bloodBudget, so the budget is the number of prints still allowed.
        /// </summary>
        private void OnBloodStep(byte side)
        {
            // With no budget left, or with the print assets not ready, nothing changes, and that
            // includes the foot alternation.
            if (_bloodBudget <= 0 || !Type05BloodAssets.PrintsReady)
            {
                return;
            }

            bool foot = side switch
            {
                2 => false,
                1 => true,
                _ => !_bloodStepLeft
            };
            // This is stored before any rejection below, so a rejected step still flips which foot
            // an unlabelled event uses next.
            _bloodStepLeft = foot;
            // Index 0 is the left foot and 1 the right; the same index selects that foot's spacing
            // history further down.
            int index = foot ? 0 : 1;
            Transform socket = _bloodFeet[index];
            if (socket == null)
            {
                return;
            }

            Vector3 hips = transform.position;
            // Nudges the sampling point slightly forward and outward to the foot's own side, with
            // the left foot shifted toward -right.
            Vector3 from = socket.position + transform.forward * 0.0938276f
                + transform.right * (foot ? -0.009652f : 0.009652f);
            // The ray starts at least 0.254 above the foot and at least 0.508 above the root; for
            // example, root y 0 and foot y 0.1 give a start height of 0.508.
            Vector3 head = new Vector3(from.x, Mathf.Max(from.y + 0.254f,
                hips.y + 0.508f), from.z);
            // The ray ends 0.6096 below the root, so with the example start its length is 0.508 +
            // 0.6096 = 1.1176.
            float distance = head.y - (hips.y - 0.6096f);
            // All layers and triggers are hit so that water triggers show up; solid floor is
            // filtered out of the same results below.
            int count = Physics.RaycastNonAlloc(head, Vector3.down, BloodHits, distance,
                ~0, QueryTriggerInteraction.Collide);
            // Floor layers come from the round's collision mask; the literal is the fallback when
            // no round instance exists.
            int solid = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : -5;
            int chosen = -1;
            // When the hit buffer is full, nearer hits may have been dropped, so the loop does not
            // run and the step is treated as a miss.
            for (int i = 0; i < count && count < BloodHits.Length; i++)
            {
                Collider collider = BloodHits[i].collider;
                // Keeps the nearest non-trigger hit whose layer is in the floor mask.
                if (!collider.isTrigger && (solid & (1 << collider.gameObject.layer)) != 0
                    && (chosen < 0 || BloodHits[i].distance < BloodHits[chosen].distance))
                {
                    chosen = i;
                }
            }

            bool water = false;
            // Water triggers count when they are hit no farther along the ray than 0.1 past the
            // chosen floor. For example, a floor at 0.9 admits water hits up to 1.0, including any
            // above the floor.
            float coplanar = chosen >= 0 ? BloodHits[chosen].distance + 0.1f : 0f;
            for (int i = 0; i < count && chosen >= 0 && !water; i++)
            {
                water = BloodHits[i].distance <= coplanar && IsWater(BloodHits[i].collider);
            }

            // A second check looks for water triggers touching the contact point that the ray
            // itself did not register.
            if (chosen >= 0 && !water)
            {
                water = WaterAround(BloodHits[chosen].point);
            }

            char side_ = foot ? 'L' : 'R';
            Vector3 normal = chosen >= 0 ? BloodHits[chosen].normal : Vector3.up;
            // With no hit the normal defaults to straight up, so rejection in that case rests on
            // the hit flag rather than on the slope.
            if (!Type05BloodRules.FloorAccepts(chosen >= 0, normal.y, water))
            {
                // The log reason is chosen here separately from FloorAccepts: no hit logs miss, an
                // up component under 0.65 logs steep, and anything else logs water.
                string reason = chosen < 0 ? "miss" : normal.y < 0.65f ? "steep" : "water";
                Plugin.Log.LogInfo($"[Type05] blood-print robot={NetworkObjectId} side={side_} remaining={_bloodBudget} reason={reason}");
                return;
            }

            Vector3 point = BloodHits[chosen].point;
            float now = Time.time;
            // Spacing is judged per foot against that foot's last print position and age, so left
            // and right prints are never compared with each other.
            if (Type05BloodRules.TooClose(_bloodHasPrint[index], ToPoint(_bloodPrintAt[index]),
                now - _bloodPrintTime[index], ToPoint(point)))
            {
                Plugin.Log.LogInfo($"[Type05] blood-print robot={NetworkObjectId} side={side_} remaining={_bloodBudget} reason=spacing");
                return;
            }

            // The next frame comes from the previous one plus a random value of 0, 1 or 2; the int
            // overload of Random.Range excludes its upper bound.
            int frame = Type05BloodRules.NextFrame(_bloodFrame, Random.Range(0, 3));
            // Each print's brightness is drawn between LampVolumetricDimmer and full strength.
            float dimmer = Random.Range(LampVolumetricDimmer, 1f);
            // The pool is created with the first placed print and set back to null by
            // ReleaseBlood.
            _bloodPrints ??= new Type05FootprintPool();
            // The budget passed in is the value before this print is spent.
            _bloodPrints.Place(point, normal, transform.forward, frame, _bloodBudget, dimmer, now);
            _bloodBudget--;
            _bloodFrame = frame;
            // These are recorded only after a print is placed, so rejected steps never move the
            // spacing reference.
            _bloodHasPrint[index] = true;
            _bloodPrintAt[index] = point;
            _bloodPrintTime[index] = now;
            Plugin.Log.LogInfo($"[Type05] blood-print robot={NetworkObjectId} side={side_} remaining={_bloodBudget} frame={frame}");
        }

        /// <summary>
        /// Looks for water triggers within a 0.05 radius of the contact. A completely full overlap
        /// buffer is taken as water, so a crowded spot blocks the print.
        /// </summary>
        private static bool WaterAround(Vector3 point)
        {
            int count = Physics.OverlapSphereNonAlloc(point, 0.05f,
                BloodWaterOverlaps, ~0, QueryTriggerInteraction.Collide);
            bool water = count == BloodWaterOverlaps.Length;
            for (int i = 0; i < count && !water; i++)
            {
                water = IsWater(BloodWaterOverlaps[i]);
            }

            return water;
        }

        /// <summary>
        /// Water is recognised only on trigger colliders that carry a QuicksandTrigger with its
        /// isWater flag set.
        /// </summary>
        private static bool IsWater(Collider collider)
        {
            return collider.isTrigger && collider.TryGetComponent(out QuicksandTrigger trigger) && trigger.isWater;
        }

        /// <summary>
        /// Tears down this robot's blood visuals and sets the budget to zero, so later footsteps
        /// stop at the first check in OnBloodStep.
        /// </summary>
        private void ReleaseBlood(string reason)
        {
            // Loose plate coats are released on every call, even when no coat, pool or drip
            // exists.
            for (int side = 0; side < _loosePlateCoats.Length; side++)
            {
                ReleaseLoosePlateCoat(side);
            }

            if (_bloodCoat == null && _bloodPrints == null && _bloodDrip == null)
            {
                return;
            }

            // The counts are read before release, so the log reports what was still active.
            int prints = _bloodPrints != null ? _bloodPrints.Active : 0;
            int drops = _bloodDrip != null ? _bloodDrip.ActiveDrops : 0;
            _bloodCoat?.Release();
            _bloodPrints?.Release();
            _bloodDrip?.Release();
            _bloodCoat = null;
            _bloodPrints = null;
            _bloodDrip = null;
            _bloodBudget = 0;
            Plugin.Log.LogInfo(
                $"[Type05] blood-release robot={NetworkObjectId} reason={reason} prints={prints} drops={drops} composites={Type05BloodAssets.CompositeCount}");
        }

        /// <summary>
        /// Whether any living robot names the given body.
        /// </summary>
        internal static bool AnyNamesBody(int body)
        {
            // This is a linear scan over the shared Live list; null entries are skipped, not
            // removed.
            for (int i = 0; i < Live.Count; i++)
            {
                Type05AI ai = Live[i];
                if (ai != null && ai.State.BodyIndex == body)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Despawn every robot the host still holds and return how many were removed.
        /// </summary>
        internal static int DespawnAll()
        {
            int removed = 0;
            // Walks backward, so if a despawn removes its own entry from Live, the entries still
            // to visit keep their indices.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Type05AI ai = Live[i];
                // Only spawned robots owned by this server are despawned and counted; any other
                // entries are just cleared from Live below.
                if (ai != null && ai.IsServer && ai.IsSpawned)
                {
                    // The flag is set before the despawn so that it is already in place while the
                    // despawn runs.
                    ai.removedPowerLevel = true;
                    ai.NetworkObject.Despawn();
                    removed++;
                }
            }

            // Live is emptied even of entries that were not despawned here.
            Live.Clear();
            return removed;
        }

        /// <summary>
        /// Start waking on the body the robot currently names.
        /// </summary>
        internal void BeginWaking()
        {
            // Reads the state once, so the body index and the state given to the plan agree.
            Type05State state = State;
            WriteState(Type05ClipPlan.BeginWaking(state, ServerNow, state.BodyIndex));
        }

        private void OnNetworkSpawnBodies()
        {
            // The agent no longer drives the transform; position and rotation are set by this code
            // instead.
            if (agent != null)
            {
                agent.updatePosition = false;
                agent.updateRotation = false;
            }

            // Every peer registers the robot, so Live also lists client copies.
            Live.Add(this);
            if (IsServer)
            {
                DecideSpawn();
            }
            else if (State.BodyIndex != -1
                && State.Phase is Type05Phase.Dormant or Type05Phase.Waking)
            {
                // A client that spawns the robot while it lies dormant or is waking on a body
                // starts from the synced handover pose, not from the spawn position.
                Type05State state = State;
                transform.SetPositionAndRotation(new Vector3(state.TransferX, state.TransferY, state.TransferZ),
                    Quaternion.Euler(0f, state.TransferYaw, 0f));
            }

            // Seeding both vanilla yaw values with the current heading stops rotation smoothing
            // from turning the robot from a stale angle.
            float yaw = transform.eulerAngles.y;
            VanillaEnemyYaw.Target(this) = yaw;
            VanillaEnemyYaw.Previous(this) = yaw;
        }

        private void DecideSpawn()
        {
            // A decision that Type05Wake reserved for this spawn is used first; otherwise the
            // spawn is reported as unannounced and that call decides.
            Type05SpawnDecision decision = Type05Wake.TryTake(out Type05SpawnDecision reserved)
                ? reserved
                : Type05Wake.OnUnannouncedSpawn();
            Type05State state = Type05State.Initial;
            switch (decision.Outcome)
            {
                case Type05SpawnOutcome.WakeNow:
                    // WakeNow and Hold both put the robot on the chosen body and make it the mind;
                    // they differ only in whether it starts waking or lies dormant.
                    state = BecomeMindAt(decision.Body, state);
                    WriteState(Type05ClipPlan.BeginWaking(state, ServerNow, decision.Body));
                    break;

                case Type05SpawnOutcome.Hold:
                    state = BecomeMindAt(decision.Body, state);
                    WriteState(Type05ClipPlan.Dormant(state, ServerNow, decision.Body));
                    break;

                // RiseInPlace wakes where the robot spawned, with no body (index -1) and the
                // initial state's transfer pose left unchanged.
                case Type05SpawnOutcome.RiseInPlace:
                    BecomeMind();
                    WriteState(Type05ClipPlan.BeginWaking(state, ServerNow, -1));
                    break;

                // Any other outcome marks the robot declined, and StartBodies then despawns it on
                // the server.
                default:
                    _declined = true;
                    Plugin.Log.LogInfo($"[Type05] robot spawn declined ({decision.Outcome}, {decision.Source}); it removes itself.");
                    break;
            }

            // A forced mind gets the same removedPowerLevel flag that DespawnAll sets.
            if (_isMind && decision.Source == Type05SpawnSource.Forced)
            {
                removedPowerLevel = true;
            }
        }

        /// <summary>
        /// Marks this robot as the mind and registers it with Type05Wake; OnNetworkDespawnBodies
        /// reports its removal back.
        /// </summary>
        private void BecomeMind()
        {
            _isMind = true;
            Type05Wake.SetMind(this);
        }

        /// <summary>
        /// Moves the robot to the body's stored pose when one exists, switches that body to Active,
        /// starts its ledger, and copies the resulting transform into the state's transfer pose. If
        /// no pose is stored, the transfer pose is the robot's current transform.
        /// </summary>
        private Type05State BecomeMindAt(int body, Type05State state)
        {
            BecomeMind();
            if (Type05Bodies.TryGetPose(body, out Vector3 position, out float yaw))
            {
                transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            }

            if (Type05Body.TryGet(body, out Type05Body presence))
            {
                var bodyState = presence.State;
                bodyState.Mode = Type05BodyMode.Active;
                presence.WriteState(bodyState);
            }

            StartLedger(body);
            Vector3 from = transform.position;
            state.TransferX = from.x;
            state.TransferY = from.y;
            state.TransferZ = from.z;
            state.TransferYaw = transform.eulerAngles.y;
            return state;
        }

        /// <summary>
        /// Server-only clean-up for a robot that DecideSpawn declined; clients and accepted robots
        /// return at once.
        /// </summary>
        private void StartBodies()
        {
            if (!IsServer || !_declined)
            {
                return;
            }

            removedPowerLevel = true;
            if (NetworkObject != null && NetworkObject.IsSpawned)
            {
                NetworkObject.Despawn();
            }
        }

        /// <summary>
        /// Applies handover and body changes on every client, the host included.
        /// </summary>
        private void ApplyBodies(in Type05State previous, in Type05State state, bool spawn)
        {
            // On the first apply there is no previous state to compare with, so only the current
            // body is refreshed.
            if (spawn)
            {
                LogTransfer("none", state, true);
                Type05Body.RefreshLocal(state.BodyIndex);
                return;
            }

            // A new transfer generation is treated as a handover even when the body index has not
            // changed.
            if (previous.TransferGeneration != state.TransferGeneration)
            {
                ApplyTransfer(previous.TransferGeneration, state);
            }

            // Both the old and the new body are refreshed, so the body being left and the one
            // being taken update together.
            if (previous.BodyIndex != state.BodyIndex)
            {
                Type05Body.RefreshLocal(previous.BodyIndex);
                Type05Body.RefreshLocal(state.BodyIndex);
            }
        }

        private void ApplyTransfer(int previousGeneration, in Type05State state)
        {
            // Only clients snap to the synced pose here. Setting serverPosition as well points
            // vanilla's position interpolation at the new spot.
            if (!IsServer)
            {
                var pose = new Vector3(state.TransferX, state.TransferY, state.TransferZ);
                transform.SetPositionAndRotation(pose, Quaternion.Euler(0f, state.TransferYaw, 0f));
                serverPosition = pose;
                VanillaEnemyYaw.Target(this) = state.TransferYaw;

                // Settle vanilla's movement smoothing so the robot stands on its new
                // body at once.
                SettleVanillaVelocity();
            }

            // The presentation is reset on every peer, the host included.
            ResetPresentation();
            LogTransfer(previousGeneration.ToString(CultureInfo.InvariantCulture), state, false);
        }

        private void SettleVanillaVelocity()
        {
            // The flag is set before the lookup, so a failed lookup is not retried and its error
            // is logged only once.
            if (!_vanillaVelocityLooked)
            {
                _vanillaVelocityLooked = true;

                // EnemyAI.tempVelocity is not public; reach it by reflection.
                FieldInfo field = AccessTools.Field(typeof(EnemyAI), "tempVelocity");
                if (field != null && field.FieldType == typeof(Vector3))
                {
                    // Caches a field reference, so later calls write the field without reflection.
                    _vanillaVelocity = AccessTools.FieldRefAccess<EnemyAI, Vector3>(field);
                }
                else
                {
                    Plugin.Log.LogError(
                        "[Type05] EnemyAI.tempVelocity is missing; a client's robot snaps to a new body without settling vanilla's smoothing.");
                }
            }

            if (_vanillaVelocity != null)
            {
                // Zeroing the velocity keeps vanilla smoothing from carrying the robot on from its
                // old position.
                _vanillaVelocity.Invoke(this) = Vector3.zero;
            }
        }

        private void LogTransfer(string previousGeneration, in Type05State state, bool spawn)
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] handover apply robot {NetworkObjectId} (server time {ServerNow:F3}): gen {previousGeneration} -> {state.TransferGeneration}, body {state.BodyIndex}, pose ({state.TransferX:F2}, {state.TransferY:F2}, {state.TransferZ:F2}) yaw {state.TransferYaw:F1}, spawn {Flag(spawn)}"));
        }

        /// <summary>
        /// Reports the mind's removal to Type05Wake along with the body it held, then refreshes
        /// that body locally on every peer.
        /// </summary>
        private void OnNetworkDespawnBodies()
        {
            Live.Remove(this);
            if (IsServer && _isMind)
            {
                Type05Wake.OnMindRemoved(this, State.BodyIndex);
            }

            Type05Body.RefreshLocal(State.BodyIndex);
        }

        /// <summary>
        /// A catch holds while the server tracks one or while the synced phase is Attacking, so
        /// clients see it through the phase alone.
        /// </summary>
        private bool CatchHolds => _catchLive || State.Phase == Type05Phase.Attacking;
        /// <summary>
        /// Busy also covers a low grab in progress.
        /// </summary>
        internal bool CatchBusy => CatchHolds || LowGrabActive;

        /// <summary>
        /// At session start both stores are dropped; otherwise any existing ones are emptied and
        /// kept.
        /// </summary>
        internal static void ResetCatchHistory(bool sessionStart)
        {
            if (sessionStart)
            {
                _catchHistory = null;
                _catchSpares = null;
            }
            else
            {
                _catchHistory?.Clear();
                _catchSpares?.Clear();
            }
        }

        /// <summary>
        /// With no spare record yet, nobody is spared.
        /// </summary>
        internal static bool CatchSpared(int slot, ulong clientId)
        {
            return _catchSpares != null && _catchSpares.Spared(slot, clientId, RuleNow);
        }

        private bool CatchTargetable(int slot, PlayerControllerB player)
        {
            // Combines vanilla targetability with the spare rule for this slot and client.
            return Type05CatchRules.Targetable(PlayerIsTargetable(player, false, false, true), CatchSpared(slot, player.actualClientId));
        }

        internal void SendCatchStatus(int serial, Type05CatchStatus status)
        {
            // The status reaches the server only while this object is spawned; otherwise it is
            // dropped.
            if (IsSpawned)
            {
                CatchStatusServerRpc(serial, (byte)status);
            }
        }

        public override void CancelSpecialAnimationWithPlayer()
        {
            // Only the spawned server aborts the catch, and it logs the reason as teleport when
            // the held victim is mid-teleport. The local hold cancel and the base call run on
            // every peer.
            if (IsServer && IsSpawned)
            {
                AbortCatch(Type05VictimHold.Teleporting(VictimRpc.FromSlot(_catchSlot)) ? "teleport" : "cancel", true);
            }

            if (_victimHold != null)
            {
                _victimHold.CancelLocal();
            }

            base.CancelSpecialAnimationWithPlayer();
        }

        private void OnNetworkSpawnCatch()
        {
            // The grab socket, collision box and victim hold are looked up once at spawn; the box
            // and the hold may be null and are checked before use.
            _grabSocket = PrefabPrep.FindChildRecursive(transform, "Socket_Grab_R", false);
            Transform collision = transform.Find("Collision");
            _collisionBox = collision != null ? collision.GetComponent<BoxCollider>() : null;
            _victimHold = GetComponent<Type05VictimHold>();
            if (_victimHold != null)
            {
                _victimHold.Bind(this, _grabSocket);
            }
        }

        private void ReleaseCatchHere(string reason)
        {
            // Only a live catch is logged and closed; the victim hold is released either way.
            if (_catchLive)
            {
                LogCatchAbort(reason);
                CloseCatch(reason, false);
            }

            if (_victimHold != null)
            {
                _victimHold.Release(reason);
            }
        }

        /// <summary>
        /// On the normal path, sight counts as sensing, reach comes from the hunt rules, and the
        /// catch is not a low grab.
        /// </summary>
        private void TryAdmitCatch(bool visible, float distance, double clipNow)
        {
            AdmitCatch(visible, Type05HuntMind.InReach(true, distance), false, distance, clipNow);
        }

        private void AdmitCatch(bool sensed, bool inReach, bool lowGrab, float distance, double clipNow)
        {
            // The victim comes from the hunt target, and its slot and client id must still belong
            // to the same connected player.
            int slot = _hunt.Slot;
            ulong actual = _hunt.ClientId;
            PlayerControllerB victim = VictimRpc.FromSlot(slot);
            // currentClient requires that the slot's player is still the hunted client, still
            // connected, and not the host dummy; the player state checks below only count for such
            // a player.
            bool currentClient = victim != null && victim.actualClientId == actual
                && NetworkManager.ConnectedClients.ContainsKey(actual) && !VictimRpc.IsHostDummy(victim);
            // This is evaluated before the rules, so a stale pickup failure is cleared even when
            // another refusal wins.
            string cachedPickup = PickupRetry(slot, actual, victim);
            // A rule refusal takes precedence; the remembered pickup failure is used only when the
            // rules admit the catch.
            string refusal = Type05CatchRules.AdmitRefusal(
                CatchHolds,
                Plugin.CatchTimelines != null,
                currentClient,
                currentClient && victim.isPlayerDead,
                currentClient && victim.isPlayerControlled,
                currentClient && (victim.inAnimationWithEnemy != null || victim.inSpecialInteractAnimation),
                currentClient && CatchSpared(slot, actual),
                sensed,
                inReach)
                ?? cachedPickup;
            if (refusal != null)
            {
                // A refusal is logged only when its reason changes, so one repeated every tick is
                // logged once.
                if (refusal != _catchRefusal)
                {
                    _catchRefusal = refusal;
                    Plugin.Log.LogInfo(FormattableString.Invariant(
                        $"[Type05] catch refused robot {NetworkObjectId} slot {slot} actual {actual} reason {refusal} distance {distance:F2}"));
                }
                return;
            }

            _catchRefusal = null;
            // Stops stepping and sensing before the catch takes over the robot.
            AbortStep(clipNow);
            CancelSense("catch", clipNow);
            Vector3 robot = transform.position;
            Vector3 feet = victim.transform.position;
            // Faces the victim on the horizontal plane only.
            Vector3 toVictim = feet - robot;
            toVictim.y = 0f;
            // Below a squared distance of 0.000001 (about 1 mm) the direction is undefined, so the
            // current forward is kept as the direction.
            if (toVictim.sqrMagnitude > 0.000001f)
            {
                toVictim.Normalize();
                transform.rotation = Quaternion.Euler(0f, Type05CatchRules.DirectionYaw(toVictim.x, toVictim.z), 0f);
            }
            else
            {
                toVictim = transform.forward;
            }

            // Sends the new facing to clients at once.
            ForceTransformSend();
            // The serial identifies this catch in the synced state and in status messages sent
            // back by clients.
            _catchSerial++;
            // Config values are copied into catch fields now, so changes made during the catch do
            // not affect it.
            Type05Config config = Plugin.ModConfig;
            _catchThrowDamage = config.ThrowDamage.Value;
            _catchSlapDamage = config.SlapDamage.Value;
            _catchThrowSlowSeconds = config.ThrowSlowSeconds.Value;
            _catchSlapSlowSeconds = config.SlapSlowSeconds.Value;
            _catchThrowDistance = config.ThrowDistance.Value;
            _catchThrowSpeed = config.ThrowSpeed.Value;
            _catchThrowLift = config.ThrowLift.Value;
            _catchTurnSpeed = config.ThrowTurnSpeed.Value;
            bool fatalAttacks = config.FatalAttacks.Value;
            bool killOnFirstGrab = config.KillOnFirstGrab.Value;
            bool executionAfterThrow = config.ExecutionAfterThrow.Value;
            int executionHealthPercent = config.ExecutionHealthPercent.Value;
            Transform head = victim.gameplayCamera != null ? victim.gameplayCamera.transform : victim.transform;
            // Compares the yaw of the direction from the victim's head to the robot's eye with the
            // yaw of the head itself.
            Vector3 victimToRobot = SightEye.position - head.position;
            float sight = Type05CatchRules.YawDifference(Type05CatchRules.DirectionYaw(victimToRobot.x, victimToRobot.z), head.eulerAngles.y);
            bool underCover = UnderCover(victim, feet, out bool overhead);
            // Overhead cover counts as crouching when the action is selected.
            bool crouching = victim.isCrouching || overhead;
            bool congested = StandingRoomBlocked(victim, robot, toVictim);
            // Whether this player survived an earlier catch, read from the history; with no
            // history, the answer is no.
            bool survived = _catchHistory != null && _catchHistory.Survived(slot, actual);
            // A low grab never becomes an execution.
            bool execution = !lowGrab && Type05CatchRules.ExecutionCandidate(
                fatalAttacks,
                killOnFirstGrab,
                executionAfterThrow,
                survived,
                victim.health,
                executionHealthPercent);
            // A low grab always uses the low throw; other catches choose an action from the
            // context and the robot's random source.
            _catchAction = lowGrab
                ? Type05CatchAction.LowThrow
                : Type05CatchRules.Select(
                    sight,
                    crouching,
                    underCover,
                    execution,
                    config.ContextualAttacks.Value,
                    congested,
                    _random);
            _catchLow = lowGrab;
            // The action indexes Plugin.CatchTimelines, which the admission rules required to be
            // non-null.
            _catchCursor.Begin(Plugin.CatchTimelines[(int)_catchAction]);
            _catchLive = true;
            _catchSlot = slot;
            _catchClientId = actual;
            // Resets per-catch progress: nothing has been picked up, damaged, killed, launched or
            // landed yet.
            _catchStage = Type05CatchStage.Reserved;
            _catchDamageSent = false;
            _catchKillSent = false;
            _catchLaunchTime = 0d;
            _catchLanded = false;
            _catchLandedAt = 0d;
            _catchFeet = feet;
            // _catchRoot is the position that PinCatchRoot holds the robot at during the attack.
            _catchRoot = robot;
            Type05State state = State;
            // The attack clip starts from the pose currently shown, which gives the transition its
            // entry clip and offset.
            ShownPose(state, clipNow, out Type05Clip entryClip, out float entryOffset);
            // Writes Attacking together with the catch serial, slot, client and the Reserved stage
            // in a single state change.
            WritePhase(Type05ClipPlan.WithCatch(
                Type05ClipPlan.BeginAttacking(state, clipNow, Type05CatchRules.Clip(_catchAction), entryClip, entryOffset),
                _catchSerial, slot, actual, Type05CatchStage.Reserved));
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] catch start robot {NetworkObjectId} serial {_catchSerial} slot {slot} actual {actual} action {_catchAction} distance {distance:F2} yawDiff {sight:F1} low {Flag(crouching)} blocked {Flag(congested)} execute {(execution ? 1 : 0)} survived {(survived ? 1 : 0)} health {victim.health} threshold {executionHealthPercent} firstGrab {(killOnFirstGrab ? 1 : 0)} fatal {(fatalAttacks ? 1 : 0)} cover {(underCover ? 1 : 0)}"));
            // The box size in world space, used only for the log; it is zero when there is no
            // collision box.
            Vector3 box = _collisionBox != null ? Vector3.Scale(_collisionBox.size, _collisionBox.transform.lossyScale) : Vector3.zero;
            CharacterController controller = victim.thisController;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] catch geometry robot {NetworkObjectId} serial {_catchSerial} agentRadius {agent.radius:F3} box {box.x:F3}x{box.z:F3} playerRadius {controller.radius:F2} playerHeight {controller.height:F2} skin {controller.skinWidth:F2} pushForce {enemyType.pushPlayerForce:F2} pushDistance {enemyType.pushPlayerDistance:F2} agentVelocity {agent.velocity.magnitude:F2} hasPath {Flag(agent.hasPath)} stopped {(agent.isOnNavMesh && agent.isStopped ? 1 : 0)} nextOffset {Vector3.Distance(agent.nextPosition, robot):F3}"));
        }

        /// <summary>
        /// Returns a remembered pickup failure reason while it still applies. The failure is
        /// cleared once the target slot or client changes, or once PickupRetryHeld reports that the
        /// victim or the robot moved too far from where it failed. A null victim on the same slot
        /// and client keeps the failure.
        /// </summary>
        private string PickupRetry(int slot, ulong clientId, PlayerControllerB victim)
        {
            if (_pickupFailure != null && (slot != _pickupFailureSlot || clientId != _pickupFailureClientId
                || victim != null && !Type05CatchRules.PickupRetryHeld(
                    Vector3.Distance(victim.transform.position, _pickupFailureFeet),
                    Vector3.Distance(transform.position, _pickupFailureRoot))))
            {
                _pickupFailure = null;
            }

            return _pickupFailure;
        }

        private static bool UnderCover(PlayerControllerB victim, Vector3 feet, out bool overhead)
        {
            // The ray runs from 0.1016 to 0.1016 + 2.0984 = 2.2 above the feet and ignores
            // triggers.
            overhead = Physics.Raycast(feet + Vector3.up * 0.1016f,
                Vector3.up, 2.0984f, Type05PlayerCapsule.MaskOf(victim),
                QueryTriggerInteraction.Ignore);
            // Cover means either a ceiling hit, or a crouching victim whose standing capsule would
            // be blocked.
            return overhead || victim.isCrouching && Type05PlayerCapsule.Standing(victim).Blocked(feet);
        }

        private static bool StandingRoomBlocked(PlayerControllerB victim, Vector3 robot, Vector3 direction)
        {
            Type05PlayerCapsule stood = Type05PlayerCapsule.Standing(victim);
            // Blocked when a standing capsule does not fit just ahead of the robot toward the
            // victim, or when a ray rising 1.524 from above the victim's feet hits the capsule
            // mask.
            return stood.Blocked(robot + direction * StandingProbeAhead + Vector3.up * 0.1016f)
                || Physics.Raycast(victim.transform.position + Vector3.up * CoverProbeBottom, Vector3.up,
                    1.524f, stood.Mask, QueryTriggerInteraction.Ignore);
        }

        private void GuardCatch(double clipNow)
        {
            // A low grab that was handled here but is no longer active is stopped from the robot's
            // current position.
            if (_lowHandled && !LowGrabActive)
            {
                StopLowGrab(transform.position, _lowFeet, Type05LowSense.None, RuleNow);
            }

            PinCatchRoot();
            if (!_catchLive)
            {
                return;
            }
            if (EnemyStun.IsStunned(this))
            {
                AbortCatch("stun", true);
                return;
            }
            if (State.Phase == Type05Phase.Attacking)
            {
                return;
            }

            // While the phase is Attacking this method only pins and checks for stun, and the
            // timeline belongs to UpdateCatch. Past the attack phase, a catch that is still live
            // ends when the victim is lost, or finishes once the recovery time after launch and
            // landing is over.
            string lost = CatchVictimLost(out _);
            if (lost != null)
            {
                AbortCatch(lost, true);
            }
            else if (Type05CatchRules.RecoveryOver(clipNow, _catchLaunchTime, _catchLanded, _catchLandedAt))
            {
                FinishCatch("recovered");
            }
        }

        // While attacking, hold the root at the catch position and keep the agent still.
        private void PinCatchRoot()
        {
            // Outside Attacking, a summary of the pins made during the last attack is logged once
            // and the counters are reset.
            if (State.Phase != Type05Phase.Attacking)
            {
                if (_catchPins > 0)
                {
                    Plugin.Log.LogInfo(FormattableString.Invariant(
                        $"[Type05] catch pin robot {NetworkObjectId} serial {_catchSerial} count {_catchPins} max {_catchPinMax:F3}"));
                    _catchPins = 0;
                    _catchPinMax = 0f;
                }
                return;
            }

            Vector3 before = transform.position;
            float driftX = before.x - _catchRoot.x;
            float driftZ = before.z - _catchRoot.z;
            // Only horizontal drift matters. For example, offsets of 0.03 and 0.04 give a drift of
            // 0.05, above the 0.02 tolerance, so the root is pulled back.
            float drift = Mathf.Sqrt(driftX * driftX + driftZ * driftZ);
            if (drift <= 0.02f)
            {
                return;
            }

            bool onMesh = agent.isOnNavMesh;
            // The first pin of an attack logs the agent's state, to show what moved the robot.
            if (_catchPins == 0)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] catch pin robot {NetworkObjectId} serial {_catchSerial} drift {drift:F3} velocity {agent.velocity.magnitude:F2} desired {agent.desiredVelocity.magnitude:F2} stopped {(onMesh && agent.isStopped ? 1 : 0)} hasPath {Flag(agent.hasPath)} nextOffset {Vector3.Distance(agent.nextPosition, before):F3} updatePosition {Flag(agent.updatePosition)}"));
            }

            _catchPins++;
            _catchPinMax = Math.Max(_catchPinMax, drift);
            // Warp is applied only to an enabled agent on the NavMesh; HoldAgent runs either way.
            if (agent.enabled & onMesh)
            {
                agent.Warp(_catchRoot);
            }
            EnemyStun.HoldAgent(this);
        }

        /// <summary>
        /// Advances a live catch through its timeline, then ends the attack once its clip has
        /// played out. Returns whether the phase was Attacking on entry, even if the attack ends
        /// during this call.
        /// </summary>
        private bool UpdateCatch(double clipNow)
        {
            bool phaseBefore = State.Phase == Type05Phase.Attacking;
            if (_catchLive && phaseBefore)
            {
                string lost = CatchVictimLost(out PlayerControllerB victim);
                if (lost != null)
                {
                    LoseCatchVictim(lost);
                }
                else
                {
                    StepCatch(victim, clipNow);
                }
            }

            // The state is read again because stepping may have aborted the catch and changed the
            // phase.
            Type05State state = State;
            if (state.Phase == Type05Phase.Attacking)
            {
                // The clip ends at its start time plus its length; for example, 10.0 + 2.5 = 12.5.
                double elapsed = state.ClipStartTime + Plugin.ClipLengths[state.Clip];
                if (clipNow >= elapsed)
                {
                    // Slot and client are captured before FinishCatch runs; a catch that is not
                    // live passes slot -1.
                    int closingSlot = _catchLive ? _catchSlot : -1;
                    ulong closingClientId = _catchClientId;
                    // A refund applies only when no kill was sent and the action was not Execute.
                    bool refundStart = !_catchKillSent && _catchAction != Type05CatchAction.Execute;
                    // A thrown catch stays live after the clip, so GuardCatch can follow its
                    // recovery.
                    if (_catchLive && _catchStage != Type05CatchStage.Thrown)
                    {
                        FinishCatch("finished");
                    }
                    LeaveAttacking(elapsed, clipNow, closingSlot, closingClientId, refundStart);
                }
            }
            return phaseBefore;
        }

        /// <summary>
        /// Checks, in order, that the victim is present and connected, is still the same player and
        /// not the host dummy, is alive, and is still controlled. Returns the first failing reason,
        /// or null after refreshing _catchFeet.
        /// </summary>
        private string CatchVictimLost(out PlayerControllerB victim)
        {
            victim = VictimRpc.FromSlot(_catchSlot);
            if (victim == null || !NetworkManager.ConnectedClients.ContainsKey(_catchClientId))
            {
                return "victim-left";
            }
            if (victim.actualClientId != _catchClientId || VictimRpc.IsHostDummy(victim))
            {
                return "victim-changed";
            }
            if (victim.isPlayerDead)
            {
                return "victim-dead";
            }
            if (!victim.isPlayerControlled)
            {
                return "victim-left";
            }

            _catchFeet = victim.transform.position;
            return null;
        }

        private void LoseCatchVictim(string lost)
        {
            // A death after the kill was sent counts as this catch's kill, not as a lost victim.
            if (lost == "victim-dead" && _catchKillSent)
            {
                // The kill was already sent; credit it and finish the catch.
                CreditBloodKill();
                FinishCatch("killed");
                return;
            }
            AbortCatch(lost, true);
        }

        private void StepCatch(PlayerControllerB victim, double clipNow)
        {
            // Seconds since the attack clip started. The cursor yields every effect due by then,
            // so a late tick can apply several effects.
            float elapsed = (float)(clipNow - State.ClipStartTime);
            while (_catchCursor.TryNext(elapsed, out Type05CatchEffect effect))
            {
                // The stage checks keep effects in order: launch, release and kill apply only
                // while the victim is held, and damage is sent only once.
                switch (effect)
                {
                    case Type05CatchEffect.Pickup:
                        CatchPickup(victim);
                        break;
                    case Type05CatchEffect.Launch:
                        if (_catchStage == Type05CatchStage.Held)
                        {
                            CatchLaunch(victim, clipNow);
                        }
                        break;
                    case Type05CatchEffect.Damage:
                        if (!_catchDamageSent)
                        {
                            CatchDamage(victim);
                        }
                        break;
                    case Type05CatchEffect.Release:
                        if (_catchStage == Type05CatchStage.Held)
                        {
                            AbortCatch("release", true);
                        }
                        break;
                    case Type05CatchEffect.Kill:
                        if (_catchStage == Type05CatchStage.Held)
                        {
                            CatchKill(victim);
                        }
                        break;
                }

                // The catch is rechecked after each effect, because an effect can end it, a stun
                // can interrupt it, or the victim can be lost; any of these stops the remaining
                // effects.
                if (!_catchLive)
                {
                    return;
                }
                if (EnemyStun.IsStunned(this))
                {
                    AbortCatch("stun", true);
                    return;
                }

                string lost = CatchVictimLost(out victim);
                if (lost != null)
                {
                    LoseCatchVictim(lost);
                    return;
                }
            }

            // Throwing actions keep turning the victim while it is still held.
            if (_catchStage == Type05CatchStage.Held && Type05CatchRules.Throws(_catchAction))
            {
                UpdateHeldTurn(victim, elapsed);
            }
        }
    }
}
