/*
 * Coordinates groups of bats that converge on a powered apparatus. The server picks the nearest
 * available apparatus within 30 units and creates or joins a shared flock keyed by its network
 * object id, then recruits each eligible live bat with its own slot. Once per server frame, one
 * member simulates the flock: it prunes members, counts perched bats, and moves the flock through
 * Approaching, Perched, Hauling and Draining, or into a pull toward a holding player. Each bat
 * flies to its slot, detours sideways when stalled and locks on within attach distance. Static
 * per-apparatus collections are wiped whenever the round instance, map seed or level changes, and
 * owner-written network variables mirror each bat's phase, slot and generation.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        /// <summary>
        /// FlyToApparatus attaches the bat once it is this close to its slot's attachment position.
        /// </summary>
        private const float ApparatusAttachDistance = 0.85f;
        /// <summary>
        /// Seconds between navigation target refreshes while approaching; a refresh also happens
        /// early whenever the repath time is reset to zero.
        /// </summary>
        private const float ApparatusApproachRepathInterval = 0.55f;
        /// <summary>
        /// A bat that has moved less than 0.35 units for this long counts as stalled and picks a
        /// new sideways detour.
        /// </summary>
        private const float ApparatusApproachStallTime = 0.7f;
        /// <summary>
        /// Measured from the moment of joining, but only checked when a stall fires, so a bat that
        /// keeps moving is never dropped by this limit.
        /// </summary>
        private const float ApparatusApproachGiveUpTime = 7f;
        /// <summary>
        /// If no member is perched for this long during Approaching or Perched, the flock is ended.
        /// </summary>
        private const float ApparatusFlockAbandonTime = 20f;
        private const int ApparatusHoldSweepFrames = 12;
        private const float ApparatusMaximumPull = 4f;
        private const float ApparatusMaximumAirbornePull = 5.5f;
        private const float ApparatusLiftRiseRate = 1.1f;
        private const float ApparatusLiftFallRate = 2.6f;
        private const float ApparatusLiftStiffness = 6f;
        private const float ApparatusLiftMaximumVerticalSpeed = 4f;
        private const float ApparatusLiftPlayerHeight = 2.6f;
        private const float ApparatusLiftCeilingMargin = 0.3f;
        private const float ApparatusLiftMinimumHeight = 0.2f;
        private const float ApparatusLiftProbeAhead = 1.6f;
        private const float ApparatusLiftProbeCeiling = 8f;
        private const float ApparatusLiftGroundProbe = 12f;
        private const float ApparatusLiftGroundTrackRate = 3f;
        private const int ApparatusLiftExpiryFrames = 8;
        private const float ApparatusHaulStallTime = 0.7f;
        private const float ApparatusHaulReplanCooldown = 0.45f;
        private const float ApparatusHaulTimeout = 26f;
        private const float ApparatusHaulArriveDistance = 2.2f;
        private const float ApparatusHaulMinimumDisplacement = 7f;
        /// <summary>
        /// Perched bats must hold for this long before the flock starts hauling or draining.
        /// </summary>
        private const float ApparatusPerchSettleTime = 0.45f;
        /// <summary>
        /// Cooldown applied when a bat is pruned, gives up its approach or finds its flock invalid.
        /// </summary>
        private const float ApparatusReturnCooldown = 6f;
        private const float ApparatusDepletedCooldown = 14f;
        private const float ApparatusPullRampTime = 1.2f;
        private const float ApparatusPullDestinationInterval = 6f;
        private const float ApparatusDestinationSampleRadius = 3f;
        private const float ApparatusPullRouteInterval = 0.1f;
        private const float ApparatusCarryPublishInterval = 0.05f;
        private const float ApparatusDrainSyncInterval = 0.15f;
        private const float ApparatusDoorOpenCooldown = 1.1f;
        private const float ApparatusDoorScanDistance = 3.6f;
        private const int ApparatusSlotsPerRing = 5;
        private const int ApparatusFinalScrapMinimum = 30;
        private const int ApparatusFinalScrapMaximumExclusive = 46;

        /// <summary>
        /// Together with the stored seed and level id, this identifies the session the static
        /// apparatus state belongs to; any mismatch wipes that state.
        /// </summary>
        private static StartOfRound apparatusSessionRound;
        /// <summary>
        /// Pre-incremented when a flock is created, so the first flock of a session is #1 and 0 can
        /// mean "no flock" in the synced generation.
        /// </summary>
        private static int nextApparatusFlockGeneration;

        /// <summary>
        /// Non-null blocks this bat from starting or joining another flock; membership only counts
        /// if the flock also lists this bat and is still registered.
        /// </summary>
        private ApparatusFlock activeApparatusFlock;
        private LungProp cachedApparatus;
        /// <summary>
        /// Set only when the bat reaches its slot. Only bats with this flag count toward the
        /// perched total and follow phase changes into the matching state.
        /// </summary>
        private bool apparatusActuallyPerched;
        /// <summary>
        /// Until Time.time reaches this value, the bat can neither start nor join a flock.
        /// </summary>
        private float nextApparatusFlockAllowedTime;
        /// <summary>
        /// Last position at which the bat made 0.35 units of progress; paired with the time below
        /// to detect stalls.
        /// </summary>
        private Vector3 apparatusApproachProgressPosition;
        private float apparatusApproachProgressAt;
        /// <summary>
        /// Join time; the give-up check measures from here.
        /// </summary>
        private float apparatusApproachStartedAt;
        /// <summary>
        /// Zero forces a navigation refresh on the next FlyToApparatus call.
        /// </summary>
        private float nextApparatusApproachRepathAt;
        /// <summary>
        /// Horizontal offset added to the slot position while stalled; cleared once progress
        /// resumes or on attach.
        /// </summary>
        private Vector3 apparatusApproachDetour;
        private bool apparatusGroundPoseApplied;

        private static ApparatusHoldDriver apparatusHoldDriver;

        private const float PerchDistance = 1.1f;
        private const float MovingTargetBreakDistance = 2.2f;
        private const float FacilityPerchOffset = 0.25f;
        private const float DroppedFlashlightPerchOffset = 0.65f;
        private const float ItemLampPerchOffset = 0.28f;
        private const int CarriedLightTier = 0;
        private const int FacilityLightTier = 1;
        private const float WeaveProbeInterval = 0.1f;
        private const float CandidateRangeSlack = 12f;
        private const int MaxPathChecksPerSearch = 12;
        private const float ItemScanInterval = 0.5f;
        private const float DischargedLampValueMultiplier = 0.4f;
        private const float MinimumFlightHeight = 0.65f;
        private const float FlightHeight = 2.25f;
        private const float MaximumFlightHeight = 6f;
        private const float NavMeshProjectionRadius = 3f;
        private const float MaximumTargetNavOffset = 1.15f;
        private const float FinalObstacleReleaseDistance = 1.35f;
        private const float ModelHalfHeight = 0.62f;
        private const float ModelCollisionRadius = 0.48f;
        private const float FacilityTargetStuckTime = 4f;
        private const float FailedFacilityTargetCooldown = 600f;
        private const float CruiseHeightVariation = 0.72f;
        private const float HeightLaneStep = 0.618034f;
        private const float ClearanceLookAheadDistance = 3.8f;
        private const float ClearanceProbeSpacing = 0.55f;
        private const float ClearanceProbeRadius = 0.2f;
        private const float FinalPathProbeRadius = 0.16f;
        private const float FinalTargetAllowance = 0.28f;
        private const float HitFearLevel = 0.7f;
        private const float FleeSafeDistance = 16f;
        private const float FleeMinimumTime = 1.5f;
        private const float FleeMaximumTime = 10f;
        private const float FleeRepathInterval = 0.75f;
        private const float FleeSpeedMultiplier = 1.85f;
        private const float LandingFlickerDuration = 0.7f;
        private const float SharedLampPerchRadius = 0.28f;
        private const float AdditionalPerchRingSpacing = 0.42f;
        private const int PerchSlotsPerRing = 12;
        private const float ActiveAgentRadius = 0.5f;
        private const float PerchedAgentRadius = 0.05f;
        private const float RaidAttachDistance = 0.62f;
        private const float RaidFlashlightForwardOffset = 0.16f;
        private const float RaidFlashlightVerticalOffset = 0.22f;
        private const float RaidOrbitRadius = 3.1f;
        private const float RaidOrbitRingSpacing = 0.42f;
        private const int RaidOrbitSlotsPerRing = 8;
        private const float RaidOrbitDegreesPerSecond = 38f;
        private const float RaidReturnCooldown = 8f;
        private const float RaidStressLevel = 0.24f;
        private const float RaidStressInterval = 0.65f;
        private const float FlashlightDeploymentRetryInterval = 0.65f;
        private const float FlashlightDeploymentTimeout = 7f;
        private const float FlashlightHandSettleTime = 0.3f;
        private const float FlashlightDeploymentFailureCooldown = 1.25f;
        private const float RaidHandLossGrace = 0.6f;
        private const float FlapSoundVolume = 0.55f;
        private const float MinimumFlapPitch = 1.25f;
        private const float MaximumFlapPitch = 1.4f;
        private const float EnergizedDuration = 10f;
        private const float EnergizedSpeedMultiplier = 1.65f;
        private const float EnergizedAnimationSpeed = 1.25f;
        private const float SunlightBurnSoundVolume = 0.85f;
        private const float SunlightBurnEdgeWidth = 0.055f;
        private const int SunlightBurnIgnitionPointCount = 7;
        private const float MinimumVisualBoundsExtent = 2.5f;
        private const int EyeGlowMaterialIndex = 1;

        private TargetKind targetKind;
        private FlashlightItem targetFlashlight;
        private GrabbableObject targetLamp;
        private PlayerControllerB fleeFromPlayer;
        private Vector3 fleeDestination;
        private float nextFleeRepathTime;
        private float stateTimer;
        private float retargetCooldown;
        private Vector3 visualRootStartPosition;
        /// <summary>
        /// FlyToApparatus treats Vector3.zero here as "no destination yet" and refreshes
        /// immediately.
        /// </summary>
        private Vector3 targetNavigationPosition;
        private float targetPathDistance;
        private float bestTargetPathDistance;
        private float timeAtLastTargetProgress;
        private float smoothedVerticalSpeed;
        private float smoothedYaw;
        private float yawVelocity;
        private float previousRootYaw;
        private float smoothedVisualTurnRate;
        private Vector3 previousRootPosition;
        private float smoothedRootSpeed;
        private Renderer eyeGlowRenderer;
        private MaterialPropertyBlock eyeGlowProperties;
        private float nextWeaveProbeTime;
        private float cachedWeaveLimit;
        private float cachedWeaveSign;
        private float eyeGlowCharge;
        private static int heightLaneSequence;
        private float nextClearanceProbeTime;
        private Coroutine facilityDrainCoroutine;
        private Coroutine facilityFlickerCoroutine;
        private Coroutine flashlightDrainCoroutine;
        private Coroutine lampDrainCoroutine;
        private Coroutine flashlightDeploymentCoroutine;
        private int nextFlashlightDeploymentRequestId;
        private int activeLocalFlashlightDeploymentGeneration;
        private int latestCancelledFlashlightRaidGeneration;
        private int localRaidAttachmentGeneration;
        private ulong activeLampDrainId;
        private bool hasActiveLampDrain;
        private ulong reservedPerchOwnerId;
        private Vector3 reservedPerchOffset;
        private FlashlightRaid activeFlashlightRaid;
        private bool isFlashlightRaidVolunteer;
        private FlashlightItem cachedRaidFlashlight;
        private FlashlightItem cachedBurnFlashlight;
        private LungProp cachedBurnApparatus;
        private GrabbableObject cachedBurnLamp;
        private float nextFlashlightRaidAllowedTime;
        private float nextRaidStressPulseTime;
        private bool attachedAnimationEnabled;
        private bool wingFlapTrackingActive;
        private float previousWingCycle;
        private float energizedUntilTime;
        private bool deathFallInitialized;
        private bool deathFallSettled;
        private bool deathFallAbandoned;
        private float deathFallSpeed;
        private float deathGroundY;
        private float deathPoseElapsed;
        private float deathPoseLastSampleAt;
        private bool deathPoseSamplingComplete;
        private float deathPoseSink;
        private SkinnedMeshRenderer deathPoseRenderer;
        private const float DeathPoseSettleTime = 1.5f;
        private const float DeathPoseSampleInterval = 0.4f;
        private const float DeathFallTimeout = 10f;
        private static Mesh deathPoseScratchMesh;
        private float displayedDissolveProgress;
        private bool burnPlaybackInitialized;
        private bool burnMaterialApplied;
        private bool burningAudioStarted;
        private AudioSource burningAudioSource;
        private MaterialPropertyBlock burnProperties;
        private NavMeshPath reusableCandidatePath;
        private AnimatorStateInfo cachedAnimatorState;
        private bool cachedAnimatorStateValid;
        private float cachedFlightProgress;

        /// <summary>
        /// Clears only this bat's local view of its flock and slot (-1 means no slot). The flock's
        /// Members list and the networked values are left unchanged. The session check runs first
        /// so the shared static state is current.
        /// </summary>
        private void ResetApparatusSupportLocally()
        {
            // Must run before touching shared state so a new round never inherits flocks from the
            // previous one.
            EnsureApparatusSessionState();
            activeApparatusFlock = null;
            cachedApparatus = null;
            apparatusSlot = -1;
            apparatusActuallyPerched = false;
            apparatusApproachDetour = Vector3.zero;
            nextApparatusApproachRepathAt = 0f;
            ClearApparatusGroundDrainPose();
        }

        private static void EnsureApparatusSessionState()
        {
            StartOfRound round = StartOfRound.Instance;
            // Without a round instance there is nothing to compare against, so the existing state
            // is kept as it is.
            if (round == null)
            {
                return;
            }

            // All three must match for the session to count as the same; a new seed or level on
            // the same round object still triggers a wipe.
            if (apparatusSessionRound == round
                && apparatusSessionSeed == round.randomMapSeed
                && apparatusSessionLevelId == round.currentLevelID)
            {
                return;
            }

            apparatusSessionRound = round;
            apparatusSessionSeed = round.randomMapSeed;
            apparatusSessionLevelId = round.currentLevelID;

            // Navigation objects and hold anchors are destroyed before the collections below are
            // cleared, because the clears drop the flocks and holds that point to them.
            foreach (ApparatusFlock flock in activeApparatusFlocks.Values)
            {
                DestroyApparatusNav(flock);
            }

            foreach (ApparatusHold hold in apparatusHolds.Values)
            {
                if (hold.AnchorObject != null)
                {
                    Destroy(hold.AnchorObject);
                }
            }

            activeApparatusFlocks.Clear();
            apparatusHolds.Clear();
            apparatusLightVisualStates.Clear();
            apparatusShapes.Clear();
            nextApparatusDoorOpenTime.Clear();
            apparatusDoorColliders.Clear();
            apparatusLiftProbeWorldColliders.Clear();
            apparatusPullFrame.Clear();
            apparatusDrainProgress.Clear();
            apparatusLiftStates.Clear();
            announcedApparatusDrains.Clear();
            apparatusHoldSweepBuffer.Clear();
            apparatusLiftSweepBuffer.Clear();
            // Restarting the counter makes the next flock #1 again.
            nextApparatusFlockGeneration = 0;
        }

        /// <summary>
        /// Returns the synced fields to their "no flock" values: Approaching phase, slot -1,
        /// generation 0 and zeroed pull and carry data. Only the owner of a spawned bat writes
        /// them.
        /// </summary>
        private void ResetSyncedApparatusState()
        {
            if (!this.IsOwner || !this.IsSpawned)
            {
                return;
            }

            this.syncedApparatus.Value = default;
            this.syncedApparatusPhase.Value = (int)ApparatusPhase.Approaching;
            this.syncedApparatusSlot.Value = -1;
            this.syncedApparatusGeneration.Value = 0;
            this.syncedApparatusPerchedCount.Value = 0;
            this.syncedApparatusPull.Value = Vector3.zero;
            this.syncedApparatusCarryPosition.Value = Vector3.zero;
            this.syncedApparatusCarryYaw.Value = 0f;
            this.syncedApparatusCarryTick.Value = 0;
        }

        /// <summary>
        /// Server-side entry point. Finds the nearest usable apparatus and either joins its
        /// existing flock or creates a new flock and recruits nearby bats into it. Returns true
        /// only if this call left a live flock behind.
        /// </summary>
        private bool TryStartOrJoinApparatusFlock()
        {
            EnsureApparatusSessionState();
            if (!this.IsServer
                || activeApparatusFlock != null
                || activeFlashlightRaid != null
                || StartOfRound.Instance == null
                || isEnemyDead
                || syncedBurningOut.Value
                || Time.time < nextApparatusFlockAllowedTime)
            {
                return false;
            }

            // Search radius, matching the 30-unit limit in CanJoinApparatusFlock.
            float maximumRange = 30f;
            LungProp apparatus = null;
            NetworkObject apparatusNetwork = null;
            // Starting the best distance at the range rejects candidates at 30 or more. Because
            // the comparison is >=, a tie keeps the earlier candidate.
            float bestDistance = maximumRange;

            foreach (LungProp candidate in GetCachedApparatuses())
            {
                // Candidates without a spawned NetworkObject are skipped, because flocks are keyed
                // by NetworkObjectId.
                if (!ApparatusIsAvailable(candidate)
                    || !candidate.TryGetComponent(out NetworkObject candidateNetwork)
                    || !candidateNetwork.IsSpawned)
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, GetApparatusCenter(candidate));
                if (distance >= bestDistance)
                {
                    continue;
                }

                apparatus = candidate;
                apparatusNetwork = candidateNetwork;
                bestDistance = distance;
            }

            if (apparatus == null || apparatusNetwork == null)
            {
                return false;
            }

            ulong apparatusId = apparatusNetwork.NetworkObjectId;
            if (activeApparatusFlocks.TryGetValue(apparatusId, out ApparatusFlock existing))
            {
                // A stale registration is torn down and removed. This call still returns false, so
                // a fresh flock can only form on a later call.
                if (existing.Ending
                    || existing.Apparatus == null)
                {
                    EndApparatusFlock(existing, false, false);
                    activeApparatusFlocks.Remove(apparatusId);
                    return false;
                }

                // The calling bat joins directly; the flock's generation and phase stay as they
                // are.
                JoinApparatusFlock(existing);
                return true;
            }

            // Pre-increment gives each flock a unique generation within the session. Example: with
            // the counter at 3, this flock becomes #4.
            var flock = new ApparatusFlock
            {
                ApparatusId = apparatusId,
                Apparatus = apparatus,
                Generation = ++nextApparatusFlockGeneration,
                Phase = ApparatusPhase.Approaching,
                PhaseEnteredAt = Time.time,
                Holder = apparatus.isHeld ? apparatus.playerHeldBy : null
            };
            // Registered before recruiting so that each JoinApparatusFlock call and the validity
            // check see this same instance.
            activeApparatusFlocks[apparatusId] = flock;

            // The loop includes the calling bat itself, which joins only if it passes
            // CanJoinApparatusFlock like any other bat.
            for (int i = 0; i < liveBats.Count; i++)
            {
                LightBatAI bat = liveBats[i];
                if (bat != null && bat.CanJoinApparatusFlock(apparatus))
                {
                    bat.JoinApparatusFlock(flock);
                }
            }

            // If no bat qualified, the flock is discarded, but its generation number stays used:
            // after #4 is discarded, the next flock is #5.
            if (flock.Members.Count == 0)
            {
                activeApparatusFlocks.Remove(apparatusId);
                return false;
            }

            LogDebug($"LightBat Apparatus flock #{flock.Generation} started with {flock.Members.Count} bats.");
            return true;
        }

        /// <summary>
        /// Stricter than the checks in TryStartOrJoinApparatusFlock. It requires ownership and a
        /// spawned object, and excludes bats in EnergizedChase. The distance test is inclusive, so
        /// a bat exactly 30 units away can be recruited even though it would not pick that
        /// apparatus itself.
        /// </summary>
        private bool CanJoinApparatusFlock(LungProp apparatus)
        {
            if (!this.IsOwner
                || !this.IsServer
                || !this.IsSpawned
                || isEnemyDead
                || syncedBurningOut.Value
                || activeApparatusFlock != null
                || activeFlashlightRaid != null
                || currentBehaviourStateIndex == (int)State.EnergizedChase
                || Time.time < nextApparatusFlockAllowedTime
                || !ApparatusIsAvailable(apparatus))
            {
                return false;
            }

            return Vector3.Distance(transform.position, GetApparatusCenter(apparatus))
                <= 30f;
        }

        /// <summary>
        /// An apparatus qualifies only while powered, worth scrap, active, not pocketed, not
        /// deactivated and not docked. A held apparatus is judged by where its holder is; an unheld
        /// one by its own location flags.
        /// </summary>
        private static bool ApparatusIsAvailable(LungProp apparatus)
        {
            if (apparatus == null
                || !apparatus.gameObject.activeInHierarchy
                || !apparatus.isLungPowered
                || apparatus.scrapValue <= 0
                || apparatus.isPocketed
                || apparatus.deactivated
                || ApparatusIsDocked(apparatus))
            {
                return false;
            }

            // Either flag routes the check to the holder. If playerHeldBy is null here, the
            // apparatus is unavailable.
            if (apparatus.isHeld || apparatus.playerHeldBy != null)
            {
                PlayerControllerB holder = apparatus.playerHeldBy;
                // The holder must be player-controlled, alive, inside the factory and outside the
                // ship room.
                return holder != null
                    && holder.isPlayerControlled
                    && !holder.isPlayerDead
                    && holder.isInsideFactory
                    && !holder.isInHangarShipRoom;
            }

            // On the ground, it must be inside the factory and out of both the ship room and the
            // elevator.
            return apparatus.isInFactory
                && !apparatus.isInShipRoom
                && !apparatus.isInElevator;
        }

        /// <summary>
        /// Stricter than the held test in ApparatusIsAvailable: the isHeld flag and a holder are
        /// both required, and a pocketed apparatus never counts.
        /// </summary>
        private static bool ApparatusIsPlayerHeld(LungProp apparatus)
        {
            return apparatus != null
                && apparatus.isHeld
                && !apparatus.isPocketed
                && apparatus.playerHeldBy != null;
        }

        private static bool ApparatusIsDocked(LungProp apparatus)
        {
            return apparatus != null
                && (apparatus.isLungDocked || apparatus.isLungDockedInElevator);
        }

        /// <summary>
        /// Decides whether the flock's members burn when the flock ends. A held apparatus is judged
        /// only by its holder's isInsideFactory; a loose one by being outside the factory, in the
        /// ship room or in the elevator. Null gives false.
        /// </summary>
        private static bool ApparatusHasLeftFacility(LungProp apparatus)
        {
            if (apparatus == null)
            {
                return false;
            }

            if (apparatus.isHeld && apparatus.playerHeldBy != null)
            {
                return !apparatus.playerHeldBy.isInsideFactory;
            }

            return (!apparatus.isInFactory || apparatus.isInShipRoom)
                || apparatus.isInElevator;
        }

        /// <summary>
        /// Drops whatever this bat was doing (search, active drain, current target) before taking a
        /// slot. It publishes Approaching and enters the flying state, unless the flock is already
        /// draining.
        /// </summary>
        private void JoinApparatusFlock(ApparatusFlock flock)
        {
            if (currentSearch.inProgress)
            {
                StopSearch(currentSearch);
            }

            if (currentBehaviourStateIndex == (int)State.HoverAtApparatus)
            {
                CancelActiveDrainServerRpc();
            }

            ClearTarget();
            activeApparatusFlock = flock;
            cachedApparatus = flock.Apparatus;
            // The slot is chosen before this bat is added to Members, so its own previous slot
            // value cannot block any slot.
            apparatusSlot = FindOpenApparatusSlot(flock);
            apparatusActuallyPerched = false;
            apparatusApproachProgressPosition = transform.position;
            apparatusApproachProgressAt = Time.time;
            apparatusApproachStartedAt = Time.time;
            nextApparatusApproachRepathAt = 0f;
            apparatusApproachDetour = Vector3.zero;
            flock.Members.Add(this);
            // Every join restarts the flock's 20-second abandonment countdown.
            flock.UnperchedSince = -1f;
            PublishApparatusState(flock, ApparatusPhase.Approaching);
            TransitionTo(flock.Phase == ApparatusPhase.Draining
                ? State.DrainingApparatus
                : State.FlyingToHeldApparatus);
        }

        /// <summary>
        /// Returns the lowest slot not used by any member, restarting the member scan after each
        /// collision. Example: members on slots 0, 1 and 3 give 0 (used), then 1 (used), then 2
        /// (free), so it returns 2.
        /// </summary>
        private static int FindOpenApparatusSlot(ApparatusFlock flock)
        {
            int slot = 0;
            while (true)
            {
                bool used = false;
                foreach (LightBatAI bat in flock.Members)
                {
                    if (bat != null && bat.apparatusSlot == slot)
                    {
                        used = true;
                        slot++;
                        break;
                    }
                }

                if (!used)
                {
                    return slot;
                }
            }
        }

        /// <summary>
        /// Writes the apparatus reference, phase, slot and generation for clients. Nothing is
        /// written unless this bat is the owner of a spawned object and the apparatus has a spawned
        /// NetworkObject. The perched count is published separately.
        /// </summary>
        private void PublishApparatusState(ApparatusFlock flock, ApparatusPhase phase)
        {
            if (!this.IsOwner
                || !this.IsSpawned
                || flock.Apparatus == null
                || !flock.Apparatus.TryGetComponent(out NetworkObject apparatusNetwork)
                || !apparatusNetwork.IsSpawned)
            {
                return;
            }

            this.syncedApparatus.Value = new NetworkObjectReference(apparatusNetwork);
            this.syncedApparatusPhase.Value = (int)phase;
            this.syncedApparatusSlot.Value = apparatusSlot;
            this.syncedApparatusGeneration.Value = flock.Generation;
        }

        /// <summary>
        /// A flock is valid only while it is not ending, its apparatus exists, it lists this bat,
        /// and the registry still maps the apparatus id to this exact instance. A flock that was
        /// replaced or removed fails even if the bat still references it.
        /// </summary>
        private bool TryGetValidApparatusFlock(out ApparatusFlock flock)
        {
            flock = activeApparatusFlock;
            return flock != null
                && !flock.Ending
                && flock.Apparatus != null
                && flock.Members.Contains(this)
                && activeApparatusFlocks.TryGetValue(flock.ApparatusId, out ApparatusFlock active)
                && active == flock;
        }

        /// <summary>
        /// Called by each member on the server every frame. The frame stamp lets only the first
        /// caller in a frame simulate, so a flock of five bats is simulated once per frame, not
        /// five times.
        /// </summary>
        private void UpdateApparatusFlockSimulation()
        {
            if (!this.IsServer || !TryGetValidApparatusFlock(out ApparatusFlock flock))
            {
                return;
            }

            if (flock.SimulatedFrame == Time.frameCount)
            {
                return;
            }

            flock.SimulatedFrame = Time.frameCount;
            SimulateApparatusFlock(flock);
        }

        /// <summary>
        /// One simulation step, in a fixed order. Members are pruned before they are counted, and
        /// the perched count is published before any phase decision. Availability is checked before
        /// the held and phase logic.
        /// </summary>
        private void SimulateApparatusFlock(ApparatusFlock flock)
        {
            LungProp apparatus = flock.Apparatus;
            if (apparatus == null || apparatus.deactivated)
            {
                EndApparatusFlock(flock, false, false);
                return;
            }

            PruneApparatusFlockMembers(flock);
            if (flock.Members.Count == 0)
            {
                EndApparatusFlock(flock, false, false);
                return;
            }

            int perched = CountPerchedApparatusBats(flock);
            PublishApparatusPerchedCount(flock, perched);

            bool playerHeld = ApparatusIsPlayerHeld(apparatus);
            flock.Holder = playerHeld ? apparatus.playerHeldBy : null;
            if (!ApparatusIsAvailable(apparatus))
            {
                // Members burn only when a powered, active apparatus became unavailable because it
                // was taken out of the facility.
                bool burnMembers = apparatus.isLungPowered
                    && !apparatus.deactivated
                    && ApparatusHasLeftFacility(apparatus);
                EndApparatusFlock(flock, false, burnMembers);
                return;
            }

            // While a player holds it, the flock moves to Perched once, releases custody and stops
            // draining. From then on it only updates the pull each frame and skips the phase
            // switch below.
            if (playerHeld)
            {
                if (flock.Phase != ApparatusPhase.Perched)
                {
                    ReleaseApparatusCustody(flock, false);
                    flock.DrainActive = false;
                    SetApparatusPhase(flock, ApparatusPhase.Perched);
                }

                UpdateApparatusPull(flock, perched);
                return;
            }

            ClearApparatusPull(flock);
            switch (flock.Phase)
            {
                case ApparatusPhase.Approaching:
                case ApparatusPhase.Perched:
                    // With nobody perched, the first such frame only records the time. The flock
                    // ends on a later frame once 20 seconds have passed without a perched bat.
                    if (perched <= 0)
                    {
                        flock.PerchedSince = -1f;
                        if (flock.UnperchedSince < 0f)
                        {
                            flock.UnperchedSince = Time.time;
                        }
                        else if (Time.time - flock.UnperchedSince >= ApparatusFlockAbandonTime)
                        {
                            EndApparatusFlock(flock, false, false);
                        }

                        return;
                    }

                    flock.UnperchedSince = -1f;
                    // Example: the first bat perches at t=10.0. At t=10.45 the settle time has
                    // passed and the flock begins hauling, or draining if docked.
                    if (flock.PerchedSince < 0f)
                    {
                        flock.PerchedSince = Time.time;
                    }

                    if (Time.time - flock.PerchedSince < ApparatusPerchSettleTime)
                    {
                        return;
                    }

                    if (ApparatusIsDocked(apparatus))
                    {
                        SetApparatusPhase(flock, ApparatusPhase.Draining);
                    }
                    else
                    {
                        BeginApparatusHaul(flock);
                    }
                    break;

                case ApparatusPhase.Hauling:
                    UpdateApparatusHaul(flock, perched);
                    break;

                case ApparatusPhase.Draining:
                    UpdateApparatusDrain(flock, perched);
                    break;
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the next element. Removes null, dead and
        /// burning bats, and bats whose active flock is now a different one.
        /// </summary>
        private void PruneApparatusFlockMembers(ApparatusFlock flock)
        {
            for (int i = flock.Members.Count - 1; i >= 0; i--)
            {
                LightBatAI bat = flock.Members[i];
                if (bat == null || bat.isEnemyDead || bat.syncedBurningOut.Value
                    || bat.activeApparatusFlock != flock)
                {
                    flock.Members.RemoveAt(i);
                    // Only bats that still point at this flock are detached with the return
                    // cooldown. A bat that has already moved to another flock keeps its new
                    // membership.
                    if (bat != null && bat.activeApparatusFlock == flock)
                    {
                        bat.DetachFromApparatusFlock(ApparatusReturnCooldown);
                    }
                }
            }
        }

        private static int CountPerchedApparatusBats(ApparatusFlock flock)
        {
            int count = 0;
            foreach (LightBatAI bat in flock.Members)
            {
                if (bat != null && !bat.isEnemyDead && bat.apparatusActuallyPerched)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Stores the count on the flock and copies it to each owned, spawned member, skipping
        /// writes when the networked value already matches.
        /// </summary>
        private static void PublishApparatusPerchedCount(ApparatusFlock flock, int perched)
        {
            flock.PublishedPerchedCount = perched;
            foreach (LightBatAI bat in flock.Members)
            {
                if (bat != null && bat.IsOwner && bat.IsSpawned
                    && bat.syncedApparatusPerchedCount.Value != perched)
                {
                    bat.syncedApparatusPerchedCount.Value = perched;
                }
            }
        }

        /// <summary>
        /// A repeated phase is ignored, so PhaseEnteredAt is not reset. On a real change,
        /// PerchedSince is cleared so the settle timer starts over.
        /// </summary>
        private void SetApparatusPhase(ApparatusFlock flock, ApparatusPhase phase)
        {
            if (flock.Phase == phase)
            {
                return;
            }

            flock.Phase = phase;
            flock.PhaseEnteredAt = Time.time;
            flock.PerchedSince = -1f;

            // Any phase not listed, including Approaching, maps to the flying state.
            State state = phase switch
            {
                ApparatusPhase.Hauling => State.CarryingApparatus,
                ApparatusPhase.Draining => State.DrainingApparatus,
                ApparatusPhase.Perched => State.PerchedOnHeldApparatus,
                _ => State.FlyingToHeldApparatus
            };
            foreach (LightBatAI bat in flock.Members)
            {
                if (bat == null || bat.isEnemyDead)
                {
                    continue;
                }

                // Bats still in flight keep flying and publish Approaching; they adopt the flock's
                // phase when they attach.
                if (!bat.apparatusActuallyPerched)
                {
                    bat.PublishApparatusState(flock, ApparatusPhase.Approaching);
                    continue;
                }

                bat.PublishApparatusState(flock, phase);
                bat.TransitionTo(state);
            }

            LogDebug($"LightBat Apparatus flock #{flock.Generation} -> {phase}.");
        }
        /// <summary>
        /// Per-frame approach for a flock member. It attaches when within 0.85 units of its slot.
        /// Otherwise it opens doors ahead, detects stalls, picks detours, gives up after long
        /// stalls, and steers the agent toward a reachable navigation point.
        /// </summary>
        private void FlyToApparatus()
        {
            if (!TryGetValidApparatusFlock(out ApparatusFlock flock))
            {
                DetachFromApparatusFlock(ApparatusReturnCooldown);
                return;
            }

            LungProp apparatus = flock.Apparatus;
            // Nothing is done while unavailable; the flock simulation decides whether the flock
            // ends.
            if (!ApparatusIsAvailable(apparatus))
            {
                return;
            }

            Vector3 attachPosition = GetApparatusAttachmentPosition(apparatus, apparatusSlot);
            float attachDistance = Vector3.Distance(transform.position, attachPosition);
            if (attachDistance <= ApparatusAttachDistance)
            {
                AttachToApparatus(flock);
                return;
            }

            OpenApparatusDoorsAhead(
                transform.position,
                attachPosition - transform.position,
                ApparatusDoorScanDistance);

            // A bat that stops making progress toward its destination detours sideways.
            if (Vector3.Distance(transform.position, apparatusApproachProgressPosition) >= 0.35f)
            {
                apparatusApproachProgressPosition = transform.position;
                apparatusApproachProgressAt = Time.time;
                apparatusApproachDetour = Vector3.zero;
            }
            else if (Time.time - apparatusApproachProgressAt >= ApparatusApproachStallTime)
            {
                apparatusApproachProgressAt = Time.time;
                apparatusApproachDetour = PickApparatusDetour(attachPosition);
                nextApparatusApproachRepathAt = 0f;
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.ResetPath();
                }

                // Example: a bat joined at t=0 and stalls again at t=7.1. The elapsed 7.1 seconds
                // meet the 7-second limit, so it leaves the flock.
                if (Time.time - apparatusApproachStartedAt >= ApparatusApproachGiveUpTime)
                {
                    LeaveApparatusFlock(flock, ApparatusReturnCooldown);
                    return;
                }
            }

            Vector3 destination = attachPosition + apparatusApproachDetour;
            if (Time.time >= nextApparatusApproachRepathAt
                || targetNavigationPosition == Vector3.zero)
            {
                nextApparatusApproachRepathAt = Time.time + ApparatusApproachRepathInterval;
                // Fallback order: the detoured point, then the slot position itself, and finally
                // the raw attachment position with its straight-line distance.
                if (!TryGetReachableNavigationPosition(
                        destination,
                        out targetNavigationPosition,
                        out targetPathDistance)
                    && !TryGetReachableNavigationPosition(
                        attachPosition,
                        out targetNavigationPosition,
                        out targetPathDistance))
                {
                    targetNavigationPosition = attachPosition;
                    targetPathDistance = attachDistance;
                }
            }

            SyncFinalClimb(attachPosition);

            if (agent != null)
            {
                agent.speed = 3.4f;
            }

            SetDestinationToPosition(targetNavigationPosition);
        }

        /// <summary>
        /// Returns a random horizontal offset perpendicular to the line toward the slot. Within 0.1
        /// units horizontally (squared length below 0.01) there is no useful side, so it returns
        /// zero. Example: with the target straight along +z, Cross(up, forward) is +x, so the
        /// detour lies 1.6 to 3.2 units to the left or right.
        /// </summary>
        private Vector3 PickApparatusDetour(Vector3 attachPosition)
        {
            Vector3 toTarget = attachPosition - transform.position;
            toTarget.y = 0f;
            if (toTarget.sqrMagnitude < 0.01f)
            {
                return Vector3.zero;
            }

            Vector3 lateral = Vector3.Cross(Vector3.up, toTarget.normalized);
            float direction = Random.value < 0.5f ? -1f : 1f;
            return lateral * (direction * Random.Range(1.6f, 3.2f));
        }
        /// <summary>
        /// Locks the bat onto its slot. An Approaching flock is published as Perched for this bat
        /// only; flock.Phase changes later in the simulation after the settle time. Late arrivals
        /// to a hauling or draining flock go straight into that state.
        /// </summary>
        private void AttachToApparatus(ApparatusFlock flock)
        {
            StopMoving();
            PrepareForFlashlightAttachment();
            // Set before publishing so this bat counts as perched in the next simulation step.
            apparatusActuallyPerched = true;
            apparatusApproachDetour = Vector3.zero;
            ApparatusPhase phase = flock.Phase == ApparatusPhase.Approaching
                ? ApparatusPhase.Perched
                : flock.Phase;
            PublishApparatusState(flock, phase);

            State state = phase switch
            {
                ApparatusPhase.Hauling => State.CarryingApparatus,
                ApparatusPhase.Draining => State.DrainingApparatus,
                _ => State.PerchedOnHeldApparatus
            };

            TransitionTo(state);

            LockToApparatus(flock.Apparatus, apparatusSlot);
        }
    }
}
