/*
 * Computes, on every physics step, a steering bias and a throttle bias, exposed as AttitudeOffset
 * and ThrottleBias, without moving the ship itself. Nearby ships on the companion layers are
 * rescanned on a timer into a list of distinct root transforms, and each step their current
 * positions give a distance-weighted push away. A forward sphere probe plus four side probes turn
 * close obstacles into a push toward the clearest side. Both pushes go through SteerCommand, which
 * turns a world direction into an aim point a fixed angle off the nose and passes it to
 * ShipController.ComputeAimAttitude. The two results are summed and clamped per axis, and the
 * throttle is cut only while avoidance strength is above 0.3.
 */
using System.Collections.Generic;
using Spacefight.Ship;
using UnityEngine;

namespace Spacefight.AI
{
    /// <summary>
    /// 飞行安全层，**叠加**在敌机的战斗机动之上：
    ///
    ///   - 障碍规避：机头前方的球体探针发现障碍后，往更空的一侧偏头，并提前压速；
    ///   - 同伴分离：与附近同伴保持距离（**让航线，绝不攻击**）。
    ///
    /// 输出是姿态指令偏置（AttitudeOffset）与油门偏置（ThrottleBias），
    /// 姿态指令由 ShipController.ComputeAimAttitude 生成。
    /// </summary>
    [RequireComponent(typeof(ShipController))]
    public class FlightAvoidance : MonoBehaviour
    {
        /// <summary>
        /// The default mask is 1 &lt;&lt; LayerEnemy = 1 &lt;&lt; 9 = 512. Awake restores it if the
        /// mask is left at Nothing.
        /// </summary>
        [Header("同伴分离")]
        [Tooltip("要和谁保持距离。默认只有 Enemy 层 —— " +
                 "敌机之间互相让开，绝不会把玩家当成同伴挤开")]
        [SerializeField] private LayerMask companionMask = 1 << Core.GameConstants.LayerEnemy;

        /// <summary>
        /// This is also the OverlapSphere radius, so a companion is only found inside it, and its
        /// separation weight reaches zero at exactly this distance.
        /// </summary>
        [Tooltip("两机距离小于该值就开始分离（米）。要明显大于飞船外接半径（约 2.5 米），否则转向来不及，看起来像在抖")]
        [SerializeField] private float separationRadius = 26f;

        [Tooltip("分离指令的最大权重（0..1）。越大让得越急")]
        [Range(0f, 1f)]
        [SerializeField] private float separationGain = 0.6f;

        /// <summary>
        /// At 22° the aim direction in SteerCommand is about 0.93 forward and 0.37 sideways.
        /// </summary>
        [Tooltip("分离方向相对机头的最大偏角（度）。就是「最多甩头这么多」")]
        [Range(5f, 60f)]
        [SerializeField] private float separationSteerAngle = 22f;

        /// <summary>
        /// Between scans the companion list is reused while positions are re-read each step, so a
        /// ship that has just come close can go unnoticed for up to this long.
        /// </summary>
        [Tooltip("重扫同伴的间隔（秒）。分离推力是连续的，但「谁在附近」不需要每帧重算")]
        [Range(0.05f, 1f)]
        [SerializeField] private float companionScanInterval = 0.15f;

        /// <summary>
        /// Default mask: Asteroid layer 10 plus Scenery layer 13 gives 1024 + 8192 = 9216.
        /// </summary>
        [Header("障碍规避")]
        [Tooltip("把谁当障碍。默认小行星 + 布景，**不含 Enemy 层** ——\n" +
                 "这一条同时解决了「球体探针一出生就套住自己的碰撞体」，不需要任何过滤代码")]
        [SerializeField] private LayerMask obstacleMask = (1 << Core.GameConstants.LayerAsteroid) | (1 << Core.GameConstants.LayerScenery);

        /// <summary>
        /// When no probe hits, ForwardObstacleDistance equals this value, since the cast reach plus
        /// the start offset adds back up to it.
        /// </summary>
        [Tooltip("中心探针的最远距离（米）")]
        [SerializeField] private float probeDistance = 110f;

        [Tooltip("探针球半径（米）。约等于机翼半展；调大会「看见」本来能穿过去的缝，调小则贴着岩石边缘过——后者对玩家更刺激但更容易翻车")]
        [SerializeField] private float probeRadius = 2.6f;

        /// <summary>
        /// Avoidance strength rises linearly from 0 at this distance to 1 at contact; an obstacle
        /// 45 m ahead gives 0.5.
        /// </summary>
        [Tooltip("机头方向障碍近于该距离才开始规避（米）。它决定「提前多久让路」：巡航 40 m/s 时 90 米 ≈ 2.2 秒，足够转开")]
        [SerializeField] private float engageDistance = 90f;

        [Tooltip("侧向探针相对机头的张角（度）。同时用作规避时的甩头角度 —— 越大越倾向于「远远绕开」，越小越倾向于「擦着边过去」")]
        [Range(10f, 60f)]
        [SerializeField] private float sideProbeAngle = 28f;

        /// <summary>
        /// Compared against the centre probe's hit distance: a side counts only if its free
        /// distance exceeds centerHit plus this margin.
        /// </summary>
        [Tooltip("判定「这一侧真的更空」所需的余量（米）。没有这个余量，左右几乎一样空的时候会左右横跳")]
        [SerializeField] private float clearerMargin = 8f;

        [Tooltip("障碍规避指令的最大权重（0..1）")]
        [Range(0f, 1f)]
        [SerializeField] private float avoidanceGain = 1f;

        [Tooltip("探针起点前移量（米）。机头在 +2.1 处、探针球半径 2.6 ——不前移的话探针球一出生就套在机头上")]
        [SerializeField] private float probeStartOffset = 1.8f;

        /// <summary>
        /// The bias is scaled by AvoidanceStrength and applied only above strength 0.3, so it jumps
        /// from 0 to about −0.23 at that threshold and reaches −0.75 at contact.
        /// </summary>
        [Header("提前减速")]
        [Tooltip("前方障碍很近时把油门压到多少（0 = 不减速，-1 = 全力减速）。只靠转向让开需要时间，减速能把这个时间买回来")]
        [Range(-1f, 0f)]
        [SerializeField] private float blockedThrottleBias = -0.75f;

        [Header("调试")]
        [Tooltip("命中障碍把探针画出来（只在 Scene 视图选中本物体时可见）")]
        [SerializeField] private bool drawProbes = true;

        // ------------------------------------------------------------------

        private const int CompanionBufferSize = 24;
        /// <summary>
        /// The non-allocating queries fill fixed buffers, so at most 24 companion colliders and 8
        /// probe hits are seen per query; further results are dropped.
        /// </summary>
        private const int ProbeBufferSize = 8;

        private ShipController _controller;
        private readonly Collider[] _companionHits = new Collider[CompanionBufferSize];
        private readonly RaycastHit[] _probeHits = new RaycastHit[ProbeBufferSize];
        /// <summary>
        /// Holds distinct root transforms, one entry per nearby ship, rebuilt on each companion
        /// scan.
        /// </summary>
        private readonly List<Transform> _companions = new List<Transform>(CompanionBufferSize);

        private float _nextCompanionScan;
        private float _forwardObstacleDistance;
        /// <summary>
        /// A random side chosen once in Awake and expressed in body axes. SteerCommand uses it
        /// whenever a push has no sideways or vertical component.
        /// </summary>
        private Vector3 _separationSide;

        /// <summary>要叠加的姿态指令偏置，每个分量在 -1..1。每个物理帧更新。</summary>
        public Vector3 AttitudeOffset { get; private set; }

        /// <summary>要叠加的油门偏置。负值 = 压速让路。</summary>
        public float ThrottleBias { get; private set; }

        // ---------------------------- 调试读数 ----------------------------

        /// <summary>前方最近障碍的距离。= probeDistance 表示前方清空。</summary>
        public float ForwardObstacleDistance => _forwardObstacleDistance;

        /// <summary>规避强度 0..1，1 表示障碍贴脸。</summary>
        public float AvoidanceStrength { get; private set; }

        /// <summary>分离强度 0..1，来源于 separationRadius 内同伴的距离。</summary>
        public float SeparationStrength { get; private set; }

        /// <summary>最近同伴距离（米）。扫不到同伴时是 float.MaxValue。</summary>
        public float NearestCompanionDistance { get; private set; }

        /// <summary>当前是否因障碍在避让。</summary>
        public bool IsAvoiding => AvoidanceStrength > 0.3f;

        // ------------------------------------------------------------------

        private void Awake()
        {
            _controller = GetComponent<ShipController>();

            // A mask of 0 matches no layer, which would switch off that query entirely; both masks
            // fall back to their field defaults.
            if (companionMask.value == 0)
                companionMask = 1 << Core.GameConstants.LayerEnemy;
            if (obstacleMask.value == 0)
                obstacleMask = (1 << Core.GameConstants.LayerAsteroid) | (1 << Core.GameConstants.LayerScenery);

            // 分离的兜底方向：随机取左或右，再加一点随机的上下分量，
            // 避免两架敌机算出相同的方向而对称僵持。
            Vector3 side = Random.value < 0.5f ? Vector3.left : Vector3.right;
            // For example, right plus an up term of 0.3 normalises to about (0.958, 0.287, 0).
            _separationSide = (side + Vector3.up * Random.Range(-0.6f, 0.6f)).normalized;

            // Starts as clear ahead with no companion in range, matching the values reported when
            // nothing is found.
            _forwardObstacleDistance = probeDistance;
            NearestCompanionDistance = float.MaxValue;
        }

        private void FixedUpdate()
        {
            if (_controller == null) return;

            float now = Time.fixedTime;

            // Companions are refreshed before either command is built, so separation uses this
            // step's list.
            UpdateCompanions(now);

            Vector3 obstacleCommand   = ComputeObstacleCommand();
            Vector3 separationCommand = ComputeSeparationCommand();

            // 两个分量相加，再逐分量 clamp 到 -1..1。
            Vector3 combined = obstacleCommand + separationCommand;
            // The two commands can add past ±1 on an axis when they push the same way; each
            // component is clamped separately.
            AttitudeOffset = new Vector3(
                Mathf.Clamp(combined.x, -1f, 1f),
                Mathf.Clamp(combined.y, -1f, 1f),
                Mathf.Clamp(combined.z, -1f, 1f));

            // 只在「正在避让」时压速；否则归零
            ThrottleBias = IsAvoiding ? blockedThrottleBias * AvoidanceStrength : 0f;
        }

        // ------------------------------------------------------------------
        //  扫描同伴
        // ------------------------------------------------------------------

        private void UpdateCompanions(float now)
        {
            // Scans are throttled by fixed time, so between scans the previous list stays in use.
            if (now < _nextCompanionScan)
                return;

            _nextCompanionScan = now + companionScanInterval;
            _companions.Clear();

            // Trigger colliders are ignored, so only solid colliders on the companion layers are
            // counted.
            int count = Physics.OverlapSphereNonAlloc(
                transform.position, separationRadius, _companionHits,
                companionMask, QueryTriggerInteraction.Ignore);

            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var col = _companionHits[i];
                if (col == null) continue;
                // Colliders are grouped by root, so a ship with several colliders counts once and
                // this ship's own colliders are skipped.
                if (col.transform.root == transform.root) continue;     // 自己

                Transform other = col.transform.root;
                if (_companions.Contains(other)) continue;

                _companions.Add(other);

                // Distance is measured to the companion's root position, the same point
                // ComputeSeparationCommand uses.
                float d = Vector3.Distance(transform.position, other.position);
                if (d < nearest) nearest = d;
            }

            // Stays float.MaxValue when no other ship was found.
            NearestCompanionDistance = nearest;
        }

        // ------------------------------------------------------------------
        //  分离指令
        // ------------------------------------------------------------------

        /// <summary>
        /// 每个同伴提供一个「远离它」的单位向量，按 `(1 - d/radius)` 衰减加权求和，
        /// 再交给 ComputeAimAttitude 转成姿态指令。**越近推得越多**。
        /// </summary>
        private Vector3 ComputeSeparationCommand()
        {
            // Reset first, so every early return reports zero strength.
            SeparationStrength = 0f;

            // The radius check also keeps the division by separationRadius below away from
            // near-zero values.
            if (_companions.Count == 0 || separationRadius <= 0.1f)
                return Vector3.zero;

            Vector3 push = Vector3.zero;
            Vector3 selfPos = transform.position;

            for (int i = 0; i < _companions.Count; i++)
            {
                var other = _companions[i];
                if (other == null) continue;

                Vector3 away = selfPos - other.position;
                float d = away.magnitude;
                // Skips ships at the same point, which give no direction, and ships that have
                // drifted out of the radius since the last scan.
                if (d < 0.01f || d >= separationRadius)
                    continue;

                // Weight falls linearly with distance: with a 26 m radius, a ship 13 m away adds
                // 0.5 and one 6.5 m away adds 0.75.
                push += (away / d) * (1f - d / separationRadius);
            }

            // Two equal neighbours on opposite sides cancel here and give no separation command. A
            // single neighbour straight ahead or behind instead gives a push along the nose axis,
            // which SteerCommand replaces with the fallback side.
            if (push.sqrMagnitude < 1e-6f)
                return Vector3.zero;

            // The summed push can exceed 1 with several neighbours (three on one side at 0.5 each
            // sum to 1.5), so it is clamped to 0..1.
            SeparationStrength = Mathf.Clamp01(push.magnitude);

            // 只偏向 separationSteerAngle（默认 22°）：分离是「让一点」不是「掉头跑」
            return SteerCommand(push, _separationSide, separationSteerAngle,
                                SeparationStrength * separationGain);
        }

        // ------------------------------------------------------------------
        //  障碍指令
        // ------------------------------------------------------------------

        private Vector3 ComputeObstacleCommand()
        {
            // Reset first, so a clear path reports zero strength.
            AvoidanceStrength = 0f;

            // 中心探针
            float centerHit = Probe(Vector3.forward);
            // centerHit is measured from the offset probe origin, so the start offset is added
            // back: no hit gives 108.2 + 1.8 = 110 m with the defaults.
            _forwardObstacleDistance = probeStartOffset + centerHit;

            // Beyond engageDistance the four side probes are not cast at all.
            if (_forwardObstacleDistance >= engageDistance)
                return Vector3.zero;

            // 侧向探针
            Vector3 leftDir  = Quaternion.Euler(0f, -sideProbeAngle, 0f) * Vector3.forward;
            Vector3 rightDir = Quaternion.Euler(0f,  sideProbeAngle, 0f) * Vector3.forward;
            // Pitching by a negative angle raises the nose in Unity's left-handed rotation, so
            // upDir points above the nose.
            Vector3 upDir    = Quaternion.Euler(-sideProbeAngle, 0f, 0f) * Vector3.forward;   // 负 pitch = 机头上抬
            Vector3 downDir  = Quaternion.Euler( sideProbeAngle, 0f, 0f) * Vector3.forward;

            // Side distances are measured from their own probe origins, the same basis as
            // centerHit, so they compare directly with margin.
            float left  = Probe(leftDir);
            float right = Probe(rightDir);
            float up    = Probe(upDir);
            float down  = Probe(downDir);

            // 越接近障碍规避越强
            AvoidanceStrength = Mathf.Clamp01(1f - _forwardObstacleDistance / engageDistance);

            // 探针起点已经贴着障碍（命中距离 0）：按最强规避处理
            if (centerHit < 0.001f) AvoidanceStrength = 1f;

            // 往更空的那一侧偏：只有比中心探针多出 clearerMargin 的一侧才算数，
            // 避免两侧几乎一样空时来回横跳
            float margin = centerHit + clearerMargin;
            // Worked case: centerHit 30 gives margin 38. If left is clear at 108.2 and right hits
            // at 35, only left qualifies, push becomes −right × 108.2, and the ship turns left.
            Vector3 push = Vector3.zero;

            // Each qualifying side adds its world axis scaled by its free distance, so a clearer
            // side pulls harder than a barely clear one.
            if (left > margin)  push -= transform.right * left;
            if (right > margin) push += transform.right * right;
            if (up > margin)    push += transform.up * up;
            if (down > margin)  push -= transform.up * down;

            // When no side qualifies, steering is zero, but AvoidanceStrength is already set, so
            // throttle is still cut. When sides qualify but cancel out (a small rock dead ahead
            // leaves all four equally clear), the ship turns to its own fallback side.
            if (push.sqrMagnitude < 1e-6f && Mathf.Max(Mathf.Max(left, right), Mathf.Max(up, down)) <= margin)
                return Vector3.zero;

            // AvoidanceStrength sets the authority; an obstacle 80 m ahead gives a weight of about
            // 0.11.
            return SteerCommand(push, _separationSide, sideProbeAngle,
                                AvoidanceStrength * avoidanceGain);
        }

        /// <summary>
        /// 沿本地方向 localDir、从前移 probeStartOffset 的起点发射一个球体探针，
        /// 返回**最近障碍**的距离（米，从探针起点算）。没命中时返回探针的最大距离。
        ///
        /// 用 SphereCast 而不是 Physics.Raycast：细射线很容易从缝隙里穿过去，
        /// 探针球的半径就是「我的翼展」。
        /// </summary>
        private float Probe(Vector3 localDir)
        {
            // localDir is in body axes and is turned into world space here, so the probes follow
            // the ship's current attitude.
            Vector3 worldDir = transform.TransformDirection(localDir.normalized);
            Vector3 origin = transform.position + worldDir * probeStartOffset;
            // The reach is at least 1 m, even if probeStartOffset is at or above probeDistance.
            float maxDist = Mathf.Max(1f, probeDistance - probeStartOffset);

            int hitCount = Physics.SphereCastNonAlloc(
                origin, probeRadius, worldDir, _probeHits, maxDist,
                obstacleMask, QueryTriggerInteraction.Ignore);

            // Starting at the full reach means no hit returns maxDist, which callers read as
            // clear.
            float nearest = maxDist;

            // Hits are scanned for the minimum distance rather than taking the first entry.
            for (int i = 0; i < hitCount; i++)
            {
                var hit = _probeHits[i];
                if (hit.collider == null) continue;
                if (hit.transform.root == transform.root) continue;     // 自己（已过滤，留作防御）

                if (hit.distance < nearest)
                    nearest = hit.distance;
            }

            return nearest;
        }

        // ------------------------------------------------------------------
        //  共用：把「想往哪偏」的世界方向换成 ComputeAimAttitude 能吃进去的姿态指令
        // ------------------------------------------------------------------

        /// <summary>
        /// 两种调用模式：
        ///   - 分离：worldPush 是「远离同伴」的方向，fallback 是随机的兜底侧向
        ///   - 障碍：worldPush 是「往更空那侧偏」的方向，两侧相互抵消时用同一个兜底侧向
        ///
        /// 做法：
        ///   1. 把 worldPush 转到机体坐标并去掉前后分量；太小时用 fallback（机体坐标）兜底；
        ///   2. 单位化得到 d；
        ///   3. 瞄准方向 = forward·cos(angleDeg) + d·sin(angleDeg)，即从机头往 d 偏 angleDeg 度；
        ///   4. authority = weight（0..1）。
        /// </summary>
        private Vector3 SteerCommand(Vector3 worldPush, Vector3 fallback, float angleDeg, float weight)
        {
            // A near-zero weight returns no command at all instead of calling ComputeAimAttitude
            // with no authority.
            if (weight <= 0.0001f) 
                return Vector3.zero;

            Vector3 relative = transform.InverseTransformDirection(worldPush);

            // Dropping the forward/back component keeps only sideways and vertical intent; a push
            // along the nose would give no turn direction.
            relative.z = 0f;

            if (relative.sqrMagnitude < 0.0001f)
            {
                if (fallback.sqrMagnitude < 0.0001f) 
                    return Vector3.zero;
                // The fallback is already in body axes, so it replaces the converted push without
                // any conversion.
                relative = fallback;
            }

            relative.Normalize();

            float rad = angleDeg * Mathf.Deg2Rad;
            // For obstacles at 28° the aim is about 0.88 forward and 0.47 toward the chosen side.
            Vector3 offset = Vector3.forward * Mathf.Cos(rad) + relative * Mathf.Sin(rad);
            Vector3 worldAim = transform.TransformDirection(offset.normalized);

            // The aim point is placed 200 m along the offset direction, and the weight is clamped
            // to 0..1 before being passed as the authority argument.
            return _controller.ComputeAimAttitude(transform.position + worldAim * 200f, Mathf.Clamp01(weight));
        }

        // ------------------------------------------------------------------

        private void OnDrawGizmosSelected()
        {
            if (!drawProbes) return;

            // Drawn red while the last measured obstacle is inside engageDistance, otherwise pale
            // blue.
            Gizmos.color = _forwardObstacleDistance < engageDistance
                ? new Color(1f, 0.35f, 0.25f, 0.9f)
                : new Color(0.3f, 0.8f, 1f, 0.35f);

            // 中心探针
            Vector3 dir = transform.forward;
            Vector3 start = transform.position + dir * probeStartOffset;
            // The line ends at probeDistance from the ship, the same point the centre cast
            // reaches; the side probes are not drawn.
            Vector3 end   = transform.position + dir * probeDistance;
            Gizmos.DrawLine(start, end);
            Gizmos.DrawWireSphere(end, probeRadius);

            // 分离半径
            Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.35f);
            Gizmos.DrawWireSphere(transform.position, separationRadius);
        }
    }
}
