/*
 * Picks one damageable target within range on a timer and exposes distance, direction, angle and
 * velocity readings about it, refreshed every frame. Update runs Scan when the scan time has
 * passed and then always calls RefreshReadings, so readings track the target continuously while
 * the target itself changes at most once per scanInterval. Scan keeps a live target until it dies
 * or moves beyond loseRange; otherwise it scores every damageable collider within scanRange by
 * distance plus twice its angle off the nose. The target's Transform, IDamageable and Rigidbody
 * are cached and cleared together.
 */
using Spacefight.Core;
using UnityEngine;

namespace Spacefight.AI
{
    /// <summary>
    /// AI 的「眼睛」：半径扫描选目标 + 距离 / 方向 / 角度的只读读数。
    ///
    /// 扫描**不做**的事：
    ///   - 不做视线遮挡（LOS）判断。
    ///   - 不剔除背后目标，只是在评分里让偏前的目标优先。
    ///   - 不做速度预测。TargetVelocity 只作为只读透传。
    /// </summary>
    public class TargetSensor : MonoBehaviour
    {
        /// <summary>
        /// The default mask is 1 &lt;&lt; LayerShip = 1 &lt;&lt; 8 = 256.
        /// </summary>
        [Header("扫描")]
        [Tooltip("要找哪一层。敌机默认找 Ship 层（玩家所在的层）")]
        [SerializeField] private LayerMask targetMask = 1 << GameConstants.LayerShip;

        [Tooltip("扫描半径（米）")]
        [SerializeField] private float scanRange = 1600f;

        /// <summary>
        /// Worked case: a target locked at 1500 m that drifts to 1800 m is kept, but after it is
        /// lost a new lock is only taken within 1600 m.
        /// </summary>
        [Tooltip("目标超出该距离就放弃。设得比扫描半径大一点，避免目标在边界上时反复锁定 / 丢失")]
        [SerializeField] private float loseRange = 1900f;

        /// <summary>
        /// Only the choice of target waits for this interval; readings update every frame.
        /// </summary>
        [Tooltip("重扫间隔（秒）。越小反应越灵敏、开销越大")]
        [Range(0.05f, 2f)]
        [SerializeField] private float scanInterval = 0.25f;

        // ------------------------------------------------------------------

        private float _nextScanTime;

        /// <summary>
        /// These three are set together when a target is chosen and nulled together when it is
        /// lost; the Rigidbody stays null if the target has none.
        /// </summary>
        private Transform _target;
        private IDamageable _targetDamageable;
        private Rigidbody _targetBody;

        // ------------------------------------------------------------------
        //  只读读数（每帧刷新）
        // ------------------------------------------------------------------

        /// <summary>当前目标。null 表示没锁住。目标死亡或跑出 loseRange 就会在下次扫描时清空。</summary>
        public Transform Target => _target;

        /// <summary>目标的可伤害接口。锁定期间保持；丢失时清空。</summary>
        public IDamageable TargetDamageable => _targetDamageable;

        /// <summary>是否锁住了目标。</summary>
        public bool HasTarget => _target != null;

        /// <summary>到目标的直线距离（米）。没目标时是 0。</summary>
        public float Distance { get; private set; }

        /// <summary>机头方向与**目标方向**的夹角（度，0..180）。没目标时是 180。</summary>
        public float Angle { get; private set; }

        /// <summary>从自己到目标的单位向量（世界坐标系）。没目标时是 Vector3.zero。</summary>
        public Vector3 Direction { get; private set; }

        /// <summary>目标当前速度，只读透传。没目标时是 Vector3.zero。</summary>
        public Vector3 TargetVelocity { get; private set; }

        /// <summary>目标位置。没目标时是自身位置。</summary>
        public Vector3 TargetPoint => _target != null ? _target.position : transform.position;

        /// <summary>目标的游戏对象引用。没目标时是 null。</summary>
        public GameObject TargetObject => _target != null ? _target.gameObject : null;

        // ------------------------------------------------------------------

        private void Awake()
        {
            // A scan time of zero makes the first Update scan at once.
            _nextScanTime = 0f;
            // Matches the no-target reading before the first RefreshReadings runs.
            Angle = 180f;
        }

        private void Update()
        {
            if (Time.time >= _nextScanTime)
            {
                // The next scan time is set before scanning, so the interval counts from this
                // frame.
                _nextScanTime = Time.time + scanInterval;
                Scan();
            }

            // Runs every frame, even between scans, so the readings follow a moving target.
            RefreshReadings();
        }

        /// <summary>
        /// 强制下一帧立即重扫，不必等 scanInterval。
        /// </summary>
        public void RequestImmediateScan()
        {
            // Only resets the timer; a target that is alive and inside loseRange is still kept, so
            // this does not force a switch.
            _nextScanTime = 0f;
        }

        private void Scan()
        {
            // 已有目标且还没跑出 loseRange：保持，不重新抢锁
            if (_target != null)
            {
                // With no cached IDamageable the target cannot count as dead, so only distance can
                // release it.
                bool dead = _targetDamageable != null && _targetDamageable.IsDead;
                float d = Vector3.Distance(transform.position, _target.position);
                if (!dead && d <= loseRange)
                {
                    // 只在缺失时补取目标的刚体
                    if (_targetBody == null)
                        _targetBody = _target.GetComponentInParent<Rigidbody>();
                    return;
                }
            }

            // Cleared before searching, so a search that finds nothing leaves the sensor without a
            // target.
            _target = null;
            _targetDamageable = null;
            _targetBody = null;

            Collider[] candidates = Physics.OverlapSphere(
                transform.position, scanRange, targetMask, QueryTriggerInteraction.Ignore);

            float bestScore = float.MaxValue;
            Vector3 front = transform.forward;

            for (int i = 0; i < candidates.Length; i++)
            {
                var col = candidates[i];
                if (col == null) continue;
                // Colliders under this ship's own root are skipped, so the sensor never picks
                // itself.
                if (col.transform.root == transform.root) continue;     // 自己

                var dmg = col.GetComponentInParent<IDamageable>();
                if (dmg == null || dmg.IsDead) continue;

                // 评分 = 距离 + 偏离本机前向的角度 × 2：越近、越偏前越优先
                var dmgComponent = dmg as Component;
                // Candidates are located at the damageable component's transform, and at the
                // collider's root otherwise.
                Transform candidateTransform = dmgComponent != null ? dmgComponent.transform : col.transform.root;

                Vector3 toTarget = candidateTransform.position - transform.position;
                // A candidate at the sensor's own position has no direction and is skipped.
                if (toTarget.sqrMagnitude < 0.0001f) continue;

                // Each degree off the nose costs 2 m: a ship 500 m dead ahead scores 500 and beats
                // one 400 m away at 90°, which scores 580.
                float score = toTarget.magnitude + Vector3.Angle(front, toTarget) * 2f;
                // A strict comparison means equal scores keep the candidate seen first.
                if (score < bestScore)
                {
                    bestScore = score;
                    _target = candidateTransform;
                    _targetDamageable = dmg;
                }
            }

            if (_target != null)
                _targetBody = _target.GetComponentInParent<Rigidbody>();
        }

        private void RefreshReadings()
        {
            if (_target == null)
            {
                Distance = 0f;
                Angle = 180f;
                Direction = Vector3.zero;
                TargetVelocity = Vector3.zero;
                return;
            }

            Vector3 offset = _target.position - transform.position;
            Distance = offset.magnitude;
            // If the target sits on this position, Direction falls back to the nose instead of
            // dividing by zero.
            Direction = Distance > 0.0001f ? offset / Distance : transform.forward;
            Angle = Vector3.Angle(transform.forward, offset);
            // Velocity is zero when the target has no Rigidbody.
            TargetVelocity = _targetBody != null ? _targetBody.velocity : Vector3.zero;
        }

        // ------------------------------------------------------------------

        private void OnDrawGizmosSelected()
        {
            // 扫描半径
            Gizmos.color = new Color(1f, 0.6f, 0.2f, 0.35f);
            // The inner sphere is the acquisition range; the outer one below is the release range.
            Gizmos.DrawWireSphere(transform.position, scanRange);

            // 丢失半径
            Gizmos.color = new Color(1f, 0.3f, 0.3f, 0.25f);
            Gizmos.DrawWireSphere(transform.position, loseRange);

            if (_target != null)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawLine(transform.position, _target.position);
            }
        }
    }
}
