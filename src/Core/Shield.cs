/*
 * Puts a regenerating shield in front of the Health on the same object: TakeDamage drains the
 * shield first and passes the unabsorbed share and any overflow on to Health.ApplyDamage. Each hit
 * restarts a regen delay that Update counts down before refilling at regenRate per second, raising
 * ShieldChanged on each refilling frame. Emptying the shield marks it broken, plays a sound and
 * raises ShieldBroken; while broken, the delay is longer and refill slower until the shield is
 * full again.
 */
using System;
using Spacefight.Audio;
using UnityEngine;

namespace Spacefight.Core
{
    [RequireComponent(typeof(Health))]
    public class Shield : MonoBehaviour
    {
        [Header("容量")]
        [Tooltip("护盾最大容量")]
        [SerializeField] private float maxShield = 60f;

        [Header("回充")]
        [Tooltip("每秒回充量（缓慢恢复）。⚠️ 它必须明显小于'敌人打你的速度'，否则敌人开火等于没开 —— 见类注释里的算术")]
        [SerializeField] private float regenRate = 3.5f;

        [Tooltip("受击后多久开始回充（秒）。这段时间内再次受击会重新计时")]
        [SerializeField] private float regenDelay = 4.5f;

        [Tooltip("护盾被击破后，额外等待多久才开始回充（秒）")]
        [SerializeField] private float brokenRecoverDelay = 7f;

        [Tooltip("护盾破后回充的速率倍率，通常比正常慢")]
        [Range(0.1f, 1f)]
        [SerializeField] private float brokenRegenMultiplier = 0.5f;

        [Header("伤害减免")]
        [Tooltip("护盾存在时的伤害吸收比例。1 = 全部由护盾承担，0.5 = 一半穿透到血量")]
        [Range(0f, 1f)]
        [SerializeField] private float damageAbsorption = 1f;

        private Health _health;
        private float _current;
        /// <summary>
        /// Seconds left before refill starts; zero or below means refilling may run.
        /// </summary>
        private float _regenTimer;
        private bool _isBroken;

        // ── 护盾的推荐值 ────────────────────────────────
        public const float ModelRegenRate = 3.5f;
        public const float ModelRegenDelay = 4.5f;
        public const float ModelBrokenRecoverDelay = 7f;

        public float Current => _current;
        public float Max => maxShield;
        public float Normalized => maxShield <= 0f ? 0f : Mathf.Clamp01(_current / maxShield);
        public bool IsBroken => _isBroken;
        public bool IsRegenerating => _regenTimer <= 0f && !_health.IsDead && _current < maxShield;
        public float RegenDelayRemaining => Mathf.Max(0f, _regenTimer);

        /// <summary>
        /// Assumes the normal delay and rate, ignoring the broken delay and multiplier; with the
        /// defaults, 4.5 + 60 / 3.5 ≈ 21.6 seconds.
        /// </summary>
        public float SecondsToFullFromEmpty => regenRate <= 0.01f ? float.PositiveInfinity : regenDelay + maxShield / regenRate;

        public event Action<float, float> ShieldChanged;
        public event Action ShieldBroken;

        private void Awake()
        {
            _health = GetComponent<Health>();
            _current = maxShield;
            _regenTimer = 0f;
        }

        private void Start() => ShieldChanged?.Invoke(_current, maxShield);

        private void Update()
        {
            if (_health.IsDead || _current >= maxShield) return;

            if (_regenTimer > 0f)
            {
                // The frame that crosses zero only counts down; refill starts on the next frame,
                // and any overshoot below zero is kept.
                _regenTimer -= Time.deltaTime;
                return;
            }

            float rate = _isBroken ? regenRate * brokenRegenMultiplier : regenRate;
            _current = Mathf.Min(maxShield, _current + rate * Time.deltaTime);
            ShieldChanged?.Invoke(_current, maxShield);

            // The broken flag clears only at full capacity, so a partly refilled shield still
            // refills slowly and the next hit uses the longer delay.
            if (_current >= maxShield) _isBroken = false;
        }

        public void TakeDamage(float amount)
        {
            if (amount <= 0f || _health.IsDead) return;

            // The timer restarts on every accepted hit, even one that finds the shield already
            // empty.
            _regenTimer = _isBroken ? brokenRecoverDelay : regenDelay;

            float remaining = amount;
            if (_current > 0f && damageAbsorption > 0f)
            {
                // E.g. shield 10, amount 30, absorption 0.5: absorbed is min(10, 15) = 10, leaving
                // 20 for health. With absorption 1 and 60 shield, a 30 hit leaves 30 shield and
                // health untouched.
                float absorbed = Mathf.Min(_current, remaining * damageAbsorption);
                _current -= absorbed;
                remaining -= absorbed;
                ShieldChanged?.Invoke(_current, maxShield);

                // Breaking happens once per emptying, and the broken delay here overrides the
                // delay set above.
                if (_current <= 0f && !_isBroken)
                {
                    _isBroken = true;
                    _regenTimer = brokenRecoverDelay;
                    GameAudio.ShieldBreak(transform.position);
                    ShieldBroken?.Invoke();
                }
            }

            if (remaining > 0f) _health.ApplyDamage(remaining);
        }

        public void ResetToFull()
        {
            _current = maxShield;
            _isBroken = false;
            _regenTimer = 0f;
            ShieldChanged?.Invoke(_current, maxShield);
        }

        /// <summary>立刻结束回充等待，下一帧起开始回充</summary>
        public void ForceRegen() => _regenTimer = 0f;

        /// <summary>
        /// 把回充速率 / 受击延迟 / 击破延迟写为上面的推荐常量值。
        /// 不会在 Start 或 OnValidate 里自动调用，以免覆盖 Inspector 里已经调好的值。
        /// </summary>
        public void ApplyRecommendedSettings()
        {
            regenRate           = ModelRegenRate;
            regenDelay          = ModelRegenDelay;
            brokenRecoverDelay  = ModelBrokenRecoverDelay;
        }

        /// <summary>改变最大护盾容量；keepRatio=true 时保留相对百分比（满盾仍满，半盾仍半）</summary>
        public void SetMaxShield(float value, bool keepRatio = false)
        {
            if (value <= 0f) return;
            float ratio = Normalized;
            maxShield = value;
            _current = keepRatio ? maxShield * ratio : Mathf.Min(_current, maxShield);
            ShieldChanged?.Invoke(_current, maxShield);
        }
    }
}
