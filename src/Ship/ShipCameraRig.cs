/*
 * Positions a camera on a target ship in either a chase view or a cockpit view, and keeps the
 * cockpit object and the ship's renderers in step with that choice. Awake finds the target's
 * ShipController, replaces a zero eye offset and locates the cockpit object; Start then applies
 * the starting view. Every view change goes through ApplyView, whether it comes from the toggle
 * key, SetView, SetTarget or ConfigureCockpit. ApplyView turns the cockpit object on or off, shows
 * or hides the hull, clears the smoothing velocity and snaps the camera into place. LateUpdate
 * then follows the ship each frame: rigidly in the cockpit, and with damped position and
 * exponential rotation smoothing in the chase view.
 */
using Spacefight.Controls;
using UnityEngine;

namespace Spacefight.Ship
{
    public class ShipCameraRig : MonoBehaviour
    {
        /// <summary>
        /// IsCockpit and ApplyView test only for Cockpit, so any other value is handled as the
        /// chase view.
        /// </summary>
        public enum CameraView
        {
            Chase,
            Cockpit
        }

        // 历史教训：之前座舱眼点写成 (0, 0.45, 1.05)，但机头部件最高到 y=0.482，
        // 眼睛站到了机头盖板内侧，第一人称会被近处几何糊住大半屏，看起来像"飞船坏了"。
        // 机头圆头上表面 y ≈ 0.34+0.27*0.583 ≈ 0.48，所以眼点必须明显低于它（见 ShipBuilder 的 cockpitCenter）。
        public static readonly Vector3 DefaultChaseOffset = new Vector3(0f, 1.8f, -5.0f);
        /// <summary>
        /// Serves as the inspector default and as the value SanitizeCockpitOffset writes back when
        /// the eye offset is near zero.
        /// </summary>
        public static readonly Vector3 DefaultCockpitEyeOffset = new Vector3(0f, 0.30f, 0.85f);

        [Header("目标")]
        [SerializeField] private Transform target;
        [Tooltip("座舱物体（上面挂着座舱几何与座舱 HUD 两个组件）。留空会自动在相机子物体里找")]
        [SerializeField] private GameObject cockpitRoot;

        [Header("视角")]
        [Tooltip("启动时使用的视角")]
        [SerializeField] private CameraView viewMode = CameraView.Cockpit;
        [Tooltip("切换视角的按键。设为 None 可关掉切换")]
        [SerializeField] private KeyCode viewToggleKey = KeyCode.V;

        [Header("偏移 · 第三人称")]
        [Tooltip("相对飞船的局部偏移：z 为后方距离，y 为上方高度")]
        [SerializeField] private Vector3 localOffset = DefaultChaseOffset;

        [Header("偏移 · 座舱")]
        [Tooltip("眼点相对飞船的局部位置。默认贴着机身顶部前段，正好落在座舱骨架里")]
        [SerializeField] private Vector3 cockpitLocalOffset = DefaultCockpitEyeOffset;
        [Tooltip("座椅朝向的额外旋转（度），一般留 0。用来做「略微低头看仪表」这类微调")]
        [SerializeField] private Vector3 cockpitLocalEuler = Vector3.zero;
        [Tooltip("座舱模式下隐藏自机机体。**建议保持开启** —— 机头部件会挡住整个视野（见类注释）")]
        [SerializeField] private bool hideShipBody = true;

        [Header("平滑")]
        [Tooltip("位置跟随的平滑时间（秒），0 = 硬跟随。仅第三人称生效")]
        [SerializeField, Range(0f, 1f)] private float positionSmoothTime = 0.12f;
        [Tooltip("旋转跟随的插值速度，越大越紧跟。仅第三人称生效")]
        [SerializeField, Range(1f, 30f)] private float rotationLerpSpeed = 9f;

        [Header("视野反馈")]
        [Tooltip("根据速度动态拉远相机，速度感更强。仅第三人称生效")]
        [SerializeField] private bool dynamicDistance = true;
        [Tooltip("满速时额外拉远的距离")]
        [SerializeField] private float maxExtraDistance = 2.5f;

        /// <summary>
        /// Looked up from the target in Awake and SetTarget; while it is null, the chase view uses
        /// the fixed offset and adds no lead.
        /// </summary>
        private ShipController _ship;
        /// <summary>
        /// SmoothDamp's running velocity; ApplyView zeroes it so a view switch does not carry over
        /// motion from the previous pose.
        /// </summary>
        private Vector3 _velocity;
        /// <summary>
        /// Filled on first use by SetShipVisible, including renderers on inactive children.
        /// SetTarget clears it so the next call collects the new target's renderers.
        /// </summary>
        private Renderer[] _shipRenderers;
        /// <summary>
        /// Limits the missing-cockpit warning to one log per component instance.
        /// </summary>
        private bool _warnedMissingCockpit;

        public CameraView View => viewMode;
        public bool IsCockpit => viewMode == CameraView.Cockpit;
        public KeyCode ViewToggleKey => viewToggleKey;

        /// <summary>
        /// Runs before Start, so the ApplyView call in Start already sees the resolved
        /// ShipController, a non-zero eye offset and any cockpit object found under the camera.
        /// </summary>
        private void Awake()
        {
            if (target != null)
            {
                _ship = target.GetComponent<ShipController>();
            }

            SanitizeCockpitOffset();
            ResolveCockpitRoot();
        }

        private void Start()
        {
            ApplyView();
        }

        private void Update()
        {
            // Update only handles the view toggle; all camera motion happens in LateUpdate.
            if (viewToggleKey == KeyCode.None)
            {
                return;
            }

            if (InputReader.GetKeyDown(viewToggleKey))
            {
                // Each key press flips between the two modes through SetView, so the cockpit
                // object and the hull visibility change along with the pose.
                SetView(IsCockpit ? CameraView.Chase : CameraView.Cockpit);
            }
        }

        private void OnDisable()
        {
            // 相机一旦被关掉，别把自机永久藏起来
            if (target != null)
            {
                SetShipVisible(true);
            }
        }

        /// <summary>
        /// 切换视角。座舱物体的开关与机体隐藏都在这里统一处理。
        /// </summary>
        public void SetView(CameraView mode)
        {
            viewMode = mode;
            ApplyView();
        }

        /// <summary>
        /// 立即对位到理想姿态，跳过平滑。切视角、换目标时用。
        /// </summary>
        public void SnapToTarget()
        {
            if (target == null)
            {
                return;
            }

            // The cockpit pose has no smoothing. The eye sits at a fixed local point, and the
            // rotation is the ship's rotation times the extra seat tilt, the same as LateUpdate
            // applies every frame.
            if (IsCockpit)
            {
                transform.position = target.TransformPoint(cockpitLocalOffset);
                transform.rotation = target.rotation * Quaternion.Euler(cockpitLocalEuler);
                return;
            }

            // The chase offset is rotated by the level-horizon camera rotation rather than the
            // ship's full rotation, so ship roll does not swing the camera around the hull.
            Quaternion rot = CameraRotation();
            transform.position = target.position + rot * OffsetForSpeed();
            transform.rotation = rot;
        }

        /// <summary>
        /// 运行时换跟随目标（如玩家列表里选了另一个飞船）。会重新解析该目标上的 ShipController，并立即对位。
        /// </summary>
        public void SetTarget(Transform newTarget)
        {
            // The previous target gets its hull back before it is let go.
            SetShipVisible(true);
            target = newTarget;
            _ship = target != null ? target.GetComponent<ShipController>() : null;
            // The old hull's visibility is restored before the cache is cleared. The next
            // SetShipVisible then collects the new target's renderers, and ApplyView hides or
            // shows them to match the current view.
            _shipRenderers = null;
            ApplyView();
        }

        /// <summary>
        /// 装配一套现成的座舱（舱罩 + HUD）。
        /// 用户环境里跑的是**编译好的二进制**，菜单里那条「安装座舱几何与座舱 HUD」走了代码补丁链、又在 Editor 内编译，
        /// 症状是：菜单项消失 / 执行后 HUD 与座舱几何同时缺失（详见 Tools/FighterScene.cs 顶部）。
        /// 绕开整条补丁链，运行时直接装配。
        /// </summary>
        public void ConfigureCockpit(GameObject root, Vector3 eyeOffset)
        {
            // Switches to cockpit view through ApplyView, so the cockpit object, the hull and the
            // pose change together even when this is called after Start.
            cockpitRoot = root;
            cockpitLocalOffset = eyeOffset;
            viewMode = CameraView.Cockpit;
            // Forcing hideShipBody on makes ApplyView hide the hull while this cockpit is in use.
            hideShipBody = true;
            ApplyView();
        }

        /// <summary>运行时可调：指向朝向平滑倍率（1–40）。</summary>
        public float RotationLerpSpeed
        {
            get => rotationLerpSpeed;
            // Values outside 1–40 are clamped. At 1 and 60 fps, the rotation closes about 1.6% of
            // the remaining gap per frame.
            set => rotationLerpSpeed = Mathf.Clamp(value, 1f, 40f);
        }

        /// <summary>运行时可调：位置平滑秒数（0–0.6）。</summary>
        public float PositionSmoothTime
        {
            get => positionSmoothTime;
            // Clamped to 0–0.6 seconds; 0 selects the hard-follow branch in LateUpdate.
            set => positionSmoothTime = Mathf.Clamp(value, 0f, 0.6f);
        }

        /// <summary>
        /// Runs after every Update, so the camera follows the pose the ship holds in the current
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            if (target == null)
            {
                return;
            }

            if (IsCockpit)
            {
                transform.position = target.TransformPoint(cockpitLocalOffset);
                transform.rotation = target.rotation * Quaternion.Euler(cockpitLocalEuler);
                return;
            }

            Quaternion desiredRotation = CameraRotation();
            Vector3 desiredPosition = target.position + desiredRotation * OffsetForSpeed();

            if (positionSmoothTime <= 0f)
            {
                transform.position = desiredPosition;
            }
            else
            {
                // The lead adds one frame of travel along the nose. At 50 m/s and a 0.02 s frame,
                // the damped target point moves 1 m ahead of the ideal pose.
                Vector3 anticipation = _ship != null
                    ? _ship.CurrentSpeed * Time.deltaTime * target.forward
                    : Vector3.zero;
                transform.position = Vector3.SmoothDamp(
                    transform.position,
                    desiredPosition + anticipation,
                    ref _velocity,
                    positionSmoothTime);
            }

            // Frame-rate independent smoothing factor. With rotationLerpSpeed 9 and a 1/60 s
            // frame, t = 1 − e^(−0.15) ≈ 0.14, and two 1/120 s frames close the same share of the
            // gap as one 1/60 s frame.
            float t = 1f - Mathf.Exp(-rotationLerpSpeed * Time.deltaTime);
            transform.rotation = Quaternion.Slerp(transform.rotation, desiredRotation, t);
        }

        /// <summary>
        /// 用飞船前方向构造相机朝向，保持相机上方尽量贴近世界 up，
        /// 让看向前方的视野始终是水平的。俯仰仍会跟随飞船。
        /// </summary>
        private Quaternion CameraRotation()
        {
            Vector3 forward = target.forward;
            // Removing the part of world up that lies along the nose leaves an up vector
            // perpendicular to forward. LookRotation then keeps the horizon level while pitch and
            // yaw still follow the ship.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, forward);
            if (up.sqrMagnitude < 0.0001f)
            {
                // 飞船正对/背对竖直向上时退化，改用水平参考向量保证有解
                up = Vector3.ProjectOnPlane(Vector3.forward, forward);
            }
            return Quaternion.LookRotation(forward, up.normalized);
        }

        /// <summary>
        /// 第三人称的偏移量，开启动态距离时随速度向后拉远。
        /// </summary>
        private Vector3 OffsetForSpeed()
        {
            // Falls back to the fixed offset when dynamic distance is off, no ShipController was
            // found or MaxSpeed is not positive; that last check also keeps the division below
            // away from zero.
            if (!dynamicDistance || _ship == null || _ship.MaxSpeed <= 0f)
            {
                return localOffset;
            }

            // Example: localOffset z = −5, maxExtraDistance 2.5 and speed at half of MaxSpeed give
            // z = −5 − 1.25 = −6.25. Speeds above MaxSpeed are clamped to a ratio of 1.
            float speedRatio = Mathf.Clamp01(_ship.CurrentSpeed / _ship.MaxSpeed);
            return localOffset + new Vector3(0f, 0f, -maxExtraDistance * speedRatio);
        }

        /// <summary>
        /// An object already assigned in the inspector or by ConfigureCockpit is kept. Otherwise
        /// the search takes a CockpitInterior anywhere under the camera, inactive ones included,
        /// and then a direct child named Cockpit.
        /// </summary>
        private void ResolveCockpitRoot()
        {
            if (cockpitRoot != null)
            {
                return;
            }

            // 优先认挂了 CockpitInterior 的物体；没有就按约定名回退（Tools/FighterScene 挂的是 "Cockpit"）。
            CockpitInterior cockpit = GetComponentInChildren<CockpitInterior>(true);
            if (cockpit != null)
            {
                cockpitRoot = cockpit.gameObject;
                return;
            }

            Transform named = transform.Find("Cockpit");
            if (named != null)
            {
                cockpitRoot = named.gameObject;
            }
        }

        private void ApplyView()
        {
            bool cockpit = IsCockpit;

            // The cockpit object is active only in the cockpit view, so its geometry and HUD are
            // switched off in the chase view.
            if (cockpitRoot != null)
            {
                cockpitRoot.SetActive(cockpit);
            }
            else if (cockpit && !_warnedMissingCockpit)
            {
                // 最典型的情况：Tools/FighterScene 运行时菜单没刷新，座舱物体压根不在场上。
                // 这会让「座舱视角」实际落在飞船原点（相机挂在 Ship 下），并连带隐藏自机 ——
                // 玩家看到的就是"黑屏空舱"。必须提示，否则运行时根本查不出原因。
                _warnedMissingCockpit = true;
                Debug.LogWarning("[ShipCameraRig] 当前是座舱视角，但 cockpitRoot 为空（没找到座舱物体）。\n" +
                    "此时画面是穿帮状态：相机落在飞船原点，且自机机体未被隐藏。\n" +
                    "请先停止播放，执行菜单「Spacefight / 测试场景 / 8 - 添加座舱 HUD 与仪表盘」，或重新执行菜单 2 重建场景。",
                    this);
            }

            // 座舱物体自带舱罩几何与 HUD，视角切回来时一起收走
            SetShipVisible(!cockpit || !hideShipBody);

            // Zeroing the damping velocity and snapping at once makes a switch land on the new
            // pose in one frame instead of sliding there from the old view.
            _velocity = Vector3.zero;
            SnapToTarget();
        }

        /// <summary>
        /// 座舱眼点不能是零向量（相机会落在飞船原点）。之前把眼点设成机头最前沿的 (0,0.45,1.05)，
        /// 自机模型的机头部件最高到 y=0.482、z=1.02，眼睛正好戳进机头盖板内部 —— 第一人称会被近处几何糊住大半屏，
        /// 看起来就像「飞船坏了 / 座舱是空的」。
        /// </summary>
        private void SanitizeCockpitOffset()
        {
            // Only a vector shorter than 0.01 is replaced; every other offset is kept as set.
            if (cockpitLocalOffset.sqrMagnitude < 0.0001f)
            {
                cockpitLocalOffset = DefaultCockpitEyeOffset;
            }
        }

        private void SetShipVisible(bool visible)
        {
            // With no target there is nothing to toggle, and the renderer cache is left as it is.
            if (target == null)
            {
                return;
            }

            // 只控制机体渲染。刻意不动 ShipController 组件：用户会边玩边反复切视角，
            // 把碰撞/飞控关掉会留下悬空的刚体。
            if (_shipRenderers == null)
            {
                _shipRenderers = target.GetComponentsInChildren<Renderer>(true);
            }

            for (int i = 0; i < _shipRenderers.Length; i++)
            {
                Renderer r = _shipRenderers[i];
                // Null entries are skipped, so renderers destroyed after the cache was built are
                // ignored. Only renderers whose state differs are written.
                if (r != null && r.enabled != visible)
                {
                    r.enabled = visible;
                }
            }
        }

        /// <summary>
        /// Editor-time clamp: a chase offset with z above −0.5, such as 0 or +2, is pulled back to
        /// −0.5.
        /// </summary>
        private void OnValidate()
        {
            // 始终让相机位于飞船后方
            localOffset.z = Mathf.Min(localOffset.z, -0.5f);
        }
    }
}
