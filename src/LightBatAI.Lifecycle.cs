/*
 * Runs the light bat's lifecycle and its owner-side decision loop, and handles leaving or ending
 * an apparatus flock and starting or joining a flashlight raid. Start, OnNetworkSpawn and OnEnable
 * reset local caches and, on the owner, synced values, and OnDisable and OnNetworkDespawn release
 * shared links. DoAIInterval runs on the owner only: it checks sunlight exposure, then tries an
 * apparatus flock, then a flashlight raid, and otherwise dispatches on the current State. Update
 * drives per-frame flight and visuals, while LateUpdate and Application.onBeforeRender re-lock the
 * bat onto held items after other movement. Bats coordinate through shared collections such as
 * liveBats, the flock and raid registries and the door caches.
 */
#define DEBUG
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        /// <summary>
        /// Skips corner 0, the path's start, and returns the flattened unit direction to the first
        /// corner more than minimumDistance away horizontally. Example: from (0,0,0),
        /// minimumDistance 1, corners (0,0,0),(0.5,0,0.5),(3,2,4): corner 1 has squared length 0.5
        /// and is skipped, and corner 2 flattens to (3,0,4), length 5, giving (0.6,0,0.8).
        /// </summary>
        private static Vector3 GetFirstMeaningfulPathDirection(NavMeshPath path, Vector3 from,
            float minimumDistance)
        {
            // One copy per loop. Do not call path.corners from a condition;
            // UnityEngine.NavMeshPath.get_corners copies a NativeArray every time.
            int cornerCount = CopyPathCorners(path);
            // Squared lengths are compared so the loop needs no square root; minimumDistance 0.5
            // becomes 0.25.
            float minimumDistanceSqr = minimumDistance * minimumDistance;
            for (int i = 1; i < cornerCount; i++)
            {
                Vector3 delta = pathCornerBuffer[i] - from;
                // Height is dropped, so a corner straight above or below the start counts as too
                // close however far it is vertically.
                delta.y = 0f;
                if (delta.sqrMagnitude <= minimumDistanceSqr)
                {
                    continue;
                }

                return delta.normalized;
            }

            // Partial paths can end before minimumDistance. Keep apparatus seeking
            // this route for the committed hold instead of receiving a random turn.
            if (cornerCount > 1)
            {
                // This fallback takes the last corner even though it lies within minimumDistance,
                // since the loop above found nothing farther.
                Vector3 delta = pathCornerBuffer[cornerCount - 1] - from;
                delta.y = 0f;
                // A squared length of 0.01 is 0.1 m horizontally; a last corner nearer than that
                // gives no direction.
                if (delta.sqrMagnitude > 0.01f)
                {
                    return delta.normalized;
                }
            }

            // Zero means no usable direction: fewer than two corners, or every corner within 0.1 m
            // horizontally. Callers must handle a zero vector.
            return Vector3.zero;
        }

        /// <summary>
        /// Server-only probe for apparatus doors along a planned horizontal move of the given
        /// length from origin. Any door it finds is handed to TryOpenApparatusDoor.
        /// </summary>
        private void OpenApparatusDoorsAhead(Vector3 origin, Vector3 direction, float distance)
        {
            if (!IsServer || StartOfRound.Instance == null)
            {
                return;
            }

            // The direction is flattened first, so a move that is almost vertical (horizontal
            // length under 0.01) probes nothing.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                return;
            }

            direction.Normalize();
            // The probe sphere sits halfway along the move with half the move as its radius, so doors
            // at either end of it fall inside.
            Vector3 center = origin + direction * (distance * 0.5f);
            float radius = distance * 0.5f;
            // Results are written into the shared apparatusDoorProbeColliders buffer, so hits
            // cannot exceed its length. Trigger colliders are included. Example: distance 4 puts
            // the centre 2 m ahead with radius 2, covering from origin out to 4 m ahead.
            int hits = Physics.OverlapSphereNonAlloc(center, radius, apparatusDoorProbeColliders,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Collide);
            for (int h = 0; h < hits; h++)
            {
                Collider collider = apparatusDoorProbeColliders[h];
                if (collider == null)
                {
                    continue;
                }

                // Several colliders can resolve to the same DoorLock; the open-state check and
                // per-door cooldown in TryOpenApparatusDoor keep repeats from triggering it again.
                DoorLock door = ResolveApparatusDoor(collider);
                if (door == null)
                {
                    continue;
                }

                Vector3 toDoor = door.transform.position - origin;
                toDoor.y = 0f;
                // Filters on the door's transform position rather than the collider hit, keeping
                // only doors within distance of origin horizontally.
                if (toDoor.sqrMagnitude > distance * distance)
                {
                    continue;
                }

                // Ignore doors materially behind the carrier.
                if (toDoor.sqrMagnitude > 0.04f && Vector3.Dot(toDoor.normalized, direction) < -0.35f)
                {
                    continue;
                }

                TryOpenApparatusDoor(door);
            }
        }

        /// <summary>
        /// Caches the DoorLock lookup by collider instance ID, including null results, so a
        /// collider that belongs to no door pays for GetComponentInParent only once.
        /// </summary>
        private static DoorLock ResolveApparatusDoor(Collider collider)
        {
            int id = collider.GetInstanceID();
            if (apparatusDoorColliders.TryGetValue(id, out DoorLock cached))
            {
                return cached;
            }

            DoorLock resolved = collider.GetComponentInParent<DoorLock>();
            apparatusDoorColliders[id] = resolved;
            return resolved;
        }

        private void TryOpenApparatusDoor(DoorLock door)
        {
            // Locked doors are never opened here.
            if (door == null || door.isLocked)
            {
                return;
            }

            var trigger = door.gameObject.GetComponent<AnimatedObjectTrigger>();
            // A door whose AnimatedObjectTrigger has boolValue set is treated as already open and
            // is skipped.
            if (trigger == null || trigger.boolValue)
            {
                return;
            }

            int id = door.GetInstanceID();
            // Per-door retry gate keyed by the DoorLock instance ID; a door opened less than
            // ApparatusDoorOpenCooldown ago is skipped.
            if (nextApparatusDoorOpenTime.TryGetValue(id, out float retryTime) && Time.time < retryTime)
            {
                return;
            }

            // The retry time is stamped before triggering, so a second probe in the same cooldown
            // window returns early even if the animation has not yet flipped boolValue.
            nextApparatusDoorOpenTime[id] = Time.time + ApparatusDoorOpenCooldown;
            // Animates the door through its trigger on this peer, then asks the door to open
            // through its enemy server RPC.
            trigger.TriggerAnimationNonPlayer(useSecondaryAudiosOnAnimatedObjects, true, false);
            door.OpenDoorAsEnemyServerRpc();
        }

        /// <summary>
        /// Tears a flock down in a fixed order: stop the drain, clear the player pull, release
        /// custody, destroy its navigation, remove it from activeApparatusFlocks, and then release
        /// each member. depleted selects the member cooldown and burnMembers lets perched bats burn
        /// out instead of detaching.
        /// </summary>
        private void EndApparatusFlock(ApparatusFlock flock, bool depleted, bool burnMembers = false)
        {
            // Ending is set first, so re-entrant calls (for example from a member's removal while
            // members are processed) return here.
            if (flock.Ending)
            {
                return;
            }

            flock.Ending = true;
            flock.DrainActive = false;
            ClearApparatusPull(flock);
            // The custody release receives the inverse of depleted.
            ReleaseApparatusCustody(flock, !depleted);
            DestroyApparatusNav(flock);
            activeApparatusFlocks.Remove(flock.ApparatusId);

            // Members are processed from a snapshot, so the live set can be cleared before any
            // member is detached or starts burning.
            LightBatAI[] members = flock.Members.ToArray();
            flock.Members.Clear();
            foreach (LightBatAI member in members)
            {
                if (member == null)
                {
                    continue;
                }

                // Only perched, living bats that are not already burning start a burnout. Every
                // other member detaches, with ApparatusDepletedCooldown after a depleted end and
                // ApparatusReturnCooldown otherwise.
                if (burnMembers && member.apparatusActuallyPerched &&
                    !member.isEnemyDead && !member.syncedBurningOut.Value)
                {
                    member.BeginSunlightBurnout();
                }
                else
                {
                    member.DetachFromApparatusFlock(depleted
                        ? ApparatusDepletedCooldown
                        : ApparatusReturnCooldown);
                }
            }

            // Compiled in only while DEBUG is defined, which the directive at the top of this file
            // ensures.
            LogDebug($"LightBat Apparatus flock #{flock.Generation} ended " +
                     $"(depleted: {depleted}).");
        }

        /// <summary>
        /// Removes this bat before detaching so that Members.Count reflects its departure. An empty
        /// flock that is not already ending is ended as not depleted.
        /// </summary>
        private void LeaveApparatusFlock(ApparatusFlock flock, float cooldown)
        {
            // One bat leaving must not tear the whole flock down; the flock
            // ends only when its last member has left.
            flock.Members.Remove(this);
            DetachFromApparatusFlock(cooldown);
            if (flock.Members.Count == 0 && !flock.Ending)
            {
                EndApparatusFlock(flock, false);
            }
        }

        /// <summary>
        /// Because Start turns off agent.updatePosition, the agent's internal position can drift
        /// from the transform. Warp snaps it to the nearest NavMesh point within 8 m, and the
        /// cached positions are reset so later movement starts from where the bat actually is.
        /// </summary>
        private void ReanchorAgentToCurrentPosition()
        {
            if (agent == null || !agent.enabled)
            {
                return;
            }

            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 8f, agent.areaMask))
            {
                agent.Warp(hit.position);
                // ResetPath is only valid on an agent that sits on the NavMesh, which a warp does
                // not guarantee.
                if (agent.isOnNavMesh)
                {
                    agent.ResetPath();
                }
            }

            // These three fields are reset to the transform even when no NavMesh point was found
            // within 8 m.
            serverPosition = transform.position;
            destination = transform.position;
            previousRootPosition = transform.position;
        }

        /// <summary>
        /// Clears this bat's flock fields and blocks rejoining a flock until the cooldown passes,
        /// which DoAIInterval checks through nextApparatusFlockAllowedTime. It does not touch
        /// flock.Members; LeaveApparatusFlock and EndApparatusFlock do that.
        /// </summary>
        private void DetachFromApparatusFlock(float cooldown)
        {
            activeApparatusFlock = null;
            apparatusSlot = -1;
            apparatusActuallyPerched = false;
            apparatusApproachDetour = Vector3.zero;
            cachedApparatus = null;
            nextApparatusFlockAllowedTime = Time.time + cooldown;
            ClearApparatusGroundDrainPose();
            // Only the owner writes synced values, and only while spawned.
            if (IsOwner && IsSpawned)
            {
                ResetSyncedApparatusState();
            }

            if (isEnemyDead || syncedBurningOut.Value)
            {
                // Sunlight preempts this process. Its synchronized burn owns
                // the pose and visual state from the next frame; do not fly it
                // through a stale exterior search between those states.
                return;
            }
            if (IsOwner)
            {
                ReanchorAgentToCurrentPosition();
            }
            // Only apparatus states return to search with the cooldown; raid, fleeing and other
            // states keep their state.
            switch ((State)currentBehaviourStateIndex)
            {
                case State.FlyingToHeldApparatus:
                case State.FlyingToDroppedApparatus:
                case State.PerchedOnHeldApparatus:
                case State.CarryingApparatus:
                case State.DrainingApparatus:
                    ReturnToSearch(cooldown);
                    break;
            }
        }

        // Same gameplay as DetachFromApparatusFlock, used while the EnemyAI
        // is being removed. Synced state is only reset when replicate is set.
        private void LeaveApparatusFlockOnRemoval(bool replicate = true)
        {
            // Runs before activeApparatusFlock is read below.
            EnsureApparatusSessionState();
            // With no flock, only the ground-drain pose is cleared.
            if (activeApparatusFlock == null)
            {
                ClearApparatusGroundDrainPose();
                return;
            }

            ApparatusFlock flock = activeApparatusFlock;
            flock.Members.Remove(this);
            activeApparatusFlock = null;
            apparatusSlot = -1;
            apparatusActuallyPerched = false;
            cachedApparatus = null;
            // Removal uses ApparatusReturnCooldown whatever the reason for leaving.
            nextApparatusFlockAllowedTime = Time.time + ApparatusReturnCooldown;
            ClearApparatusGroundDrainPose();
            if (replicate && IsOwner && IsSpawned)
            {
                ResetSyncedApparatusState();
            }
            // Unlike DetachFromApparatusFlock, this never calls ReturnToSearch, so the bat's state
            // is left as it is while it is removed.
            if (IsOwner && !isEnemyDead && !syncedBurningOut.Value)
            {
                ReanchorAgentToCurrentPosition();
            }

            // Only the server ends flocks; on other peers, and for a flock already ending, the bat
            // just leaves locally.
            if (!IsServer || flock.Ending)
            {
                return;
            }

            // A bat killed/destroyed while carrying must not strand the flock.
            // The last departing member ends it.
            if (flock.Members.Count == 0)
            {
                EndApparatusFlock(flock, false);
            }
        }

        /// <summary>
        /// The held and dropped flight states share FlyToApparatus and differ only as entries in
        /// DoAIInterval's dispatch.
        /// </summary>
        private void FlyToHeldApparatus()
        {
            FlyToApparatus();
        }

        private void FlyToDroppedApparatus()
        {
            FlyToApparatus();
        }

        /// <summary>
        /// Perched, carrying and draining states only check the flock and hold the agent still. A
        /// missing or invalid flock detaches the bat with ApparatusReturnCooldown, and
        /// DetachFromApparatusFlock then sends it back to search.
        /// </summary>
        private void StayPerchedOnHeldApparatus()
        {
            if (!TryGetValidApparatusFlock(out ApparatusFlock flock))
            {
                DetachFromApparatusFlock(ApparatusReturnCooldown);
                return;
            }

            StopMoving();
        }

        private void CarryApparatus()
        {
            if (!TryGetValidApparatusFlock(out ApparatusFlock flock))
            {
                DetachFromApparatusFlock(ApparatusReturnCooldown);
                return;
            }

            StopMoving();
        }

        private void DrainDroppedApparatus()
        {
            if (!TryGetValidApparatusFlock(out ApparatusFlock flock))
            {
                DetachFromApparatusFlock(ApparatusReturnCooldown);
                return;
            }

            StopMoving();
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls and their interpolated arguments are dropped at
        /// compile time unless DEBUG is defined where the call is made.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LogDebug(string message)
        {
            Plugin.Logger.LogInfo(message);
        }

        public override void Start()
        {
            // Local fields are reset on every instance, but synced values are written below only
            // by a spawned owner.
            base.Start();
            // Never retain another EnemyAI's UnityEngine.Object cache while assigning one
            // owner-local generation per scene instance. Stale global requests must not mint
            // colliding raid/flashlight/orbit identities or cancel this bat's new validated raid.
            cachedRaidFlashlight = null;
            cachedBurnFlashlight = null;
            cachedBurnLamp = null;
            cachedBurnApparatus = null;
            activeFlashlightRaid = null;
            isFlashlightRaidVolunteer = false;
            ResetApparatusSupportLocally();
            flashlightRaidOrbitSlot = -1;
            flashlightDeploymentCoroutine = null;
            nextFlashlightDeploymentRequestId = 0;
            activeLocalFlashlightDeploymentGeneration = 0;
            latestCancelledFlashlightRaidGeneration = 0;
            localRaidAttachmentGeneration = 0;
            attachedAnimationEnabled = false;
            burnPlaybackInitialized = false;
            burnMaterialApplied = false;
            burningAudioStarted = false;
            if (IsOwner && IsSpawned)
            {
                syncedRaidFlashlight.Value = default;
                syncedBurnFlashlight.Value = default;
                syncedBurnLamp.Value = default;
                syncedBurnApparatus.Value = default;
                syncedBurnApparatusSlot.Value = -1;
                syncedBurningOut.Value = false;
                syncedDissolveProgress.Value = 0f;
                ResetSyncedApparatusState();
            }
            // Looks for a child named ModelRoot if none is assigned; eye glow and burnout
            // renderers are set up only when one is found.
            if (visualRoot == null)
            {
                visualRoot = transform.Find("ModelRoot");
            }
            if (visualRoot != null)
            {
                visualRootStartPosition = visualRoot.localPosition;
                InitializeEyeGlow();
                InitializeSunlightBurnoutRenderers();
                ResetSunlightBurnoutRenderers();
            }

            // The agent only plans paths, while this class's flight updates
            // (UpdateTrueFlightPosition, FaceMovementDirection) move and turn the transform.
            agent.updateRotation = false;
            agent.updatePosition = false;
            agent.radius = ActiveAgentRadius;
            agent.stoppingDistance = 0.35f;
            smoothedYaw = transform.eulerAngles.y;
            previousRootYaw = smoothedYaw;
            previousRootPosition = transform.position;
            // Each bat starts in SearchingForLight with no target, and has to wait 0.5 s of
            // retargetCooldown before SearchForLight can acquire one.
            currentBehaviourStateIndex = (int)State.SearchingForLight;
            targetKind = TargetKind.None;
            retargetCooldown = 0.5f;
            // This is only a path-sampling envelope.
            wideSearch.searchWidth = 200f;
            if (IsOwner)
            {
                // Permanent, deterministic per-bat height lanes spread the
                // cruise heights across the configured variation.
                float heightLane = Mathf.Repeat(0.5f + heightLaneSequence++ * HeightLaneStep, 1f);
                syncedCruiseHeightOffset.Value = Mathf.Lerp(
                    -0.72f,
                    CruiseHeightVariation,
                    heightLane);
                syncedFinalClimb.Value = false;
                // Only the owner starts the initial search, with the wide 200 m sampling envelope.
                StartSearch(transform.position, wideSearch);
            }
            LogDebug($"LightBat #{thisEnemyIndex} spawned.");
        }

        /// <summary>
        /// Clears attachment visuals and death-fall flags on every peer. The owner also resets the
        /// synced raid, burn and apparatus values, including syncedEnergized, which Start leaves
        /// unchanged.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            ResetLocalAttachmentVisualsForSpawn();
            deathFallInitialized = false;
            deathFallAbandoned = false;
            ResetApparatusSupportLocally();
            if (IsOwner)
            {
                syncedRaidFlashlight.Value = default;
                syncedBurnFlashlight.Value = default;
                syncedBurnLamp.Value = default;
                syncedBurnApparatus.Value = default;
                syncedBurnApparatusSlot.Value = -1;
                syncedBurningOut.Value = false;
                syncedDissolveProgress.Value = 0f;
                syncedEnergized.Value = false;
                ResetSyncedApparatusState();
            }
        }

        /// <summary>
        /// Passes replicate false so nothing synced is written during despawn, and drops flock,
        /// raid, perch and lamp links before base.OnNetworkDespawn runs.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            ReleaseSunlightBurnAttachment(replicate: false);
            // Release apparatus and raid links before base.OnNetworkDespawn().
            LeaveApparatusFlockOnRemoval(replicate: false);
            LeaveFlashlightRaidOnRemoval(replicate: false);
            ReleaseFacilityPerchSlot();
            ReleaseItemLampReservation();
            ResetLocalAttachmentVisualsForSpawn();
            ForceApparatusHoldSweep();
            base.OnNetworkDespawn();
        }

        private void OnEnable()
        {
            // The Contains check keeps a bat from being listed twice if enable runs again.
            if (!liveBats.Contains(this))
            {
                liveBats.Add(this);
            }

            // Unsubscribing first leaves exactly one before-render handler, however many times the
            // bat is enabled.
            Application.onBeforeRender -= ReapplyHeldAttachmentBeforeRender;
            Application.onBeforeRender += ReapplyHeldAttachmentBeforeRender;
            // Burnout visuals and audio are reset unless a synced burn is already running.
            if (!IsSpawned || !syncedBurningOut.Value)
            {
                ResetSunlightBurnoutRenderers();
                StopSunlightBurnAudio();
            }
        }

        private void OnDisable()
        {
            liveBats.Remove(this);
            Application.onBeforeRender -= ReapplyHeldAttachmentBeforeRender;
            // The death-pose scratch mesh and vertex buffer are shared, so they are freed only
            // when the last live bat disables; a bake frame of -1 forces a fresh bake later.
            if (liveBats.Count == 0 && deathPoseScratchMesh != null)
            {
                Object.Destroy(deathPoseScratchMesh);
                deathPoseScratchMesh = null;
                deathPoseVertexScratch.Clear();
                deathPoseVertexScratch.TrimExcess();
                deathPoseLastBakeFrame = -1;
            }
            // Never reuse cached material properties across a pool replacement;
            // an absent material and a stale equal value would otherwise suppress
            // the first property write permanently.
            appliedEyeGlow = -1f;
            // Wake replacement-ready behavior on the next update instead of
            // assuming all renderer animation state survived disable/enable.
            boundsFollowSkeleton = true;
        }

        /// <summary>
        /// Runs on every peer. Burnout, flock simulation and player pull update before the burn
        /// check, so they continue during a burnout. Only the owner advances stateTimer and
        /// retargetCooldown.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (isEnemyDead)
            {
                return;
            }

            UpdateSunlightBurnout();
            UpdateApparatusFlockSimulation();
            UpdateApparatusPlayerPull();

            // While burning out, flight, facing and height updates are skipped and the burn
            // attachment holds the pose.
            if (syncedBurningOut.Value)
            {
                if (isEnemyDead)
                {
                    return;
                }

                MaintainSunlightBurnAttachment();
                UpdateEnergizedState();
                UpdateWingFlapAudio();
                UpdateEyeGlow();
                StartSunlightBurnAudio();
                if (IsOwner)
                {
                    stateTimer += Time.deltaTime;
                }
                return;
            }

            UpdateTrueFlightPosition();
            UpdateEnergizedState();
            UpdateFlightPropulsion();
            UpdateWingFlapAudio();
            FaceMovementDirection();
            UpdateVisualHeight();
            UpdateEyeGlow();
            UpdateVisualBoundsMode();
            if (!IsOwner || isEnemyDead)
            {
                return;
            }

            stateTimer += Time.deltaTime;
            retargetCooldown = Mathf.Max(0f, retargetCooldown - Time.deltaTime);
            // Speed is forced to zero each frame while stunned; the movement code sets it again
            // afterwards.
            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
            }
        }

        /// <summary>
        /// Priority from the top: death fall for dead bats, then the burn attachment, then a synced
        /// apparatus attachment, then a held or placed item lamp, then the raid flashlight. The
        /// orphaned-hold sweep runs first, even for dead bats.
        /// </summary>
        private void LateUpdate()
        {
            SweepOrphanedApparatusHolds();
            if (isEnemyDead)
            {
                UpdateVisualBoundsMode();
                UpdateDeathFall();
                return;
            }

            // The death-fall flags are cleared while alive, so a later death starts the fall
            // fresh.
            deathFallInitialized = false;
            deathFallAbandoned = false;
            if (syncedBurningOut.Value)
            {
                MaintainSunlightBurnAttachment();
                return;
            }
            if (MaintainSynchronizedApparatusAttachment())
            {
                return;
            }

            State state = (State)currentBehaviourStateIndex;
            // Do not retain a locally cached Transform that was despawned or
            // destroyed, especially when ItemLamp membership prevents release.
            bool lampTargetValid = (state == State.Perching || state == State.Draining) &&
                                   targetKind == TargetKind.ItemLamp &&
                                   targetLamp != null &&
                                   TargetIsValid();
            if (lampTargetValid)
            {
                LockToItemLamp(targetLamp);
                return;
            }

            if (state != State.AttachedToFlashlight)
            {
                return;
            }

            // Applies the lock, makes sure the attachment visuals exist, and then snaps onto the
            // flashlight.
            if (TryGetRaidAttachmentFlashlight(out FlashlightItem flashlight))
            {
                ApplyRaidFlashlightLock(flashlight, true);
                EnsureFlashlightAttachmentVisuals();
                LockToRaidFlashlight(flashlight);
            }
        }

        /// <summary>
        /// Application.onBeforeRender fires after LateUpdate, just before rendering, so this
        /// re-snaps the bat onto items that moved late in the frame. Unlike LateUpdate, an item
        /// lamp is re-locked here only while it is held.
        /// </summary>
        private void ReapplyHeldAttachmentBeforeRender()
        {
            if (isEnemyDead)
            {
                return;
            }

            if (syncedBurningOut.Value)
            {
                // A burn flashlight takes precedence over a burn lamp.
                if (TryGetSyncedBurnFlashlight(out FlashlightItem burnFlashlight))
                {
                    LockToBurnFlashlight(burnFlashlight);
                }
                else if (TryGetSyncedBurnLamp(out GrabbableObject burnLamp) && burnLamp.isHeld)
                {
                    LockToItemLamp(burnLamp);
                }
                return;
            }

            State state = (State)currentBehaviourStateIndex;
            if (state == State.AttachedToFlashlight)
            {
                if (TryGetRaidAttachmentFlashlight(out FlashlightItem flashlight))
                {
                    LockToRaidFlashlight(flashlight);
                }
                return;
            }

            if ((state == State.Perching || state == State.Draining) &&
                targetKind == TargetKind.ItemLamp && targetLamp != null &&
                targetLamp.isHeld && TargetIsValid())
            {
                LockToItemLamp(targetLamp);
            }
        }

        /// <summary>
        /// Owner-only decision step; it stops if all players are dead. Sunlight exposure starts a
        /// burnout before any flock or raid is considered.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (!IsOwner || isEnemyDead || StartOfRound.Instance.allPlayersDead)
            {
                return;
            }

            if (IsExposedToOutside())
            {
                BeginSunlightBurnout();
            }
            if (isEnemyDead)
            {
                // Its authoritative burn owns all later motion and animation.
                return;
            }

            // Apparatus flocks take priority over flashlight raids.
            State currentState = (State)currentBehaviourStateIndex;
            // A flock or raid is tried only when the bat is in neither, is not fleeing and is past
            // the matching cooldown; success skips the state dispatch this interval.
            if (activeApparatusFlock == null && activeFlashlightRaid == null &&
                currentState != State.Fleeing &&
                Time.time >= nextApparatusFlockAllowedTime &&
                TryStartOrJoinApparatusFlock())
            {
                return;
            }

            // Shared raids are a mandatory player-hunting override.
            if (activeApparatusFlock == null && activeFlashlightRaid == null &&
                currentState != State.Fleeing &&
                Time.time >= nextFlashlightRaidAllowedTime &&
                TryStartOrJoinFlashlightRaid())
            {
                return;
            }

            // Every State value listed here has its own handler; a state not listed does nothing
            // on this interval.
            switch ((State)currentBehaviourStateIndex)
            {
                case State.SearchingForLight:
                    SearchForLight();
                    break;
                case State.FlyingToLight:
                    FlyToCurrentTarget();
                    break;
                case State.Perching:
                    PerchAtCurrentTarget();
                    break;
                case State.Draining:
                    DrainCurrentTarget();
                    break;
                case State.Fleeing:
                    FleeFromAttacker();
                    break;
                case State.FlyingToRaidFlashlight:
                    FlyToRaidFlashlight();
                    break;
                case State.AttachedToFlashlight:
                    StayAttachedToRaidFlashlight();
                    break;
                case State.OrbitingFlashlightPlayer:
                    OrbitRaidPlayer();
                    break;
                case State.FlyingToHeldApparatus:
                    FlyToHeldApparatus();
                    break;
                case State.PerchedOnHeldApparatus:
                    StayPerchedOnHeldApparatus();
                    break;
                case State.CarryingApparatus:
                    CarryApparatus();
                    break;
                case State.FlyingToDroppedApparatus:
                    FlyToDroppedApparatus();
                    break;
                case State.DrainingApparatus:
                    DrainDroppedApparatus();
                    break;
            }
        }

        private void SearchForLight()
        {
            // Cruise speed while searching is 2.2.
            agent.speed = 2.2f;
            // Restarts the wide search if it has ended.
            if (!currentSearch.inProgress)
            {
                StartSearch(transform.position, wideSearch);
            }

            // A target is acquired only once retargetCooldown reaches zero.
            if (retargetCooldown > 0f || !TryAcquireNearestLight())
            {
                return;
            }

            // The search is stopped before switching to FlyingToLight.
            if (currentSearch.inProgress)
            {
                StopSearch(currentSearch);
            }

            LogDebug($"LightBat #{thisEnemyIndex} found {targetKind} at {GetTargetPosition()}.");
            TransitionTo(State.FlyingToLight);
        }

        // Registers a held object at most once and keeps the closest validated candidate.
        // Inventory slots, the server copy and the controller's holding references
        // are all scanned by the caller.
        private void ConsiderRaidFlashlight(
            PlayerControllerB player,
            FlashlightItem flashlight,
            ref RaidFlashlightSearch search)
        {
            // raidFlashlightScratch.Add returns false for an ID already seen, so a flashlight
            // reachable through several references is checked once per search. The other tests
            // drop flashlights that are not held by this player, not stored, not lit, or without a
            // spawned NetworkObject.
            if (flashlight == null || flashlight.playerHeldBy != player ||
                !raidFlashlightScratch.Add(flashlight.GetInstanceID()) ||
                !UtilityFlashlightInventory.IsStoredByPlayer(player, flashlight) ||
                !IsHeldRaidFlashlightLit(flashlight) ||
                !flashlight.TryGetComponent(out NetworkObject networkObject) || !networkObject.IsSpawned)
            {
                return;
            }

            // Distance is measured to the holding player, not the flashlight; equal distances keep
            // the earlier candidate.
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (distance >= search.ClosestDistance)
            {
                return;
            }

            search.Closest = flashlight;
            search.ClosestNetworkObject = networkObject;
            search.ClosestDistance = distance;
        }

        private bool TryStartOrJoinFlashlightRaid()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
            {
                return false;
            }

            // Starting ClosestDistance at 22 keeps only players closer than 22 m. Example: lit
            // flashlights on players at 10 m and 15 m pick the 10 m one.
            var search = new RaidFlashlightSearch { ClosestDistance = 22f };
            raidFlashlightScratch.Clear();
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }

                ConsiderRaidFlashlight(player, player.ItemOnlySlot as FlashlightItem, ref search);
                if (player.ItemSlots != null)
                {
                    foreach (GrabbableObject item in player.ItemSlots)
                    {
                        ConsiderRaidFlashlight(player, item as FlashlightItem, ref search);
                    }
                }
                ConsiderRaidFlashlight(player, player.currentlyHeldObjectServer as FlashlightItem, ref search);
                ConsiderRaidFlashlight(player, player.currentlyHeldObject as FlashlightItem, ref search);
                ConsiderRaidFlashlight(player, player.pocketedFlashlight as FlashlightItem, ref search);
            }

            FlashlightItem flashlight = search.Closest;
            NetworkObject flashlightNetworkObject = search.ClosestNetworkObject;
            if (flashlight == null || flashlightNetworkObject == null)
            {
                return false;
            }

            ulong registryKey = flashlightNetworkObject.NetworkObjectId;
            // Raids are keyed by the flashlight's NetworkObjectId. A stale or no-longer-held
            // registration is ended and a new raid is built below.
            if (activeFlashlightRaids.TryGetValue(registryKey, out FlashlightRaid existing))
            {
                if (!RaidRegistrationIsActive(existing) || !RaidTargetIsStillHeld(existing))
                {
                    EndFlashlightRaid(existing, false);
                }
                else
                {
                    if (!CanJoinFlashlightRaid(existing.Flashlight))
                    {
                        return false;
                    }

                    // The orbit slot is found before this bat is added to Members.
                    int orbitSlot = FindOpenRaidOrbitSlot(existing);
                    existing.Members.Add(this);
                    JoinFlashlightRaid(existing, false, orbitSlot);
                    return true;
                }
            }

            var candidates = raidCandidateScratch;
            candidates.Clear();
            // CanJoinFlashlightRaid requires IsOwner, so only bats owned on this peer become
            // candidates, the caller included if eligible.
            for (int i = 0; i < liveBats.Count; i++)
            {
                LightBatAI bat = liveBats[i];
                if (bat != null && bat.CanJoinFlashlightRaid(flashlight))
                {
                    candidates.Add(bat);
                }
            }
            if (candidates.Count == 0)
            {
                return false;
            }

            // RaidGeneration pre-increments the volunteer's counter, which Start resets to 0, so
            // its first raid has generation 1.
            LightBatAI volunteer = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            var raid = new FlashlightRaid
            {
                FlashlightId = registryKey,
                Flashlight = flashlight,
                Player = flashlight.playerHeldBy,
                Volunteer = volunteer,
                RaidGeneration = ++volunteer.nextFlashlightDeploymentRequestId
            };
            activeFlashlightRaids[registryKey] = raid;

            // Non-volunteers get orbit slots 0, 1, ... in candidate order and the volunteer gets
            // -1. Example: with three candidates and the second as volunteer, the slots are 0, -1,
            // 1.
            int nextOrbitSlot = 0;
            foreach (LightBatAI member in candidates)
            {
                raid.Members.Add(member);
                bool isVolunteer = member == volunteer;
                member.JoinFlashlightRaid(raid, isVolunteer, isVolunteer ? -1 : nextOrbitSlot++);
            }

            LogDebug($"LightBat raid started with {raid.Members.Count} bats; " +
                     $"volunteer #{volunteer.thisEnemyIndex}.");
            return true;
        }

        // Shared admission check for starting or joining a raid.
        private bool CanJoinFlashlightRaid(FlashlightItem flashlight)
        {
            // Refuses bats that are unowned, dead, already in a raid or flock, fleeing, cooling
            // down, or facing a flashlight nobody holds. The 22 m limit matches the search radius.
            if (!IsOwner || isEnemyDead || activeFlashlightRaid != null || activeApparatusFlock != null ||
                currentBehaviourStateIndex == (int)State.Fleeing ||
                Time.time < nextFlashlightRaidAllowedTime || flashlight.playerHeldBy == null)
            {
                return false;
            }
            return Vector3.Distance(transform.position, flashlight.playerHeldBy.transform.position) <=
                   22f;
        }

        /// <summary>
        /// A draining bat cancels its drain on the server before its target is cleared.
        /// </summary>
        private void JoinFlashlightRaid(FlashlightRaid raid, bool volunteer, int orbitSlot)
        {
            State oldState = (State)currentBehaviourStateIndex;
            if (currentSearch.inProgress)
            {
                StopSearch(currentSearch);
            }
            if (oldState == State.Draining)
            {
                CancelActiveDrainServerRpc();
            }
            ClearTarget();
            activeFlashlightRaid = raid;
            isFlashlightRaidVolunteer = volunteer;
            flashlightRaidOrbitSlot = orbitSlot;
            targetKind = TargetKind.Flashlight;
            targetFlashlight = raid.Flashlight;
            if (volunteer)
            {
                // The volunteer starts with its own position and an infinite path distance until
                // FlyToRaidFlashlight finds a route.
                targetNavigationPosition = transform.position;
                targetPathDistance = float.PositiveInfinity;
                TransitionTo(State.FlyingToRaidFlashlight);
                return;
            }
            TransitionTo(State.OrbitingFlashlightPlayer);
        }

        private void FlyToRaidFlashlight()
        {
            if (!TryGetValidActiveRaid(out FlashlightRaid raid, true))
            {
                EndOwnFlashlightRaid(false);
                return;
            }

            bool close = Vector3.Distance(transform.position, raid.Player.transform.position) <= 3.5f;
            // Deployment can end the raid or replace it, so the raid is checked again right after.
            bool deploying = TryDeployRaidFlashlightIntoHand(raid, close);
            if (raid.Ending || activeFlashlightRaid != raid)
            {
                return;
            }

            // Pursue the player until deployment begins, then head for the
            // attachment point on the flashlight.
            Vector3 target = deploying
                ? GetRaidAttachmentPosition(raid.Flashlight)
                : GetRaidDeploymentApproachPosition(raid.Player);
            // Falls back to the player's position if the target cannot be reached, and stops if
            // neither can.
            if (!TryGetReachableNavigationPosition(target, out targetNavigationPosition, out targetPathDistance) &&
                !TryGetReachableNavigationPosition(raid.Player.transform.position,
                    out targetNavigationPosition, out targetPathDistance))
            {
                StopMoving();
                return;
            }

            SyncFinalClimb(target);
            agent.speed = 3.808f;
            SetDestinationToPosition(targetNavigationPosition);
            // Attachment completes only inside RaidAttachDistance, once deployment has begun and
            // the flashlight is in the player's active hand.
            if (Vector3.Distance(transform.position, target) > RaidAttachDistance)
            {
                return;
            }

            if (!deploying)
            {
                return;
            }
            if (!RaidFlashlightIsInActiveHand(raid))
            {
                // Resetting HandStableSince makes hand stability count again from scratch.
                raid.HandStableSince = -1f;
                return;
            }
            StopMoving();
            CompleteRaidFlashlightAttachment(raid);
        }

        private void StayAttachedToRaidFlashlight()
        {
            if (!TryGetValidActiveRaid(out FlashlightRaid raid, false))
            {
                EndOwnFlashlightRaid(false);
                return;
            }

            StopMoving();
            LockToRaidFlashlight(raid.Flashlight);
            // Ordinary player actions can transfer custody microseconds
            // before the new holding reference replicates. Do not sever the
            // raid until that reference remains unresolved beyond a bounded
            // grace interval.
            if (RaidFlashlightIsInActiveHand(raid))
            {
                // Once the hand is seen again, the loss timer resets.
                raid.HandLostSince = -1f;
            }
            else
            {
                if (raid.HandLostSince < 0f)
                {
                    // The first unresolved check records the time; the raid ends once
                    // RaidHandLossGrace has passed since then.
                    raid.HandLostSince = Time.time;
                }
                else if (Time.time - raid.HandLostSince >= RaidHandLossGrace)
                {
                    EndFlashlightRaid(raid, false);
                }
                return;
            }

            Battery battery = raid.Flashlight.insertedBattery;
            // The empty check runs before the switch check. A drained flashlight ends the raid as
            // depleted, but only once stateTimer reaches 18.35 s (18 + 0.35). Until then
            // the bat stays attached and sends no pulses.
            bool empty = battery == null || battery.empty || battery.charge <= 0.001f;
            if (empty)
            {
                if (stateTimer >= 18f + 0.35f)
                {
                    EndFlashlightRaid(raid, true);
                }
                return;
            }
            if (!FlashlightIsSwitchedOn(raid.Flashlight))
            {
                EndFlashlightRaid(raid, false);
                return;
            }
            // Stress pulses go out at most once per RaidStressInterval, sent to the server with
            // the holding player's client ID.
            if (Time.time >= nextRaidStressPulseTime)
            {
                nextRaidStressPulseTime = Time.time + RaidStressInterval;
                PulseRaidStressServerRpc(raid.Player.playerClientId);
            }
        }
    }

}
