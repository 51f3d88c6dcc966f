/*
 * Lets a flock of these enemies act on an Apparatus in three stages: pulling the player who holds
 * it, hauling it along the NavMesh once it is set free, and draining its scrap value.
 * UpdateApparatusPull turns a NavMesh route from the holder toward a chosen destination into a
 * smoothed horizontal pull and writes it to the synced variables of the flock members this
 * instance owns. On each client, UpdateApparatusPlayerPull reads that synced pull and adds it,
 * plus a hover lift, to the local player's external forces. The hover state is kept per client in
 * static dictionaries that are swept by frame age. Hauling moves a NavMeshAgent and publishes the
 * carry pose, and SetDownApparatusAndDrain hands over to UpdateApparatusDrain. That method lowers
 * the scrap value over 12 seconds, mirrors it through ClientRpcs, and energizes the members when
 * it finishes.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        /// <summary>
        /// Each call refreshes the destination when needed, recomputes the route direction at a
        /// throttled rate, smooths it, and publishes the pull scaled by perched count and a
        /// start-up ramp. All of this state lives on the shared ApparatusFlock.
        /// </summary>
        private void UpdateApparatusPull(ApparatusFlock flock, int perched)
        {
            // With no perched bats or no holder, the pull is cleared and a zero vector is
            // published, so clients stop adding force.
            if (perched <= 0 || flock.Holder == null)
            {
                ClearApparatusPull(flock);
                return;
            }

            // ClearApparatusPull sets PullStartedAt to -1, so a negative value marks a fresh pull.
            // The ramp time is recorded here, and the old direction and destination are discarded.
            if (flock.PullStartedAt < 0f)
            {
                flock.PullStartedAt = Time.time;
                flock.PullDirection = Vector3.zero;
                flock.HasPullDestination = false;
                flock.NextPullDestinationAt = 0f;
            }

            PlayerControllerB holder = flock.Holder;
            Vector3 holderPosition = holder.transform.position;
            EnsureApparatusNav(flock, holderPosition, false);

            // A new destination is chosen when there is none, when the interval has elapsed, or
            // when the holder has come within 6 horizontal units of it. This keeps the target
            // ahead of the holder instead of letting the pull settle on a point that has been
            // reached.
            if (!flock.HasPullDestination ||
                Time.time >= flock.NextPullDestinationAt ||
                HorizontalDistance(holderPosition, flock.PullDestination) < 6f)
            {
                flock.NextPullDestinationAt = Time.time + ApparatusPullDestinationInterval;
                // The previous destination and its validity are passed in, and the result is
                // written back into the same field through the out parameter.
                flock.HasPullDestination = TryChooseApparatusDestination(
                    flock,
                    holderPosition,
                    14f,
                    80f,
                    flock.PullDestination,
                    flock.HasPullDestination,
                    out flock.PullDestination);
                // Zeroing NextPullRouteAt forces a path to the new destination on this same frame,
                // and the stale route direction is dropped.
                flock.NextPullRouteAt = 0f;
                flock.PullRouteDirection = Vector3.zero;
            }

            Vector3 direction = flock.PullRouteDirection;
            // The route is recomputed only at ApparatusPullRouteInterval spacing and only while
            // the agent is ready and on the NavMesh. Otherwise the cached PullRouteDirection is
            // reused.
            if (flock.HasPullDestination && flock.NavReady && flock.Nav.isOnNavMesh && Time.time >= flock.NextPullRouteAt)
            {
                flock.NextPullRouteAt = Time.time + ApparatusPullRouteInterval;
                NavMeshAgent nav = flock.Nav;
                if (NavMesh.SamplePosition(holderPosition, out NavMeshHit holderNavHit,
                        3f, nav.areaMask))
                {
                    // The agent is warped to the holder's nearest NavMesh point within 3 units, so
                    // the path starts at the holder. If sampling fails, the path starts from
                    // wherever the agent last was.
                    nav.Warp(holderNavHit.position);
                }
                direction = Vector3.zero;
                // A failed calculation or an invalid path leaves the direction at zero, which
                // sends it into the fallbacks below. Partial paths are still used.
                if (nav.CalculatePath(flock.PullDestination, apparatusRoutePath) &&
                    apparatusRoutePath.status != NavMeshPathStatus.PathInvalid)
                {
                    direction = GetFirstMeaningfulPathDirection(
                        apparatusRoutePath, holderPosition, 1.4f);
                }
                flock.PullRouteDirection = direction;
            }

            // Fallback order: route direction, then the straight horizontal line to the
            // destination, then away from the holder's facing, then world forward. This guarantees
            // a nonzero vector for Normalize.
            if (direction.sqrMagnitude < 0.01f && flock.HasPullDestination)
            {
                direction = flock.PullDestination - holderPosition;
                direction.y = 0f;
            }

            if (direction.sqrMagnitude < 0.01f)
            {
                direction = -holder.transform.forward;
                direction.y = 0f;
            }
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = Vector3.forward;
            }

            direction.Normalize();
            // The factor 1 - e^(-6·dt) makes the smoothing frame-rate independent; at 60 fps it
            // moves about 0.095 of the way each frame. A near-zero stored direction, as after a
            // reset, snaps straight to the new one.
            flock.PullDirection = flock.PullDirection.sqrMagnitude < 0.01f
                ? direction
                : Vector3.Slerp(flock.PullDirection, direction,
                    1f - Mathf.Exp(-6f * Time.deltaTime)).normalized;

            // Doors are scanned from 0.6 units above the holder's feet along the smoothed pull
            // direction.
            OpenApparatusDoorsAhead(holderPosition + Vector3.up * 0.6f,
                flock.PullDirection, ApparatusDoorScanDistance);

            // The smoothstep curve eases the pull in. A quarter of the way through the ramp time
            // gives 0.0625·2.5 = 0.156, and halfway gives exactly 0.5.
            float ramp = Mathf.Clamp01((Time.time - flock.PullStartedAt) / ApparatusPullRampTime);
            ramp = ramp * ramp * (3f - 2f * ramp);
            // For example, three perched bats at full ramp give 1.9, which is then capped at
            // ApparatusMaximumPull.
            float magnitude = Mathf.Min(GetApparatusPullMagnitude(perched) * ramp, ApparatusMaximumPull);

            PublishApparatusPull(flock, flock.PullDirection * magnitude);
        }

        /// <summary>
        /// Extra perched bats add strength in uneven steps (+0.5, +0.7, +0.6, +0.6), with five or
        /// more sharing the top value and zero or fewer giving no pull.
        /// </summary>
        private static float GetApparatusPullMagnitude(int perched)
        {
            switch (perched)
            {
                case 1: return 0.7f;
                case 2: return 1.2f;
                case 3: return 1.9f;
                case 4: return 2.5f;
                default: return perched > 0 ? 3.1f : 0f;
            }
        }

        /// <summary>
        /// Resetting PullStartedAt to -1 makes the next UpdateApparatusPull restart the ramp from
        /// zero.
        /// </summary>
        private static void ClearApparatusPull(ApparatusFlock flock)
        {
            flock.PullStartedAt = -1f;
            flock.PullDirection = Vector3.zero;
            flock.HasPullDestination = false;
            PublishApparatusPull(flock, Vector3.zero);
        }

        private static void PublishApparatusPull(ApparatusFlock flock, Vector3 pull)
        {
            // A change counts as new when it moves at least 0.02 units (the square root of
            // 0.0004). Smaller changes are still written to any member whose value differs, such
            // as one added since the last publish.
            bool published = (flock.PublishedPull - pull).sqrMagnitude >= 0.0004f;
            flock.PublishedPull = pull;
            foreach (LightBatAI member in flock.Members)
            {
                // Only members this instance owns and that are spawned are written. Null entries
                // are skipped.
                if (member == null || !member.IsOwner || !member.IsSpawned) continue;
                if (!published && member.syncedApparatusPull.Value == pull) continue;
                member.syncedApparatusPull.Value = pull;
            }
        }

        private void UpdateApparatusPlayerPull()
        {
            // Runs on every client but acts only on the local player while the synced phase is
            // Perched, the phase the flock publishes while a player holds the Apparatus.
            if (isEnemyDead || syncedApparatusPhase.Value != (int)ApparatusPhase.Perched ||
                syncedApparatusPerchedCount.Value <= 0 || GameNetworkManager.Instance == null) return;

            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player == null || player.isPlayerDead || player.inSpecialInteractAnimation ||
                player.isClimbingLadder || !TryGetSyncedApparatus(out LungProp apparatus) ||
                !ApparatusIsPlayerHeld(apparatus) ||
                apparatus.playerHeldBy != player) return;

            // Every flock member runs this on each client with the same synced values. Keying the
            // last applied frame by the Apparatus network id lets only the first member per frame
            // add force, instead of each member stacking another copy.
            if (!apparatus.TryGetComponent(out NetworkObject apparatusObject)) return;
            ulong apparatusId = apparatusObject.NetworkObjectId;
            int playerFrame = Time.frameCount;
            if (apparatusPullFrame.TryGetValue(apparatusId, out int appliedFrame) &&
                appliedFrame == playerFrame) return;
            apparatusPullFrame[apparatusId] = playerFrame;

            Vector3 localPull = syncedApparatusPull.Value;
            // The vertical part is dropped because the lift computed next supplies the vertical
            // force on its own.
            localPull.y = 0f;
            float lift = UpdateApparatusLift(player, syncedApparatusPerchedCount.Value,
                localPull, playerFrame, out bool liftAirborne);
            // While the player is hovering, the horizontal pull is boosted by 1.35 and then
            // capped. A pull of length 2 becomes 2.7 before the ApparatusMaximumAirbornePull
            // clamp.
            if (liftAirborne)
            {
                localPull = Vector3.ClampMagnitude(
                    localPull * 1.35f,
                    ApparatusMaximumAirbornePull);
            }
            player.externalForces += new Vector3(localPull.x, lift, localPull.z);
        }

        /// <summary>
        /// Keeps one hover state per client id and returns a vertical force that springs the player
        /// toward a target height. The out flag tells the caller whether the hover is holding. Lift
        /// needs at least four perched bats, and the player must not be in the ship room, on a
        /// ladder, in a special animation or dead; otherwise the state is released.
        /// </summary>
        private static float UpdateApparatusLift(
            PlayerControllerB player, int perched, Vector3 pull, int frame, out bool airborne)
        {
            airborne = false;
            bool valid = perched >= 4 && !player.isInHangarShipRoom &&
                !player.isClimbingLadder && !player.inSpecialInteractAnimation &&
                !player.isPlayerDead;
            if (!valid)
            {
                ReleaseApparatusLift(player);
                return 0f;
            }

            ulong clientId = player.playerClientId;
            Vector3 foot = player.transform.position;
            bool restarted = false;
            // A first-time state is created and EnsureApparatusHoldDriver is called. A gap of more
            // than one frame since the last touch counts as a restart, so the hold flag and the
            // ground reference are reset.
            if (!apparatusLiftStates.TryGetValue(clientId, out ApparatusLiftState state))
            {
                state = new ApparatusLiftState();
                apparatusLiftStates[clientId] = state;
                restarted = true;
                EnsureApparatusHoldDriver();
            }
            else if (frame - state.TouchedFrame > 1)
            {
                restarted = true;
                state.HoldingVertical = false;
                state.HasGround = false;
            }

            state.TouchedFrame = frame;
            bool foundGround = TryFindApparatusLiftGround(foot, out float measuredGround);
            // The first ground reading is taken as is. Later readings move toward the measurement
            // at ApparatusLiftGroundTrackRate per second, so a step or gap passing underneath does
            // not jerk the target height.
            if (foundGround)
            {
                state.GroundY = state.HasGround
                    ? Mathf.MoveTowards(state.GroundY, measuredGround, ApparatusLiftGroundTrackRate * Time.deltaTime)
                    : measuredGround;
                state.HasGround = true;
            }
            if (restarted)
            {
                // Seeding the height from the measured clearance, clamped to [0,
                // 1.15], lets a player who is already off the ground carry on
                // smoothly instead of dropping to zero first.
                state.Height = state.HasGround
                    ? Mathf.Clamp(foot.y - state.GroundY, 0f, 1.15f)
                    : 0f;
            }
            float target;
            // With no ground under the player the target is 0, so the hover winds down.
            if (!foundGround)
            {
                target = 0f;
            }
            else
            {
                float ceiling = MeasureApparatusLiftCeiling(player, foot,
                    ResolveApparatusLiftDirection(player, pull));
                // Target height is the headroom minus 2.6 for the body and 0.3 spare. For example,
                // ground 0 and ceiling 5 give 2.1, which is then capped at 1.15.
                // Anything under 0.2 becomes 0 so the player never hovers a few centimetres up.
                target = Mathf.Min(1.15f, ceiling - state.GroundY - ApparatusLiftPlayerHeight - ApparatusLiftCeilingMargin);
                if (target < ApparatusLiftMinimumHeight)
                {
                    target = 0f;
                }
            }
            // Height approaches the target at separate rise and fall rates per second.
            state.Height = Mathf.MoveTowards(state.Height, target,
                (target > state.Height ? ApparatusLiftRiseRate : ApparatusLiftFallRate) * Time.deltaTime);
            // When both height and target are effectively zero, the hover ends. If it was holding,
            // the fall counters are cleared once more so the player lands without accumulated
            // fall.
            if (state.Height <= 0.01f && target <= 0f)
            {
                if (state.HoldingVertical)
                {
                    state.HoldingVertical = false;
                    NeutralizePlayerFall(player);
                }
                return 0f;
            }

            state.HoldingVertical = true;
            airborne = true;
            // Fall values are cleared on every hovering frame, so the hover never builds fall
            // speed or fall damage.
            NeutralizePlayerFall(player);

            // Without a ground reference clearance cannot be measured, so no vertical force is
            // returned, although the fall has still been neutralized.
            if (!state.HasGround)
            {
                return 0f;
            }

            // This is a proportional spring. With a target height of 1.0 and feet 0.6 above
            // ground, the force is 0.4 times ApparatusLiftStiffness, clamped to
            // ±ApparatusLiftMaximumVerticalSpeed. Above the target it turns negative.
            float currentClearance = foot.y - state.GroundY;
            return Mathf.Clamp((state.Height - currentClearance) * ApparatusLiftStiffness,
                -ApparatusLiftMaximumVerticalSpeed, ApparatusLiftMaximumVerticalSpeed);
        }

        /// <summary>
        /// Chooses the direction for the ceiling probe: the normalized horizontal pull plus the
        /// player's own movement direction weighted by 1.5, once their horizontal speed exceeds
        /// 0.2. With the pull toward +x and movement toward +z, the sum (1,0,1.5) normalizes to
        /// about (0.55,0,0.83). If both are absent, the player's facing is used, then world
        /// forward.
        /// </summary>
        private static Vector3 ResolveApparatusLiftDirection(PlayerControllerB player, Vector3 pull)
        {
            Vector3 horizontal = pull;
            horizontal.y = 0f;
            if (horizontal.sqrMagnitude > 0.0001f)
            {
                horizontal.Normalize();
            }
            else
            {
                horizontal = Vector3.zero;
            }

            Vector3 movement;
            if (player.thisController != null)
            {
                movement = player.thisController.velocity;
                movement.y = 0f;
                if (movement.sqrMagnitude > 0.04f)
                {
                    horizontal += movement.normalized * 1.5f;
                }
            }

            if (horizontal.sqrMagnitude > 0.0001f)
            {
                return horizontal.normalized;
            }
            movement = player.transform.forward;
            movement.y = 0f;
            return movement.sqrMagnitude > 0.0001f ? movement.normalized : Vector3.forward;
        }

        /// <summary>
        /// Dropping the state lets the next lift start fresh. If the state was holding, the fall
        /// counters are cleared so the drop after release starts from zero.
        /// </summary>
        private static void ReleaseApparatusLift(PlayerControllerB player)
        {
            if (!apparatusLiftStates.TryGetValue(player.playerClientId, out ApparatusLiftState state)) return;
            apparatusLiftStates.Remove(player.playerClientId);
            if (state.HoldingVertical)
            {
                NeutralizePlayerFall(player);
            }
        }

        private static void NeutralizePlayerFall(PlayerControllerB player)
        {
            player.fallValue = 0f;
            player.fallValueUncapped = 0f;
            player.takingFallDamage = false;
        }

        /// <summary>
        /// Casts down from 0.3 above the feet and keeps the highest world hit, so the surface
        /// directly underfoot wins over floors further down. On a miss, groundY stays at foot
        /// height and false is returned. Hits are limited by the size of the shared
        /// apparatusLiftProbeHits buffer.
        /// </summary>
        private static bool TryFindApparatusLiftGround(Vector3 foot, out float groundY)
        {
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.AllLayers;
            groundY = foot.y;
            int count = Physics.RaycastNonAlloc(foot + Vector3.up * 0.3f,
                Vector3.down, apparatusLiftProbeHits, ApparatusLiftGroundProbe,
                mask, QueryTriggerInteraction.Ignore);
            bool found = false;
            float highest = float.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = apparatusLiftProbeHits[i];
                if (!ApparatusLiftProbeHitIsWorld(hit)) continue;
                if (hit.point.y <= highest) continue;
                highest = hit.point.y;
                found = true;
            }
            if (found) groundY = highest;
            return found;
        }

        /// <summary>
        /// A forward ray at body-radius height finds how far ahead is free, pulled back by 0.15.
        /// Three upward sphere casts then run at 0, half and all of that distance. The lowest
        /// contact top (origin + distance + radius) becomes the ceiling; with no hits it defaults
        /// to forwardHeight + ApparatusLiftProbeCeiling. For example, radius 0.4 with 2 free units
        /// ahead casts from 0.5 above the feet at 0, 1 and 2 units out.
        /// </summary>
        private static float MeasureApparatusLiftCeiling(
            PlayerControllerB player, Vector3 foot, Vector3 direction)
        {
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.AllLayers;
            float radius = player.thisController != null
                ? Mathf.Clamp(player.thisController.radius, 0.2f, 0.8f)
                : 0.5f;
            float forwardHeight = foot.y + radius + 0.1f;
            float measuredForward = ApparatusLiftProbeAhead;
            if (Physics.Raycast(new Vector3(foot.x, forwardHeight, foot.z), direction,
                    out RaycastHit forwardHit, ApparatusLiftProbeAhead, mask,
                    QueryTriggerInteraction.Ignore))
            {
                measuredForward = Mathf.Max(0f, forwardHit.distance - 0.15f);
            }

            float headroom = forwardHeight + ApparatusLiftProbeCeiling;
            for (int step = 0; step <= 2; step++)
            {
                Vector3 origin = foot +
                    direction * (measuredForward * step * 0.5f) +
                    Vector3.up * (radius + 0.1f);
                int count = Physics.SphereCastNonAlloc(origin, radius, Vector3.up,
                    apparatusLiftProbeHits, ApparatusLiftProbeCeiling,
                    mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = apparatusLiftProbeHits[i];
                    if (!ApparatusLiftProbeHitIsWorld(hit)) continue;
                    headroom = Mathf.Min(headroom, origin.y + hit.distance + radius);
                }
            }
            return headroom;
        }

        /// <summary>
        /// Colliders under a GrabbableObject or a PlayerControllerB are ignored, so players,
        /// including the one being lifted, and items never count as floor or ceiling. Results are
        /// cached by collider instance id.
        /// </summary>
        private static bool ApparatusLiftProbeHitIsWorld(RaycastHit hit)
        {
            if (hit.collider == null) return false;
            int key = hit.collider.GetInstanceID();
            if (apparatusLiftProbeWorldColliders.TryGetValue(key, out bool cached))
            {
                return cached;
            }
            bool world = hit.collider.GetComponentInParent<GrabbableObject>() == null &&
                         hit.collider.GetComponentInParent<PlayerControllerB>() == null;
            apparatusLiftProbeWorldColliders[key] = world;
            return world;
        }

        /// <summary>
        /// Removes states left untouched for more than ApparatusLiftExpiryFrames. Keys are
        /// collected into a separate buffer first, because a Dictionary cannot be modified while it
        /// is being enumerated. Unlike ReleaseApparatusLift, this sweep does not clear fall values.
        /// The collider cache is emptied only once no states remain.
        /// </summary>
        private static void ExpireApparatusLiftStates()
        {
            if (apparatusLiftStates.Count == 0)
            {
                if (apparatusLiftProbeWorldColliders.Count > 0)
                {
                    apparatusLiftProbeWorldColliders.Clear();
                }
                return;
            }
            apparatusLiftSweepBuffer.Clear();
            foreach (KeyValuePair<ulong, ApparatusLiftState> entry in apparatusLiftStates)
            {
                if (Time.frameCount - entry.Value.TouchedFrame > ApparatusLiftExpiryFrames)
                    apparatusLiftSweepBuffer.Add(entry.Key);
            }
            foreach (ulong key in apparatusLiftSweepBuffer)
            {
                apparatusLiftStates.Remove(key);
            }
            apparatusLiftSweepBuffer.Clear();
        }

        /// <summary>
        /// Snapshots the haul origin, timers, replan counter and current carry pose. The height
        /// starts at 2.25, the same cap UpdateApparatusHaul uses. If no destination is found, the
        /// origin is stored but HasHaulDestination stays false, so the haul can end only by timeout
        /// or displacement. The carry pose is force-published right after the phase switch.
        /// </summary>
        private void BeginApparatusHaul(ApparatusFlock flock)
        {
            LungProp apparatus = flock.Apparatus;
            Vector3 origin = GetApparatusCenter(apparatus);
            EnsureApparatusNav(flock, origin, true);
            flock.HaulOrigin = origin;
            flock.HaulStartedAt = Time.time;
            flock.HaulProgressAt = Time.time;
            flock.HaulProgressPosition = origin;
            flock.NextHaulReplanAt = 0f;
            flock.HaulReplanCount = 0;
            flock.HaulHeight = 2.25f;
            flock.CarryPosition = apparatus.transform.position;
            flock.CarryFacing = apparatus.transform.forward;
            flock.CarryYaw = apparatus.transform.eulerAngles.y;
            flock.HasHaulDestination = TryChooseApparatusDestination(flock, origin,
                14.400001f, 72f,
                origin, true, out flock.HaulDestination);
            if (!flock.HasHaulDestination)
            {
                flock.HaulDestination = origin;
            }

            SetApparatusPhase(flock, ApparatusPhase.Hauling);
            PublishApparatusCarry(flock, true);
        }

        private void UpdateApparatusHaul(ApparatusFlock flock, int perched)
        {
            if (perched <= 0)
            {
                SetDownApparatusAndDrain(flock);
                return;
            }

            // If the agent cannot be made ready around the carry position, the Apparatus is set
            // down and draining starts.
            EnsureApparatusNav(flock, flock.CarryPosition, false);
            if (!flock.NavReady)
            {
                SetDownApparatusAndDrain(flock);
                return;
            }

            NavMeshAgent nav = flock.Nav;
            nav.speed = 4.5f;
            // Speed and destination are reapplied on every call, not only when the haul begins.
            if (flock.HasHaulDestination)
                nav.SetDestination(flock.HaulDestination);
            // The agent's nextPosition stands for the flock on the floor. Steering aims at the
            // next path corner, or follows the agent's velocity when it has no path.
            Vector3 flockPosition = nav.nextPosition;
            Vector3 steering = nav.hasPath
                ? nav.steeringTarget - flockPosition
                : nav.velocity;
            steering.y = 0f;
            OpenApparatusDoorsAhead(flockPosition + Vector3.up * 0.7f,
                steering.sqrMagnitude > 0.01f ? steering : nav.velocity,
                ApparatusDoorScanDistance);

            float traveledDistance = HorizontalDistance(flockPosition, flock.HaulOrigin);
            bool arrived = flock.HasHaulDestination &&
                HorizontalDistance(flockPosition, flock.HaulDestination) <= ApparatusHaulArriveDistance;
            // Any move of at least 0.3 horizontal units from the last progress mark resets the
            // stall clock.
            bool progressedNow = HorizontalDistance(flockPosition, flock.HaulProgressPosition) >= 0.3f;
            if (progressedNow)
            {
                flock.HaulProgressPosition = flockPosition;
                flock.HaulProgressAt = Time.time;
            }

            bool stalled = !arrived &&
                Time.time - flock.HaulProgressAt >= ApparatusHaulStallTime;
            // A stall triggers at most one replan per cooldown. The replan resets the stall clock,
            // clears the path and picks a new destination 8 to 72 from the current spot, keeping
            // the old one if none is found. After eight replans, the haul gives up only once the
            // minimum displacement from the origin has been reached.
            if (stalled && Time.time >= flock.NextHaulReplanAt)
            {
                flock.NextHaulReplanAt = Time.time + ApparatusHaulReplanCooldown;
                flock.HaulProgressAt = Time.time;
                flock.HaulReplanCount++;
                nav.ResetPath();
                if (TryChooseApparatusDestination(flock, flockPosition,
                        8f,
                        72f,
                        flock.HaulDestination, flock.HasHaulDestination,
                        out Vector3 replacement))
                {
                    flock.HaulDestination = replacement;
                    flock.HasHaulDestination = true;
                }

                if (flock.HaulReplanCount >= 8 && traveledDistance >= ApparatusHaulMinimumDisplacement)
                {
                    SetDownApparatusAndDrain(flock);
                    return;
                }
            }

            // The haul ends on arrival, on the overall timeout, or, when there is no destination,
            // once the flock has moved at least the minimum displacement.
            if (arrived || Time.time - flock.HaulStartedAt >= ApparatusHaulTimeout ||
                (!flock.HasHaulDestination && traveledDistance >= ApparatusHaulMinimumDisplacement))
            {
                SetDownApparatusAndDrain(flock);
                return;
            }

            // Carry height follows overhead clearance, capped at 2.25 and changing at 3.5 units
            // per second. A ceiling hit 2.5 above the probe gives 1.95, so the height eases from
            // 2.25 to 1.95 in about 0.09 s. With no hit, the probe returns 4, which the cap
            // reduces to 2.25.
            float desiredHeight = ProbeApparatusCarryClearance(flockPosition);
            float targetHeight = Mathf.Min(2.25f, desiredHeight);
            flock.HaulHeight = Mathf.MoveTowards(flock.HaulHeight, targetHeight,
                3.5f * Time.deltaTime);

            // The hold point is where the Apparatus centre should be. It is converted to a
            // transform position using the current carry yaw, then approached at a rate of 1 -
            // e^(-16·dt).
            Vector3 held = flockPosition + Vector3.up * flock.HaulHeight;
            Vector3 targetPosition = GetApparatusOriginForCenter(
                flock.Apparatus, held, Quaternion.Euler(0f, flock.CarryYaw, 0f));
            flock.CarryPosition = Vector3.Lerp(flock.CarryPosition, targetPosition,
                1f - Mathf.Exp(-16f * Time.deltaTime));

            // Facing updates only while the agent moves faster than 0.2, so the Apparatus keeps
            // its last heading when stopped.
            Vector3 headingSource = nav.velocity;
            headingSource.y = 0f;
            if (headingSource.sqrMagnitude > 0.04f)
            {
                flock.CarryFacing = headingSource.normalized;
            }
            if (flock.CarryFacing.sqrMagnitude > 0.01f)
            {
                flock.CarryYaw = Mathf.LerpAngle(flock.CarryYaw,
                    Quaternion.LookRotation(flock.CarryFacing, Vector3.up).eulerAngles.y,
                    1f - Mathf.Exp(-6f * Time.deltaTime));
            }

            PublishApparatusCarry(flock, false);
        }

        /// <summary>
        /// Casts up to 4 units from 0.2 above the floor and keeps 0.55 of margin below any hit,
        /// never returning less than 0.5. With no hit it returns 4.
        /// </summary>
        private static float ProbeApparatusCarryClearance(Vector3 floorPosition)
        {
            int mask = StartOfRound.Instance != null
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : Physics.AllLayers;
            if (Physics.Raycast(floorPosition + Vector3.up * 0.2f,
                    Vector3.up, out RaycastHit hit, 4f,
                    mask, QueryTriggerInteraction.Ignore))
            {
                return Mathf.Max(0.5f, hit.distance - 0.55f);
            }
            return 4f;
        }

        /// <summary>
        /// Writes are throttled by ApparatusCarryPublishInterval unless forced. CarryTick
        /// increments once per publish and is written with the position and yaw to each owned,
        /// spawned member.
        /// </summary>
        private static void PublishApparatusCarry(ApparatusFlock flock, bool force)
        {
            if (!force && Time.time < flock.NextCarryPublishAt) return;
            flock.NextCarryPublishAt = Time.time + ApparatusCarryPublishInterval;
            flock.CarryTick++;
            foreach (LightBatAI member in flock.Members)
            {
                if (member == null || !member.IsOwner || !member.IsSpawned) continue;
                member.syncedApparatusCarryPosition.Value = flock.CarryPosition;
                member.syncedApparatusCarryYaw.Value = flock.CarryYaw;
                member.syncedApparatusCarryTick.Value = flock.CarryTick;
            }
        }

        private void SetDownApparatusAndDrain(ApparatusFlock flock)
        {
            // Custody is released before the phase switches to Draining.
            ReleaseApparatusCustody(flock, true);
            SetApparatusPhase(flock, ApparatusPhase.Draining);
        }

        /// <summary>
        /// Progress is stored per Apparatus network id, outside any flock, so a later flock resumes
        /// it. The target is rolled once and never exceeds the current value: with a scrap value of
        /// 20 and a roll of 35, the target becomes 20 and nothing is drained.
        /// </summary>
        private static ApparatusDrainProgress GetApparatusDrainProgress(ulong apparatusId,
            LungProp apparatus)
        {
            if (apparatusDrainProgress.TryGetValue(apparatusId, out ApparatusDrainProgress progress))
                return progress;

            int start = Mathf.Max(0, apparatus.scrapValue);
            int target = Random.Range(ApparatusFinalScrapMinimum, ApparatusFinalScrapMaximumExclusive);
            if (start < target) target = start;
            progress = new ApparatusDrainProgress { Elapsed = 0f, StartValue = start, TargetValue = target };
            apparatusDrainProgress[apparatusId] = progress;
            return progress;
        }

        private void UpdateApparatusDrain(ApparatusFlock flock, int perched)
        {
            LungProp apparatus = flock.Apparatus;
            if (apparatus == null)
            {
                EndApparatusFlock(flock, false, false);
                return;
            }
            // With no perched bats, the flock waits 6 seconds after entering the phase and then
            // ends without success. Stored progress is kept, so a later drain continues from its
            // Elapsed time.
            if (perched <= 0)
            {
                if (Time.time - flock.PhaseEnteredAt >= 6f)
                {
                    EndApparatusFlock(flock, false, false);
                }
                return;
            }

            ApparatusDrainProgress progress = GetApparatusDrainProgress(flock.ApparatusId, apparatus);
            // An Apparatus that was already fully drained ends the flock as successful straight
            // away.
            if (progress.Completed)
            {
                EndApparatusFlock(flock, true, false);
                return;
            }

            flock.DrainActive = true;
            float duration = 12f;
            progress.Elapsed += Time.deltaTime;
            flock.DrainElapsed = progress.Elapsed;
            // t is the remaining fraction, going from 1 to 0 over 12 seconds. With start 100,
            // target 10 and 3 s elapsed, t = 0.75 and Lerp gives 77.5, which rounds to 78.
            float t = 1f - Mathf.Clamp01(progress.Elapsed / duration);
            int visualScrap = Mathf.Max(progress.TargetValue,
                Mathf.RoundToInt(Mathf.Lerp(progress.TargetValue, progress.StartValue, t)));
            if (progress.Elapsed < duration)
            {
                // Intermediate values are applied locally and sent to clients at most once per
                // ApparatusDrainSyncInterval.
                if (Time.time >= flock.NextDrainSyncAt)
                {
                    flock.NextDrainSyncAt = Time.time + ApparatusDrainSyncInterval;
                    ApplyApparatusDrainValue(apparatus, visualScrap, t);
                    if (apparatus.TryGetComponent(out NetworkObject apparatusObject))
                    {
                        SyncApparatusDrainValueClientRpc(
                            new NetworkObjectReference(apparatusObject), visualScrap, t);
                    }
                }
                return;
            }

            // DrainCompleted stops the completion steps from running twice for the same flock.
            if (flock.DrainCompleted) return;

            flock.DrainCompleted = true;
            progress.Completed = true;
            int finalScrap = progress.TargetValue;
            // The final value and a light level of zero are applied locally, mirrored to clients,
            // announced to them, and followed by the completion sound.
            ApplyApparatusDrainValue(apparatus, finalScrap, 0f);
            if (apparatus.TryGetComponent(out NetworkObject depletedObject))
            {
                NetworkObjectReference reference = new NetworkObjectReference(depletedObject);
                SyncApparatusDrainValueClientRpc(reference, finalScrap, 0f);
                AnnounceApparatusDrainCompleteClientRpc(reference);
            }
            PlayApparatusDrainCompleteSound(apparatus);

            // If the persistent depleted state cannot be spawned, the error is logged and the
            // state is applied directly to this Apparatus.
            if (!DepletedApparatusRegistry.SpawnState(apparatus, finalScrap))
            {
                Plugin.Logger.LogError("Could not spawn the persistent depleted Apparatus state.");
                DepletedApparatusRegistry.ApplyState(apparatus, finalScrap);
            }
            // Every surviving member is energized before the flock ends as successful.
            foreach (LightBatAI member in flock.Members)
            {
                if (member != null && !member.isEnemyDead)
                {
                    member.ActivateEnergizedState();
                }
            }
            EndApparatusFlock(flock, true, false);
        }

        /// <summary>
        /// Clients that are not the server apply the value sent to them; the server already applied
        /// it before sending. Unresolved references or objects without a LungProp are ignored.
        /// </summary>
        [ClientRpc]
        private void SyncApparatusDrainValueClientRpc(
            NetworkObjectReference apparatusReference, int scrapValue, float remaining)
        {
            if (!IsServer && apparatusReference.TryGet(out NetworkObject apparatusObject) &&
                apparatusObject.TryGetComponent(out LungProp apparatus))
            {
                ApplyApparatusDrainValue(apparatus, scrapValue, remaining);
            }
        }

        [ClientRpc]
        private void AnnounceApparatusDrainCompleteClientRpc(
            NetworkObjectReference apparatusReference)
        {
            if (!IsServer && apparatusReference.TryGet(out NetworkObject apparatusObject) &&
                apparatusObject.TryGetComponent(out LungProp apparatus))
            {
                PlayApparatusDrainCompleteSound(apparatus);
            }
        }

        /// <summary>
        /// announcedApparatusDrains.Add returns false for an id already recorded, so the sound
        /// plays at most once per Apparatus. It plays through the Apparatus AudioSource and is
        /// relayed to walkie-talkies, or falls back to PlayClipAtPoint when there is no source.
        /// </summary>
        private static void PlayApparatusDrainCompleteSound(LungProp apparatus)
        {
            AudioClip clip = Plugin.ApparatusDrainCompleteSFX;
            if (clip == null || apparatus == null ||
                !apparatus.TryGetComponent(out NetworkObject apparatusObject)) return;

            // Record the network identity once per completed charge so
            // the one-shot remains both non-overlapping and non-doubled.
            if (!announcedApparatusDrains.Add(apparatusObject.NetworkObjectId)) return;

            AudioSource source = apparatus.GetComponent<AudioSource>();
            if (source != null)
            {
                source.PlayOneShot(clip);
                WalkieTalkie.TransmitOneShotAudio(source, clip, 1f);
            }
            else
            {
                AudioSource.PlayClipAtPoint(clip, apparatus.transform.position);
            }
        }

        /// <summary>
        /// Negative values are raised to 0, and the light level follows the remaining fraction.
        /// </summary>
        private static void ApplyApparatusDrainValue(
            LungProp apparatus, int scrapValue, float remaining)
        {
            if (apparatus == null) return;
            apparatus.SetScrapValue(Mathf.Max(0, scrapValue));
            SetApparatusLightLevel(apparatus, remaining);
        }
    }
}
