using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Dissonance;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;

namespace BrataVex;

public sealed partial class Type05AI : EnemyAI
{
    /// <summary>
    /// Handles a noise this spider's <see cref="Type05Hearing"/> has already accepted, under the
    /// rule clock. <paramref name="clipNow"/> is passed on to the investigation and search steps.
    /// </summary>
    private void HearNoise(in Type05Noise noise, double clipNow)
    {
        // One rule time per call, so every check and log line for this noise shares it.
        var ruleNow = RuleNow;
        if (!Type05SightObservation.Finite(noise.Position) || !float.IsFinite(noise.Loudness))
        {
            // NaN distance and range mark that neither was computed. No range math runs on a
            // non-finite position or loudness.
            IgnoreNoise(in noise, ruleNow, float.NaN, float.NaN, false, false,
                "not finite");
            return;
        }

        var settings = HearingSettings();
        var point = ToVector(noise.Position);
        var range = Type05Hearing.Range(noise.Loudness, noise.Kind, in settings);
        var distance = Vector3.Distance(transform.position, point);
        // First test assumes no wall, so the linecast below only runs for a noise that is audible
        // in open air.
        if (!Type05Hearing.CanHear(noise.Loudness, noise.Kind, noise.Extra, distance, false, in settings))
        {
            // Reasons are picked in this order: disabled extra noises first, then disabled voice
            // hearing, else plain distance.
            var why = noise.Extra && !settings.ExtraNoises
                ? "extra noises off"
                : noise.Kind == Type05RangeKind.Voice && settings.VoiceHearingRange <= 0f
                    ? "voice off"
                    : "out of range";
            IgnoreNoise(in noise, ruleNow, distance, range, false, false, why);
            return;
        }

        // While hunting, only a noise of the hunted player that was not just seen may steer her.
        var hunt = State.SensePhase == Type05SensePhase.Hunting ? HuntIgnores(in noise, ruleNow) : null;
        if (hunt != null)
        {
            IgnoreNoise(in noise, ruleNow, distance, range, false, false, hunt);
            return;
        }

        // A quieter noise never overrides the pending noise or the investigation's noise.
        if (_senses == null
            ? _hearing.Pending.Active && noise.Loudness < _hearing.Pending.Noise.Loudness
            : _senses.NoiseOutranked(noise.Loudness))
        {
            IgnoreNoise(in noise, ruleNow, distance, range, false, false,
                _senses == null ? "quieter than the pending noise" : _senses.Verifying ? "verifying" : "quieter than the investigation's noise");
            return;
        }

        // The wall is tested from where the spider looks to a point above the noise.
        var wall = Physics.Linecast(
            SightEye.position,
            point + Vector3.up * NoiseWallLift,
            StartOfRound.Instance.collidersAndRoomMask,
            QueryTriggerInteraction.Ignore);
        // Second test repeats the first with the wall result, so a wall can make a noise that was
        // in range too faint to hear.
        if (!Type05Hearing.CanHear(noise.Loudness, noise.Kind, noise.Extra, distance, wall, in settings))
        {
            IgnoreNoise(in noise, ruleNow, distance, range, true, wall, "behind a wall");
            return;
        }

        // Without senses, a waking spider keeps the noise as pending; a sleeping one ignores it.
        if (_senses == null)
        {
            if (State.Phase != Type05Phase.Waking)
            {
                IgnoreNoise(in noise, ruleNow, distance, range, true, wall, "asleep");
                return;
            }

            Type05PendingNoise.Offer(ref _hearing.Pending, in noise, range, distance, wall);
            LogNoise(in noise, ruleNow, distance, range, true, wall, "Pending");
            return;
        }

        // Any heard noise feeds the director and ends an ambush, whatever the sense phase, before
        // the phase branches below.
        DirectorStimulus(ruleNow);
        EndAmbush("noise", ruleNow);
        // The clue is built once and shared by the hunt, search and investigation branches.
        var clue = BuildClue(noise.Position, range, in settings, ruleNow);
        if (State.SensePhase == Type05SensePhase.Hunting)
        {
            HearTrail(in noise, clue, ruleNow, distance, range, wall);
            return;
        }

        if (State.SensePhase == Type05SensePhase.Searching)
        {
            LogNoise(in noise, ruleNow, distance, range, true, wall, "Search clue");
            HeardEvidence(in noise, clue, settings.ExtraNoises, ruleNow);
            SearchClue("noise", noise.Slot, noise.HasClient, noise.ClientId, clue, clipNow);
            return;
        }

        var offer = _senses.OfferNoise(noise.Slot, clue, noise.Loudness, ruleNow);
        LogNoise(in noise, ruleNow, distance, range, true, wall, offer.ToString());
        HeardEvidence(in noise, clue, settings.ExtraNoises, ruleNow);
        EnterNoise(offer, noise.Slot, clue, clipNow, ruleNow);
    }

    /// <summary>
    /// Remembers the sound as search evidence when search tactics and investigation memory are on.
    /// </summary>
    private void HeardEvidence(in Type05Noise noise, Type05Point clue, bool extraNoises, double ruleNow)
    {
        var config = Plugin.ModConfig;
        if (config.SearchTactics.Value && config.InvestigationMemory.Value)
        {
            _memory.Observe(_world, clue, Type05Certainty.Sound, noise.Loudness, extraNoises, ruleNow);
        }
    }

    private void IgnoreNoise(
        in Type05Noise noise,
        double ruleNow,
        float distance,
        float range,
        bool wallTested,
        bool wall,
        string reason)
    {
        // Ignored noises are rate-limited per source and slot so repeats do not flood the log.
        // Accepted noises are logged through LogNoise without this limit.
        if (_hearing.NoiseLines.Allow(_hearing.NoiseLineKey(noise.Source, noise.Slot), ruleNow))
        {
            LogNoise(in noise, ruleNow, distance, range, wallTested, wall, "Ignored (" + reason + ")");
        }
    }

    private void LogNoise(
        in Type05Noise noise,
        double ruleNow,
        float distance,
        float range,
        bool wallTested,
        bool wall,
        string outcome)
    {
        var position = noise.Position;
        // Invariant formatting keeps '.' as the decimal separator on every system culture.
        Plugin.Log.LogInfo(
            FormattableString.Invariant($"[Type05] sense noise robot {NetworkObjectId} at {ruleNow:F3} {noise.Source} slot {noise.Slot} ") +
            FormattableString.Invariant($"at ({position.X:F2}, {position.Y:F2}, {position.Z:F2}): loudness {noise.Loudness:F2}, ") +
            FormattableString.Invariant($"distance {distance:F2} m, range {range:F2} m, wall {LineText(!wall, wallTested)}: {outcome}"));
    }

    /// <summary>
    /// A noise's investigation point: the heard position, snapped to the NavMesh when it was
    /// offset; see <see cref="Type05Hearing.ChooseClue"/>.
    /// </summary>
    private Type05Point BuildClue(Type05Point position, float range, in Type05SensesSettings settings, double ruleNow)
    {
        // The NavMesh is only asked when the heard position was offset; an exact position is used
        // as heard.
        var raw = Type05Hearing.RawHeardPosition(ToPoint(transform.position), position, range, in settings, _random, out var certain);
        var found = false;
        var snapped = new Type05Point();
        // The sample radius is Metres(96). With no hit, ChooseClue gets found = false.
        if (certain && NavMesh.SamplePosition(ToVector(raw), out var hit, Type05BodyTuning.Metres(96f), agent.areaMask))
        {
            found = true;
            snapped = ToPoint(hit.position);
        }

        var clue = Type05Hearing.ChooseClue(position, certain, found, snapped);
        var settled = certain ? (found ? FormattableString.Invariant($"found ({snapped.X:F2}, {snapped.Y:F2}, {snapped.Z:F2})") : "none") : "not asked";
        Plugin.Log.LogInfo(
            FormattableString.Invariant($"[Type05] sense noise clue robot {NetworkObjectId} at {ruleNow:F3}: ") +
            FormattableString.Invariant($"true ({position.X:F2}, {position.Y:F2}, {position.Z:F2}), ") +
            FormattableString.Invariant($"raw ({raw.X:F2}, {raw.Y:F2}, {raw.Z:F2}) offset {Flag(certain)}, navmesh {settled}, ") +
            FormattableString.Invariant($"clue ({clue.X:F2}, {clue.Y:F2}, {clue.Z:F2})"));
        return clue;
    }

    /// <summary>Presents the clue, then stops to investigate a new one or redirects the current walk.</summary>
    private void EnterNoise(Type05ClueOffer offer, int slot, Type05Point clue, double clipNow, double ruleNow)
    {
        PresentClue(offer, slot, clue, ruleNow);
        // Only a freshly started investigation stops her; any other offer re-aims a walk already
        // under way.
        if (offer == Type05ClueOffer.Started)
        {
            StopForSense(SenseNext.Stand, "noise", clipNow);
        }
        else
        {
            RedirectClueWalk(clipNow);
        }
    }

    /// <summary>
    /// Re-aims a clue walk the spider is already on at the fresher clue.
    /// </summary>
    private void RedirectClueWalk(double clipNow)
    {
        // Only a clue walk that has not been dropped is steered.
        if (_senseMove != SenseMove.Walk || _walkDropped != default)
        {
            return;
        }

        // Between legs of the same walk: the walk ends first, then goes on to the new clue.
        if (_step == MotionStep.Settle || _step == MotionStep.Hold)
        {
            _clueMoved = true;
            LogRedirect("the walk ends first, then walks on to it");
            return;
        }

        var route = RouteTo(ToVector(_senses.Clue));
        if (_step == MotionStep.Walk)
        {
            // Take the fresher route from where she stands.
            var extended = route == NavMeshPathStatus.PathComplete && agent.isOnNavMesh && agent.SetPath(_path);
            LogRedirect(extended ? "route complete, walking on" : route == NavMeshPathStatus.PathComplete ? "path refused" : "route none");
            if (!extended)
            {
                // When the new route cannot be taken, the investigation steps on at once instead
                // of keeping the old path.
                StepInvestigation(clipNow, true);
                return;
            }

            var clock = RuleNow;
            _cornerCursor = 1;
            _cornerFactor = 1f;
            _cornerSampleAt = clock;
            // The deadline is recomputed from the distance to _stop at the current walk speed,
            // because the old one was sized for the old route.
            _deadline = clock + Type05Gait.ApproachDeadline(Vector3.Distance(transform.position, _stop), _walkSpeed);
            return;
        }

        // Turning in place: the heading of the fresher route.
        if (route != NavMeshPathStatus.PathComplete)
        {
            LogRedirect("route none");
            StepInvestigation(clipNow, true);
            return;
        }

        // Turning in place: only the wanted heading changes; the walk itself starts later.
        _wantedYaw = LegHeading();
        LogRedirect(FormattableString.Invariant($"route complete, heading {_wantedYaw:F1}"));
    }

    private void LogRedirect(string what)
    {
        var clue = ToVector(_senses.Clue);
        Plugin.Log.LogInfo(
            FormattableString.Invariant($"[Type05] sense investigate redirect robot {NetworkObjectId} at {RuleNow:F3}: ") +
            FormattableString.Invariant($"clue ({clue.x:F2}, {clue.y:F2}, {clue.z:F2}) {Vector3.Distance(transform.position, clue):F2} m away, step {_step}: {what}"));
    }

    /// <summary>
    /// Begins investigating the noise heard while waking. Returns <c>false</c> when no noise is
    /// pending, so the caller can fall back.
    /// </summary>
    private bool StartPendingNoise(double start)
    {
        if (_hearing == null || !_hearing.Pending.Active)
        {
            return false;
        }

        var held = _hearing.Pending.Noise;
        var range = _hearing.Pending.Range;
        var distance = _hearing.Pending.Distance;
        var wall = _hearing.Pending.Wall;
        // Pending is cleared before the noise is used, so a held noise is investigated only once.
        _hearing.Pending = default;
        var ruleNow = RuleNow;

        // The stored senses settings are used here, and the caller's start time stands in as the
        // clip time.
        var clue = BuildClue(held.Position, range, in _sensesSettings, ruleNow);
        var offer = _senses.OfferNoise(held.Slot, clue, held.Loudness, ruleNow);
        LogNoise(in held, ruleNow, distance, range, true, wall, offer.ToString());
        EnterNoise(offer, held.Slot, clue, start, ruleNow);
        return true;
    }

    /// <summary>
    /// Twice a second, while spawned and not asleep, passes the local player's speaking on to the
    /// server's voice check.
    /// </summary>
    private void UpdateVoice()
    {
        if (!IsSpawned || State.Phase == Type05Phase.Dormant)
        {
            return;
        }

        var ruleNow = RuleNow;
        if (ruleNow < _nextVoiceCheck)
        {
            return;
        }

        // The next check time is set before the player and voice gates, so a failed gate also
        // waits the full half second. For example, a check at 10.2 s makes the next one 10.7 s.
        _nextVoiceCheck = ruleNow + 0.5;
        var networkManager = GameNetworkManager.Instance;
        var local = networkManager != null ? networkManager.localPlayerController : null;
        var round = StartOfRound.Instance;
        var comms = round != null ? round.voiceChatModule : null;
        if (local == null ||
            !local.isPlayerControlled ||
            local.isPlayerDead ||
            comms == null ||
            comms.IsMuted ||
            !comms.enabled)
        {
            return;
        }

        var player = comms.FindPlayer(comms.LocalPlayerName);
        if (player == null || !player.IsSpeaking)
        {
            return;
        }

        // The server judges its own player directly; a client reports to the server.
        if (IsServer)
        {
            AcceptVoice(NetworkManager.LocalClientId);
        }
        else
        {
            // The server takes the sender's client id from the RPC receive parameters; the call
            // itself carries no player data.
            ReportVoiceServerRpc();
        }
    }

    /// <summary>The point a player's voice comes from, taken from the feet and the gameplay camera.</summary>
    private static Type05Point VoicePoint(PlayerControllerB player)
    {
        var feet = player.transform.position;
        // Without a gameplay camera, the eyes are taken as 1.5 above the feet.
        var eyes = player.gameplayCamera != null ? player.gameplayCamera.transform.position : feet + Vector3.up * 1.5f;
        return Type05Hearing.VoicePosition(ToPoint(feet), ToPoint(eyes));
    }

    /// <summary>
    /// Client to server: the local player is speaking; the server judges it for the sending client.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void ReportVoiceServerRpc(ServerRpcParams rpcParams = default)
    {
        AcceptVoice(rpcParams.Receive.SenderClientId);
    }

    /// <summary>
    /// Resolves the sender's player from the <c>StartOfRound</c> lists and lets the voice gate
    /// decide, under the rule clock, whether this spider hears it.
    /// </summary>
    private void AcceptVoice(ulong sender)
    {
        var round = StartOfRound.Instance;
        if (round == null)
        {
            return;
        }

        var players = round.allPlayerScripts;
        var slot = round.ClientPlayerList.TryGetValue(sender, out var index) ? index : -1;
        // Casting to uint folds both bounds into one test: the missing-sender slot -1 becomes
        // 4294967295, which is never below the array length, so an unknown sender or an
        // out-of-range index gives a null player.
        var player = (uint)slot < (uint)players.Length ? players[slot] : null;
        var senderIsPlayer = player != null;
        // Only the spider registered as the listener has authority over voice.
        var authority = Listening == this;

        // While the director runs, a spider that is not the listener passes a live sender's voice
        // on as director noise.
        if (!authority && _directorRunning && senderIsPlayer && player.isPlayerControlled && !player.isPlayerDead &&
            VictimRpc.SenderOwnsSlot(sender, player))
        {
            var argument = Type05NoiseTable.Describe(Type05NoiseSource.Voice, slot, VoicePoint(player), false, false);
            argument = argument.FromClient(player.actualClientId);
            DirectorNoise(in argument, RuleNow);
        }

        // A spider with neither hearing nor authority stops after the director step.
        if (_hearing == null && !authority)
        {
            return;
        }

        var state = Hearing(round);
        var now = RuleNow;
        var verdict = state.Voice.Decide(
            authority,
            senderIsPlayer,
            slot,
            senderIsPlayer && player.isPlayerControlled,
            senderIsPlayer && player.isPlayerDead,
            VictimRpc.SenderOwnsSlot(sender, player),
            sender,
            now);
        if (verdict == Type05VoiceVerdict.Deliver)
        {
            HearPlayer(Type05NoiseSource.Voice, player, ToVector(VoicePoint(player)), false, false, 0UL);
        }
        else if (state.VoiceLines.Allow(state.VoiceLineKey(verdict, slot), now))
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] sense voice refused robot {NetworkObjectId} at {now:F3} client {sender} slot {slot}: {verdict}"));
        }
    }

    /// <summary>
    /// Starts hunting the player in <paramref name="slot"/>: ends any search, arms the chase and
    /// stops to begin the hunt.
    /// </summary>
    private void BeginHunt(int slot, ulong clientId, Vector3 feet, string source, double clipNow)
    {
        var ruleNow = RuleNow;

        // A sighting ends the search.
        if (State.SensePhase == Type05SensePhase.Searching)
        {
            EndSearchAction("sight", clipNow, true);
            LogSearchEnd("sight", "hunt", ruleNow);
        }

        _personality.EndRecognition();
        _hunt.Begin(slot, clientId, ToPoint(feet), ruleNow);

        // A catch does not trigger the first-spot burst.
        if (source != "catch" && Plugin.ModConfig != null)
        {
            _hunt.TryTriggerSpotBurst(
                ruleNow,
                Plugin.ModConfig.FirstSpotBurstSeconds.Value,
                Plugin.ModConfig.ChaseBurstFactor.Value,
                Plugin.ModConfig.FirstSpotBurstCooldownSeconds.Value);
        }

        _chaseSince = ruleNow;
        _senses.ChasedSlot = slot;
        // The chase-start clip is only queued here. StartHuntLeg uses it once, on the first leg.
        _chaseStartPending = _hunt.QueueChaseStart(
            Plugin.ModConfig.MovementVariants.Value,
            Planar(agent.velocity),
            ruleNow,
            out _chaseStartClip);

        // Per-hunt state starts fresh.
        _huntLooks = Plugin.ModConfig.PursuitLook.Value && Plugin.ModConfig.HeadLook.Value;
        // A zero retry time lets the first hunt leg start at once.
        _huntRetryAt = 0d;
        _huntHeld = false;
        _huntFacing = false;
        ResetHuntLines();

        // The target is read before the hunting state is written, so the first look target goes
        // out with it.
        ReadNewTarget(slot, clientId, ruleNow);

        WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Hunting, slot, 0d));
        LogHuntBegin(source, ruleNow, clipNow);
        // Stopping comes last, after the hunting state and slot are in place.
        StopForSense(SenseNext.Hunt, source, clipNow);
    }

    /// <summary>
    /// Whether a just-read body may take over the hunt: while the hunted body is visible, only a
    /// nearer one does.
    /// </summary>
    private bool HuntRetargets(int slot)
    {
        if (_hunt.Visible)
        {
            // The stored sight distance is infinite until a body is read, so then any visible body
            // is nearer.
            return _senses.Sample(slot).Distance < _huntSightDistance;
        }

        return true;
    }

    /// <summary>
    /// Switches the running hunt to the player in <paramref name="slot"/>; trail and readouts
    /// restart as for a fresh sighting.
    /// </summary>
    private void Retarget(int slot, bool identify, double ruleNow)
    {
        var clientId = _senses.ClientId(slot);
        var feet = _senses.Feet(slot);
        _senses.Outcome(slot, true, identify);
        _personality.EndRecognition();
        _hunt.Begin(slot, clientId, feet, ruleNow);
        _senses.ChasedSlot = slot;
        ResetHuntLines();

        ReadNewTarget(slot, clientId, ruleNow);
        WriteSense(Type05ClipPlan.WithSense(State, Type05SensePhase.Hunting, slot, 0d));
        // With no clip time passed in, server time stands in for it.
        LogHuntBegin("retarget", ruleNow, ServerNow);
    }

    /// <summary>Clears the per-target hunt readouts and log flags.</summary>
    private void ResetHuntLines()
    {
        _huntTargetRead = false;
        // Infinity means no distance has been read yet for this target.
        _huntSightDistance = float.PositiveInfinity;
        _huntReady = false;
        _huntLossLogged = false;
        _huntMomentumLogged = false;
        _huntSpeedLogged = false;
        _huntSpeedSettlePending = false;
    }

    private void ReadNewTarget(int slot, ulong clientId, double ruleNow)
    {
        var read = ReadTarget(slot, clientId, out var target) == TargetRead.Read;
        if (read)
        {
            ReadHuntTarget(target, transform.position);
        }

        _senseHasLook = _huntLooks && read && Type05Sight.Visible(in target.Sample, in _sensesSettings);
        if (_senseHasLook)
        {
            _senseLook = target.Eyes;
        }

        // Restarting the write clock keeps UpdateHuntLook from overwriting this look before the
        // rate limit has passed.
        _lastLookWrite = ruleNow;
    }

    /// <summary>
    /// One hunt step: ends on a changed or gone target, follows a seen body, and otherwise keeps
    /// the trail by momentum or a push until the hunt ends in a search.
    /// </summary>
    private void UpdateHunt(Type05SlotChange change, double ruleNow, double clipNow)
    {
        // Any change in the slot's occupant ends the hunt before the body is read.
        if (change != Type05SlotChange.None)
        {
            EndHunt(Type05HuntEnd.TargetLost, ruleNow, clipNow);
            return;
        }

        var read = ReadTarget(_hunt.Slot, _hunt.ClientId, out var target);
        if (read == TargetRead.Lost)
        {
            EndHunt(Type05HuntEnd.TargetLost, ruleNow, clipNow);
            return;
        }

        var robot = transform.position;
        var visible = read == TargetRead.Read && Type05Sight.Visible(in target.Sample, in _sensesSettings);
        _huntSightDistance = read == TargetRead.Read ? target.Sample.Distance : float.PositiveInfinity;
        var looking = visible;
        if (visible)
        {
            _hunt.Sighted(ToPoint(target.Feet), ruleNow);
            ActualSighting(_hunt.Slot, _hunt.ClientId, ToPoint(target.Feet), ruleNow);
            // Clearing both flags lets the next loss of sight be logged again.
            _huntLossLogged = false;
            _huntMomentumLogged = false;
        }

        // A handover is only tried while the body is seen.
        if (visible && ChaseHandover(target.Feet, ruleNow, clipNow))
        {
            // The handover took this step.
            return;
        }

        var lowGrab = UpdateLowGrab(read == TargetRead.Read, visible, in target, ruleNow, clipNow);
        // A low grab that ended the hunt leaves nothing more for this step.
        if (lowGrab && !_hunt.Active)
        {
            return;
        }

        if (!visible && !lowGrab)
        {
            var momentum = Plugin.ModConfig.ChaseMomentumSeconds.Value;
            var step = _hunt.Unseen(ruleNow, momentum, read == TargetRead.Read, ToPoint(robot));
            if (!_huntLossLogged)
            {
                _huntLossLogged = true;
                Plugin.Log.LogInfo(
                    FormattableString.Invariant($"[Type05] hunt lost robot {NetworkObjectId} at {ruleNow:F3} slot {_hunt.Slot} client {_hunt.ClientId}: ") +
                    FormattableString.Invariant($"seen {_hunt.SeenAt:F3}, fresh {_hunt.FreshAt:F3}, momentum until {_hunt.SeenAt + momentum:F3}, ") +
                    FormattableString.Invariant($"{(read == TargetRead.Read ? "targetable" : "not targetable")}"));
            }

            // These steps mean the momentum window has passed. That is logged once per loss.
            if (step == Type05HuntStep.Guard || step == Type05HuntStep.Follow || step == Type05HuntStep.Push)
            {
                if (!_huntMomentumLogged)
                {
                    _huntMomentumLogged = true;
                    LogTrail("momentum-ended", read == TargetRead.Read ? "momentum" : "not targetable", ruleNow);
                }
            }

            switch (step)
            {
                case Type05HuntStep.Momentum:
                    // Within the momentum window she keeps following the body's feet.
                    looking = true;
                    // The trail only moves on when the snap is accepted.
                    if (SnapTrail(target.Feet, out var snapped))
                    {
                        _hunt.Track(ToPoint(snapped), ruleNow);
                    }

                    break;
                case Type05HuntStep.Push:
                    if (!TakePush(ruleNow))
                    {
                        EndHunt(_hunt.EndReason, ruleNow, clipNow);
                        return;
                    }

                    break;
                case Type05HuntStep.Ended:
                    EndHunt(_hunt.EndReason, ruleNow, clipNow);
                    return;
            }
        }

        // Momentum counts as looking, so the body is still read while unseen inside the window.
        _huntTargetRead = looking;
        if (looking)
        {
            ReadHuntTarget(target, robot);
        }

        UpdateHuntSpeed(ruleNow);

        UpdateHuntLook(visible, target.Eyes, ruleNow);

        // A running low grab takes the place of the ready check and catch attempt.
        if (!lowGrab)
        {
            UpdateHuntReady(visible, target, robot, ruleNow, clipNow);
        }
    }

    /// <summary>Stores the read target's feet and aim for the hunt.</summary>
    private void ReadHuntTarget(in TargetReadout target, Vector3 robot)
    {
        _huntTargetRead = true;
        _huntTargetFeet = target.Feet;
        _hunt.Entitle(target.Aim.x, target.Aim.y, target.Aim.z, ToPoint(target.Feet), ToPoint(robot));
    }

    /// <summary>The hunt walk speed from the settings, the personality factor and any live burst.</summary>
    private float HuntLegSpeed(double ruleNow, out float factor)
    {
        var recognized = PersonalityPart(Plugin.ModConfig.PersonalityRecognition.Value) &&
                         _personality.Recognized(_hunt.Slot, _hunt.ClientId, ruleNow);
        factor = Type05Personality.ChaseFactor(Temper(), recognized);
        var burst = _hunt.ActiveBurstFactor(ruleNow);
        return Type05HuntMind.ChaseSpeed(
            Plugin.ModConfig.HuntSpeed.Value,
            _hunt.AimsAway,
            factor,
            burst);
    }

    /// <summary>
    /// Per-leg speed rule during a hunt: body aim, recognition, temper and any live burst. A change
    /// is logged, and logged again once it has held for a second.
    /// </summary>
    private void UpdateHuntSpeed(double ruleNow)
    {
        var speed = HuntLegSpeed(ruleNow, out var factor);
        if (_senseMove == SenseMove.Hunt)
        {
            _walkSpeed = speed;
        }

        // The first call after ResetHuntLines always logs. A change at 12.0 s is logged as settled
        // on the first step at or after 13.0 s with no further change.
        var burst = _hunt.ActiveBurstFactor(ruleNow);
        if (!_huntSpeedLogged || _hunt.AimsAway != _huntSpeedAway || factor != _huntSpeedFactor || burst != _huntSpeedBurst)
        {
            _huntSpeedBurst = burst;
            _huntSpeedLogged = true;
            _huntSpeedAway = _hunt.AimsAway;
            _huntSpeedFactor = factor;
            _huntSpeedChangedAt = ruleNow;
            _huntSpeedSettlePending = true;
            LogHuntSpeed("change", speed, factor, ruleNow);
        }
        else if (_huntSpeedSettlePending && ruleNow - _huntSpeedChangedAt >= 1d)
        {
            _huntSpeedSettlePending = false;
            LogHuntSpeed("settled", speed, factor, ruleNow);
        }
    }

    /// <summary>
    /// Refreshes the head's look target during a hunt: the body's eyes while visible, a point ahead
    /// on the trail otherwise, or none. The write is rate-limited and skipped when nothing changed.
    /// </summary>
    private void UpdateHuntLook(bool visible, Vector3 eyes, double ruleNow)
    {
        // The look target is written at most once per AmbientCacheSeconds.
        if (ruleNow - _lastLookWrite < AmbientCacheSeconds)
        {
            return;
        }

        // Only with the hunt look enabled.
        var hasLook = false;
        var point = new Vector3();
        if (_huntLooks)
        {
            if (visible)
            {
                hasLook = true;
                point = eyes;
            }
            else
            {
                hasLook = TrailLook(out point);
            }
        }

        var state = State;
        // Nothing is written when the look state is unchanged and, if there is a target, the
        // stored point is not stale.
        if (hasLook == state.HasLookTarget && (!hasLook || !Type05HeadLook.WriteStale(ToPoint(SightEye.position), new Type05Point(state.LookX, state.LookY, state.LookZ), ToPoint(point))))
        {
            return;
        }

        _senseHasLook = hasLook;
        if (hasLook)
        {
            _senseLook = point;
        }

        WriteLook(state);
        _lastLookWrite = ruleNow;
    }

    /// <summary>
    /// The trail look point: a point ahead along her walk at her own eye height, while she walks a
    /// hunt leg at speed and the head may turn that far.
    /// </summary>
    private bool TrailLook(out Vector3 point)
    {
        point = new Vector3();
        // No trail look while standing, turning, on a non-hunt move, or moving no faster than
        // Metres(5).
        if (_step != MotionStep.Walk || _senseMove != SenseMove.Hunt || Planar(agent.velocity) <= Type05BodyTuning.Metres(5f))
        {
            return false;
        }

        var eye = SightEye.position;
        var ahead = Type05Gait.PointAlong(_ahead, Type05BodyTuning.Metres(120f));
        // The point takes her own eye height, so the head does not pitch toward the ground.
        point = new Vector3(ahead.X, eye.y, ahead.Z);
        var forward = transform.forward;
        return Type05HeadLook.TargetAllowed(Type05Point.PlanarAngle(forward.x, forward.z, point.x - eye.x, point.z - eye.z));
    }

    /// <summary>Seen in reach: the ready log and the catch attempt.</summary>
    private void UpdateHuntReady(bool visible, in TargetReadout target, Vector3 robot, double ruleNow, double clipNow)
    {
        var distance = visible ? Vector3.Distance(robot, target.Feet) : float.PositiveInfinity;
        // Leaving reach clears the ready flag and any stored catch refusal.
        if (!Type05HuntMind.InReach(visible, distance))
        {
            _huntReady = false;
            _catchRefusal = null;
            return;
        }

        // The ready line is logged once each time the body comes into reach.
        if (!_huntReady)
        {
            _huntReady = true;
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] hunt ready robot {NetworkObjectId} at {ruleNow:F3} slot {_hunt.Slot} client {_hunt.ClientId}: ") +
                FormattableString.Invariant($"distance {distance:F2} m, visible true"));
        }

        TryAdmitCatch(visible, distance, clipNow);
    }

    /// <summary>Ends the chase for <paramref name="reason"/> and starts a search at the last known position.</summary>
    private void EndHunt(Type05HuntEnd reason, double ruleNow, double clipNow)
    {
        var text = EndText(reason);
        LogTrail("ended", text, ruleNow);
        // Last known position and client id are read before the handle is cleared and the search
        // begins.
        var lastKnown = ToVector(_hunt.LastKnown);
        var clientId = _hunt.ClientId;
        if (PersonalityPart(Plugin.ModConfig.PersonalityLearning.Value) && _personality.LearnEscape(_world, ruleNow))
        {
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] personality escape robot {NetworkObjectId} at {ruleNow:F3} client {clientId}: learned"));
        }

        // A known flight counts as an escape for the director.
        if (_hunt.TryFlight(out _, out _))
        {
            DirectorEscape(ruleNow);
        }

        _hunt.ClearHandle();
        _pickupFailure = null;

        Type05HandoverRules.EarlySearchUntil(_chaseSince, true, ruleNow, Plugin.ModConfig.TransferDelay.Value, out _earlySearchUntil);
        // Slot -1: the search is not tied to a slot, only to the client id.
        BeginSearch(-1, clientId, lastKnown, text, true, clipNow);
    }

    private static string EndText(Type05HuntEnd reason)
    {
        return reason switch
        {
            Type05HuntEnd.TargetLost => "target lost",
            Type05HuntEnd.TargetInvalid => "target invalid",
            Type05HuntEnd.NoRoute => "no route",
            Type05HuntEnd.ColdTrail => "cold trail",
            Type05HuntEnd.TrailTooLong => "trail too long",
            Type05HuntEnd.EndOfTrail => "end of trail",
            Type05HuntEnd.NoPoint => "no point",
            Type05HuntEnd.LowGrabGaveUp => "low grab gave up",
            _ => "none"
        };
    }

    /// <summary>
    /// Why a noise is ignored while hunting, or <c>null</c> when it comes from the hunted player and
    /// they were not seen within the last 0.3 s.
    /// </summary>
    private string HuntIgnores(in Type05Noise noise, double ruleNow)
    {
        // Noises without a client, or from any player other than the hunted one, are always
        // ignored while hunting.
        if (!_hunt.Active ||
            !noise.HasClient ||
            noise.Slot != _hunt.Slot ||
            noise.ClientId != _hunt.ClientId)
        {
            return "hunting";
        }

        // Sight is fresher than sound. For example, with the body seen at 20.0 s, a noise at 20.25
        // s is ignored and one at 20.3 s steers her.
        return ruleNow - _hunt.SeenAt < 0.3d ? "hunting, seen under 0.3 s ago" : null;
    }

    /// <summary>
    /// While hunting, turns a heard noise of the hunted player into a trail point on the NavMesh.
    /// </summary>
    private void HearTrail(in Type05Noise noise, Type05Point clue, double ruleNow, float distance, float range, bool wall)
    {
        if (!SnapTrail(ToVector(clue), out var snapped) || !_hunt.Heard(ToPoint(snapped), ruleNow))
        {
            IgnoreNoise(in noise, ruleNow, distance, range, true, wall, "hunting, no NavMesh near the clue");
            return;
        }

        LogNoise(in noise, ruleNow, distance, range, true, wall, "Hunt trail");
        LogTrail("sound", noise.Source.ToString(), ruleNow);
    }

    /// <summary>
    /// Pushes the trail on past its end along the flight heading, trying shorter distances in turn;
    /// <c>false</c> when the hunt refuses the push.
    /// </summary>
    private bool TakePush(double ruleNow)
    {
        var origin = transform.position;
        Vector3 push = default;
        // The push needs a known flight heading. It tries 140, then 100, then 60 units, and the
        // first point that snaps and routes wins.
        var found = _hunt.TryFlight(out var flightX, out var flightZ) &&
                    (PushPoint(origin, flightX, flightZ, 140f, out push) ||
                     PushPoint(origin, flightX, flightZ, 100f, out push) ||
                     PushPoint(origin, flightX, flightZ, 60f, out push));
        // When nothing is found, push stays the zero vector and the hunt decides from found alone.
        if (!_hunt.Push(found, ToPoint(push)))
        {
            return false;
        }

        LogTrail("push", "end of trail", ruleNow);
        var distance = Vector3.Distance(origin, push);
        _hunt.PathBuilt(ToPoint(push), distance, ruleNow);
        // Complete is logged because PushPoint only accepts complete routes.
        LogHuntPath("push", push, distance, NavMeshPathStatus.PathComplete, ruleNow);
        _huntRetryAt = 0d;
        // Only a hunt walk in progress is switched onto the new path at once. Otherwise the next
        // leg picks it up.
        if (_step == MotionStep.Walk && _senseMove == SenseMove.Hunt)
        {
            TakeHuntPath(ruleNow);
        }

        return true;
    }

    /// <summary>
    /// A point down the flight heading at the given distance, on the NavMesh and with a complete route.
    /// </summary>
    private bool PushPoint(Vector3 origin, float x, float z, float units, out Vector3 point)
    {
        return SnapTrail(origin + new Vector3(x, 0f, z) * Type05BodyTuning.Metres(units), out point) &&
               RouteTo(point) == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Snaps a trail point onto the NavMesh; <c>true</c> when a point was found and the snap is accepted.
    /// </summary>
    private bool SnapTrail(Vector3 raw, out Vector3 snapped)
    {
        // The raw point is the fallback.
        snapped = raw;
        // Radius is Metres(100). On a miss, snapped stays the raw point and false is returned.
        if (!NavMesh.SamplePosition(raw, out var hit, Type05BodyTuning.Metres(100f), agent.areaMask))
        {
            return false;
        }

        snapped = hit.position;
        // Even a found NavMesh point can be refused when it lies too far from the raw one.
        return Type05HuntMind.SnapAccepted(ToPoint(raw), ToPoint(snapped));
    }

    /// <summary>
    /// From a stand, starts a hunt leg when the low grab does not hold her and the retry time has
    /// come; otherwise she keeps standing.
    /// </summary>
    private void HuntFromStand(double clipNow, string reason)
    {
        // Order matters: a held low grab or an early retry time skips the leg attempt entirely.
        if (!LowGrabAtGoal && RuleNow >= _huntRetryAt && StartHuntLeg(clipNow, reason))
        {
            return;
        }

        StandForSense(clipNow);
    }

    private void StepHuntStand(double clipNow)
    {
        if (LowGrabAtGoal)
        {
            FaceHuntPoint(_lowFeet);
            return;
        }

        FaceHuntPoint(ToVector(_hunt.LastKnown));
        if (RuleNow >= _huntRetryAt)
        {
            StartHuntLeg(clipNow, "retry");
        }
    }

    /// <summary>Restarts the hunt's walk at a stand: a fresh route to the last known point, else the wait for the next window.</summary>
    private bool StartHuntLeg(double clipNow, string reason)
    {
        var ruleNow = RuleNow;
        var built = RebuildHuntPath(reason, ruleNow);
        if (built != NavMeshPathStatus.PathComplete)
        {
            // An incomplete route may still be turned into an intercept before the failure is
            // recorded.
            if (InterceptRoute(built, ToVector(_hunt.LastKnown), "hunt", false, clipNow))
            {
                return true;
            }

            HuntRouteFailed(ruleNow);
            return false;
        }

        // The chase-start clip replaces the gait clip once, when the start is allowed.
        _legClip = _hunt.GaitClip;

        // The pending start is used up on this leg even when the distance check refuses the clip.
        if (_chaseStartPending)
        {
            _chaseStartPending = false;
            if (Type05HuntMind.ChaseStartAllowed(_huntTargetRead, Vector3.Distance(transform.position, _huntTargetFeet)))
            {
                _legClip = _chaseStartClip;
            }
        }

        _walkSpeed = HuntLegSpeed(ruleNow, out _);
        _headLook = Plugin.ModConfig.HeadLook.Value;
        _glanced = false;
        _huntHeld = false;
        _huntFacing = false;
        // The move is marked as a hunt before the turn, so speed and look updates treat it as one.
        _senseMove = SenseMove.Hunt;
        BeginLegStats(0);
        _wantedYaw = LegHeading();
        ContinueTurn(clipNow);
        return true;
    }

    /// <summary>
    /// Records a failed hunt route and sets when the next attempt may be made.
    /// </summary>
    private void HuntRouteFailed(double ruleNow)
    {
        if (_hunt.RouteFailed(ruleNow, Plugin.ModConfig.ChaseMomentumSeconds.Value))
        {
            LogTrail("failed", "no route", ruleNow);
        }

        // The retry time follows the hunt's next path time whether or not the failure was logged.
        _huntRetryAt = _hunt.NextPathAt;
    }
}
