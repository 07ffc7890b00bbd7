using UnityEngine;

namespace Spacefight.Core
{
    /// <summary>
    /// Low-friction physics material for the space game (frictionless deep space).
    /// Non-trigger colliders carry this shared instance; trigger colliders skip it.
    /// </summary>
    public static class SpacePhysics
    {
        /// <summary>
        /// Created on first read and cached. Unity's null check recreates it if it was destroyed.
        /// </summary>
        private static PhysicMaterial _lowFriction;

        public static PhysicMaterial LowFriction
        {
            get
            {
                if (_lowFriction == null)
                {
                    _lowFriction = new PhysicMaterial("SpaceLowFriction");
                    // Not saved with scenes and kept across scene loads until destroyed
                    // explicitly.
                    _lowFriction.hideFlags = HideFlags.HideAndDontSave;
                    _lowFriction.dynamicFriction = 0.05f;
                    _lowFriction.staticFriction = 0.05f;
                    _lowFriction.bounciness = 0f;
                    // Minimum outranks the default Average: against 0.6 friction the contact uses
                    // 0.05. A Multiply or Maximum material on the other side takes precedence.
                    _lowFriction.frictionCombine = PhysicMaterialCombine.Minimum;
                    _lowFriction.bounceCombine = PhysicMaterialCombine.Minimum;
                }
                return _lowFriction;
            }
        }

        /// <summary>Assigns the shared low-friction material to every non-trigger Collider under root.</summary>
        public static void ApplyLowFriction(GameObject root)
        {
            if (root == null) return;
            Collider[] cols = root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                // Triggers make no contacts. Passing true also reaches inactive children.
                if (cols[i] == null || cols[i].isTrigger) continue;
                cols[i].material = LowFriction;
            }
        }
    }
}
