// Engine stand-in for Unity's physics and camera: Rigidbody, Collider, SphereCollider, BoxCollider, Collision, RaycastHit, Physics queries, PhysicMaterial, Camera.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        bool sleeping;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get { return linearVelocity; } set { linearVelocity = value; } }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool freezeRotation { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }
        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            linearVelocity += mode == ForceMode.Force ? force * Time.fixedDeltaTime / mass : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime : mode == ForceMode.Impulse ? force / mass : force;
            sleeping = false;
        }
        public void AddTorque(Vector3 torque) { if (!isKinematic) { angularVelocity += torque * Time.fixedDeltaTime / mass; sleeping = false; } }
        public void Sleep() { sleeping = true; linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public bool IsSleeping() { return sleeping; }
        public void WakeUp() { sleeping = false; }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }

    public abstract class Collider : Component
    {
        bool isEnabled = true;
        PhysicMaterial mat;
        public bool enabled { get { return isEnabled; } set { isEnabled = value; } }
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material
        {
            get { return mat ?? (mat = sharedMaterial != null ? new PhysicMaterial { dynamicFriction = sharedMaterial.dynamicFriction, staticFriction = sharedMaterial.staticFriction, bounciness = sharedMaterial.bounciness } : new PhysicMaterial()); }
            set { mat = value; }
        }
        public Rigidbody attachedRigidbody
        {
            get { for (Transform t = transform; t != null; t = t.parent) { var r = t.gameObject.GetComponent<Rigidbody>(); if (r != null) return r; } return null; }
        }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!Cast(ray.origin, ray.direction, 0f, out float d, out Vector3 n) || d > maxDistance) return false;
            hitInfo = new RaycastHit { collider = this, distance = d, point = ray.GetPoint(d), normal = n };
            return true;
        }
        internal abstract bool Cast(Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 normal);
        internal abstract bool Overlaps(Vector3 center, float radius);
        internal abstract Vector3 ClosestPointTo(Vector3 p);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal Vector3 WorldCenter { get { return transform.TransformPoint(center); } }
        internal float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        internal override bool Cast(Vector3 origin, Vector3 dir, float r, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 c = WorldCenter; float R = WorldRadius + r;
            Vector3 oc = origin - c;
            float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - R * R;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f) return false;
            distance = t; normal = (origin + dir * t - c).normalized;
            return true;
        }
        internal override bool Overlaps(Vector3 p, float r) { float R = WorldRadius + r; return (p - WorldCenter).sqrMagnitude <= R * R; }
        internal override Vector3 ClosestPointTo(Vector3 p)
        {
            Vector3 c = WorldCenter, d = p - c;
            return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool Cast(Vector3 origin, Vector3 dir, float r, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = transform.InverseTransformVector(dir);
            Vector3 s = transform.lossyScale;
            Vector3 h = size / 2f + new Vector3(r / Mathf.Max(Mathf.Abs(s.x), 1e-6f), r / Mathf.Max(Mathf.Abs(s.y), 1e-6f), r / Mathf.Max(Mathf.Abs(s.z), 1e-6f));
            if (Mathf.Abs(o.x) <= h.x && Mathf.Abs(o.y) <= h.y && Mathf.Abs(o.z) <= h.z) return false;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f) { if (Mathf.Abs(o[i]) > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = d[i] > 0 ? -1f : 1f; }
                tmax = Mathf.Min(tmax, far);
            }
            if (tmin > tmax || tmin < 0f) return false;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            distance = tmin; normal = transform.TransformDirection(ln).normalized;
            return true;
        }
        internal override Vector3 ClosestPointTo(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - center, h = size / 2f;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(l + center);
        }
        internal override bool Overlaps(Vector3 p, float r) { return (ClosestPointTo(p) - p).sqrMagnitude <= r * r; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider thisCollider { get; set; }
        public Collider otherCollider { get; set; }
        public float separation { get; set; }
    }

    // Built by the host's part when it reports a collision (there is no physics engine).
    public class Collision
    {
        public Collision() { contacts = new ContactPoint[0]; }
        public Collision(Collider collider, Vector3 relativeVelocity) : this() { this.collider = collider; this.relativeVelocity = relativeVelocity; }
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
        public ContactPoint[] contacts { get; set; }
        public int contactCount { get { return contacts.Length; } }
        public ContactPoint GetContact(int index) { return contacts[index]; }
        public GameObject gameObject { get { return collider != null ? collider.gameObject : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<KeyValuePair<Collider, Collider>> ignored = new HashSet<KeyValuePair<Collider, Collider>>();

        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Lifecycle.LiveObjects<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.scene.data?.localPhysics != true && (triggers || !c.isTrigger) && ((1 << c.gameObject.layer) & layerMask) != 0);
        }

        internal static void ResetState() { ignored.Clear(); gravity = new Vector3(0f, -9.81f, 0f); queriesHitTriggers = true; }
        public static void IgnoreCollision(Collider a, Collider b) { IgnoreCollision(a, b, true); }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            var k = new KeyValuePair<Collider, Collider>(a, b); var k2 = new KeyValuePair<Collider, Collider>(b, a);
            if (ignore) { ignored.Add(k); ignored.Add(k2); } else { ignored.Remove(k); ignored.Remove(k2); }
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) { return ignored.Contains(new KeyValuePair<Collider, Collider>(a, b)); }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit hit, maxDistance, layerMask, q);
        }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out RaycastHit hit, maxDistance, layerMask, q);
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, q, false);
            hitInfo = hits.Count > 0 ? hits.OrderBy(h => h.distance).First() : default(RaycastHit);
            return hits.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, q, false).ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, radius, maxDistance, layerMask, q, true).ToArray();
        }
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, q);
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q, bool reportOverlaps)
        {
            var result = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return result;
            foreach (var c in Colliders(layerMask, q))
            {
                if (radius > 0f && c.Overlaps(origin, radius))
                {
                    if (reportOverlaps) result.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    continue;
                }
                if (c.Cast(origin, dir, radius, out float d, out Vector3 n) && d <= maxDistance)
                {
                    Vector3 p = radius > 0f ? origin + dir * d - n * radius : origin + dir * d;
                    result.Add(new RaycastHit { collider = c, distance = d, point = p, normal = n });
                }
            }
            return result;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Colliders(layerMask, q).Where(c => c.Overlaps(position, radius)).ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Colliders(layerMask, q).Any(c => c.Overlaps(position, radius));
        }
    }

    public class Camera : Behaviour
    {
        float? aspectSet;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public float aspect { get { return aspectSet ?? (float)pixelWidth / pixelHeight; } set { aspectSet = value; } }
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }

        public static Camera main
        {
            get { return Lifecycle.LiveObjects<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera")); }
        }
        public static Camera[] allCameras { get { return Lifecycle.LiveObjects<Camera>().Where(c => c.isActiveAndEnabled).ToArray(); } }

        Vector3 ViewLocal(float vx, float vy, float z)
        {
            float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
            if (orthographic) return new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, z);
            float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(nx * th * aspect * z, ny * th * z, z);
        }
        Vector3 ToWorld(Vector3 local) { return transform.position + transform.rotation * local; }
        Vector3 ToLocal(Vector3 world) { return Quaternion.Inverse(transform.rotation) * (world - transform.position); }

        public Vector3 ViewportToWorldPoint(Vector3 p) { return ToWorld(ViewLocal(p.x, p.y, p.z)); }
        public Vector3 ScreenToWorldPoint(Vector3 p) { return ToWorld(ViewLocal(p.x / pixelWidth, p.y / pixelHeight, p.z)); }
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 l = ToLocal(world);
            if (orthographic) return new Vector3((l.x / (orthographicSize * aspect) + 1f) / 2f, (l.y / orthographicSize + 1f) / 2f, l.z);
            float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3((l.x / (l.z * th * aspect) + 1f) / 2f, (l.y / (l.z * th) + 1f) / 2f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world) { Vector3 v = WorldToViewportPoint(world); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ScreenToViewportPoint(Vector3 p) { return new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z); }
        public Vector3 ViewportToScreenPoint(Vector3 p) { return new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z); }
        public Ray ViewportPointToRay(Vector3 p)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.forward : near - transform.position;
            return new Ray(near, dir);
        }
        public Ray ScreenPointToRay(Vector3 p) { return ViewportPointToRay(ScreenToViewportPoint(p)); }
    }
}
