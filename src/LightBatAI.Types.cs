/*
 * Declares the data that LightBatAI's partial classes keep across frames and share between bats.
 * Shared state lives in mutable classes, such as one flock per apparatus, one raid per flashlight
 * and one record per facility light. Small structs are passed by value while a target is chosen.
 * Being reference types, the shared classes are changed in place, so every bat holding one sees
 * the same values. Only ApparatusHoldDriver carries behaviour: it is a frame hook into the class's
 * static hold sweep.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LightBat
{
    public sealed partial class LightBatAI : EnemyAI
    {
        /// <summary>
        /// Members take the values 0 to 3 in declaration order, so a new ApparatusFlock, whose
        /// Phase is never initialised, starts in Approaching.
        /// </summary>
        private enum ApparatusPhase
        {
            Approaching,
            Perched,
            Hauling,
            Draining,
        }

        /// <summary>
        /// Host-simulated state shared by the bats working one apparatus.
        /// </summary>
        private sealed class ApparatusFlock
        {
            public ulong ApparatusId;
            public LungProp Apparatus;
            public int Generation;
            public PlayerControllerB Holder;
            /// <summary>
            /// readonly fixes only the list reference: the list always exists, starts empty and is
            /// changed in place as bats are added and removed.
            /// </summary>
            public readonly List<LightBatAI> Members = new();
            public ApparatusPhase Phase;
            public float PhaseEnteredAt;
            public bool Ending;
            public int SimulatedFrame;
            // Negative means not started.
            public float PerchedSince = -1f;
            /// <summary>
            /// UnperchedSince and PullStartedAt below also start at -1, while every other time
            /// field here starts at 0.
            /// </summary>
            public float UnperchedSince = -1f;
            public int PublishedPerchedCount;
            public GameObject NavObject;
            public NavMeshAgent Nav;
            public bool NavReady;
            public float PullStartedAt = -1f;
            public Vector3 PullDirection;
            public bool HasPullDestination;
            public float NextPullDestinationAt;
            public Vector3 PullDestination;
            public float NextPullRouteAt;
            public Vector3 PullRouteDirection;
            public Vector3 PublishedPull;
            public Vector3 HaulOrigin;
            public float HaulStartedAt;
            public float HaulProgressAt;
            public Vector3 HaulProgressPosition;
            public float NextHaulReplanAt;
            public int HaulReplanCount;
            public float HaulHeight;
            public bool HasHaulDestination;
            public Vector3 HaulDestination;
            public Vector3 CarryPosition;
            public Vector3 CarryFacing;
            public float CarryYaw;
            public float NextCarryPublishAt;
            public int CarryTick;
            public bool DrainActive;
            public bool DrainCompleted;
            public float DrainElapsed;
            public float NextDrainSyncAt;
        }

        /// <summary>
        /// Client-local custody of a carried apparatus, parented to an anchor that follows the synced carry pose.
        /// </summary>
        private sealed class ApparatusHold
        {
            public ulong ApparatusId;
            public LungProp Apparatus;
            public int Generation;
            public GameObject AnchorObject;
            public Transform Anchor;
            public Vector3 SmoothPosition;
            public float SmoothYaw;
            public int TouchedFrame;
            public int AppliedTick;
            public int AppliedFrame;
            public bool Primed;
        }

        /// <summary>
        /// Sweeps orphaned apparatus holds every frame, also when no live bat is left to do it.
        /// </summary>
        private sealed class ApparatusHoldDriver : MonoBehaviour
        {
            /// <summary>
            /// LateUpdate runs after every Update of the frame, so the sweep sees what the bats'
            /// Updates left that frame; the sweep is static, so this component needs no link to any
            /// bat.
            /// </summary>
            private void LateUpdate()
            {
                SweepOrphanedApparatusHolds();
            }
        }

        private sealed class ApparatusShape
        {
            public LungProp Apparatus;
            public Vector3 LocalCenter;
            public Vector3 Extents;
        }

        private sealed class ApparatusDrainProgress
        {
            public float Elapsed;
            public int StartValue;
            public int TargetValue;
            public bool Completed;
        }

        private sealed class ApparatusLiftState
        {
            public int TouchedFrame;
            public bool HasGround;
            public float GroundY;
            public float Height;
            public bool HoldingVertical;
        }

        /// <summary>
        /// Lights and FullIntensities are parallel arrays of the same length.
        /// </summary>
        private sealed class ApparatusLightVisualState
        {
            public LungProp Apparatus;
            public Light[] Lights;
            public float[] FullIntensities;
        }

        /// <summary>
        /// One shared raid on a lit flashlight that a player holds.
        /// </summary>
        private sealed class FlashlightRaid
        {
            public ulong FlashlightId;
            public FlashlightItem Flashlight;
            public PlayerControllerB Player;
            public LightBatAI Volunteer;
            public int RaidGeneration;
            public readonly List<LightBatAI> Members = new();
            public bool Ending;
            public bool DeployingFlashlight;
            public bool OwnerConfirmedEquipped;
            public int DeploymentRequestId;
            public float DeploymentStartedAt;
            public float NextDeploymentRequestAt;
            // Negative means not started.
            public float HandStableSince = -1f;
            public float HandLostSince = -1f;
            /// <summary>
            /// Each raid gets its own copy of the RaidReturnCooldown constant, so changing one
            /// raid's value leaves other raids and the constant alone.
            /// </summary>
            public float ReturnCooldown = RaidReturnCooldown;
        }

        /// <summary>
        /// A mutable struct: assigning or passing it by value copies it, so changes to a copy never
        /// reach the original; a default instance has Closest null and ClosestDistance 0, not a
        /// large value.
        /// </summary>
        private struct RaidFlashlightSearch
        {
            public FlashlightItem Closest;
            public NetworkObject ClosestNetworkObject;
            public float ClosestDistance;
        }

        /// <summary>
        /// All fields are set once in the constructor and never change; default(TargetCandidate)
        /// has null references, a zero position and the TargetKind whose value is 0.
        /// </summary>
        private readonly struct TargetCandidate
        {
            public readonly TargetKind Kind;
            public readonly int FacilityIndex;
            public readonly FlashlightItem Flashlight;
            public readonly GrabbableObject Lamp;
            public readonly Vector3 Position;
            public readonly float StraightLineDistance;

            public TargetCandidate(
                TargetKind kind,
                int facilityIndex,
                FlashlightItem flashlight,
                GrabbableObject lamp,
                Vector3 position,
                float straightLineDistance)
            {
                Kind = kind;
                FacilityIndex = facilityIndex;
                Flashlight = flashlight;
                Lamp = lamp;
                Position = position;
                StraightLineDistance = straightLineDistance;
            }
        }

        /// <summary>
        /// Mutable, unlike TargetCandidate, so its fields can be set one by one, but it is still
        /// copied whole on every assignment.
        /// </summary>
        private struct TargetChoice
        {
            public TargetKind Kind;
            public int FacilityIndex;
            public FlashlightItem Flashlight;
            public GrabbableObject Lamp;
            public Vector3 NavigationPosition;
            public Vector3 VisualPosition;
            public float PathDistance;
        }

        /// <summary>
        /// Per facility light, shared by all bats: drained energy, flicker window and perch slots.
        /// </summary>
        private sealed class SharedFacilityLightState
        {
            public Animator Animator;
            public Light[] Lights;
            public float[] FullIntensities;
            /// <summary>
            /// readonly fixes only the dictionary reference; it starts empty and its entries can
            /// still change.
            /// </summary>
            public readonly Dictionary<ulong, int> PerchSlots = new();
            /// <summary>
            /// A new record starts at 1, before any bat has changed it.
            /// </summary>
            public float RemainingEnergy = 1f;
            public float FlickerStartedAt;
            public float FlickerEndsAt;
            /// <summary>
            /// A nullable bool: a new record holds null, which code that reads it must handle apart
            /// from false.
            /// </summary>
            public bool? HasOnParameter;
        }

        private sealed class BurnMeshState
        {
            public SkinnedMeshRenderer BodyRenderer;
            public SkinnedMeshRenderer EdgeRenderer;
            public Mesh OriginalMesh;
            public Mesh BodyMesh;
            public Mesh EdgeMesh;
            public int[][] SourceTriangles;
            public float[][] TriangleScores;
            public int[][] SortedTriangles;
            public float[][] SortedScores;
            public int EdgeMaterialCount;
            public bool BurnBuffersReady;
            public int[] AppliedBodyCount;
            public int[] AppliedKeptCount;
        }

        /// <summary>
        /// Its four arrays have the same names and types as BurnMeshState's, so they can be
        /// assigned across; assigning an array shares it rather than copying it.
        /// </summary>
        private sealed class BurnMeshAnalysis
        {
            public int[][] SourceTriangles;
            public float[][] TriangleScores;
            public int[][] SortedTriangles;
            public float[][] SortedScores;
        }
    }
}
