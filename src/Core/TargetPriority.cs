using UnityEngine;

namespace Spacefight.Core
{
    /// <summary>
    /// Small MonoBehaviour that gives an enemy-side actor (enemy ship, boss ship,
    /// boss turret) an integer lock priority. Higher numbers win when the
    /// <see cref="Spacefight.Weapons.LockHeadTracker"/> wants to snap the crosshair:
    /// a boss turret (priority 3) beats its own boss ship (priority 1) beats a
    /// plain enemy ship (priority 0, or no component at all).
    ///
    /// Kept minimal on purpose — no serialization of extra fields, no singleton
    /// registry. Tracker resolves by walking the hit transform's parents, so
    /// the component can sit on the root or on any ancestor of the collider.
    /// </summary>
    [DisallowMultipleComponent]
    public class TargetPriority : MonoBehaviour
    {
        /// <summary>
        /// No range check: a negative value ranks below targets without the component, which read
        /// as 0.
        /// </summary>
        [Tooltip("锁定优先级，越大越优先。0 = 普通目标（训练靶等）")]
        [SerializeField] private int priority = 0;

        public int Priority { get { return priority; } }

        public void SetPriority(int value)
        {
            // Get reads this field on every call, so a change is seen by the next lookup.
            priority = value;
        }

        /// <summary>
        /// Resolves the raw priority of a GameObject by looking up the first
        /// <see cref="TargetPriority"/> component on the GameObject or any of
        /// its ancestors (via <see cref="Component.GetComponentInParent{T}()"/>).
        /// Returns 0 when none is present. Null-safe.
        /// </summary>
        public static int Get(GameObject target)
        {
            // Unity's null check also returns 0 for a destroyed object.
            if (target == null) return 0;
            // Checks the target itself first and takes the nearest match, so a turret's own
            // component beats the boss ship's on an ancestor.
            TargetPriority tp = target.GetComponentInParent<TargetPriority>();
            return tp != null ? tp.Priority : 0;
        }

        /// <summary>Component overload — delegates to the GameObject overload.</summary>
        public static int Get(Component target)
        {
            if (target == null) return 0;
            return Get(target.gameObject);
        }
    }
}
