/*
 * Hitscan cannon: each successful TryFire stamps an absolute Time.time deadline, then FireOnce
 * resolves one ray per muzzle offset through FireFrom. FireFrom bumps the shot counter, spawns
 * flash, sound and tracer, and damages the IDamageable above the nearest collider when that
 * collider belongs to another root. The deadline, the hit counters and the last-hit fields are the
 * state that the public properties read, so a HUD can poll IsReady, CooldownNormalized and HitRate
 * without calling anything else. ConfigureEnemyLoadout overwrites the tuning fields and the muzzle
 * list in place.
 */
using Spacefight.Audio;
using Spacefight.Core;
using UnityEngine;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 机炮。每个炮口沿机头方向（带少量散布）发一条 **Physics.Raycast** 瞬时结算命中，
    /// 命中 IDamageable 时扣血，并生成炮口闪光、曳光和命中火花。
    /// 射线会跳过本船（同一 root）的碰撞体。
    ///
    /// 冷却用 **Time.time 绝对量**：组件被禁用/重新启用不会影响节奏。
    /// </summary>
    [DisallowMultipleComponent]
    public class CannonWeapon : MonoBehaviour
    {
        [Header("伤害")]
        [Tooltip("每发伤害。会经 DamageReceiver → Shield → Health 完整结算")]
        [SerializeField] private float damage = 9f;

        [Header("射速")]
        [Tooltip("每秒发射次数。6 = 每 0.167 秒一发")]
        [Range(0.5f, 40f)]
        [SerializeField] private float roundsPerSecond = 7f;

        [Header("射程与精度")]
        [Tooltip("最大射程（米）。超过此距离不结算伤害")]
        [SerializeField] private float range = 900f;

        [Tooltip("散布角（度）。0 = 绝对精准；双管齐射时给一点散布更有射击感")]
        [Range(0f, 5f)]
        [SerializeField] private float spreadDegrees = 0.4f;

        [Header("炮口")]
        [Tooltip("炮口相对飞船的**局部**偏移，可配多个（双管就填两个）。每个炮口每次齐射都会打出一发")]
        [SerializeField] private Vector3[] muzzleOffsets = new Vector3[]
            { new Vector3(-1.05f, 0f, 2.7f), new Vector3(1.05f, 0f, 2.7f) };

        [Header("命中过滤")]
        [Tooltip("射线检测的层掩码。默认全部层，靠下面的'忽略自身'排除本船")]
        [SerializeField] private LayerMask hitMask = ~0;

        [Header("特效")]
        [SerializeField] private Color tracerColor = new Color(0.55f, 0.85f, 1f, 1f);
        [Tooltip("曳光宽度（米），相对飞船尺寸，0.1 左右比较明显")]
        [SerializeField] private float tracerWidth = 0.11f;
        [Tooltip("曳光存留时长（秒）")]
        [SerializeField] private float tracerDuration = 0.07f;
        [Tooltip("命中火花的尺寸")]
        [SerializeField] private float impactSize = 0.7f;
        [Tooltip("炮口闪光**长度**（米）。它同时是曳光短线的长度与炮口火的基准尺寸（炮口火按 WeaponFx.MuzzleFlameScale 缩到约 0.18 倍 —— 团块要的是直径，不是拖尾长度，直接拿这个值当直径会做出一个比半个机身还大的火球）")]
        [SerializeField] private float muzzleFlashSize = 2.5f;

        [Header("调试")]
        [Tooltip("每次命中在 Console 打印一条记录")]
        [SerializeField] private bool logHits;

        /// <summary>当前每发伤害。</summary>
        public float Damage => damage;

        /// <summary>单发发射间隔（秒）。</summary>
        public float FireInterval => roundsPerSecond > 0.01f ? 1f / roundsPerSecond : 0.1f;

        /// <summary>
        /// Absolute time of the next allowed shot; starting at 0 makes the first TryFire ready
        /// immediately, and ForceFire resets it to 0 to skip the wait.
        /// </summary>
        private float _nextFireTime;

        /// <summary>炮管当前是否已冷却到可以开火。</summary>
        public bool IsReady => Time.time >= _nextFireTime;

        /// <summary>
        /// 距离下一发能开的剩余秒数（最小为 0）。
        /// </summary>
        public float CooldownRemaining => Mathf.Max(0f, _nextFireTime - Time.time);

        /// <summary>
        /// 冷却进度（0～1）：0 = 刚开完火，1 = 已可以开火。
        /// 发射间隔不大于 0 时直接返回 1，避免除零。
        /// </summary>
        public float CooldownNormalized
        {
            get
            {
                // Example: at 7 rounds per second the interval is about 0.143 s, and with 0.05 s
                // left this returns 1 − 0.05/0.143 ≈ 0.65; FireInterval falls back to 0.1 s when
                // roundsPerSecond is 0.01 or less.
                float interval = FireInterval;
                if (interval <= 0f) return 1f;
                return Mathf.Clamp01(1f - CooldownRemaining / interval);
            }
        }

        /// <summary>
        /// Summary of the latest non-own hit: the root object's name, a marker when no IDamageable
        /// was found, and the configured damage.
        /// </summary>
        public string LastHitInfo { get; private set; }
        public float LastFireTime { get; private set; }
        /// <summary>开火总次数（含未命中，每个炮口各算一发）。</summary>
        public int ShotsFired { get; private set; }
        /// <summary>命中次数（击中未死亡的 IDamageable）。和 ShotsFired 对比就是这门炮的命中率。</summary>
        public int HitsLanded { get; private set; }
        /// <summary>最近一次造成伤害时的距离（米）。</summary>
        public float LastHitDistance { get; private set; }
        /// <summary>命中率（0～1）。</summary>
        public float HitRate => ShotsFired > 0 ? (float)HitsLanded / ShotsFired : 0f;

        /// <summary>
        /// 尝试开火。组件未启用或冷却未到返回 false；否则每个炮口各打一发。
        /// </summary>
        public bool TryFire()
        {
            // isActiveAndEnabled makes a disabled component or inactive ship refuse to fire, and
            // that includes calls coming from ForceFire.
            if (!isActiveAndEnabled) return false;
            if (Time.time < _nextFireTime) return false;
            // The deadline is set before FireOnce runs, so one call fires every muzzle once and
            // the whole salvo shares a single cooldown.
            _nextFireTime = Time.time + FireInterval;
            LastFireTime = Time.time;
            FireOnce();
            return true;
        }

        /// <summary>
        /// 忽略冷却强制开火一次。
        /// </summary>
        public void ForceFire()
        {
            // Clearing the deadline only skips the cooldown check; TryFire still sets a fresh
            // deadline, so the next normal shot waits a full interval after this one.
            _nextFireTime = 0f;
            TryFire();
        }

        /// <summary>动态换命中过滤掩码。</summary>
        public void SetHitMask(LayerMask mask)
        {
            hitMask = mask;
        }

        /// <summary>
        /// 把这门炮配置成"敌人用规格"：单炮口（机头前 2.7m），并设置伤害、射速、散布和射程。
        /// </summary>
        public void ConfigureEnemyLoadout(float damage, float roundsPerSecond, float spreadDegrees, float range)
        {
            // The floors keep the interval finite (0.1 rounds per second gives a 10 s interval)
            // and the range positive, and spread stays within the inspector's 0–5° slider;
            // replacing the array drops any twin-barrel setup from the inspector.
            this.damage = Mathf.Max(0.1f, damage);
            this.roundsPerSecond = Mathf.Max(0.1f, roundsPerSecond);
            this.spreadDegrees = Mathf.Clamp(spreadDegrees, 0f, 5f);
            this.range = Mathf.Max(1f, range);
            muzzleOffsets = new[] { new Vector3(0f, 0f, 2.7f) };
        }

        private void FireOnce()
        {
            // With no muzzles configured, the cannon still fires one round from 2 m ahead of the
            // ship's origin, so ShotsFired grows by one rather than by the muzzle count.
            if (muzzleOffsets == null || muzzleOffsets.Length == 0)
            {
                FireFrom(transform.position + transform.forward * 2f);
                return;
            }

            // TransformPoint maps each local offset through the ship's current position, rotation
            // and scale; the default pair sits 1.05 m to either side and 2.7 m ahead.
            for (int i = 0; i < muzzleOffsets.Length; i++)
                FireFrom(transform.TransformPoint(muzzleOffsets[i]));
        }

        private void FireFrom(Vector3 origin)
        {
            // Each muzzle draws its own spread direction, so both barrels of a salvo scatter
            // independently around parallel forward axes.
            Vector3 direction = SpreadDirection(transform.forward);

            // Counted before the raycast, so misses and rays stopped by the ship's own colliders
            // both lower HitRate.
            ShotsFired++;
            WeaponFx.SpawnMuzzleFlash(origin, direction, tracerColor, muzzleFlashSize, tracerDuration, transform);
            // 炮弹出膛音
            GameAudio.CannonShot(origin);

            // The tracer ends at full range unless a collider belonging to another root is hit.
            Vector3 endPoint = origin + direction * range;

            // Raycast reports only the nearest collider on hitMask and ignores triggers; when that
            // collider shares this ship's root, nothing further happens and the tracer runs to
            // full range.
            if (Physics.Raycast(origin, direction, out RaycastHit hit, range, hitMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform.root != transform.root)
                {
                    endPoint = hit.point;

                    IDamageable target = hit.collider.GetComponentInParent<IDamageable>();
                    // Dead targets still stop the ray and get impact effects, but they take no
                    // damage and do not update HitsLanded or LastHitDistance.
                    if (target != null && !target.IsDead)
                    {
                        target.TakeDamage(damage, hit.point, hit.normal);
                        HitsLanded++;
                        LastHitDistance = hit.distance;
                    }

                    // Impact sparks last three times the tracer duration, which is 0.21 s with the
                    // defaults.
                    WeaponFx.SpawnImpact(hit.point, hit.normal, tracerColor, impactSize, tracerDuration * 3f);

                    LastHitInfo = $"{hit.collider.transform.root.name}" +
                                  $"{(target == null ? " (无 IDamageable)" : string.Empty)}  " +
                                  $"-{damage:F0} HP";

                    if (logHits)
                    {
                        Debug.Log($"[Cannon] {name} hit {hit.collider.name} for {damage:F1} " +
                            $"({hit.distance:F0}m)", this);
                    }
                }
            }

            // Drawn for every shot, hit or miss, from the muzzle to endPoint.
            WeaponFx.SpawnTracer(origin, endPoint, tracerColor, tracerWidth, tracerDuration);
        }

        private Vector3 SpreadDirection(Vector3 forward)
        {
            if (spreadDegrees <= 0.0001f) return forward;

            // The tangent of the spread angle sizes a random offset inside a sphere; adding it to
            // the unit forward vector and renormalising tilts the shot by roughly up to
            // spreadDegrees. Example: 0.4° gives tan ≈ 0.007, about 6.3 m off-axis at the default
            // 900 m range.
            float spreadTangent = Mathf.Tan(spreadDegrees * Mathf.Deg2Rad);
            Vector3 jitter = Random.insideUnitSphere * spreadTangent;
            return (forward + jitter).normalized;
        }

        private void OnDrawGizmosSelected()
        {
            // Editor view of the muzzles: a 0.25 m sphere and a 12 m forward line for each one. An
            // empty array draws nothing, yet FireOnce still fires from its fallback point.
            if (muzzleOffsets == null) return;
            Gizmos.color = new Color(0.4f, 0.9f, 1f, 0.8f);
            for (int i = 0; i < muzzleOffsets.Length; i++)
            {
                Vector3 muzzle = transform.TransformPoint(muzzleOffsets[i]);
                Gizmos.DrawWireSphere(muzzle, 0.25f);
                Gizmos.DrawLine(muzzle, muzzle + transform.forward * 12f);
            }
        }
    }
}
