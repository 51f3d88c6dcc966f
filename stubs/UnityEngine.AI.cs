// Stand-in for Unity's navigation (namespace UnityEngine.AI): one flat walkable floor set by the host,
// straight-line paths across it, and an agent that moves its own simulated position along its path.
using System;

namespace UnityEngine.AI
{
    /// <summary>
    /// A host-set rectangle at one height is the only walkable area: sampling clamps points onto
    /// it, paths run straight between two snapped ends, and the agent steps its own position along
    /// them each Update, copying it to the transform.
    /// </summary>
    public enum NavMeshPathStatus
    {
        PathComplete,
        PathInvalid,
    }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance,
        LowQualityObstacleAvoidance,
        HighQualityObstacleAvoidance,
    }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] points = Array.Empty<Vector3>();

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int count = Math.Min(results.Length, points.Length);
            Array.Copy(points, results, count);
            return count;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // A path end or an agent placement counts as on the floor when the floor lies within this distance.
        internal const float EndSnapDistance = 1f;
        // The floor is the built-in Walkable area (area 0, mask bit 1).
        private const int WalkableMask = 1;

        private static bool hasFloor;
        private static float floorHeight;
        private static Vector3 floorMin;
        private static Vector3 floorMax;

        // Stand-in only: one flat walkable floor at `height` over the x/z rectangle min..max.
        public static void StandInFloor(float height, Vector3 min, Vector3 max)
        {
            hasFloor = true;
            floorHeight = height;
            floorMin = new Vector3(Math.Min(min.x, max.x), 0f, Math.Min(min.z, max.z));
            floorMax = new Vector3(Math.Max(min.x, max.x), 0f, Math.Max(min.z, max.z));
        }

        // Projects onto the floor (x/z clamped into the rectangle, y = floor height).
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (!hasFloor || (areaMask & WalkableMask) == 0)
            {
                return false;
            }

            Vector3 onFloor = new Vector3(
                Math.Clamp(sourcePosition.x, floorMin.x, floorMax.x),
                floorHeight,
                Math.Clamp(sourcePosition.z, floorMin.z, floorMax.z));
            float distance = Vector3.Distance(sourcePosition, onFloor);
            if (distance > maxDistance)
            {
                return false;
            }

            // Only position is filled; Unity's hit also carries distance, normal and area mask.
            hit = new NavMeshHit { position = onFloor };
            return true;
        }

        // A straight path between the floor points of both ends; each end must lie within EndSnapDistance of the floor.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (SamplePosition(sourcePosition, out NavMeshHit start, EndSnapDistance, areaMask) &&
                SamplePosition(targetPosition, out NavMeshHit end, EndSnapDistance, areaMask))
            {
                path.points = new[] { start.position, end.position };
                path.status = NavMeshPathStatus.PathComplete;
                return true;
            }

            path.points = Array.Empty<Vector3>();
            path.status = NavMeshPathStatus.PathInvalid;
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public float stoppingDistance;
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public int areaMask = NavMesh.AllAreas;
        public bool autoBraking = true;
        public bool updatePosition = true;
        public bool updateRotation = true;
        public bool updateUpAxis = true;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        private Vector3 simulatedPosition;
        private Vector3 currentVelocity;
        private NavMeshPath currentPath = new();
        private int nextCorner;

        public Vector3 nextPosition => simulatedPosition;
        public Vector3 velocity => currentVelocity;
        public NavMeshPath path => currentPath;
        public bool hasPath => currentPath.points.Length > 0;
        public bool isOnNavMesh =>
            isActiveAndEnabled && NavMesh.SamplePosition(simulatedPosition, out _, 0.001f, areaMask);
        public Vector3 steeringTarget => hasPath ? currentPath.points[nextCorner] : simulatedPosition;

        public float remainingDistance
        {
            get
            {
                if (!hasPath)
                {
                    return 0f;
                }
                float distance = 0f;
                Vector3 from = simulatedPosition;
                for (int i = nextCorner; i < currentPath.points.Length; i++)
                {
                    distance += Vector3.Distance(from, currentPath.points[i]);
                    from = currentPath.points[i];
                }
                return distance;
            }
        }

        // As in Unity, the agent heads for the floor point closest to the requested destination.
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out NavMeshHit closest, float.PositiveInfinity, areaMask))
            {
                return false;
            }
            // The path is ready when this returns, while Unity may compute it over later frames
            // with pathPending true.
            NavMeshPath newPath = new();
            if (!NavMesh.CalculatePath(simulatedPosition, closest.position, areaMask, newPath))
            {
                return false;
            }
            currentPath = newPath;
            nextCorner = 1;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            if (!isOnNavMesh)
            {
                path.points = Array.Empty<Vector3>();
                path.status = NavMeshPathStatus.PathInvalid;
                return false;
            }
            return NavMesh.CalculatePath(simulatedPosition, targetPosition, areaMask, path);
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, NavMesh.EndSnapDistance, areaMask))
            {
                return false;
            }
            simulatedPosition = hit.position;
            currentVelocity = Vector3.zero;
            ResetPath();
            FollowWithTransform();
            return true;
        }

        public void ResetPath()
        {
            currentPath = new NavMeshPath();
            nextCorner = 0;
        }

        // Placed on the floor under its transform (within EndSnapDistance), else left where the transform is.
        private void OnEnable()
        {
            Vector3 feet = transform.position - Vector3.up * baseOffset;
            simulatedPosition = NavMesh.SamplePosition(feet, out NavMeshHit hit, NavMesh.EndSnapDistance, areaMask)
                ? hit.position
                : feet;
            currentVelocity = Vector3.zero;
            ResetPath();
        }

        // Moves at constant speed along the path corners and stops within stoppingDistance of the end;
        // an agent off the floor stays put.
        private void Update()
        {
            if (!isOnNavMesh)
            {
                currentVelocity = Vector3.zero;
                return;
            }

            Vector3 start = simulatedPosition;
            if (hasPath)
            {
                // Moves at full speed from the first frame and never turns the transform;
                // acceleration, autoBraking, angularSpeed, updateRotation, radius and obstacle
                // avoidance are ignored, whereas Unity's agent speeds up, slows near the end,
                // rotates and steers around others.
                float step = Math.Min(speed * Time.deltaTime, remainingDistance - stoppingDistance);
                while (step > 0f && nextCorner < currentPath.points.Length)
                {
                    Vector3 corner = currentPath.points[nextCorner];
                    float toCorner = Vector3.Distance(simulatedPosition, corner);
                    if (toCorner <= step)
                    {
                        simulatedPosition = corner;
                        step -= toCorner;
                        if (nextCorner < currentPath.points.Length - 1)
                        {
                            nextCorner++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        simulatedPosition = Vector3.MoveTowards(simulatedPosition, corner, step);
                        step = 0f;
                    }
                }
            }

            currentVelocity = Time.deltaTime > 0f ? (simulatedPosition - start) / Time.deltaTime : Vector3.zero;
            FollowWithTransform();
        }

        private void FollowWithTransform()
        {
            if (updatePosition)
            {
                transform.position = simulatedPosition + Vector3.up * baseOffset;
            }
        }
    }
}
