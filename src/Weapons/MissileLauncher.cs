/*
 * Spawns homing missiles for the ship it sits on and tracks a lock target for them. Update
 * refreshes the lock through UpdateLock and AcquireLock, which pick a living damageable inside a
 * forward cone, first by priority and then by an angle-and-distance cost. Update then refills the
 * magazine once a reload has run out. TryFire, called from outside, checks cooldown, ammo and
 * reload, spends a round, alternates muzzle points and hands the current lock to SpawnMissile.
 * SpawnMissile instantiates a prefab or builds a missile in code, then initialises its
 * HomingMissile. Ammo, cooldown and reload timing share the fields _ammo, _nextFireTime and
 * _reloadEndTime.
 */
using UnityEngine;
using Spacefight.Core;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 自导弹发射器。
    ///
    /// ## 锁定逻辑
    /// - 每 <see cref="lockRescanInterval"/> 秒扫描一次目标层（默认 Enemy）
    /// - 只在机头 <see cref="lockAngleDeg"/> 的圆锥内、<see cref="lockRange"/> 半径内、
    ///   **有 <see cref="IDamageable"/> 组件且没死** 的物体里筛
    /// - 在这些候选里选：
    ///   1. <b>按优先级走</b>：<see cref="TargetPriority"/> 分高的目标直接胜出
    ///   2. <b>同优先级按偏离轴线角 + 距离惩罚成本最低</b>（离机头最近的先打）
    /// - 已锁定时采用<b>粘滞</b>策略：目标没死且仍在锁定半径内就不切换；目标死亡/超出半径
    ///   就立刻重新扫锁定
    /// - <b>更重要的目标一出现就重锁</b>：已锁定时也会按
    ///   <see cref="lockRescanInterval"/> 复查，射界内出现更高优先级的目标立刻改锁
    ///
    /// ## 发射
    /// - <see cref="TryFire"/>：产生一枚 <see cref="HomingMissile"/>，弹药 -1，
    ///   出膛点在 <see cref="muzzleOffsets"/> 之间轮换
    /// - 弹仓打空后进入 <see cref="reloadTime"/> 的装填期，装完自动补满
    /// </summary>
    [DisallowMultipleComponent]
    public class MissileLauncher : MonoBehaviour
    {
        [Header("导弹数值")]
        [SerializeField] private MissileSpec missileSpec = MissileSpec.Default;
        /// <summary>
        /// The layer is applied only to the spawned missile's root object.
        /// </summary>
        [Tooltip("导弹所属层。玩家用 PlayerShot(11)，敌人用 EnemyShot(12)")]
        [SerializeField] private int missileLayer = GameConstants.LayerPlayerShot;

        [Header("可选 Prefab")]
        [Tooltip("留空则运行时用内置胶囊网格拼一枚导弹（无需美术资源）")]
        [SerializeField] private GameObject missilePrefab;

        [Header("发射")]
        [Tooltip("两发导弹之间的最短间隔（秒）")]
        [SerializeField] private float fireInterval = 0.9f;
        [Tooltip("弹仓容量。打空后进入装填")]
        [SerializeField] private int magazineSize = 6;
        [Tooltip("打空后重新装满所需时间（秒）")]
        [SerializeField] private float reloadTime = 7.0f;
        /// <summary>
        /// Offsets are in this transform's local space and are converted with TransformPoint on
        /// each shot.
        /// </summary>
        [Tooltip("导弹出膛的局部偏移（通常挂机腹或翼下）")]
        [SerializeField] private Vector3[] muzzleOffsets =
        {
            new Vector3(-1.6f, -0.35f, 0.6f),
            new Vector3(1.6f, -0.35f, 0.6f)
        };

        [Header("锁定")]
        [Tooltip("锁定搜索半径（米）")]
        [SerializeField] private float lockRange = 1200.0f;
        [Tooltip("锁定锥角（度）。机头正前方这个角度内的目标才会被锁定")]
        [Range(5.0f, 180.0f)]
        [SerializeField] private float lockAngleDeg = 40.0f;
        [Tooltip("可被锁定的层。默认 Enemy(9)。玩家自己要打的目标都在这层")]
        [SerializeField] private LayerMask targetMask = 1 << GameConstants.LayerEnemy;
        [Tooltip("复查间隔（秒）。已锁定时每隔这么久重新评估一次，以便更高优先级的敌人出现时能及时抢占；设大些可减少锁定抖动与扫描开销")]
        [Range(0.05f, 2.0f)]
        [SerializeField] private float lockRescanInterval = 0.25f;

        [Header("调试")]
        [Tooltip("发射时在 Console 打印锁定情况")]
        [SerializeField] private bool logFiring;

        private int _ammo;
        private float _nextFireTime;
        /// <summary>
        /// Zero means no reload is pending. Update relies on this to refill only once after a
        /// reload has finished.
        /// </summary>
        private float _reloadEndTime;
        /// <summary>
        /// Length of the current reload, kept so that ReloadProgress can compute a fraction.
        /// </summary>
        private float _reloadDuration;
        /// <summary>
        /// The index is advanced before use. With two offsets, the first shot leaves from index 1
        /// and later shots alternate 0, 1, 0.
        /// </summary>
        private int _muzzleIndex;

        private Transform _lockTarget;
        /// <summary>
        /// Cached together with the lock so that UpdateLock can see the target die without a new
        /// lookup.
        /// </summary>
        private IDamageable _lockDamageable;
        private float _nextRescanTime;

        public int Ammo => _ammo;
        public int MagazineSize => magazineSize;
        public bool IsReloading => Time.time < _reloadEndTime;
        public float ReloadRemaining => Mathf.Max(0.0f, _reloadEndTime - Time.time);
        public float ReloadProgress
        {
            get
            {
                if (!IsReloading || _reloadDuration <= 0.0f)
                {
                    return 1.0f;
                }
                // Fraction of the reload that is done. A 7 s reload with 3.5 s left gives 0.5;
                // outside a reload this reports 1.
                return Mathf.Clamp01(1.0f - (_reloadEndTime - Time.time) / _reloadDuration);
            }
        }

        public Transform LockTarget => _lockTarget;
        public int LockPriority => _lockTarget != null ? TargetPriority.Get(_lockTarget.gameObject) : 0;
        public bool HasLock => _lockTarget != null;
        public float LockDistance => _lockTarget != null
            ? Vector3.Distance(transform.position, _lockTarget.position)
            : 0f;

        public MissileSpec Spec => missileSpec;
        /// <summary>
        /// Matches the conditions TryFire checks, except that TryFire also requires the component
        /// to be active and enabled.
        /// </summary>
        public bool IsReady => Time.time >= _nextFireTime && !IsReloading && _ammo > 0;

        private void Awake()
        {
            // The magazine starts full, and a negative size is treated as 0.
            _ammo = Mathf.Max(0, magazineSize);
        }

        private void Update()
        {
            UpdateLock();

            // 装填期结束后补满弹仓
            if (_ammo <= 0 && !IsReloading && _reloadEndTime > 0.0f)
            {
                // Reached after the end time that TryFire set on the last round has passed.
                // Clearing _reloadEndTime makes this refill run once per reload.
                _ammo = Mathf.Max(0, magazineSize);
                _reloadEndTime = 0.0f;
            }
        }

        /// <summary>
        /// 尝试发射一枚导弹。由上层（玩家输入 / 敌人 AI）调用。
        /// </summary>
        public bool TryFire()
        {
            if (!isActiveAndEnabled)
            {
                return false;
            }
            if (IsReloading || _ammo <= 0 || Time.time < _nextFireTime)
            {
                return false;
            }

            // Cooldown and ammo are spent before the missile is spawned. The interval has a floor
            // of 0.05 s.
            _nextFireTime = Time.time + Mathf.Max(0.05f, fireInterval);
            _ammo--;

            Vector3 muzzle = NextMuzzlePosition();
            // The missile takes the launcher's rotation, not the muzzle's. A null lock produces a
            // missile that flies straight.
            SpawnMissile(muzzle, transform.rotation, _lockTarget);
            Spacefight.Audio.GameAudio.MissileLaunch(muzzle);

            // The reload starts the moment the last round leaves, with a floor of 0.1 s.
            if (_ammo <= 0)
            {
                _reloadDuration = Mathf.Max(0.1f, reloadTime);
                _reloadEndTime = Time.time + _reloadDuration;
            }

            if (logFiring)
            {
                Debug.Log($"[Missile] {name} 发射 | 锁定={(_lockTarget != null ? _lockTarget.name : "无（直飞）")} | 剩余={_ammo}/{magazineSize}", this);
            }
            return true;
        }

        /// <summary>立即装满。</summary>
        public void ReloadNow()
        {
            _ammo = Mathf.Max(0, magazineSize);
            // Clearing the end time ends any reload at once and keeps Update from refilling a
            // second time.
            _reloadEndTime = 0.0f;
        }

        // ====================================================================
        // 锁定
        // ====================================================================

        private void UpdateLock()
        {
            bool holdValid = false;
            if (_lockTarget != null)
            {
                // Without a cached damageable, the target is treated as alive.
                bool dead = _lockDamageable != null && _lockDamageable.IsDead;
                float d = Vector3.Distance(transform.position, _lockTarget.position);
                // A held lock only needs to be alive and within range. The cone angle is not
                // rechecked, so a target that drifts out of the cone stays locked.
                holdValid = !dead && d <= lockRange;
            }

            // 已锁定且目标仍有效时，只按复查间隔重新评估
            if (holdValid && Time.time < _nextRescanTime)
            {
                return;
            }
            // This line is reached every frame while no valid lock is held, so searching is
            // continuous until something locks. A valid lock is re-evaluated only once per
            // interval, which is at least 0.05 s.
            _nextRescanTime = Time.time + Mathf.Max(0.05f, lockRescanInterval);
            AcquireLock(holdValid);
        }

        private void AcquireLock(bool holdValid)
        {
            // Triggers are ignored. A ship with several colliders is visited once per collider,
            // which only scores the same target again.
            Collider[] hits = Physics.OverlapSphere(transform.position, lockRange, targetMask, QueryTriggerInteraction.Ignore);

            Transform best = null;
            IDamageable bestDamageable = null;
            int bestPriority = int.MinValue;
            float bestCost = float.MaxValue;

            Vector3 forward = transform.forward;

            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col == null)
                {
                    continue;
                }

                IDamageable damageable = col.GetComponentInParent<IDamageable>();
                if (damageable == null || damageable.IsDead)
                {
                    continue;
                }

                Component c = damageable as Component;
                // The lock transform is the object carrying IDamageable, falling back to the
                // collider's root.
                Transform target = c != null ? c.transform : col.transform.root;

                Vector3 dir = target.position - transform.position;
                // A target at the launcher's own position has no direction and is skipped.
                if (dir.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                float angle = Vector3.Angle(forward, dir);
                if (angle > lockAngleDeg)
                {
                    continue;
                }

                int priority = TargetPriority.Get(target.gameObject);
                // One degree off-axis weighs as much as 60 m of distance. A target 10 degrees off
                // at 400 m scores 50, while one 2 degrees off at 900 m scores 51, so the first one
                // wins.
                float cost = angle * 3.0f + dir.magnitude * 0.05f;
                // Priority always beats cost; cost only breaks ties within the same priority.
                if (priority > bestPriority || (priority == bestPriority && cost < bestCost))
                {
                    bestPriority = priority;
                    bestCost = cost;
                    best = target;
                    bestDamageable = damageable;
                }
            }

            // 粘滞：更高优先级目标出现时才允许改锁
            if (holdValid && _lockTarget != null)
            {
                // A valid held lock is replaced only by a strictly higher-priority target. An
                // equal-priority target with a lower cost does not take the lock over.
                int currentPriority = TargetPriority.Get(_lockTarget.gameObject);
                if (best == null || bestPriority <= currentPriority)
                {
                    return;
                }
            }

            // When the held lock was invalid and no candidate qualifies, best is null and the lock
            // is cleared without a sound.
            bool newlyLocked = best != _lockTarget;
            _lockTarget = best;
            _lockDamageable = bestDamageable;
            if (newlyLocked && best != null)
            {
                Spacefight.Audio.GameAudio.LockAcquired();
            }
        }

        // ====================================================================
        // 生成
        // ====================================================================

        private Vector3 NextMuzzlePosition()
        {
            // Without any offsets, missiles leave from 1.5 m ahead of the launcher.
            if (muzzleOffsets == null || muzzleOffsets.Length == 0)
            {
                return transform.position + transform.forward * 1.5f;
            }

            // The modulo keeps the index in range even if the array length changes at runtime.
            _muzzleIndex = (_muzzleIndex + 1) % muzzleOffsets.Length;
            return transform.TransformPoint(muzzleOffsets[_muzzleIndex]);
        }

        private void SpawnMissile(Vector3 position, Quaternion rotation, Transform target)
        {
            GameObject go = missilePrefab != null
                ? Instantiate(missilePrefab, position, rotation)
                : BuildRuntimeMissile(position, rotation);

            go.layer = missileLayer;

            HomingMissile missile = go.GetComponent<HomingMissile>();
            if (missile == null)
            {
                missile = go.AddComponent<HomingMissile>();
            }
            // The owner root is this transform's root, so the missile ignores every collider in
            // the launching ship's hierarchy.
            missile.Initialize(missileSpec, target, transform.root);
        }

        /// <summary>
        /// 在代码里拼一枚导弹的视觉：胶囊（机身），拖尾由 <see cref="HomingMissile"/> 初始化时补上。
        /// 不依赖任何外部美术；要换模型时，给 <see cref="missilePrefab"/> 指派自己的
        /// Prefab 即可。
        /// </summary>
        private GameObject BuildRuntimeMissile(Vector3 position, Quaternion rotation)
        {
            GameObject root = new GameObject("Missile");
            root.transform.position = position;
            root.transform.rotation = rotation;

            // 机身：细长胶囊
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Body";
            // The capsule's collider is disabled before Destroy, because Destroy is deferred to
            // the end of the frame and the collider would stay live until then.
            Collider collider = body.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
                Destroy(collider);
            }
            body.transform.SetParent(root.transform, false);
            // Rotating 90 degrees about X lays the capsule's long Y axis along the missile's
            // forward Z axis.
            body.transform.localRotation = Quaternion.Euler(90.0f, 0.0f, 0.0f);
            // With Unity's default capsule, which is 2 units tall and 1 unit wide, this gives a
            // body about 1.5 m long and 0.36 m wide.
            body.transform.localScale = new Vector3(0.36f, 0.75f, 0.36f);

            // 检测用触发体挂到根上
            SphereCollider trigger = root.AddComponent<SphereCollider>();
            // The missile's own sweeps skip triggers, so this sphere never stops another missile's
            // SphereCast.
            trigger.isTrigger = true;
            trigger.radius = 0.45f;

            root.AddComponent<Rigidbody>();
            // The HomingMissile added here stays inert until SpawnMissile calls Initialize.
            root.AddComponent<HomingMissile>();

            return root;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.6f, 0.2f, 0.35f);
            Vector3 forward = transform.forward * lockRange;
            // From the far end of the range line, the gizmo draws lines of length range *
            // tan(angle) up, down, right and left to sketch the edge of the lock cone.
            Vector3 up = transform.up * lockRange * Mathf.Tan(lockAngleDeg * Mathf.Deg2Rad);
            Vector3 right = transform.right * lockRange * Mathf.Tan(lockAngleDeg * Mathf.Deg2Rad);
            Gizmos.DrawLine(transform.position, transform.position + forward);
            Gizmos.DrawLine(transform.position + forward, transform.position + forward + up);
            Gizmos.DrawLine(transform.position + forward, transform.position + forward - up);
            Gizmos.DrawLine(transform.position + forward, transform.position + forward + right);
            Gizmos.DrawLine(transform.position + forward, transform.position + forward - right);

            if (muzzleOffsets != null)
            {
                for (int i = 0; i < muzzleOffsets.Length; i++)
                {
                    Gizmos.DrawWireSphere(transform.TransformPoint(muzzleOffsets[i]), 0.3f);
                }
            }
        }
    }
}
