// Stand-in for Unity's physics (UnityEngine): rigidbodies that move by their velocity, with
// gravity, at each fixed step, and ray, sphere and box queries against the scene's box
// colliders. There is no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    /// <summary>A kinematic body stays where it is put; position and rotation are the transform's.</summary>
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic, useGravity = true;
        public Vector3 linearVelocity;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MoveRotation(Quaternion rot) => rotation = rot;
    }

    public class Collider : Component
    {
        public PhysicsMaterial sharedMaterial;
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        /// <summary>An oriented box in world space: centre, unit axes and half sizes along them.</summary>
        struct Box
        {
            public Collider Collider;
            public Vector3 Center;
            public Vector3[] Axes;
            public float[] Half;

            public Box(Vector3 center, Vector3[] halfAxes, Collider collider = null)
            {
                Collider = collider;
                Center = center;
                Axes = halfAxes.Select(a => a.normalized).ToArray();
                Half = halfAxes.Select(a => a.magnitude).ToArray();
            }

            public Vector3 Closest(Vector3 p)
            {
                Vector3 q = Center;
                for (int i = 0; i < 3; i++)
                    q += Axes[i] * Mathf.Clamp(Vector3.Dot(p - Center, Axes[i]), -Half[i], Half[i]);
                return q;
            }

            public float Radius(Vector3 axis) =>
                Half[0] * Mathf.Abs(Vector3.Dot(Axes[0], axis)) + Half[1] * Mathf.Abs(Vector3.Dot(Axes[1], axis)) +
                Half[2] * Mathf.Abs(Vector3.Dot(Axes[2], axis));
        }

        internal static void Step(float dt)
        {
            foreach (var body in Component.Live.OfType<Rigidbody>().ToArray())
            {
                // Only velocity and gravity move a body here, with no damping, collision response,
                // constraints or rotation, all of which Unity's step also handles.
                if (body.isKinematic) continue;
                if (body.useGravity) body.linearVelocity += gravity * dt;
                body.position += body.linearVelocity * dt;
            }
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            // Pairs are kept in the order given, so undoing with the colliders swapped removes
            // nothing, and no code in this stub reads them; Unity treats the pair in either order.
            if (ignore) Ignored.Add((a, b));
            else Ignored.Remove((a, b));
        }

        /// <summary>The scene's box colliders on the mask's layers, as world boxes from their transforms.</summary>
        static IEnumerable<Box> Boxes(int mask) =>
            Component.Live.OfType<BoxCollider>().Where(c => (mask & (1 << c.gameObject.layer)) != 0).Select(c =>
            {
                var t = c.transform;
                Vector3 center = t.TransformPoint(c.center), h = c.size * 0.5f;
                return new Box(center, new[]
                {
                    t.TransformPoint(c.center + new Vector3(h.x, 0f, 0f)) - center,
                    t.TransformPoint(c.center + new Vector3(0f, h.y, 0f)) - center,
                    t.TransformPoint(c.center + new Vector3(0f, 0f, h.z)) - center,
                }, c);
            }).ToList();

        static Box QueryBox(Vector3 center, Vector3 half, Quaternion rot) =>
            new Box(center, new[] { rot * new Vector3(half.x, 0f, 0f), rot * new Vector3(0f, half.y, 0f), rot * new Vector3(0f, 0f, half.z) });

        /// <summary>
        /// Fills results; a cast that starts inside a collider reports it at distance 0 with a
        /// zero point, as Unity does.
        /// </summary>
        static int Fill(RaycastHit[] results, IEnumerable<(Box box, float enter, Vector3 at)> hits)
        {
            int count = 0;
            foreach (var (box, enter, at) in hits)
            {
                if (count == results.Length) break;
                results[count++] = enter <= 0f
                    ? new RaycastHit { collider = box.Collider, distance = 0f, point = Vector3.zero }
                    : new RaycastHit { collider = box.Collider, distance = enter, point = box.Closest(at) };
            }
            return count;
        }

        /// <summary>Entry distance of a sphere of the given radius moving along dir (unit) into the box.</summary>
        static float? SphereSweep(Box box, Vector3 origin, Vector3 dir, float radius, float maxDistance)
        {
            if ((box.Closest(origin) - origin).sqrMagnitude <= radius * radius) return 0f;
            // In the box's own frame it is a ray against the box grown by the radius: a rounded
            // box's corners are taken as square.
            Vector3 Local(Vector3 v) => new Vector3(Vector3.Dot(v, box.Axes[0]), Vector3.Dot(v, box.Axes[1]), Vector3.Dot(v, box.Axes[2]));
            var grown = new Bounds(Vector3.zero, 2f * (new Vector3(box.Half[0], box.Half[1], box.Half[2]) + Vector3.one * radius));
            return grown.IntersectRay(new Ray(Local(origin - box.Center), Local(dir)), out float enter) &&
                enter >= 0f && enter <= maxDistance ? enter : (float?)null;
        }

        /// <summary>Separating-axis sweep of box a along dir (unit) against box b.</summary>
        static float? BoxSweep(Box a, Box b, Vector3 dir, float maxDistance)
        {
            var axes = new List<Vector3>(a.Axes.Concat(b.Axes));
            foreach (var u in a.Axes)
                foreach (var v in b.Axes)
                {
                    var cross = Vector3.Cross(u, v);
                    if (cross.sqrMagnitude > 1e-6f) axes.Add(cross.normalized);
                }
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            foreach (var axis in axes)
            {
                float s = Vector3.Dot(b.Center - a.Center, axis), v = Vector3.Dot(dir, axis);
                float r = a.Radius(axis) + b.Radius(axis);
                if (Mathf.Abs(v) < 1e-8f)
                {
                    if (Mathf.Abs(s) > r) return null;
                    continue;
                }
                float t1 = (s - r) / v, t2 = (s + r) / v;
                enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                exit = Mathf.Min(exit, Mathf.Max(t1, t2));
            }
            if (enter > exit || exit < 0f || enter > maxDistance) return null;
            return Mathf.Max(enter, 0f);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            // Only BoxColliders are tested and query is ignored, whereas Unity tests every
            // collider type and uses query to decide on triggers.
            Vector3 dir = direction.normalized;
            return Fill(results, Boxes(layerMask)
                .Select(b => (box: b, enter: SphereSweep(b, origin, dir, radius, maxDistance)))
                .Where(h => h.enter.HasValue)
                .Select(h => (h.box, h.enter.Value, origin + dir * h.enter.Value)));
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            SphereCastNonAlloc(origin, 0f, direction, results, maxDistance, layerMask, query);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results,
            Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            var cast = QueryBox(center, halfExtents, orientation);
            return Fill(results, Boxes(layerMask)
                .Select(b => (box: b, enter: BoxSweep(cast, b, dir, maxDistance)))
                .Where(h => h.enter.HasValue)
                .Select(h => (h.box, h.enter.Value, center + dir * h.enter.Value)));
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal) =>
            Boxes(layerMask).Any(b => (b.Closest(position) - position).sqrMagnitude <= radius * radius);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            var box = QueryBox(center, halfExtents, orientation);
            return Boxes(layerMask).Where(b => BoxSweep(box, b, Vector3.zero, 0f).HasValue).Select(b => b.Collider).ToArray();
        }
    }
}
