// Stand-in for the engine's UnityEngine.AI: NavMesh (every point is walkable) and NavMeshAgent (moves its transform
// straight toward its destination at its speed each frame).
using System;

namespace UnityEngine.AI
{
    /// <summary>NavMesh queries; in the stand-in every point is on the mesh.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>Always hits, at the point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    /// <summary>Result of a NavMesh query.</summary>
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete
    }

    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance,
        HighQualityObstacleAvoidance
    }

    /// <summary>
    /// A path-following mover: each frame, while enabled, active, not stopped and with a path, it moves straight toward
    /// the destination at <see cref="speed"/>, halting at <see cref="stoppingDistance"/>, and turns toward its motion.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        Vector3 m_destination;
        Vector3 m_simulated;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => velocity;

        /// <summary>True while enabled on an active object (every point is on the mesh).</summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        /// <summary>The simulated position: the transform's while updatePosition is on.</summary>
        public Vector3 nextPosition
        {
            get => updatePosition ? transform.position : m_simulated;
            set => m_simulated = value;
        }

        /// <summary>Sets the target; false (with an error) when the agent is not active on the mesh.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            m_simulated = hasPath || updatePosition ? m_simulated : transform.position;
            m_destination = target;
            hasPath = true;
            return true;
        }

        /// <summary>Moves the agent to <paramref name="newPosition"/> at once and drops its path.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = m_simulated = newPosition;
            hasPath = false;
            velocity = Vector3.zero;
            return true;
        }

        internal override void EngineUpdate()
        {
            float dt = Time.deltaTime;
            Vector3 pos = nextPosition;
            Vector3 toGoal = m_destination - pos;
            float dist = toGoal.magnitude;
            if (!hasPath || isStopped || dt <= 0f || dist <= Math.Max(stoppingDistance, 0.001f))
            {
                velocity = Vector3.zero;
                hasPath &= dist > 0.001f;
                return;
            }
            float step = Math.Min(speed * dt, dist - stoppingDistance);
            Vector3 dir = toGoal / dist;
            velocity = dir * (step / dt);
            if (updatePosition)
            {
                transform.position = pos + dir * step;
            }
            else
            {
                m_simulated = pos + dir * step;
            }
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
        }
    }
}
