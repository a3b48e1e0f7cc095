/*
 * Stand-in for UnityEngine's physics queries (no simulation). Colliders are boxes oriented by their
 * Transform: a BoxCollider by its center and size, a MeshCollider by its mesh's bounds.
 * Physics.Raycast returns the nearest hit among active colliders, honouring the layer mask and
 * triggers; like the real engine, a ray that starts inside a collider does not hit it.
 */
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        /// <summary>The rigidbody the hit collider is attached to, if any.</summary>
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        /// <summary>The rigidbody's transform when there is one, else the collider's.</summary>
        public Transform transform
        {
            get
            {
                if (collider == null) return null;
                var rb = rigidbody;
                return rb != null ? rb.transform : collider.transform;
            }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new();

        protected Collider() { All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The box in the collider's local space; false when it has none.</summary>
        internal abstract bool LocalBox(out Vector3 center, out Vector3 size);

        /// <summary>
        /// The box is returned whether or not the collider is enabled or its GameObject active in
        /// this stub, unlike Unity, which gives an empty bounding box for a disabled collider or an
        /// inactive GameObject.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (!LocalBox(out var c, out var s)) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    b.Encapsulate(transform.TransformPoint(c + Vector3.Scale(corner, s)));
                }
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            if (!LocalBox(out var c, out var s)) return p;
            Vector3 l = transform.InverseTransformPoint(p) - c, h = s * 0.5f;
            for (int i = 0; i < 3; i++) l[i] = Mathf.Clamp(l[i], -MathF.Abs(h[i]), MathF.Abs(h[i]));
            return transform.TransformPoint(l + c);
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) =>
            Cast(ray.origin, ray.direction, maxDistance, out hitInfo);

        /// <summary>Slab test in local space; local t equals world distance since the direction is not renormalised.</summary>
        internal bool Cast(Vector3 origin, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            dir = dir.normalized;
            if (dir == Vector3.zero || !LocalBox(out var c, out var s)) return false;
            Vector3 lo = transform.InverseTransformPoint(origin) - c, ld = transform.InverseTransformVector(dir);
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float h = MathF.Abs(s[i]) * 0.5f;
                if (MathF.Abs(ld[i]) < 1e-12f)
                {
                    if (MathF.Abs(lo[i]) > h) return false;
                    continue;
                }
                float t1 = (-h - lo[i]) / ld[i], t2 = (h - lo[i]) / ld[i];
                float faceSign = ld[i] >= 0f ? -1f : 1f;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; sign = faceSign; }
                if (t2 < tMax) tMax = t2;
            }
            if (axis < 0 || tMax < tMin || tMin < 0f || tMin > max) return false;
            var n = Vector3.zero;
            n[axis] = sign;
            hit = new RaycastHit
            {
                point = origin + dir * tMin, normal = transform.TransformDirection(n).normalized,
                distance = tMin, collider = this,
            };
            return true;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            All.Remove(this);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = center;
            s = size;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = s = Vector3.zero;
            if (sharedMesh == null) return false;
            c = sharedMesh.bounds.center;
            s = sharedMesh.bounds.size;
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        /// <summary>Whether a query with UseGlobal hits triggers, as the project setting does.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide ||
                            (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            bool found = false;
            foreach (var c in Collider.All)
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (c.isTrigger && !triggers)) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.Cast(origin, direction, maxDistance, out var h) && (!found || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }
    }
}
