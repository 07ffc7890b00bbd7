/*
 * Drives one enemy ship from its TargetSensor readings and sends all output through
 * ShipController. Update runs first each frame: it advances the threat, hit and evasion timers,
 * then picks a state from target distance, then flips the burst between firing and pausing.
 * FixedUpdate builds a lead aim point with slow Perlin drift, measures the angle error to it,
 * sends thrust and attitude, and then tries to fire. _evadeTimer is shared across these steps and
 * overrides steering, firing and, beyond break-off distance, the state. ApplyRole replaces the
 * station offset, preferred range and wobble for a squad role and slot.
 */
using Spacefight.Core;
using Spacefight.Ship;
using Spacefight.Weapons;
using UnityEngine;

namespace Spacefight.AI
{
    /// <summary>
    /// 敌机飞行员：状态机（巡航 / 追击 / 交战 / 脱离 / 规避）+ 预瞄射击 + 瞄准漂移。
    /// 输入全部通过 ShipController，保持战斗层脱离「输入从哪来」。
    /// </summary>
    [RequireComponent(typeof(ShipController))]
    [RequireComponent(typeof(TargetSensor))]
    public class EnemyPilot : MonoBehaviour
    {
        // —— 状态与输出（供观察者 / 调试 HUD 读取）——
        public EnemyState State { get; private set; }
        public Vector3 AimPoint { get; private set; }
        public bool BurstCooling { get { return _burstCooling; } }
        /// <summary>
        /// Degrees between the ship's forward axis and the direction to AimPoint. It is set to 180
        /// when the aim point sits on the ship, which blocks firing.
        /// </summary>
        public float AimError { get; private set; }

        [Header("交战距离")]
        [Tooltip("目标远于该距离：全力追击")]
        [SerializeField] private float pursueRange = 520f;

        /// <summary>
        /// Must stay below pursueRange. Attack throttle divides by their gap, and that gap is
        /// floored at 1 m.
        /// </summary>
        [Tooltip("目标近于该距离：判定为太近，减速并脱离（防止撞在一起互相卡住）")]
        [SerializeField] private float breakOffRange = 120f;

        /// <summary>
        /// Attack throttle is zero at exactly this distance. It goes positive when farther away and
        /// negative when closer.
        /// </summary>
        [Tooltip("希望维持的交战距离，攻击状态下围绕此值调节油门")]
        [SerializeField] private float preferredRange = 300f;

        [Header("开火")]
        [Tooltip("机头指向（预瞄点）与目标方向的夹角小于该值（度）才开火")]
        [SerializeField, Range(1f, 45f)] private float fireAngle = 9f;

        /// <summary>
        /// Accumulated in fixed-step time inside TryFire. Any failed firing check resets it to
        /// zero.
        /// </summary>
        [Tooltip("瞄准**持续**落在 fireAngle 内多久才真的开火（秒）。0 = 对上就打。给一点反应时间：否则敌机能在你刚露头的那一帧就开火，读起来像作弊")]
        [SerializeField, Range(0f, 2f)] private float aimSettle = 0.22f;

        [Tooltip("射程内才开火（米）。必须小于主炮自身的 range —— 否则会在打不到的距离上浪费弹药，而且曳光弹会断在半空")]
        [SerializeField] private float fireRange = 650f;

        [Tooltip("预瞄提前量（秒）：瞄准点 = 目标位置 + 目标速度 × 该值。敌机转向有一阶滞后，直接瞄当前位置会永远追着尾巴打；但给太多会在目标转弯时打到前面去")]
        [SerializeField, Range(0f, 1.5f)] private float aimLeadTime = 0.3f;

        /// <summary>
        /// Burst and pause are counted down in Update with frame time, and they alternate for as
        /// long as a target exists.
        /// </summary>
        [Tooltip("一次连续开火持续多久（秒）")]
        [SerializeField] private float burstDuration = 1.6f;

        [Tooltip("两轮连射之间停多久（秒）。点射比长按更有节奏，也给了玩家喘息")]
        [SerializeField] private float burstPause = 0.9f;

        /// <summary>
        /// The default of all bits includes every layer. Trigger colliders are always ignored by
        /// the sight ray.
        /// </summary>
        [Tooltip("视线检测的层掩码：被小行星挡住时不开火")]
        [SerializeField] private LayerMask sightMask = ~0;

        [Header("机动")]
        [Tooltip("侧向摆动幅度（0..1）。让敌机不沿着一条直线冲过来，玩家需要预判才能打中")]
        [SerializeField, Range(0f, 1f)] private float strafeAmount = 0.45f;

        [Tooltip("侧向摆动频率（次/秒）")]
        [SerializeField, Range(0.05f, 1.5f)] private float weaveFrequency = 0.22f;

        [Tooltip("脱离状态下的油门档位（-1 = 最强制动）")]
        [SerializeField, Range(-1f, 0f)] private float breakOffThrottle = -1f;

        [Header("压坡转弯")]
        [Tooltip("侧向机动时向转弯内侧压坡的幅度（滚转指令 = -偏航指令 × 该值）。0 = 永远平飞（像炮台）。1.0 已经相当明显；再大就开始像特技飞行")]
        [SerializeField, Range(0f, 1.5f)] private float bankGain = 0.85f;

        [Header("编队")]
        [Tooltip("切入站位（目标机体系，米）。追击阶段瞄的是「目标位置 + 这个偏移」而不是目标本体，于是同一波的几架会从不同方位压上来，而不是排成一条直线叠罗汉。\n运行时会由 ApplyRole 按角色覆盖 —— 这里只是「没有角色信息时」的默认值")]
        [SerializeField] private Vector3 stationOffset = new Vector3(0f, 42f, 0f);

        [Header("威胁规避")]
        [Tooltip("对方机头指向本机的夹角小于该值（度）⇒ 视为「被咬住」")]
        [SerializeField, Range(5f, 90f)] private float threatAngle = 16f;

        [Tooltip("超出该距离就不算威胁（米）")]
        [SerializeField] private float threatRange = 620f;

        /// <summary>
        /// The threat timer builds at 1x time and drains at 3x, so 0.35 s of exposure clears in
        /// about 0.12 s.
        /// </summary>
        [Tooltip("被咬住持续这么久才真的规避（秒）。给一点反应时间，否则对方机头扫过一下敌机就开始乱躲，看起来像神经质")]
        [SerializeField, Range(0f, 2f)] private float threatReaction = 0.35f;

        [Tooltip("中弹后立刻进入规避，并保持这么久（秒）")]
        [SerializeField, Range(0f, 5f)] private float hitEvadeDuration = 1.6f;

        [Tooltip("一次规避至少持续多久（秒）。太短看起来像抖动，太长会变成永远在躲")]
        [SerializeField, Range(0.2f, 6f)] private float evadeDuration = 2f;

        /// <summary>
        /// The cooldown timer starts together with the evasion as evadeDuration + evadeCooldown.
        /// With 2 and 3, the next evasion can begin 5 s after the last one began.
        /// </summary>
        [Tooltip("两次规避之间的最短间隔（秒）。没有它会变成连续蛇形，玩家永远打不中")]
        [SerializeField, Range(0f, 12f)] private float evadeCooldown = 3f;

        [Tooltip("规避时的侧向脱离强度（0..1）")]
        [SerializeField, Range(0.2f, 1f)] private float evadeBreakStrength = 1f;

        [Tooltip("规避时的滚转幅度（相对最大滚转）。配合滚转方向，看起来像桶滚脱离")]
        [SerializeField, Range(0f, 1f)] private float evadeRollAmount = 0.7f;

        [Tooltip("规避时的油门档位。脱离要跑，所以默认偏大")]
        [SerializeField, Range(-1f, 1f)] private float evadeThrottle = 0.9f;

        [Header("瞄准误差")]
        [Tooltip("预瞄点在目标附近缓慢漂移的幅度（**度**）。0 = 完美瞄准。0.35 度在 300 米外约等于 1.8 米 —— 这是「打得到但不会枪枪命中」的量级。要调难度优先调这里：它是**角度**，量感直接，且不会像散布那样让命中率断崖式归零")]
        [SerializeField, Range(0f, 5f)] private float aimWobbleDegrees = 0.35f;

        [Header("调试")]
        [SerializeField] private bool logStateChanges;

        /// <summary>
        /// Starts far in the past, so SecondsSinceLastShot reads large before the first shot.
        /// </summary>
        private float _lastShotTime = -99f;
        private ShipController _controller;
        private TargetSensor _sensor;
        private CannonWeapon _cannon;
        private Health _health;
        private FlightAvoidance _avoidance;
        private float _burstTimer;
        private bool _burstCooling;
        /// <summary>
        /// Random per ship, so wobble and weave are not synchronised across a squad.
        /// </summary>
        private float _jitterSeed;
        private float _phaseOffset;
        private bool _dead;

        // 瞄准是否「在位」：误差落进 fireAngle 后开始计时，>= aimSettle 才允许开火。
        // 离开 fireAngle 或换目标就清零 —— 别让敌机在失去准心后拖着「已瞄准」的状态。
        private float _aimOnTargetTime;
        /// <summary>
        /// Compared against unscaled time, so the retry throttle still advances while the game is
        /// paused.
        /// </summary>
        private float _nextLateLookup;

        // 调试读数：本场已开火次数（启动自检用）
        public int ShotsFired { get { return _shotsFired; } }
        public float SecondsSinceLastShot { get { return Time.time - _lastShotTime; } }
        private int _shotsFired;

        /// <summary>是否配备了可立即使用的炮（启动自检用）。</summary>
        public bool HasCannon { get { return _cannon != null; } }

        // 小队角色（未设时为 Leader）
        public EnemyRole Role { get; private set; }

        // 威胁规避状态（供观察者 / 调试 HUD 读取）
        public bool Threatened { get { return _hitEvadeTimer > 0f || _threatTimer >= threatReaction; } }

        /// <summary>“正在被盯上”的程度（0..1）。被打一下后为 1，否则按 threatReaction 积累度数 —— 指示器靠它做平滑。</summary>
        public float ThreatLevel
        {
            get
            {
                // A recent hit pins the level at 1 regardless of facing.
                if (_hitEvadeTimer > 0f)
                    return 1f;
                // Guards against division by a near-zero reaction time. Any accumulated threat
                // then counts as full.
                if (threatReaction <= 0.001f)
                    return _threatTimer > 0f ? 1f : 0f;
                // With threatReaction 0.35 and a timer of 0.175, the level is 0.5.
                return Mathf.Clamp01(_threatTimer / threatReaction);
            }
        }

        /// <summary>规避剩余时间（秒）。0 表示没在规避。</summary>
        public float EvadeRemaining { get { return _evadeTimer; } }

        /// <summary>环境避让强度（0..1）：附近有能撞上的东西时 > 0。读自 FlightAvoidance，没挂就是 0。</summary>
        public float AvoidanceStrength
        {
            get { return _avoidance != null ? _avoidance.AvoidanceStrength : 0f; }
        }

        /// <summary>队友靠太近时的拉开力度（0..1）。</summary>
        public float SeparationStrength
        {
            get { return _avoidance != null ? _avoidance.SeparationStrength : 0f; }
        }

        /// <summary>机头方向最近障碍的距离（米）；0 = 前方没有障碍。</summary>
        public float ForwardObstacleDistance
        {
            get { return _avoidance != null ? _avoidance.ForwardObstacleDistance : 0f; }
        }

        /// <summary>
        /// Seconds of being aimed at. Evasion starts once this reaches threatReaction.
        /// </summary>
        private float _threatTimer;
        private float _hitEvadeTimer;
        private float _evadeTimer;
        private float _evadeCooldownTimer;
        /// <summary>
        /// Lateral sign and strength, vertical bias and roll for the current evasion. All three are
        /// chosen in BeginEvade.
        /// </summary>
        private float _evadeSide;
        private float _evadeVertical;
        private float _evadeRoll;
        /// <summary>
        /// Last seen health value. Any drop below it counts as a hit.
        /// </summary>
        private float _previousHealth;
        private bool _healthKnown;

        /// <summary>按角色写入站位与交战参数。</summary>
        public void ApplyRole(EnemyRole role, int slot)
        {
            Role = role;
            // Negative slots are treated as 0. Even lanes go to the +1 side and odd lanes to the
            // -1 side.
            int lane = Mathf.Max(0, slot);
            // 同一角色的多架交替分到左右 / 上下两侧，避免都从同一个方向压过来
            float side = (lane % 2 == 0) ? 1f : -1f;

            switch (role)
            {
                case EnemyRole.Wingman:
                    // 侧翼：与指挥官保持「靠近但分开」的站位，交战距离再远一点 → 与指挥官形成对玩家的两面夹击
                    float ring = 1f + (lane / 2) * 0.45f;
                    stationOffset = new Vector3(side * 60f * ring, 22f * side, 0f);
                    preferredRange = 340f + (lane / 2) * 60f;
                    aimWobbleDegrees = 0.45f;
                    break;
                case EnemyRole.Flanker:
                    // 切入组：从下方 / 侧下方接近，瞄准点压低 → 玩家要分神去打低处的目标
                    stationOffset = new Vector3(side * 45f, -55f - (lane / 2) * 20f, 0f);
                    preferredRange = 250f;
                    aimWobbleDegrees = 0.55f;
                    break;
                default:
                    // Leader and any other unlisted role land here.
                    stationOffset = new Vector3(0f, 42f, 0f);
                    preferredRange = 300f;
                    aimWobbleDegrees = 0.3f;
                    break;
            }
        }

        private void Awake()
        {
            // Cannon, Health and FlightAvoidance are optional here and may be null.
            // ResolveLateComponents retries them later.
            _controller = GetComponent<ShipController>();
            _sensor = GetComponent<TargetSensor>();
            _cannon = GetComponent<CannonWeapon>();
            _health = GetComponent<Health>();
            _avoidance = GetComponent<FlightAvoidance>();

            _jitterSeed = Random.Range(0f, 100f);
            _phaseOffset = Random.Range(0f, Mathf.PI * 2f);
            // The first burst begins in the firing phase with its full duration.
            _burstTimer = burstDuration;
            _burstCooling = false;
            AimPoint = transform.position + transform.forward * 600f;
            AimError = 0f;
            Role = EnemyRole.Leader;
            // Sets the health baseline, so only later drops register as hits.
            CacheHealth();
        }

        private void CacheHealth()
        {
            if (_health != null)
            {
                _previousHealth = _health.Current;
                _healthKnown = true;
            }
        }

        /// <summary>组件可能在 Awake 之后才挂上；补齐缓存并允许稍后重试。</summary>
        private void ResolveLateComponents()
        {
            // Once all three components are found, this returns at once and never queries again.
            if (_cannon != null && _health != null && _avoidance != null)
                return;

            // 查找按时间节流。
            if (Time.unscaledTime < _nextLateLookup)
                return;
            // At most one lookup per 0.5 unscaled seconds.
            _nextLateLookup = Time.unscaledTime + 0.5f;

            if (_cannon == null)
                _cannon = GetComponent<CannonWeapon>();
            if (_health == null)
                _health = GetComponent<Health>();
            if (_avoidance == null)
                _avoidance = GetComponent<FlightAvoidance>();
            // A Health found late gets its baseline here, before any damage check can compare
            // against it.
            if (!_healthKnown)
                CacheHealth();
        }


        private void Update()
        {
            // _dead is set only in FixedUpdate and is never cleared, so the pilot stays inert for
            // good.
            if (_dead)
                return;

            EnemyState before = State;
            // The timers run before the state pick, so an evasion started this frame already
            // yields Evade. The burst toggles last.
            UpdateTimers(Time.deltaTime);
            UpdateState();
            UpdateBurst(Time.deltaTime);

            if (logStateChanges && before != State)
                Debug.Log(string.Format("[Enemy] {0} state {1} -> {2} (dist {3:F0}m)", name, before, State, _sensor.Distance), this);
        }

        // 飞控输出写在 FixedUpdate，与物理步同步。
        private void FixedUpdate()
        {
            if (_dead)
                return;

            // Late components are resolved before the death check, so a Health added after Awake
            // can still stop the pilot.
            ResolveLateComponents();
            if (_health != null && _health.IsDead)
            {
                _dead = true;
                return;
            }

            float deltaTime = Time.fixedDeltaTime;

            // AimPoint must be refreshed first, because the error check, attitude and firing below
            // all read it.
            ComputeAimPoint();

            Vector3 toAim = AimPoint - transform.position;
            AimError = toAim.sqrMagnitude > 0.0001f ? Vector3.Angle(transform.forward, toAim) : 180f;

            // Thrust and attitude use the State chosen in the most recent Update.
            _controller.ApplyThrust(ComputeThrust(), deltaTime);
            _controller.ApplyAttitude(ComputeAttitude(), deltaTime);

            // Fires against the AimError measured before this step's attitude command takes
            // effect.
            TryFire();
        }

        private void UpdateTimers(float deltaTime)
        {
            // 威胁：对方机头是否指向本机
            bool threatened = false;
            Transform target = _sensor.Target;
            // A threat needs the target inside threatRange, and its nose must point at this ship
            // within threatAngle.
            if (target != null && _sensor.Distance <= threatRange)
            {
                Vector3 toMe = transform.position - target.position;
                if (toMe.sqrMagnitude > 0.0001f && Vector3.Angle(target.forward, toMe) <= threatAngle)
                    threatened = true;
            }
            // Builds one-for-one with time while threatened and drains three times as fast
            // otherwise, never going below zero.
            _threatTimer = threatened ? _threatTimer + deltaTime : Mathf.Max(0f, _threatTimer - deltaTime * 3f);

            // 受击：扣血即触发规避。炮弹不在场景里「飞」（命中判定是射线），
            // 所以用「扣血」而不是「看到一颗朝本机飞来的弹头」来判 —— 而且这本来就是更准确的信号。
            if (_health != null)
            {
                // If Health showed up after Awake, the first pass only records a baseline.
                if (!_healthKnown)
                    CacheHealth();
                else if (_health.Current < _previousHealth - 0.001f)
                {
                    // The 0.001 margin ignores float noise. Each hit refreshes the hit timer to at
                    // least hitEvadeDuration, and healing only moves the baseline.
                    _hitEvadeTimer = Mathf.Max(_hitEvadeTimer, hitEvadeDuration);
                    _previousHealth = _health.Current;
                }
                else
                    _previousHealth = _health.Current;
            }

            if (_hitEvadeTimer > 0f)
                _hitEvadeTimer = Mathf.Max(0f, _hitEvadeTimer - deltaTime);
            if (_evadeCooldownTimer > 0f)
                _evadeCooldownTimer = Mathf.Max(0f, _evadeCooldownTimer - deltaTime);

            // 规避中：只耗时间
            if (_evadeTimer > 0f)
            {
                // While evading, the timer only counts down and no new evasion is checked.
                _evadeTimer = Mathf.Max(0f, _evadeTimer - deltaTime);
                return;
            }

            // 冷却中不重新起规避，防止连续蛇形。
            if (_evadeCooldownTimer > 0f)
                return;

            // Either a recent hit or threatReaction seconds of being aimed at is enough to start
            // an evasion.
            bool mustEvade = _hitEvadeTimer > 0f || _threatTimer >= threatReaction;
            if (!mustEvade)
                return;

            BeginEvade();
        }

        private void BeginEvade()
        {
            // The cooldown covers the evasion itself plus evadeCooldown, so the quiet gap after an
            // evasion ends equals evadeCooldown.
            _evadeTimer = evadeDuration;
            _evadeCooldownTimer = evadeDuration + evadeCooldown;
            // Both triggers are cleared, so after the cooldown a new evasion needs a fresh hit or
            // fresh build-up of threat.
            _threatTimer = 0f;
            _hitEvadeTimer = 0f;
            // Firing must settle again from zero after the evasion.
            _aimOnTargetTime = 0f;

            // 横向方向：随机左/右，并叠一点起伏，避免永远走同一条弧
            float dir = Random.value < 0.5f ? -1f : 1f;
            // The sign is random and the magnitude is 0.75–1. The roll opposes the side: side +0.9
            // with evadeRollAmount 0.7 gives -0.63.
            _evadeSide = dir * Random.Range(0.75f, 1f);
            _evadeVertical = Random.Range(-0.5f, 0.5f);
            _evadeRoll = -_evadeSide * evadeRollAmount;
        }

        private void UpdateState()
        {
            // Without a target the state is Patrol, whatever the evasion timer holds.
            if (!_sensor.HasTarget)
            {
                State = EnemyState.Patrol;
                return;
            }

            float distance = _sensor.Distance;
            // 交战距离分层的判定顺序：
            // 规避中且尚未近到危险区 → Evade；已近到 breakOffRange 内 → BreakOff（保命优先）；
            // 远于 pursueRange → Pursue；其余 → Attack。
            if (_evadeTimer > 0f && distance > breakOffRange)
                State = EnemyState.Evade;
            else if (distance <= breakOffRange)
                State = EnemyState.BreakOff;
            else if (distance > pursueRange)
                State = EnemyState.Pursue;
            else
                State = EnemyState.Attack;
        }

        /// <summary>预瞄点：目标位置 + 目标速度 × 提前量，再叠加角度式漂移。</summary>
        private void ComputeAimPoint()
        {
            // Without a target, aim falls back to a point 600 m straight ahead.
            if (!_sensor.HasTarget)
            {
                AimPoint = transform.position + transform.forward * 600f;
                return;
            }

            // A target moving 100 m/s with a lead of 0.3 s puts the aim 30 m ahead of it.
            AimPoint = _sensor.TargetPoint + _sensor.TargetVelocity * aimLeadTime;

            // 误差是**角度**而不是散布距离：角度在任何距离上量感一致，而按散布算命中概率会随距离断崖归零。
            //  · 扰动沿目标方向垂直的平面上漂，而不是盲加一个世界空间随机向量 ——
            //    后者在远距离时会被当成「目标在横移」，而不是「目标有点偏差」。
            //  · 用**柏林噪声**而不是随机：瞄准是连续运动，逐帧随机会抖。
            //  · 扰动量 = 距离 × tan(角度)，所以它就是「那个方向偏了多少度」。
            // 想把敌机调成「有风格但不神」：aimWobbleDegrees 0.35～0.65，别超过 1 度
            //（1 度在 300 米外约 5 米，开始变成「它就是打不中」而不是「它是个菜鸟」）。
            if (aimWobbleDegrees > 0f)
            {
                Vector3 toward = AimPoint - transform.position;
                // This is the distance to the led point, not to the target itself.
                float distance = toward.magnitude;
                if (distance > 1f)
                {
                    Vector3 forward = toward / distance;
                    // The helper axis must not be parallel to the line of sight. Within about 18°
                    // of vertical, world right replaces world up.
                    Vector3 axis = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.95f ? Vector3.right : Vector3.up;
                    Vector3 right = Vector3.Cross(forward, axis).normalized;
                    // right and up form an orthonormal pair perpendicular to the line of sight, so
                    // the drift never moves along it.
                    Vector3 up = Vector3.Cross(right, forward).normalized;

                    float t = Time.time + _jitterSeed;
                    // Each axis samples Perlin noise along a different coordinate at a different
                    // rate, then maps 0..1 to -1..1.
                    float offsetRight = (Mathf.PerlinNoise(t * 0.7f, 0.37f) - 0.5f) * 2f;
                    float offsetUp = (Mathf.PerlinNoise(0.61f, t * 0.9f) - 0.5f) * 2f;
                    // At 300 m and 0.35°, tan gives about 0.0061, so each axis drifts up to about
                    // 1.8 m.
                    float sideways = distance * Mathf.Tan(aimWobbleDegrees * Mathf.Deg2Rad);
                    AimPoint += (right * offsetRight + up * offsetUp) * sideways;
                }
            }
        }

        private Vector3 ComputeThrust()
        {
            float throttleZ;
            switch (State)
            {
                case EnemyState.Pursue:
                    throttleZ = 1f;
                    break;
                case EnemyState.Evade:
                    throttleZ = evadeThrottle;
                    break;
                case EnemyState.BreakOff:
                    throttleZ = breakOffThrottle;
                    break;
                case EnemyState.Attack:
                    // 以预设交战距离为中心调节：偏远就前冲，偏近就松油门
                    float span = Mathf.Max(1f, pursueRange - breakOffRange);
                    // With 520/120 the span is 400 m. At 400 m the throttle is (400-300)/400 =
                    // 0.25, and at 200 m it is -0.25.
                    throttleZ = Mathf.Clamp((_sensor.Distance - preferredRange) / span, -1f, 1f);
                    break;
                default:
                    // Patrol and any other state coast with zero forward throttle.
                    throttleZ = 0f;
                    break;
            }

            // 侧向摆动：脱离状态摆幅拉大，持续摆动。
            float strafeAmplitude = State == EnemyState.BreakOff
                ? Mathf.Min(1f, strafeAmount * 1.6f)
                : strafeAmount;
            // One weave cycle lasts 1/weaveFrequency seconds, so 0.22 gives about 4.5 s. The phase
            // offset spreads ships apart in time.
            float weave = Mathf.Sin((Time.time + _phaseOffset) * weaveFrequency * Mathf.PI * 2f);
            float strafe = weave * strafeAmplitude;

            if (_avoidance != null)
                throttleZ += _avoidance.ThrottleBias;

            // x carries strafe and z carries forward throttle.
            return new Vector3(strafe, 0f, throttleZ);
        }

        /// <summary>角色站位点：目标位置 + 目标机体系下的站位偏移。没有目标时退回瞄准点。</summary>
        private Vector3 ComputeStationPoint()
        {
            Transform target = _sensor.Target;
            if (target == null)
                return AimPoint;
            // The default offset (0, 42, 0) is a point 42 m along the target's own up axis.
            return target.position + target.rotation * stationOffset;
        }

        /// <summary>规避朝向：沿自身前进方向斜向抛出，不和对方机身对冲。</summary>
        private Vector3 ComputeEvadePoint()
        {
            // A forward vector skewed sideways and vertically, projected 320 m ahead.
            Vector3 breakDir = (transform.forward + transform.right * _evadeSide * evadeBreakStrength + transform.up * _evadeVertical).normalized;
            return transform.position + breakDir * 320f;
        }

        private Vector3 ComputeAttitude()
        {
            Vector3 pitchYawGoal;
            if (!_sensor.HasTarget)
            {
                // 无目标时缓慢摇摆，不是原地呆着
                float idle = Mathf.Sin((Time.time + _phaseOffset) * 0.3f) * 0.12f;
                pitchYawGoal = new Vector3(idle, idle * 0.5f, 0f);
            }
            else if (_evadeTimer > 0f)
            {
                pitchYawGoal = _controller.ComputeAimAttitude(ComputeEvadePoint(), 1f);
            }
            else if (State == EnemyState.Pursue)
            {
                // Pursue heads for the role's station point rather than the lead point.
                pitchYawGoal = _controller.ComputeAimAttitude(ComputeStationPoint(), 1f);
            }
            else
            {
                // Attack and BreakOff steer at AimPoint.
                pitchYawGoal = _controller.ComputeAimAttitude(AimPoint, 1f);
            }

            // 环境避让的指向偏置最后叠。
            if (_avoidance != null)
                pitchYawGoal += _avoidance.AttitudeOffset;

            float yaw = Mathf.Clamp(pitchYawGoal.y, -1f, 1f);
            // Bank opposes yaw: yaw 0.5 with gain 0.85 gives -0.425 roll. Pitch is passed through
            // without a clamp.
            float bank = -yaw * bankGain;
            if (_evadeTimer > 0f)
                bank += _evadeRoll;

            return new Vector3(pitchYawGoal.x, yaw, Mathf.Clamp(bank, -1f, 1f));
        }

        private void TryFire()
        {
            // Any blocking condition resets the settle time, so aim has to be held again from
            // scratch.
            if (_cannon == null || _burstCooling || !_sensor.HasTarget || _burstTimer <= 0f || _sensor.Distance > fireRange || _evadeTimer > 0f)
            {
                _aimOnTargetTime = 0f;
                return;
            }

            if (AimError > fireAngle)
            {
                _aimOnTargetTime = 0f;
                return;
            }

            if (!HasLineOfSight())
            {
                _aimOnTargetTime = 0f;
                return;
            }

            // 瞄准要**持续**落在 fireAngle 内，而不是一露头就开火：给玩家反应时间。
            _aimOnTargetTime += Time.fixedDeltaTime;
            if (_aimOnTargetTime < aimSettle)
                return;

            // The counters move only when the cannon reports a shot.
            if (_cannon.TryFire())
            {
                _shotsFired++;
                _lastShotTime = Time.time;
            }
        }

        /// <summary>从本机到目标之间有没有东西挡着。用来避免穿过小行星 / 其他船体开火。</summary>
        private bool HasLineOfSight()
        {
            Vector3 from = transform.position;
            Vector3 to = _sensor.TargetPoint;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A target at the ship's own position counts as visible.
            if (distance < 0.01f)
                return true;

            RaycastHit hit;
            // The ray runs from the ship's pivot toward the target point. No hit along it means
            // clear sight.
            if (!Physics.Raycast(from, delta / distance, out hit, distance, sightMask, QueryTriggerInteraction.Ignore))
                return true;

            // 命中的就是目标自身（可能由若干碰撞体组成）也算可见
            // Comparing roots lets a hit on any collider of the target count as clear sight.
            return hit.collider.transform.root == _sensor.Target.root;
        }

        private void UpdateBurst(float deltaTime)
        {
            // Losing the target restarts the cycle with a full firing phase.
            if (!_sensor.HasTarget)
            {
                _burstTimer = burstDuration;
                _burstCooling = false;
                return;
            }

            _burstTimer -= deltaTime;
            if (_burstTimer > 0f)
                return;

            // Each expiry flips the phase and any overshoot is dropped. With 1.6 and 0.9, one
            // cycle lasts 2.5 s.
            _burstCooling = !_burstCooling;
            _burstTimer = _burstCooling ? burstPause : burstDuration;
        }
    }
}
