// Stand-in for Unity's navigation: the flat ground plane y = 0 is the nav mesh; an agent's path is ready one frame after the request.
using System;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// areaMask is ignored in this stub, unlike Unity, which samples only nav mesh areas in the
        /// mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var distance = Math.Abs(sourcePosition.y);
            hit = new NavMeshHit();
            if (distance > maxDistance) return false;
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        private int _requestFrame = -1;

        public Vector3 destination => _destination;
        public bool pathPending => _requestFrame >= 0 && Time.frameCount <= _requestFrame;

        public bool SetDestination(Vector3 target)
        {
            if (!NavMesh.SamplePosition(target, out var hit, 2f, NavMesh.AllAreas)) return false;
            _destination = hit.position;
            _requestFrame = Time.frameCount;
            return true;
        }
    }
}
