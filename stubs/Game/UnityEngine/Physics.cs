// Stand-in for UnityEngine's physics (the game's engine is not here): colliders are boxes tested by their
// world AABB; bodies keep velocity and are moved by Physics.Simulate, which the host calls each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        public Collider() { All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal bool Live => this && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = center + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 world = transform.TransformPoint(corner);
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        /// <summary>
        /// Force and Acceleration modes always scale by this fixed 0.02 step, whatever step
        /// Simulate is given; Unity scales by Time.fixedDeltaTime, which is 0.02 by default.
        /// </summary>
        private const float FixedStep = 0.02f;

        public Rigidbody() { All.Add(this); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Always the transform's position in this stub; Unity computes the centre of mass from the
        /// body's colliders unless it is set explicitly.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        /// <summary>
        /// Empty: bodies never sleep in this stub, so there is nothing to wake.
        /// </summary>
        public void WakeUp() { }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float m = Math.Max(mass, 1e-4f);
            switch (mode)
            {
                case ForceMode.Force: velocity += force * (FixedStep / m); break;
                case ForceMode.Acceleration: velocity += force * FixedStep; break;
                case ForceMode.Impulse: velocity += force / m; break;
                default: velocity += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            float m = Math.Max(mass, 1e-4f);
            angularVelocity += mode == ForceMode.VelocityChange ? torque
                : mode == ForceMode.Impulse ? torque / m
                : mode == ForceMode.Acceleration ? torque * FixedStep : torque * (FixedStep / m);
        }

        // Falls off linearly to nothing at the radius; the upwards modifier lowers the centre.
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius,
            float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 center = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 offset = position - center;
            float distance = offset.magnitude;
            if (explosionRadius > 0f && distance > explosionRadius) return;
            float scale = explosionRadius > 0f ? 1f - distance / explosionRadius : 1f;
            Vector3 direction = distance > 1e-4f ? offset / distance : Vector3.up;
            AddForce(direction * (explosionForce * scale), mode);
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Candidates(QueryTriggerInteraction query) =>
            Collider.All.Where(c => c.Live && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)).ToList();

        // The host calls this each frame: every non-kinematic body moves by its velocity.
        public static void Simulate(float step)
        {
            Rigidbody.All.RemoveAll(b => !b);
            Collider.All.RemoveAll(c => !c);
            foreach (Rigidbody body in Rigidbody.All.ToList())
            {
                if (body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                // Only velocity moves a body here: Physics.gravity is never applied, though
                // Unity's simulation adds it to bodies that use gravity, and there are no
                // collisions, drag or sleeping.
                body.transform.position += body.velocity * step;
                Vector3 w = body.angularVelocity;
                if (w.sqrMagnitude > 1e-8f)
                    body.transform.rotation = Quaternion.AngleAxis(w.magnitude * step * Mathf.Rad2Deg, w) * body.transform.rotation;
            }
        }

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // layerMask is ignored by every query in this stub, so colliders on all layers are
            // hit; Unity keeps only colliders on layers in the mask.
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-10f) return hits.ToArray();
            foreach (Collider c in Candidates(queryTriggerInteraction))
            {
                if (IntersectRay(c.bounds, origin, dir, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = c });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in (RaycastHit[])RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.distance < hitInfo.distance) hitInfo = hit;
                found = true;
            }
            return found;
        }

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        public static Il2CppReferenceArray<Collider> OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(queryTriggerInteraction).Where(c => SegmentSqrDistance(c.bounds, point0, point1) <= radius * radius).ToArray();

        // The distance from a box along a segment is convex, so a ternary search finds its minimum.
        private static float SegmentSqrDistance(Bounds box, Vector3 a, Vector3 b)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (box.SqrDistance(a + (b - a) * m1) <= box.SqrDistance(a + (b - a) * m2)) hi = m2; else lo = m1;
            }
            return box.SqrDistance(a + (b - a) * ((lo + hi) * 0.5f));
        }

        // Slab test; a ray starting inside the box hits at distance 0.
        private static bool IntersectRay(Bounds box, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            // Unity's raycasts do not report a collider that contains the ray's origin, where this
            // test reports it at distance 0.
            float tMin = 0f, tMax = float.MaxValue;
            int axis = -1;
            float sign = 0f;
            Vector3 min = box.min, max = box.max;
            distance = 0f;
            normal = -dir;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] <= min[i] || origin[i] >= max[i]) return false;   // a ray along a face grazes it
                    continue;
                }
                float t1 = (min[i] - origin[i]) / dir[i], t2 = (max[i] - origin[i]) / dir[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; sign = dir[i] > 0f ? -1f : 1f; }
                tMax = Math.Min(tMax, far);
                if (tMin > tMax) return false;
            }
            distance = tMin;
            if (axis >= 0)
            {
                normal = Vector3.zero;
                normal[axis] = sign;
            }
            return true;
        }
    }
}
