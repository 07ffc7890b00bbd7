/*
 * Runs timed enemy waves as one coroutine started in Start. After a start delay, each wave spawns
 * its ships one at a time, waits until the live count reaches zero, pauses, and then starts the
 * next wave; AllCleared is raised after the last one. Each ship is placed on a spherical shell
 * around the followed ship (or the main camera, or this object), outside a cone in front of it. It
 * is turned to face the shell centre, given health scaled by wave number and, optionally, a
 * formation role. AliveCount ties spawning to clearing: it rises on every spawn and falls through
 * each ship's DeathHandler.Died event. StopSpawning and OnDisable halt the coroutine and leave
 * ships already in play untouched.
 */
using System;
using System.Collections;
using Spacefight.Effects;
using UnityEngine;

namespace Spacefight.AI
{
    /// <summary>
    /// 在玩家周围一个球壳上生成敌机，分波进行。
    ///
    /// 「出生时不在玩家眼前」—— 通过**生成位置**的约束实现，而不是给相机做点什么：
    ///   生成方向与目标前向的夹角 >= avoidFrontAngle（默认 45°）。
    ///   敌机出生时朝向玩家，但玩家要转头才能看到它。
    /// </summary>
    public class EnemySpawner : MonoBehaviour
    {
        /// <summary>
        /// Both the shell centre and the forward cone come from this transform. When it is null,
        /// GetTargetPosition and GetFrontReference fall back to the main camera and then to the
        /// spawner's own transform.
        /// </summary>
        [Header("生成位置")]
        [Tooltip("跟随的目标（玩家飞船）。留空则退化为使用主相机")]
        [SerializeField] private Transform followTarget;

        /// <summary>
        /// With zero or fewer waves the wave loop never runs, so after startDelay the spawner
        /// reports all waves cleared at once.
        /// </summary>
        [Header("波次")]
        [Tooltip("总波数。全部清空即判定胜利")]
        [SerializeField] private int totalWaves = 3;

        /// <summary>
        /// With zero ships per wave, AliveCount is already zero, so the wave counts as cleared as
        /// soon as its stagger loop ends.
        /// </summary>
        [Tooltip("每波的敌机数量")]
        [SerializeField] private int enemiesPerWave = 3;

        /// <summary>
        /// This wait and the other two use WaitForSeconds, so they follow scaled game time; a time
        /// scale of zero holds the waves in place.
        /// </summary>
        [Tooltip("开始第一波前的等待（秒），给玩家一点熟悉操作的时间")]
        [SerializeField] private float startDelay = 3f;

        [Tooltip("同一波内两架敌机之间的生成间隔（秒）")]
        [SerializeField] private float spawnStagger = 0.7f;

        [Tooltip("一波被清空后，下一波之前的间隔（秒）")]
        [SerializeField] private float waveInterval = 5f;

        [Header("敌机数值")]
        [SerializeField] private float enemyHealth = 70f;
        /// <summary>
        /// The shield value goes unchanged to every wave; only health grows with the wave number.
        /// </summary>
        [SerializeField] private float enemyShield = 30f;

        [Header("编队与难度曲线")]
        [Tooltip("给同一波的敌机分配不同编队角色（长机 / 僚机 / 侧翼），让它们从不同方位切入而不是排成一条直线。关掉就退回「一模一样的三架」")]
        [SerializeField] private bool assignFormationRoles = true;
        /// <summary>
        /// Worked value: with enemyHealth 70 and growth 0.15, wave 3 gets 70 × (1 + 0.15 × 2) = 91
        /// hit points.
        /// </summary>
        [Tooltip("每往后一波，敌机血量乘 (1 + 该值 × (波数-1))。0 = 每波一样硬。\n0.15 的效果：第 3 波血量是第 1 波的 1.3 倍 —— 难度曲线靠「更耐打 + 换角色」，而不是靠调高命中率（那会变成「敌机枪枪命中」，手感很脏）")]
        [Range(0f, 0.5f)]
        [SerializeField] private float healthGrowthPerWave = 0.15f;

        [Tooltip("生成球壳的外半径（米）")]
        [SerializeField] private float spawnRadius = 900f;

        /// <summary>
        /// If this exceeds spawnRadius, PickSpawnPosition clamps the lower bound, so every ship
        /// lands exactly at spawnRadius.
        /// </summary>
        [Tooltip("生成球壳的内半径（米）。不能太近，否则等于贴脸出现")]
        [SerializeField] private float minSpawnDistance = 420f;

        /// <summary>
        /// At 45° about (1 − cos 45°) / 2 ≈ 14.6% of random directions fall inside the rejected
        /// cone. At 180° every sample is rejected, so each ship goes to the point straight behind
        /// the target.
        /// </summary>
        [Tooltip("避开玩家机头前方这个角度内的扇区（度）")]
        [Range(0f, 180f)]
        [SerializeField] private float avoidFrontAngle = 45f;

        [Header("调试")]
        [SerializeField] private bool logSpawn = true;

        /// <summary>当前波次（从 1 开始）。</summary>
        public int WaveIndex { get; private set; }

        /// <summary>总波数。</summary>
        public int TotalWaves => totalWaves;

        /// <summary>场上敌机数（每架敌机死亡时由 DeathHandler 事件递减）。</summary>
        public int AliveCount { get; private set; }

        /// <summary>全部波次都生成过且场上已清空。</summary>
        public bool AllWavesCleared { get; private set; }

        /// <summary>全部波次清空时触发。</summary>
        public event Action AllCleared;

        /// <summary>每生成一架敌机触发一次。</summary>
        public event Action<GameObject> EnemySpawned;

        /// <summary>
        /// Start runs only once per component, so this is the only place the wave routine is
        /// launched; re-enabling the component does not start it again.
        /// </summary>
        private void Start()
        {
            _routine = StartCoroutine(RunWaves());
        }

        /// <summary>
        /// In Unity, disabling a MonoBehaviour does not by itself stop its coroutines, so the
        /// handle is stopped explicitly. Unlike StopSpawning, this leaves _stopped false.
        /// </summary>
        private void OnDisable()
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }
        }

        /// <summary>
        /// 外部终止生成。已生成的敌机继续存在与战斗。
        /// </summary>
        public void StopSpawning()
        {
            // The flag makes every _stopped check in RunWaves exit. A second call finds _routine
            // null and only sets the flag again.
            _stopped = true;
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
            }
        }

        private bool _stopped;
        /// <summary>
        /// Handle returned by StartCoroutine in Start; null means no wave routine is running.
        /// </summary>
        private Coroutine _routine;

        private IEnumerator RunWaves()
        {
            yield return new WaitForSeconds(startDelay);

            // Waves count from 1, so in SpawnOne the term wave − 1 is zero for the first wave and
            // health growth starts from the base value.
            for (int wave = 1; wave <= totalWaves; wave++)
            {
                if (_stopped) yield break;

                // WaveIndex is set before the alarm and the spawns, so EnemySpawned listeners
                // already read the new wave number.
                WaveIndex = wave;
                Audio.GameAudio.WaveAlarm();
                if (logSpawn) Debug.Log($"[Spawner] 第 {wave}/{totalWaves} 波开始，{enemiesPerWave} 架敌机");

                for (int i = 0; i < enemiesPerWave; i++)
                {
                    // Checked before each spawn because StopSpawning can be called during the
                    // stagger wait.
                    if (_stopped) yield break;
                    SpawnOne(wave, i);
                    // The stagger wait also follows the last ship of a wave, so the clear check
                    // starts one stagger after the final spawn.
                    yield return new WaitForSeconds(spawnStagger);
                }

                // 等本波清空
                while (AliveCount > 0 && !_stopped)
                    yield return null;

                // After the per-frame wait loop, this tells a stop apart from a real clear, so
                // neither the next wave nor AllCleared runs after StopSpawning.
                if (_stopped) yield break;

                // There is no interval after the final wave, so AllCleared fires in the frame
                // where the wait loop first sees AliveCount at zero.
                if (wave < totalWaves)
                {
                    if (logSpawn) Debug.Log($"[Spawner] 第 {wave} 波清空，{waveInterval} 秒后下一波");
                    yield return new WaitForSeconds(waveInterval);
                }
            }

            // Set before the event is raised, so handlers that read AllWavesCleared already see
            // true.
            AllWavesCleared = true;
            if (logSpawn) Debug.Log("[Spawner] 全部波次已清空");
            AllCleared?.Invoke();
        }

        private void SpawnOne(int wave, int index)
        {
            Vector3 pos = PickSpawnPosition();

            Vector3 toTarget = GetTargetPosition() - pos;
            // The ship faces the shell centre. The length check keeps LookRotation away from a
            // zero vector, which happens only when the spawn point coincides with the centre.
            Quaternion rot = toTarget.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(toTarget.normalized, Vector3.up)
                : Quaternion.identity;

            // 难度随波数上升
            float growth = 1f + healthGrowthPerWave * Mathf.Max(0, wave - 1);
            // Max keeps at least 1 hit point even if enemyHealth is zero or negative in the
            // inspector.
            float hp = Mathf.Max(1f, enemyHealth * growth);

            // The name encodes wave and 1-based slot; for example, the third ship of wave 2 is
            // "Enemy_W2_3".
            var enemy = EnemyShipFactory.CreateShip(
                $"Enemy_W{wave}_{index + 1}", pos, rot, hp, enemyShield);

            // 编队角色（长机 / 僚机 / 侧翼）
            EnemyRole role = EnemyRole.Leader;
            // When roles are off or the ship has no EnemyPilot, ApplyRole is not called and role
            // stays Leader, used only in the log line.
            var pilot = enemy.GetComponent<EnemyPilot>();
            if (pilot != null && assignFormationRoles)
            {
                role = RoleForIndex(index);
                pilot.ApplyRole(role, index);
            }

            // Counted for every spawned ship. The count falls only through a DeathHandler's Died
            // event, so the wave-clear wait relies on each ship carrying one.
            AliveCount++;
            var deathHandler = enemy.GetComponent<DeathHandler>();
            if (deathHandler != null)
                deathHandler.Died += HandleEnemyDied;

            // Raised after the count and the death hook are in place, so a listener already sees
            // the ship counted.
            EnemySpawned?.Invoke(enemy);

            if (logSpawn)
                Debug.Log($"[Spawner] 生成 {enemy.name} @ {pos.magnitude:F0}m  role={role} hp={hp:F0}");
        }

        /// <summary>
        /// 按波内编号分配编队角色。波内 3 架时是「长机 + 两僚机」。
        /// 角色分散让敌机不会全部从同一方位切入。
        /// </summary>
        public static EnemyRole RoleForIndex(int index)
        {
            switch (index)
            {
                case 0:  return EnemyRole.Leader;
                case 1:  return EnemyRole.Wingman;
                case 2:  return EnemyRole.Wingman;
                case 3:  return EnemyRole.Flanker;
                // Past index 3, multiples of 3 become Flankers and the rest Wingmen: indices 4 and
                // 5 are Wingmen and 6 is a Flanker.
                default: return index % 3 == 0 ? EnemyRole.Flanker : EnemyRole.Wingman;
            }
        }

        /// <summary>
        /// 补齐为推荐值：非法的血量 / 护盾回到默认值，开启编队角色，难度曲线设为推荐值。
        /// </summary>
        public void ApplyRecommendedSettings()
        {
            // Only invalid values are reset. A shield of exactly 0 is kept, while formation roles
            // and healthGrowthPerWave are overwritten whatever their current values.
            if (enemyHealth <= 0f) enemyHealth = 70f;
            if (enemyShield < 0f)  enemyShield = 30f;
            assignFormationRoles = true;
            healthGrowthPerWave  = 0.15f;
        }

        /// <summary>
        /// Unsubscribing on the first call means a repeated Died from the same ship no longer
        /// reaches this handler; the Max below keeps AliveCount from dropping under zero.
        /// </summary>
        private void HandleEnemyDied(DeathHandler enemy)
        {
            if (enemy != null)
                enemy.Died -= HandleEnemyDied;

            AliveCount = Mathf.Max(0, AliveCount - 1);
        }

        /// <summary>
        /// 在球壳上均匀采样一个方向，但**拒绝落进目标前方 ±avoidFrontAngle 的扇区**。
        ///
        /// 拒绝采样而不是构造式角度采样：构造式（先挑一个方位角再绕轴转）有方位退化，
        /// 会让敌机集中出现在球壳的某个子午线上。16 次尝试拿不到就回退到「机后」。
        /// </summary>
        private Vector3 PickSpawnPosition()
        {
            // Centre and heading are read once, so every attempt in this call is tested against
            // the same position and front direction.
            Vector3 center = GetTargetPosition();
            Vector3 front  = GetFrontReference();
            Vector3 rear   = -front;

            // With the default 45° cone, all sixteen tries fail together with probability about
            // 0.146^16, roughly 4 × 10^-14.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                if (dir.sqrMagnitude < 0.0001f) continue;

                if (Vector3.Angle(front, dir) < avoidFrontAngle)
                    continue;    // 落进禁生成扇区

                // Distance is drawn uniformly between the two radii (420 to 900 m with the
                // defaults), so spawn points are denser near the inner shell than a uniform-volume
                // draw would give.
                float r = UnityEngine.Random.Range(Mathf.Min(minSpawnDistance, spawnRadius), spawnRadius);
                return center + dir * r;
            }

            // 退路：直接放机后某方向
            return center + rear * spawnRadius;
        }

        /// <summary>
        /// Uses the same fallback order as GetFrontReference, so centre and heading always come
        /// from the same object.
        /// </summary>
        private Vector3 GetTargetPosition()
        {
            if (followTarget != null) return followTarget.position;
            if (Camera.main  != null) return Camera.main.transform.position;
            return transform.position;
        }

        /// <summary>参考前向：跟随目标的朝向，没有目标时退化为主相机朝向。</summary>
        private Vector3 GetFrontReference()
        {
            if (followTarget != null) return followTarget.forward;
            if (Camera.main  != null) return Camera.main.transform.forward;
            return transform.forward;
        }

        // ------------------------------------------------------------------

        private void OnDrawGizmosSelected()
        {
            Vector3 center = GetTargetPosition();
            Vector3 front  = GetFrontReference();

            Gizmos.color = new Color(1f, 0.4f, 0.3f, 0.4f);
            Gizmos.DrawWireSphere(center, spawnRadius);

            Gizmos.color = new Color(1f, 0.8f, 0.3f, 0.4f);
            Gizmos.DrawWireSphere(center, minSpawnDistance);

            // 避让扇区：机头 ±avoidFrontAngle 的圆锥轮廓
            Gizmos.color = new Color(1f, 0.2f, 0.2f, 0.6f);
            Gizmos.DrawLine(center, center + front * spawnRadius);
            // Both edge lines are rotated about world up only, so the gizmo shows the cone in one
            // plane, while the rejection in PickSpawnPosition applies in every direction around
            // the front vector.
            Gizmos.DrawLine(center, center + Quaternion.AngleAxis(avoidFrontAngle, Vector3.up) * front * spawnRadius);
            Gizmos.DrawLine(center, center + Quaternion.AngleAxis(-avoidFrontAngle, Vector3.up) * front * spawnRadius);
        }
    }
}
