/*
 * Contract for anything that can be hit: an IsDead flag and TakeDamage with a hit point and
 * normal.
 */
using UnityEngine;

namespace Spacefight.Core
{
    public interface IDamageable
    {
        bool IsDead { get; }
        void TakeDamage(float amount, Vector3 hitPoint, Vector3 hitNormal);
    }
}
