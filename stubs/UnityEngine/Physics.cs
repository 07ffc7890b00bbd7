// Stand-in for Unity's engine API (not Unity): the physics types the game declares against.
// Bodies hold their settings and velocities; simulation and queries are not in this stand-in yet:
// bodies do not move on their own and queries find nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
        public static implicit operator int(LayerMask mask) => mask.value;
    }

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

        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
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
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial material { get; set; }

        public Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public sealed class CapsuleCollider : Collider { }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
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
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;

        /// <summary>One fixed step. Nothing is simulated in this stand-in yet.</summary>
        internal static void Simulate(float step) { }
    }
}
