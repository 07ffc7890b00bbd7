/*
 * Routes incoming damage either to a Shield, if the object has one, or straight to Health. It
 * records the hit point and normal, raises Damaged and plays a shield or hull hit sound scaled by
 * the amount. CollisionDamage and any other IDamageable caller enter through TakeDamage, and
 * ResetToFull refills both pools.
 */
using System;
using UnityEngine;

namespace Spacefight.Core
{
    /// <summary>
    /// 伤害接收：挂有护盾时伤害交给护盾处理，否则直接扣血量；并按受击对象播放受击音效。
    /// </summary>
    [RequireComponent(typeof(Health))]
    public class DamageReceiver : MonoBehaviour, IDamageable
    {
        [Header("调试")]
        [Tooltip("勾选后在 Console 打印每次受击，便于验证命中逻辑")]
        [SerializeField] private bool logDamage;

        private Health _health;
        private Shield _shield;

        /// <summary>最近一次受击点（世界坐标），供爆炸等效果定位用</summary>
        public Vector3 LastHitPoint { get; private set; }

        /// <summary>受击事件（参数：伤害量、受击点、受击法线）</summary>
        public event Action<float, Vector3, Vector3> Damaged;

        public bool IsDead => _health != null && _health.IsDead;

        private void Awake()
        {
            _health = GetComponent<Health>();
            _shield = GetComponent<Shield>();
        }

        /// <summary>最近一次受击点的法线</summary>
        public Vector3 LastHitNormal { get; private set; }

        /// <summary>
        /// <paramref name="hitPoint"/> / <paramref name="hitNormal"/> 可选：
        /// 外部不知道碰撞细节时传 <c>default</c>，受击音效的位置将回退为本体位置。
        /// </summary>
        public void TakeDamage(float amount, Vector3 hitPoint, Vector3 hitNormal)
        {
            // Zero, negative and post-death hits are ignored entirely: no event, no sound, no
            // stored hit point.
            if (amount <= 0f || IsDead) return;
            LastHitPoint = hitPoint;
            LastHitNormal = hitNormal;

            // Shield state is sampled before damage is applied, so the hit that empties the shield
            // still plays the shield sound.
            bool hadShield = _shield != null && _shield.Current > 0f;
            // Whenever a Shield component exists, Health is not touched here, even if the shield
            // is already empty.
            if (_shield != null)
                _shield.TakeDamage(amount);
            else
                _health.ApplyDamage(amount);

            Damaged?.Invoke(amount, hitPoint, hitNormal);

            // A zero hit point, whether passed as default or a real hit at world origin, falls
            // back to the object's position.
            Vector3 sfxPos = hitPoint.sqrMagnitude > 1e-4f ? hitPoint : transform.position;
            // Full strength is reached at 40 damage. Example: 10 damage gives 0.25, raised to 0.35
            // for shield hits and 0.3 for hull hits.
            float sfxStrength = Mathf.Clamp01(amount / 40f);
            if (hadShield)
                Audio.GameAudio.ShieldHit(sfxPos, Mathf.Max(0.35f, sfxStrength));
            else
                Audio.GameAudio.HullHit(sfxPos, Mathf.Max(0.3f, sfxStrength));

            if (logDamage)
            {
                float shieldNow = _shield != null ? _shield.Current : 0f;
                Debug.Log($"[Damage] {name} took {amount:F1} | shield={shieldNow:F1} hp={_health.Current:F1}", this);
            }
        }

        /// <summary>血量与护盾（如有）一次性回满。</summary>
        public void ResetToFull()
        {
            // Health must exist because of RequireComponent. The shield is refilled only if
            // present.
            _health.ResetToFull();
            if (_shield != null) _shield.ResetToFull();
        }
    }
}
