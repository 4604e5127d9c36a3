// Stand-in of the Unity engine, not the real thing: a navigation "mesh" that covers the whole
// world and agents that walk straight to their destination at their speed, keeping their height.
// Written from the callers in src.

using System.Collections.Generic;

namespace UnityEngine.AI
{
    /// <summary>Result of a navigation query.</summary>
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    /// <summary>Queries on the navigation mesh, which here is everywhere.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The nearest point on the mesh: with the mesh everywhere, the point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    /// <summary>
    /// A walker. While enabled on an active object it is on the mesh; each frame it moves in a
    /// straight line over the ground (x and z only) toward its destination at speed, turning to
    /// face where it goes.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> s_All = new List<NavMeshAgent>();

        Vector3 m_Destination;
        bool m_HasPath;

        /// <summary>Walking speed in units per second.</summary>
        public float speed { get; set; } = 3.5f;

        // The game sets these and nothing reads them: turns are instant and agents do not bump.
        public float angularSpeed, radius, height;

        /// <summary>While true the agent keeps its path but does not move.</summary>
        public bool isStopped { get; set; }

        /// <summary>True while enabled on an active object: the mesh covers everything.</summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        /// <summary>Paths are found at once, so never pending.</summary>
        public bool pathPending => false;

        /// <summary>True while walking toward a destination.</summary>
        public bool hasPath => m_HasPath;

        /// <summary>Ground distance left to the destination; 0 with no path.</summary>
        public float remainingDistance => m_HasPath ? Flat(m_Destination - transform.position).magnitude : 0f;

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        internal override void OnAttached() => s_All.Add(this);

        internal override void OnDetached() => s_All.Remove(this);

        internal override void OnEngineDisable() => m_HasPath = false;

        /// <summary>Sets a destination; false (and an error, like the engine) when the agent is not on the mesh.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            m_Destination = target;
            m_HasPath = true;
            return true;
        }

        /// <summary>Drops the current path.</summary>
        public void ResetPath() => m_HasPath = false;

        /// <summary>Moves the agent to a point at once, dropping its path.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            m_HasPath = false;
            return true;
        }

        /// <summary>One step of walking for this agent.</summary>
        void Step(float dt)
        {
            if (!m_HasPath || isStopped || !isOnNavMesh)
            {
                return;
            }
            Transform tr = transform;
            Vector3 pos = tr.position;
            Vector3 to = Flat(m_Destination - pos);
            float dist = to.magnitude;
            if (dist <= 1e-4f)
            {
                // Arrived: the path is used up.
                m_HasPath = false;
                return;
            }
            float stepLen = Mathf.Min(speed * dt, dist);
            Vector3 dir = to / dist;
            tr.position = pos + dir * stepLen;
            tr.rotation = Quaternion.LookRotation(dir);
            if (stepLen >= dist - 1e-4f)
            {
                m_HasPath = false;
            }
        }

        /// <summary>Moves every agent one frame (called by the host after Update).</summary>
        internal static void StepAll(float dt)
        {
            foreach (NavMeshAgent a in s_All.ToArray())
            {
                if (!a.m_Destroyed)
                {
                    a.Step(dt);
                }
            }
        }

        /// <summary>Forgets every agent (Host.Reset).</summary>
        internal static void Clear() => s_All.Clear();
    }
}
