/*
 * Keeps this robot's weld ledger for doors and turns it into door state on each peer. It also runs
 * the robot's own door operations. A player's press goes from SendWeldPress through the server RPC
 * into AcceptWeldPress. There the host gathers facts, asks Type05DoorRules whether to refuse, and
 * then either writes the lowered integrity back or breaks the weld. ReconcileDoors walks
 * _doorLedger and drives ApplyDoorRecord for each resolvable entry, then releases any hold in
 * _weldHolds that the pass did not touch. UpdateDoors is the per-tick entry that checks an active
 * operation and, at most every 0.3 seconds otherwise, serves traps and seals.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using ObnoTec.Shared;
using BrataVex.World;
using UnityEngine;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        /// <summary>
        /// Returns true only when a Welded ledger entry names this door as its primary or its twin.
        /// A null door or a missing ledger gives false.
        /// </summary>
        internal bool Welded(DoorLock door)
        {
            if (door == null || _doorLedger == null) return false;
            for (int i = 0; i < _doorLedger.Count; i++)
            {
                var entry = _doorLedger[i];
                if (entry.Status != (byte)Type05DoorStatus.Welded) continue;
                // && binds tighter than ||, so this reads as (the primary resolves and equals the
                // door) or (the twin resolves and equals the door).
                if (entry.Door.TryGet(out DoorLock d, NetworkManager) && d == door
                    || entry.Twin.TryGet(out DoorLock t, NetworkManager) && t == door) return true;
            }
            return false;
        }
        /// <summary>
        /// Runs on the client. It sends the current map seed along with the press, so the host can
        /// compare it with its own seed. It does nothing while this robot, the door or the round is
        /// missing or unspawned.
        /// </summary>
        internal void SendWeldPress(DoorLock door, int weldId)
        {
            var round = StartOfRound.Instance;
            if (!IsSpawned || door == null || !door.IsSpawned || round == null) return;
            RequestWeldPressServerRpc(door, weldId, round.randomMapSeed);
        }
        /// <summary>
        /// RequireOwnership is false, so any client may call this. The sender's client id comes
        /// from rpcParams and is checked against its player slot in AcceptWeldPress.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void RequestWeldPressServerRpc(
            NetworkBehaviourReference door, int weldId, int roundSeed,
            ServerRpcParams rpcParams = default)
        {
            AcceptWeldPress(rpcParams.Receive.SenderClientId, door, weldId, roundSeed);
        }
        void AcceptWeldPress(
            ulong sender, NetworkBehaviourReference doorRef, int weldId, int roundSeed)
        {
            var round = StartOfRound.Instance;
            if (round == null || _doorLedger == null) return;
            var players = round.allPlayerScripts;
            // Maps the sending client to its player slot. An unknown client gives -1.
            int slot = round.ClientPlayerList.TryGetValue(sender, out int mapped) ? mapped : -1;
            // The uint cast turns -1 into 4294967295, so a single comparison rejects both negative
            // and too-large slots, and player becomes null.
            PlayerControllerB player = (uint)slot < (uint)players.Length ? players[slot] : null;
            // Finds the ledger index of the entry that holds this door as its primary or twin. It
            // is -1 if the reference doesn't resolve or the door has no entry. The null-ledger
            // case already returned above.
            int index = doorRef.TryGet(out DoorLock door, NetworkManager)
                ? IndexOfDoor(door) : -1;
            Type05DoorRecord entry = index < 0 ? default : _doorLedger[index];
            var hold = index >= 0 ? Type05WeldHold.Of(door) : null;
            ulong doorNetId = index >= 0 ? door.NetworkObjectId : 0;
            // Every check is gathered into Type05PressFacts for PressRefusal to judge.
            // ReachDistance starts at infinity and LineClear stays false unless a weld point is
            // found below.
            var facts = new Type05PressFacts
            {
                WeldPresent = index >= 0
                    && entry.Status == (byte)Type05DoorStatus.Welded,
                WeldIdMatches = entry.WeldId == weldId,
                RoundMatches = roundSeed == round.randomMapSeed && round.shipHasLanded,
                SenderOwnsPlayer = player != null
                    && ObnoTec.Shared.VictimRpc.SenderOwnsSlot(sender, player),
                PlayerAlive = player != null && player.isPlayerControlled
                    && !player.isPlayerDead,
                Captive = player != null && (player.isClimbingLadder
                    || player.inSpecialInteractAnimation
                    || _catchLive && _catchSlot == slot),
                ReachDistance = float.PositiveInfinity
            };
            Vector3 point;
            // The reach is measured from the player's gameplay camera to the nearest weld point
            // the hold reports for that position.
            if (player != null && player.gameplayCamera != null
                && hold != null && hold.NearestWeldPoint(
                    player.gameplayCamera.transform.position, out point))
            {
                Vector3 eye = player.gameplayCamera.transform.position;
                facts.ReachDistance = Vector3.Distance(eye, point);
                facts.LineClear = PressLineClear(eye, point, hold, entry);
            }
            double now = RuleNow;
            // PressRefusal returns null to accept the press or a reason string to refuse it. It
            // also receives _pressClock, the slot and the current rule time.
            string refusal = Type05DoorRules.PressRefusal(facts, _pressClock, slot, now);
            // The sequence counts every press, refused or accepted, so the log lines can be put in
            // order.
            int sequence = ++_pressSequence;
            if (refusal != null)
            {
                // Refusal logs are limited to one per second per slot. Slots outside 0..31,
                // including -1, share bucket 32. For example, a refusal at 10.2 after a log at 9.5
                // is not logged, because 10.2 < 10.5.
                int clock = (uint)slot < 32u ? slot : 32;
                if (now >= _pressRefusalLogAt[clock] + 1.0)
                {
                    _pressRefusalLogAt[clock] = now;
                    LogPress(sender, slot, doorNetId, entry, sequence, false, refusal, entry.Integrity);
                }
                return;
            }
            // PressedIntegrity gives the integrity left after this one press. It is logged before
            // it is written.
            int remaining = Type05DoorRules.PressedIntegrity(entry.Integrity);
            float volume = Plugin.ModConfig.DoorStrikeVolume.Value;
            if (volume > 0f)
                PlayCueHost(DoorStrikeCue, volume, 1f, Type05CueGroup.None,
                    Type05FootSide.None);
            LogPress(sender, slot, doorNetId, entry, sequence, true, "accepted", remaining);
            // entry is a copy of the ledger slot, so the lowered integrity only reaches the ledger
            // through WriteDoorRecord.
            if (remaining > 0)
            {
                entry.Integrity = (ushort)remaining;
                WriteDoorRecord(doorNetId, entry, "press");
                return;
            }
            // When integrity reaches zero, the weld breaks instead of being stored.
            BreakWeld(index, doorNetId, entry);
        }
        /// <summary>
        /// Casts a ray from the eye to the weld point. Any hit on a collider that neither the
        /// door's hold nor its twin's hold owns counts as blocking. Points closer than 0.01 count
        /// as clear. The ray is cut short by 0.01 so the surface at the point itself is not hit.
        /// RaycastNonAlloc reports at most PressHits.Length hits.
        /// </summary>
        bool PressLineClear(
            Vector3 eye, Vector3 point, Type05WeldHold hold, in Type05DoorRecord record)
        {
            Vector3 path = point - eye;
            float distance = path.magnitude;
            if (distance <= .01f) return true;
            // If the twin reference doesn't resolve, twin is null and only the primary hold's
            // colliders are allowed.
            record.Twin.TryGet(out DoorLock twin, NetworkManager);
            var twinHold = twin != null ? Type05WeldHold.Of(twin) : null;
            int hits = Physics.RaycastNonAlloc(
                eye, path / distance, PressHits, distance - .01f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = PressHits[i].collider;
                if (!hold.OwnsCollider(collider)
                    && (twinHold == null || !twinHold.OwnsCollider(collider)))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Removes the entry and records the break time for the primary door's id in _sealGrace. It
        /// zeroes integrity so the log shows 0, opens each leaf that has a hold, and then reports
        /// the weld as gone.
        /// </summary>
        void BreakWeld(int index, ulong door, Type05DoorRecord record)
        {
            record.Door.TryGet(out DoorLock primary, NetworkManager);
            record.Twin.TryGet(out DoorLock secondary, NetworkManager);
            _doorLedger.RemoveAt(index);
            _sealGrace.RecordBreak(DoorId(record), RuleNow);
            record.Integrity = 0;
            LogLedger(door, record, "removed", "break");
            Type05WeldHold.Of(primary)?.OpenNetworked();
            Type05WeldHold.Of(secondary)?.OpenNetworked();
            OnHostWeldVanished(door, record.WeldId, "break");
        }
        internal void HostSendDoorPicture(DoorLock door, bool open)
        {
            // Host only. It sends whether each client should show the door as open.
            if (!IsServer || !IsSpawned || door == null || !door.IsSpawned) return;
            DoorPictureClientRpc(door, open);
        }
        [ClientRpc]
        void DoorPictureClientRpc(NetworkBehaviourReference door, bool open)
        {
            // The host returns early here, so only remote clients apply the picture.
            if (IsServer || !door.TryGet(out DoorLock doorLock, NetworkManager)) return;
            Type05WeldHold.Of(doorLock).ShowPicture(open);
        }
        /// <summary>
        /// WeldId comes from a counter that rises on each new record, so records made by this robot
        /// get distinct ids. A missing twin is stored as default, which is what ReconcileDoors
        /// tests with Equals(default). Status and Integrity are not set here.
        /// </summary>
        Type05DoorRecord NewRecord(Type05DoorGroup group, Vector3 seamLocal)
        {
            return new Type05DoorRecord
            {
                Door = group.Primary,
                Twin = group.Twin != null
                    ? (NetworkBehaviourReference)group.Twin : default,
                WeldId = ++_lastWeldId,
                Seam = seamLocal
            };
        }
        void DropFromOtherRobots(ulong door, string reason)
        {
            // Asks every other robot in Live, skipping null entries and this robot, to drop its
            // hold on the door.
            for (int i = 0; i < Live.Count; i++)
                if (Live[i] != null && Live[i] != this)
                    Live[i].HostDropDoor(door, reason);
        }
        /// <summary>
        /// Updates or adds a record keyed by the primary door's network id from DoorId, then logs
        /// the status by name.
        /// </summary>
        void WriteDoorRecord(ulong door, Type05DoorRecord record, string reason)
        {
            int index = IndexOfDoor(door);
            if (index >= 0) _doorLedger[index] = record;
            else _doorLedger.Add(record);
            LogLedger(door, record, ((Type05DoorStatus)record.Status).ToString(), reason);
        }
        /// <summary>
        /// Matches only on the primary door's id. An entry whose primary doesn't resolve has id 0.
        /// </summary>
        int IndexOfDoor(ulong door)
        {
            if (_doorLedger == null) return -1;
            for (int i = 0; i < _doorLedger.Count; i++)
                if (DoorId(_doorLedger[i]) == door) return i;
            return -1;
        }
        /// <summary>
        /// Matches either the primary or the twin door. It reads _doorLedger without a null check,
        /// so callers must make sure the ledger exists.
        /// </summary>
        int IndexOfDoor(DoorLock door)
        {
            for (int i = 0; i < _doorLedger.Count; i++)
            {
                var entry = _doorLedger[i];
                if (entry.Door.TryGet(out DoorLock d, NetworkManager) && d == door
                    || entry.Twin.TryGet(out DoorLock t, NetworkManager) && t == door)
                    return i;
            }
            return -1;
        }
        ulong DoorId(in Type05DoorRecord record)
        {
            return record.Door.TryGet(out DoorLock door, NetworkManager)
                ? door.NetworkObjectId : 0;
        }
        /// <summary>
        /// Clears _doorReconcile and sets it again if any entry can't be resolved yet. Each pass
        /// number is stamped on the holds it reaches, and the sweep at the end releases every hold
        /// that was not stamped.
        /// </summary>
        void ReconcileDoors()
        {
            _doorReconcile = false;
            if (_doorLedger == null) return;
            int pass = ++_doorReconcilePass;
            for (int i = 0; i < _doorLedger.Count; i++)
            {
                var entry = _doorLedger[i];
                DoorLock twin = null;
                bool primary = entry.Door.TryGet(out DoorLock primaryDoor, NetworkManager);
                // An entry can be applied when its primary resolves and its twin is either default
                // or also resolves. If the twin is default, twin stays null.
                if (!(primary && (entry.Twin.Equals(default)
                    || entry.Twin.TryGet(out twin, NetworkManager))))
                {
                    _doorReconcile = true;
                    // Each unresolved weld id is logged once and stays in _unresolvedWelds until a
                    // later pass resolves it.
                    if (!_unresolvedWelds.Contains(entry.WeldId))
                    {
                        _unresolvedWelds.Add(entry.WeldId);
                        LogApply(entry, null, Type05DoorApply.None, false);
                    }
                    continue;
                }
                _unresolvedWelds.Remove(entry.WeldId);
                var hold = Type05WeldHold.Of(primaryDoor);
                var otherHold = Type05WeldHold.Of(twin);
                hold.ReconcilePass = pass;
                ApplyDoorRecord(entry, hold, otherHold);
            }
            // Walks backwards because RemoveAt shifts the later items. A stale hold is released
            // and logged under a record that carries only its applied weld id.
            for (int i = _weldHolds.Count - 1; i >= 0; i--)
            {
                var hold = _weldHolds[i];
                if (hold != null && hold.ReconcilePass == pass) continue;
                _weldHolds.RemoveAt(i);
                if (hold == null) continue;
                var entry = new Type05DoorRecord { WeldId = hold.AppliedWeldId };
                hold.ReleaseWeld("removed");
                LogApply(entry, hold, Type05DoorApply.ReleaseWeld, true);
            }
        }
        /// <summary>
        /// Runs at most three rounds. Each round asks Reconcile for the next step by comparing the
        /// record with what the hold has applied. So a release can be followed by a new weld or a
        /// cut in later rounds. None ends the loop early. The leaf check is taken again in every
        /// round.
        /// </summary>
        void ApplyDoorRecord(
            in Type05DoorRecord record, Type05WeldHold hold, Type05WeldHold twin)
        {
            var status = (Type05DoorStatus)record.Status;
            for (int pass = 0; pass < 3; pass++)
            {
                bool planted = hold.LeafPresent
                    && (twin == null || twin.LeafPresent);
                Type05DoorApply action = Type05DoorRules.Reconcile(status,
                    record.WeldId, record.Integrity, hold.AppliedStatus,
                    hold.AppliedWeldId, hold.AppliedIntegrity,
                    _cutsApplied.Contains(record.WeldId), planted);
                switch (action)
                {
                    case Type05DoorApply.None:
                        return;
                    case Type05DoorApply.ApplyWeld:
                        hold.ApplyWeld(this, twin, record.WeldId, record.Integrity, record.Seam);
                        if (!_weldHolds.Contains(hold)) _weldHolds.Add(hold);
                        break;
                    case Type05DoorApply.UpdateIntegrity:
                        hold.SetIntegrity(record.Integrity);
                        break;
                    case Type05DoorApply.ReleaseWeld:
                        // If both leaves are still present, the weld is being replaced. If not, a
                        // leaf was removed.
                        hold.ReleaseWeld(planted ? "replaced" : "leaf-removed");
                        _weldHolds.Remove(hold);
                        break;
                    case Type05DoorApply.ApplyCut:
                        ApplyDoorCut(record.WeldId, hold, twin);
                        break;
                    case Type05DoorApply.ReleaseAndApplyCut:
                        hold.ReleaseWeld("cut");
                        _weldHolds.Remove(hold);
                        ApplyDoorCut(record.WeldId, hold, twin);
                        break;
                }
                LogApply(record, hold, action, true);
            }
        }
        /// <summary>
        /// Records the weld id first, so Reconcile sees the cut as done. The server unlocks and
        /// opens both leaves over the network, while other peers only apply the cut locally.
        /// </summary>
        void ApplyDoorCut(int weldId, Type05WeldHold hold, Type05WeldHold twin)
        {
            _cutsApplied.Add(weldId);
            if (IsServer)
            {
                hold.UnlockNetworked();
                twin?.UnlockNetworked();
                hold.OpenNetworked();
                twin?.OpenNetworked();
            }
            else
            {
                hold.ApplyCutLocal();
                twin?.ApplyCutLocal();
            }
        }
        /// <summary>
        /// Guards follow the door of a Seal-mode operation, and 0 means no guard. The method does
        /// nothing if the target is unchanged and no lookup is pending. If the door's network
        /// object is not spawned yet, it marks the lookup pending so the next call tries again.
        /// </summary>
        void ApplySealGuard(in Type05State state)
        {
            ulong wanted = state.DoorOpMode == Type05DoorMode.Seal
                ? state.DoorOpDoor : 0;
            if (wanted == _sealGuardDoor && !_sealGuardPending) return;
            ClearSealGuards();
            _sealGuardDoor = wanted;
            _sealGuardPending = false;
            if (wanted == 0) return;
            if (NetworkManager == null || !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(
                    wanted, out NetworkObject network))
            {
                _sealGuardPending = true;
                return;
            }
            var locks = network.GetComponentsInChildren<DoorLock>();
            for (int i = 0; i < locks.Length; i++)
            {
                GuardSeal(locks[i]);
                var twin = locks[i].twinDoor;
                // A twin is guarded only when its own twinDoor points back at this lock.
                if (twin != null && twin.twinDoor == locks[i]) GuardSeal(twin);
            }
        }
        /// <summary>
        /// Skips a null hold or one that is already guarded, so SetSealOwner runs once for each
        /// hold.
        /// </summary>
        void GuardSeal(DoorLock door)
        {
            var hold = Type05WeldHold.Of(door);
            if (hold == null || _sealGuards.Contains(hold)) return;
            hold.SetSealOwner(this);
            _sealGuards.Add(hold);
        }
        /// <summary>
        /// Returns the count taken before clearing, which includes null entries.
        /// </summary>
        int ClearSealGuards()
        {
            int count = _sealGuards.Count;
            for (int i = 0; i < count; i++)
                if (_sealGuards[i] != null) _sealGuards[i].ClearSealOwner(this);
            _sealGuards.Clear();
            return count;
        }
        /// <summary>
        /// Resets everything this peer has applied for doors: holds, guards, cuts, unresolved ids
        /// and seal grace. _doorLedger is not changed, and its count only appears in the log. The
        /// reset is logged only if something was held.
        /// </summary>
        void ReleaseDoorsHere(string reason)
        {
            int holds = 0;
            int seams = 0;
            for (int i = _weldHolds.Count - 1; i >= 0; i--)
            {
                var hold = _weldHolds[i];
                if (hold == null) continue;
                seams += hold.SeamCount;
                hold.ReleaseWeld(reason);
                holds++;
            }
            _weldHolds.Clear();
            int guards = ClearSealGuards();
            int records = _doorLedger != null ? _doorLedger.Count : 0;
            bool had = holds > 0 || guards > 0 || _cutsApplied.Count > 0
                || _unresolvedWelds.Count > 0 || _sealGuardDoor != 0;
            _cutsApplied.Clear();
            _unresolvedWelds.Clear();
            _sealGuardDoor = 0;
            _sealGuardPending = false;
            _doorReconcile = false;
            _sealGrace.Clear();
            if (had)
                Plugin.Log.LogInfo($"[Type05] door-reset robot={NetworkObjectId} reason={reason}"
                    + $" records={records} holds={holds} seams={seams} guards={guards}");
        }
        /// <summary>
        /// Each ledger log raises _doorRevision. Press logs print the same revision, so a press can
        /// be matched to the ledger change before it.
        /// </summary>
        void LogLedger(
            ulong door, in Type05DoorRecord record, string status, string reason)
        {
            _doorRevision++;
            Plugin.Log.LogInfo(
                $"[Type05] door-ledger robot={NetworkObjectId} round={RoundSeed()}"
                + $" revision={_doorRevision} group={door} weld={record.WeldId}"
                + $" status={status} integrity={record.Integrity}/{record.MaxIntegrity}"
                + $" reason={reason}");
        }
        void LogApply(
            in Type05DoorRecord record, Type05WeldHold hold,
            Type05DoorApply apply, bool resolved)
        {
            ulong group = hold != null && hold.Door != null ? hold.Door.NetworkObjectId : 0;
            // The peer id shows which machine applied the change. It is 0 when there is no
            // NetworkManager.
            ulong peer = NetworkManager != null ? NetworkManager.LocalClientId : 0;
            bool locked = hold != null && hold.Door != null && hold.Door.isLocked;
            Plugin.Log.LogInfo(
                $"[Type05] door-apply robot={NetworkObjectId} peer={peer} round={RoundSeed()}"
                + $" group={group} weld={record.WeldId}"
                + $" status={(Type05DoorStatus)record.Status} action={apply}"
                + $" resolved={resolved} seam={hold != null && hold.SeamCount > 0}"
                + $" blocker={hold != null && hold.WeldShown}"
                + $" obstacle={hold != null && hold.WeldShown}"
                + $" locked={locked} open={hold != null && hold.DoorOpened}");
        }
        void LogPress(
            ulong sender, int slot, ulong door, in Type05DoorRecord record,
            int sequence, bool accepted, string reason, int remaining)
        {
            Plugin.Log.LogInfo($"[Type05] door-press robot={NetworkObjectId}"
                + $" sender={sender} slot={slot} group={door} weld={record.WeldId}"
                + $" revision={_doorRevision} sequence={sequence} accepted={accepted}"
                + $" reason={reason} remaining={remaining}/{record.MaxIntegrity}");
        }
        /// <summary>
        /// Gives 0 when no StartOfRound instance exists.
        /// </summary>
        static int RoundSeed()
        {
            return StartOfRound.Instance != null
                ? StartOfRound.Instance.randomMapSeed : 0;
        }
        internal bool DoorBusy { get { return _doorOp.Active; } }
        /// <summary>
        /// False when senses or the loop are missing, or during Attacking, Inspecting, Dead,
        /// Shutdown, Dying or Waking. Any other phase gives true.
        /// </summary>
        bool DoorOperational
        {
            get
            {
                if (_senses == null || _loop == null) return false;
                switch (State.Phase)
                {
                    case Type05Phase.Attacking:
                    case Type05Phase.Inspecting:
                    case Type05Phase.Dead: case Type05Phase.Shutdown:
                    case Type05Phase.Dying:
                    case Type05Phase.Waking:
                        return false;
                    default:
                        return true;
                }
            }
        }
        /// <summary>
        /// None and FreshStop give FreshStop, Hunting gives Hunt, and every other sense phase gives
        /// Stand.
        /// </summary>
        SenseNext DoorNext()
        {
            switch (State.SensePhase)
            {
                case Type05SensePhase.None:
                case Type05SensePhase.FreshStop: return SenseNext.FreshStop;
                case Type05SensePhase.Hunting: return SenseNext.Hunt;
                default: return SenseNext.Stand;
            }
        }
        bool RouteCutAllowed
        {
            get
            {
                return !_doorOp.Active
                    && Plugin.ModConfig.DoorInteraction.Value
                    && DoorOperational && !CatchBusy;
            }
        }
        /// <summary>
        /// Steps a door wait on every call. An active operation is checked on every tick and
        /// returns. With doors turned off in config, an active trap is cleared. Otherwise checks
        /// run at most every 0.3 seconds: at now=5.0 with _doorCheckAt=4.9 it runs and sets the
        /// next check to 5.3.
        /// </summary>
        void UpdateDoors(double clipNow)
        {
            if (_senses == null) return;
            double now = RuleNow;
            if (_waitGroup != null) StepDoorWait(now);
            if (_doorOp.Active) { CheckDoorWork(now, clipNow); return; }
            if (!Plugin.ModConfig.DoorInteraction.Value)
            {
                if (_trap.Active) DoorEvent(Type05DoorEvent.DoorsOff, "doors-off");
                return;
            }
            if (now < _doorCheckAt) return;
            _doorCheckAt = now + .3;
            bool can = DoorOperational;
            if (can && !CatchBusy) ServeTrap(now, clipNow);
            // Checked again after ServeTrap, so CheckSeal runs only when no operation is active at
            // that point.
            if (!_doorOp.Active) CheckSeal(now, can, clipNow);
        }
        /// <summary>
        /// Tests the stop conditions in order and acts on the first that holds. If none holds, it
        /// returns and the operation goes on. After any handled case the door state ends and the
        /// robot stops with the sense chosen by DoorNext.
        /// </summary>
        void CheckDoorWork(double ruleNow, double clipNow)
        {
            Type05Config cfg = Plugin.ModConfig;
            Type05DoorGroup group = Type05DoorMap.Find(_doorOp.Door);
            bool sealing = _doorOp.Mode == Type05DoorMode.Seal;
            if (!cfg.DoorInteraction.Value)
                DoorEvent(Type05DoorEvent.DoorsOff, "doors-off");
            else if (sealing && !cfg.DoorSealing.Value)
                DoorEvent(Type05DoorEvent.SealingOff, "sealing-off");
            else if (CatchBusy)
                DoorEvent(Type05DoorEvent.CatchBusy, "catch");
            else if (group == null || !group.Spawned
                || _leafWatch.Gone(_doorOp.Mode, group.LeafPresent, ruleNow))
                DoorEvent(Type05DoorEvent.LeafRemoved, "leaf-removed");
            else if (sealing
                ? (group.Locked || group.Welded)
                : (!group.Locked && !group.Welded))
                CancelDoorOperation("door-changed");
            else if (sealing && (_doorOp.Stage == Type05DoorStage.Position
                    || _doorOp.Stage == Type05DoorStage.Work) && !group.Shut)
                CancelDoorOperation("door-opened");
            else if (_doorOp.Expired(ruleNow)) CancelDoorOperation("deadline");
            else return;
            EndDoorState(false, clipNow);
            StopForSense(DoorNext(), "door", clipNow);
        }
        void DoorEvent(Type05DoorEvent doorEvent, string reason)
        {
            // The effect flags depend on the event and on the current mode, which is None when no
            // operation is active. The flags are then applied in a fixed order: cancel, release
            // welds, clear trap, clear grace, end wait.
            Type05DoorEffect effect = Type05DoorRules.Effect(
                doorEvent, _doorOp.Active ? _doorOp.Mode : Type05DoorMode.None);
            if ((effect & Type05DoorEffect.CancelOperation) != 0) CancelDoorOperation(reason);
            if ((effect & Type05DoorEffect.ReleaseWelds) != 0) HostReleaseWelds(reason);
            if ((effect & Type05DoorEffect.ClearTrap) != 0) ClearTrap(reason);
            if ((effect & Type05DoorEffect.ClearGrace) != 0) _sealGrace.Clear();
            if ((effect & Type05DoorEffect.EndWait) != 0 && _waitGroup != null) EndDoorWait(reason);
        }
        /// <summary>
        /// Does nothing when no operation is active. A seal is counted as a retry only for reasons
        /// the rules accept. The weld cue is stopped only if it was sent during the Work stage. The
        /// operation is then cancelled, the search clock resumes, and the search cut is reported as
        /// not committed.
        /// </summary>
        void CancelDoorOperation(string reason)
        {
            if (!_doorOp.Active) return;
            Plugin.Log.LogInfo(System.FormattableString.Invariant(
                $"[Type05] door-op cancel robot={NetworkObjectId} group={_doorOp.Door} epoch={_doorOp.Epoch} mode={_doorOp.Mode} stage={_doorOp.Stage} reason={reason} committed=false"));
            if (_doorOp.Mode == Type05DoorMode.Seal
                && Type05DoorRules.CountsAsSealRetry(reason)) NoteSealRetry(_doorOp.Door);
            if (_doorOp.CueSent && _doorOp.Stage == Type05DoorStage.Work)
                StopCueGroupHost(Type05CueGroup.Weld);
            _doorOp.Cancel();
            ResumeSearchClock();
            SearchCutEnded(false);
        }
        void NoteSealRetry(ulong door)
        {
            double now = RuleNow;
            // Fail returns true when the door should be refused. The refusal, which also needs
            // _memory, stores the observation point and the robot's current position.
            bool refuse = _sealRetry.Fail(door, now);
            if (refuse && _memory != null)
                _sealRefusals.Refuse(
                    (int)door, _memory.ObservationPoint, ToPoint(transform.position), now);
            Plugin.Log.LogInfo(System.FormattableString.Invariant(
                $"[Type05] door-retry robot={NetworkObjectId} group={door} attempt={_sealRetry.Attempts} next={_sealRetry.Next:F3} outcome={(refuse ? "refused" : "wait")}"));
        }
        void ResumeSearchClock()
        {
            // Release returns how much search time to add back. It is added only while the sense
            // phase is Searching.
            double extend = _searchPause.Release(_hunt.Until, RuleNow);
            if (extend > 0 && State.SensePhase == Type05SensePhase.Searching)
                _hunt.ExtendSearch(extend);
        }
        /// <summary>
        /// If the robot is welding, or idle was asked for and it is not idle, it moves to idle from
        /// the current shown pose and then clears the door operation. Otherwise it only clears the
        /// door operation fields, and only if they are set.
        /// </summary>
        void EndDoorState(bool idle, double clipNow)
        {
            Type05State state = State;
            if (state.Phase == Type05Phase.Welding
                || (idle && state.Phase != Type05Phase.Idle))
            {
                ShownPose(in state, clipNow, out Type05Clip clip, out float phase);
                var idleState = Type05ClipPlan.BeginIdle(state, clipNow, clip, phase);
                WritePhase(Type05ClipPlan.EndDoorOp(idleState));
                return;
            }
            if (state.DoorOpMode != Type05DoorMode.None || state.DoorOpDoor != 0)
                WriteSense(Type05ClipPlan.EndDoorOp(state));
        }
        void AbandonDoorWork(string reason, double clipNow)
        {
            CancelDoorOperation(reason);
            EndDoorState(false, clipNow);
            StandAtDoor(clipNow);
        }
        /// <summary>
        /// The step is aborted before _step is set to Door.
        /// </summary>
        void StunDoorWork(double clipNow)
        {
            DoorEvent(Type05DoorEvent.Stun, "stun");
            AbortStep(clipNow); EndDoorState(true, clipNow);
            _step = MotionStep.Door;
        }
        /// <summary>
        /// Server only. It cancels through _doorOp directly with reason despawn. So unlike
        /// CancelDoorOperation, no retry is counted, no cue is stopped and the search clock is not
        /// resumed. It then clears the trap, the wait group, refusals, retries and the logged
        /// count.
        /// </summary>
        void OnNetworkDespawnDoors()
        {
            if (!IsServer) return;
            if (_doorOp.Active)
            {
                Plugin.Log.LogInfo(System.FormattableString.Invariant(
                    $"[Type05] door-op cancel robot={NetworkObjectId} group={_doorOp.Door} epoch={_doorOp.Epoch} mode={_doorOp.Mode} stage={_doorOp.Stage} reason=despawn committed=false"));
                _doorOp.Cancel();
            }
            if (_trap.Active) { LogTrap("released", "despawn"); _trap.Clear(); }
            _waitGroup = null; _sealRefusals.Clear(); _sealRetry.Clear(); _sealLoggedCount = 0;
        }
    }
}
