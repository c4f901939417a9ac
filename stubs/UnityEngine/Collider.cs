// Stand-in for Unity's colliders: shapes held as plain values (axis-aligned: rotation is ignored)
// that the physics queries test; nothing collides.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The world-space box around the shape.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Ray (unit direction) against the bounds box, the slab way.</summary>
        internal virtual bool IntersectRay(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Bounds b = bounds;
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            normal = Vector3.zero;
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] min = { b.min.x, b.min.y, b.min.z };
            float[] max = { b.max.x, b.max.y, b.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis])
                    {
                        distance = 0f;
                        return false;
                    }

                    continue;
                }

                float t1 = (min[axis] - o[axis]) / d[axis];
                float t2 = (max[axis] - o[axis]) / d[axis];
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }

                if (t1 > near)
                {
                    near = t1;
                    normal = Vector3.zero;
                    if (axis == 0)
                    {
                        normal.x = sign;
                    }
                    else if (axis == 1)
                    {
                        normal.y = sign;
                    }
                    else
                    {
                        normal.z = sign;
                    }
                }

                far = Mathf.Min(far, t2);
            }

            distance = Mathf.Max(near, 0f);
            return near <= far && far >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// A negative scale axis gives a negative size in this stub, so min exceeds max; Unity's
        /// bounds stay positive for mirrored colliders.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        internal override bool IntersectRay(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, direction);
            float q = Vector3.Dot(m, m) - r * r;
            distance = 0f;
            normal = Vector3.zero;
            if (q > 0f && b > 0f)
            {
                return false;
            }

            float disc = b * b - q;
            if (disc < 0f)
            {
                return false;
            }

            distance = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
            normal = (origin + direction * distance - c).normalized;
            return true;
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }

        public Vector3 extents => size * 0.5f;

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }
    }
}
