/*
 * Loads the plugin's asset bundle, checks and fits the shipped enemy and dormant-body prefabs,
 * registers the enemy with DawnLib, and installs Harmony patches. Awake runs the steps in a fixed
 * order and returns early at the first failure: PreparePrefab fills ClipLengths and WalkStrides,
 * then the catch timelines are built from those lengths, then the body prefab borrows the robot's
 * animator. The static fields are filled along the way and read elsewhere. The lifetime is marked
 * active only when every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using BrataVex.Patches;
using BrataVex.World;

namespace BrataVex
{
    /// <summary>
    /// The hard dependencies make BepInEx skip this plugin when either one is absent; the same GUID
    /// string is reused as the Harmony instance id.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.type05", "ZENRIRIX Type-05", "1.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.zenririx.core", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Passed to PluginBoot.LoadBundle with the plugin assembly, and it also prefixes the error
        /// lines about missing shipped parts.
        /// </summary>
        internal const string BundleFilename = "bratavex.bundle";
        internal const string PrefabName = "Type05";
        internal const string PrefabPath =
            "Assets/ZENRIRIX/Type05/Prefabs/Type05.prefab";

        internal const string BodyPrefabName = "Type05DormantBody";
        internal const string BodyPrefabPath =
            "Assets/ZENRIRIX/Type05/Prefabs/Type05DormantBody.prefab";

        /// <summary>
        /// EnemyName becomes EnemyType.enemyName; DawnNamespace and DawnEnemyKey together form the
        /// namespaced key that is logged as 'namespace:key' after a successful load.
        /// </summary>
        internal const string EnemyName = "Type-05";
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "type05";
        internal const string TerminalKeyword = "type05";

        // Skeleton names.
        internal const string HeadBoneName = "bone_head";
        /// <summary>
        /// CoreName, PlateName and GrabSocketName are only checked for presence in PreparePrefab; a
        /// prefab without any of them fails preparation.
        /// </summary>
        internal const string CoreName = "core";
        internal const string PlateName = "Type05Plate";
        internal const string GrabSocketName = "Socket_Grab_R";
        internal const string TorchBoneName = "bone_arm_palm_r";

        // Door sequence props.
        internal const string PlasmaTorchPath =
            "Assets/ZENRIRIX/Type05/Prefabs/Props/Type05_PlasmaTorch.prefab";
        internal const string WeldSeamPath =
            "Assets/ZENRIRIX/Type05/Prefabs/Props/Type05_WeldSeam.prefab";
        internal const string WeldJointPath =
            "Assets/ZENRIRIX/Type05/Prefabs/Props/Type05_WeldJoint.prefab";

        /// <summary>
        /// Added to the blocker radius so the trigger HitBox reaches slightly past the solid
        /// capsule; a blocker radius of 0.4 gives a hit radius of 0.45.
        /// </summary>
        private const float HitBoxRadiusMargin = 0.05f;

        /// <summary>
        /// The statics below are assigned during Awake; anything after a failed step stays null or
        /// zero.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Type05Config ModConfig;
        internal static AssetBundle ModAssets;
        internal static GameObject Type05Prefab;
        internal static GameObject DormantBodyPrefab;
        internal static GameObject PlasmaTorchPrefab;
        internal static GameObject WeldSeamPrefab;
        internal static GameObject WeldJointPrefab;
        internal static EnemyType Type05EnemyType;
        internal static Type05SpawnWeights SpawnWeights;

        /// <summary>
        /// Built from ClipLengths, so it can only be filled after PreparePrefab has succeeded.
        /// </summary>
        internal static Type05CatchTimeline[] CatchTimelines;

        // Number of animation states in the clip plan.
        private const int ClipCount = 39;

        // Per clip (clip order): the clip length, and for walk clips the
        // stride measured at plugin load (non-walk entries 0).
        internal static readonly float[] ClipLengths = new float[ClipCount];
        /// <summary>
        /// Filled by MeasureStrides; entries for clips that are not walk clips stay 0.
        /// </summary>
        internal static readonly float[] WalkStrides = new float[ClipCount];
        /// <summary>
        /// Sixty intervals, so each walk clip is posed 61 times, from time 0 through the full clip
        /// length inclusive.
        /// </summary>
        private const int StrideSamples = 60;
        /// <summary>
        /// A walk clip whose measured stride is at or below this fails prefab preparation.
        /// </summary>
        private const float MinWalkStride = 0.05f; // metres

        // Foot bones: each foot is the heel-toe midpoint at the lower height.
        private const string LeftHeelBone = "bone_leg_foot_heel_l";
        /// <summary>
        /// Used by Foot, which takes the heel-toe midpoint in X and Z and the lower of the two
        /// heights.
        /// </summary>
        private const string LeftToeBone = "bone_leg_toe_l_3";
        private const string RightHeelBone = "bone_leg_foot_heel_r";
        private const string RightToeBone = "bone_leg_toe_r_3";

        // NavMesh agent fit, measured once at prefab preparation.
        internal static float RobotAgentRadius;
        /// <summary>
        /// Copied from the fitted NavMeshAgent, together with RobotAgentRadius in root-scaled
        /// units.
        /// </summary>
        internal static int RobotAgentTypeId;

        // Dormant-body blocker geometry, read back from the body prefab.
        internal static float BodyBlockerRadius;
        /// <summary>
        /// These are set by PrepareBodyPrefab in the body root's scaled space: radii use the
        /// horizontal scale and heights use the root Y scale.
        /// </summary>
        internal static float BodyObstacleRadius;
        internal static float BodyBlockerBottom;
        internal static float BodyBlockerTop;
        internal static int BodyBlockerLayer;

        /// <summary>
        /// Stays null when Awake returns before patching; TearDown tolerates that with a
        /// null-conditional call.
        /// </summary>
        private Harmony _harmony;
        private PluginLifetime _lifetime;

        /// <summary>
        /// The order matters: netcode RPCs are wired first, then config, bundle, prefabs, assets,
        /// prefab preparation, timelines, body, enemy type, Dawn registration and Harmony patches.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            // TearDown is handed to the lifetime as its teardown callback, and lifetime warnings
            // go to the plugin log.
            _lifetime = new PluginLifetime("BrataVex_Host",
                "Harmony patches and the Type-05 enemy stay active", TearDown,
                message => Log.LogWarning(message));
            PluginHost.Create("BrataVex_Host", _lifetime);
            try
            {
                // Wire the netcode RPCs before anything can send one.
                PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);

                ModConfig = new Type05Config(Config);
                // A null bundle ends Awake here, so nothing is registered or patched and the host
                // is never marked activated.
                ModAssets = PluginBoot.LoadBundle(
                    typeof(Plugin).Assembly, BundleFilename, Log);
                if (ModAssets == null)
                {
                    return;
                }

                // Two separate prefabs: the enemy and the dormant body.
                Type05Prefab = ModAssets.LoadAsset<GameObject>(PrefabPath);
                DormantBodyPrefab = ModAssets.LoadAsset<GameObject>(BodyPrefabPath);
                // Both prefabs are checked together so that one error line reports which of the
                // two paths were found.
                if (Type05Prefab == null || DormantBodyPrefab == null)
                {
                    Log.LogError($"Type-05 bundle did not contain the required prefabs: " +
                                 $"{PrefabPath}={Type05Prefab != null}, " +
                                 $"{BodyPrefabPath}={DormantBodyPrefab != null}.");
                    return;
                }

                // These loaders read from the same bundle; the door props are loaded last and are
                // optional.
                Type05AudioAssets.Load(ModAssets);
                Type05BloodAssets.Load(ModAssets);
                Type05VictimClips.Load(ModAssets);
                LoadDoorProps();

                float collisionTop;
                // A null result means a required part was missing and has already been logged.
                Type05AI prepared = PreparePrefab(Type05Prefab, out collisionTop);
                if (prepared == null)
                {
                    return;
                }
                // This must follow PreparePrefab, which fills ClipLengths from the Animator
                // controller.
                CatchTimelines = Type05CatchTimeline.Build(ClipLengths);

                float blockerTop;
                float bodyDiameter;
                // The body prefab reuses the controller and avatar of the robot animator that
                // PreparePrefab found.
                if (!PrepareBodyPrefab(DormantBodyPrefab,
                        prepared.creatureAnimator, out blockerTop,
                        out bodyDiameter))
                {
                    return;
                }
                // The taller of the two heights is used; for example a blocker top of 2.1 and a
                // collision top of 2.4 configure 2.4.
                Type05Bodies.Configure(Mathf.Max(blockerTop, collisionTop), bodyDiameter);
                // The EnemyType points at the prefab, and the prefab's AI script points back at
                // the EnemyType.
                Type05EnemyType = CreateEnemyType(Type05Prefab, prepared);
                prepared.enemyType = Type05EnemyType;

                // This must follow CreateEnemyType, because the enemy definition passes
                // Type05EnemyType.
                RegisterWithDawn();

                _harmony = new Harmony("zenririx.lethalcompany.type05");
                // Round-reset hooks are registered before RoundResetPatches is installed and
                // before the assembly-wide PatchAll.
                Type05RoundResets.Register();
                RoundResetPatches.Install(_harmony, message => Log.LogError(message));
                _harmony.PatchAll(typeof(Plugin).Assembly);

                // With spawning disabled, the prefabs are still registered and the spawn-weight
                // callback returns 0.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Type-05: registered network prefabs; spawning disabled by config.");
                }
                Log.LogInfo($"ZENRIRIX Type-05 v1.0.0 loaded. Registered as " +
                            $"'{DawnNamespace}:{DawnEnemyKey}'.");
                // Reached only when every step above succeeded; every early return and the catch
                // below skip it.
                _lifetime.MarkHostActivated();
            }
            catch (Exception e)
            {
                // Any exception leaves whatever state was already assigned in place and leaves the
                // host unactivated.
                Log.LogError($"[ZENRIRIX Type-05] Initialization failed: {e}");
            }
        }

        /// Door props are optional at runtime: missing ones are logged
        /// and simply not shown.
        private static void LoadDoorProps()
        {
            // A missing prop comes back as null; the three are checked together after all loads.
            PlasmaTorchPrefab = ModAssets.LoadAsset<GameObject>(PlasmaTorchPath);
            WeldSeamPrefab = ModAssets.LoadAsset<GameObject>(WeldSeamPath);
            WeldJointPrefab = ModAssets.LoadAsset<GameObject>(WeldJointPath);
            if (PlasmaTorchPrefab == null || WeldSeamPrefab == null || WeldJointPrefab == null)
            {
                Log.LogError($"[ZENRIRIX Type-05] {BundleFilename}: door props missing, " +
                             $"not shown: {PlasmaTorchPath}={PlasmaTorchPrefab != null}, " +
                             $"{WeldSeamPath}={WeldSeamPrefab != null}, " +
                             $"{WeldJointPath}={WeldJointPrefab != null}.");
            }
        }
        /// <summary>
        /// Hands the current frame number to the lifetime, which decides whether TearDown runs.
        /// </summary>
        void OnDestroy()
        {
            _lifetime?.OnPluginDestroyed(Time.frameCount);
        }

        /// <summary>
        /// A failing unpatch is downgraded to a warning that names the teardown reason.
        /// </summary>
        private void TearDown(TeardownReason reason)
        {
            try { _harmony?.UnpatchSelf(); }
            catch (Exception e) { Log.LogWarning($"Harmony UnpatchSelf failed ({reason}): {e.Message}"); }
        }

        private static void RegisterWithDawn()
        {
            // The lambdas read the config each time they are invoked, so the multiplier reads 0
            // whenever Enabled is false.
            SpawnWeights = new Type05SpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));
            // Both prefabs are always registered network objects, even
            // when spawning is disabled.
            DawnLib.RegisterNetworkPrefab(Type05Prefab);
            // The body is a separate network prefab because dormant bodies are spawned as their
            // own network objects.
            DawnLib.RegisterNetworkPrefab(DormantBodyPrefab);

            // Defined for interior spawning only, with the global weight taken from SpawnWeights
            // plus a bestiary node, a terminal keyword and tags.
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                Type05EnemyType,
                builder => builder
                    .DefineInside(location => location
                        .SetWeights(table => table.SetGlobalWeight(SpawnWeights)))
                    .CreateBestiaryNode("Type-05\n\nDanger level: high\n\nTall machines that stand perfectly still in the facility, like statues. Sooner or later one of them wakes. It walks slowly, but it never stops, and light and noise draw it in. It welds doors shut behind the workers it follows. Its chest plate can be shot off, but that only buys time.\n\n")
                    .CreateNameKeyword(TerminalKeyword)
                    .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Mechanical, Tags.Biped }));
        }

        /// Reads the shipped prefab, captures the clip lengths and the
        /// collision geometry, and tunes the enemy script and the agent.
        /// Fail-fast on anything shipped wrong. The measured collision top
        /// comes back through <paramref name="collisionTop"/>.
        private static Type05AI PreparePrefab(GameObject prefab, out float collisionTop)
        {
            // Assigned first so that every early null return still leaves a defined value.
            collisionTop = 0f;

            // Transform.Find looks only at direct children of the prefab root.
            var visualRoot = prefab.transform.Find("VisualRoot");
            var animator = visualRoot != null
                ? visualRoot.GetComponentInChildren<Animator>(true) : null;
            // Without an Animator or controller the clip array is empty, so FillClipLengths
            // reports the first state as missing.
            var clips = animator != null && animator.runtimeAnimatorController != null
                ? animator.runtimeAnimatorController.animationClips : Array.Empty<AnimationClip>();
            var head = visualRoot != null ? PrefabPrep.FindChildRecursive(visualRoot, "Head", false) : null;
            var eye = visualRoot != null ? PrefabPrep.FindChildRecursive(visualRoot, HeadBoneName, false) : null;
            var coreBone = visualRoot != null ? PrefabPrep.FindChildRecursive(visualRoot, CoreName, false) : null;
            var plate = visualRoot != null ? PrefabPrep.FindChildRecursive(visualRoot, PlateName, false) : null;
            var grabSocket = visualRoot != null ? PrefabPrep.FindChildRecursive(visualRoot, GrabSocketName, false) : null;
            var scan = prefab.transform.Find("ScanNode");
            var collisionTransform = prefab.transform.Find("Collision");
            var detect = collisionTransform != null
                ? collisionTransform.GetComponent<EnemyAICollisionDetect>() : null;
            var collisionBox = collisionTransform != null
                ? collisionTransform.GetComponent<BoxCollider>() : null;

            // This runs before the check chain, so ClipLengths is filled even when preparation
            // later fails.
            int missingClip = FillClipLengths(clips);
            // The chain reports only the first missing part in this fixed order; null means every
            // part was found.
            string missing = visualRoot == null ? "VisualRoot"
                : animator == null ? "Animator under VisualRoot"
                : missingClip >= 0
                    ? $"clip '{Type05ClipPlan.StateName((Type05Clip)missingClip)}' in the Animator controller"
                : head == null ? "Head bone under VisualRoot"
                : eye == null ? $"{HeadBoneName} under VisualRoot"
                : coreBone == null ? $"{CoreName} under VisualRoot"
                : grabSocket == null ? $"{GrabSocketName} under VisualRoot"
                : plate == null || plate.GetComponent<Renderer>() == null
                    ? $"{PlateName} with a Renderer under VisualRoot"
                : scan == null || scan.GetComponent<ScanNodeProperties>() == null
                    ? "ScanNode child with ScanNodeProperties"
                : detect == null ? "Collision child with EnemyAICollisionDetect"
                : collisionBox == null || !collisionBox.isTrigger
                    ? "trigger BoxCollider on Collision"
                : null;
            // Strides are measured only after every other check passes, because MeasureStrides
            // relies on the visual root, the Animator and every walk clip existing.
            if (missing == null)
            {
                missing = MeasureStrides(prefab.transform, visualRoot, clips);
            }
            if (missing != null)
            {
                Log.LogError($"[ZENRIRIX Type-05] {BundleFilename}: required part missing: {missing}.");
                return null;
            }
            // The stride log line is tagged with the visual root's world Y scale on the prefab.
            LogStrides(visualRoot.lossyScale.y);

            PrefabPrep.AssignNetworkHash(prefab, "zenririx.lethalcompany.type05.Type05", Log);
            ScanNodeRepair.SetMaxRange(prefab, 15);
            RadarDot.AddTo(prefab, Log);
            var ai = PrefabPrep.GetOrAddComponent<Type05AI>(prefab);
            ai.updatePositionThreshold = 0.3f;
            ai.creatureAnimator = animator;
            ai.eye = head;
            PrefabPrep.GetOrAddComponent<Type05VictimHold>(prefab);
            // The agent is fitted to the collision trigger's box.
            float consumeTop = 0.5f * collisionBox.size.y;
            // This takes the top face of the collision box in prefab-root space; with identity
            // transforms, a box center Y of 1.0 and a size Y of 2.0 give an agent height of 2.0.
            float collisionCenterY = prefab.transform.InverseTransformPoint(
                collisionBox.transform.TransformPoint(
                    collisionBox.center + consumeTop * Vector3.up)).y;
            // The box size is carried into root space and then made absolute, so a flipped axis
            // cannot turn it negative.
            Vector3 collisionSize = prefab.transform.InverseTransformVector(
                collisionBox.transform.TransformVector(collisionBox.size));
            // The agent radius is half the wider horizontal extent; a box of 0.8 by 1.2 gives a
            // radius of 0.6.
            float collisionWidth = Mathf.Max(Mathf.Abs(collisionSize.x), Mathf.Abs(collisionSize.z));
            NavMeshAgent agent = PrefabPrep.GetOrAddComponent<NavMeshAgent>(prefab);
            agent.radius = 0.5f * collisionWidth;
            agent.height = collisionCenterY;
            agent.baseOffset = 0f;
            // The agent starts with zero speed; autoBraking off and zero stopping distance mean it
            // does not slow down as it nears its destination.
            agent.speed = 0f;
            agent.acceleration = Type05BodyTuning.Metres(700f);
            agent.angularSpeed = 220f;
            agent.autoBraking = false;
            agent.stoppingDistance = 0f;
            ai.agent = agent;
            // World-scale radius; a radius of 0.6 at root scale (1.5, 1, 1.5) gives 0.9.
            RobotAgentRadius = agent.radius * HorizontalScale(prefab.transform.localScale);
            RobotAgentTypeId = agent.agentTypeID;
            // The SFX source sits on the root at half the collision height, and the voice source
            // sits on the Head bone.
            ai.creatureSFX = PrefabPrep.GetOrCreateAudioSource(prefab.transform,
                "CreatureSFX", new Vector3(0f, 0.5f * collisionCenterY, 0f));
            ai.creatureVoice = PrefabPrep.GetOrCreateAudioSource(head, "CreatureVoice", Vector3.zero);
            // Scaled by the root's Y scale so it can be compared with the body's blocker top in
            // Awake.
            collisionTop = collisionCenterY * prefab.transform.localScale.y;

            // Every collision detector, including detectors on inactive children, is pointed at
            // the same AI script.
            foreach (var childDetect in prefab.GetComponentsInChildren<EnemyAICollisionDetect>(true))
            {
                childDetect.mainScript = ai;
            }
            // The door watcher lives on the Collision object, next to its trigger box.
            PrefabPrep.GetOrAddComponent<Type05DoorWatch>(collisionTransform.gameObject);
            return ai;
        }

        /// Prepares the network-active dormant body prefab and its hit box.
        private static bool PrepareBodyPrefab(GameObject prefab, Animator robotAnimator,
                                              out float blockerTop, out float bodyDiameter)
        {
            // Defaults so that the false return still leaves both out values defined.
            blockerTop = 0f;
            bodyDiameter = 0f;
            Transform root = prefab.transform;
            NavMeshObstacle robotObstacle = prefab.GetComponent<NavMeshObstacle>();
            Transform blocker = root.Find("Blocker");
            CapsuleCollider blockerCapsule = blocker != null
                ? blocker.GetComponent<CapsuleCollider>() : null;
            Transform scan = root.Find("ScanNode");
            // The blocker must be a solid capsule along Y (direction 1), because the hit box and
            // the height math below assume a vertical capsule.
            string missing = prefab.GetComponent<NetworkObject>() == null ? "NetworkObject on the root"
                : robotObstacle == null ? "NavMeshObstacle on the root"
                : root.Find("VisualRoot") == null ? "VisualRoot"
                : blockerCapsule == null || blockerCapsule.isTrigger || blockerCapsule.direction != 1
                    ? "Blocker child with a solid Y-axis CapsuleCollider"
                : scan == null || scan.GetComponent<ScanNodeProperties>() == null
                    ? "ScanNode child with ScanNodeProperties"
                : null;
            if (missing != null)
            {
                Log.LogError($"[ZENRIRIX Type-05] {BundleFilename}: {BodyPrefabName} required part missing: {missing}.");
                return false;
            }
            // The body gets its own network hash, distinct from the robot's.
            PrefabPrep.AssignNetworkHash(prefab, "zenririx.lethalcompany.type05.Type05DormantBody", Log);
            ScanNodeRepair.SetMaxRange(prefab, 15);

            // The hit target: a trigger copy of the blocker capsule,
            // slightly wider.
            var body = PrefabPrep.GetOrAddComponent<Type05Body>(prefab);
            // The hit box is parented to the root and copies Blocker's local pose; Blocker was
            // found as a direct child of the root, so both share the same parent space.
            var hitChild = new GameObject("HitBox") { layer = prefab.layer };
            hitChild.transform.SetParent(root, false);
            hitChild.transform.localPosition = blocker.localPosition;
            hitChild.transform.localRotation = blocker.localRotation;
            hitChild.transform.localScale = blocker.localScale;
            // Same capsule as the blocker but as a trigger, so it can be hit without blocking
            // anything.
            var hitCapsule = hitChild.AddComponent<CapsuleCollider>();
            hitCapsule.isTrigger = true;
            hitCapsule.center = blockerCapsule.center;
            hitCapsule.direction = blockerCapsule.direction;
            hitCapsule.height = blockerCapsule.height;
            hitCapsule.radius = blockerCapsule.radius + HitBoxRadiusMargin;
            // Body and hit box reference each other so that a hit on the trigger reaches the body
            // component.
            body.HitBox = hitCapsule;
            hitChild.AddComponent<Type05BodyHit>().Body = body;

            AddBodyAnimator(root.Find("VisualRoot"), robotAnimator);

            // The capsule's top in root space times the root Y scale; with identity transforms, a
            // center Y of 1.0, a height of 2.0 and a root Y scale of 1.2 give 2.4.
            blockerTop = root.InverseTransformPoint(
                blocker.TransformPoint(blockerCapsule.center
                    + 0.5f * blockerCapsule.height * Vector3.up)).y * root.localScale.y;
            // The diameter comes from the NavMeshObstacle radius, while the blocker radius below
            // uses the capsule and Blocker's world scale.
            bodyDiameter = 2f * robotObstacle.radius * HorizontalScale(root.localScale);
            BodyBlockerRadius = blockerCapsule.radius * HorizontalScale(blocker.lossyScale);
            BodyObstacleRadius = 0.5f * bodyDiameter;
            // The same math as blockerTop, using the capsule's bottom instead of its top.
            BodyBlockerBottom = root.InverseTransformPoint(
                blocker.TransformPoint(blockerCapsule.center
                    - 0.5f * blockerCapsule.height * Vector3.up)).y * root.localScale.y;
            BodyBlockerTop = blockerTop;
            BodyBlockerLayer = blocker.gameObject.layer;
            return true;
        }

        /// Gives the body an Animator at the same path as the robot's,
        /// sharing its controller and avatar; no root motion, always
        /// animating, never writing defaults on disable, and disabled.
        private static void AddBodyAnimator(Transform visualRoot, Animator robotAnimator)
        {
            // Mirrors where the robot's Animator sits below its VisualRoot: an empty path means on
            // VisualRoot itself, and null means not under one.
            string path = PathUnder(robotAnimator.transform, BodyBlockerRootName);
            Transform target = path == null ? null
                : path.Length == 0 ? visualRoot : visualRoot.Find(path);
            // Without a matching transform the body gets no Animator; only an error line is
            // logged.
            if (target == null)
            {
                Log.LogError($"[ZENRIRIX Type-05] {BundleFilename}: {BodyPrefabName} has no " +
                             $"VisualRoot/{path} for the robot's animator; a retired body keeps its sleep pose.");
                return;
            }
            var animator = PrefabPrep.GetOrAddComponent<Animator>(target.gameObject);
            animator.runtimeAnimatorController = robotAnimator.runtimeAnimatorController;
            animator.avatar = robotAnimator.avatar;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // With writeDefaultValuesOnDisable off, disabling the Animator leaves the current pose
            // in place instead of resetting it.
            animator.writeDefaultValuesOnDisable = false;
            animator.enabled = false;
            Log.LogInfo($"[Type05] dormant body animator on VisualRoot/{path}");
        }

        /// <summary>
        /// This must match the VisualRoot name that Awake and PrepareBodyPrefab look up.
        /// </summary>
        private const string BodyBlockerRootName = "VisualRoot";

        /// The '/'-joined path below the named ancestor, or null when the
        /// transform is not under one.
        private static string PathUnder(Transform child, string rootName)
        {
            // Walks up from the child itself; a child 'Armature' under 'Rig' under 'VisualRoot'
            // gives 'Rig/Armature'.
            var result = string.Empty;
            for (Transform t = child; t != null; t = t.parent)
            {
                if (t.name == rootName)
                {
                    return result;
                }
                result = result.Length == 0 ? t.name : t.name + "/" + result;
            }
            // Reached when the walk passes the hierarchy top without meeting rootName.
            return null;
        }

        /// <summary>
        /// The first clip whose name matches the state name exactly (ordinal) wins, and null
        /// entries are skipped.
        /// </summary>
        private static AnimationClip FindClip(AnimationClip[] clips, Type05Clip clip)
        {
            string name = Type05ClipPlan.StateName(clip);
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null && string.Equals(clips[i].name, name, StringComparison.Ordinal))
                {
                    return clips[i];
                }
            }
            return null;
        }

        /// Fills every clip length; returns the first missing state index
        /// or -1 when all are present.
        private static int FillClipLengths(AnimationClip[] clips)
        {
            // A missing clip gets length 0 and the loop goes on, so every other length is still
            // filled; with states 3 and 7 missing, this returns 3.
            int firstMissing = -1;
            for (int i = 0; i < ClipCount; i++)
            {
                var clip = FindClip(clips, (Type05Clip)i);
                ClipLengths[i] = clip != null ? clip.length : 0f;
                if (clip == null && firstMissing < 0)
                {
                    firstMissing = i;
                }
            }
            return firstMissing;
        }

        /// Measures the feet's travel in every walk clip on a throwaway
        /// scene copy of the visual root. Returns null or the missing
        /// part's description.
        private static string MeasureStrides(Transform root, Transform visualRoot, AnimationClip[] clips)
        {
            // The probe carries the root's scale, so the foot positions are measured at the size
            // the enemy has in game.
            var probeFloor = new GameObject("Type05StrideProbe");
            probeFloor.transform.localScale = root.localScale;
            try
            {
                // Instantiated with worldPositionStays false, so the copy keeps its local pose
                // under the probe.
                var copy = UnityEngine.Object.Instantiate(visualRoot.gameObject,
                                                          probeFloor.transform, false);
                var animator = copy.GetComponentInChildren<Animator>(true);
                var ankle = PrefabPrep.FindChildRecursive(copy.transform, LeftHeelBone, false);
                var ball = PrefabPrep.FindChildRecursive(copy.transform, LeftToeBone, false);
                var ankleRight = PrefabPrep.FindChildRecursive(copy.transform, RightHeelBone, false);
                var ballRight = PrefabPrep.FindChildRecursive(copy.transform, RightToeBone, false);
                // Checked in order: left heel, left toe, right heel, right toe; the first one
                // missing is reported.
                string missingFoot = ankle == null ? LeftHeelBone
                    : ball == null ? LeftToeBone
                    : ankleRight == null ? RightHeelBone
                    : ballRight == null ? RightToeBone : null;
                if (missingFoot != null)
                {
                    return $"foot bone '{missingFoot}' under VisualRoot";
                }
                // Sample buffer reused across clips.
                var samples = new List<Type05FootSample>(StrideSamples + 1);
                for (int i = 0; i < ClipCount; i++)
                {
                    if (!Type05ClipPlan.IsWalk((Type05Clip)i))
                    {
                        continue;
                    }
                    // This is non-null here, because FillClipLengths found every clip before this
                    // method runs.
                    var clip = FindClip(clips, (Type05Clip)i);
                    int hash = Animator.StringToHash(Type05ClipPlan.StateName((Type05Clip)i));
                    samples.Clear();
                    for (int s = 0; s <= StrideSamples; s++)
                    {
                        // Jumps the state to time clip.length * s / 60 seconds; Update(0) then
                        // applies that pose without advancing time.
                        animator.PlayInFixedTime(hash, 0, clip.length * s / StrideSamples);
                        animator.Update(0f);
                        samples.Add(new Type05FootSample(
                            Foot(ankle, ball), Foot(ankleRight, ballRight)));
                    }
                    // The stride is computed from the 61 foot samples of this clip.
                    WalkStrides[i] = Type05WalkPhase.MeasureStride(samples);
                    if (WalkStrides[i] <= MinWalkStride)
                    {
                        // Invariant formatting keeps the decimal point fixed whatever the culture.
                        return FormattableString.Invariant(
                            $"walk clip '{clip.name}' with a stride over {MinWalkStride} m (measured {WalkStrides[i]:F3} m)");
                    }
                }
                return null;
            }
            finally
            {
                // Runs on every return and on exceptions, so the throwaway copy never stays in the
                // scene.
                UnityEngine.Object.DestroyImmediate(probeFloor);
            }
        }

        /// <summary>
        /// Heel (0, 0.1, 0) and toe (0.2, 0.05, 0.4) give the foot point (0.1, 0.05, 0.2).
        /// </summary>
        private static Type05Point Foot(Transform heel, Transform toe)
        {
            Vector3 a = heel.position;
            Vector3 b = toe.position;
            return new Type05Point(0.5f * (a.x + b.x), Mathf.Min(a.y, b.y), 0.5f * (a.z + b.z));
        }

        /// The walk-cycle measurements, one info line per plugin load.
        private static void LogStrides(float modelScale)
        {
            // The first walk entry follows the header after a space, and later entries are joined
            // with a comma.
            var text = new StringBuilder(FormattableString.Invariant(
                $"[Type05] walk strides at scale {modelScale:F2}:"));
            const string separator = " ";
            string joiner = separator;
            for (int i = 0; i < ClipCount; i++)
            {
                if (Type05ClipPlan.IsWalk((Type05Clip)i))
                {
                    text.Append(joiner).Append(FormattableString.Invariant(
                        $"{Type05ClipPlan.StateName((Type05Clip)i)} {WalkStrides[i]:F3} m"));
                    joiner = ", ";
                }
            }
            Log.LogInfo(text.ToString());
        }

        private static EnemyType CreateEnemyType(GameObject prefab, Type05AI ai)
        {
            var et = ScriptableObject.CreateInstance<EnemyType>();
            et.enemyName = EnemyName;
            et.enemyPrefab = prefab;
            // The power level is read from config once, when the enemy type is created.
            et.PowerLevel = ModConfig.PowerLevel.Value;
            et.DiversityPowerLevel = 1;
            // At most one of these enemies at a time, spawned singly.
            et.MaxCount = 1;
            et.spawnInGroupsOf = 1;
            et.timeToPlayAudio = -100000f;
            et.pushPlayerForce = 0f;
            // The enemy cannot die or be destroyed but can be stunned.
            et.canDie = false;
            et.canBeStunned = true;
            et.canBeDestroyed = false;
            et.stunTimeMultiplier = 1f;
            et.stunGameDifficultyMultiplier = 1f;
            et.destroyOnDeath = false;
            et.doorSpeedMultiplier = 5f;
            et.isOutsideEnemy = false;
            et.isDaytimeEnemy = false;
            et.normalizedTimeInDayToLeave = 1f;
            et.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // Spawn chance falls off linearly from 1 to 0.25 with the number already spawned.
            et.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
            et.useNumberSpawnedFalloff = true;
            et.EnemySize = EnemySize.Medium;
            et.disableAnimatorWhenFar = false; // Type05AI owns the Animator
            et.SizeLimit = NavSizeLimit.NoLimit;
            CreatureSfx.Apply(et, ai, null, null, null);
            return et;
        }

        /// The larger of the X and Z scale magnitudes, absolute so
        /// mirrored or negative scales cannot shrink it.
        internal static float HorizontalScale(Vector3 scale)
        {
            // Scale (-2, 1, 1.5) gives 2.
            return Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }
    }
}
