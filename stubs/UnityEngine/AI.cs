// Stand-in for UnityEngine.AI: NavMesh queries answer with the straight segment between the two points.
using System;

namespace UnityEngine.AI
{
    // Holds values and plans straight paths; it moves nothing on its own.
    public class NavMeshAgent : UnityEngine.Behaviour
    {
        Vector3 next; bool placed;
        readonly NavMeshPath current = new NavMeshPath();
        public float speed = 3.5f, acceleration = 8f, angularSpeed = 120f;
        public bool isStopped, updatePosition = true, updateRotation = true, autoRepath = true, autoTraverseOffMeshLink = true;
        public int agentTypeID, areaMask = -1;
        /// <summary>
        /// True whenever the agent is active and enabled; Unity's isOnNavMesh is true only once the
        /// agent has been placed on a NavMesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        /// <summary>
        /// Always false, since SetDestination fills the path before it returns; in Unity the path
        /// may be computed over later frames while pathPending reports true.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => current.corners.Length > 0;
        public NavMeshPath path => current;
        public NavMeshPathStatus pathStatus => current.status;
        public Vector3 nextPosition
        {
            get => updatePosition || !placed ? transform.position : next;
            set { next = value; placed = true; if (updatePosition) transform.position = value; }
        }
        public Vector3 steeringTarget => hasPath ? current.corners[^1] : nextPosition;
        public float remainingDistance => hasPath ? Vector3.Distance(nextPosition, steeringTarget) : 0f;
        public Vector3 desiredVelocity => hasPath && !isStopped ? (steeringTarget - nextPosition).normalized * speed : Vector3.zero;
        public bool SetDestination(Vector3 target) => NavMesh.CalculatePath(nextPosition, target, new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = areaMask }, current);
        public void ResetPath() => current.ClearCorners();
    }
    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = [];
        public NavMeshPathStatus status { get; internal set; }
        public int GetCornersNonAlloc(Vector3[] results) { int n = Math.Min(results.Length, corners.Length); Array.Copy(corners, results, n); return n; }
        public void ClearCorners() => corners = [];
    }
    public struct NavMeshQueryFilter { public int agentTypeID, areaMask; }
    public struct NavMeshHit { public Vector3 position; }
    public struct NavMeshBuildSettings { public int agentTypeID; }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public static class NavMesh
    {
        // Agent types by id: Unity's default and the game's enemy type.
        static readonly string[] agentTypes = ["Humanoid", "Enemy"];
        public static int GetSettingsCount() => agentTypes.Length;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new NavMeshBuildSettings { agentTypeID = index };
        public static string GetSettingsNameFromID(int agentTypeID) => agentTypeID >= 0 && agentTypeID < agentTypes.Length ? agentTypes[agentTypeID] : null;
        // Every point lies on the mesh.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            path.corners = [sourcePosition, targetPosition]; path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        // No edge lies anywhere: the line always reaches its target.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = targetPosition };
            return false;
        }
    }
}
