using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace BrataVex.World
{
    /// <summary>
    /// The dormant body of a Type05: its pose, plate, blood, scan node and chatter,
    /// all driven from one networked state record.
    /// </summary>
    public sealed class Type05Body : NetworkBehaviour
    {
        private const float SparkLifetimeSeconds = 3f;

        private const string ChatterCueName = "RT_sfx_t5_Chatter";

        /// <summary>Minimum time between two log lines for denied impacts.</summary>
        private const double ImpactLineSeconds = 1.0;

        /// <summary>No generation has played here yet; the first sync only takes it up.</summary>
        private const int NoGeneration = -1;

        // Per-call scratch for the leaf pick, read only inside one DecodeChatter call.
        private static int[] _chatterPicks;

        private static bool _passRadiusLogged;

        private static readonly List<Type05Body> Registry = new List<Type05Body>(8);

        internal static int PendingIndex = -1;

        private readonly NetworkVariable<int> _index = new NetworkVariable<int>(-1);

        private readonly NetworkVariable<Type05BodyNetState> _state = new NetworkVariable<Type05BodyNetState>(
            new Type05BodyNetState { Value = Type05BodyState.Initial });

        public CapsuleCollider HitBox;

        private bool _ownDespawn;

        private UnityEngine.Renderer[] _renderers;
        private Renderer _plateRenderer;
        private Collider[] _colliders;
        private UnityEngine.AI.NavMeshObstacle[] _obstacles;
        private ScanNodeProperties _scanNode;
        private Collider _scanCollider;
        private Animator _animator;
        private Type05BloodCoat _coat;
        private Type05EyeEmissive _eyeEmissive;

        private bool _shown = true;
        private bool _solid = true;
        private bool _plateShown = true;

        // Set once the scan node has been written at least once, so unchanged values are not rewritten.
        private bool _scanApplied;

        // The last pose applied: which clip the animator shows and at what sample.
        private Type05Clip _posedClip;
        private float _posedTime;
        private bool _posing;

        // This body's own chatter player.
        private Type05AudioPlayer _chatter;

        // The generation whose chatter played last. The first sync of a spawning body only takes
        // this up.
        private int _chatterGeneration = NoGeneration;

        /// <summary>
        /// The start value makes the first impact's time since the last relay infinite.
        /// </summary>
        private double _relayAt = double.NegativeInfinity;

        private double _impactLineAt = double.NegativeInfinity;

        /// <summary>-1 for a body without an index.</summary>
        internal int Index => _index.Value;

        internal Type05BodyState State => _state.Value.Value;

        /// <summary>
        /// Clip starts are compared against this clock. Without a network manager it falls back to
        /// local time.
        /// </summary>
        private double ServerNow => NetworkManager != null
            ? NetworkManager.ServerTime.Time
            : Time.timeAsDouble;

        private bool Busy => _posing || (_chatter is { Idle: false });

        /// <summary>A body by its index.</summary>
        internal static bool TryGet(int index, out Type05Body body)
        {
            // Slots can be null, from padding or from a body that has despawned.
            body = index >= 0 && index < Registry.Count ? Registry[index] : null;
            return body != null;
        }

        /// <summary>
        /// The solid body nearest to a point, measured in the horizontal plane only.
        /// </summary>
        internal static bool TryNearestPlanar(Vector3 position, out int index, out float distance)
        {
            index = -1;
            distance = float.PositiveInfinity;
            for (int i = 0; i < Registry.Count; i++)
            {
                Type05Body b = Registry[i];
                // _solid is the last value Refresh applied, so hidden, Destroyed and Shutdown
                // bodies never count as nearest.
                if (b == null || !b._solid)
                {
                    continue;
                }
                Vector3 d = b.transform.position - position;
                // Height is ignored, so a body directly above or below the point is at distance 0.
                float planar = Mathf.Sqrt(d.x * d.x + d.z * d.z);
                if (planar < distance)
                {
                    index = i;
                    distance = planar;
                }
            }
            // When no body qualifies, index is -1 and distance stays positive infinity.
            return index != -1;
        }

        internal static void RefreshLocal(int index)
        {
            if (TryGet(index, out Type05Body body))
            {
                body.Refresh();
            }
        }

        /// <summary>
        /// Despawns every body this host owns and clears the registry.
        /// Returns how many bodies it despawned.
        /// </summary>
        internal static int DespawnAll()
        {
            int n = 0;
            for (int i = 0; i < Registry.Count; i++)
            {
                Type05Body b = Registry[i];
                if (b != null && b.IsServer && b.IsSpawned)
                {
                    b.DespawnOwn();
                    n++;
                }
            }
            // The registry is cleared on every machine that calls this, while only bodies the host
            // spawned are despawned. The reset lets the next spawn log its pass radius again.
            Registry.Clear();
            _passRadiusLogged = false;
            return n;
        }

        /// <summary>
        /// The vanilla spark particle, read once off the LungProp in the item list.
        /// </summary>
        private static GameObject _sparkPrefab;
        private static bool _sparkSearched;

        /// <summary>
        /// Drops the cached spark prefab so the next use searches again.
        /// </summary>
        internal static void ForgetSpark()
        {
            _sparkPrefab = null;
            _sparkSearched = false;
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (IsServer)
            {
                // Only the server reads PendingIndex, so it must be set before the body is
                // spawned. Clients get the index through the network variable.
                _index.Value = PendingIndex;

                if (Plugin.ModConfig != null)
                {
                    Type05BodyState state = _state.Value.Value;
                    float health = Plugin.ModConfig.PlateHealth.Value;
                    // An equal value is not written back, which avoids a needless state write.
                    if (!state.Plate.Equals(health))
                    {
                        state.Plate = health;
                        _state.Value = new Type05BodyNetState { Value = state };
                    }
                }
            }

            SetPassRadius();

            int index = _index.Value;
            // A body without an index stops here. It never looks up its parts, never subscribes
            // and never applies a state.
            if (index < 0)
            {
                Plugin.Log.LogWarning("[Type05] a dormant body spawned without an index; it is not registered.");
                return;
            }
            // The list is padded with nulls up to the index, so indices may arrive in any order.
            while (Registry.Count <= index)
            {
                Registry.Add(null);
            }
            Registry[index] = this;

            _renderers = GetComponentsInChildren<UnityEngine.Renderer>(includeInactive: true);
            _colliders = GetComponentsInChildren<Collider>(includeInactive: true);
            _obstacles = GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>(includeInactive: true);
            _scanNode = GetComponentInChildren<ScanNodeProperties>(includeInactive: true);
            _scanCollider = _scanNode != null ? _scanNode.GetComponent<Collider>() : null;
            SyncBestiaryScanId();
            Transform plate = PrefabPrep.FindChildRecursive(transform, "Type05Plate");
            _plateRenderer = plate != null ? plate.GetComponent<UnityEngine.Renderer>() : null;
            _animator = GetComponentInChildren<Animator>(includeInactive: true);
            _coat = new Type05BloodCoat(_renderers);
            _eyeEmissive = new Type05EyeEmissive(_renderers);
            _eyeEmissive.Apply(0f);

            // The subscription comes before the spawn Apply, so no change after this point is
            // missed.
            _state.OnValueChanged += OnStateChanged;
            Apply(State, spawn: true);
        }

        public override void OnNetworkDespawn()
        {
            _state.OnValueChanged -= OnStateChanged;
            // The coat is released on despawn and again on destroy. Nulling it makes the second
            // release do nothing.
            _coat?.Release();
            _coat = null;
            int index = _index.Value;
            // The slot is cleared only if it still holds this body, in case another body has taken
            // the index since.
            if (index >= 0 && index < Registry.Count && Registry[index] == this)
            {
                Registry[index] = null;
            }
            // A host's own despawn is not a kill, and neither is a shutdown.
            if (IsServer && !_ownDespawn && index >= 0
                && NetworkManager != null && !NetworkManager.ShutdownInProgress)
            {
                Type05Wake.OnBodyRemoved(index);
            }
            base.OnNetworkDespawn();
        }

        public override void OnDestroy()
        {
            _coat?.Release();
            _coat = null;
            base.OnDestroy();
        }

        /// <summary>Despawns this body as the host's own doing.</summary>
        internal void DespawnOwn()
        {
            // This is set before Despawn so that OnNetworkDespawn sees a host despawn and does not
            // report the body as removed.
            _ownDespawn = true;
            NetworkObject.Despawn();
        }

        /// <summary>
        /// Sets the body's NavMesh obstacle radius so the robot agent can pass it,
        /// derived from the robot agent type's baked settings when they exist.
        /// </summary>
        private void SetPassRadius()
        {
            UnityEngine.AI.NavMeshObstacle obstacle = GetComponent<UnityEngine.AI.NavMeshObstacle>();
            if (obstacle == null)
            {
                return;
            }
            UnityEngine.AI.NavMeshBuildSettings settings = UnityEngine.AI.NavMesh.GetSettingsByID(Plugin.RobotAgentTypeId);
            // An agent type without baked settings comes back with a different agentTypeID. In
            // that case the authored radius is used.
            bool wrote = settings.agentTypeID == Plugin.RobotAgentTypeId;
            // For example, robot 0.5 plus body 0.3 minus bake 0.4 gives 0.4 m. That result is
            // never below BodyObstacleRadius.
            float metres = wrote
                ? Mathf.Max(Plugin.BodyObstacleRadius,
                    Plugin.RobotAgentRadius + Plugin.BodyBlockerRadius - settings.agentRadius)
                : Plugin.BodyObstacleRadius;
            // The radius is in local units, so it is divided by the horizontal scale. At scale 2,
            // 0.4 m becomes 0.2.
            obstacle.radius = metres / Plugin.HorizontalScale(obstacle.transform.lossyScale);

            // The flag is static, so only the first body since the last DespawnAll logs.
            if (_passRadiusLogged)
            {
                return;
            }
            _passRadiusLogged = true;
            if (wrote)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] dormant body pass radius {metres:F3} m (robot {Plugin.RobotAgentRadius:F3} + body {Plugin.BodyBlockerRadius:F3} - bake {settings.agentRadius:F3})"));
            }
            else
            {
                Plugin.Log.LogWarning(FormattableString.Invariant(
                    $"[Type05] dormant body pass radius {metres:F3} m, the authored one: the robot's agent type {Plugin.RobotAgentTypeId} has no NavMesh settings"));
            }
        }

        /// <summary>Server only. Writes the networked state record.</summary>
        internal void WriteState(in Type05BodyState state)
        {
            if (IsServer)
            {
                _state.Value = new Type05BodyNetState { Value = state };
            }
        }

        private void OnStateChanged(Type05BodyNetState previous, Type05BodyNetState current)
        {
            Apply(current.Value, spawn: false);
        }

        /// <summary>Applies a state record: pose, visibility, blood, animation and chatter.</summary>
        private void Apply(in Type05BodyState state, bool spawn)
        {
            if (state.HasPose)
            {
                transform.SetPositionAndRotation(new Vector3(state.X, state.Y, state.Z), Quaternion.Euler(0f, state.Yaw, 0f));
            }
            Refresh();

            // The coat is repainted on spawn and whenever the blood level differs from what it shows.
            if (_coat != null && (spawn || state.BloodLevel != _coat.Shown))
            {
                if (state.BloodLevel != _coat.Shown)
                {
                    // On spawn the coat is repainted without a log line when its level is
                    // unchanged.
                    Plugin.Log.LogInfo($"[Type05] blood-body body={Index} level={state.BloodLevel} spawn={(spawn ? 1 : 0)}");
                }
                _coat.Show(state.BloodLevel);
            }
            double now = ServerNow;
            Vector3 pos = transform.position;
            Plugin.Log.LogInfo(FormattableString.Invariant(
                $"[Type05] body sync body {Index} (server time {now:F3}): mode {state.Mode}, gen {state.Generation}, pose ({pos.x:F2}, {pos.y:F2}, {pos.z:F2}) yaw {transform.eulerAngles.y:F1}, plate {state.Plate:F2}, spawn {Type05AI.Flag(spawn)}"));
            Pose(state, now);
            if (spawn)
            {
                // A spawning body only takes its generation up.
                _chatterGeneration = state.Generation;
            }
            else if (state.Mode == Type05BodyMode.Resting
                     && state.Generation != _chatterGeneration
                     && now - state.ClipStart < 0.5)
            {
                PlayChatter(state, now);
            }

            // Update runs only while Busy; Update sets this again itself, so it turns off once
            // posing stops and the chatter is idle.
            enabled = Busy;
        }

        /// <summary>
        /// Copies the creature scan id from the registered prefab when this body's
        /// scan node has none.
        /// </summary>
        private void SyncBestiaryScanId()
        {
            if (_scanNode == null || _scanNode.creatureScanID >= 0 || Plugin.Type05Prefab == null)
            {
                return;
            }
            ScanNodeProperties template = Plugin.Type05Prefab.GetComponentInChildren<ScanNodeProperties>(includeInactive: true);
            if (template != null && template.creatureScanID >= 0)
            {
                _scanNode.creatureScanID = template.creatureScanID;
            }
        }

        /// <summary>
        /// Shows or hides the meshes, plate, colliders, obstacles and scan node for the current state.
        /// Idempotent: unchanged scan values are not written again.
        /// </summary>
        private void Refresh()
        {
            Type05BodyState state = State;
            bool visible = state.Mode != Type05BodyMode.Active && !Type05AI.AnyNamesBody(Index);
            // Destroyed and Shutdown bodies stay visible but lose their colliders and obstacles.
            bool solid = visible && state.Mode != Type05BodyMode.Destroyed && state.Mode != Type05BodyMode.Shutdown;
            bool plateShown = visible && state.Plate > 0f;
            Type05ScanNodeStatus scan = Type05ScanNodeRules.ForBody(state.Mode, visible);

            // The flags start true, so a first state that is visible, solid and plate-shown runs
            // none of these loops. The components then stay as the prefab has them.
            if (visible != _shown || solid != _solid || plateShown != _plateShown)
            {
                _shown = visible;
                _solid = solid;
                _plateShown = plateShown;
                for (int i = 0; i < _renderers.Length; i++)
                {
                    // The plate shows only while it has health left; everything else shows with the body.
                    _renderers[i].enabled = ReferenceEquals(_renderers[i], _plateRenderer) ? plateShown : visible;
                }
                for (int i = 0; i < _colliders.Length; i++)
                {
                    // The scan collider follows scan.Scannable below, not solidity.
                    if (_colliders[i] != _scanCollider)
                    {
                        _colliders[i].enabled = solid;
                    }
                }
                for (int i = 0; i < _obstacles.Length; i++)
                {
                    _obstacles[i].enabled = solid;
                }
            }

            if (_scanNode != null)
            {
                // The first Refresh writes every scan value whatever it holds. After that, a value
                // is written only when it differs.
                if (!_scanApplied || _scanNode.subText != scan.SubText)
                {
                    _scanNode.subText = scan.SubText;
                }
                if (!_scanApplied || _scanNode.nodeType != scan.NodeType)
                {
                    _scanNode.nodeType = scan.NodeType;
                }
            }
            if (_scanCollider != null && (!_scanApplied || _scanCollider.enabled != scan.Scannable))
            {
                _scanCollider.enabled = scan.Scannable;
            }
            _scanApplied = true;
        }

        /// <summary>
        /// Samples the clip for the current mode at the time elapsed since its start,
        /// seeking the animator only when the clip or sample changed. While the clip
        /// is running this is also called every frame from Update.
        /// </summary>
        private void Pose(in Type05BodyState state, double now)
        {
            Type05BodyPose pose = Type05HandoverRules.PoseFor(state.Mode, state.ClipStart, now, Plugin.ClipLengths);

            // This is an exact float compare, so the animator is seeked only when the sample
            // really moves.
            bool moved = pose.Clip != _posedClip || pose.Time != _posedTime;
            if (moved && _animator != null)
            {
                // Speed 1 with Update(0) makes the seek take effect at once. Speed 0 afterwards
                // holds the pose at that sample instead of letting the animator advance it.
                _animator.enabled = true;
                _animator.speed = 1f;
                _animator.PlayInFixedTime(Type05AI.ClipStates[(int)pose.Clip], 0, pose.Time);
                _animator.Update(0f);
                _animator.speed = 0f;
                _posedClip = pose.Clip;
                _posedTime = pose.Time;
            }

            // The animator stays on only while the clip runs.
            bool running = pose.Running;
            // Only a start, a stop or a moved still pose is logged, not every running frame.
            bool changed = running != _posing || (!running && moved);
            _posing = running;
            if (!_posing && _animator != null)
            {
                _animator.enabled = false;
            }

            if (changed)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] body pose body {Index} (server time {now:F3}): mode {state.Mode}, clip {Type05ClipPlan.StateName(pose.Clip)}, elapsed {Math.Max(0d, now - state.ClipStart):F3}, sample {pose.Time:F3}, running {Type05AI.Flag(pose.Running)}"));
            }
        }

        private void Update()
        {
            double now = ServerNow;
            if (_posing)
            {
                Pose(State, now);
            }

            if (_chatter != null)
            {
                if (!_chatter.Routed)
                {
                    _chatter.Route(null, null);
                }
                _chatter.Tick(now, Type05AudioPlayer.ListenerPosition());
            }

            enabled = Busy;
        }

        /// <summary>
        /// Starts one chatter read for a generation. Every client picks the same
        /// leaves from the same generation.
        /// </summary>
        private void PlayChatter(in Type05BodyState state, double now)
        {
            // The generation is taken up before any check, so a missing cue or a refused read is
            // not retried for the same generation.
            _chatterGeneration = state.Generation;

            Type05CueCatalogue catalogue = Type05AudioAssets.Catalogue;
            if (catalogue == null || !catalogue.TryFindCue(ChatterCueName, out int cue))
            {
                return;
            }

            if (_chatter == null)
            {
                // The voice plays from the head when there is one.
                Transform head = PrefabPrep.FindChildRecursive(transform, "Head");
                _chatter = new Type05AudioPlayer(head != null ? head : transform, catalogue, Type05AudioAssets.Clips,
                    catalogue.MaxLeaves(cue), catalogue.MaxDistance(cue));
            }

            int chosen = DecodeChatter(catalogue, cue, state.Generation);

            // The id is the generation plus one, so generation 0 goes in as id 1.
            if (!_chatter.Accept((ulong)state.Generation + 1, cue, state.ClipStart,
                0.65f, 1f, Type05CueGroup.PowerState, _chatterBuffer, _chatterLeaves.Count, out string denial))
            {
                Plugin.Log.LogWarning($"[Type05] body chatter body {Index}: refused ({denial})");
                return;
            }
            if (IsServer)
            {
                Plugin.Log.LogInfo(FormattableString.Invariant(
                    $"[Type05] body chatter body {Index} (server time {now:F3}): gen {state.Generation}, leaf {chosen}"));
            }
        }

        private static List<Type05CueLeafChoice> _chatterLeaves;
        private static Type05CueLeafChoice[] _chatterBuffer;

        /// <summary>Picks one child per random container off the generation and decodes the cue into the leaf buffer.</summary>
        private static int DecodeChatter(Type05CueCatalogue catalogue, int cue, int generation)
        {
            int count = catalogue.RandomCount(cue);
            // The scratch only grows, so it may be longer than count. Only the first count entries
            // are written by this call.
            if (_chatterPicks == null || _chatterPicks.Length < count)
            {
                _chatterPicks = new int[count];
            }
            // The list and buffer are sized once, from the MaxLeaves of the first cue decoded
            // here.
            if (_chatterLeaves == null)
            {
                int max = catalogue.MaxLeaves(cue);
                _chatterLeaves = new List<Type05CueLeafChoice>(max);
                _chatterBuffer = new Type05CueLeafChoice[max];
            }

            for (int container = 0; container < count; container++)
            {
                int children = catalogue.RandomChildCount(cue, container);
                int eligible = 0;
                for (int child = 0; child < children; child++)
                {
                    if (catalogue.RandomWeight(cue, container, child) > 0) eligible++;
                }
                // The pick depends only on the generation and the catalogue, so every client picks
                // the same leaf. With 3 weighted children and generation 7, skip is 1, so the
                // second weighted child is picked. Children of weight 0 are never picked. With
                // none weighted, pick stays -1.
                int skip = eligible > 0 ? generation % eligible : -1;
                int pick = -1;
                for (int child = 0; child < children && pick < 0 && skip >= 0; child++)
                {
                    // The post-decrement tests skip before lowering it, so the child picked is the
                    // one reached when skip has counted down to zero.
                    if (catalogue.RandomWeight(cue, container, child) > 0 && skip-- == 0) pick = child;
                }
                _chatterPicks[container] = pick;
            }

            _chatterLeaves.Clear();
            // For a non-negative generation the seed runs 1 to 65535 and is never 0: generation
            // 65534 gives 65535, and 65535 wraps back to 1.
            catalogue.Decode(cue, _chatterPicks, unchecked((ushort)(1 + generation % 65535)), _chatterLeaves);
            // Accept receives this buffer together with _chatterLeaves.Count, so the two must be
            // filled by the same decode.
            _chatterLeaves.CopyTo(_chatterBuffer);
            return count > 0 ? _chatterPicks[0] : -1;
        }

        /// <summary>
        /// Called on the shooter's machine: shows the spark locally at once and
        /// tells the host, which relays the spark to the others.
        /// </summary>
        internal void OnHit(PlayerControllerB playerWhoHit)
        {
            // A hit on a body that is not solid or not spawned shows no spark and sends nothing to
            // the host.
            if (!_solid || !IsSpawned)
            {
                return;
            }
            Vector3 point = HitPoint(playerWhoHit);
            PlaySpark(point);
            ImpactServerRpc(point);
        }

        /// <summary>
        /// Host side of a hit: decides whether the impact counts, relays the spark
        /// and lets the creature hear an accepted impact.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void ImpactServerRpc(Vector3 point, ServerRpcParams rpcParams = default)
        {
            // The sender comes from the RPC itself, not from the arguments the client passed in.
            ulong sender = rpcParams.Receive.SenderClientId;
            PlayerControllerB hitter = SenderPlayer(sender);

            Type05AI wakeBody = Type05Wake.Mind;
            // This is the host's local clock, not ServerNow. _relayAt and _impactLineAt are stored
            // and compared only against it.
            double now = Time.timeAsDouble;
            Collider hit = HitBox != null ? HitBox : null;
            Type05Point impactPoint = Type05AI.ToPoint(hit != null ? hit.transform.TransformPoint(HitBox.center) : transform.position);
            Type05BodyImpact impact = Type05HandoverRules.ImpactAccepted(
                hitter != null, Type05AI.ToPoint(point), impactPoint,
                hitter != null ? Type05AI.ToPoint(hitter.transform.position) : impactPoint,
                now - _relayAt, wakeBody != null && wakeBody.FirstWakeDone, _shown,
                State.Mode == Type05BodyMode.Destroyed);
            if (Type05HandoverRules.ImpactRelays(impact))
            {
                // The relay time moves only when a spark is relayed.
                _relayAt = now;
                SparkClientRpc(point, sender);
            }
            bool accepted = impact == Type05BodyImpact.Ok;
            if (accepted)
            {
                wakeBody.HearBodyImpact(point);
            }
            else
            {
                // Denied impacts log at most once a second, while accepted ones always log. This
                // return skips only the log line.
                if (now - _impactLineAt < ImpactLineSeconds)
                {
                    return;
                }
                _impactLineAt = now;
            }
            Plugin.Log.LogInfo(
                FormattableString.Invariant($"[Type05] body impact body {Index} at {now:F3}: sender {sender}, point ({point.x:F2}, {point.y:F2}, ")
                + FormattableString.Invariant($"{point.z:F2}), admitted {Type05AI.Flag(accepted)}, reason {Type05HandoverRules.ImpactText(impact)}"));
        }

        /// <summary>The live, controlled player script of a client id, or null.</summary>
        private static PlayerControllerB SenderPlayer(ulong sender)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.ClientPlayerList.TryGetValue(sender, out int slot)
                || slot < 0 || slot >= round.allPlayerScripts.Length)
            {
                return null;
            }
            PlayerControllerB player = round.allPlayerScripts[slot];
            // A slot whose player does not match the sender, is uncontrolled or is dead yields
            // null. ImpactAccepted is then told there is no hitter and gets the body point in
            // place of the hitter's position.
            if (player == null || player.actualClientId != sender || !player.isPlayerControlled || player.isPlayerDead)
            {
                return null;
            }
            return player;
        }

        /// <summary>For everyone who was not the one who fired.</summary>
        [ClientRpc]
        private void SparkClientRpc(Vector3 point, ulong senderClientId)
        {
            // The shooter already showed the spark in OnHit. This includes a host who fired, whose
            // local id is the sender.
            if (NetworkManager.LocalClientId == senderClientId)
            {
                return;
            }
            PlaySpark(point);
        }

        private Vector3 HitPoint(PlayerControllerB playerWhoHit)
        {
            if (HitBox == null)
            {
                return transform.position;
            }
            if (playerWhoHit != null && playerWhoHit.gameplayCamera != null)
            {
                // This is the point on the capsule nearest the shooter's camera.
                return HitBox.ClosestPoint(playerWhoHit.gameplayCamera.transform.position);
            }
            return HitBox.bounds.center;
        }

        /// <summary>
        /// Spawns a copy of the vanilla spark at a point, silenced, and destroys it after a few seconds.
        /// </summary>
        internal static void PlaySpark(Vector3 point, Transform parent = null)
        {
            GameObject prefab = SparkPrefab();
            if (prefab == null)
            {
                return;
            }
            GameObject spark = Instantiate(prefab, point, Quaternion.identity, parent);
            // Every audio source on the copy is disabled, so the spark plays silently.
            foreach (AudioSource source in spark.GetComponentsInChildren<AudioSource>(includeInactive: true))
            {
                source.enabled = false;
            }
            // The copy is activated explicitly in case the prefab is stored inactive.
            spark.SetActive(true);
            Destroy(spark, SparkLifetimeSeconds);
        }

        private static GameObject SparkPrefab()
        {
            // A search that found nothing is not repeated until ForgetSpark. While the item list
            // is unavailable, nothing is marked searched, so later calls try again.
            if (_sparkPrefab != null || _sparkSearched)
            {
                return _sparkPrefab;
            }
            StartOfRound round = StartOfRound.Instance;
            List<Item> items = round != null && round.allItemsList != null ? round.allItemsList.itemsList : null;
            if (items == null)
            {
                return null;
            }
            _sparkSearched = true;
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                LungProp prop = item != null && item.spawnPrefab != null ? item.spawnPrefab.GetComponent<LungProp>() : null;
                if (prop != null && prop.sparkParticle != null)
                {
                    _sparkPrefab = prop.sparkParticle;
                    return _sparkPrefab;
                }
            }
            Plugin.Log.LogWarning("[Type05] no vanilla spark (LungProp.sparkParticle) in the item list; no spark shows.");
            return null;
        }
    }

    /// <summary>
    /// The hittable surface on the body's capsule: forwards every hit to the body.
    /// </summary>
    public sealed class Type05BodyHit : MonoBehaviour, IHittable
    {
        public Type05Body Body;

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false, int hitID = -1)
        {
            if (Body != null)
            {
                Body.OnHit(playerWhoHit);
            }
            // This reports a hit even when no body is linked.
            return true;
        }
    }
}
