/*
 * Flies a Rigidbody ship by steering its velocity and angular velocity toward targets given on
 * each call, and handles contacts so the ship does not stick to obstacles. ApplyThrust turns a
 * throttle axis into a target speed and pushes forward speed toward it, and ApplyBrake pushes
 * against the current velocity. ApplyAttitude and AimAt move angular velocity toward commanded
 * rates under a hard cap. The collision callbacks record when and along which normal the ship last
 * touched something. ApplyThrust reads that state through IsInContact and stops accelerating while
 * an obstacle sits ahead of the nose; contact age is measured in Time.fixedTime, so the grace
 * window counts physics time.
 */
using Spacefight.Core;
using UnityEngine;

namespace Spacefight.Ship
{
    [RequireComponent(typeof(Rigidbody))]
    public class ShipController : MonoBehaviour
    {
        [Header("机动参数")]
        [SerializeField] private ShipMotionSettings motion = ShipMotionSettings.Default;

        [Header("阻尼")]
        [Tooltip("线速度阻尼，模拟稀薄介质；太空场景不宜过大，主要靠速度保持控制器控速")]
        [SerializeField, Range(0f, 3f)] private float linearDamping = 0.35f;
        [Tooltip("角速度阻尼")]
        [SerializeField, Range(0f, 5f)] private float angularDamping = 2.5f;
        [Header("姿态收敛")]
        [Tooltip("姿态指令归零时，用几倍的转向加速度把残留角速度拉回 0。越大越快停转，用来快速吃掉碰撞带来的额外自旋")]
        [SerializeField, Range(1f, 10f)] private float stabilizeMultiplier = 4f;
        [Tooltip("角速度硬上限倍率（相对于机动参数里的最大角速度）。任何来源（碰撞 / 参数写错）导致的超速自旋都会被强行削回这个范围内")]
        [SerializeField, Range(1f, 2f)] private float angularSpeedHardCap = 1.15f;

        [Header("瞄准（供 AI / 自动瞄准使用）")]
        [Tooltip("角度差达到该值（度）时输出满舵")]
        [SerializeField, Range(5f, 90f)] private float aimFullAngle = 45f;

        [Header("碰撞脱困（详见类头注释）")]
        [Tooltip("接触后继续保持\"不施加推进力\"的宽限时长（秒）。留一点余量是为了避免脱离瞬间推力恢复、下一帧又撞上去来回抖动")]
        [SerializeField, Range(0f, 1f)] private float contactGrace = 0.25f;
        [Tooltip("判定\"障碍在机头前方\"的余弦阈值：机头方向与接触法线夹角余弦超过它才算前方受阻。1 = 必须正对，越小越宽松。只有前方受阻才抑制推进；侧向擦碰只剥离穿透速度")]
        [SerializeField, Range(0f, 1f)] private float blockedAheadCos = 0.34f;
        [Tooltip("接触期间沿分离法线施加的辅助加速度（米/秒²）。0 = 完全靠碰撞冲量自己分开；给一点能明显减少\"粘住\"感")]
        [SerializeField, Range(0f, 30f)] private float separationAssist = 8f;
        [Tooltip("最大去穿透速度（米/秒）。引擎默认只有 10，一旦真的嵌进障碍物，只能靠它慢慢往外挪，表现就是\"卡在里面\"")]
        [SerializeField, Range(10f, 100f)] private float maxDepenetrationVelocity = 40f;

        private Rigidbody _body;
        /// <summary>
        /// Starting at negative infinity keeps IsInContact false until the first collision is
        /// recorded.
        /// </summary>
        private float _lastContactTime = float.NegativeInfinity;
        /// <summary>
        /// Averaged contact normal, pointing away from the obstacle. It keeps its last value after
        /// contact ends and stays zero until a set of normals that does not cancel out arrives.
        /// </summary>
        private Vector3 _contactNormal;

        public float CurrentSpeed => _body != null ? _body.velocity.magnitude : 0f;
        public float ForwardSpeed => _body != null ? Vector3.Dot(_body.velocity, transform.forward) : 0f;
        public float MaxSpeed => motion.maxSpeed;
        public float TargetSpeed { get; private set; }
        public ShipMotionSettings Motion => motion;
        /// <summary>
        /// True while the last recorded contact is no older than contactGrace. With the default
        /// 0.25 s and a 0.02 s physics step, that lasts about a dozen steps after the ship
        /// separates.
        /// </summary>
        public bool IsInContact => Time.fixedTime - _lastContactTime <= contactGrace;
        public Vector3 ContactNormal => _contactNormal;
        public float LastContactTime => _lastContactTime;

        /// <summary>相对世界 up 的横滚角（度，绝对值超过九十度说明"倒了"）。给副本排查用。</summary>
        public float BankAngleDeg
        {
            get
            {
                Vector3 fwd = transform.forward;
                Vector3 worldUpComponent = Vector3.ProjectOnPlane(Vector3.up, fwd);
                // The world-up projection shrinks as the nose nears vertical. Below a squared
                // length of 0.02, with the nose within about 8° of straight up or down, bank is
                // undefined and reported as 0.
                if (worldUpComponent.sqrMagnitude < 0.02f)
                {
                    return 0f;
                }

                worldUpComponent.Normalize();
                // Measured about the nose axis, so the sign gives the roll direction.
                return Vector3.SignedAngle(transform.up, worldUpComponent, fwd);
            }
        }

        /// <summary>
        /// 整体替换机动配置。供 T 键切换高速机型 + 转向加速度一起用，
        /// 之前切机型不会同步上限 + 加速度，导致速度变了但转向反而更钝。
        /// </summary>
        public void SetMotion(ShipMotionSettings settings)
        {
            // Replaces the whole settings value through Sanitized, so speed limits and turn
            // acceleration change together.
            motion = settings.Sanitized();
        }

        public float TurnAcceleration => motion.turnAcceleration;

        /// <summary>
        /// Changes only turnAcceleration, clamped to 50–3000 deg/s²; the other motion values stay
        /// as they are.
        /// </summary>
        public void SetTurnAcceleration(float degPerSecSquared)
        {
            // 至少保留 50，避免拉到 0 之后飞船永久"卡住"无法修正姿态
            motion.turnAcceleration = Mathf.Clamp(degPerSecSquared, 50f, 3000f);
        }

        /// <summary>
        /// 角速度合法上限（弧度/秒）：机动参数里最大的那一轴 × 硬上限倍率。
        /// 单独成一个量，是为了让「钳制」有一个统一出口，而不是只有姿态指令那一条路会钳。
        /// </summary>
        public float MaxAngularSpeedRad
            => Mathf.Max(motion.pitchSpeed, Mathf.Max(motion.yawSpeed, motion.rollSpeed))
               * Mathf.Deg2Rad * angularSpeedHardCap;

        /// <summary>当前角速度（度/秒），副本排查用。</summary>
        public Vector3 AngularVelocityDeg
            => _body != null ? _body.angularVelocity * Mathf.Rad2Deg : Vector3.zero;

        private void Awake()
        {
            _body = GetComponent<Rigidbody>();
            // Settings are sanitized before ConfigureBody, so later methods work from sanitized
            // values even when the scene stored others.
            motion = motion.Sanitized();
            ConfigureBody();
            SpacePhysics.ApplyLowFriction(gameObject);
        }

        private void ConfigureBody()
        {
            // Gravity is off and damping comes from the inspector. Interpolation makes the
            // rendered pose move smoothly between physics steps, and continuous dynamic detection
            // makes a fast ship less likely to pass through thin colliders in one step.
            _body.useGravity = false;
            _body.drag = linearDamping;
            _body.angularDrag = angularDamping;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
            _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // 允许的"去穿透"速度远大于默认 10。默认上限一旦太小，被障碍嵌进去以后
            // 只能以 10 m/s 慢慢移出来，表现就是飞船卡在小行星内部。
            _body.maxDepenetrationVelocity = maxDepenetrationVelocity;
            // 刻意清除冻结标记：此前若这里赋 FreezeRotation，碰撞响应结束后会把角速度清零，
            // 效果是撞到障碍物等于被瞬间咬死，机头根本转不回来。
            _body.constraints = RigidbodyConstraints.None;
        }

        /// <summary>
        /// 施加推进力并把速度管住。thrust 只用前进/横移两轴，纵轴的「上下」意图改走姿态仰俯。
        /// </summary>
        public void ApplyThrust(Vector3 thrust, float deltaTime)
        {
            // 横移轴直接施加侧向力，侧滑速度由 lateralDamping 自动衰减
            float fb = Mathf.Clamp(thrust.z, -1f, 1f);

            // A dead zone of ±0.001 treats tiny throttle as neutral. Example with cruiseSpeed 20,
            // maxSpeed 40 and minSpeed 5: fb 0.5 gives 30, fb −1 gives 5 and fb 0 gives 20.
            if (fb > 0.001f)
            {
                TargetSpeed = Mathf.Lerp(motion.cruiseSpeed, motion.maxSpeed, fb);
            }
            else if (fb < -0.001f)
            {
                TargetSpeed = Mathf.Lerp(motion.cruiseSpeed, motion.minSpeed, -fb);
            }
            else
            {
                TargetSpeed = motion.cruiseSpeed;
            }

            Vector3 fwd = transform.forward;

            // 机头前方受阻时不再加速，且提速目标强制归零。
            // 这条分支是「换向被顶住也疯狂加速」的根因：旧实现只用当前速度顶着上限，
            // 目标速度始终是满速，一旦受阻方向改变，上限瞬间失效，飞船就会猛冲。
            if (IsBlockedAhead(fwd))
            {
                TargetSpeed = 0f;
                // ClampSpeed still runs on this early return, so the top speed holds, but no
                // forward, strafe or lateral-damping force is added while the nose is blocked.
                ClampSpeed();
                return;
            }

            float along = Vector3.Dot(_body.velocity, fwd);
            // Proportional control of forward speed only. With TargetSpeed 30, forward speed 25
            // and speedGain 2, the request is 10 m/s², which is then limited to ±thrust.
            float accel = Mathf.Clamp((TargetSpeed - along) * motion.speedGain, -motion.thrust, motion.thrust);

            Vector3 force = fwd * accel;
            // Strafe is a sideways acceleration of thrust.x times strafeThrust; nothing here aims
            // for a particular sideways speed.
            if (Mathf.Abs(thrust.x) > 0.001f)
            {
                force += transform.right * (thrust.x * motion.strafeThrust);
            }
            _body.AddForce(force, ForceMode.Acceleration);

            if (motion.lateralDamping > 0f)
            {
                // along was read before the forces above, and AddForce takes effect only in the
                // solver step, so this is the current sideways velocity. It is damped in
                // proportion to its size.
                Vector3 lateral = _body.velocity - fwd * along;
                _body.AddForce(-lateral * motion.lateralDamping, ForceMode.Acceleration);
            }

            ClampSpeed();
        }

        /// <summary>
        /// Keeps the direction and rescales the magnitude: 50 m/s with maxSpeed 40 becomes 40 m/s,
        /// a factor of 0.8. Speeds below maxSpeed are left alone, including speeds above
        /// TargetSpeed.
        /// </summary>
        private void ClampSpeed()
        {
            Vector3 v = _body.velocity;
            float mag = v.magnitude;
            if (mag > motion.maxSpeed)
            {
                _body.velocity = v * (motion.maxSpeed / mag);
            }
        }

        /// <summary>
        /// 机头方向上是否有障碍物。只有这种情况才抑制推进。
        /// 两个前置条件缺一不可：必须在接触宽限窗口内（否则永久关推进），且障碍确实在前方
        /// （否则侧擦会把速度方向的提速也一起关掉，推力失效）。
        /// </summary>
        private bool IsBlockedAhead(Vector3 fwd)
        {
            // With the default threshold of 0.34, an obstacle counts as ahead when it lies within
            // about 70° of the nose. A head-on contact gives 1 and a pure side scrape gives 0.
            if (!IsInContact)
            {
                return false;
            }

            // 接触法线指离障碍物，取反就是障碍物相对飞船所在的方向
            return Vector3.Dot(fwd, -_contactNormal) >= blockedAheadCos;
        }

        /// <summary>
        /// 沿当前速度的反方向制动，并把目标速度归零。
        /// </summary>
        public void ApplyBrake(float strength)
        {
            Vector3 v = _body.velocity;
            // A ship slower than 0.01 m/s gets no force, which also avoids normalizing a zero
            // vector. TargetSpeed is zeroed either way.
            if (v.sqrMagnitude < 0.0001f)
            {
                TargetSpeed = 0f;
                return;
            }

            TargetSpeed = 0f;
            // The brake is a fixed deceleration of strength times reverseThrust, opposite the
            // velocity and independent of speed; strength is not clamped here.
            _body.AddForce(-v.normalized * (strength * motion.reverseThrust), ForceMode.Acceleration);
        }

        /// <summary>
        /// 姿态值连续映射为目标角速度，不做符号阈值判断。
        /// </summary>
        public void ApplyAttitude(Vector3 attitude, float deltaTime)
        {
            // Each axis is clamped to −1..1 and scales its own rate: x is pitch, y is yaw and z is
            // roll, in degrees per second in ship space.
            Vector3 clamped = new Vector3(
                Mathf.Clamp(attitude.x, -1f, 1f),
                Mathf.Clamp(attitude.y, -1f, 1f),
                Mathf.Clamp(attitude.z, -1f, 1f));

            Vector3 targetAngularVelocity = new Vector3(
                clamped.x * motion.pitchSpeed,
                clamped.y * motion.yawSpeed,
                clamped.z * motion.rollSpeed);

            // Rigidbody.angularVelocity is a world-space vector in radians per second, so the
            // local rates are converted to that form.
            Vector3 target = transform.TransformDirection(targetAngularVelocity) * Mathf.Deg2Rad;

            // 指令中立时要用更大的加速度把自旋拉回去，否则机头会一直惯性打转。
            float accel = motion.turnAcceleration
                * (clamped.sqrMagnitude < 0.0001f ? stabilizeMultiplier : 1f)
                * Mathf.Deg2Rad;

            // Angular velocity moves toward the target by at most accel·deltaTime per call.
            // Example: turnAcceleration 180 deg/s², neutral input with multiplier 4 and deltaTime
            // 0.02 give a step of 14.4 deg/s, about 0.25 rad/s.
            Vector3 desired = Vector3.MoveTowards(_body.angularVelocity, target, accel * deltaTime);

            // 硬钳制：任何路径进来的角速度都不允许超过硬上限。
            float maxAngular = MaxAngularSpeedRad;
            // The cap limits the vector's length and keeps its direction. With pitch 90, yaw 60,
            // roll 120 deg/s and a cap of 1.15, total spin is limited to 138 deg/s.
            float sqrMag = desired.sqrMagnitude;
            if (sqrMag > maxAngular * maxAngular)
            {
                desired *= maxAngular / Mathf.Sqrt(sqrMag);
            }

            // Writing angularVelocity directly replaces whatever spin the solver left, including
            // spin from collisions, on every call.
            _body.angularVelocity = desired;
        }

        /// <summary>
        /// 计算让机头朝向目标点所需的姿态指令（归一化到 -1..1）。
        /// 纯计算，不施加力。AimAt 与各种"锁定引导"都复用这条路径，避免每处各算一份符号。
        ///
        /// 推导约定：角速度 = 机体坐标下量 × speed，量为正则绕该轴正向转。
        /// 机头绕机体 X 轴正向转时 forward 朝 -Y（向下），所以量为负才是抬头。绕 Y 轴正向转时
        /// forward 朝 +X（向右）。横滚分量恒为 0。
        /// 勿按"正值=抬头"想当然取反，历史上这里反过一次导致"背离目标"。
        /// </summary>
        public Vector3 ComputeAimAttitude(Vector3 worldPoint, float weight = 1f)
        {
            // A point at the ship's own position gives a zero command instead of an undefined
            // direction.
            Vector3 worldDir = worldPoint - transform.position;
            if (worldDir.sqrMagnitude < 0.0001f)
            {
                return Vector3.zero;
            }

            Vector3 localDir = transform.InverseTransformDirection(worldDir.normalized);

            float horizontal = Mathf.Sqrt(localDir.x * localDir.x + localDir.z * localDir.z);
            // yaw is the angle left or right of the nose, and pitch the angle above or below the
            // ship's horizontal plane, with the sign flipped so a point above gives a negative,
            // nose-up value. Example: local direction (0, 0.5, 0.866) gives a pitch of −30°.
            float yaw = Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(-localDir.y, horizontal) * Mathf.Rad2Deg;

            // Angles are divided by aimFullAngle (at least 1°) and clamped, so −30° with 45
            // becomes −0.67, while a point 90° off or behind still yields a full ±1. weight is
            // clamped to 0..1 and scales both axes.
            float fullAngle = Mathf.Max(1f, aimFullAngle);
            Vector3 normalized = new Vector3(
                Mathf.Clamp(pitch / fullAngle, -1f, 1f),
                Mathf.Clamp(yaw / fullAngle, -1f, 1f),
                0f);
            return normalized * Mathf.Clamp01(weight);
        }

        /// <summary>
        /// 让机头朝向世界坐标中的某个点。供 AI / 自动瞄准使用。
        /// </summary>
        public void AimAt(Vector3 worldPoint, float deltaTime, float weight = 1f)
        {
            // One call applies one attitude step; the nose reaches the point only over repeated
            // calls as the command shrinks with the angle.
            ApplyAttitude(ComputeAimAttitude(worldPoint, weight), deltaTime);
        }

        // ------- 碰撞反馈：避免飞船"粘"在小行星/飞机等障碍物上 -------
        // 原理：撞击瞬间刚体 velocity 已经被引擎直接在单步求解器里改成反弹后的值，
        // 这里要做的不是再算一次冲量，而是**不要再把被障碍物钉住的速度顶上去**。
        // 具体动作有三步：
        //   1) 把穿透方向的速度分量剥掉（否则下一帧 ApplyThrust 还会把它顶回去）；
        //   2) 维持一小段宽限期，期间前方受阻时不施加推进力（否则引擎不断反向推里，感觉就是无动于衷）；
        //   3) 额外给一个很短的分离加速度（可选，关掉也能脱困，只是会一直蹭着走）。
        private void OnCollisionEnter(Collision collision)
        {
            HandleContact(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            // 持续贴着障碍物滑行时，OnCollisionEnter 不会再触发，必须在 Stay 里续命。
            HandleContact(collision);
        }

        private void HandleContact(Collision collision)
        {
            // A collision with no contact points changes nothing, not even the contact time.
            int count = collision.contactCount;
            if (count <= 0)
            {
                return;
            }

            // Stamped with fixedTime so that IsInContact measures the grace window in physics
            // time.
            _lastContactTime = Time.fixedTime;

            Vector3 accumulatedNormal = Vector3.zero;
            Vector3 velocity = _body.velocity;

            for (int i = 0; i < count; i++)
            {
                Vector3 normal = collision.GetContact(i).normal;
                accumulatedNormal += normal;

                // 只剥掉沿法线方向的分量（负值表示仍在压入/嵌入障碍物）
                float intoNormal = Vector3.Dot(velocity, normal);
                // Each contact strips only the inward part of the velocity left by the contacts
                // before it; outward motion and sliding along the surface remain. Example:
                // velocity (3, 0, −10) against normal (0, 0, 1) becomes (3, 0, 0).
                if (intoNormal < 0f)
                {
                    velocity -= normal * intoNormal;
                }
            }

            // Opposing normals can sum to nearly zero, and then the previous _contactNormal is
            // kept.
            if (accumulatedNormal.sqrMagnitude > 0.0001f)
            {
                _contactNormal = accumulatedNormal.normalized;
            }

            // 轻微分离辅助：避免因为穿透已经发生且没收到冲量而整体"蹭着走"
            if (separationAssist > 0f && _contactNormal.sqrMagnitude > 0.5f)
            {
                // The push follows the stored normal, which is zero until a first valid normal is
                // stored, hence the length check. It is added again on every Enter and Stay
                // callback while the ship is touching.
                _body.AddForce(_contactNormal * separationAssist, ForceMode.Acceleration);
            }

            // The stripped velocity is written back once, after every contact has been tested
            // against the same running value.
            _body.velocity = velocity;
        }

        private void OnValidate()
        {
            // Keeps inspector edits to the motion settings in their sanitized form.
            motion = motion.Sanitized();
            if (_body != null && !Application.isPlaying)
            {
                _body.drag = linearDamping;
                _body.angularDrag = angularDamping;
            }
        }
    }
}
