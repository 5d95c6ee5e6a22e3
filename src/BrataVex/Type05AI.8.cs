/*
 * Builds, drives and tears down the welding-torch effects of this enemy: a torch model on the
 * right palm bone, a beam, a camera-facing hotspot, a point light, a spark particle system and a
 * scorch mark with a molten bead. OnNetworkSpawnTorch creates every part hidden. ApplyTorch shows
 * or hides them as the state's phase enters or leaves Welding. UpdatePresentation runs turn yaw,
 * walk phase and pose each frame, then UpdateTorchVfx places the parts at a weld contact found on
 * a door leaf or by raycast and grows the burn bead. After welding ends, the bead's glow fades out
 * over 3.5 seconds, and OnNetworkDespawnTorch destroys the objects and materials and resets the
 * shared fields.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;
using W = UnityEngine.Rendering.HighDefinition;
using System.Runtime.CompilerServices;
using ObnoTec.Shared;
using BrataVex.World;

namespace BrataVex
{
    public sealed partial class Type05AI : EnemyAI
    {
        /// <summary>
        /// Returns before creating anything when the torch prefab is null or no "bone_arm_palm_r"
        /// child is found, leaving every torch field null. The torch methods below check each field
        /// for null and then do nothing.
        /// </summary>
        private void OnNetworkSpawnTorch() {
            var boneSource = Plugin.PlasmaTorchPrefab;
            Transform palm = boneSource != null ? PrefabPrep.FindChildRecursive(transform, "bone_arm_palm_r") : null;
            if (palm == null) return;

            Transform visualRoot = transform.Find("VisualRoot");
            // Without a "VisualRoot" child the enemy scale counts as one.
            Vector3 enemyScale = visualRoot != null ? visualRoot.lossyScale : Vector3.one;
            Vector3 palmScale = palm.lossyScale;
            Vector3 torchBaseScale = boneSource.transform.localScale;

            _torch = Instantiate(boneSource, palm, false);
            _torch.name = "Type05PlasmaTorch";
            var torchTransform = _torch.transform;
            torchTransform.localPosition = Vector3.zero;
            torchTransform.localRotation = Quaternion.identity;
            // Dividing by the palm's lossy scale cancels the bone hierarchy's scale, so the torch
            // ends with world scale = prefab scale × enemy scale. For example, prefab 1, enemy 2
            // and palm 0.5 give local 4, which is world 4 × 0.5 = 2.
            torchTransform.localScale = new Vector3(
                torchBaseScale.x * enemyScale.x / palmScale.x,
                torchBaseScale.y * enemyScale.y / palmScale.y,
                torchBaseScale.z * enemyScale.z / palmScale.z);

            // The tip marker is a child of the torch, so it follows the hand. UpdateTorchVfx reads
            // its world position as the beam origin.
            var tipMarker = new GameObject("Type05TorchTip");
            tipMarker.transform.SetParent(torchTransform, false);
            tipMarker.transform.localPosition = EstimateTorchTipLocal(_torch);
            _torchTip = tipMarker.transform;

            // Runs before _scanBeamPrefab and _scanFlarePrefab are read below. The one property
            // block _scanMpb is reused for every renderer in this file.
            LoadScanVfxPrefabs();
            _scanMpb ??= new MaterialPropertyBlock();

            if (_scanBeamPrefab != null) {
                // The flame is parented to the enemy root rather than the torch, so UpdateTorchVfx
                // sets its position, rotation and scale every welding frame.
                _torchFlame = Instantiate(_scanBeamPrefab, transform, false);
                _torchFlame.name = "Type05TorchFlame";
                _torchFlameRenderer = _torchFlame.GetComponent<Renderer>();
                if (_torchFlameRenderer != null) {
                    // Reading the renderer's current block first keeps its other overrides, and
                    // only the colour and alpha are changed before writing it back.
                    _torchFlameRenderer.GetPropertyBlock(_scanMpb);
                    _scanMpb.SetColor(ScanColorId, TorchFlameColor);
                    _scanMpb.SetFloat(ScanAlphaScaleId, 1f);
                    _torchFlameRenderer.SetPropertyBlock(_scanMpb);
                }
                // Starts hidden. ApplyTorch turns it on only during Welding.
                _torchFlame.SetActive(false);
            }

            if (_scanFlarePrefab != null) {
                _torchHotspot = Instantiate(_scanFlarePrefab, transform, false);
                _torchHotspot.name = "Type05TorchHotspot";
                _torchHotspotRenderer = _torchHotspot.GetComponent<Renderer>();
                if (_torchHotspotRenderer != null) {
                    _torchHotspotRenderer.GetPropertyBlock(_scanMpb);
                    _scanMpb.SetColor(ScanColorId, TorchHotspotColor);
                    _scanMpb.SetFloat(FlareIntensityId, 1.15f);
                    _scanMpb.SetFloat(FlareStreakId, 0.15f);
                    _torchHotspotRenderer.SetPropertyBlock(_scanMpb);
                }
                _torchHotspot.SetActive(false);
            }

            // The light sits on its own child of the enemy. The Light component and the HDRP light
            // data both get colour and intensity, and ApplyTorch toggles Light.enabled.
            var lightGo = new GameObject("Type05TorchArcLight");
            lightGo.transform.SetParent(transform, false);
            _torchLight = lightGo.AddComponent<Light>();
            _torchLight.type = LightType.Point;
            _torchLight.color = TorchArcColor;
            _torchLight.shadows = LightShadows.None;
            _torchLight.enabled = false;
            _torchLightData = lightGo.AddComponent<W.HDAdditionalLightData>();
            _torchLightData.SetColor(TorchArcColor, -1f);
            _torchLightData.SetRange(2.8f);
            _torchLightData.SetIntensity(30f, W.LightUnit.Lumen);
            _torchLightData.EnableShadows(false);
            _torchLightData.affectsVolumetric = false;
            _torchLightData.volumetricDimmer = 0f;

            // The spark system copies its material from _scanFlarePrefab, so it must be built
            // after LoadScanVfxPrefabs.
            CreateWeldSparkSystem();
            CreateWeldBurnVisual();
            // ApplyTorch takes _torch.activeSelf as "was welding", so the torch must start
            // inactive to match a non-welding state.
            _torch.SetActive(false);
        }

        /// <summary>
        /// Builds the sparks in code rather than from a prefab. Only the emitter's transform is
        /// moved later, by UpdateTorchVfx.
        /// </summary>
        private void CreateWeldSparkSystem() {
            var sparksGo = new GameObject("Type05WeldSparks");
            _torchSparksObj = sparksGo;
            sparksGo.transform.SetParent(transform, false);
            _torchSparks = sparksGo.AddComponent<ParticleSystem>();
            // Stops and clears straight away, because playOnAwake is only switched off further
            // down.
            _torchSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _torchSparks.main;
            main.playOnAwake = false;
            main.loop = true;
            // World simulation space leaves emitted sparks where they were born while the emitter
            // follows the moving contact point.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.22f, 0.52f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.6f, 3.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.045f, 0.085f);
            main.gravityModifier = 1.2f;
            main.maxParticles = 200;

            var emission = _torchSparks.emission;
            emission.enabled = true;
            emission.rateOverTime = 90f;

            var shape = _torchSparks.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 44f;
            shape.radius = 0.015f;

            var sol = _torchSparks.sizeOverLifetime;
            sol.enabled = true;
            // Particle size holds at full, drops to 55% at 70% of its life, and reaches zero at
            // death.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.7f, 0.55f), new Keyframe(1f, 0f)));

            var collision = _torchSparks.collision;
            collision.enabled = true;
            // Sparks collide with world colliders, bounce at a quarter of their speed, and lose
            // 35% of their lifetime on each hit.
            collision.type = ParticleSystemCollisionType.World;
            collision.mode = ParticleSystemCollisionMode.Collision3D;
            collision.quality = ParticleSystemCollisionQuality.Low;
            collision.dampen = PersonalityLookVolume;
            collision.bounce = 0.25f;
            collision.lifetimeLoss = 0.35f;

            // Unity adds the ParticleSystemRenderer together with the ParticleSystem. Stretch mode
            // draws each spark as a streak whose length follows its speed.
            var renderer = sparksGo.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 4f;
            renderer.velocityScale = 0.045f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // The material is a copy of the flare prefab's shared material, so the spark colour
            // does not change the prefab. Without a flare prefab the renderer keeps its default
            // material. The copy is destroyed in OnNetworkDespawnTorch.
            Renderer flareRenderer = _scanFlarePrefab != null ? _scanFlarePrefab.GetComponent<Renderer>() : null;
            if (flareRenderer != null && flareRenderer.sharedMaterial != null) {
                _torchSparkMaterial = new Material(flareRenderer.sharedMaterial) { name = "Type05WeldSparkMat" };
                _torchSparkMaterial.SetColor(ScanColorId, TorchSparkColor);
                _torchSparkMaterial.SetFloat(FlareIntensityId, 2.4f);
                _torchSparkMaterial.SetFloat(FlareStreakId, 0f);
                renderer.sharedMaterial = _torchSparkMaterial;
            }
        }

        private void CreateWeldBurnVisual() {
            // The burn root has no parent, so the mark stays on the door in world space while the
            // enemy moves. It stays inactive until UpdateWeldBurnActive shows it.
            _weldBurnRoot = new GameObject("Type05WeldBurn");
            _weldBurnRoot.SetActive(false);

            // Prefers the unlit HDRP shader and falls back to the lit one. If neither is found,
            // both quads keep the primitive's default material.
            var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit");

            var scorchGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            scorchGo.name = "Scorch";
            // Removes the primitive's collider so the mark blocks no physics, including the
            // fallback contact raycast in UpdateTorchVfx.
            var scorchCol = scorchGo.GetComponent<Collider>();
            if (scorchCol != null) Destroy(scorchCol);
            scorchGo.transform.SetParent(_weldBurnRoot.transform, false);
            scorchGo.transform.localPosition = Vector3.zero;
            var scorchRend = scorchGo.GetComponent<Renderer>();
            if (shader != null) {
                _weldScorchMaterial = new Material(shader) { name = "Type05WeldScorchMat" };
                Color scorch = new Color(0.03f, 0.02f, 0.02f, 1f);
                // Sets whichever of the two colour properties the chosen shader has.
                if (_weldScorchMaterial.HasProperty(UnlitColorPropId)) {
                    _weldScorchMaterial.SetColor(UnlitColorPropId, scorch);
                }
                if (_weldScorchMaterial.HasProperty(BaseColorPropId)) {
                    _weldScorchMaterial.SetColor(BaseColorPropId, scorch);
                }
                scorchRend.sharedMaterial = _weldScorchMaterial;
            }
            scorchRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _weldBurnScorch = scorchGo.transform;

            var glowGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            glowGo.name = "MoltenBead";
            var glowCol = glowGo.GetComponent<Collider>();
            if (glowCol != null) Destroy(glowCol);
            glowGo.transform.SetParent(_weldBurnRoot.transform, false);
            // The root faces into the surface (LookRotation of -normal), so local -z points out
            // along the normal. This places the bead 4 mm in front of the scorch.
            glowGo.transform.localPosition = new Vector3(0f, 0f, -0.004f);
            _weldBurnGlowRenderer = glowGo.GetComponent<Renderer>();
            if (shader != null) {
                _weldGlowMaterial = new Material(shader) { name = "Type05WeldGlowMat" };
                if (_weldGlowMaterial.HasProperty(UnlitColorPropId)) {
                    _weldGlowMaterial.SetColor(UnlitColorPropId, WeldBurnGlowColor);
                }
                if (_weldGlowMaterial.HasProperty(BaseColorPropId)) {
                    _weldGlowMaterial.SetColor(BaseColorPropId, WeldBurnGlowColor);
                }
                _weldBurnGlowRenderer.sharedMaterial = _weldGlowMaterial;
            }
            _weldBurnGlowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _weldBurnGlow = glowGo.transform;
        }

        /// <summary>
        /// Uses the first MeshFilter found, including inactive ones. Without a mesh it falls back
        /// to (0, 0, LampShadowNearPlane).
        /// </summary>
        private static Vector3 EstimateTorchTipLocal(GameObject torchObject) {
            var meshFilter = torchObject.GetComponentInChildren<MeshFilter>(true);
            if (meshFilter == null || meshFilter.sharedMesh == null) {
                return new Vector3(0f, 0f, LampShadowNearPlane);
            }

            Bounds bounds = meshFilter.sharedMesh.bounds;
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;

            // On each axis, moves from the mesh bounds centre toward the face on the same side as
            // the centre, by extents × LampVolumetricDimmer. A centre of exactly zero counts as
            // positive. For example, centre x -0.1 with extent 0.05 gives -0.1 - 0.05 ×
            // LampVolumetricDimmer.
            return new Vector3(
                center.x + (center.x >= 0f ? extents.x : -extents.x) * LampVolumetricDimmer,
                center.y + (center.y >= 0f ? extents.y : -extents.y) * LampVolumetricDimmer,
                center.z + (center.z >= 0f ? extents.z : -extents.z) * LampVolumetricDimmer);
        }

        private void ApplyTorch(in Type05State state) {
            bool welding = state.Phase == Type05Phase.Welding;
            // The torch's active flag stands for the previous phase, so it is read here before the
            // toggle below changes it.
            bool wasWelding = _torch != null && _torch.activeSelf;

            if (_torch != null && wasWelding != welding) {
                _torch.SetActive(welding);
            }
            if (_torchFlame != null && _torchFlame.activeSelf != welding) {
                _torchFlame.SetActive(welding);
            }
            if (_torchHotspot != null && _torchHotspot.activeSelf != welding) {
                _torchHotspot.SetActive(welding);
            }
            if (_torchLight != null && _torchLight.enabled != welding) {
                _torchLight.enabled = welding;
            }
            if (_torchSparks != null) {
                if (welding && !_torchSparks.isEmitting) {
                    _torchSparks.Play();
                } else if (!welding && _torchSparks.isEmitting) {
                    // StopEmitting lets sparks already in flight finish their lives instead of
                    // vanishing.
                    _torchSparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }

            // Entering Welding clears the old bead, so the new one anchors at the first contact of
            // this weld.
            if (welding && !wasWelding) {
                _weldBurnActive = false;
                _weldBurnFadeStart = 0;
                if (_weldBurnRoot != null) _weldBurnRoot.SetActive(false);
            } else if (!welding && wasWelding && _weldBurnActive) {
                _weldBurnFadeStart = Time.timeAsDouble;
            }
        }

        private void UpdateTorchVfx(in Type05State state) {
            // Outside Welding only the bead fade runs.
            if (state.Phase != Type05Phase.Welding) {
                UpdateWeldBurnCooldown();
                return;
            }

            // Needs the torch visible in the hierarchy, which ApplyTorch ensures during Welding.
            if (_torchTip == null || _torch == null || !_torch.activeInHierarchy) {
                return;
            }

            Vector3 tip = _torchTip.position;
            Vector3 forward = transform.forward;
            // Uses a flattened facing direction. If the enemy faces straight up or down, world
            // forward is used instead.
            forward.y = 0f;
            if (forward.sqrMagnitude < MinLookAxis) {
                forward = Vector3.forward;
            } else {
                forward.Normalize();
            }

            // Fraction of the door operation elapsed on the server clock. For example, start 10,
            // duration 4 and now 11 give 0.25. Durations of 0.01 or less give 0.5.
            float progress = state.DoorOpDuration > 0.01f
                ? Mathf.Clamp01((float)((ServerNow - state.DoorOpStartTime) / state.DoorOpDuration))
                : 0.5f;

            Vector3 contactPos, contactNormal;
            // Without a door contact, the fallback point is 0.35 ahead of the tip with its normal
            // facing back. A ray from 0.12 behind the tip, up to 1.4 long and ignoring triggers,
            // moves it onto any surface it hits.
            if (!TryResolveDoorWeldContact(in state, tip, progress, out contactPos, out contactNormal)) {
                contactPos = tip + forward * 0.35f;
                contactNormal = -forward;
                var start = StartOfRound.Instance;
                int mask = start != null ? start.collidersAndRoomMaskAndDefault : ~0;
                if (Physics.Raycast(tip - forward * 0.12f, forward, out RaycastHit contact, 1.4f, mask, QueryTriggerInteraction.Ignore)) {
                    contactPos = contact.point;
                    contactNormal = contact.normal.sqrMagnitude > MinLookAxis ? contact.normal.normalized : -forward;
                }
            }

            float now = Time.time;
            // Two sines at different rates, centred on 0.5, make the flicker. The Mathf.Lerp and
            // Color.Lerp calls below clamp it to 0–1.
            float flicker = 0.5f + SettleSeconds * Mathf.Sin(now * 53f) + LampShadowNearPlane * Mathf.Sin(now * 127f + 1.1f);

            if (_torchFlame != null) {
                Vector3 toTarget = contactPos - tip;
                float distance = toTarget.magnitude;
                Vector3 aim = distance > 0.02f ? toTarget / distance : forward;
                // The beam reaches 3 cm past the contact, clamped to 0.12–1.1. A distance of 0.5
                // gives 0.53, and 2.0 gives 1.1. Within 2 cm the aim falls back to forward.
                float beamLength = Mathf.Clamp(distance + 0.03f, 0.12f, 1.1f);
                float beamWidth = Mathf.Lerp(0.03f, 0.044f, flicker);

                _torchFlame.transform.position = tip;
                _torchFlame.transform.rotation = Quaternion.LookRotation(aim, Vector3.up);
                // This scale is relative to the enemy root, because the flame is its child.
                _torchFlame.transform.localScale = new Vector3(beamWidth, beamWidth, beamLength);
            }

            if (_torchHotspot != null) {
                // Lifts the hotspot 1.8 cm off the surface along the normal so it draws in front
                // of it.
                _torchHotspot.transform.position = contactPos + contactNormal * 0.018f;

                // Uses the main camera, or else the local player's gameplay camera. Rotation is
                // skipped when the camera sits on the hotspot, because LookRotation needs a
                // non-zero direction.
                Camera viewCamera = Camera.main;
                Transform viewTransform = viewCamera != null ? viewCamera.transform : null;
                if (viewTransform == null) {
                    PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                    viewTransform = localPlayer != null && localPlayer.gameplayCamera != null
                        ? localPlayer.gameplayCamera.transform
                        : null;
                }

                if (viewTransform != null) {
                    Vector3 toCamera = viewTransform.position - _torchHotspot.transform.position;
                    if (toCamera.sqrMagnitude > 0.000001f) {
                        _torchHotspot.transform.rotation = Quaternion.LookRotation(toCamera, viewTransform.up);
                    }
                }

                float hotspotScale = Mathf.Lerp(0.085f, 0.125f, flicker);
                _torchHotspot.transform.localScale = Vector3.one * hotspotScale;
            }

            if (_torchLight != null && _torchLightData != null) {
                // The light floats 14 cm off the surface. Intensity moves between 26 and 56 lumen
                // and colour between arc and hot with the same flicker, and both components get
                // the colour.
                _torchLight.transform.position = contactPos + contactNormal * 0.14f;
                _torchLightData.SetIntensity(Mathf.Lerp(26f, 56f, flicker), W.LightUnit.Lumen);
                Color arc = Color.Lerp(TorchArcColor, TorchArcHotColor, flicker);
                _torchLight.color = arc;
                _torchLightData.SetColor(arc, -1f);
            }

            if (_torchSparksObj != null) {
                _torchSparksObj.transform.position = contactPos + contactNormal * 0.025f;
                // Aims the spark cone mostly out of the surface, tilted down by mixing 0.85 of the
                // normal with 0.15 of down before normalising.
                Vector3 sparkForce = (contactNormal * 0.85f + Vector3.down * 0.15f).normalized;
                _torchSparksObj.transform.rotation = Quaternion.LookRotation(sparkForce, Vector3.up);
            }

            UpdateWeldBurnActive(progress, contactPos, contactNormal, flicker);
        }

        private bool TryResolveDoorWeldContact(in Type05State state, Vector3 tipPos, float progress,
            out Vector3 contactPos, out Vector3 contactNormal) {
            contactPos = default;
            contactNormal = default;

            // A door id of zero means no door operation, and the caller then uses its raycast
            // fallback.
            if (state.DoorOpDoor == 0 || NetworkManager.Singleton == null || NetworkManager.Singleton.SpawnManager == null) {
                return false;
            }
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(state.DoorOpDoor, out NetworkObject no) || no == null) {
                return false;
            }

            // Searches inactive children too. A leaf box and a frame transform are required
            // because every point below is in frame-local space.
            var door = no.GetComponentInChildren<Type05WeldHold>(true);
            if (door == null || !door.HasLeafBox || door.Frame == null) {
                return false;
            }

            var leaf = door.LeafBox;
            int thicknessAxis = door.ThicknessAxis;
            // The along axis is the other horizontal axis: thickness on x (0) gives z (2), and
            // thickness on z gives x.
            int alongAxis = 2 - thicknessAxis;

            var localContact = leaf.center;
            if (!door.PairedLeaves) {
                float hingeExtent = door.Hinge[alongAxis];
                // True when the max edge is nearer the hinge. The contact then goes just inside
                // the min edge, which is the edge farther from the hinge, and the other way round.
                // For example, min 0, max 1 and hinge 0.95 give true and a contact at 0 + inset.
                // Paired leaves keep the box centre.
                bool hingeAtMin = Mathf.Abs(leaf.min[alongAxis] - hingeExtent) > Mathf.Abs(leaf.max[alongAxis] - hingeExtent);
                float inset = Mathf.Min(0.06f, leaf.extents[alongAxis] * LampShadowNearPlane);
                localContact[alongAxis] = hingeAtMin
                    ? leaf.min[alongAxis] + inset
                    : leaf.max[alongAxis] - inset;
            }

            // The leaf's thickness axis becomes a flattened world normal. A near-vertical result
            // has no usable horizontal direction, so the method gives up.
            var outward = Vector3.zero;
            outward[thicknessAxis] = 1f;
            Vector3 normalWorld = door.Frame.TransformDirection(outward);
            normalWorld.y = 0f;
            if (normalWorld.sqrMagnitude < MinLookAxis) {
                return false;
            }
            normalWorld.Normalize();

            Vector3 leafCenterWorld = door.Frame.TransformPoint(leaf.center);
            // Chooses the leaf face on the enemy's side (a dot of zero counts as the + side). The
            // contact goes onto that face, and the normal points toward the enemy.
            float side = Vector3.Dot(transform.position - leafCenterWorld, normalWorld) >= 0f ? 1f : -1f;
            localContact[thicknessAxis] = leaf.center[thicknessAxis] + side * leaf.extents[thicknessAxis];
            contactNormal = normalWorld * side;

            Vector3 silverBottom = door.Frame.TransformPoint(new Vector3(localContact.x, leaf.min.y, localContact.z));
            Vector3 silverTop = door.Frame.TransformPoint(new Vector3(localContact.x, leaf.max.y, localContact.z));
            const float sealContactHeight = 0.55f;
            float sealLower = silverBottom.y + sealContactHeight;
            // The seam starts 0.55 above the leaf bottom. The top is the lower of (leaf top -
            // PersonalityLookVolume) and (enemy height + 1.85), but at least 0.25 above the start.
            // With a leaf bottom and enemy at 0 and a tall enough leaf, the band runs from 0.55 to
            // 1.85.
            float sealUpper = Mathf.Max(sealLower + 0.25f, Mathf.Min(silverTop.y - PersonalityLookVolume, transform.position.y + 1.85f));

            // Seal runs top-down and other modes bottom-up. With the band above, Seal at progress
            // 0.25 gives along 0.75 and a bead height of 0.55 + 0.75 × 1.3 = 1.525.
            float along = state.DoorOpMode == Type05DoorMode.Seal ? 1f - progress : progress;
            float beadY = Mathf.Lerp(sealLower, sealUpper, along);

            var contactLocal = door.Frame.TransformPoint(localContact);
            // Keeps the frame-mapped x and z but replaces y with the bead height.
            contactPos = new Vector3(contactLocal.x, beadY, contactLocal.z);
            return true;
        }

        private void UpdateWeldBurnActive(float progress, Vector3 contactPos, Vector3 contactNormal, float flicker) {
            if (_weldBurnRoot == null) return;

            var horizNormal = new Vector3(contactNormal.x, 0f, contactNormal.z);
            // A contact normal with no horizontal part is skipped, since the mark must face
            // sideways.
            if (horizNormal.sqrMagnitude < MinLookAxis) return;
            horizNormal.Normalize();

            // The first contact fixes the anchor, normal and a ±0.06 band. Later contacts only
            // widen the band by ±0.04 around their height and never shrink it, so the mark stays
            // put while it grows.
            if (!_weldBurnActive) {
                _weldBurnActive = true;
                _weldBurnAnchor = contactPos;
                _weldBurnNormal = horizNormal;
                _weldBurnMinY = contactPos.y - 0.06f;
                _weldBurnMaxY = contactPos.y + 0.06f;
                _weldBurnRoot.SetActive(true);
            } else {
                _weldBurnMinY = Mathf.Min(_weldBurnMinY, contactPos.y - 0.04f);
                _weldBurnMaxY = Mathf.Max(_weldBurnMaxY, contactPos.y + 0.04f);
            }

            float progressBead = Mathf.Lerp(0.16f, 0.85f, progress);
            // The bead is at least 0.16–0.85 tall by progress. For example, a band of 1.0–1.3 at
            // progress 0.5 gives max(0.3, 0.505) = 0.505, centred at 1.15.
            float beadHeight = Mathf.Max(_weldBurnMaxY - _weldBurnMinY, progressBead);
            float centerY = 0.5f * (_weldBurnMinY + _weldBurnMaxY);
            // The root sits 1.6 cm out from the surface and faces into it.
            _weldBurnRoot.transform.position = new Vector3(_weldBurnAnchor.x, centerY, _weldBurnAnchor.z) + _weldBurnNormal * 0.016f;
            _weldBurnRoot.transform.rotation = Quaternion.LookRotation(-_weldBurnNormal, Vector3.up);

            if (_weldBurnScorch != null) {
                // The scorch is 8.5 cm wide and 5 cm taller than the 2.6 cm wide glow strip.
                _weldBurnScorch.localScale = new Vector3(0.085f, beadHeight + 0.05f, 1f);
            }
            if (_weldBurnGlow != null) {
                _weldBurnGlow.localScale = new Vector3(0.026f, beadHeight, 1f);
            }
            if (_weldBurnGlowRenderer != null) {
                _scanMpb ??= new MaterialPropertyBlock();
                _weldBurnGlowRenderer.GetPropertyBlock(_scanMpb);
                // Glow brightness follows the flicker from 0.85 to 1.25 times the base colour,
                // with alpha held at 1. Both colour properties go into the block because the
                // material may use either.
                Color glow = WeldBurnGlowColor * Mathf.Lerp(0.85f, 1.25f, flicker);
                glow.a = 1f;
                _scanMpb.SetColor(UnlitColorPropId, glow);
                _scanMpb.SetColor(BaseColorPropId, glow);
                _weldBurnGlowRenderer.SetPropertyBlock(_scanMpb);
            }
        }

        private void UpdateWeldBurnCooldown() {
            // Runs only for a bead that is still showing after ApplyTorch stamped a fade start.
            if (!_weldBurnActive || _weldBurnRoot == null || _weldBurnFadeStart <= 0) return;

            double elapsed = Time.timeAsDouble - _weldBurnFadeStart;
            // After 3.5 seconds the bead is hidden and its state cleared, so the next weld starts
            // a fresh mark.
            if (elapsed >= 3.5) {
                _weldBurnActive = false;
                _weldBurnFadeStart = 0;
                _weldBurnRoot.SetActive(false);
                return;
            }

            // The glow dims with the square of the remaining fraction. At 1.75 s the fade is 0.5
            // and the glow 0.25. The scorch quad is not dimmed.
            float fade = 1f - Mathf.Clamp01((float)(elapsed / 3.5));
            if (_weldBurnGlowRenderer != null) {
                _scanMpb ??= new MaterialPropertyBlock();
                _weldBurnGlowRenderer.GetPropertyBlock(_scanMpb);
                Color glow = WeldBurnGlowColor * (fade * fade);
                glow.a = 1f;
                _scanMpb.SetColor(UnlitColorPropId, glow);
                _scanMpb.SetColor(BaseColorPropId, glow);
                _weldBurnGlowRenderer.SetPropertyBlock(_scanMpb);
            }
        }

        /// <summary>
        /// The tip marker goes with the torch as its child, so it is only nulled below. The three
        /// materials made with new Material are destroyed on their own, because destroying the
        /// objects does not free them.
        /// </summary>
        private void OnNetworkDespawnTorch() {
            if (_torch != null)
                Destroy(_torch);
            if (_torchFlame != null)
                Destroy(_torchFlame);
            if (_torchHotspot != null)
                Destroy(_torchHotspot);
            if (_torchLight != null)
                Destroy(_torchLight.gameObject);
            if (_torchSparksObj != null)
                Destroy(_torchSparksObj);
            if (_weldBurnRoot != null)
                Destroy(_weldBurnRoot);
            if (_torchSparkMaterial != null)
                Destroy(_torchSparkMaterial);
            if (_weldScorchMaterial != null)
                Destroy(_weldScorchMaterial);
            if (_weldGlowMaterial != null)
                Destroy(_weldGlowMaterial);
            _torch = null;
            _torchTip = null;
            _torchFlame = null;
            _torchFlameRenderer = null;
            _torchHotspot = null;
            _torchHotspotRenderer = null;
            _torchLight = null;
            _torchLightData = null;
            _torchSparksObj = null;
            _torchSparks = null;
            _torchSparkMaterial = null;
            _weldBurnRoot = null;
            _weldBurnScorch = null;
            _weldBurnGlow = null;
            _weldBurnGlowRenderer = null;
            _weldScorchMaterial = null;
            _weldGlowMaterial = null;
            // Clearing the burn state means a later spawn starts with no bead or fade pending.
            _weldBurnActive = false;
            _weldBurnFadeStart = 0;
        }

        private void UpdatePresentation() {
            // Takes one snapshot of State and one server time for the whole frame.
            var state = State;
            double now = ServerNow;

            // Turning sets the yaw before it is measured below, so the turn counts toward this
            // frame's turned angle.
            if (state.Phase == Type05Phase.Turning) {
                HoldTurnYaw(in state, now);
            }

            Vector3 position = transform.position;
            float yaw = transform.eulerAngles.y;
            // Planar movement and yaw change since the last frame. They are stored here for the
            // next frame.
            float moved = Planar(position - _lastPosition);
            float turned = Mathf.DeltaAngle(_lastYaw, yaw);
            _lastPosition = position;
            _lastYaw = yaw;

            // When a shown leg clip ends, whether the phase leaves Walking or the clip or its
            // start time changes, the current walk phase is kept as an exit record. The -1 marks
            // that no clip is shown, so the next walking frame predicts the phase afresh.
            if (_shownLegClip != -1 &&
                (state.Phase != Type05Phase.Walking || state.Clip != _shownLegClip || state.ClipStartTime != _shownLegStart)) {
                _walkExit = new Type05WalkExit(state.ClipStartTime, _shownLegClip, _walkPhase);
                _shownLegClip = -1;
            }

            if (state.Phase == Type05Phase.Walking) {
                AdvanceWalkPhase(in state, now, moved, turned);
            }

            PoseAnimator(in state, now);

            // Runs last, after pose, every frame and in every phase, so the weld fade also
            // advances when not welding.
            UpdateTorchVfx(in state);
        }

        private void HoldTurnYaw(in Type05State state, double now) {
            // A clip start later than now counts as zero elapsed time.
            float elapsed = (float)Math.Max(0d, now - state.ClipStartTime);
            float yaw = Type05TurnPlan.YawAt(state.TurnYaw, state.TurnStep, elapsed, Plugin.ClipLengths[state.Clip]);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // The target yaw is always written. The previous yaw is written only on the owner
            // while _yawSendForced is false.
            VanillaEnemyYaw.Target(this) = yaw;
            if (IsOwner && !_yawSendForced) {
                VanillaEnemyYaw.Previous(this) = yaw;
            }
        }

        private void AdvanceWalkPhase(in Type05State state, double now, float moved, float turned) {
            // Chase-start clips play once, and all other walking clips loop.
            bool looping = !Type05ClipPlan.IsChaseStart((Type05Clip)state.Clip);
            if (state.Clip != _shownLegClip || state.ClipStartTime != _shownLegStart) {
                _shownLegClip = state.Clip;
                _shownLegStart = state.ClipStartTime;
                // A new clip or start time predicts the phase from the state's anchor phase,
                // anchor time and rate at the current server time, then restarts walk audio at
                // that phase.
                _walkPhase = Type05WalkPhase.Predict(state.WalkPhase, state.WalkAnchorTime, state.WalkRate, now, looping);
                BeginWalkAudio(in state, _walkPhase);
            } else {
                // Otherwise the phase advances by a step worked out from distance moved, the
                // clip's stride, the turn angle, frame time and clip length. Audio gets the raw
                // step when looping, or the phase change actually applied when not.
                float step = Type05WalkPhase.Step(moved, Plugin.WalkStrides[state.Clip], turned, Time.deltaTime, Plugin.ClipLengths[state.Clip]);
                float next = Type05WalkPhase.Advance(_walkPhase, step, looping);
                AdvanceWalkAudio(looping ? step : next - _walkPhase);
                _walkPhase = next;
            }
            _walkPhaseTime = now;
        }
    }
}
