// Stand-in for Unity's 2D physics: colliders (circles and boxes), rigidbodies, ray and circle casts, overlaps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }

    public class Collider2D : Behaviour
    {
        public Vector2 offset;
        public bool isTrigger;
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        internal virtual Bounds2 Box() => new Bounds2 { center = (Vector2)transform.position + offset, size = Vector2.zero };
        // Distance along dir at which a circle of radius r moving from origin first touches this collider, or -1.
        internal virtual float Cast(Vector2 origin, Vector2 dir, float r, out Vector2 normal)
        {
            Bounds2 b = Box();
            // The box is widened by r on every side as a square, so its corners are not rounded. A
            // circle cast or overlap that passes just outside a corner on the diagonal therefore
            // hits here, while in Unity, which tests the rounded shape, it misses.
            Vector2 half = b.size * 0.5f + new Vector2(r, r), lo = b.center - half, hi = b.center + half;
            normal = -dir;
            if (origin.x >= lo.x && origin.x <= hi.x && origin.y >= lo.y && origin.y <= hi.y)
                return 0f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y, d = axis == 0 ? dir.x : dir.y, l = axis == 0 ? lo.x : lo.y, h = axis == 0 ? hi.x : hi.y;
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < l || o > h)
                        return -1f;
                    continue;
                }
                float t1 = (l - o) / d, t2 = (h - o) / d;
                Vector2 n = axis == 0 ? new Vector2(-Math.Sign(d), 0) : new Vector2(0, -Math.Sign(d));
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                if (t1 > tmin)
                {
                    tmin = t1;
                    normal = n;
                }
                tmax = Math.Min(tmax, t2);
            }
            return tmin <= tmax && tmin >= 0 ? tmin : -1f;
        }
        internal virtual bool Contains(Vector2 p, float r) => Cast(p, Vector2.right, r, out _) == 0f;
    }

    internal struct Bounds2
    {
        public Vector2 center, size;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
        internal override Bounds2 Box()
        {
            Vector3 s = transform.lossyScale;
            // The box stays axis-aligned and the offset is added in world units. In Unity a
            // BoxCollider2D turns with its transform's rotation, and its offset is scaled and
            // rotated from local space.
            return new Bounds2 { center = (Vector2)transform.position + offset, size = new Vector2(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y)) };
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        private float Radius() { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)); }
        internal override Bounds2 Box() => new Bounds2 { center = (Vector2)transform.position + offset, size = Vector2.one * (2 * Radius()) };
        internal override float Cast(Vector2 origin, Vector2 dir, float r, out Vector2 normal)
        {
            Vector2 c = (Vector2)transform.position + offset, m = origin - c;
            float R = Radius() + r;
            normal = -dir;
            if (m.sqrMagnitude <= R * R)
                return 0f;
            float b = Vector2.Dot(m, dir), cc = m.sqrMagnitude - R * R, disc = b * b - cc;
            if (b > 0 || disc < 0)
                return -1f;
            float t = -b - (float)Math.Sqrt(disc);
            normal = (origin + dir * t - c).normalized;
            return t;
        }
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float angularVelocity, mass = 1f, gravityScale = 1f, drag;
        public bool isKinematic, simulated = true;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public void AddForce(Vector2 force) => AddForce(force, ForceMode2D.Force);
        /// <summary>
        /// isKinematic is not checked, so a kinematic body still gains velocity here, whereas Unity
        /// ignores forces on kinematic bodies.
        /// </summary>
        public void AddForce(Vector2 force, ForceMode2D mode) => velocity += force * ((mode == ForceMode2D.Impulse ? 1f : Time.fixedDeltaTime) / mass);
        /// <summary>
        /// The position is set at once, unlike Unity, which moves the body during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector2 p) => position = p;
    }

    public class Collision2D
    {
        public Collider2D collider, otherCollider;
        public Rigidbody2D rigidbody;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>A cast's hit; the collider's instance id sits as an int at byte offset 32, as in Unity.</summary>
    public struct RaycastHit2D
    {
        private Vector2 m_Centroid, m_Point, m_Normal;
        private float m_Distance, m_Fraction;
        private int m_Collider;

        internal RaycastHit2D(Vector2 centroid, Vector2 point, Vector2 normal, float distance, float fraction, Collider2D collider)
        {
            m_Centroid = centroid;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
            m_Fraction = fraction;
            m_Collider = collider.GetInstanceID();
        }

        public Vector2 centroid { get => m_Centroid; set => m_Centroid = value; }
        public Vector2 point { get => m_Point; set => m_Point = value; }
        public Vector2 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public float fraction { get => m_Fraction; set => m_Fraction = value; }
        public Collider2D collider => Object.FromId(m_Collider) as Collider2D;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct PhysicsJobOptions2D
    {
        public bool useMultithreading { get; set; }
        public bool useConsistencySorting { get; set; }
    }

    public static class Physics2D
    {
        internal static readonly List<string> LayerNames = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "Projectile", "Map", "BackgroundObject", "PlayerObjectCollider", "IgnorePlayer", "IgnoreMap", "Card"
        };
        public const int DefaultRaycastLayers = -5;
        public static PhysicsJobOptions2D jobOptions { get; set; }
        public static Vector2 gravity { get; set; } = new Vector2(0, -9.81f);

        // Every collider, gathered again only after a collider was added or an object destroyed.
        internal static int Version;
        private static int gathered = -1;
        private static Collider2D[] colliders;

        private static IEnumerable<Collider2D> Live(int layerMask)
        {
            if (gathered != Version)
            {
                colliders = PlayerLoop.AllObjects().OfType<Collider2D>().ToArray();
                gathered = Version;
            }
            return colliders.Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        private static List<RaycastHit2D> Cast(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
        {
            Vector2 dir = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Live(layerMask))
            {
                float t = c.Cast(origin, dir, radius, out Vector2 n);
                if (t < 0 || t > distance)
                    continue;
                Vector2 centroid = origin + dir * t;
                hits.Add(new RaycastHit2D(centroid, centroid - n * radius, n, t, float.IsInfinity(distance) ? 0 : t / distance, c));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static int Fill(List<RaycastHit2D> hits, RaycastHit2D[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Cast(origin, 0f, direction, distance, layerMask).FirstOrDefault();
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Cast(origin, 0f, direction, distance, layerMask).ToArray();
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask) =>
            Fill(Cast(origin, 0f, direction, distance, layerMask), results);
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Cast(origin, radius, direction, distance, layerMask).FirstOrDefault();
        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask) =>
            Fill(Cast(origin, radius, direction, distance, layerMask), results);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) =>
            Live(layerMask).Where(c => c.Contains(point, radius)).ToArray();
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers)
        {
            Collider2D[] all = OverlapCircleAll(point, radius, layerMask);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => OverlapCircleAll(point, radius, layerMask).FirstOrDefault();
        public static Collider2D[] OverlapPointAll(Vector2 point, int layerMask) => OverlapCircleAll(point, 0f, layerMask);
        public static Collider2D OverlapPoint(Vector2 point, int layerMask) => OverlapCircleAll(point, 0f, layerMask).FirstOrDefault();
        /// <summary>
        /// The angle is ignored and each collider is tested by its axis-aligned bounding box, so a
        /// circle overlaps as if it were a square. Unity tests the rotated box against the
        /// collider's real shape.
        /// </summary>
        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) =>
            Live(layerMask).Where(c =>
            {
                Bounds2 b = c.Box();
                return Math.Abs(b.center.x - point.x) * 2 <= b.size.x + size.x && Math.Abs(b.center.y - point.y) * 2 <= b.size.y + size.y;
            }).ToArray();
    }
}
