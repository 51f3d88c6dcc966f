/*
 * Handles how the bat takes custody of an apparatus (LungProp): holding it, dimming its lights,
 * releasing it and picking routes for it. While hauling, the item's parentObject is an anchor
 * GameObject. That anchor is smoothed toward the server-synced carry position and yaw. Holds live
 * in a static dictionary keyed by network object id, and a once-per-frame sweep releases them when
 * the item is gone, held by a player, or left untouched for too many frames. The server releases a
 * hold locally and then sends an RPC carrying the same raycast floor point, so clients settle the
 * item at that point. Bat attachment slots come from cached renderer bounds and the current pose.
 * Route choice scores AI nodes using a separate NavMeshAgent.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.AI;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        /// <summary>
        /// Scales each Light under the apparatus to a fraction of the intensity it had when first
        /// seen. Because the full intensities are cached per instance id, repeated calls never
        /// compound the dimming. For example, a light captured at 2.0 with remaining 0.25 is set to
        /// 0.5.
        /// </summary>
        private static void SetApparatusLightLevel(LungProp apparatus, float remaining)
        {
            var instanceId = apparatus.GetInstanceID();
            // A cached entry is reused only while it still refers to this exact object. Otherwise
            // the lights are captured again.
            if (!apparatusLightVisualStates.TryGetValue(instanceId, out var visual) ||
                visual.Apparatus != apparatus)
            {
                // Passing true includes inactive children, so lights that are currently disabled
                // still get a recorded full intensity. Null entries record 0.
                var lights = apparatus.GetComponentsInChildren<Light>(true);
                var fullIntensities = new float[lights.Length];
                for (int i = 0; i < lights.Length; i++)
                    fullIntensities[i] = lights[i] != null ? lights[i].intensity : 0f;

                visual = new ApparatusLightVisualState
                {
                    Apparatus = apparatus,
                    Lights = lights,
                    FullIntensities = fullIntensities
                };
                apparatusLightVisualStates[instanceId] = visual;
            }

            // Clamping keeps values such as 1.4 from brightening lights past their captured level.
            remaining = Mathf.Clamp01(remaining);
            for (int i = 0; i < visual.Lights.Length; i++)
            {
                var light = visual.Lights[i];
                if (light == null)
                    continue;

                light.intensity = visual.FullIntensities[i] * remaining;
                // Below 0.001 the light is switched off rather than left enabled at a near-zero
                // intensity.
                light.enabled = remaining > 0.001f;
            }
        }

        /// <summary>
        /// Reuses an existing hold only if it has the same object, the same generation and a live
        /// anchor. Any other existing entry is released without a floor drop before a new anchor is
        /// built. A generation change therefore always yields a fresh anchor whose smoothed pose
        /// starts at the item's current transform.
        /// </summary>
        private static ApparatusHold GetOrCreateApparatusHold(
            LungProp apparatus,
            ulong apparatusId,
            int generation)
        {
            if (apparatusHolds.TryGetValue(apparatusId, out var existing))
            {
                if (existing.Apparatus == apparatus && existing.Generation == generation && existing.AnchorObject != null)
                    return existing;
                ReleaseApparatusHoldLocally(apparatusId, false, Vector3.zero);
            }

            EnsureApparatusHoldDriver();
            var anchorObject = new GameObject("LightBatApparatusAnchor");

            var hold = new ApparatusHold
            {
                ApparatusId = apparatusId,
                Apparatus = apparatus,
                Generation = generation,
                AnchorObject = anchorObject,
                Anchor = anchorObject.transform,
                SmoothPosition = apparatus.transform.position,
                SmoothYaw = apparatus.transform.eulerAngles.y
            };
            apparatusHolds[apparatusId] = hold;
            // Flags the item as enemy-held and points its parentObject at the anchor, which
            // UpdateApparatusHoldPresentation positions. The ground flags are cleared while it is
            // carried.
            apparatus.isHeldByEnemy = true;
            apparatus.hasHitGround = false;
            apparatus.reachedFloorTarget = false;
            apparatus.parentObject = hold.Anchor;
            apparatus.grabbable = true;
            // Stamping the creation frame stops the sweep from expiring the hold before its first
            // update.
            hold.TouchedFrame = Time.frameCount;
            return hold;
        }

        /// <summary>
        /// Creates the single driver object lazily. Unity's null check also treats a destroyed
        /// driver as null, so the driver is recreated after destruction.
        /// </summary>
        private static void EnsureApparatusHoldDriver()
        {
            if (apparatusHoldDriver != null)
                return;
            apparatusHoldDriver = new GameObject("LightBatApparatusHoldDriver").AddComponent<ApparatusHoldDriver>();
        }

        /// <summary>
        /// Resetting the frame marker defeats the once-per-frame guard, so the sweep runs
        /// immediately even if it already ran this frame.
        /// </summary>
        private static void ForceApparatusHoldSweep()
        {
            apparatusHoldSweepFrame = -1;
            SweepOrphanedApparatusHolds();
        }

        /// <summary>
        /// Runs at most once per frame. ExpireApparatusLiftStates runs before the empty check, so
        /// it runs even when there are no holds.
        /// </summary>
        private static void SweepOrphanedApparatusHolds()
        {
            if (apparatusHoldSweepFrame == Time.frameCount)
                return;
            apparatusHoldSweepFrame = Time.frameCount;
            ExpireApparatusLiftStates();

            if (apparatusHolds.Count == 0)
                return;

            // Keys are gathered first because ReleaseApparatusHoldLocally removes entries, and
            // removing while enumerating the dictionary would throw.
            apparatusHoldSweepBuffer.Clear();
            foreach (var pair in apparatusHolds)
            {
                var hold = pair.Value;
                // A hold is orphaned if its item or anchor was destroyed, a player holds the item,
                // or the hold has not been touched within ApparatusHoldSweepFrames frames.
                if (hold.Apparatus == null ||
                    hold.AnchorObject == null ||
                    hold.Apparatus.isHeld ||
                    hold.Apparatus.playerHeldBy != null ||
                    Time.frameCount - hold.TouchedFrame > ApparatusHoldSweepFrames)
                {
                    apparatusHoldSweepBuffer.Add(pair.Key);
                }
            }

            foreach (var apparatusId in apparatusHoldSweepBuffer)
            {
                if (!apparatusHolds.TryGetValue(apparatusId, out var hold))
                    continue;
                var apparatus = hold.Apparatus;
                // Only items nobody is holding are dropped to the floor. A hold whose item a
                // player grabbed is released in place.
                var dropToFloor = apparatus != null && !apparatus.isHeld && apparatus.playerHeldBy == null;
                ReleaseApparatusHoldLocally(apparatusId, dropToFloor,
                    dropToFloor ? GetApparatusFloorPosition(apparatus) : Vector3.zero);
            }

            apparatusHoldSweepBuffer.Clear();
        }

        /// <summary>
        /// Removes the entry first and then restores the item: clears enemy-held, re-enables
        /// physics and optionally settles it. The parent is cleared only if it is still this hold's
        /// anchor, so a newer parent is left alone. The anchor is destroyed last. An unknown id
        /// does nothing.
        /// </summary>
        private static void ReleaseApparatusHoldLocally(ulong apparatusId, bool dropToFloor, Vector3 floorPosition)
        {
            if (!apparatusHolds.TryGetValue(apparatusId, out var hold))
                return;

            apparatusHolds.Remove(apparatusId);
            var apparatus = hold.Apparatus;
            if (apparatus != null)
            {
                if (apparatus.parentObject == hold.Anchor)
                    apparatus.parentObject = null;
                apparatus.isHeldByEnemy = false;
                apparatus.grabbable = true;
                apparatus.EnablePhysics(true);
                if (dropToFloor && !apparatus.isHeld)
                    SettleApparatusOnFloor(apparatus, floorPosition);
            }

            if (hold.AnchorObject != null)
                UnityEngine.Object.Destroy(hold.AnchorObject);
        }

        private static void SettleApparatusOnFloor(LungProp apparatus, Vector3 floorPosition)
        {
            // The fall start and floor target are stored in the parent's local space when the item
            // has a transform parent, and in world space otherwise.
            var parent = apparatus.transform.parent;
            apparatus.startFallingPosition = parent != null
                ? parent.InverseTransformPoint(apparatus.transform.position)
                : apparatus.transform.position;
            apparatus.targetFloorPosition = parent != null
                ? parent.InverseTransformPoint(floorPosition)
                : floorPosition;
            // Resets the fall fields before calling DiscardItemFromEnemy.
            apparatus.floorYRot = -1;
            apparatus.fallTime = 0f;
            apparatus.hasHitGround = false;
            apparatus.reachedFloorTarget = false;
            apparatus.DiscardItemFromEnemy();
        }

        private static Vector3 GetApparatusFloorPosition(LungProp apparatus)
        {
            // Casting from 0.2 above the item avoids starting at or below a floor the item already
            // rests on.
            var from = apparatus.transform.position + Vector3.up * 0.2f;
            if (Physics.Raycast(from, Vector3.down, out var hit, 80f, 268437760, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * apparatus.itemProperties.verticalOffset;
            return apparatus.transform.position;
        }

        /// <summary>
        /// Always destroys the flock's nav agent, even when no hold exists. It returns before
        /// sending any RPC when there is no hold.
        /// </summary>
        private void ReleaseApparatusCustody(ApparatusFlock flock, bool dropToFloor)
        {
            DestroyApparatusNav(flock);
            if (!apparatusHolds.ContainsKey(flock.ApparatusId))
                return;

            var apparatus = flock.Apparatus;
            // The floor point is computed once here and sent along, so every client settles the
            // item at the same position.
            var floorPosition = dropToFloor && apparatus != null
                ? GetApparatusFloorPosition(apparatus)
                : Vector3.zero;
            var dropRequested = dropToFloor && apparatus != null;

            ReleaseApparatusHoldLocally(flock.ApparatusId, dropRequested, floorPosition);

            // Only a spawned server broadcasts, and only when the item has a NetworkObject to
            // reference.
            if (IsServer &&
                IsSpawned &&
                apparatus != null &&
                apparatus.TryGetComponent<NetworkObject>(out var networkObject))
            {
                ReleaseApparatusHoldClientRpc(
                    new NetworkObjectReference(networkObject),
                    dropRequested,
                    floorPosition);
            }
        }

        [ClientRpc]
        private void ReleaseApparatusHoldClientRpc(
            NetworkObjectReference apparatusReference,
            bool dropToFloor,
            Vector3 floorPosition)
        {
            // The server skips this RPC because ReleaseApparatusCustody already released the hold
            // there.
            if (IsServer ||
                !apparatusReference.TryGet(out var networkObject) ||
                !networkObject.TryGetComponent<LungProp>(out var apparatus))
                return;

            var apparatusId = networkObject.NetworkObjectId;
            var hadHold = apparatusHolds.ContainsKey(apparatusId);
            ReleaseApparatusHoldLocally(apparatusId, dropToFloor, floorPosition);
            // If this client had no hold entry, the local release did nothing. The item is then
            // settled directly, as long as neither a player nor an enemy holds it.
            if (!hadHold && dropToFloor && !apparatus.isHeld && !apparatus.isHeldByEnemy)
                SettleApparatusOnFloor(apparatus, floorPosition);
        }

        /// <summary>
        /// Makes the local bat mirror the networked custody phase. If the phase is not Perched,
        /// Hauling or Draining, or the apparatus can't be resolved, it clears the drain pose and
        /// returns false. Otherwise it forces the matching behaviour state, keeps the anchor or the
        /// drain pose current for that phase, snaps the bat to its slot and returns true. A
        /// negative synced slot is treated as slot 0.
        /// </summary>
        private bool MaintainSynchronizedApparatusAttachment()
        {
            EnsureApparatusSessionState();

            var phase = (ApparatusPhase)syncedApparatusPhase.Value;
            if (phase != ApparatusPhase.Perched && phase != ApparatusPhase.Hauling && phase != ApparatusPhase.Draining)
            {
                ClearApparatusGroundDrainPose();
                return false;
            }

            if (!TryGetSyncedApparatus(out var apparatus))
            {
                ClearApparatusGroundDrainPose();
                return false;
            }

            // Perched is the fallback for the one remaining phase.
            var expectedState =
                phase == ApparatusPhase.Hauling ? State.CarryingApparatus :
                phase == ApparatusPhase.Draining ? State.DrainingApparatus :
                State.PerchedOnHeldApparatus;
            if (currentBehaviourStateIndex != (int)expectedState)
            {
                // Switching states locally resets the state timer and navigation mode only on a
                // change, not every frame.
                SwitchToBehaviourStateOnLocalClient((int)expectedState);
                stateTimer = 0f;
                SetPerchedNavigationMode(true);
            }

            if (!attachedAnimationEnabled)
            {
                attachedAnimationEnabled = true;
                ApplyAttachedAnimation(true);
            }

            EnsureFlashlightAttachmentVisuals();
            if (phase == ApparatusPhase.Hauling)
                UpdateApparatusHoldPresentation(apparatus);
            else if (apparatus.isHeldByEnemy && !apparatus.isHeld)
                ReleaseApparatusHoldLocally(GetApparatusNetworkId(apparatus), false, Vector3.zero);
            if (phase == ApparatusPhase.Draining)
                ApplyApparatusGroundDrainPose();
            else
                ClearApparatusGroundDrainPose();
            LockToApparatus(apparatus, Mathf.Max(0, syncedApparatusSlot.Value));
            return true;
        }

        /// <summary>
        /// Moves the hold anchor toward the synced carry pose. An id of 0 means there is no
        /// NetworkObject and nothing is done. If a player holds the item, the hold is released
        /// instead.
        /// </summary>
        private void UpdateApparatusHoldPresentation(LungProp apparatus)
        {
            var apparatusId = GetApparatusNetworkId(apparatus);
            if (apparatusId == 0)
                return;
            if (apparatus.isHeld || apparatus.playerHeldBy != null)
            {
                ReleaseApparatusHoldLocally(apparatusId, false, Vector3.zero);
                return;
            }

            var hold = GetOrCreateApparatusHold(apparatus, apparatusId, syncedApparatusGeneration.Value);
            if (hold == null)
            {
                return;
            }
            var frame = Time.frameCount;
            // Touching the hold on every call keeps the sweep from reaping it while hauling
            // continues.
            hold.TouchedFrame = frame;
            var tick = syncedApparatusCarryTick.Value;
            // Carry ticks older than the last applied one are ignored, so stale synced values
            // never pull the anchor backward.
            if (tick < hold.AppliedTick)
            {
                return;
            }
            // A second call in the same frame with the same tick would apply the smoothing twice,
            // so it is skipped.
            if (hold.AppliedFrame == frame && tick == hold.AppliedTick)
                return;
            hold.AppliedTick = tick;
            hold.AppliedFrame = frame;
            var targetPosition = syncedApparatusCarryPosition.Value;
            var targetYaw = syncedApparatusCarryYaw.Value;
            // The first sample snaps straight to the target, so the anchor never glides in from
            // the item's old resting spot.
            if (!hold.Primed)
            {
                hold.Primed = true;
                hold.SmoothPosition = targetPosition;
                hold.SmoothYaw = targetYaw;
            }
            else
            {
                // Frame-rate independent exponential smoothing. At 60 fps, dt is about 0.0167 and
                // alpha is 1 - e^-0.233, about 0.21 of the remaining gap per frame.
                var alpha = 1f - Mathf.Exp(-14f * Time.deltaTime);
                hold.SmoothPosition = Vector3.Lerp(hold.SmoothPosition, targetPosition, alpha);
                hold.SmoothYaw = Mathf.LerpAngle(hold.SmoothYaw, targetYaw, alpha);
            }

            var yawRotation = Quaternion.Euler(0f, hold.SmoothYaw, 0f);
            // Backs out the item's rotationOffset and positionOffset. Applying those offsets to
            // the anchor as GetApparatusPose does for a holder then gives exactly SmoothPosition
            // and SmoothYaw.
            var finalRotation = yawRotation * Quaternion.Inverse(Quaternion.Euler(apparatus.itemProperties.rotationOffset));
            hold.Anchor.SetPositionAndRotation(hold.SmoothPosition - finalRotation * apparatus.itemProperties.positionOffset, finalRotation);
        }

        /// <summary>
        /// Returns 0 when the item is null or has no NetworkObject, and callers treat 0 as invalid.
        /// </summary>
        private static ulong GetApparatusNetworkId(LungProp apparatus)
            => apparatus != null && apparatus.TryGetComponent<NetworkObject>(out var networkObject)
                ? networkObject.NetworkObjectId
                : 0UL;

        /// <summary>
        /// Prefers the synced reference and caches it. If the reference doesn't resolve, it falls
        /// back to the cached item as long as that item's NetworkObject is still spawned.
        /// </summary>
        private bool TryGetSyncedApparatus(out LungProp apparatus)
        {
            if (syncedApparatus.Value.TryGet(out var networkObject) &&
                networkObject.TryGetComponent<LungProp>(out apparatus))
            {
                cachedApparatus = apparatus;
                return true;
            }

            if (cachedApparatus != null &&
                cachedApparatus.TryGetComponent<NetworkObject>(out var cachedNetworkObject) &&
                cachedNetworkObject.IsSpawned)
            {
                apparatus = cachedApparatus;
                return true;
            }

            apparatus = null;
            return false;
        }
        /// <summary>
        /// Yields a target only in the two flying states. It uses the active flock's apparatus, or
        /// the cached one when there is no flock, and reports the bat's own position when returning
        /// false.
        /// </summary>
        private bool TryGetCurrentApparatusFlightTarget(out Vector3 targetPosition)
        {
            targetPosition = transform.position;
            var state = (State)currentBehaviourStateIndex;
            if (state != State.FlyingToHeldApparatus && state != State.FlyingToDroppedApparatus)
                return false;

            var apparatus = activeApparatusFlock != null
                ? activeApparatusFlock.Apparatus
                : cachedApparatus;
            if (apparatus == null)
                return false;

            targetPosition = GetApparatusAttachmentPosition(apparatus, Mathf.Max(0, apparatusSlot));
            return true;
        }

        /// <summary>
        /// Snaps the bat onto its slot, facing the apparatus center. It then overwrites the tracked
        /// position, yaw and yaw velocity, so later motion tracking starts from the snapped pose
        /// with nothing carried over.
        /// </summary>
        private void LockToApparatus(LungProp apparatus, int slot)
        {
            var position = GetApparatusAttachmentPosition(apparatus, slot);
            var rotation = GetApparatusAttachmentRotation(apparatus, position);
            transform.SetPositionAndRotation(position, rotation);
            serverPosition = transform.position;
            smoothedYaw = transform.eulerAngles.y;
            previousRootYaw = smoothedYaw;
            previousRootPosition = transform.position;
            yawVelocity = 0f;

            if (visualRoot != null)
            {
                visualRoot.localPosition = visualRootStartPosition;
                visualRoot.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Computes the shape once per object and caches it by instance id. LocalCenter is the
        /// bounds center relative to the item, undone by the item's rotation only, so it can be
        /// re-posed later. Extents are the world-axis extents at capture time.
        /// </summary>
        private static ApparatusShape GetApparatusShape(LungProp apparatus)
        {
            var instanceId = apparatus.GetInstanceID();
            if (apparatusShapes.TryGetValue(instanceId, out var cached) && cached.Apparatus == apparatus)
                return cached;

            var bounds = GetApparatusWorldBounds(apparatus);
            cached = new ApparatusShape
            {
                Apparatus = apparatus,
                LocalCenter = Quaternion.Inverse(apparatus.transform.rotation) * (bounds.center - apparatus.transform.position),
                Extents = bounds.extents
            };
            apparatusShapes[instanceId] = cached;
            return cached;
        }

        /// <summary>
        /// Uses three pose sources in priority order. First is a player's item holder (the local
        /// player's localItemHolder, everyone else's serverItemHolder) with the item offsets
        /// applied. Next is a primed enemy hold's smoothed pose, which is yaw only. Last is the raw
        /// transform.
        /// </summary>
        private static void GetApparatusPose(LungProp apparatus, out Vector3 origin, out Quaternion rotation)
        {
            if (apparatus.isHeld && apparatus.playerHeldBy != null)
            {
                var player = apparatus.playerHeldBy;
                var holder = GameNetworkManager.Instance == null ||
                    player != GameNetworkManager.Instance.localPlayerController
                    ? player.serverItemHolder
                    : player.localItemHolder;
                if (holder != null)
                {
                    rotation = holder.rotation *
                        Quaternion.Euler(apparatus.itemProperties.rotationOffset);
                    origin = holder.position + holder.rotation * apparatus.itemProperties.positionOffset;
                    return;
                }
            }

            var apparatusId = GetApparatusNetworkId(apparatus);
            if (apparatusId != 0UL &&
                apparatusHolds.TryGetValue(apparatusId, out var hold) &&
                hold.Apparatus == apparatus &&
                hold.Primed)
            {
                origin = hold.SmoothPosition;
                rotation = Quaternion.Euler(0f, hold.SmoothYaw, 0f);
            }
            else
            {
                origin = apparatus.transform.position;
                rotation = apparatus.transform.rotation;
            }
        }

        private static Vector3 GetApparatusCenter(LungProp apparatus)
        {
            GetApparatusPose(apparatus, out var origin, out var rotation);
            return origin + rotation * GetApparatusShape(apparatus).LocalCenter;
        }

        private static Vector3 GetApparatusOriginForCenter(LungProp apparatus, Vector3 center, Quaternion rotation)
            => center - rotation * GetApparatusShape(apparatus).LocalCenter;

        /// <summary>
        /// Attachment point is the pose-adjusted bounds center plus the slot offset, laid out in
        /// the item's horizontal basis.
        /// </summary>
        private static Vector3 GetApparatusAttachmentPosition(LungProp apparatus, int slot)
        {
            GetApparatusPose(apparatus, out var origin, out var rotation);
            var shape = GetApparatusShape(apparatus);
            var center = origin + rotation * shape.LocalCenter;
            GetApparatusHorizontalBasis(apparatus, rotation, out var right, out var forward);
            return center + CalculateApparatusSlotOffset(shape.Extents, slot, right, forward);
        }

        /// <summary>
        /// Faces the bat horizontally toward the center. If the two points nearly coincide
        /// horizontally, it faces against the item's forward instead, which avoids LookRotation on
        /// a zero vector.
        /// </summary>
        private static Quaternion GetApparatusAttachmentRotation(LungProp apparatus, Vector3 position)
        {
            var center = GetApparatusCenter(apparatus);
            var direction = center - position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                GetApparatusPose(apparatus, out _, out var rotation);
                GetApparatusHorizontalBasis(apparatus, rotation, out _, out var forward);
                direction = -forward;
            }

            return Quaternion.LookRotation(direction.normalized, Vector3.up);
        }

        /// <summary>
        /// Lanes step 72 degrees, and each ring is turned a further 36 degrees, pushed 0.16 outward
        /// and lifted 0.08. For example, slot 0 with extents (0.5, 0.4, 0.3) gives a radius of
        /// 0.175 along right, lifted 0.18.
        /// </summary>
        private static Vector3 CalculateApparatusSlotOffset(Vector3 extents, int slot, Vector3 right, Vector3 forward)
        {
            slot = Mathf.Max(0, slot);
            var ring = slot / ApparatusSlotsPerRing;
            var lane = slot % ApparatusSlotsPerRing;
            var angle = (lane * 72f + ring * 36f) * Mathf.Deg2Rad;
            // The base radius is 35% of the larger horizontal extent, clamped to the range 0.12 to
            // 0.3 before the ring step is added.
            var radius = Mathf.Max(extents.x, extents.z);
            var horizontalRadius = Mathf.Clamp(
                radius * 0.35f,
                0.12f,
                0.3f) + ring * 0.16f;
            var upperSectionLift = Mathf.Max(0.04f, extents.y * 0.45f) + ring * 0.08f;

            return right * (Mathf.Cos(angle) * horizontalRadius) +
                forward * (Mathf.Sin(angle) * horizontalRadius) +
                Vector3.up * upperSectionLift;
        }

        /// <summary>
        /// For a player-held item the basis follows the holder's camera, so slots turn with where
        /// the player looks. Forward is flattened, falls back to world forward if nearly vertical,
        /// and right is up crossed with forward.
        /// </summary>
        private static void GetApparatusHorizontalBasis(LungProp apparatus, Quaternion rotation, out Vector3 right, out Vector3 forward)
        {
            forward = apparatus.isHeld && apparatus.playerHeldBy != null && apparatus.playerHeldBy.gameplayCamera != null
                ? apparatus.playerHeldBy.gameplayCamera.transform.forward
                : rotation * Vector3.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.forward;
            forward.Normalize();
            right = Vector3.Cross(Vector3.up, forward).normalized;
        }

        /// <summary>
        /// Unions the bounds of enabled, active mesh and skinned-mesh renderers, skipping objects
        /// named with a ScanNode prefix. If none qualify, it uses non-null prop colliders, and if
        /// there are none of those, a fixed 0.7 by 0.7 by 1.3 box at the item.
        /// </summary>
        private static Bounds GetApparatusWorldBounds(LungProp apparatus)
        {
            var renderers = apparatus.GetComponentsInChildren<Renderer>(true);
            var found = false;
            // The starting box is only a placeholder. The first qualifying renderer or collider
            // replaces it, so it never enlarges the result.
            var bounds = new Bounds(apparatus.transform.position, Vector3.one);

            foreach (var renderer in renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                if (!(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                    continue;
                if (renderer.transform.name.StartsWith("ScanNode", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            if (!found && apparatus.propColliders != null)
            {
                foreach (var collider in apparatus.propColliders)
                {
                    if (collider == null)
                        continue;
                    if (!found)
                    {
                        bounds = collider.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(collider.bounds);
                    }
                }
            }

            if (!found)
                bounds = new Bounds(apparatus.transform.position, new Vector3(0.7f, 0.7f, 1.3f));

            return bounds;
        }

        /// <summary>
        /// The flag makes entering the drain pose idempotent, so the animator is set and wing-flap
        /// tracking is turned off only once per entry.
        /// </summary>
        private void ApplyApparatusGroundDrainPose()
        {
            if (apparatusGroundPoseApplied)
                return;
            apparatusGroundPoseApplied = true;
            wingFlapTrackingActive = false;
            SetApparatusGroundDrainAnimation(true);
        }

        /// <summary>
        /// Leaving the drain pose does nothing unless the pose was actually applied.
        /// </summary>
        private void ClearApparatusGroundDrainPose()
        {
            if (!apparatusGroundPoseApplied)
                return;
            apparatusGroundPoseApplied = false;
            SetApparatusGroundDrainAnimation(false);
        }

        private void SetApparatusGroundDrainAnimation(bool draining)
        {
            // The TakingEnergy parameter is optional, so animators without it are left untouched.
            if (creatureAnimator != null && HasAnimatorParameter(creatureAnimator, "TakingEnergy"))
                creatureAnimator.SetBool("TakingEnergy", draining);
        }

        /// <summary>
        /// Keeps a standalone NavMeshAgent per flock, used for path queries from the apparatus's
        /// position, and copies the bat agent's area mask when there is one. An agent already on
        /// the mesh is left alone, unless forceReanchor is set and it has drifted more than 1.5
        /// units horizontally from nearPosition.
        /// </summary>
        private void EnsureApparatusNav(ApparatusFlock flock, Vector3 nearPosition, bool forceReanchor = false)
        {
            if (flock.NavObject == null)
            {
                var navObject = new GameObject("LightBatApparatusNav");
                var nav = navObject.AddComponent<NavMeshAgent>();
                nav.radius = 0.42f;
                nav.height = 1.1f;
                nav.baseOffset = 0f;
                nav.updatePosition = true;
                nav.updateRotation = false;
                nav.updateUpAxis = false;
                nav.acceleration = 24f;
                nav.angularSpeed = 360f;
                nav.stoppingDistance = 0.4f;
                nav.autoBraking = false;
                nav.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
                if (agent != null)
                {
                    nav.areaMask = agent.areaMask;
                }
                flock.NavObject = navObject;
                flock.Nav = nav;
                flock.NavReady = false;
            }

            if (flock.Nav == null)
            {
                flock.NavReady = false;
                return;
            }

            var wasReady = flock.NavReady && flock.Nav.isOnNavMesh;
            // For example, nextPosition 2 units from nearPosition forces a re-warp, while 1 unit
            // keeps the current placement.
            var needsReanchor = forceReanchor && wasReady &&
                HorizontalDistance(flock.Nav.nextPosition, nearPosition) > 1.5f;
            if (wasReady && !needsReanchor)
                return;

            // Samples within 6 units. The agent counts as ready only if the warp lands it on the
            // mesh, and ResetPath then drops any old path.
            if (NavMesh.SamplePosition(nearPosition, out var hit, 6f, flock.Nav.areaMask))
            {
                flock.Nav.Warp(hit.position);
                flock.NavReady = flock.Nav.isOnNavMesh;
                if (flock.NavReady)
                    flock.Nav.ResetPath();
            }
            else
            {
                flock.NavReady = false;
            }
        }

        /// <summary>
        /// Also runs when nothing was created, leaving all three nav fields cleared either way.
        /// </summary>
        private static void DestroyApparatusNav(ApparatusFlock flock)
        {
            if (flock.NavObject != null)
                UnityEngine.Object.Destroy(flock.NavObject);
            flock.NavObject = null;
            flock.Nav = null;
            flock.NavReady = false;
        }

        /// <summary>
        /// Chooses the reachable AI node that scores best. Nodes farther than maximumDistance + 3
        /// in a straight line are skipped before the costly path check, and the path length must
        /// fall between minimumDistance and maximumDistance. The score is path length plus a random
        /// 0 to 8 plus half the distance to the nearest player, minus 40 within 6 units of
        /// avoidPosition. For example, a 20-unit path with a player 10 away scores 25 to 33.
        /// </summary>
        private bool TryChooseApparatusDestination(
            ApparatusFlock flock,
            Vector3 origin,
            float minimumDistance,
            float maximumDistance,
            Vector3 avoidPosition,
            bool hasAvoidPosition,
            out Vector3 destination)
        {
            destination = origin;
            EnsureApparatusNav(flock, origin, true);
            if (!flock.NavReady || this.allAINodes == null || this.allAINodes.Length == 0)
                return false;

            var nav = flock.Nav;
            // The shared path object is reused for every candidate instead of being allocated each
            // time.
            var path = apparatusRoutePath;
            var bestScore = float.NegativeInfinity;
            var bestDestination = origin;
            var found = false;
            var nodeSearchDistance = maximumDistance + 3f;
            var nodeSearchDistanceSqr = nodeSearchDistance * nodeSearchDistance;

            foreach (var node in this.allAINodes)
            {
                if (node == null || !node.activeInHierarchy)
                    continue;
                if ((node.transform.position - origin).sqrMagnitude > nodeSearchDistanceSqr)
                    continue;
                if (!NavMesh.SamplePosition(node.transform.position, out var nodeHit, ApparatusDestinationSampleRadius, nav.areaMask))
                    continue;
                if (!nav.CalculatePath(nodeHit.position, path) || path.status != NavMeshPathStatus.PathComplete)
                    continue;

                var pathDistance = GetPathDistance(path);
                if (pathDistance < minimumDistance || pathDistance > maximumDistance)
                    continue;

                var score = pathDistance + UnityEngine.Random.Range(0f, 8f) +
                    (GetDistanceFromNearestPlayer(nodeHit.position) * 0.5f);
                if (hasAvoidPosition && HorizontalDistance(nodeHit.position, avoidPosition) < 6f)
                    score -= 40f;
                // Starting from negative infinity lets any valid node win, and on a tie the
                // earlier node is kept.
                if (score <= bestScore)
                    continue;

                bestScore = score;
                bestDestination = nodeHit.position;
                found = true;
            }

            // On failure the destination stays at origin.
            if (found)
                destination = bestDestination;
            return found;
        }

        /// <summary>
        /// Finds the horizontal distance to the nearest living, controlled player. It returns 0
        /// when there is no round or no such player, which adds no score bonus.
        /// </summary>
        private static float GetDistanceFromNearestPlayer(Vector3 position)
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null)
                return 0f;
            var closest = float.PositiveInfinity;
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead)
                    continue;
                closest = Mathf.Min(closest, HorizontalDistance(position, player.transform.position));
            }
            return float.IsPositiveInfinity(closest) ? 0f : closest;
        }
    }
}
