// Stand-in for Unity's colliders (UnityEngine): Collider with its world shape (bounds, ClosestPoint, Raycast), and the box, sphere, capsule and mesh colliders.
namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The shape as a box in local space, for the box-like colliders; false when it has none.
        public virtual bool LocalBox(out Bounds box)
        {
            box = default;
            return false;
        }

        // The world-space axis-aligned box around the shape.
        public virtual Bounds bounds =>
            LocalBox(out Bounds box) ? Shapes.WorldBounds(transform, box) : new Bounds(transform.position, Vector3.zero);

        // As in Unity, a ray that starts inside the shape does not hit it.
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!LocalBox(out Bounds box)) return false;
            if (!Shapes.RaycastBox(transform, box, ray.origin, ray.direction, maxDistance, out float distance, out Vector3 normal))
                return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * distance, normal = normal, distance = distance, collider = this };
            return true;
        }

        // The point of the shape nearest to position (position itself when inside).
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            if (LocalBox(out Bounds box)) return Shapes.ClosestOnBox(transform, box, position);
            Bounds b = bounds;
            return Vector3.Max(b.min, Vector3.Min(b.max, position));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        public override bool LocalBox(out Bounds box)
        {
            box = new Bounds(center, size);
            return true;
        }
    }

    // Treated as its bounding box.
    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float height = 2f;
        // The axis it lies along: 0 = x, 1 = y, 2 = z.
        public int direction = 1;

        public override bool LocalBox(out Bounds box)
        {
            float across = 2f * radius;
            var size = new Vector3(across, across, across);
            size[direction] = Mathf.Max(height, across);
            box = new Bounds(center, size);
            return true;
        }
    }

    // Bounds and overlaps from the bounding box of its mesh; rays meet the mesh's own triangles.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        /// <summary>
        /// convex only holds a value in this stub: Raycast below still meets the mesh's own
        /// triangles and ClosestPoint its bounding box, unlike Unity, which on a convex
        /// MeshCollider uses the mesh's convex hull.
        /// </summary>
        public bool convex;

        public override bool LocalBox(out Bounds box)
        {
            box = sharedMesh != null ? sharedMesh.bounds : default;
            return sharedMesh != null;
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (sharedMesh == null) return false;
            Vector3 direction = ray.direction.normalized;
            // The ray in local space, its step one world unit long, so distances stay in world units.
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + direction) - o;
            if (!Shapes.RayMeetsBox(sharedMesh.bounds, o, d, maxDistance)) return false;
            if (!sharedMesh.RaycastTriangles(o, d, maxDistance, out float distance, out Vector3 a, out Vector3 b, out Vector3 c))
                return false;
            Vector3 normal = Vector3.Cross(transform.TransformPoint(b) - transform.TransformPoint(a),
                transform.TransformPoint(c) - transform.TransformPoint(a)).normalized;
            if (Vector3.Dot(normal, direction) > 0f) normal = -normal;
            hitInfo = new RaycastHit { point = ray.origin + direction * distance, normal = normal, distance = distance, collider = this };
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        public Vector3 WorldCenter => transform.TransformPoint(center);

        public float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(WorldCenter, new Vector3(2f * r, 2f * r, 2f * r));
            }
        }

        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 c = WorldCenter, d = ray.direction.normalized;
            float r = WorldRadius;
            Vector3 m = ray.origin - c;
            float b = Vector3.Dot(m, d), q = Vector3.Dot(m, m) - r * r;
            if (q <= 0f) return false;                 // starts inside
            float disc = b * b - q;
            if (b > 0f || disc < 0f) return false;     // points away, or passes by
            float t = -b - Mathf.Sqrt(disc);
            if (t > maxDistance) return false;
            Vector3 point = ray.origin + d * t;
            hitInfo = new RaycastHit { point = point, normal = (point - c).normalized, distance = t, collider = this };
            return true;
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, away = position - c;
            float r = WorldRadius;
            return away.sqrMagnitude <= r * r ? position : c + away.normalized * r;
        }
    }

    // Geometry of a box given in a transform's local space.
    internal static class Shapes
    {
        public static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(t.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                world.Encapsulate(t.TransformPoint(c + corner));
            }
            return world;
        }

        // Slab test in local space; distance is along the normalised world direction.
        public static bool RaycastBox(Transform t, Bounds box, Vector3 origin, Vector3 direction, float maxDistance,
            out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            direction = direction.normalized;
            Vector3 o = t.InverseTransformPoint(origin);
            Vector3 d = t.InverseTransformPoint(origin + direction) - o;
            Vector3 min = box.min, max = box.max;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int enterAxis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > enter) { enter = t1; enterAxis = i; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            if (enterAxis < 0 || enter < 0f || enter > maxDistance) return false;
            distance = enter;

            // The entered face's normal in world space: across two of its edges, facing the ray.
            int a = (enterAxis + 1) % 3, b = (enterAxis + 2) % 3;
            Vector3 ea = Vector3.zero, eb = Vector3.zero;
            ea[a] = 1f;
            eb[b] = 1f;
            Vector3 p = o + d * enter;
            normal = Vector3.Cross(t.TransformPoint(p + ea) - t.TransformPoint(p), t.TransformPoint(p + eb) - t.TransformPoint(p)).normalized;
            if (Vector3.Dot(normal, direction) > 0f) normal = -normal;
            return true;
        }

        // Whether the local-space ray o + s·d, s in [0, maxDistance], passes through the box (starting inside counts).
        public static bool RayMeetsBox(Bounds box, Vector3 o, Vector3 d, float maxDistance)
        {
            Vector3 min = box.min - new Vector3(1e-3f, 1e-3f, 1e-3f), max = box.max + new Vector3(1e-3f, 1e-3f, 1e-3f);
            float enter = 0f, exit = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                enter = Mathf.Max(enter, t1);
                exit = Mathf.Min(exit, t2);
                if (enter > exit) return false;
            }
            return true;
        }

        public static Vector3 ClosestOnBox(Transform t, Bounds box, Vector3 position)
        {
            Vector3 local = t.InverseTransformPoint(position);
            Vector3 clamped = Vector3.Max(box.min, Vector3.Min(box.max, local));
            return clamped == local ? position : t.TransformPoint(clamped);
        }
    }
}
