// Stand-in for UnityEngine's physics: colliders (box, sphere, capsule, mesh bounds), ray casts and
// overlap queries against the colliders that exist in the scene, and a Rigidbody that integrates
// gravity and velocity on each fixed step. No contacts are solved.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Gives colliders a world box, a closest point and a ray test. The static Physics queries run
    /// those tests over each active, enabled collider whose layer is in the mask. Raycast and
    /// SphereCast keep the nearest hit of their All forms, and NonAlloc copies as many hits as fit.
    /// A Rigidbody moves only when Step is called with a time step.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class PhysicMaterial : Object { public float bounciness, dynamicFriction, staticFriction; }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();
        public Bounds bounds
        {
            get
            {
                Vector3 c = transform.TransformPoint(LocalCenter), e = LocalExtents, s = transform.lossyScale;
                e = new Vector3(Mathf.Abs(e.x * s.x), Mathf.Abs(e.y * s.y), Mathf.Abs(e.z * s.z));
                Matrix4x4 r = Matrix4x4.Rotate(transform.rotation);
                Vector3 w = new Vector3(
                    Mathf.Abs(r.m00) * e.x + Mathf.Abs(r.m01) * e.y + Mathf.Abs(r.m02) * e.z,
                    Mathf.Abs(r.m10) * e.x + Mathf.Abs(r.m11) * e.y + Mathf.Abs(r.m12) * e.z,
                    Mathf.Abs(r.m20) * e.x + Mathf.Abs(r.m21) * e.y + Mathf.Abs(r.m22) * e.z);
                return new Bounds(c, w * 2f);
            }
        }
        internal abstract Vector3 LocalCenter { get; }
        internal abstract Vector3 LocalExtents { get; }
        /// <summary>
        /// Every collider kind is clamped to its local box here, so spheres and capsules give box
        /// corners, while Unity returns the nearest point on the real shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - LocalCenter, e = LocalExtents;
            l = new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
            return transform.TransformPoint(l + LocalCenter);
        }
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float max) => Cast(ray.origin, ray.direction.normalized, max, out hit);
        /// <summary>Ray against the collider's local box (spheres use their radius).</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            // Capsule and mesh colliders are cast as their boxes, and a ray that starts inside the
            // box hits at distance zero with normal -dir, whereas Unity casts the real shape and
            // skips colliders that contain the ray's origin.
            hit = default;
            Vector3 o = transform.InverseTransformPoint(origin) - LocalCenter;
            Vector3 d = transform.InverseTransformDirection(dir);
            Vector3 s = transform.lossyScale;
            d = new Vector3(d.x / (s.x == 0 ? 1 : s.x), d.y / (s.y == 0 ? 1 : s.y), d.z / (s.z == 0 ? 1 : s.z));
            Vector3 e = LocalExtents;
            float tmin = 0f, tmax = float.MaxValue; int axis = -1; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -e[i] || o[i] > e[i]) return false; continue; }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i]; float sg = -1f;
                if (t1 > t2) { float tt = t1; t1 = t2; t2 = tt; sg = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            // the local direction was divided by scale, so t is in world units along dir
            if (tmin > max) return false;
            Vector3 n = Vector3.zero; if (axis >= 0) n[axis] = sign; else n = -dir;
            hit.point = origin + dir * tmin; hit.distance = tmin;
            hit.normal = axis >= 0 ? transform.TransformDirection(n).normalized : -dir;
            hit.collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalExtents => size * 0.5f;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalExtents => new Vector3(radius, radius, radius);
        internal override bool Cast(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center);
            Vector3 s = transform.lossyScale; float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3 oc = origin - c; float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - r * r;
            // A ray starting inside the sphere is reported as a hit at its origin, where Unity
            // reports no hit for it.
            if (cc <= 0f) { hit.point = origin; hit.distance = 0f; hit.normal = -dir; hit.collider = this; return true; }
            float disc = b * b - cc; if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc); if (t < 0f || t > max) return false;
            hit.point = origin + dir * t; hit.distance = t; hit.normal = (hit.point - c).normalized; hit.collider = this; return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalExtents { get { Vector3 e = new Vector3(radius, radius, radius); e[direction] = Mathf.Max(radius, height * 0.5f); return e; } }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        private Bounds MeshBounds => (sharedMesh ?? gameObject.GetComponent<MeshFilter>()?.sharedMesh)?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
        internal override Vector3 LocalCenter => MeshBounds.center;
        internal override Vector3 LocalExtents { get { Vector3 e = MeshBounds.extents; return new Vector3(e.x, Mathf.Max(e.y, 0.001f), e.z); } }
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Vector3 relativeVelocity { get; internal set; }
        public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int i) => contacts[i];
    }
    public struct ContactPoint { public Vector3 point, normal; }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float linearDamping { get => drag; set => drag = value; }
        public float angularDamping { get => angularDrag; set => angularDrag = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves the transform at once, while Unity applies MovePosition and MoveRotation during
        /// the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion q) => transform.rotation = q;
        public void AddForce(Vector3 f) => AddForce(f, ForceMode.Force);
        public void AddForce(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: velocity += f / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: velocity += f * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: velocity += f / mass; break;
                default: velocity += f; break;
            }
        }
        /// <summary>
        /// The position is ignored, so no torque results, unlike Unity.
        /// </summary>
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode mode = ForceMode.Force) => AddForce(f, mode);
        public void AddExplosionForce(float force, Vector3 pos, float radius, float up = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = transform.position - pos; float dist = d.magnitude;
            if (dist > radius) return;
            Vector3 dir = (dist > 1e-4f ? d / dist : Vector3.up) + Vector3.up * up;
            AddForce(dir.normalized * force * (1f - dist / radius), mode);
        }
        /// <summary>
        /// Torque is divided by mass for Force and Impulse, where Unity uses the inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += mode == ForceMode.Impulse || mode == ForceMode.VelocityChange ? t / (mode == ForceMode.Impulse ? mass : 1f) : t * Time.fixedDeltaTime / (mode == ForceMode.Force ? mass : 1f); }
        public void AddRelativeTorque(Vector3 t, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(t), mode);
        public void Sleep() { velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        /// <summary>
        /// WakeUp does nothing, and IsSleeping only tests for near-zero velocity instead of Unity's
        /// sleep state.
        /// </summary>
        public void WakeUp() { }
        public bool IsSleeping() => velocity.sqrMagnitude < 1e-6f;
        public Vector3 GetPointVelocity(Vector3 p) => velocity + Vector3.Cross(angularVelocity, p - worldCenterOfMass);
        /// <summary>
        /// Constraints and maxAngularVelocity are not applied here, so frozen axes still move,
        /// unlike Unity.
        /// </summary>
        internal void Step(float dt)
        {
            if (isKinematic || this == null) return;
            if (useGravity) velocity += Physics.gravity * dt;
            if (drag > 0f) velocity *= Mathf.Max(0f, 1f - drag * dt);
            transform.position += velocity * dt;
            if (angularVelocity.sqrMagnitude > 1e-10f)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * Mathf.Rad2Deg * dt, angularVelocity) * transform.rotation;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            foreach (var go in Engine.LiveObjects)
            {
                if (!go.activeInHierarchy || (mask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.GetComponents<Collider>())
                    if (c != null && c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return c;
            }
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            dir = dir.normalized; var hits = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q)) if (c.Cast(origin, dir, max, out var h)) hits.Add(h);
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, max, mask, q);
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default; bool any = false;
            foreach (var h in RaycastAll(origin, dir, max, mask, q)) if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 dir, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(origin, dir, out _, max, mask, q);
        public static bool Raycast(Ray ray, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hit, max, mask, q);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 dir, RaycastHit[] results, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = RaycastAll(origin, dir, max, mask, q); int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n); return n;
        }
        public static bool Linecast(Vector3 a, Vector3 b, out RaycastHit hit, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(a, b - a, out hit, (b - a).magnitude, mask, q);
        public static bool Linecast(Vector3 a, Vector3 b, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(a, b, out _, mask, q);
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(mask, q).Where(c => (c.ClosestPoint(p) - p).sqrMagnitude <= r * r).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Collider[] results, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(p, r, mask, q); int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        /// <summary>
        /// Each collider is hit when the ray meets its world bounds grown by radius, and the normal
        /// is always -dir, where Unity sweeps against the real shape and returns its surface
        /// normal.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 dir, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            dir = dir.normalized; var hits = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q))
            {
                Bounds b = c.bounds; b.Expand(radius * 2f);
                Vector3 o = origin - b.center, e = b.extents; float tmin = 0f, tmax = max; bool ok = true;
                for (int i = 0; i < 3 && ok; i++)
                {
                    if (Mathf.Abs(dir[i]) < 1e-9f) { if (o[i] < -e[i] || o[i] > e[i]) ok = false; continue; }
                    float t1 = (-e[i] - o[i]) / dir[i], t2 = (e[i] - o[i]) / dir[i]; if (t1 > t2) { var t = t1; t1 = t2; t2 = t; }
                    tmin = Mathf.Max(tmin, t1); tmax = Mathf.Min(tmax, t2); if (tmin > tmax) ok = false;
                }
                if (ok) { Vector3 p = origin + dir * tmin; hits.Add(new RaycastHit { point = c.ClosestPoint(p), normal = -dir, distance = tmin, collider = c }); }
            }
            return hits.ToArray();
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 dir, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default; bool any = false;
            foreach (var h in SphereCastAll(origin, radius, dir, max, mask, q)) if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }
        public static bool CheckSphere(Vector3 p, float r, int mask = -5, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(p, r, mask, q).Length > 0;
        /// <summary>
        /// These three are empty, and since no contacts are solved, ignoring collisions changes
        /// nothing here.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { }
        public static void SyncTransforms() { }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; }
        public Vector3 GetPoint(float t) => origin + direction * t;
    }
}
