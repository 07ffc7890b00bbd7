/*
 * Listens to the sibling CollisionDamage Impacted event and, while spawnBreach is on, turns hard
 * enough hits into HullBreach effects parented to this object. HandleImpact filters by death, a
 * damage threshold, a minimum interval and a cap on live breaches, then maps damage onto a 0 to 1
 * severity. Update retries the component lookup twice per second, so a CollisionDamage found late
 * still gets subscribed.
 */
using UnityEngine;

namespace Spacefight.Effects
{
    /// <summary>
    /// <see cref="Core.CollisionDamage"/> 的表现层：撞出一个带裂口/起火的破口。
    ///
    /// 单拆一个组件而不是往 CollisionDamage 里堆表现：
    /// 掉血/护盾判定留在 Core 里，可选的表现另起一个组件。
    /// </summary>
    [RequireComponent(typeof(Core.CollisionDamage))]
    [DisallowMultipleComponent]
    public class ImpactReaction : MonoBehaviour
    {
        [Header("总开关")]
        // 撞击破损（裂口/装甲片/起火）的总开关，默认关闭。
        // 伤害/护盾/闪光（CollisionDamage）完全不动；这个开关只管 HullBreach 的生成。
        [Tooltip("撞击破损（裂口 + 装甲片 + 起火）的总开关。关闭后撞击照样按速度掉血，只是不再留下任何可见的破损。默认关闭（10-10 用户实测后关掉）")]
        [SerializeField]
        bool spawnBreach;

        [Header("生成条件")]
        [Tooltip("单次撞击伤害低于此值不留口子。轻擦留口子会让'裂开'变成廉价装饰")]
        [SerializeField]
        float minDamage = 10f;

        [Tooltip("伤害到这个值即视为重伤：口子最大、火烧最旺")]
        [SerializeField]
        float severeDamage = 60f;

        [Tooltip("两次破口之间的最短间隔（秒）。一次碰撞可能有多个接触点，不设间隔就会在同一帧连开好几个口子")]
        [SerializeField]
        float minInterval = 0.25f;

        [Tooltip("同一个物体上同时存在的破口上限（点光源与绘制调用的性能保护）")]
        [SerializeField]
        int maxActiveBreaches = 4;

        [Header("起火")]
        [Tooltip("燃烧时长（秒）")]
        [SerializeField]
        float fireDuration = 4f;

        [Tooltip("起火每秒造成的持续伤害。0 = 只烧不扣血")]
        [SerializeField]
        float fireDamagePerSecond = 2f;

        [Header("调试")]
        [SerializeField]
        bool logBreach;

        /// <summary>
        /// Set in Awake, or later by ResolveLate, which also subscribes when it finds it.
        /// </summary>
        Core.CollisionDamage _collisionDamage;
        Core.Health _health;
        /// <summary>
        /// Time.time before which new breaches are refused.
        /// </summary>
        float _nextBreachTime;
        float _nextLookup;

        /// <summary>
        /// Counts only breaches that were actually spawned.
        /// </summary>
        public int BreachCount { get; private set; }

        void Awake()
        {
            _collisionDamage = GetComponent<Core.CollisionDamage>();
            _health = GetComponent<Core.Health>();
        }

        void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so toggling the component doesn't stack
            // handlers.
            if (_collisionDamage != null) _collisionDamage.Impacted += HandleImpact;
        }

        void OnDisable()
        {
            if (_collisionDamage != null) _collisionDamage.Impacted -= HandleImpact;
        }

        void ResolveLate()
        {
            if (_collisionDamage != null && _health != null) return;
            if (Time.unscaledTime < _nextLookup) return;
            _nextLookup = Time.unscaledTime + 0.5f;

            if (_collisionDamage == null)
            {
                _collisionDamage = GetComponent<Core.CollisionDamage>();
                // Subscribes here because OnEnable already ran while the reference was null.
                if (_collisionDamage != null) _collisionDamage.Impacted += HandleImpact;
            }
            if (_health == null) _health = GetComponent<Core.Health>();
        }

        // Awake 时还没找到的组件在这里节流补查，找到 CollisionDamage 后补上订阅
        void Update()
        {
            // 总开关关闭时 Update 不再解析宿主/订阅
            if (!spawnBreach) return;
            ResolveLate();
        }

        void HandleImpact(float speed, float damage, Vector3 point, Vector3 normal)
        {
            // 总开关：默认关闭，整个破口/起火逻辑跳过（撞击伤害本身在 CollisionDamage 里，这里只跳表现层）
            if (!spawnBreach) return;
            if (_health != null && _health.IsDead) return;
            if (damage < minDamage) return;

            float now = Time.time;
            if (now < _nextBreachTime) return;
            // 上限只数本物体身上还开着的破口
            if (GetComponentsInChildren<HullBreach>().Length >= Mathf.Max(1, maxActiveBreaches)) return;
            // The interval starts before Spawn, so a hit whose Spawn returns null still blocks
            // breaches for minInterval.
            _nextBreachTime = now + Mathf.Max(0f, minInterval);

            float range = Mathf.Max(1f, severeDamage - minDamage);
            // With the defaults 10 and 60, the range is 50: damage 35 gives severity 0.5, and 60
            // or more gives 1. The floor of 1 keeps the range positive when severeDamage is at or
            // below minDamage.
            float severity = Mathf.Clamp01((damage - minDamage) / range);

            // The contact normal points from the other body into this hull; Spawn wants it facing out.
            HullBreach breach = HullBreach.Spawn(transform, point, -normal, severity, fireDuration, fireDamagePerSecond);
            if (breach == null) return;   // 没有透明材质时不计数

            BreachCount++;
            if (logBreach)
            {
                Debug.Log($"[Impact] {name} 破口 @ {point} | speed={speed:F1} dmg={damage:F1} severity={severity:F2}", this);
            }
        }
    }
}
