/*
 * Turns collision impacts into damage on the same object's DamageReceiver. On each
 * OnCollisionEnter it filters by layer and speed, scales relative speed into damage, caps it,
 * applies this object's multiplier, and optionally removes the rebound velocity. It then records
 * the impact stats and raises Impacted. The public setters and ApplyRecommendedModel change the
 * Inspector values at runtime.
 */
using System;
using UnityEngine;

namespace Spacefight.Core
{
    /// <summary>
    /// 撞击伤害：按相对速度换算伤害，交给 <see cref="DamageReceiver"/> 结算；敌我双方共用。
    /// 一次撞击最多 <see cref="ModelMaxDamagePerHit"/>，只是物理异常的上限。
    /// </summary>
    [RequireComponent(typeof(DamageReceiver))]
    public class CollisionDamage : MonoBehaviour
    {
        /// <summary>
        /// The inspector defaults (0, 1, 300) equal the Model constants below.
        /// </summary>
        [Header("伤害换算")]
        [Tooltip("低于此相对速度（米/秒）完全不掉血。0 = 完全按速度，不做任何减免")]
        [SerializeField] private float speedThreshold;

        [Tooltip("每 1 米/秒 相对速度造成的伤害。1 = 速度多少就是多少点伤害")]
        [SerializeField] private float damagePerSpeed = 1f;

        [Tooltip("单次碰撞的伤害上限。默认 300 —— 高于任何可达速度（90 + 90 = 180），只在物理异常给出巨大相对速度时兜底，正常玩不会碰到它")]
        [SerializeField] private float maxDamagePerHit = 300f;

        [Header("撞击响应")]
        [Tooltip("撞击后把法向速度清零 ⇒ 贴着障碍滑开，而不是弹回来")]
        [SerializeField] private bool killBounce = true;

        [Header("自身承伤倍率")]
        [Tooltip("1 = 承担全部伤害，0.5 = 只承担一半（体型大/装甲厚的物体设置更低）")]
        [Range(0f, 2f)]
        [SerializeField] private float damageTakenMultiplier = 1f;

        [Header("过滤")]
        [Tooltip("生效的层掩码。默认全部层，可在 Inspector 里收窄")]
        [SerializeField] private LayerMask affectLayers = ~0;

        [Header("调试")]
        [SerializeField] private bool logCollision;

        /// <summary>
        /// Cached in Awake. _body may be null because no Rigidbody is required.
        /// </summary>
        private DamageReceiver _receiver;
        private Rigidbody _body;

        /// <summary>
        /// 统一撞击模型（敌我共用）：1 米/秒 相对速度 = 1 伤害，无速度门槛；
        /// 一次撞击的伤害上限 <see cref="ModelMaxDamagePerHit"/> 只兜底物理异常。
        /// </summary>
        public const float ModelSpeedThreshold = 0f;
        public const float ModelDamagePerSpeed = 1f;
        public const float ModelMaxDamagePerHit = 300f;

        /// <summary>
        /// 撞击事件：(相对速度 m/s, 本次伤害, 接触点, 接触法线)。
        /// </summary>
        public event Action<float, float, Vector3, Vector3> Impacted;

        /// <summary>最近一次撞击的相对速度（m/s）。</summary>
        public float LastImpactSpeed { get; private set; }

        /// <summary>最近一次撞击实际结算的伤害（已计入门槛、上限与承伤倍率）。</summary>
        public float LastImpactDamage { get; private set; }

        /// <summary>对象存活期内累计的撞击次数。</summary>
        public int ImpactCount { get; private set; }

        private void Awake()
        {
            _receiver = GetComponent<DamageReceiver>();
            _body = GetComponent<Rigidbody>();
            EnsureContinuousDetection();
        }

        private void EnsureContinuousDetection()
        {
            // 运动学刚体在离散碰撞检测下会"穿过去"；
            // 改用推测式连续检测，高速/小物体也能准确判定碰撞。
            if (_body == null || !_body.isKinematic) return;
            // Only discrete mode is switched, so a continuous mode already chosen in the Inspector
            // is kept.
            if (_body.collisionDetectionMode == CollisionDetectionMode.Discrete)
                _body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (_receiver == null || _receiver.IsDead) return;
            // Tests the other object's layer bit. Example: layer 8 checks mask bit 256.
            if ((affectLayers.value & (1 << collision.gameObject.layer)) == 0) return;

            float speed = collision.relativeVelocity.magnitude;
            // Speed equal to the threshold also does nothing, so with threshold 0 only a
            // motionless contact is ignored.
            if (speed <= speedThreshold) return;

            // Example: speed 50, threshold 10 and 1 damage per m/s give 40. Cap 300 keeps 40, and
            // multiplier 0.5 gives 20. The cap applies before the multiplier, so multiplier 2 can
            // reach 600.
            float amount = Mathf.Min((speed - speedThreshold) * damagePerSpeed, maxDamagePerHit) * damageTakenMultiplier;
            if (amount <= 0f) return;

            // Without contact points, the object's own position and backward direction stand in
            // for point and normal.
            Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : transform.position;
            Vector3 normal = collision.contactCount > 0 ? collision.GetContact(0).normal : -transform.forward;

            // Velocity is adjusted before damage is dealt, so listeners of Damaged see the
            // post-impact velocity.
            KillBounce(normal);
            _receiver.TakeDamage(amount, point, normal);
            ImpactCount++;
            LastImpactSpeed = speed;
            LastImpactDamage = amount;
            // Stats are updated before the event, so handlers can read LastImpactSpeed and
            // LastImpactDamage.
            Impacted?.Invoke(speed, amount, point, normal);

            if (logCollision)
                Debug.Log($"[Collision] {name} hit {collision.gameObject.name} | relSpeed={speed:F1} dmg={amount:F1}", this);
        }

        /// <summary>撞击后去掉沿接触法线的速度分量：滑开/停住，而不是回弹。</summary>
        private void KillBounce(Vector3 normal)
        {
            // Kinematic bodies are skipped because their velocity is not driven by physics.
            // Near-zero velocities below 0.01 m/s squared are also left alone.
            if (!killBounce || _body == null || _body.isKinematic) return;
            Vector3 v = _body.velocity;
            if (v.sqrMagnitude < 1e-4f) return;
            // Subtracting the projection onto the contact normal keeps only the tangential motion.
            _body.velocity = v - Vector3.Project(v, normal);
        }

        /// <summary>运行期改承伤倍率（不小于 0）。</summary>
        public void SetDamageMultiplier(float value)
        {
            // Unlike the Inspector range of 0–2, there is no upper bound here.
            damageTakenMultiplier = Mathf.Max(0f, value);
        }

        /// <summary>运行期改过滤层掩码。</summary>
        public void SetAffectLayers(LayerMask mask)
        {
            affectLayers = mask;
        }

        /// <summary>
        /// 一次性改齐速度门槛、每米/秒伤害与单次上限。
        /// </summary>
        public void ConfigureImpact(float threshold, float perSpeed, float maxPerHit)
        {
            speedThreshold = Mathf.Max(0f, threshold);
            damagePerSpeed = Mathf.Max(0f, perSpeed);
            // The cap is floored at 1, not 0, while threshold and rate may be 0.
            maxDamagePerHit = Mathf.Max(1f, maxPerHit);
        }

        /// <summary>把统一撞击模型的数值刷进本组件。</summary>
        public void ApplyRecommendedModel()
        {
            ConfigureImpact(ModelSpeedThreshold, ModelDamagePerSpeed, ModelMaxDamagePerHit);
        }
    }
}
