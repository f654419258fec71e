// Stand-in for UnityEngine.AI: the nav mesh covers everything, so every path is complete, and an
// agent walks its transform straight toward its destination at its speed each frame.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public enum ObstacleAvoidanceType { LowQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Every point is on the nav mesh, so the nearest nav mesh point is the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Unity returns false when no nav mesh point lies within maxDistance. This stub
            // ignores maxDistance and areaMask and always succeeds at the source point.
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // Both positions and the mask are ignored, so every path is complete here. Unity gives
            // an invalid or partial status when no full route exists.
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshObstacle : Behaviour { }

    public class NavMeshAgent : Behaviour
    {
        [NonSerialized] Vector3 target;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoBraking { get; set; } = true;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        [field: NonSerialized] public bool hasPath { get; private set; }
        [field: NonSerialized] public Vector3 velocity { get; set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, target) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            this.target = target;
            hasPath = true;
            return true;
        }

        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
            => isOnNavMesh && NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, path);

        // Straight toward the destination, stopping stoppingDistance short; turns toward the
        // walking direction at angularSpeed.
        internal override void EngineTick(float dt)
        {
            Vector3 to = target - transform.position;
            float left = to.magnitude - stoppingDistance;
            if (!hasPath || speed <= 0f || left <= 1e-4f || dt <= 0f) { velocity = Vector3.zero; return; }
            Vector3 step = to.normalized * Mathf.Min(speed * dt, left);
            transform.position += step;
            velocity = step / dt;
            var flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
