/*
 * Tracks hit points up to a serialized maximum and reports every change through
 * HealthChanged(current, max). Died fires when damage first brings the value to zero. Awake fills
 * it, Start publishes the first value, and damage is ignored while dead until ResetToFull.
 */
using System;
using UnityEngine;

namespace Spacefight.Core
{
    public class Health : MonoBehaviour
    {
        [SerializeField] private float maxHealth = 100f;

        public float Current { get; private set; }
        public float Max => maxHealth;
        public float Normalized => maxHealth <= 0f ? 0f : Mathf.Clamp01(Current / maxHealth);
        public bool IsDead => Current <= 0f;

        public event Action<float, float> HealthChanged;
        public event Action Died;

        private void Awake() => Current = maxHealth;

        private void Start() => HealthChanged?.Invoke(Current, maxHealth);

        public void ApplyDamage(float amount)
        {
            // Non-positive amounts and damage after death are ignored, so Died cannot fire twice
            // for one death.
            if (amount <= 0f || IsDead) return;

            Current = Mathf.Max(0f, Current - amount);
            HealthChanged?.Invoke(Current, maxHealth);

            if (IsDead) Died?.Invoke();
        }

        public void ResetToFull()
        {
            Current = maxHealth;
            HealthChanged?.Invoke(Current, maxHealth);
        }

        /// <summary>
        /// 改变最大值。
        /// keepRatio=true 时按百分比保留当前值（满血仍然满，半血仍然半），
        /// 否则只是把当前值钳到新上限之内。
        /// </summary>
        public void SetMaxHealth(float value, bool keepRatio = false)
        {
            if (value <= 0f) return;
            // The ratio is read before the maximum changes; e.g. 50 of 100 with keepRatio and
            // value 200 gives 100.
            float ratio = Normalized;
            maxHealth = value;
            Current = keepRatio ? maxHealth * ratio : Mathf.Min(Current, maxHealth);
            HealthChanged?.Invoke(Current, maxHealth);
        }
    }
}
