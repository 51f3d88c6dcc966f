/*
 * Chooses, approaches, perches on and drains light sources for a bat enemy, and also drives its
 * flight from an attacker and the lock that pins a raided flashlight. Target choice reads a
 * time-cached scan of grabbable items, tries unheld flashlights and item lamps before powered
 * facility lights, and ranks candidates by navmesh path length after a cheap straight-line
 * prefilter. The per-frame handlers for flying, perching and draining hand off through
 * TransitionTo and fall back to ReturnToSearch once a target stops passing TargetIsValid.
 * Flashlight locks live in a static set of instance IDs shared by every bat; a lock is applied
 * locally, then relayed through a server RPC to a client RPC so each peer updates its own set.
 * Synced network references to raid and burn lights are resolved on demand and, for burn lights,
 * kept in cached fields.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LightBat;

// AI state machine, targeting, movement and draining logic for light bats.
public sealed partial class LightBatAI : EnemyAI
{
    /// <summary>
    /// Undoes a flashlight attachment in three steps: unlock the flashlight, clear the cached and
    /// synced references, then call CancelActiveDrainServerRpc. The flashlight comes from the
    /// cache, or from the synced reference when the cache is empty.
    /// </summary>
    private void ReleaseOrphanedRaidAttachment()
    {
        // Non-owners leave every field untouched, so only the owning peer performs the release.
        if (!IsOwner)
        {
            return;
        }

        FlashlightItem raidFlashlight = cachedRaidFlashlight;
        // The synced lookup runs only when nothing is cached, so a cached flashlight always wins.
        if (raidFlashlight == null && TryGetSyncedRaidFlashlight(out FlashlightItem syncedFlashlight))
        {
            raidFlashlight = syncedFlashlight;
        }
        if (raidFlashlight != null)
        {
            SetRaidFlashlightLocked(raidFlashlight, false);
        }

        // The references are cleared only after the unlock above, which needed the flashlight to
        // find its instance ID.
        cachedRaidFlashlight = null;
        if (IsSpawned)
        {
            // The network variable is written only while the object is spawned.
            syncedRaidFlashlight.Value = default;
        }
        CancelActiveDrainServerRpc();
    }

    private bool TryGetSyncedRaidFlashlight(out FlashlightItem flashlight)
    {
        // The raid volunteer knows its flashlight directly; everyone else
        // resolves it from the synced network reference.
        if (activeFlashlightRaid != null
            && isFlashlightRaidVolunteer
            && activeFlashlightRaid.Flashlight != null)
        {
            flashlight = activeFlashlightRaid.Flashlight;
            return true;
        }

        flashlight = null;
        // Outside a spawned, listening session the lookup is skipped and the method returns false
        // with a null flashlight.
        if (!IsSpawned || NetworkManager.Singleton == null
            || !NetworkManager.Singleton.IsListening)
        {
            return false;
        }

        // All three steps must succeed. Unlike the burn lookups below, this result is not cached,
        // so each call resolves the reference again.
        return syncedRaidFlashlight.Value.TryGet(out NetworkObject networkObject)
            && networkObject != null
            && networkObject.TryGetComponent(out flashlight);
    }

    private bool TryGetSyncedBurnFlashlight(out FlashlightItem flashlight)
    {
        // While cachedBurnFlashlight is set, the synced reference is not read at all, so the
        // cached value is returned even if the network value has since changed.
        if (cachedBurnFlashlight != null)
        {
            flashlight = cachedBurnFlashlight;
            return true;
        }

        flashlight = null;
        if (!IsSpawned || NetworkManager.Singleton == null
            || !NetworkManager.Singleton.IsListening)
        {
            return false;
        }

        bool resolved = syncedBurnFlashlight.Value.TryGet(out NetworkObject networkObject)
            && networkObject != null
            && networkObject.TryGetComponent(out flashlight);
        // Only a successful resolution is cached; a failure leaves the cache null so the next call
        // tries the network again.
        if (resolved)
        {
            cachedBurnFlashlight = flashlight;
        }
        return resolved;
    }

    private bool TryGetSyncedBurnLamp(out GrabbableObject lamp)
    {
        // Same cache-first pattern as the burn flashlight lookup, but for any grabbable lamp item.
        if (cachedBurnLamp != null)
        {
            lamp = cachedBurnLamp;
            return true;
        }

        lamp = null;
        if (!IsSpawned || NetworkManager.Singleton == null
            || !NetworkManager.Singleton.IsListening)
        {
            return false;
        }

        bool resolved = syncedBurnLamp.Value.TryGet(out NetworkObject networkObject)
            && networkObject != null
            && networkObject.TryGetComponent(out lamp);
        if (resolved)
        {
            cachedBurnLamp = lamp;
        }
        return resolved;
    }

    // Prefer the physical bulb when present so the bat attaches at the lens.
    private static Transform GetRaidAttachmentAnchor(FlashlightItem flashlight)
    {
        return flashlight.flashlightBulb != null
            ? flashlight.flashlightBulb.transform
            : flashlight.transform;
    }

    /// <summary>
    /// Returns a point 0.7 ahead of and 0.12 below the player's camera. For example, a camera at
    /// (0, 1.6, 0) looking along +z with +y up gives (0, 1.48, 0.7). Without a camera the point is
    /// 1.25 above the player's transform, and without a player it is Vector3.zero.
    /// </summary>
    private static Vector3 GetRaidDeploymentApproachPosition(PlayerControllerB player)
    {
        if (player != null && player.gameplayCamera != null)
        {
            Transform viewpoint = player.gameplayCamera.transform;
            return viewpoint.position + viewpoint.forward * 0.7f
                - viewpoint.up * 0.12f;
        }
        return player != null
            ? player.transform.position + Vector3.up * 1.25f
            : Vector3.zero;
    }

    private static Vector3 GetRaidAttachmentUp(FlashlightItem flashlight)
    {
        // Follow the carrier's view; fall back to world-up when nobody holds the light.
        if (flashlight.playerHeldBy != null && flashlight.playerHeldBy.gameplayCamera != null)
        {
            return flashlight.playerHeldBy.gameplayCamera.transform.up;
        }
        return Vector3.up;
    }

    /// <summary>
    /// Offsets the anchor forward along the lens by RaidFlashlightForwardOffset and along the
    /// carrier's view up by RaidFlashlightVerticalOffset, so the bat rides just in front of the
    /// bulb and stays level with the holder's view.
    /// </summary>
    private static Vector3 GetRaidAttachmentPosition(FlashlightItem flashlight)
    {
        Transform anchor = GetRaidAttachmentAnchor(flashlight);
        return anchor.position
            + anchor.forward * RaidFlashlightForwardOffset
            + GetRaidAttachmentUp(flashlight) * RaidFlashlightVerticalOffset;
    }

    /// <summary>
    /// Uses the negated anchor forward, so the bat's forward points back against the beam
    /// direction, toward the lens, with the same up vector as the position above.
    /// </summary>
    private static Quaternion GetRaidAttachmentRotation(FlashlightItem flashlight)
    {
        Transform anchor = GetRaidAttachmentAnchor(flashlight);
        return Quaternion.LookRotation(-anchor.forward, GetRaidAttachmentUp(flashlight));
    }

    // The shared lock set can hold stale entries, so confirm that a live bat
    // still holds the lock and drop the entry otherwise.
    internal static bool IsFlashlightInteractionLocked(FlashlightItem flashlight)
    {
        // A flashlight not in the set is unlocked at once, without checking any bat.
        if (flashlight == null
            || !lockedFlashlights.Contains(flashlight.GetInstanceID()))
        {
            return false;
        }

        // Each bat's check may resolve network references, so the cost grows with the number of
        // live bats.
        for (int index = 0; index < liveBats.Count; index++)
        {
            LightBatAI bat = liveBats[index];
            if (bat != null && bat.IsActivelyLockingFlashlight(flashlight))
            {
                return true;
            }
        }

        // Nobody holds the lock any more, so the stale entry is removed. This query therefore also
        // repairs the shared set.
        lockedFlashlights.Remove(flashlight.GetInstanceID());
        return false;
    }

    private bool IsActivelyLockingFlashlight(FlashlightItem flashlight)
    {
        // A dead bat, or any bat outside a spawned, listening session, never counts as locking, so
        // IsFlashlightInteractionLocked drops its stale entry.
        if (isEnemyDead)
        {
            return false;
        }

        if (!IsSpawned || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening)
        {
            return false;
        }

        // A synced burn-out on this exact flashlight counts as an active lock.
        if (syncedBurningOut.Value && cachedBurnFlashlight == flashlight)
        {
            return true;
        }

        // Covers a burn lock whose cached object has not been resolved yet.
        if (syncedBurningOut.Value
            && TryGetSyncedBurnFlashlight(out FlashlightItem burnFlashlight)
            && burnFlashlight == flashlight)
        {
            return true;
        }

        // A raid lock counts only while the bat is in the AttachedToFlashlight state and its
        // synced raid flashlight is this exact item.
        return currentBehaviourStateIndex == (int)State.AttachedToFlashlight
            && TryGetSyncedRaidFlashlight(out FlashlightItem raidFlashlight)
            && raidFlashlight == flashlight;
    }

    private void SetRaidFlashlightLocked(FlashlightItem flashlight, bool locked)
    {
        // The local apply comes first so the caller sees the lock immediately. When the RPC round
        // trip returns to this peer, lockedFlashlights.Add returns false, so the light is not
        // switched on a second time. An unlock repeated by the RPC only removes an ID that is
        // already gone.
        ApplyRaidFlashlightLock(flashlight, locked);

        // Broadcast the lock so every client applies it as well.
        if (IsSpawned && NetworkManager.Singleton != null
            && NetworkManager.Singleton.IsListening
            && flashlight.TryGetComponent(out NetworkObject networkObject)
            && networkObject.IsSpawned)
        {
            // Relayed only when the flashlight has its own spawned NetworkObject; otherwise the
            // lock stays local to this peer.
            SetRaidFlashlightLockServerRpc(new NetworkObjectReference(networkObject), locked);
        }
    }

    private static void ApplyRaidFlashlightLock(FlashlightItem flashlight, bool locked)
    {
        if (flashlight == null)
        {
            return;
        }

        if (locked)
        {
            // Add reports true only for a new ID, so the forced switch-on below happens once per
            // lock, and only when the battery is present, not empty and above zero charge.
            bool addedLock = lockedFlashlights.Add(flashlight.GetInstanceID());
            // A newly locked flashlight that still has charge is forced on.
            if (addedLock
                && flashlight.insertedBattery != null
                && !flashlight.insertedBattery.empty
                && flashlight.insertedBattery.charge > 0f)
            {
                flashlight.isBeingUsed = true;
                flashlight.SwitchFlashlight(true);
            }
        }
        else
        {
            lockedFlashlights.Remove(flashlight.GetInstanceID());
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void SetRaidFlashlightLockServerRpc(NetworkObjectReference flashlightReference, bool locked)
    {
        // RequireOwnership is false, so any peer may ask the server, which then simply fans the
        // request out to all clients.
        SetRaidFlashlightLockClientRpc(flashlightReference, locked);
    }

    [ClientRpc]
    private void SetRaidFlashlightLockClientRpc(NetworkObjectReference flashlightReference, bool locked)
    {
        // Clients that cannot resolve the reference or its FlashlightItem ignore the update.
        if (flashlightReference.TryGet(out NetworkObject networkObject)
            && networkObject.TryGetComponent(out FlashlightItem flashlight))
        {
            ApplyRaidFlashlightLock(flashlight, locked);
        }
    }

    // Fear is local-player feedback, so relay it through the server to every client.
    [ServerRpc(RequireOwnership = false)]
    private void PulseRaidStressServerRpc(ulong playerClientId)
    {
        // The server only forwards the client id; the filtering happens on each client.
        PulseRaidStressClientRpc(playerClientId);
    }

    [ClientRpc]
    private void PulseRaidStressClientRpc(ulong playerClientId)
    {
        // Every client receives the call, but each one returns unless its own local player's
        // playerClientId matches.
        if (GameNetworkManager.Instance == null
            || GameNetworkManager.Instance.localPlayerController == null
            || GameNetworkManager.Instance.localPlayerController.playerClientId != playerClientId)
        {
            return;
        }

        // Only the targeted local player is frightened.
        GameNetworkManager.Instance.localPlayerController.JumpToFearLevel(RaidStressLevel);
    }

    private void FlyToCurrentTarget()
    {
        // Each failed check below ends the approach and returns to searching after 0.5, and the
        // last three also call BlockCurrentFacilityTarget with a reason.
        if (!TargetIsValid())
        {
            ReturnToSearch(0.5f);
            return;
        }

        Vector3 targetPosition = GetTargetPosition();
        // This also refreshes the targetNavigationPosition and targetPathDistance fields every
        // frame, so a moving carried light is tracked.
        if (!TryGetReachableNavigationPosition(targetPosition, out targetNavigationPosition, out targetPathDistance))
        {
            BlockCurrentFacilityTarget("no complete route");
            ReturnToSearch(0.5f);
            return;
        }

        // Only facility lights need a clear line from the navmesh point to the light; carried
        // lights skip this check.
        if (targetKind == TargetKind.FacilityLight && !FacilityTargetHasClearApproach(targetNavigationPosition, targetPosition))
        {
            BlockCurrentFacilityTarget("wall between route and light");
            ReturnToSearch(0.5f);
            return;
        }

        if (FacilityTargetIsStuck())
        {
            BlockCurrentFacilityTarget("approach timed out");
            ReturnToSearch(0.5f);
            return;
        }

        // The speed is reset every frame because the flee handler raises it.
        SyncFinalClimb(targetPosition);
        agent.speed = 3.4f;
        SetDestinationToPosition(targetNavigationPosition, false);

        // Arrival is measured in 3D against the light itself, not the navmesh point, so the bat
        // perches only once it is within PerchDistance of the light.
        if (Vector3.Distance(transform.position, targetPosition) <= PerchDistance)
        {
            StopMoving();
            if (targetKind == TargetKind.FacilityLight)
            {
                // Only facility lights get the pulse on arrival.
                PulseFacilityLightServerRpc(targetFacilityLightIndex);
            }
            TransitionTo(State.Perching);
        }
    }

    private void PerchAtCurrentTarget()
    {
        if (!TargetIsValid())
        {
            ReturnToSearch(0.5f);
            return;
        }

        StopMoving();
        Vector3 targetPosition = GetTargetPosition();
        SyncFinalClimb(targetPosition);

        // Carried lights can move away, measured horizontally. Past MovingTargetBreakDistance the
        // bat goes back to flying, while facility lights never trigger this.
        bool carriedLightReleased = (targetKind == TargetKind.Flashlight || targetKind == TargetKind.ItemLamp)
            && HorizontalDistance(transform.position, targetPosition) > MovingTargetBreakDistance;
        if (carriedLightReleased)
        {
            TransitionTo(State.FlyingToLight);
            return;
        }

        // Settle briefly on the perch before draining.
        if (stateTimer < 0.4f)
        {
            return;
        }

        // Reached only after stateTimer passes 0.4, so BeginDrain starts once the perch has
        // settled.
        BeginDrain();
        TransitionTo(State.Draining);
    }

    private void DrainCurrentTarget()
    {
        if (targetKind == TargetKind.None)
        {
            ReturnToSearch(0.5f);
            return;
        }

        // A facility light that is no longer on counts as drained, so the bat becomes energized.
        if (targetKind == TargetKind.FacilityLight && !TargetIsValid())
        {
            ActivateEnergizedState();
            ReturnToSearch(2f);
            return;
        }

        // An invalid lamp energizes the bat only if LampIsDischarged reports it empty; a lamp that
        // was taken or reserved elsewhere is simply abandoned.
        if (targetKind == TargetKind.ItemLamp && !TargetIsValid())
        {
            if (targetLamp != null && LampIsDischarged(targetLamp))
            {
                ActivateEnergizedState();
            }
            ReturnToSearch(2f);
            return;
        }

        if (TargetIsValid())
        {
            SyncFinalClimb(GetTargetPosition());
        }

        // While draining a carried light the bat follows it once it moves beyond
        // MovingTargetBreakDistance and is reachable; otherwise it holds still.
        if ((targetKind == TargetKind.Flashlight || targetKind == TargetKind.ItemLamp) && TargetIsValid())
        {
            Vector3 carrierPosition = GetTargetPosition();
            if (HorizontalDistance(transform.position, carrierPosition) > MovingTargetBreakDistance
                && TryGetReachableNavigationPosition(carrierPosition, out targetNavigationPosition, out targetPathDistance))
            {
                agent.speed = 3.4f;
                SetDestinationToPosition(targetNavigationPosition, false);
            }
            else
            {
                StopMoving();
            }
        }
        else
        {
            StopMoving();
        }

        // For example, a flashlight drain completes after 1.5 of stateTimer, and a facility light
        // after 12.
        float drainDuration = targetKind switch
        {
            TargetKind.FacilityLight => 12f,
            TargetKind.ItemLamp => 12f,
            _ => 1.5f,
        };

        // A lamp that outlasts its drain window is given up on.
        if (targetKind == TargetKind.ItemLamp
            && stateTimer >= drainDuration + 1f)
        {
            // A lamp still valid at 13 (12 + 1) is abandoned without energizing; lamps energize
            // only through the discharged branch above.
            ReturnToSearch(2f);
            return;
        }

        // Any other light drained for the full duration energizes the bat.
        if (targetKind != TargetKind.ItemLamp && stateTimer >= drainDuration)
        {
            // Facility lights and flashlights energize after the full duration whether or not the
            // light has actually gone out.
            ActivateEnergizedState();
            ReturnToSearch(2f);
        }
    }

    private void BeginFlee(PlayerControllerB attacker)
    {
        // The old state is captured before anything else changes, because the cleanup below
        // branches on it.
        State oldState = (State)currentBehaviourStateIndex;
        LeaveApparatusFlockOnRemoval(replicate: true);
        if (currentSearch.inProgress)
        {
            StopSearch(currentSearch);
        }

        // A raid member that is not the volunteer only detaches itself: it leaves the member list,
        // the remaining orbit slots are reassigned, and a RaidReturnCooldown starts. The raid
        // itself continues.
        if (activeFlashlightRaid != null)
        {
            FlashlightRaid raid = activeFlashlightRaid;
            if (isFlashlightRaidVolunteer)
            {
                // The volunteer ends the whole raid as undrained, which releases the flashlight lock
                // and cancels the drain.
                EndFlashlightRaid(raid, drainCompleted: false);
            }
            else
            {
                raid.Members.Remove(this);
                ReassignRaidOrbitSlots(raid);
                activeFlashlightRaid = null;
                isFlashlightRaidVolunteer = false;
                flashlightRaidOrbitSlot = -1;
                nextFlashlightRaidAllowedTime = Time.time + RaidReturnCooldown;
            }
        }
        else if (oldState == State.AttachedToFlashlight)
        {
            // Without a raid object, an attachment is released by hand, as in
            // ReleaseOrphanedRaidAttachment but with no owner check and with the raid cooldown
            // added.
            if (TryGetSyncedRaidFlashlight(out FlashlightItem raidFlashlight))
            {
                SetRaidFlashlightLocked(raidFlashlight, false);
            }
            if (IsSpawned)
            {
                syncedRaidFlashlight.Value = default;
            }
            CancelActiveDrainServerRpc();
            nextFlashlightRaidAllowedTime = Time.time + RaidReturnCooldown;
        }

        if (oldState == State.Draining)
        {
            CancelActiveDrainServerRpc();
        }
        // fleeDestination starts at the bat's own position. Setting nextFleeRepathTime to 0 forces
        // a path choice on the first FleeFromAttacker frame.
        ClearTarget();
        fleeFromPlayer = attacker;
        fleeDestination = transform.position;
        nextFleeRepathTime = 0f;
        TransitionTo(State.Fleeing);
    }

    private void FleeFromAttacker()
    {
        // Fleeing stops when the attacker is gone or dead.
        if (fleeFromPlayer == null || fleeFromPlayer.isPlayerDead)
        {
            ReturnToSearch(1.5f);
            return;
        }

        float attackerDistance = HorizontalDistance(transform.position, fleeFromPlayer.transform.position);
        // The bat must have fled for at least FleeMinimumTime and also be FleeSafeDistance away;
        // FleeMaximumTime below ends fleeing either way.
        if (stateTimer >= FleeMinimumTime && attackerDistance >= FleeSafeDistance)
        {
            ReturnToSearch(1.5f);
            return;
        }

        if (stateTimer >= FleeMaximumTime)
        {
            ReturnToSearch(1.5f);
            return;
        }

        agent.speed = 3.4f * FleeSpeedMultiplier;
        // Repathing waits for FleeRepathInterval, unless the agent has lost its path or is within
        // 1 of its destination.
        if (Time.time < nextFleeRepathTime && agent.hasPath && agent.remainingDistance > 1f)
        {
            return;
        }

        nextFleeRepathTime = Time.time + FleeRepathInterval;
        // If no better destination is found, the current path, if any, is kept.
        if (TryChooseFleeDestination(fleeFromPlayer.transform.position, out fleeDestination))
        {
            SetDestinationToPosition(fleeDestination, false);
        }
    }

    /// <summary>
    /// Accepts only a spot more than 1.5 farther, horizontally, from the attacker than the bat is
    /// now. For example, at 4 away a spot must be over 5.5 away. Otherwise it returns false with
    /// the bat's own position.
    /// </summary>
    private bool TryChooseFleeDestination(Vector3 attackerPosition, out Vector3 destination)
    {
        destination = transform.position;
        if (!agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        float currentAttackerDistance = HorizontalDistance(transform.position, attackerPosition);
        float bestDistance = currentAttackerDistance + 1.5f;
        Vector3 bestDestination = destination;

        void EvaluateCandidate(Vector3 candidate, float sampleRadius)
        {
            if (!TryGetReachableNavigationPosition(
                    candidate, out Vector3 reachableCandidate, out float reachableDistance))
            {
                return;
            }
            // Moves the navmesh point into the same frame as transform.position by removing the
            // agent-to-body offset, with its vertical part reduced by FlightHeight minus
            // baseOffset, clamped to 0 to MaximumFlightHeight. The result is kept at the bat's
            // current height.
            Vector3 reportedOriginAdjustment = agent.transform.position - transform.position;
            reportedOriginAdjustment.y -= Mathf.Clamp(FlightHeight - agent.baseOffset, 0f, MaximumFlightHeight);
            Vector3 validCandidate = reachableCandidate - reportedOriginAdjustment;
            validCandidate.y = transform.position.y;

            float candidateAttackerDistance = HorizontalDistance(validCandidate, attackerPosition);
            // Only strictly farther candidates replace the best; ties are ignored.
            if (candidateAttackerDistance <= bestDistance)
            {
                return;
            }

            bestDistance = candidateAttackerDistance;
            bestDestination = validCandidate;
        }

        // Try the level's AI nodes first.
        if (allAINodes != null)
        {
            // Inactive or destroyed nodes are skipped; each remaining node costs one reachability
            // query.
            foreach (GameObject node in allAINodes)
            {
                if (node != null && node.activeInHierarchy)
                {
                    EvaluateCandidate(node.transform.position, 1.5f);
                }
            }
        }

        // A node that already beats the threshold is used without probing the fixed displacements.
        if (bestDistance > currentAttackerDistance + 1.5f)
        {
            destination = bestDestination;
            return true;
        }

        // Otherwise probe fixed displacements around the bat, starting away from the attacker.
        Vector3 awayDirection = transform.position - attackerPosition;
        awayDirection.y = 0f;
        // When the bat is almost on top of the attacker (squared distance under 0.01), its own
        // facing is used as the away direction.
        if (awayDirection.sqrMagnitude < 0.01f)
        {
            awayDirection = transform.forward;
        }
        awayDirection.Normalize();

        // Eight directions 45 degrees apart, with index 0 straight away and index 4 straight
        // toward the attacker, each probed at 10 and at 6, which gives 16 candidates. A probe
        // toward the attacker can still win if its reachable navmesh point lands farther away.
        for (int index = 0; index < 8; index++)
        {
            Vector3 direction = Quaternion.AngleAxis(index * 45f, Vector3.up) * awayDirection;
            EvaluateCandidate(transform.position + direction * 10f, 2.5f);
            EvaluateCandidate(transform.position + direction * 6f, 2f);
        }

        destination = bestDestination;
        // destination is assigned even on failure, where it is still the bat's position.
        return bestDistance > currentAttackerDistance + 1.5f;
    }

    private bool TryAcquireNearestLight()
    {
        RefreshItemScanCache();
        // The starting PathDistance of 80 caps the range, since a candidate must beat it to be
        // chosen.
        TargetChoice best = new TargetChoice
        {
            Kind = TargetKind.None,
            FacilityIndex = -1,
            PathDistance = 80f
        };

        // Carried lights take priority; facility lights are only considered
        // when no carried light is reachable.
        CollectCarriedLightCandidates();
        // best carries over into the facility pass, but that pass runs only when the first found
        // nothing, so it still starts at 80.
        bool found = EvaluateCandidates(ref best, requireClearApproach: false);
        if (!found)
        {
            CollectFacilityLightCandidates();
            found = EvaluateCandidates(ref best, requireClearApproach: true);
        }

        if (!found)
        {
            return false;
        }

        // The chosen target is copied into the bat's fields; the nav position may be refined
        // below.
        targetKind = best.Kind;
        targetFacilityLightIndex = best.FacilityIndex;
        targetFlashlight = best.Flashlight;
        targetLamp = best.Lamp;
        targetNavigationPosition = best.NavigationPosition;
        targetPathDistance = best.PathDistance;

        Vector3 visualTarget = best.VisualPosition;
        if (targetKind == TargetKind.FacilityLight)
        {
            // Reserve first so the slot can be calculated from one shared lookup.
            ReserveFacilityPerchSlot(targetFacilityLightIndex);
            // The perch position depends on the reserved slot, so it is recomputed after
            // reserving. The nav position is replaced only if that perch is reachable; otherwise
            // the candidate's values stand.
            if (TryGetFacilityAnimator(targetFacilityLightIndex, out Animator targetAnimator))
            {
                visualTarget = GetFacilityPerchPosition(targetAnimator);
                if (TryGetReachableNavigationPosition(
                    visualTarget, out Vector3 perchNavigation, out float perchPathDistance))
                {
                    targetNavigationPosition = perchNavigation;
                    targetPathDistance = perchPathDistance;
                }
            }
        }
        else if (targetKind == TargetKind.ItemLamp && targetLamp != null)
        {
            // Reserving the lamp makes LampIsReservedByAnotherBat exclude it for other bats.
            ReserveItemLamp(targetLamp);
        }

        // The climb is synced to the light, not to its navmesh point.
        SyncFinalClimb(visualTarget);
        return true;
    }

    private void CollectCarriedLightCandidates()
    {
        candidateBuffer.Clear();

        // Only flashlights nobody is holding are candidates.
        foreach (FlashlightItem flashlight in cachedFlashlights)
        {
            // A flashlight marked held but with no playerHeldBy still counts as a candidate.
            if (!FlashlightIsUsableTarget(flashlight)
                || (flashlight.isHeld && flashlight.playerHeldBy != null))
            {
                continue;
            }

            AddCandidate(TargetKind.Flashlight, -1, flashlight, null, GetFlashlightPerchPosition(flashlight));
        }

        // Lamp visual states are pruned before any lamp is tested for use or reservation.
        PruneLampVisualStates();
        foreach (GrabbableObject grabbable in cachedGrabbables)
        {
            if (!LampIsUsableTarget(grabbable) || LampIsReservedByAnotherBat(grabbable))
            {
                continue;
            }

            AddCandidate(TargetKind.ItemLamp, -1, null, grabbable, GetItemLampPerchPosition(grabbable));
        }
    }

    private void CollectFacilityLightCandidates()
    {
        candidateBuffer.Clear();
        // With no RoundManager or no animator list, the buffer stays empty and EvaluateCandidates
        // returns false.
        if (RoundManager.Instance == null)
        {
            return;
        }

        List<Animator> animators = RoundManager.Instance.allPoweredLightsAnimators;
        if (animators == null)
        {
            return;
        }

        for (int lightIndex = 0; lightIndex < animators.Count; lightIndex++)
        {
            Animator animator = animators[lightIndex];
            // The list index becomes the FacilityIndex that the blocking, pulse and perch lookups
            // use later.
            if (animator == null || FacilityTargetIsBlocked(lightIndex) || !FacilityLightIsOn(animator))
            {
                continue;
            }

            AddCandidate(TargetKind.FacilityLight, lightIndex, null, null, GetFacilityPerchPosition(animator));
        }
    }

    // Skip candidates whose straight-line distance already rules out a route
    // within range, allowing for the perch margin.
    private void AddCandidate(
        TargetKind kind,
        int facilityIndex,
        FlashlightItem flashlight,
        GrabbableObject lamp,
        Vector3 position)
    {
        // A navmesh path is never shorter than the straight line, but it ends at a navigation
        // point near the light rather than at the light itself, so CandidateRangeSlack allows for
        // that gap before a candidate is ruled out against the 80 cap.
        float directDistance = Vector3.Distance(transform.position, position);
        if (directDistance - CandidateRangeSlack >= 80f)
        {
            return;
        }

        candidateBuffer.Add(new TargetCandidate(kind, facilityIndex, flashlight, lamp, position, directDistance));
    }

    private bool EvaluateCandidates(ref TargetChoice best, bool requireClearApproach)
    {
        if (candidateBuffer.Count == 0)
        {
            return false;
        }

        // Inspect only the straight-line-near subset from nearest to farthest.
        candidateBuffer.Sort(CompareCandidateRange);
        bool found = false;
        int inspected = 0;
        foreach (TargetCandidate candidate in candidateBuffer)
        {
            // MaxPathChecksPerSearch also caps how many reachability queries one search can spend.
            if (candidate.StraightLineDistance - CandidateRangeSlack >= best.PathDistance
                || inspected >= MaxPathChecksPerSearch)
            {
                break;
            }

            inspected++;
            // A candidate is rejected if it is unreachable, has a blocked approach (facility pass
            // only), is not strictly shorter by path than the current best, or reaches 80.
            if (!TryGetReachableNavigationPosition(
                    candidate.Position, out Vector3 candidateNavigation, out float candidatePath)
                || (requireClearApproach && !FacilityTargetHasClearApproach(candidateNavigation, candidate.Position))
                || candidatePath >= best.PathDistance
                || candidatePath >= 80f)
            {
                continue;
            }

            // found turns true on any improvement, and the last improvement is the shortest path
            // among those inspected.
            found = true;
            best.Kind = candidate.Kind;
            best.FacilityIndex = candidate.FacilityIndex;
            best.Flashlight = candidate.Flashlight;
            best.Lamp = candidate.Lamp;
            best.NavigationPosition = candidateNavigation;
            best.VisualPosition = candidate.Position;
            best.PathDistance = candidatePath;
        }
        return found;
    }

    private static int CompareCandidateRange(TargetCandidate first, TargetCandidate second)
    {
        // Ascending straight-line distance, nearest first.
        return first.StraightLineDistance.CompareTo(second.StraightLineDistance);
    }

    private static void RefreshItemScanCache()
    {
        // The scan is static and shared by all bats, so it runs at most once per ItemScanInterval.
        // A negative timestamp forces the first scan.
        if (itemScanRefreshedAt >= 0f && Time.time - itemScanRefreshedAt < ItemScanInterval)
        {
            return;
        }

        itemScanRefreshedAt = Time.time;
        cachedFlashlights.Clear();
        cachedGrabbables.Clear();
        cachedApparatuses.Clear();

        // This scene-wide search is the costly step that the interval throttles; each result goes
        // into cachedGrabbables, and flashlights and apparatus are also sorted into their own
        // lists.
        GrabbableObject[] allGrabbables = Object.FindObjectsOfType<GrabbableObject>();
        foreach (GrabbableObject grabbable in allGrabbables)
        {
            cachedGrabbables.Add(grabbable);
            if (grabbable is FlashlightItem flashlight)
            {
                cachedFlashlights.Add(flashlight);
            }
            else if (grabbable is LungProp apparatus)
            {
                cachedApparatuses.Add(apparatus);
            }
        }
    }

    private static List<LungProp> GetCachedApparatuses()
    {
        // The shared list is refreshed in place, so callers should not keep its contents across a
        // refresh.
        RefreshItemScanCache();
        return cachedApparatuses;
    }

    private bool TargetIsValid()
    {
        switch (targetKind)
        {
            // A facility light stays valid only while its animator exists and is on.
            case TargetKind.FacilityLight:
                return TryGetFacilityAnimator(targetFacilityLightIndex, out Animator animator)
                    && FacilityLightIsOn(animator);
            case TargetKind.Flashlight:
                // A flashlight stops being valid once a player holds it.
                return targetFlashlight != null
                    && FlashlightIsUsableTarget(targetFlashlight)
                    && (!targetFlashlight.isHeld || targetFlashlight.playerHeldBy == null);
            case TargetKind.ItemLamp:
                // A lamp also becomes invalid once another bat reserves it.
                return targetLamp != null
                    && LampIsUsableTarget(targetLamp)
                    && !LampIsReservedByAnotherBat(targetLamp);
            default:
                // TargetKind.None and any other kind are never valid.
                return false;
        }
    }

    // Keeps an existing slot on the same light, otherwise takes the lowest free one.
    private void ReserveFacilityPerchSlot(int lightIndex)
    {
        // Unknown light indices leave the current reservation unchanged.
        if (!TryGetSharedFacilityLightState(lightIndex, out SharedFacilityLightState sharedState))
        {
            return;
        }

        int animatorId = sharedState.Animator.GetInstanceID();
        ulong ownerId = GetStablePerchOwnerId();
        // The existing slot is kept only for the same animator and owner, and only while the
        // shared map still holds it; the offset is recalculated anyway.
        if (reservedFacilityAnimatorId == animatorId
            && reservedPerchOwnerId == ownerId
            && sharedState.PerchSlots.TryGetValue(ownerId, out int existingSlot))
        {
            reservedPerchSlot = existingSlot;
            reservedPerchOffset = CalculateFacilityPerchOffset(sharedState.Animator, existingSlot);
            return;
        }

        // Any earlier reservation is released before a new slot is claimed, so one bat holds at
        // most one slot.
        ReleaseFacilityPerchSlot();
        // Takes the lowest unused slot number. For example, with slots 0 and 2 taken, the result
        // is 1.
        int freeSlot = 0;
        while (sharedState.PerchSlots.ContainsValue(freeSlot))
        {
            freeSlot++;
        }

        sharedState.PerchSlots[ownerId] = freeSlot;
        reservedFacilityAnimatorId = animatorId;
        reservedPerchOwnerId = ownerId;
        reservedPerchSlot = freeSlot;
        reservedPerchOffset = CalculateFacilityPerchOffset(sharedState.Animator, freeSlot);
    }

    private ulong GetStablePerchOwnerId()
    {
        // The NetworkObjectId is used once spawned. Before that the fallback is thisEnemyIndex +
        // 1, floored at 0, so index 3 gives 4 and index -1 gives 0.
        if (thisNetworkObject != null && thisNetworkObject.IsSpawned)
        {
            return thisNetworkObject.NetworkObjectId;
        }
        return (ulong)Mathf.Max(0, thisEnemyIndex + 1);
    }
}
