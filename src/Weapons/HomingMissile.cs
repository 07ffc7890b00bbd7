/*
 * Flies a missile under Rigidbody control once Initialize hands it a spec, a target and an owner
 * root. Each physics step it ages, turns toward the target at a capped rate, ramps its speed
 * toward cruise speed and rewrites its velocity along its nose. After the arm delay it first
 * sweeps a sphere ahead for contact, then compares the target's distance with the proximity fuse;
 * reaching the lifetime also sets it off. Every one of these routes ends in Detonate, which runs
 * once, spawns effects, deals direct damage and falloff splash damage with one hit per root
 * hierarchy, and destroys the object. Colliders under the owner's root are ignored throughout.
 */
using System.Collections.Generic;
using UnityEngine;
using Spacefight.Core;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 自导弹。由 <see cref="MissileLauncher"/> 在运行时生成，也可以直接把本脚本挂到一个导弹 Prefab 上，由发射器初始化。
    ///
    /// ## 飞行
    /// - 启动速度低、带推进加速，逐渐加速到巡航速度
    /// - 目标存在时以 <see cref="MissileSpec.turnRateDeg"/> 限速转向；目标丢失直线飞行
    ///
    /// ## 引爆
    /// - 球形扫掠命中 → 直接伤害 + 溅射伤害
    /// - 进入目标近炸引信 <see cref="MissileSpec.proximityFuse"/> → 自爆
    /// - 超时 → 原地引爆
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class HomingMissile : MonoBehaviour
    {
        private Rigidbody _body;
        private MissileSpec _spec;
        private Transform _target;
        private Transform _ownerRoot;
        private TrailRenderer _trail;

        private float _speed;
        private float _age;
        /// <summary>
        /// Set only by Initialize. FixedUpdate does nothing until it is true, so a missile placed
        /// in a scene without being initialised stays inert.
        /// </summary>
        private bool _configured;
        /// <summary>
        /// Guards Detonate so that effects and damage happen once, even if several checks reach it
        /// in the same step.
        /// </summary>
        private bool _detonated;

        public Transform Target => _target;
        public bool HasDetonated => _detonated;

        /// <summary>
        /// Must be called right after spawning. ownerRoot is later compared against each hit's
        /// transform.root, so no collider anywhere in the launching ship's hierarchy is ever hit.
        /// </summary>
        public void Initialize(MissileSpec spec, Transform target, Transform ownerRoot)
        {
            _spec = spec;
            _target = target;
            _ownerRoot = ownerRoot;

            _body = GetComponent<Rigidbody>();
            if (_body == null)
            {
                _body = gameObject.AddComponent<Rigidbody>();
            }
            _body.useGravity = false;
            // 不用物理阻力：速度由下面每个物理帧手动设置
            _body.drag = 0.0f;
            _body.angularDrag = 0.0f;
            // 质量给 0 或负数在部分 Unity 版本会触发警告：固定成 1 最稳
            _body.mass = 1f;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
            _body.collisionDetectionMode = CollisionDetectionMode.Discrete;
            // 运行中不冻结任何自由度
            _body.constraints = RigidbodyConstraints.None;

            // Launch speed is 35% of cruise speed, with a floor of 1. With a spec speed of 100,
            // the missile leaves at 35 and accelerates from there.
            _speed = Mathf.Max(1f, spec.speed * 0.35f);
            _age = 0f;
            _detonated = false;
            _configured = true;

            // EnsureTrail reads _spec, so it has to run after the spec is stored.
            EnsureTrail();

            // 起飞瞬间就给速度，避免第一帧导弹停在发射口
            _body.rotation = transform.rotation;
            _body.velocity = transform.forward * _speed;
        }

        private void EnsureTrail()
        {
            if (_trail == null)
            {
                _trail = GetComponent<TrailRenderer>();
            }
            // An existing TrailRenderer, for example one on a prefab, is kept with its own
            // settings. Only a freshly added trail is configured from the spec.
            if (_trail != null)
            {
                return;
            }

            _trail = gameObject.AddComponent<TrailRenderer>();
            _trail.time = 1.1f;
            // The trail width comes from the spec with a floor of 0.05 and narrows to zero at the
            // tail.
            _trail.startWidth = Mathf.Max(0.05f, _spec.trailWidth);
            _trail.endWidth = 0f;
            _trail.minVertexDistance = 0.4f;
            _trail.numCapVertices = 2;
            _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _trail.receiveShadows = false;
            _trail.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _trail.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            Material fx = WeaponFx.SharedFxMaterial;
            if (fx != null) _trail.sharedMaterial = fx;

            // The trail uses the explosion colour, fading from alpha 0.85 at the head to fully
            // transparent at the end.
            Color c = _spec.explosionColor;
            _trail.startColor = new Color(c.r, c.g, c.b, 0.85f);
            _trail.endColor = new Color(c.r, c.g, c.b, 0.0f);
        }

        private void FixedUpdate()
        {
            if (!_configured || _detonated)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;
            _age += dt;

            // Lifetime is checked before steering. The step in which it runs out detonates in
            // place with splash damage only, because no collider is passed.
            if (_age >= _spec.lifetime)
            {
                Detonate(transform.position, -transform.forward, null);
                return;
            }

            Steer(dt);

            // Speed rises by acceleration * dt each step and never passes spec.speed. With an
            // acceleration of 50 and dt of 0.02, it gains 1 per step.
            _speed = Mathf.MoveTowards(_speed, _spec.speed, _spec.acceleration * dt);
            Vector3 forward = _body.rotation * Vector3.forward;
            // Velocity is overwritten every step along the body's nose, so collisions and outside
            // forces do not carry over from one step to the next.
            _body.velocity = forward * _speed;

            // Lifetime expiry still applies during the arm delay; only the impact and proximity
            // checks are skipped.
            if (_age < _spec.armDelay)
            {
                // 解锁前只飞不炸，避免贴脸发射时一出发口就爆
                return;
            }

            // A sweep hit ends the step, so proximity is checked only when nothing solid lies
            // ahead.
            if (CheckImpact(forward, dt))
            {
                return;
            }

            CheckProximity();
        }

        private void Steer(float dt)
        {
            // With no target, the missile does not turn and keeps its current heading.
            if (_target == null)
            {
                return;
            }

            Vector3 toTarget = _target.position - transform.position;
            // Within 0.1 m of the target the look direction would be unstable, so steering is
            // skipped.
            if (toTarget.sqrMagnitude < 0.01f)
            {
                return;
            }

            // The missile's current up vector is used as the roll reference for the desired
            // facing.
            Quaternion desired = Quaternion.LookRotation(toTarget.normalized, transform.up);
            // The turn per step is capped at turnRateDeg * dt. At 90 degrees per second and dt of
            // 0.02, the missile rotates at most 1.8 degrees per step.
            Quaternion next = Quaternion.RotateTowards(_body.rotation, desired, _spec.turnRateDeg * dt);

            _body.MoveRotation(next);
        }

        /// <summary>
        /// 沿飞行方向做一次半径 = 引信半径一半 的扫掠探测。
        /// 用 SphereCast 而不是只依赖触发体：单帧位移可能比导弹本身还长，
        /// 针对高速弹不这样做就会穿模。
        /// </summary>
        private bool CheckImpact(Vector3 forward, float dt)
        {
            // The sweep radius is half the fuse radius, with a floor of 0.05. A fuse of 4 gives a
            // 2 m sphere.
            float radius = Mathf.Max(0.05f, _spec.proximityFuse * 0.5f);
            // The sweep covers this step's travel plus one radius. At a speed of 200 and dt of
            // 0.02, that is 4 m plus the radius.
            float distance = _speed * dt + radius;

            if (Physics.SphereCast(transform.position, radius, forward, out RaycastHit hit, distance, _spec.hitMask, QueryTriggerInteraction.Ignore))
            {
                // The sweep reports only its first collider. If that collider belongs to the
                // owner, the step ends without detonating.
                if (IsOwn(hit.collider.transform))
                {
                    return false;
                }

                Detonate(hit.point, hit.normal, hit.collider);
                return true;
            }
            return false;
        }

        /// <summary>目标近在咫尺时提前引爆：制导再紧也不可能把正中间打准。</summary>
        private void CheckProximity()
        {
            if (_target == null)
            {
                return;
            }

            // The distance to the target's centre is compared in squared form. A fuse of 4
            // triggers within 4 m, that is, a squared distance of 16 or less.
            float sqr = (_target.position - transform.position).sqrMagnitude;
            if (sqr <= _spec.proximityFuse * _spec.proximityFuse)
            {
                // A proximity burst passes no collider, so the target takes splash damage only.
                Detonate(transform.position, -transform.forward, null);
            }
        }

        private void Detonate(Vector3 point, Vector3 normal, Collider directHit)
        {
            if (_detonated)
            {
                return;
            }
            _detonated = true;

            if (_body != null)
            {
                // Stops the body so it does not keep moving for the rest of this frame before
                // Destroy takes effect.
                _body.velocity = Vector3.zero;
            }

            // 视觉/音效先于 Destroy 生成
            WeaponFx.SpawnExplosion(point, _spec.splashRadius, _spec.explosionColor, _spec.explosionDuration);
            Spacefight.Audio.GameAudio.ExplosionSmall(point);

            // 直接命中目标（同样按“整机只吃一次”去重）
            if (normal.sqrMagnitude < 0.0001f)
            {
                // Callers pass a hit normal or -forward. A zero-length normal falls back to world
                // up before it is handed to TakeDamage.
                normal = Vector3.up;
            }

            Transform directRoot = null;
            if (directHit != null && !IsOwn(directHit.transform))
            {
                // The direct hit's root is remembered even when it has no damageable, so the
                // splash pass later skips that whole hierarchy.
                directRoot = directHit.transform.root;
                IDamageable damageable = directHit.GetComponentInParent<IDamageable>();
                if (damageable != null && !damageable.IsDead)
                {
                    damageable.TakeDamage(_spec.damage, point, normal);
                }
            }

            // 范围伤害（衰减）
            if (_spec.splashRadius > 0.0f && _spec.splashDamage > 0.0f)
            {
                Collider[] blast = Physics.OverlapSphere(point, _spec.splashRadius, _spec.hitMask, QueryTriggerInteraction.Ignore);
                HashSet<Transform> damaged = new HashSet<Transform>();
                if (directRoot != null)
                {
                    damaged.Add(directRoot);
                }

                for (int i = 0; i < blast.Length; i++)
                {
                    Collider c = blast[i];
                    if (c == null || IsOwn(c.transform))
                    {
                        continue;
                    }

                    Transform root = c.transform.root;
                    // Only one splash hit is allowed per root, so a ship with several colliders
                    // inside the blast is damaged once.
                    if (damaged.Contains(root))
                    {
                        continue;
                    }

                    IDamageable damageable = c.GetComponentInParent<IDamageable>();
                    if (damageable == null || damageable.IsDead)
                    {
                        continue;
                    }
                    // The root is recorded only after the damageable check passes, so a
                    // non-damageable collider does not block another collider under the same root.
                    damaged.Add(root);

                    // Falloff is linear from the nearest point on the collider. With a
                    // splashRadius of 10 and a surface 4 m away, the target takes 60% of
                    // splashDamage. A blast point inside the collider gives a distance of 0 and
                    // full damage.
                    float dist = Vector3.Distance(point, c.ClosestPoint(point));
                    float falloff = Mathf.Clamp01(1.0f - dist / _spec.splashRadius);
                    if (falloff <= 0.0f)
                    {
                        continue;
                    }

                    // The direction from the blast to the collider's bounds centre is passed as
                    // the damage direction.
                    Vector3 dir = (c.bounds.center - point).normalized;
                    damageable.TakeDamage(_spec.splashDamage * falloff, point, dir);
                }
            }

            // 让拖尾停止生成
            if (_trail != null)
            {
                _trail.emitting = false;
            }

            Destroy(gameObject);
        }

        private bool IsOwn(Transform other)
        {
            // With no owner root set, nothing counts as own.
            return _ownerRoot != null && other.root == _ownerRoot;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1.0f, 0.55f, 0.2f, 0.7f);
            // Shows the proximity fuse radius, with the same 0.05 floor used by the impact sweep.
            Gizmos.DrawWireSphere(transform.position, Mathf.Max(0.05f, _spec.proximityFuse));
        }
    }
}
