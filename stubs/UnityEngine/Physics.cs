// Stand-in for Unity's physics queries: gravity is a plain value; Raycast tests the ray against the
// boxes and spheres of enabled colliders on active objects; OverlapSphere returns the enabled
// colliders of active objects whose transform lies within the radius. No simulation.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Live(int layerMask)
        {
            return GameObject.All
                .Where(go => go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
                .SelectMany(go => go.GetComponents<Collider>())
                .Where(c => c.enabled);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
            {
                return false;
            }

            bool found = false;
            foreach (Collider collider in Live(layerMask))
            {
                if (collider.IntersectRay(origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance && (!found || distance < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit(origin + dir * distance, normal, distance, collider);
                }
            }

            return found;
        }

        /// <summary>
        /// Tests only each collider's transform position against the radius, unlike Unity, which
        /// reports any collider whose shape overlaps the sphere. So a large collider whose centre
        /// lies outside the radius is missed here.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers)
        {
            return Live(layerMask)
                .Where(c => (c.transform.position - position).sqrMagnitude <= radius * radius)
                .ToArray();
        }
    }

    public struct RaycastHit
    {
        internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider)
        {
            this.point = point;
            this.normal = normal;
            this.distance = distance;
            this.collider = collider;
        }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; }

        public Transform transform => collider ? collider.transform : null;
    }

    public struct LayerMask
    {
        private int _mask;

        public int value
        {
            get => _mask;
            set => _mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
    }
}
