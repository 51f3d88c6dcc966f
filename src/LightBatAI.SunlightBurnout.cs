/*
 * Drives the owner's per-frame flight and the sunlight-burnout death of the light bat, and builds
 * and resets the dissolve meshes, edge renderers and burn audio used while it burns. On the owner,
 * UpdateTrueFlightPosition moves the transform by hand every frame while the NavMeshAgent only
 * plans the path. UpdateFlightPropulsion sets the agent speed, and the energized flag raises both
 * speed and animation rate. When IsExposedToOutside reports exposure, BeginSunlightBurnout leaves
 * flocks, raids and drains, releases every attachment and kills the bat. Shared state comes in
 * pairs: owner-written network variables (syncedBurn*, syncedEnergized) and local cached
 * references that cover the gaps before a network reference resolves.
 * InitializeSunlightBurnoutRenderers must fill burnMeshes before the reset and repair methods have
 * anything to restore.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using BepInEx.Logging;
using System;
using System.Linq;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace LightBat {
    public sealed partial class LightBatAI : EnemyAI {

        /// <summary>
        /// Owner-only. The agent still plans the path, but this method writes the transform itself,
        /// trying these cases in order: a burn lock, a flashlight attachment, an apparatus
        /// attachment, a perched or draining facility target, and finally free flight toward the
        /// agent's next position.
        /// </summary>
        private void UpdateTrueFlightPosition() {
            if (!IsOwner || isEnemyDead || agent == null || visualRoot == null) {
                return;
            }
            // With updatePosition off, the agent keeps simulating on the NavMesh while the body
            // flies above it; if the agent moved the transform, the bat would snap down to floor
            // height.
            agent.updatePosition = false;
            State state = (State)currentBehaviourStateIndex;
            // The burn lock is tested before any state so that a burning bat stays fixed to its
            // flashlight whatever behaviour state it was in.
            if (syncedBurningOut.Value && TryGetSyncedBurnFlashlight(out FlashlightItem burnFlashlight)) {
                LockToBurnFlashlight(burnFlashlight);
                return;
            }
            if (state == State.AttachedToFlashlight) {
                if (TryGetRaidAttachmentFlashlight(out FlashlightItem attachmentFlashlight)) {
                    LockToRaidFlashlight(attachmentFlashlight);
                } else {
                    // The flashlight can no longer be found, so the attachment is dropped first
                    // and the bat goes back to searching with the raid cooldown.
                    ReleaseOrphanedRaidAttachment();
                    ReturnToSearch(RaidReturnCooldown);
                }
                return;
            }
            if (state == State.PerchedOnHeldApparatus || state == State.CarryingApparatus || state == State.DrainingApparatus) {
                MaintainSynchronizedApparatusAttachment();
                return;
            }
            // Perching or draining pins the bat only while the target is still valid; otherwise
            // control falls through to normal flight.
            bool attachedToFacilityTarget = (state == State.Perching || state == State.Draining) && targetKind != TargetKind.None && TargetIsValid();
            if (attachedToFacilityTarget) {
                if (targetKind == TargetKind.ItemLamp && targetLamp != null) {
                    LockToItemLamp(targetLamp);
                } else {
                    transform.position = GetTargetPosition();
                }
                return;
            }
            // While stunned, or with the agent disabled or off the NavMesh, the transform stays
            // where it is this frame.
            if (stunNormalizedTimer > 0f || !agent.enabled || !agent.isOnNavMesh) {
                return;
            }
            // The free-flight goal is the agent's simulated next position raised by the cruise
            // height, after that height has been clamped against obstacles.
            Vector3 flightPosition = agent.nextPosition;
            float cruiseHeight = ClampFlightHeightForObstacles(GetCruiseHeight());
            flightPosition.y += cruiseHeight;
            bool flyingToTarget = state == State.FlyingToLight || state == State.FlyingToRaidFlashlight
                || state == State.FlyingToHeldApparatus || state == State.FlyingToDroppedApparatus;
            // During the final climb the bat leaves the NavMesh offset and heads straight for the
            // target. If targetKind is set, GetTargetPosition is used and
            // TryGetCurrentApparatusFlightTarget is not called; if neither gives a target, the
            // goal keeps the agent-based position.
            if (flyingToTarget && syncedFinalClimb.Value) {
                Vector3 finalEntryTarget = transform.position;
                bool entryTargetAvailable = targetKind != TargetKind.None || TryGetCurrentApparatusFlightTarget(out finalEntryTarget);
                if (targetKind != TargetKind.None) {
                    finalEntryTarget = GetTargetPosition();
                }
                if (entryTargetAvailable && FinalFlightPathIsClear(finalEntryTarget)) {
                    flightPosition = finalEntryTarget;
                }
            }
            // The orbit height bobs around head height (player y + 1.65) by ±0.4 on a sine at 2.1
            // rad/s, with a 0.83 rad phase step per slot so neighbours bob out of step. The result
            // is clamped between MinimumFlightHeight and the larger of cruise height and 2.4 above
            // the agent. Example: agent and player at y=0 gives a head value between 1.25 and
            // 2.05.
            if (state == State.OrbitingFlashlightPlayer && activeFlashlightRaid != null && RaidTargetIsStillHeld(activeFlashlightRaid)) {
                // A slot of -1 (no slot) is treated as slot 0.
                int orbitSlot = Mathf.Max(0, flashlightRaidOrbitSlot);
                float playerHead = activeFlashlightRaid.Player.transform.position.y + 1.65f
                    + Mathf.Sin(Time.time * 2.1f + orbitSlot * 0.83f) * 0.4f;
                float agentY = agent.nextPosition.y;
                flightPosition.y = Mathf.Clamp(playerHead, agentY + MinimumFlightHeight,
                    agentY + ClampFlightHeightForObstacles(Mathf.Max(GetCruiseHeight(), 2.4f)));
            }
            // Horizontal and vertical motion use separate limits so a climb never slows forward
            // travel. Horizontal speed is agent.speed × 1.2, never below 0.25 u/s: at speed 3.4
            // that is 4.08 u/s, about 0.068 u per frame at 60 fps.
            float horizontalStep = Mathf.Max(0.25f, agent.speed * 1.2f);
            Vector3 currentHorizontal = transform.position;
            currentHorizontal.y = 0f;
            Vector3 targetHorizontal = flightPosition;
            targetHorizontal.y = 0f;
            Vector3 nextHorizontal = Vector3.MoveTowards(currentHorizontal, targetHorizontal, horizontalStep * Time.deltaTime);
            float energizedMultiplier = syncedEnergized.Value ? EnergizedSpeedMultiplier : 1f;
            // Vertical speed is 3.5 u/s, scaled by the energized multiplier when that flag is set.
            float nextVertical = Mathf.MoveTowards(
                transform.position.y, flightPosition.y,
                3.5f * energizedMultiplier * Time.deltaTime);
            transform.position = new Vector3(nextHorizontal.x, nextVertical, nextHorizontal.z);
        }

        /// <summary>
        /// Owner-only. Sets agent.speed only in the seven moving states; in any other state the
        /// agent keeps whatever speed it last had. Base speed is 2.2 while searching, 3.4 while
        /// flying, and 3.4 × FleeSpeedMultiplier while fleeing.
        /// </summary>
        private void UpdateFlightPropulsion() {
            if (!IsOwner || agent == null || stunNormalizedTimer > 0f) {
                return;
            }
            State state = (State)currentBehaviourStateIndex;
            if (state != State.SearchingForLight && state != State.FlyingToLight && state != State.Fleeing
                && state != State.FlyingToRaidFlashlight && state != State.OrbitingFlashlightPlayer
                && state != State.FlyingToHeldApparatus && state != State.FlyingToDroppedApparatus) {
                return;
            }
            float cruiseSpeed = state == State.SearchingForLight ? 2.2f : state == State.Fleeing ? 3.4f * FleeSpeedMultiplier : 3.4f;
            float pulseStrength = 0.28f;
            // Speed swings with the wing pulse. Elasticity runs from 0.72 to 1.112. Flying to a light at 3.4 that gives about 2.45 at the
            // trough and 3.78 at the peak.
            float elasticity = Mathf.Lerp(1f - pulseStrength, 1f + pulseStrength * 0.4f, GetWingLiftPulse());
            float energizedMultiplier = syncedEnergized.Value ? EnergizedSpeedMultiplier : 1f;
            // The 0.1 floor keeps the agent moving even if the multipliers become very small.
            agent.speed = Mathf.Max(0.1f, cruiseSpeed * elasticity * energizedMultiplier);
        }
        /// <summary>
        /// Owner-only. Each call restarts the deadline from now instead of adding time, so repeated
        /// triggers never stack past one EnergizedDuration.
        /// </summary>
        private void ActivateEnergizedState() {
            if (!IsOwner || isEnemyDead) {
                return;
            }
            energizedUntilTime = Time.time + EnergizedDuration;
            syncedEnergized.Value = true;
        }

        /// <summary>
        /// Only the owner clears the flag when it expires, but every client sets its animator speed
        /// from the synced value, so remote copies flap in step with the owner's flag.
        /// </summary>
        private void UpdateEnergizedState() {
            if (IsOwner && syncedEnergized.Value && Time.time >= energizedUntilTime) {
                syncedEnergized.Value = false;
            }
            if (creatureAnimator != null) {
                creatureAnimator.speed = syncedEnergized.Value ? EnergizedAnimationSpeed : 1f;
            }
        }
        
        /// <summary>
        /// Owner check run every frame. Burnout begins on the first frame the bat counts as
        /// exposed; there is no grace period.
        /// </summary>
        private void UpdateSunlightBurnout() {
            if (!IsOwner || isEnemyDead || !IsExposedToOutside()) {
                return;
            }
            BeginSunlightBurnout();
        }

        /// <summary>
        /// The first matching case decides. An apparatus the bat is flocking with counts as exposed
        /// once it has left the facility. A flashlight the bat is attached to counts as exposed if
        /// nobody holds it or its holder is outside. A raid volunteer is exposed if the raid's
        /// player or flashlight is gone or the player is outside. A held lamp target follows its
        /// holder. Otherwise the bat's own isOutside flag decides.
        /// </summary>
        private bool IsExposedToOutside() {
            if (activeApparatusFlock != null && activeApparatusFlock.Apparatus != null) {
                return ApparatusHasLeftFacility(activeApparatusFlock.Apparatus);
            }
            State state = (State)currentBehaviourStateIndex;
            if (state == State.AttachedToFlashlight && TryGetRaidAttachmentFlashlight(out FlashlightItem attachedFlashlight)) {
                return attachedFlashlight.playerHeldBy == null || !attachedFlashlight.playerHeldBy.isInsideFactory;
            }
            if (activeFlashlightRaid != null && isFlashlightRaidVolunteer) {
                FlashlightRaid raid = activeFlashlightRaid;
                return raid.Player == null || !raid.Player.isInsideFactory || raid.Flashlight == null;
            }
            if (targetKind == TargetKind.ItemLamp && targetLamp != null
                && targetLamp.isHeld && targetLamp.playerHeldBy != null) {
                return !targetLamp.playerHeldBy.isInsideFactory;
            }
            return isOutside;
        }

        /// <summary>
        /// Owner-only teardown. It runs in this order: flock, energized flag, raid, drain, search,
        /// target, movement, attachment release, then the kill. The flashlight is cached first
        /// because ReleaseSunlightBurnAttachment reads cachedBurnFlashlight to unlock that
        /// flashlight before clearing it.
        /// </summary>
        private void BeginSunlightBurnout() {
            if (!IsOwner || isEnemyDead) {
                return;
            }
            LeaveApparatusFlockOnRemoval(true);
            syncedEnergized.Value = false;
            if (activeFlashlightRaid != null && isFlashlightRaidVolunteer) {
                FlashlightRaid raid = activeFlashlightRaid;
                // The member list is copied before the raid ends, so the loop below still reaches
                // every bat that was in it.
                LightBatAI[] raidMembers = raid.Members.ToArray();
                cachedBurnFlashlight = raid.Flashlight;
                EndFlashlightRaid(raid, false);
                foreach (LightBatAI member in raidMembers) {
                    if (member != null && member != this && !member.isEnemyDead) {
                        // Each surviving member may start a new raid within one second. Mathf.Min
                        // only brings the time earlier and never delays a member that could
                        // already raid sooner.
                        member.nextFlashlightRaidAllowedTime = Mathf.Min(
                            member.nextFlashlightRaidAllowedTime, Time.time + 1f);
                    }
                }
            } else if (currentBehaviourStateIndex == (int)State.AttachedToFlashlight
                       && TryGetRaidAttachmentFlashlight(out FlashlightItem attachedFlashlight)) {
                cachedBurnFlashlight = attachedFlashlight;
            }
            if (currentBehaviourStateIndex == (int)State.Draining) {
                // A drain in progress is cancelled on the server so the light stops being drained
                // once the bat dies.
                CancelActiveDrainServerRpc();
            }
            if (currentSearch.inProgress) {
                StopSearch(currentSearch);
            }
            ClearTarget();
            StopMoving();
            ReleaseSunlightBurnAttachment();
            KillEnemyOnOwnerClient();
        }

        /// <summary>
        /// The synced reference is written only when this bat and the flashlight are both spawned
        /// network objects; otherwise the previous synced value stays as it was.
        /// </summary>
        private void SyncBurnFlashlightReference(FlashlightItem flashlight) {
            if (IsSpawned
                && flashlight.TryGetComponent(out NetworkObject networkObject)
                && networkObject.IsSpawned) {
                syncedBurnFlashlight.Value = networkObject;
            }
        }

        /// <summary>
        /// The local cache is always set, so TryGetSyncedBurnApparatus has a fallback even before
        /// spawning. The slot is clamped to zero or more because -1 is the reset value that means
        /// no slot.
        /// </summary>
        private void SyncBurnApparatusReference(LungProp apparatus, int slot) {
            cachedBurnApparatus = apparatus;
            if (IsSpawned
                && apparatus.TryGetComponent(out NetworkObject networkObject)
                && networkObject.IsSpawned) {
                syncedBurnApparatus.Value = networkObject;
                syncedBurnApparatusSlot.Value = Mathf.Max(0, slot);
            }
        }

        /// <summary>
        /// Prefers the network reference and refreshes the cache from it, so later calls still work
        /// if the reference stops resolving. If it doesn't resolve, the cached apparatus is used.
        /// The slot is set even when the method returns false, with -1 read as 0.
        /// </summary>
        private bool TryGetSyncedBurnApparatus(out LungProp apparatus, out int slot) {
            slot = Mathf.Max(0, syncedBurnApparatusSlot.Value);
            if (syncedBurnApparatus.Value.TryGet(out NetworkObject networkObject)
                && networkObject.TryGetComponent(out apparatus)) {
                cachedBurnApparatus = apparatus;
                return true;
            }
            if (cachedBurnApparatus != null) {
                apparatus = cachedBurnApparatus;
                return true;
            }
            apparatus = null;
            return false;
        }

        /// <summary>
        /// Same spawn checks as the flashlight version; no local lamp cache is written here.
        /// </summary>
        private void SyncBurnLampReference(GrabbableObject lamp) {
            if (IsSpawned
                && lamp.TryGetComponent(out NetworkObject networkObject)
                && networkObject.IsSpawned) {
                syncedBurnLamp.Value = networkObject;
            }
        }

        /// <summary>
        /// Plays at most once per burn, guarded by burningAudioStarted, and only while the synced
        /// burning flag is set.
        /// </summary>
        private void StartSunlightBurnAudio() {
            if (burningAudioStarted || burningSound == null || isEnemyDead || !syncedBurningOut.Value) {
                return;
            }
            EnsureSunlightBurnAudioSource();
            if (burningAudioSource == null) {
                return;
            }
            burningAudioStarted = true;
            burningAudioSource.Stop();
            burningAudioSource.clip = burningSound;
            burningAudioSource.pitch = 1f;
            burningAudioSource.volume = SunlightBurnSoundVolume;
            // The clip starts at the point that matches the current dissolve progress, so a client
            // that starts late hears the matching part. Progress 0.5 on a 4 s clip starts at 2 s.
            // The clamp keeps the start at least 0.02 s before the end.
            burningAudioSource.time = Mathf.Clamp(
                displayedDissolveProgress * burningSound.length,
                0f, Mathf.Max(0f, burningSound.length - 0.02f));
            burningAudioSource.Play();
        }

        /// <summary>
        /// Adds a separate AudioSource the first time it is needed, so the burn sound does not
        /// interrupt the voice or effects sources. Spatial and mixer settings are copied from
        /// creatureVoice, else creatureSFX, else a plain 3D source with linear rolloff from 1 to 28
        /// is used.
        /// </summary>
        private void EnsureSunlightBurnAudioSource() {
            if (burningAudioSource != null) {
                return;
            }
            burningAudioSource = gameObject.AddComponent<AudioSource>();
            AudioSource template = creatureVoice != null ? creatureVoice : creatureSFX;
            if (template != null) {
                burningAudioSource.outputAudioMixerGroup = template.outputAudioMixerGroup;
                burningAudioSource.spatialBlend = template.spatialBlend;
                burningAudioSource.rolloffMode = template.rolloffMode;
                burningAudioSource.minDistance = template.minDistance;
                burningAudioSource.maxDistance = template.maxDistance;
                burningAudioSource.dopplerLevel = template.dopplerLevel;
                burningAudioSource.spread = template.spread;
                burningAudioSource.priority = template.priority;
            } else {
                burningAudioSource.spatialBlend = 1f;
                burningAudioSource.rolloffMode = AudioRolloffMode.Linear;
                burningAudioSource.minDistance = 1f;
                burningAudioSource.maxDistance = 28f;
            }
            burningAudioSource.playOnAwake = false;
            // With looping off the burn clip plays through once.
            burningAudioSource.loop = false;
        }

        private void StopSunlightBurnAudio() {
            // Clearing the flag lets a later StartSunlightBurnAudio play the clip again.
            burningAudioStarted = false;
            if (burningAudioSource != null) {
                burningAudioSource.Stop();
                burningAudioSource.clip = null;
            }
        }

        /// <summary>
        /// With replicate false this is a purely local cleanup: it ignores the synced flashlight,
        /// writes no network variables or RPCs, and sets the animation state only on this client.
        /// </summary>
        private void ReleaseSunlightBurnAttachment(bool replicate = true) {
            StopSunlightBurnAudio();
            FlashlightItem knownFlashlight = cachedBurnFlashlight;
            if (knownFlashlight == null && replicate && TryGetSyncedBurnFlashlight(out FlashlightItem syncedFlashlight)) {
                knownFlashlight = syncedFlashlight;
            }
            if (knownFlashlight != null) {
                // The flashlight is unlocked locally first, so this client does not wait on the
                // network to free it.
                ApplyRaidFlashlightLock(knownFlashlight, false);
                if (replicate && IsOwner && IsSpawned) {
                    SetRaidFlashlightLocked(knownFlashlight, false);
                }
                if (cachedRaidFlashlight == knownFlashlight) {
                    cachedRaidFlashlight = null;
                }
                // Ends the raid on this flashlight only if this bat is its volunteer.
                EndRegisteredRaidOwnedByThisBat(knownFlashlight);
            }
            cachedBurnFlashlight = null;
            cachedBurnLamp = null;
            cachedBurnApparatus = null;
            cachedRaidFlashlight = null;
            if (replicate && IsOwner && IsSpawned) {
                syncedBurnFlashlight.Value = default;
                syncedBurnLamp.Value = default;
                syncedBurnApparatus.Value = default;
                // -1 is the no-slot value; TryGetSyncedBurnApparatus reads it as slot 0.
                syncedBurnApparatusSlot.Value = -1;
                syncedRaidFlashlight.Value = default;
                CancelActiveDrainServerRpc();
            }
            if (replicate) {
                SetAttachedAnimationState(false);
            } else {
                attachedAnimationEnabled = false;
                ApplyAttachedAnimation(false);
            }
        }

        /// <summary>
        /// Looks the raid up by the flashlight's network object id. Raids led by another volunteer
        /// on the same flashlight are left running.
        /// </summary>
        private void EndRegisteredRaidOwnedByThisBat(FlashlightItem flashlight) {
            if (flashlight.TryGetComponent(out NetworkObject networkObject)
                && activeFlashlightRaids.TryGetValue(networkObject.NetworkObjectId, out FlashlightRaid raid)
                && raid.Volunteer == this) {
                EndFlashlightRaid(raid, false);
            }
        }

        /// <summary>
        /// Unlike ReleaseSunlightBurnAttachment, this also clears the burning flag, the dissolve
        /// progress and the energized flag. The local part always runs; the network part runs only
        /// for a spawned owner with replicate set.
        /// </summary>
        private void ResetSyncedBurnStateForReuse(bool replicate = true) {
            cachedBurnFlashlight = null;
            cachedBurnLamp = null;
            cachedBurnApparatus = null;
            cachedRaidFlashlight = null;
            burnPlaybackInitialized = false;
            displayedDissolveProgress = 0f;
            StopSunlightBurnAudio();
            if (!replicate || !IsOwner || !IsSpawned) {
                return;
            }
            syncedBurningOut.Value = false;
            syncedDissolveProgress.Value = 0f;
            syncedBurnFlashlight.Value = default;
            syncedBurnLamp.Value = default;
            syncedBurnApparatus.Value = default;
            syncedBurnApparatusSlot.Value = -1;
            syncedRaidFlashlight.Value = default;
            syncedEnergized.Value = false;
        }

        /// <summary>
        /// Runs once per bat before any burn reset. For every skinned renderer under visualRoot,
        /// including inactive ones, it builds a hidden edge renderer and adds a BurnMeshState
        /// entry. Meshes that are missing or unreadable are skipped, because the burn analysis has
        /// to read vertices and triangles.
        /// </summary>
        private void InitializeSunlightBurnoutRenderers() {
            burnProperties = new MaterialPropertyBlock();
            foreach (SkinnedMeshRenderer bodyRenderer in visualRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                Mesh sourceMesh = bodyRenderer.sharedMesh;
                if (sourceMesh == null || !sourceMesh.isReadable) {
                    Plugin.Logger.LogWarning("LightBat burn mesh is missing or not readable.");
                    continue;
                }

                Bounds bounds = bodyRenderer.localBounds;
                Vector3 extents = bounds.extents;
                // Each bounds extent is raised to at least MinimumVisualBoundsExtent, and
                // updateWhenOffscreen is turned on, so thin or small parts are not culled while
                // the mesh is being cut away.
                extents.x = Mathf.Max(extents.x, MinimumVisualBoundsExtent);
                extents.y = Mathf.Max(extents.y, MinimumVisualBoundsExtent);
                extents.z = Mathf.Max(extents.z, MinimumVisualBoundsExtent);
                bounds.extents = extents;
                bodyRenderer.localBounds = bounds;
                bodyRenderer.updateWhenOffscreen = true;

                // The edge object is a sibling with the same local transform, bones and root bone,
                // so it deforms exactly like the body. It casts no shadows and stays disabled
                // until the burn starts.
                GameObject edgeObject = new GameObject(bodyRenderer.gameObject.name + "_SunlightBurnEdge");
                edgeObject.layer = bodyRenderer.gameObject.layer;
                edgeObject.transform.SetParent(bodyRenderer.transform.parent, false);
                edgeObject.transform.localPosition = bodyRenderer.transform.localPosition;
                edgeObject.transform.localRotation = bodyRenderer.transform.localRotation;
                edgeObject.transform.localScale = bodyRenderer.transform.localScale;

                SkinnedMeshRenderer edgeRenderer = edgeObject.AddComponent<SkinnedMeshRenderer>();
                edgeRenderer.bones = bodyRenderer.bones;
                edgeRenderer.rootBone = bodyRenderer.rootBone;
                edgeRenderer.localBounds = bounds;
                edgeRenderer.quality = bodyRenderer.quality;
                edgeRenderer.updateWhenOffscreen = true;
                edgeRenderer.shadowCastingMode = ShadowCastingMode.Off;
                edgeRenderer.receiveShadows = false;
                edgeRenderer.enabled = false;

                // Every submesh slot gets burnEdgeMaterial, so the edge shows the same effect on
                // all parts.
                Material[] edgeMaterials = new Material[bodyRenderer.sharedMaterials.Length];
                for (int i = 0; i < edgeMaterials.Length; i++) {
                    edgeMaterials[i] = burnEdgeMaterial;
                }
                edgeRenderer.sharedMaterials = edgeMaterials;

                BurnMeshAnalysis analysis = GetBurnMeshAnalysis(sourceMesh);
                burnMeshes.Add(new BurnMeshState {
                    BodyRenderer = bodyRenderer,
                    EdgeRenderer = edgeRenderer,
                    OriginalMesh = sourceMesh,
                    SourceTriangles = analysis.SourceTriangles,
                    TriangleScores = analysis.TriangleScores,
                    SortedTriangles = analysis.SortedTriangles,
                    SortedScores = analysis.SortedScores,
                    EdgeMaterialCount = edgeMaterials.Length
                });
            }
        }
        
        /// <summary>
        /// Results are cached in a static dictionary by mesh instance id, so bats that share a mesh
        /// analyse it only once. Each triangle centre is normalized against the mesh bounds,
        /// ignition points are chosen from all centres, and each triangle is scored by its distance
        /// to the nearest ignition point relative to the largest such distance.
        /// </summary>
        private static BurnMeshAnalysis GetBurnMeshAnalysis(Mesh sourceMesh) {
            int meshId = sourceMesh.GetInstanceID();
            if (burnAnalysisCache.TryGetValue(meshId, out BurnMeshAnalysis cachedAnalysis)) {
                return cachedAnalysis;
            }

            int submeshCount = sourceMesh.subMeshCount;
            int[][] sourceTriangles = new int[submeshCount][];
            float[][] scores = new float[submeshCount][];
            Vector3[][] triangleCenters = new Vector3[submeshCount][];
            Vector3[] vertices = sourceMesh.vertices;
            Bounds bounds = sourceMesh.bounds;
            List<Vector3> ignitionCandidates = new List<Vector3>();

            for (int submesh = 0; submesh < submeshCount; submesh++) {
                int[] triangles = sourceMesh.GetTriangles(submesh);
                sourceTriangles[submesh] = triangles;
                scores[submesh] = new float[triangles.Length / 3];
                triangleCenters[submesh] = new Vector3[triangles.Length / 3];
                for (int triangle = 0; triangle < scores[submesh].Length; triangle++) {
                    int vertexIndex = triangle * 3;
                    Vector3 center = (
                        vertices[triangles[vertexIndex]]
                        + vertices[triangles[vertexIndex + 1]]
                        + vertices[triangles[vertexIndex + 2]]) / 3f;
                    Vector3 normalizedCenter = NormalizeBurnPosition(center, bounds);
                    triangleCenters[submesh][triangle] = normalizedCenter;
                    ignitionCandidates.Add(normalizedCenter);
                }
            }

            Vector3[] ignitionPoints = SelectBurnIgnitionPoints(ignitionCandidates, SunlightBurnIgnitionPointCount);
            // The 0.001 starting value keeps the normalizing distance above zero even if every
            // centre sits on an ignition point.
            float maximumCandidateDistance = 0.001f;
            foreach (Vector3 candidate in ignitionCandidates) {
                maximumCandidateDistance = Mathf.Max(maximumCandidateDistance, DistanceToNearestBurnPoint(candidate, ignitionPoints));
            }
            for (int submesh = 0; submesh < submeshCount; submesh++) {
                for (int triangle = 0; triangle < triangleCenters[submesh].Length; triangle++) {
                    scores[submesh][triangle] = CalculateObjectSpaceBurnScore(
                        triangleCenters[submesh][triangle], ignitionPoints, maximumCandidateDistance);
                }
            }
            int[][] sortedTriangles = new int[submeshCount][];
            float[][] sortedScores = new float[submeshCount][];
            for (int submesh = 0; submesh < submeshCount; submesh++) {
                BuildSortedBurnOrder(sourceTriangles[submesh], scores[submesh], out sortedTriangles[submesh], out sortedScores[submesh]);
            }
            BurnMeshAnalysis analysis = new BurnMeshAnalysis {
                SourceTriangles = sourceTriangles,
                TriangleScores = scores,
                SortedTriangles = sortedTriangles,
                SortedScores = sortedScores
            };
            burnAnalysisCache[meshId] = analysis;
            return analysis;
        }

        /// <summary>
        /// Array.Sort(keys, items) sorts the copied scores in ascending order and moves the indices
        /// with them. Reading from the end gives descending order, and each triangle's three vertex
        /// indices move to slots 3r..3r+2 for rank r. Scores [0.2, 0.9, 0.5] give source triangles
        /// 1, 2, 0 and sorted scores [0.9, 0.5, 0.2]. Triangles with equal scores have no fixed
        /// order.
        /// </summary>
        private static void BuildSortedBurnOrder(int[] triangles, float[] scores, out int[] sortedTriangles, out float[] sortedScores) {
            int count = scores.Length;
            int[] indices = new int[count];
            float[] scoreCopy = new float[count];
            for (int triangle = 0; triangle < count; triangle++) {
                indices[triangle] = triangle;
                scoreCopy[triangle] = scores[triangle];
            }
            Array.Sort(scoreCopy, indices);
            sortedTriangles = new int[count * 3];
            sortedScores = new float[count];
            for (int rank = 0; rank < count; rank++) {
                int sourceTriangle = indices[count - 1 - rank];
                sortedScores[rank] = scoreCopy[count - 1 - rank];
                int sourceVertex = sourceTriangle * 3;
                int destinationVertex = rank * 3;
                sortedTriangles[destinationVertex] = triangles[sourceVertex];
                sortedTriangles[destinationVertex + 1] = triangles[sourceVertex + 1];
                sortedTriangles[destinationVertex + 2] = triangles[sourceVertex + 2];
            }
        }

        /// <summary>
        /// Binary search over the descending scores from BuildSortedBurnOrder; returns how many
        /// leading entries are at least the threshold. For [0.9, 0.5, 0.2] with threshold 0.5:
        /// middle 1 passes, so lower=2; middle 2 fails, so upper=2; the result is 2.
        /// </summary>
        private static int CountBurnTrianglesAtLeast(float[] sortedScores, float threshold) {
            int lower = 0;
            int upper = sortedScores.Length;
            while (lower < upper) {
                int middle = (lower + upper) >> 1;
                if (sortedScores[middle] >= threshold) lower = middle + 1; else upper = middle;
            }
            return lower;
        }

        /// <summary>
        /// Creates the body and edge mesh copies only when first needed, and sets the flag first so
        /// this runs once. Edge submeshes start empty. An applied count of -1 means nothing has
        /// been applied yet, so the first update writes every submesh.
        /// </summary>
        private static void EnsureBurnBuffers(BurnMeshState burnMesh) {
            if (burnMesh.BurnBuffersReady) {
                return;
            }
            burnMesh.BurnBuffersReady = true;
            Mesh sourceMesh = burnMesh.OriginalMesh;
            burnMesh.BodyMesh = Object.Instantiate(sourceMesh);
            burnMesh.BodyMesh.name = sourceMesh.name + "_SunlightBurnBody";
            burnMesh.BodyMesh.MarkDynamic();
            burnMesh.EdgeMesh = Object.Instantiate(sourceMesh);
            burnMesh.EdgeMesh.name = sourceMesh.name + "_SunlightBurnEdge";
            burnMesh.EdgeMesh.MarkDynamic();
            if (burnMesh.EdgeRenderer != null) {
                burnMesh.EdgeRenderer.sharedMesh = burnMesh.EdgeMesh;
            }
            int submeshCount = burnMesh.SourceTriangles.Length;
            burnMesh.AppliedBodyCount = new int[submeshCount];
            burnMesh.AppliedKeptCount = new int[submeshCount];
            for (int submesh = 0; submesh < submeshCount; submesh++) {
                burnMesh.AppliedBodyCount[submesh] = -1;
                burnMesh.AppliedKeptCount[submesh] = -1;
                burnMesh.EdgeMesh.SetTriangles(Array.Empty<int>(), submesh, false);
            }
            // Bounds are copied from the source, so shrinking the triangle lists (SetTriangles
            // with bounds calculation off) never shrinks the culling bounds.
            burnMesh.BodyMesh.bounds = sourceMesh.bounds;
            burnMesh.EdgeMesh.bounds = sourceMesh.bounds;
        }

        /// <summary>
        /// Puts every complete renderer pair back in its unburnt state: full triangle lists in the
        /// body copy, empty edge submeshes, counts back to -1, body renderer on the original mesh,
        /// edge hidden. updateWhenOffscreen goes back to boundsFollowSkeleton instead of the true
        /// set during initialization.
        /// </summary>
        private void ResetSunlightBurnoutRenderers() {
            burnMaterialApplied = false;
            burnPlaybackInitialized = false;
            displayedDissolveProgress = 0f;
            foreach (BurnMeshState burnMesh in burnMeshes) {
                if (burnMesh.BodyRenderer == null || burnMesh.EdgeRenderer == null) {
                    continue;
                }
                if (burnMesh.BurnBuffersReady) {
                    for (int submesh = 0; submesh < burnMesh.SourceTriangles.Length; submesh++) {
                        burnMesh.BodyMesh.SetTriangles(burnMesh.SourceTriangles[submesh], submesh, false);
                        burnMesh.EdgeMesh.SetTriangles(Array.Empty<int>(), submesh, false);
                        burnMesh.AppliedBodyCount[submesh] = -1;
                        burnMesh.AppliedKeptCount[submesh] = -1;
                    }
                    burnMesh.BodyMesh.bounds = burnMesh.OriginalMesh.bounds;
                    burnMesh.EdgeMesh.bounds = burnMesh.OriginalMesh.bounds;
                }
                burnMesh.BodyRenderer.gameObject.SetActive(true);
                burnMesh.BodyRenderer.updateWhenOffscreen = boundsFollowSkeleton;
                burnMesh.BodyRenderer.sharedMesh = burnMesh.OriginalMesh;
                burnMesh.BodyRenderer.enabled = true;
                burnMesh.EdgeRenderer.updateWhenOffscreen = boundsFollowSkeleton;
                burnMesh.EdgeRenderer.enabled = false;
            }
        }

        /// <summary>
        /// Does nothing while burning so the burn visuals are not undone. Otherwise it clears the
        /// local flashlight caches and renderers; a spawned owner also clears the synced flashlight
        /// and the dissolve progress.
        /// </summary>
        private void PrepareForFlashlightAttachment() {
            if (syncedBurningOut.Value) {
                return;
            }
            cachedBurnFlashlight = null;
            cachedRaidFlashlight = null;
            ResetSunlightBurnoutRenderers();
            EnsureFlashlightAttachmentVisuals();
            if (IsOwner && IsSpawned) {
                syncedBurnFlashlight.Value = default;
                syncedDissolveProgress.Value = 0f;
            }
        }

        private void EnsureFlashlightAttachmentVisuals() {
            if (syncedBurningOut.Value) {
                return;
            }
            // A repair is needed if any burn flag or progress is still set, or if any renderer
            // still shows a burn copy, is disabled, or has its edge visible. The full reset runs
            // only in that case.
            bool needsRepair = burnMaterialApplied || burnPlaybackInitialized || displayedDissolveProgress > 0f;
            if (!needsRepair) {
                foreach (BurnMeshState burnMesh in burnMeshes) {
                    if (burnMesh.BodyRenderer == null || burnMesh.EdgeRenderer == null) {
                        continue;
                    }
                    if (!burnMesh.BodyRenderer.enabled || burnMesh.BodyRenderer.sharedMesh != burnMesh.OriginalMesh
                        || burnMesh.EdgeRenderer.enabled) {
                        needsRepair = true;
                        break;
                    }
                }
            }
            if (needsRepair) {
                ResetSunlightBurnoutRenderers();
            }
            // The body is always forced visible with forceRenderingOff cleared, and the edge
            // hidden, even when no reset ran.
            foreach (BurnMeshState burnMesh in burnMeshes) {
                if (burnMesh.BodyRenderer == null || burnMesh.EdgeRenderer == null) {
                    continue;
                }
                burnMesh.BodyRenderer.gameObject.SetActive(true);
                burnMesh.BodyRenderer.forceRenderingOff = false;
                burnMesh.BodyRenderer.updateWhenOffscreen = boundsFollowSkeleton;
                burnMesh.BodyRenderer.sharedMesh = burnMesh.OriginalMesh;
                burnMesh.BodyRenderer.enabled = true;
                burnMesh.EdgeRenderer.forceRenderingOff = false;
                burnMesh.EdgeRenderer.enabled = false;
            }
            StopSunlightBurnAudio();
            if (visualRoot != null) {
                visualRoot.gameObject.SetActive(true);
                // The visual root goes back to its start position and identity rotation, since
                // earlier motion may have left it offset.
                visualRoot.localPosition = visualRootStartPosition;
                visualRoot.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Local only; writes no network variables. Stops any flashlight deployment coroutine, sets
        /// both generation counters to zero, and clears raid membership. flashlightRaidOrbitSlot
        /// goes back to -1 (no slot). Renderers are reset only if initialization has added burn
        /// meshes.
        /// </summary>
        private void ResetLocalAttachmentVisualsForSpawn() {
            if (flashlightDeploymentCoroutine != null) {
                StopCoroutine(flashlightDeploymentCoroutine);
                flashlightDeploymentCoroutine = null;
            }
            activeLocalFlashlightDeploymentGeneration = 0;
            localRaidAttachmentGeneration = 0;
            cachedRaidFlashlight = null;
            cachedBurnFlashlight = null;
            cachedBurnLamp = null;
            cachedBurnApparatus = null;
            activeFlashlightRaid = null;
            isFlashlightRaidVolunteer = false;
            flashlightRaidOrbitSlot = -1;
            attachedAnimationEnabled = false;
            burnPlaybackInitialized = false;
            burnMaterialApplied = false;
            displayedDissolveProgress = 0f;
            burningAudioStarted = false;
            StopSunlightBurnAudio();
            ApplyAttachedAnimation(false);
            if (burnMeshes.Count > 0) {
                ResetSunlightBurnoutRenderers();
            }
            if (visualRoot != null) {
                visualRoot.gameObject.SetActive(true);
                visualRoot.localPosition = visualRootStartPosition;
                visualRoot.localRotation = Quaternion.identity;
            }
        }
    }
}
