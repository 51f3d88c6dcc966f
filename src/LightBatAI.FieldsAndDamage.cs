/*
 * Holds the bat's inspector fields, its server-written network variables and its static
 * registries, and handles damage and removal. The network variables replicate burn, flashlight
 * raid and apparatus state to every client. The static dictionaries and lists are shared by every
 * LightBatAI instance in the running process. KillEnemy and OnDestroy run the same release
 * sequence before the base call: sunlight burn attachment, apparatus flock, flashlight raid, perch
 * slot and item lamp reservation, then a server-only lamp drain stop and a burn-state reset.
 * KillEnemy passes true to the steps that take a replicate flag, and OnDestroy passes false.
 * HitEnemy plays a throttled hit sound and raises the local player's fear, then on the owner
 * subtracts HP and either kills the bat or starts a flee.
 */
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using HarmonyLib;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        [Header("LightBat")]
        public Transform visualRoot;
        public AudioClip[] flapSounds;
        public AudioClip burningSound;
        public Material burnEdgeMaterial;
        /// <summary>
        /// Every NetworkVariable in this class is readable by all clients but writable only by the
        /// server, so code running on a client may read these values but must not assign them.
        /// </summary>
        private readonly NetworkVariable<NetworkObjectReference> syncedRaidFlashlight = new(
            default,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<NetworkObjectReference> syncedBurnFlashlight = new(
            default,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<NetworkObjectReference> syncedBurnLamp = new(
            default,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<NetworkObjectReference> syncedBurnApparatus = new(
            default,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        /// <summary>
        /// Starts at -1, the same initial value the per-instance slot fields below use before a
        /// slot is assigned.
        /// </summary>
        private readonly NetworkVariable<int> syncedBurnApparatusSlot = new(
            -1,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<bool> syncedEnergized = new(
            false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<bool> syncedBurningOut = new(
            false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<float> syncedDissolveProgress = new(
            0f,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );

        private readonly NetworkVariable<bool> syncedFinalClimb = new(
            false,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );

        private readonly NetworkVariable<float> syncedCruiseHeightOffset = new(
            0f,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );

        /// <summary>
        /// Search settings are fixed when the bat is constructed, so every search started with this
        /// routine uses the same width, precision and randomization.
        /// </summary>
        private readonly AISearchRoutine wideSearch = new()
        {
            loopSearch = true,
            searchWidth = 200f,
            searchPrecision = 12f,
            randomized = true
        };
        private readonly Dictionary<int, float> blockedFacilityTargets = new();
        private int targetFacilityLightIndex = -1;
        private float appliedEyeGlow = -1f;
        private bool boundsFollowSkeleton = true;
        private float cachedSafeFlightHeight = float.PositiveInfinity;
        /// <summary>
        /// Negative infinity makes Time.time minus this value infinite, so the first hit always
        /// passes the 0.08 second throttle in PlayConfiguredHitSound.
        /// </summary>
        private float lastHitSoundTime = float.NegativeInfinity;
        private int animatorStateFrame = -1;
        private int flightProgressFrame = -1;
        private int reservedFacilityAnimatorId = -1;
        private int reservedPerchSlot = -1;
        private int reservedLampInstanceId = -1;
        /// <summary>
        /// These static collections belong to the type, not to a bat, so every instance on the same
        /// machine reads and writes the same entries; each machine keeps its own copy, since
        /// statics are not networked.
        /// </summary>
        private static readonly Dictionary<ulong, ApparatusFlock> activeApparatusFlocks = new();
        private static readonly Dictionary<ulong, ApparatusHold> apparatusHolds = new();
        private static readonly Dictionary<int, ApparatusLightVisualState> apparatusLightVisualStates = new();
        private static readonly Dictionary<int, float> nextApparatusDoorOpenTime = new();
        private static readonly Dictionary<ulong, int> apparatusPullFrame = new();
        private static readonly Dictionary<ulong, ApparatusDrainProgress> apparatusDrainProgress = new();
        private static readonly Dictionary<ulong, ApparatusLiftState> apparatusLiftStates = new();
        private static readonly List<ulong> apparatusLiftSweepBuffer = new();
        private static readonly RaycastHit[] apparatusLiftProbeHits = new RaycastHit[64];
        private static readonly Dictionary<int, bool> apparatusLiftProbeWorldColliders = new();
        private static readonly Collider[] apparatusDoorProbeColliders = new Collider[256];
        private static readonly Dictionary<int, DoorLock> apparatusDoorColliders = new();
        private static readonly NavMeshPath apparatusRoutePath = new();
        private static readonly HashSet<ulong> announcedApparatusDrains = new();
        private static readonly List<ulong> apparatusHoldSweepBuffer = new();
        private static int apparatusSessionSeed = int.MinValue;
        private static int apparatusSessionLevelId = int.MinValue;
        private static int apparatusHoldSweepFrame = -1;
        private static readonly Dictionary<int, ApparatusShape> apparatusShapes = new();
        private static readonly List<Vector3> deathPoseVertexScratch = new();
        private static int deathPoseLastBakeFrame = -1;
        /// <summary>
        /// Shader property IDs are looked up once when the type initializes, so later material
        /// calls can use integer IDs instead of strings.
        /// </summary>
        private static readonly int EmissiveColorProperty = Shader.PropertyToID("_EmissiveColor");
        private static readonly int EmissiveColorLdrProperty = Shader.PropertyToID("_EmissiveColorLDR");
        private static readonly int EmissiveIntensityProperty = Shader.PropertyToID("_EmissiveIntensity");
        private static readonly int StandardEmissionColorProperty = Shader.PropertyToID("_EmissionColor");
        private static readonly Dictionary<int, BurnMeshAnalysis> burnAnalysisCache = new();
        private static readonly Dictionary<int, SharedFacilityLightState> sharedFacilityLights = new();
        private static readonly Color EyeEnergyColor = new(1f, 0.5f, 0.14f, 1f);
        private static readonly List<LightBatAI> liveBats = new();
        private readonly List<BurnMeshState> burnMeshes = new();
        private readonly List<TargetCandidate> candidateBuffer = new();
        private static readonly HashSet<int> raidFlashlightScratch = new();
        private static readonly List<LightBatAI> raidCandidateScratch = new();
        private int flashlightRaidOrbitSlot = -1;
        private static readonly List<FlashlightItem> cachedFlashlights = new();
        private static readonly List<GrabbableObject> cachedGrabbables = new();
        private static readonly List<LungProp> cachedApparatuses = new();
        private static float itemScanRefreshedAt = -1f;
        private int lastFlapSoundIndex = -1;
        private static readonly RaycastHit[] perchProbeHits = new RaycastHit[32];
        private static readonly int FlyStateHash = Animator.StringToHash("Fly");
        private static readonly int AttachedToLightStateHash = Animator.StringToHash("AttachedToLight");
        private static readonly Dictionary<int, Light[]> facilityLightCache = new();
        private static readonly Dictionary<int, Light[]> itemLampLightCache = new();
        private static readonly Dictionary<int, bool> itemLampIdentityCache = new();
        private static readonly Dictionary<ulong, FlashlightRaid> activeFlashlightRaids = new();
        private static readonly HashSet<int> lockedFlashlights = new();
        private static readonly Dictionary<int, ulong> reservedItemLamps = new();
        private static readonly HashSet<ulong> activeLampDrains = new();
        private static readonly Dictionary<int, LampVisualState> lampVisualStates = new();
        private static readonly Dictionary<ulong, LampValueState> lampValueStates = new();
        /// <summary>
        /// Holds each of 0 to 11 exactly once, and consecutive entries alternate between the two
        /// halves of that range (0 then 6, 3 then 9), so the first picks are spread far apart by
        /// index.
        /// </summary>
        private static readonly int[] PerchSlotOrder =
        {
            0, 6, 3, 9, 1, 7, 4, 10, 2, 8, 5, 11
        };
        /// <summary>
        /// Apparatus state mirrored from the server: the target object, a phase, a slot, a
        /// generation counter, a perched count, a pull vector and a carry pose with its tick.
        /// </summary>
        private readonly NetworkVariable<NetworkObjectReference> syncedApparatus = new(
            default,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<int> syncedApparatusPhase = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<int> syncedApparatusSlot = new(
            -1,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<int> syncedApparatusGeneration = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<int> syncedApparatusPerchedCount = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<Vector3> syncedApparatusPull = new(
            Vector3.zero,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<Vector3> syncedApparatusCarryPosition = new(
            Vector3.zero,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<float> syncedApparatusCarryYaw = new(
            0f,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private readonly NetworkVariable<int> syncedApparatusCarryTick = new(
            0,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server
        );
        private int apparatusSlot = -1;

        /// <summary>
        /// A static, non-readonly buffer of 64 corners shared by all bats, so a call that reassigns
        /// it changes it for every instance.
        /// </summary>
        private static Vector3[] pathCornerBuffer = new Vector3[64];

        /// <summary>
        /// The bat's reservations and shared registry entries are released before base.KillEnemy
        /// runs, so other bats see free slots, lamps and raids as soon as this one dies.
        /// </summary>
        public override void KillEnemy(bool destroy = false)
        {
            ReleaseSunlightBurnAttachment(true);
            LeaveApparatusFlockOnRemoval(true);
            LeaveFlashlightRaidOnRemoval(true);
            ReleaseFacilityPerchSlot();
            ReleaseItemLampReservation();
            // Only the server stops lamp drains, which keeps the drain stop from running on any
            // client.
            if (IsServer)
            {
                StopActiveLampDrainOnServer();
            }
            ResetSyncedBurnStateForReuse(true);

            base.KillEnemy(destroy);
        }

        /// <summary>
        /// Mirrors KillEnemy step for step, but passes false wherever KillEnemy passes true.
        /// </summary>
        public override void OnDestroy()
        {
            ReleaseSunlightBurnAttachment(false);
            LeaveApparatusFlockOnRemoval(false);
            LeaveFlashlightRaidOnRemoval(false);
            ReleaseFacilityPerchSlot();
            ReleaseItemLampReservation();
            if (IsServer)
            {
                StopActiveLampDrainOnServer();
            }
            ResetSyncedBurnStateForReuse(false);

            base.OnDestroy();
        }

        /// <summary>
        /// Removes this bat from its flashlight raid, if it has one. With replicate false it tears
        /// the raid down locally. With replicate true a volunteer hands off to EndFlashlightRaid,
        /// and any other member just leaves.
        /// </summary>
        private void LeaveFlashlightRaidOnRemoval(bool replicate = true)
        {
            if (activeFlashlightRaid == null)
            {
                return;
            }

            FlashlightRaid raid = activeFlashlightRaid;
            // The local path does the teardown inline, clearing this bat's raid fields before
            // touching the raid so the member loop below cannot reach it again.
            if (!replicate)
            {
                bool wasVolunteer = isFlashlightRaidVolunteer;
                activeFlashlightRaid = null;
                isFlashlightRaidVolunteer = false;
                flashlightRaidOrbitSlot = -1;
                raid.Members.Remove(this);
                // Once the volunteer leaves, the whole raid ends, not just this bat's place in it.
                if (wasVolunteer)
                {
                    // The entry is removed only if the registry still maps this flashlight id to
                    // this same raid object, so a newer raid registered for the same flashlight
                    // survives.
                    if (activeFlashlightRaids.TryGetValue(raid.FlashlightId, out FlashlightRaid current) && ReferenceEquals(current, raid))
                    {
                        activeFlashlightRaids.Remove(raid.FlashlightId);
                    }

                    // The raid is marked as ending and its flashlight is unlocked before the
                    // remaining members are detached.
                    raid.Ending = true;
                    ApplyRaidFlashlightLock(raid.Flashlight, false);
                    // Null members are skipped; each one left has its raid reference, volunteer
                    // flag and orbit slot reset, and the member list is then cleared.
                    foreach (LightBatAI raider in raid.Members)
                    {
                        if (raider == null)
                        {
                            continue;
                        }

                        raider.activeFlashlightRaid = null;
                        raider.isFlashlightRaidVolunteer = false;
                        raider.flashlightRaidOrbitSlot = -1;
                    }
                    raid.Members.Clear();
                }
                else
                {
                    // A non-volunteer leaving shrinks the raid, so the remaining members get new
                    // orbit slots.
                    ReassignRaidOrbitSlots(raid);
                }

                return;
            }

            if (isFlashlightRaidVolunteer)
            {
                // EndFlashlightRaid takes over all teardown here; this bat's own fields are not
                // cleared in this branch.
                EndFlashlightRaid(raid, false);
                return;
            }

            // The member is removed before the slots are reassigned, so the reassignment only
            // counts the bats that remain.
            raid.Members.Remove(this);
            ReassignRaidOrbitSlots(raid);
            activeFlashlightRaid = null;
            isFlashlightRaidVolunteer = false;
            flashlightRaidOrbitSlot = -1;
        }

        /// <summary>
        /// Returns the cached renderer, or finds the first SkinnedMeshRenderer with a shared mesh
        /// under visualRoot (or this transform), inactive children included. If none qualifies it
        /// returns null, and because nothing was cached, the next call searches again.
        /// </summary>
        private SkinnedMeshRenderer ResolveDeathPoseRenderer()
        {
            if (deathPoseRenderer != null)
            {
                return deathPoseRenderer;
            }

            Transform searchRoot = visualRoot != null ? visualRoot : transform;
            SkinnedMeshRenderer[] renderers = searchRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                if (renderer == null || renderer.sharedMesh == null)
                {
                    continue;
                }

                deathPoseRenderer = renderer;
                return deathPoseRenderer;
            }

            return deathPoseRenderer;
        }

        public override void HitEnemy(
            int force = 1,
            GameNetcodeStuff.PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false,
            int hitID = -1
        )
        {
            // The base call gets playHitSFX false because the sound is played by
            // PlayConfiguredHitSound right after it, with its own throttle.
            base.HitEnemy(force, playerWhoHit, false, hitID);
            PlayConfiguredHitSound();
            ApplyHitFear(playerWhoHit);
            // The sound and fear steps above run for every caller, but HP is only changed on the
            // owner of a living bat.
            if (isEnemyDead || !IsOwner)
            {
                return;
            }

            // HP 3 hit with force 1 leaves 2 and starts a flee; HP 1 hit with force 2 leaves -1
            // and kills the bat.
            enemyHP -= force;
            if (enemyHP <= 0)
            {
                // An active search is stopped before the kill request, so it does not keep running
                // on a bat that is being killed.
                if (currentSearch.inProgress)
                {
                    StopSearch(currentSearch);
                }

                KillEnemyOnOwnerClient();
                return;
            }

            // A flee needs a known attacker, so a hit with no player lowers HP without starting
            // one.
            if (playerWhoHit != null)
            {
                BeginFlee(playerWhoHit);
            }
        }

        /// <summary>
        /// Hits within 0.08 seconds of the last played sound stay silent. A missing voice source,
        /// enemy type or clip also skips the sound, and then the time stamp is not updated either.
        /// </summary>
        private void PlayConfiguredHitSound()
        {
            if (Time.time - lastHitSoundTime < 0.08f
                || creatureVoice == null
                || enemyType == null
                || enemyType.hitEnemyVoiceSFX == null)
            {
                return;
            }

            lastHitSoundTime = Time.time;
            creatureVoice.PlayOneShot(enemyType.hitEnemyVoiceSFX);
        }

        /// <summary>
        /// Fear is raised only on the machine whose local player made the hit, using the class's
        /// HitFearLevel constant.
        /// </summary>
        private static void ApplyHitFear(GameNetcodeStuff.PlayerControllerB playerWhoHit)
        {
            if (playerWhoHit == null
                || GameNetworkManager.Instance == null
                || GameNetworkManager.Instance.localPlayerController != playerWhoHit)
            {
                return;
            }

            playerWhoHit.JumpToFearLevel(HitFearLevel);
        }
    }
}
