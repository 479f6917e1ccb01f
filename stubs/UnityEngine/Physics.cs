// Engine stand-in for Unity's physics and camera: Rigidbody, Collider, SphereCollider, BoxCollider, Collision, RaycastHit, Physics queries and trigger messages, PhysicMaterial, Camera.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity physics with no physics engine, so nothing is ever simulated and bodies
    /// stay where code puts them. Queries test every live collider's own shape directly, by ray,
    /// swept-sphere and overlap formulas, against a list that each collider joins when it is made.
    /// Camera maps points through a fixed perspective.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Unlike Unity's Rigidbody, no step here ever integrates linearVelocity or angularVelocity,
    /// and WakeUp does nothing. Position and rotation read and write the Transform directly.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public bool isKinematic { get; set; }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public void WakeUp() { }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
    }

    public abstract class Collider : Component
    {
        PhysicMaterial mat;
        protected Collider() { Physics.all.Add(this); }
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get { return mat ?? (mat = new PhysicMaterial()); } }
        public Rigidbody attachedRigidbody
        {
            get { for (Transform t = transform; t != null; t = t.parent) { var r = t.gameObject.GetComponent<Rigidbody>(); if (r != null) return r; } return null; }
        }
        internal abstract bool Cast(Vector3 origin, Vector3 dir, float radius, out float distance, out Vector3 normal);
        internal abstract bool Overlaps(Vector3 center, float radius);
        internal abstract Vector3 ClosestPointTo(Vector3 p);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Unlike Unity's SphereCollider, there is no center offset. The sphere sits on the
        /// transform's position, and its radius is scaled by the largest absolute lossy-scale axis.
        /// </summary>
        Vector3 WorldCenter { get { return transform.position; } }
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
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
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool Cast(Vector3 origin, Vector3 dir, float r, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(dir);
            Vector3 s = transform.lossyScale;
            // A sphere cast against a box grows the box by the radius along each local axis, so
            // its corners and edges stay square. Unity sweeps the true sphere, which misses near
            // the corners where this cast hits. For example, radius 0.5 against a unit box at
            // scale 1 gives half-extents of 1.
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
            Vector3 l = transform.InverseTransformPoint(p), h = size / 2f;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(l);
        }
        internal override bool Overlaps(Vector3 p, float r) { return (ClosestPointTo(p) - p).sqrMagnitude <= r * r; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    // Built by the host's part when it reports a collision (there is no physics engine).
    public class Collision
    {
        readonly Collider other;
        public Collision(Collider collider, Vector3 relativeVelocity) { other = collider; this.relativeVelocity = relativeVelocity; }
        public Vector3 relativeVelocity { get; }
        public GameObject gameObject { get { return other != null ? other.gameObject : null; } }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        // The colliders made, in order; the destroyed ones are dropped at the next query.
        internal static readonly List<Collider> all = new List<Collider>();

        // Every object is on the Default layer (0).
        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            all.RemoveAll(c => c.destroyed);
            return all.Where(c => c.gameObject.activeInHierarchy && c.gameObject.scene.data?.localPhysics != true && (q != QueryTriggerInteraction.Ignore || !c.isTrigger) && (layerMask & 1) != 0).ToList();
        }

        // The last step's contacts: a trigger collider and a body's collider whose centre is in it.
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // The physics step's trigger messages, to both objects: OnTriggerEnter when the centre of a
        // body's collider (one with a Rigidbody) has come into a trigger collider, OnTriggerStay each
        // step it stays, OnTriggerExit when it has left. Bodies are where they were put: none moves here.
        internal static void SendTriggers()
        {
            var live = Colliders(AllLayers, QueryTriggerInteraction.Collide);
            var bodies = live.Where(c => c.attachedRigidbody != null).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in live)
                if (t.isTrigger)
                    foreach (var b in bodies)
                        if (b.attachedRigidbody != t.attachedRigidbody && t.Overlaps(b.transform.position, 0f)) now.Add((t, b));
            foreach (var p in touching) if (!now.Contains(p)) Send(p, "OnTriggerExit");
            foreach (var p in now) Send(p, touching.Contains(p) ? "OnTriggerStay" : "OnTriggerEnter");
            touching = now;
        }

        static void Send((Collider, Collider) p, string message)
        {
            if (!p.Item1 || !p.Item2 || !p.Item1.gameObject.activeInHierarchy || !p.Item2.gameObject.activeInHierarchy) return;
            p.Item1.gameObject.SendMessage(message, p.Item2, SendMessageOptions.DontRequireReceiver);
            p.Item2.gameObject.SendMessage(message, p.Item1, SendMessageOptions.DontRequireReceiver);
        }

        // No physics engine: the host's part reports collisions, so there are none to skip.
        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, q);
            hitInfo = hits.Count > 0 ? hits.OrderBy(h => h.distance).First() : default(RaycastHit);
            return hits.Count > 0;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, radius, maxDistance, layerMask, q).ToArray();
        }
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var result = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return result;
            foreach (var c in Colliders(layerMask, q))
            {
                // A sphere cast reports what it starts in at distance 0, as Unity does.
                if (radius > 0f && c.Overlaps(origin, radius)) { result.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero }); continue; }
                if (c.Cast(origin, dir, radius, out float d, out Vector3 n) && d <= maxDistance)
                {
                    Vector3 p = radius > 0f ? origin + dir * d - n * radius : origin + dir * d;
                    result.Add(new RaycastHit { collider = c, distance = d, point = p });
                }
            }
            return result;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Colliders(layerMask, q).Where(c => c.Overlaps(position, radius)).ToArray();
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Field of view and near clip plane are fixed here at 60 and 0.3. In Unity they are
        /// settable properties with these defaults, and a camera can be orthographic; this one is
        /// always perspective, with its aspect taken from the screen.
        /// </summary>
        const float fieldOfView = 60f, nearClipPlane = 0.3f;
        float aspect { get { return (float)Screen.width / Screen.height; } }

        public static Camera main
        {
            get { return Lifecycle.LiveObjects<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera"); }
        }

        // View space of a perspective camera: the point z units ahead on the viewport's (vx, vy).
        Vector3 ViewLocal(float vx, float vy, float z)
        {
            float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3((vx * 2f - 1f) * th * aspect * z, (vy * 2f - 1f) * th * z, z);
        }
        Vector3 ToWorld(Vector3 local) { return transform.position + transform.rotation * local; }

        public Vector3 ScreenToWorldPoint(Vector3 p) { return ToWorld(ViewLocal(p.x / Screen.width, p.y / Screen.height, p.z)); }
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float th = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3((l.x / (l.z * th * aspect) + 1f) / 2f, (l.y / (l.z * th) + 1f) / 2f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world) { Vector3 v = WorldToViewportPoint(world); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
        public Ray ScreenPointToRay(Vector3 p)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
            return new Ray(near, near - transform.position);
        }
    }
}
