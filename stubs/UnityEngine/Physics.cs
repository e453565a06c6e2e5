// Stand-in for Unity's physics (UnityEngine): Physics ray/overlap queries against the live colliders and trigger enter/exit messages, RaycastHit, LayerMask with a fixed layer table, Rigidbody and Joint as plain holders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        /// <summary>
        /// Always the collider's transform; Unity gives the transform of the collider's attached
        /// Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct LayerMask
    {
        // The layer names, by index (empty = unnamed). One fixed table for the whole stand-in.
        public static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Default_small", "character", "piece", "terrain", "item", "static_solid", "piece_nonsolid", "character_trigger",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName) =>
            string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        // Every layer but "Ignore Raycast".
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool queriesHitTriggers = true;

        // The nearest hit along the ray.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    any = true;
                }
            return any;
        }

        // One hit per collider the ray meets, in no particular order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        // The colliders that touch or lie inside the sphere.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider collider in LiveColliders())
                if (Queried(collider, layerMask, queryTriggerInteraction)
                    && (collider.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                    found.Add(collider);
            return found.ToArray();
        }

        // Transforms are read live by the queries, so there is nothing to bring up to date.
        public static void SyncTransforms() { }

        // Trigger pairs that overlapped at the last step, keyed by the two instance ids (lower first).
        private static Dictionary<long, KeyValuePair<Collider, Collider>> touching = new Dictionary<long, KeyValuePair<Collider, Collider>>();

        // One physics step: bodies don't move, but triggers report what comes in and goes out of them.
        // As in Unity, a trigger meets a collider when one of the two has a Rigidbody; both objects are sent
        // OnTriggerEnter / OnTriggerExit with the other collider. Shapes meet when their bounds overlap.
        public static void Simulate(float step)
        {
            // The step length is never read, since nothing is advanced over time.
            var live = new List<Collider>();
            foreach (Collider c in LiveColliders())
                if (c.enabled) live.Add(c);
            var bodyOf = new Dictionary<Collider, Rigidbody>();
            var withBody = new List<Collider>();
            foreach (Collider c in live)
            {
                Rigidbody body = c.attachedRigidbody;
                if (body == null) continue;
                bodyOf[c] = body;
                withBody.Add(c);
            }

            var now = new Dictionary<long, KeyValuePair<Collider, Collider>>();
            foreach (Collider trigger in live)
            {
                if (!trigger.isTrigger) continue;
                bodyOf.TryGetValue(trigger, out Rigidbody own);
                Bounds a = trigger.bounds;
                foreach (Collider other in own != null ? live : withBody)
                {
                    if (other == trigger) continue;
                    if (own != null && bodyOf.TryGetValue(other, out Rigidbody theirs) && theirs == own) continue;
                    if (!Overlap(a, other.bounds)) continue;
                    int i = trigger.GetInstanceID(), j = other.GetInstanceID();
                    long key = i < j ? ((long)i << 32) | (uint)j : ((long)j << 32) | (uint)i;
                    if (!now.ContainsKey(key)) now[key] = new KeyValuePair<Collider, Collider>(trigger, other);
                }
            }

            Dictionary<long, KeyValuePair<Collider, Collider>> before = touching;
            touching = now;
            foreach (var pair in now)
                if (!before.ContainsKey(pair.Key)) Tell("OnTriggerEnter", pair.Value.Key, pair.Value.Value);
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key)) Tell("OnTriggerExit", pair.Value.Key, pair.Value.Value);
        }

        private static void Tell(string message, Collider a, Collider b)
        {
            if (a == null || b == null) return;
            a.gameObject.SendMessage(message, b);
            if (a != null && b != null) b.gameObject.SendMessage(message, a);
        }

        private static bool Overlap(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y
                && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        private static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude == 0f) return hits;
            var ray = new Ray(origin, direction.normalized);
            foreach (Collider collider in LiveColliders())
                if (Queried(collider, layerMask, queryTriggerInteraction) && collider.Raycast(ray, out RaycastHit hit, maxDistance))
                    hits.Add(hit);
            return hits;
        }

        private static bool Queried(Collider collider, int layerMask, QueryTriggerInteraction query)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << collider.gameObject.layer)) == 0) return false;
            if (!collider.isTrigger) return true;
            return query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        // Kept until an object is made, destroyed, activated or re-parented.
        private static Collider[] liveColliders;
        private static int liveCollidersAt = -1;

        private static Collider[] LiveColliders()
        {
            if (liveColliders == null || liveCollidersAt != Object.engineChanges)
            {
                liveColliders = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None);
                liveCollidersAt = Object.engineChanges;
            }
            return liveColliders;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Stored only: nothing here reads these settings, whereas Unity applies velocity, gravity,
        /// mass, kinematic state and constraints to the body at each physics step.
        /// </summary>
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public RigidbodyConstraints constraints = RigidbodyConstraints.None;

        public Vector3 velocity
        {
            get => linearVelocity;
            set => linearVelocity = value;
        }

        // The body's pose is its transform's.
        public Vector3 position
        {
            get => transform.position;
            // The transform moves at once, while Unity moves the body and brings the transform up
            // to date only after the next physics step.
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>
        /// Takes effect at once, whereas Unity's MovePosition and MoveRotation apply during the
        /// next physics step, moving a kinematic body toward the target.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }

    /// <summary>
    /// An empty component here, while Unity's Joint carries connectedBody, anchors and break force
    /// and torque.
    /// </summary>
    public class Joint : Component
    {
    }
}
