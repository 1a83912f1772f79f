// Stand-in for the engine's physics (colliders, rigidbodies, joints, queries): queries test each
// collider's world bounds and honour triggers and ignored pairs; bodies keep velocity, mass and forces
// and are moved by Physics.Simulate, which the game stand-in calls each frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        /// <summary>Local box of the shape, before the transform.</summary>
        internal virtual Bounds Local => new(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                var l = Local; var t = transform;
                var b = new Bounds(t.TransformPoint(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds Local => new(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds Local => new(center, Vector3.one * radius * 2f);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds Local => new(center, new Vector3(radius * 2f, height, radius * 2f));
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            // Unlike the engine, which applies added forces during the next physics step, this
            // stub changes velocity at once, scaled by Time.fixedDeltaTime for Force and
            // Acceleration.
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            velocity += mode switch
            {
                ForceMode.Force => f * dt / mass,
                ForceMode.Acceleration => f * dt,
                ForceMode.Impulse => f / mass,
                _ => f,
            };
        }
        /// <summary>
        /// The position is ignored here, so no torque is added as it would be in the engine; this
        /// is just AddForce.
        /// </summary>
        public void AddForceAtPosition(Vector3 f, Vector3 at, ForceMode mode = ForceMode.Force) => AddForce(f, mode);
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
    }
    public class FixedJoint : Joint { }
    public struct JointLimits { public float min, max; }
    public struct JointSpring { public float spring, damper, targetPosition; }
    /// <summary>A hinge turns its body about the axis; the game stand-in moves it toward the spring's target.</summary>
    public class HingeJoint : Joint
    {
        public bool useSpring { get; set; }
        public JointSpring spring { get; set; }
        public JointLimits limits { get; set; }
        public float angle { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
        static readonly HashSet<(IntPtr, IntPtr)> _ignored = new();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            var k = a.Pointer.ToInt64() < b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);
            if (ignore) _ignored.Add(k); else _ignored.Remove(k);
        }
        public static bool GetIgnoreCollision(Collider a, Collider b)
        {
            var k = a.Pointer.ToInt64() < b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);
            return _ignored.Contains(k);
        }

        /// <summary>
        /// UseGlobal excludes triggers here, unlike the engine, where it follows
        /// Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        static IEnumerable<Collider> All(QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (!c.isTrigger || q == QueryTriggerInteraction.Collide));

        /// <summary>
        /// The layer mask is ignored here, unlike the engine; every collider is tested by its world
        /// bounds box.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All(q).Where(c => c.bounds.SqrDistance(p) <= r * r).ToArray();

        /// <summary>Slab test of a ray against a box grown by the cast's radius.</summary>
        static bool Hit(Bounds b, Vector3 o, Vector3 d, float radius, float max, out float dist, out Vector3 normal)
        {
            b.extents += Vector3.one * radius;
            // With tmin starting at 0, a collider containing the origin is hit at distance 0,
            // whereas the engine's Raycast does not report colliders the ray starts inside.
            float tmin = 0f, tmax = max; normal = -d; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) { dist = 0; return false; } continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) { dist = 0; return false; }
            }
            dist = tmin;
            if (axis >= 0) { var n = Vector3.zero; n[axis] = d[axis] > 0 ? -1 : 1; normal = n; }
            return true;
        }

        static RaycastHit[] Cast(Vector3 o, float radius, Vector3 d, float max, QueryTriggerInteraction q)
        {
            d = d.normalized;
            var list = new List<RaycastHit>();
            foreach (var c in All(q))
                if (Hit(c.bounds, o, d, radius, max, out var t, out var n))
                    list.Add(new RaycastHit { collider = c, distance = t, normal = n, point = t == 0 && radius == 0 ? o : c.bounds.ClosestPoint(o + d * t) });
            return list.OrderBy(h => h.distance).ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(o, 0f, d, max, q);
        public static RaycastHit[] SphereCastAll(Vector3 o, float r, Vector3 d, float max = float.PositiveInfinity, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(o, r, d, max, q);
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(o, 0f, d, max, q);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = ~0, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(o, d, out _, max, mask, q);

        /// <summary>
        /// One plain step for every free body: gravity, velocity, and a stop on the first solid surface
        /// below that is not part of the same object (its own root) and not ignored against it.
        /// </summary>
        public static void Simulate(float dt)
        {
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                if (rb.useGravity) rb.velocity += gravity * dt;
                var cols = rb.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled).ToArray();
                var step = rb.velocity * dt;
                if (cols.Length > 0 && step.y < 0)
                {
                    float bottom = cols.Min(c => c.bounds.min.y);
                    foreach (var s in All(QueryTriggerInteraction.Ignore))
                    {
                        if (s.transform.root == rb.transform.root || cols.Any(c => GetIgnoreCollision(c, s))) continue;
                        var sb = s.bounds; var me = cols[0].bounds; foreach (var c in cols) { me.Encapsulate(c.bounds.min); me.Encapsulate(c.bounds.max); }
                        if (me.max.x < sb.min.x || me.min.x > sb.max.x || me.max.z < sb.min.z || me.min.z > sb.max.z) continue;
                        if (bottom >= sb.max.y - 0.05f && bottom + step.y < sb.max.y)
                        {
                            step.y = sb.max.y - bottom;
                            // Friction: resting on a surface slows sliding by 3 m/s each second.
                            var h = Vector3.MoveTowards(new Vector3(rb.velocity.x, 0, rb.velocity.z), Vector3.zero, 3f * dt);
                            rb.velocity = h;
                        }
                    }
                }
                rb.transform.position += step;
            }
        }
    }

    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Layer names are fixed here, with only layers 0 to 5 and 8 named, rather than read from
        /// the project's layer settings.
        /// </summary>
        public static string LayerToName(int l) => l < Names.Length ? Names[l] : l == 8 ? "Player" : "";
    }
}
