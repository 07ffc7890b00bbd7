// Stand-in for Unity's engine API (not Unity): the world behind Physics. It keeps the bodies and
// colliders, moves the bodies each fixed step, pushes touching colliders apart and sends the
// collision messages. Plain discrete steps: no friction, no spin from contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A collider's shape in world space: a box, or a core segment grown by a radius (a sphere's
    /// segment is a single point, a capsule's runs along its axis).
    /// </summary>
    internal struct Shape
    {
        internal bool box;
        internal Vector3 p0, p1;        // segment ends; a box's center is p0 (and p1)
        internal float radius;          // 0 for a box
        internal Quaternion rotation;   // box only
        internal Vector3 extents;       // box only, half sizes

        internal Vector3 Center => (p0 + p1) * 0.5f;

        /// <summary>The radius of a sphere around Center that holds the shape.</summary>
        internal float Reach => box ? extents.magnitude : radius + (p1 - p0).magnitude * 0.5f;

        /// <summary>Scaled by the transform as Unity does.</summary>
        internal static Shape Of(Collider c)
        {
            Transform t = c.transform;
            Vector3 s = t.lossyScale;
            s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            switch (c)
            {
                case BoxCollider b:
                    Vector3 center = t.TransformPoint(b.center);
                    Vector3 e = Vector3.Scale(b.size, s) * 0.5f;
                    return new Shape
                    {
                        box = true, p0 = center, p1 = center, rotation = t.rotation,
                        extents = new Vector3(Math.Abs(e.x), Math.Abs(e.y), Math.Abs(e.z))
                    };
                case SphereCollider sphere:
                    return new Shape { p0 = t.position, p1 = t.position, radius = sphere.radius * Math.Max(s.x, Math.Max(s.y, s.z)) };
                default:
                    // Unity's capsule defaults: radius 0.5, height 2, along local Y.
                    float r = 0.5f * Math.Max(s.x, s.z);
                    Vector3 half = t.up * Math.Max(s.y - r, 0f);
                    return new Shape { p0 = t.position - half, p1 = t.position + half, radius = r };
            }
        }

        private Vector3 Local(Vector3 p) => Quaternion.Inverse(rotation) * (p - p0);

        /// <summary>The nearest point of the core: the segment, or the solid box.</summary>
        internal Vector3 Core(Vector3 p)
        {
            if (!box) return OnSegment(p0, p1, p);
            Vector3 l = Local(p);
            for (int i = 0; i < 3; i++) l[i] = Mathf.Clamp(l[i], -extents[i], extents[i]);
            return p0 + rotation * l;
        }

        /// <summary>The point itself when inside, else the nearest point on the surface.</summary>
        internal Vector3 Closest(Vector3 p)
        {
            Vector3 core = Core(p);
            Vector3 d = p - core;
            float m = d.magnitude;
            return m <= radius ? p : core + d * (radius / m);
        }

        internal float Distance(Vector3 p) => Math.Max(0f, (p - Core(p)).magnitude - radius);

        /// <summary>Outward normal at p, a point on or near the surface.</summary>
        internal Vector3 Normal(Vector3 p)
        {
            Vector3 d = p - Core(p);
            if (box && d.sqrMagnitude < 1e-6f) return Face(p, out _);
            Vector3 n = d.normalized;
            return n.sqrMagnitude > 0f ? n : Vector3.up;
        }

        /// <summary>The box face nearest p, as its outward normal, and how far p lies under it.</summary>
        internal Vector3 Face(Vector3 p, out float under)
        {
            Vector3 l = Local(p);
            int axis = 0;
            under = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float d = extents[i] - Math.Abs(l[i]);
                if (d < under)
                {
                    under = d;
                    axis = i;
                }
            }
            Vector3 n = Vector3.zero;
            n[axis] = l[axis] < 0f ? -1f : 1f;
            return rotation * n;
        }

        /// <summary>World axis-aligned box around the shape.</summary>
        internal void Bounds(out Vector3 min, out Vector3 max)
        {
            Vector3 reach = Vector3.one * radius;
            if (box)
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 axis = Vector3.zero;
                    axis[i] = extents[i];
                    axis = rotation * axis;
                    reach += new Vector3(Math.Abs(axis.x), Math.Abs(axis.y), Math.Abs(axis.z));
                }
            }
            min = Vector3.Min(p0, p1) - reach;
            max = Vector3.Max(p0, p1) + reach;
        }

        /// <summary>
        /// How far a sphere of radius r travels from o along the unit direction d before it
        /// touches the shape; +infinity when it never does. o must lie farther than r away.
        /// </summary>
        internal float Sweep(Vector3 o, Vector3 d, float r)
        {
            if (!box) return RayCapsule(o, d, p0, p1, radius + r);
            // In box space the box is centred and square to the axes. Grown by r, it is three
            // boxes each grown along one axis, joined by capsules along the twelve edges.
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 lo = inverse * (o - p0), ld = inverse * d;
            if (r <= 0f) return RayBox(lo, ld, extents);
            float t = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vector3 grown = extents;
                grown[i] += r;
                t = Math.Min(t, RayBox(lo, ld, grown));
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int corner = 0; corner < 4; corner++)
                {
                    Vector3 a = extents;
                    if ((corner & 1) != 0) a[j] = -a[j];
                    if ((corner & 2) != 0) a[k] = -a[k];
                    Vector3 b = a;
                    b[i] = -a[i];
                    t = Math.Min(t, RayCapsule(lo, ld, a, b, r));
                }
            }
            return t;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float length2 = ab.sqrMagnitude;
            return length2 < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / length2);
        }

        /// <summary>Entry distance into a box centred at the origin with half sizes e.</summary>
        private static float RayBox(Vector3 o, Vector3 d, Vector3 e)
        {
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > e[i]) return float.PositiveInfinity;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter <= exit && exit >= 0f ? Math.Max(enter, 0f) : float.PositiveInfinity;
        }

        /// <summary>Entry distance into the capsule around segment a-b: its two end spheres or its side.</summary>
        private static float RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            float t = Math.Min(Enter(o - a, d, r), Enter(o - b, d, r));
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length < 1e-6f) return t;
            Vector3 u = axis / length, m = o - a;
            // Across the axis the side is a circle: enter it, then check the entry lies along the segment.
            float side = Enter(m - u * Vector3.Dot(m, u), d - u * Vector3.Dot(d, u), r);
            float along = Vector3.Dot(m + d * side, u);
            return along >= 0f && along <= length ? Math.Min(t, side) : t;
        }

        /// <summary>First t >= 0 where |m + d t| = r, for |m| > r; +infinity when there is none.</summary>
        private static float Enter(Vector3 m, Vector3 d, float r)
        {
            float dd = d.sqrMagnitude;
            if (dd < 1e-12f) return float.PositiveInfinity;
            // Measured from the closest approach, which keeps far-off rays precise.
            float nearest = -Vector3.Dot(m, d) / dd;
            float gap = r * r - (m + d * nearest).sqrMagnitude;
            if (gap < 0f) return float.PositiveInfinity;
            float t = nearest - (float)Math.Sqrt(gap / dd);
            return t >= 0f ? t : float.PositiveInfinity;
        }

        /// <summary>
        /// Whether a and b touch (or lie within the contact offset). The normal points from b
        /// towards a, depth is their overlap along it, and the point lies between the surfaces.
        /// </summary>
        internal static bool Touch(Shape a, Shape b, out Vector3 normal, out Vector3 point, out float depth)
        {
            if (a.box && b.box)
            {
                point = (a.Closest(b.p0) + b.Closest(a.p0)) * 0.5f;
                return BoxBox(a, b, out normal, out depth);
            }
            // The nearest core points, found by turns (exact when one core is a point).
            Vector3 q = b.Core(a.Center), p = a.Core(q);
            for (int i = 0; i < 4; i++)
            {
                q = b.Core(p);
                p = a.Core(q);
            }
            Vector3 d = p - q;
            float dist = d.magnitude;
            float under;
            if (dist > 1e-5f)
            {
                normal = d / dist;
                depth = a.radius + b.radius - dist;
            }
            else if (b.box)
            {
                normal = b.Face(p, out under);
                depth = a.radius + under;
            }
            else if (a.box)
            {
                normal = -a.Face(q, out under);
                depth = b.radius + under;
            }
            else
            {
                normal = (a.Center - b.Center).normalized;
                if (normal.sqrMagnitude == 0f) normal = Vector3.up;
                depth = a.radius + b.radius;
            }
            point = (p - normal * a.radius + q + normal * b.radius) * 0.5f;
            return depth > -PhysicsWorld.ContactOffset;
        }

        /// <summary>Oriented boxes by separating axes: the axis of least overlap.</summary>
        private static bool BoxBox(Shape a, Shape b, out Vector3 normal, out float depth)
        {
            Vector3[] ax = Axes(a), bx = Axes(b);
            Vector3 between = a.p0 - b.p0;
            normal = Vector3.up;
            depth = float.MaxValue;
            for (int i = 0; i < 15; i++)
            {
                Vector3 l = i < 3 ? ax[i] : i < 6 ? bx[i - 3] : Vector3.Cross(ax[(i - 6) / 3], bx[(i - 6) % 3]);
                if (l.sqrMagnitude < 1e-6f) continue;
                l = l.normalized;
                float toward = Vector3.Dot(between, l);
                float overlap = Span(a, ax, l) + Span(b, bx, l) - Math.Abs(toward);
                if (overlap < depth)
                {
                    depth = overlap;
                    normal = toward < 0f ? -l : l;
                }
                if (depth <= -PhysicsWorld.ContactOffset) return false;
            }
            return true;
        }

        private static Vector3[] Axes(Shape s) => new[] { s.rotation * Vector3.right, s.rotation * Vector3.up, s.rotation * Vector3.forward };

        private static float Span(Shape s, Vector3[] axes, Vector3 l) =>
            s.extents.x * Math.Abs(Vector3.Dot(axes[0], l)) + s.extents.y * Math.Abs(Vector3.Dot(axes[1], l)) + s.extents.z * Math.Abs(Vector3.Dot(axes[2], l));
    }

    internal static class PhysicsWorld
    {
        /// <summary>Colliders this close count as touching, so resting contacts stay steady.</summary>
        internal const float ContactOffset = 0.01f;

        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        private static Dictionary<long, Contact> _touching = new Dictionary<long, Contact>();

        private enum Phase { Enter, Stay, Exit }

        private sealed class Contact
        {
            internal GameObject a, b;                       // the receivers of each side
            internal Vector3 point, normal, relativeVelocity; // normal from b towards a; a's velocity less b's
        }

        private struct Entry
        {
            internal Collider collider;
            internal Rigidbody body;
            internal float inverseMass;                     // 0 when static or kinematic
            internal Vector3 min, max;
        }

        internal static bool Live(Collider c) => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy;

        /// <summary>Live colliders on the mask's layers; triggers only unless told to ignore them.</summary>
        internal static IEnumerable<Collider> Query(int layerMask, QueryTriggerInteraction triggers)
        {
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider c = colliders[i];
                if (Live(c) && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    yield return c;
            }
        }

        /// <summary>The nearest Rigidbody on the collider's object or a parent; null when none.</summary>
        internal static Rigidbody BodyOf(Collider c)
        {
            for (Transform t = c.transform; t != null; t = t.parentInternal)
            {
                Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                if (body != null) return body;
            }
            return null;
        }

        /// <summary>
        /// A sphere of radius r (0 for a ray) moved from o along direction for up to max.
        /// starting: the sphere already touches the collider at o (reported at distance 0).
        /// </summary>
        internal static bool Sweep(Collider c, Vector3 o, float r, Vector3 direction, float max, out RaycastHit hit, out bool starting)
        {
            hit = default;
            starting = false;
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return false;
            Shape s = Shape.Of(c);
            // Cheap miss first: the path never comes near the sphere around the shape.
            Vector3 center = s.Center;
            float along = Mathf.Clamp(Vector3.Dot(center - o, d), 0f, max);
            if ((o + d * along - center).magnitude > s.Reach + r) return false;
            if (s.Distance(o) <= r)
            {
                starting = true;
                hit = new RaycastHit { point = s.Closest(o), normal = -d, distance = 0f, collider = c };
                return true;
            }
            float t = s.Sweep(o, d, r);
            if (t > max) return false;
            Vector3 at = o + d * t;
            Vector3 n = s.Normal(at);
            hit = new RaycastHit { point = at - n * r, normal = n, distance = t, collider = c };
            return true;
        }

        /// <summary>One fixed step: move the bodies, resolve contacts, then send the messages.</summary>
        internal static void Step(float dt)
        {
            colliders.RemoveAll(c => c.destroyed);
            bodies.RemoveAll(b => b.destroyed);
            foreach (Rigidbody body in bodies.ToArray())
                if (body.gameObject.activeInHierarchy) body.Integrate(dt);

            var solid = new List<Entry>();
            foreach (Collider c in colliders)
            {
                if (!Live(c) || c.isTrigger) continue;
                var e = new Entry { collider = c, body = BodyOf(c) };
                if (e.body != null && !e.body.isKinematic) e.inverseMass = 1f / Math.Max(e.body.mass, 1e-6f);
                Shape.Of(c).Bounds(out e.min, out e.max);
                solid.Add(e);
            }

            var now = new Dictionary<long, Contact>();
            for (int i = 0; i < solid.Count; i++)
            {
                for (int j = i + 1; j < solid.Count; j++)
                {
                    Entry a = solid[i], b = solid[j];
                    // Colliders of one body never collide; two sides that cannot move do not either.
                    if (a.inverseMass + b.inverseMass <= 0f || (a.body != null && a.body == b.body) || !Near(a, b)) continue;
                    Contact contact = Resolve(a, b);
                    if (contact != null) now[(long)a.collider.id << 32 | (uint)b.collider.id] = contact;
                }
            }

            Dictionary<long, Contact> before = _touching;
            _touching = now;
            foreach (KeyValuePair<long, Contact> pair in before)
                if (!now.ContainsKey(pair.Key)) Send(pair.Value, Phase.Exit);
            foreach (KeyValuePair<long, Contact> pair in now)
                Send(pair.Value, before.ContainsKey(pair.Key) ? Phase.Stay : Phase.Enter);
        }

        private static bool Near(Entry a, Entry b)
        {
            for (int i = 0; i < 3; i++)
                if (a.min[i] > b.max[i] + ContactOffset || b.min[i] > a.max[i] + ContactOffset) return false;
            return true;
        }

        /// <summary>Pushes a touching pair apart by inverse mass and removes the approach speed.</summary>
        private static Contact Resolve(Entry a, Entry b)
        {
            if (!Shape.Touch(Shape.Of(a.collider), Shape.Of(b.collider), out Vector3 n, out Vector3 point, out float depth)) return null;
            float total = a.inverseMass + b.inverseMass;
            Vector3 va = a.body != null ? a.body.velocity : Vector3.zero;
            Vector3 vb = b.body != null ? b.body.velocity : Vector3.zero;
            if (depth > 0f)
            {
                Vector3 push = n * (depth / total);
                if (a.inverseMass > 0f) a.body.position += push * a.inverseMass;
                if (b.inverseMass > 0f) b.body.position -= push * b.inverseMass;
            }
            float approach = Vector3.Dot(va - vb, n);
            if (approach < 0f)
            {
                // The bounce gives back a share of the approach speed.
                Vector3 impulse = n * (-(1f + Bounciness(a.collider.material, b.collider.material)) * approach / total);
                if (a.inverseMass > 0f) a.body.velocity += impulse * a.inverseMass;
                if (b.inverseMass > 0f) b.body.velocity -= impulse * b.inverseMass;
            }
            return new Contact
            {
                a = a.body != null ? a.body.gameObject : a.collider.gameObject,
                b = b.body != null ? b.body.gameObject : b.collider.gameObject,
                point = point, normal = n, relativeVelocity = va - vb
            };
        }

        /// <summary>Minimum wins over the default Average; no material reads as bounciness 0.</summary>
        private static float Bounciness(PhysicMaterial x, PhysicMaterial y)
        {
            float bx = x != null ? x.bounciness : 0f, by = y != null ? y.bounciness : 0f;
            bool minimum = (x != null && x.bounceCombine == PhysicMaterialCombine.Minimum) || (y != null && y.bounceCombine == PhysicMaterialCombine.Minimum);
            return minimum ? Math.Min(bx, by) : (bx + by) * 0.5f;
        }

        private static void Send(Contact c, Phase phase)
        {
            Deliver(c.a, c.b, c.normal, -c.relativeVelocity, c.point, phase);
            Deliver(c.b, c.a, -c.normal, c.relativeVelocity, c.point, phase);
        }

        /// <summary>To every script on the receiver, disabled ones too; the Collision describes the other side.</summary>
        private static void Deliver(GameObject to, GameObject other, Vector3 normal, Vector3 relativeVelocity, Vector3 point, Phase phase)
        {
            if (to == null || !to.activeInHierarchy) return;
            var collision = new Collision { gameObject = other, relativeVelocity = relativeVelocity };
            if (phase != Phase.Exit) collision.contacts.Add(new ContactPoint { point = point, normal = normal });
            foreach (Component component in to.components.ToArray())
            {
                if (!(component is MonoBehaviour mb) || mb.destroyed || !mb.awoken) continue;
                Engine.Messages m = mb.messages;
                Engine.Call(phase == Phase.Enter ? m.OnCollisionEnter : phase == Phase.Stay ? m.OnCollisionStay : m.OnCollisionExit, collision);
            }
        }
    }
}
