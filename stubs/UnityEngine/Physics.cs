// Stand-in for Unity's engine API (not Unity): the physics types the game uses. Bodies move each
// fixed step, colliders touch and bounce, and the queries below look at the live colliders; the
// work itself is in PhysicsWorld.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        public static implicit operator int(LayerMask mask) => mask.value;
    }

    /// <summary>
    /// Only Acceleration is defined, and AddForce adds the vector as an acceleration whatever mode
    /// is passed, so mass never scales it; Unity also has Force, Impulse and VelocityChange.
    /// </summary>
    public enum ForceMode { Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }
    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyConstraints { None = 0 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    public enum PhysicMaterialCombine { Average = 0, Minimum = 2 }

    public sealed class PhysicMaterial : Object
    {
        public PhysicMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }

    public sealed class Rigidbody : Component
    {
        private Vector3 _queuedAcceleration;

        internal Rigidbody() => PhysicsWorld.bodies.Add(this);

        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        /// <summary>
        /// Integrate applies no gravity for this flag, whereas in Unity a body with it set falls
        /// under Physics.gravity.
        /// </summary>
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Nothing in the step reads interpolation, collision detection mode, constraints or the
        /// depenetration cap below, all of which Unity uses.
        /// </summary>
        public RigidbodyConstraints constraints { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 10f;
        public Vector3 velocity { get; set; }

        /// <summary>World space, radians per second.</summary>
        public Vector3 angularVelocity { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        /// <summary>Queued until the next physics step.</summary>
        public void AddForce(Vector3 force, ForceMode mode) => _queuedAcceleration += force;

        public void MoveRotation(Quaternion rot) => rotation = rot;

        /// <summary>Queued forces, then drag, then the move; kinematic bodies stay put.</summary>
        internal void Integrate(float dt)
        {
            Vector3 acceleration = _queuedAcceleration;
            _queuedAcceleration = Vector3.zero;
            if (isKinematic) return;
            velocity = (velocity + acceleration * dt) / (1f + drag * dt);
            angularVelocity /= 1f + angularDrag * dt;
            position += velocity * dt;
            float spin = angularVelocity.magnitude;
            if (spin > 0f) rotation = Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
        }
    }

    public class Collider : Component
    {
        internal Collider() => PhysicsWorld.colliders.Add(this);

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Returns the assigned material itself, or null when none is set; Unity's getter hands out
        /// an instance owned by that collider.
        /// </summary>
        public PhysicMaterial material { get; set; }

        /// <summary>The world axis-aligned box around the shape.</summary>
        public Bounds bounds
        {
            get
            {
                Shape.Of(this).Bounds(out Vector3 min, out Vector3 max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>The position itself when inside, else the nearest point on the surface.</summary>
        public Vector3 ClosestPoint(Vector3 position) => Shape.Of(this).Closest(position);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        /// <summary>
        /// No center here: the sphere always sits at the transform's position, where Unity's
        /// SphereCollider also has a center offset.
        /// </summary>
        public float radius { get; set; } = 0.5f;
    }

    /// <summary>
    /// Has no radius, height, direction or center, so its shape is always Unity's default capsule
    /// scaled by the transform.
    /// </summary>
    public sealed class CapsuleCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }

        /// <summary>The attached Rigidbody's transform when there is one, else the collider's.</summary>
        public Transform transform
        {
            get
            {
                if (collider == null) return null;
                Rigidbody body = PhysicsWorld.BodyOf(collider);
                return body != null ? body.transform : collider.transform;
            }
        }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public sealed class Collision
    {
        internal readonly List<ContactPoint> contacts = new List<ContactPoint>();

        public GameObject gameObject { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => contacts.Count;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public static class Physics
    {
        /// <summary>The nearest hit; a ray that starts inside a collider does not report it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit; colliders the sphere touches at its start are not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Every hit, unordered, up to the buffer's length; ones touching at the start at distance 0.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in PhysicsWorld.Query(layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                if (PhysicsWorld.Sweep(c, origin, radius, direction, maxDistance, out RaycastHit hit, out _)) results[count++] = hit;
            }
            return count;
        }

        /// <summary>Every collider whose shape lies within radius of position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            foreach (Collider c in PhysicsWorld.Query(layerMask, queryTriggerInteraction))
                if (Shape.Of(c).Distance(position) <= radius) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider[] found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int count = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, count);
            return count;
        }

        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider c in PhysicsWorld.Query(layerMask, triggers))
            {
                if (!PhysicsWorld.Sweep(c, origin, radius, direction, maxDistance, out RaycastHit hit, out bool starting) || starting) continue;
                if (found && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                found = true;
            }
            return found;
        }

        /// <summary>One fixed step, after the FixedUpdate pass.</summary>
        internal static void Simulate(float step) => PhysicsWorld.Step(step);
    }
}
