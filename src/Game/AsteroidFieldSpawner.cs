/*
 * Keeps a fixed pool of asteroids around a target found by the Player tag, and after Start moves
 * them instead of creating or destroying them. Awake builds one shared sphere mesh and material
 * under a runtime child root, and Start creates every rock once. Each Update, RecycleFarRocks
 * checks a few rocks through a wrapping cursor and hands those far behind the target to PlaceRock,
 * which moves them ahead and zeroes their scale. UpdateFades then grows the scale back, using
 * _fadingCount to skip the work when nothing is fading.
 */
using System.Collections.Generic;
using Spacefight.Core;
using UnityEngine;

namespace Spacefight.Game
{
    /// <summary>
    /// 给飞船周围撒一圈会被撞、会被打的小行星。
    ///
    /// 【生成池 + 复用】
    ///   1. 启动即创建固定总数（fieldSize）的小行星，运行中不再新建 / 销毁它们；
    ///   2. 「回收」= 把其中一颗挪到玩家前方的新位置，并从 0 渐显出现；
    ///   3. 渐显只动缩放，不新建、不销毁任何对象；
    ///   4. 每帧只回收 recycleBudgetPerFrame 颗，用一个轮询游标扫池；
    ///   5. 判据是「在玩家后方 AND 远于 recycleDistance」—— 前方远处正在飞近的石头不回收；
    ///   6. 重生方向限制在玩家前方锥内（半角 respawnConeAngle，俯仰 respawnPitchLimit），
    ///      且距离下限高于回收阈值，避免新落点立刻又满足回收条件、石头反复跳。
    ///
    /// 【物理刚体】只有 physicsBodyCount 颗挂 Rigidbody，其余为无刚体的静态碰撞体。
    /// </summary>
    [DisallowMultipleComponent]
    public class AsteroidFieldSpawner : MonoBehaviour
    {
        [Header("数量")]
        [Tooltip("★ 小行星总数的**硬上限**。这是恒定值：组件在 Start 时一次性创建这么多，之后只会「换位置复用」，**永远不会变多**。Inspector 下方的「运行时数量」可以现场核对。")]
        [SerializeField] private int fieldSize = 90;
        [Tooltip("其中挂真刚体（会被撞飞）的数量。**受「单场景刚体 ≤50」约束限制**，其余用无刚体的静态碰撞体（仍可被撞、被打，只是不会动）")]
        [SerializeField] private int physicsBodyCount = 16;

        [Header("目标")]
        [Tooltip("跟随的玩家。留空会自动找 Player Tag")]
        [SerializeField] private Transform followTarget;

        [Header("分布 · 开场铺满")]
        [Tooltip("开场时铺满的距离下限（米）。太近会直接怼脸，也会挡住准星")]
        [SerializeField] private float minDistance = 50f;
        [Tooltip("开场时铺满的距离上限（米）")]
        [SerializeField] private float maxDistance = 420f;
        [Tooltip("出生点与玩家的最小高度差（米）。避免全部挤在水平面上，显得像一张纸")]
        [SerializeField] private float verticalSpread = 150f;
        [Tooltip("正前方这个角度内不生成（度）。开场铺满与回收重生都用它 —— 防止一开场迎面撞上一颗，也防止石头在准星正中央冒出来")]
        [SerializeField] private float avoidFrontAngle = 22f;

        [Header("回收与重生")]
        [Tooltip("★ 回收判据是「**在玩家后方** AND 超过此距离」（米）。不能只看距离 —— 前方远处的小行星距离同样很大，但它是**正在飞近**的正常石头，把它当成垃圾回收掉，石头就会不停凭空出现在眼前")]
        [SerializeField] private float recycleDistance = 620f;
        [Tooltip("重生距离下限（米）。运行时会自动抬到 recycleDistance 之上 —— 否则新落点立刻又满足回收条件，石头会在原地反复跳")]
        [SerializeField] private float respawnMinDistance = 720f;
        [Tooltip("重生距离上限（米）。这是「能不能看出它是刚冒出来的」的主要决定量 —— 够远时石头在屏幕上只有几个像素，配合出生长度渐显基本无感")]
        [SerializeField] private float respawnMaxDistance = 980f;
        [Tooltip("★ 重生方向必须限制在玩家**前方**这个角度内（度）。理由：落在后方的小行星玩家永远不会靠近，下一帧就会被判定为「太远」而再次回收，于是每帧都在挪位置 —— 观感就是石头疯狂闪烁")]
        [SerializeField] private float respawnConeAngle = 62f;
        [Tooltip("重生方向的俯仰上限（度）。太大就跑出竖直视野，等于白生成")]
        [SerializeField] private float respawnPitchLimit = 26f;
        [Tooltip("重生后的出生长度渐显时长（秒）。**不建议调到 0.2 以下** —— 它是消除「凭空出现」观感的主要手段：远处的小石头本来就只有几个像素，配合渐显几乎看不出是从无到有")]
        [SerializeField] private float spawnFadeDuration = 0.5f;
        [Tooltip("每帧最多处理几颗的回收。分摊开销，避免偶尔卡一帧")]
        [SerializeField] private int recycleBudgetPerFrame = 4;

        [Header("外观")]
        [Tooltip("小行星半径下限（米）")]
        [SerializeField] private float minRadius = 3.5f;
        [Tooltip("小行星半径上限（米）")]
        [SerializeField] private float maxRadius = 11f;
        [Tooltip("最大自转速度（度/秒）。只对给了刚体的那些生效")]
        [SerializeField] private float maxSpin = 18f;

        [Header("调试")]
        [Tooltip("在 Console 打印生成/回收日志")]
        [SerializeField] private bool logSpawn;
        [Tooltip("运行时只读：当前存活的小行星数量。它**恒等于 fieldSize**，跑起来看它一直不变就说明「位置复用」按预期在跑，没有越飞越多")]
        [SerializeField] private int liveRockCount;

        private const string RockSkinPath = "Generated/Ship/Prop_Asteroid";

        /// <summary>一颗小行星的可复用状态</summary>
        private class Rock
        {
            public Transform Transform;
            /// <summary>
            /// Null for rocks created without physics; PlaceRock writes the Rigidbody only when it
            /// is set.
            /// </summary>
            public Rigidbody Body;
            /// <summary>
            /// Spin in degrees per second about a random axis; it is converted to radians whenever
            /// it is written to a Rigidbody.
            /// </summary>
            public Vector3 Spin;
            /// <summary>
            /// Full-size scale; the fade multiplies it by Fade, so Fade 0.5 gives half the size on
            /// each axis.
            /// </summary>
            public Vector3 BaseScale;
            /// <summary>0~1 渐显进度</summary>
            public float Fade;
        }

        private readonly List<Rock> _rocks = new List<Rock>();
        private Transform _fieldRoot;
        private Mesh _mesh;
        private Material _material;
        private bool _ownsMaterial;
        /// <summary>
        /// Index of the next rock RecycleFarRocks will check; it wraps to 0 past the end of the
        /// list.
        /// </summary>
        private int _recycleCursor;
        /// <summary>
        /// Number of rocks with Fade below 1, raised by PlaceRock on respawn and recounted by
        /// UpdateFades.
        /// </summary>
        private int _fadingCount;

        /// <summary>现存小行星数量 —— 恒等于 fieldSize。</summary>
        public int RockCount => _rocks.Count;

        private void Awake()
        {
            SanitizeSettings();
            ResolveTarget();

            // Rocks are parented to this child, so they belong to the spawner's hierarchy.
            var root = new GameObject("AsteroidField (Runtime)");
            root.transform.SetParent(transform, false);
            _fieldRoot = root.transform;

            BuildSharedAssets();
        }

        private void SanitizeSettings()
        {
            // Values below these small thresholds are replaced with defaults, so the range math in
            // the samplers starts from positive distances and angles.
            if (respawnMinDistance < 1f) respawnMinDistance = 760f;
            if (respawnMaxDistance < 1f) respawnMaxDistance = 980f;
            if (respawnConeAngle < 1f) respawnConeAngle = 62f;
            if (respawnPitchLimit < 1f) respawnPitchLimit = 26f;
            if (spawnFadeDuration < 0.01f) spawnFadeDuration = 0.5f;
            if (recycleDistance < 1f) recycleDistance = 620f;
            if (minDistance < 1f) minDistance = 50f;
            if (maxDistance < 1f) maxDistance = 420f;
            if (recycleBudgetPerFrame < 1) recycleBudgetPerFrame = 4;
        }

        private void Start()
        {
            // 只在这里铺一次（而不是生成多少次就创建多少个）
            if (_rocks.Count == 0)
            {
                // Tried again here because the player may appear after this component's Awake; if
                // it is still missing, PlaceRock returns early and each new rock stays at the
                // root's position.
                ResolveTarget();
                Populate();
            }
        }

        private void Update()
        {
            if (followTarget == null)
            {
                ResolveTarget();
                if (followTarget == null) return;
            }

            // Recycling runs before fading, so a rock respawned this frame already takes its first
            // fade step.
            RecycleFarRocks();
            UpdateFades();
        }

        private void OnDestroy()
        {
            if (_mesh != null)
            {
                Destroy(_mesh);
                _mesh = null;
            }
            // A material loaded from Resources is a shared asset and is not destroyed; only the
            // fallback built in code is.
            if (_ownsMaterial && _material != null) Destroy(_material);
            _material = null;
        }

        private void ResolveTarget()
        {
            if (followTarget != null) return;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player != null) followTarget = player.transform;
        }

        /// <summary>启动时一次性铺满固定总数，场景内刚体数据保持恒定。</summary>
        private void Populate()
        {
            // Example: fieldSize 90 and physicsBodyCount 16 give 90 rocks, indices 0–15 with a
            // Rigidbody and 74 with only a SphereCollider.
            int total = Mathf.Clamp(fieldSize, 0, 200);
            int bodyCount = Mathf.Clamp(physicsBodyCount, 0, total);

            for (int i = 0; i < total; i++)
            {
                var rock = CreateRock(i, i < bodyCount);
                if (rock != null) _rocks.Add(rock);
            }

            liveRockCount = _rocks.Count;

            if (logSpawn)
                Debug.Log($"[AsteroidField] 生成 {_rocks.Count} 颗（其中 {bodyCount} 颗带刚体，{_rocks.Count - bodyCount} 颗为静态碰撞体）。总数恒定，之后只在位置上复用，不再新建", this);
        }

        private Rock CreateRock(int index, bool withPhysics)
        {
            var go = new GameObject($"Asteroid_R{index + 1}");
            go.layer = GameConstants.LayerAsteroid;
            go.transform.SetParent(_fieldRoot, false);
            // 球体本身保持 0.5 半径，stretch 改成 size 后的非均匀大小才是石头的实际尺寸
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = _material;

            var sphere = go.AddComponent<SphereCollider>();
            // r and R order the two radius settings and keep a usable span: min 3.5 and max 11
            // give baseR in 3.5–11, and swapped or equal settings still leave R at least 0.1 above
            // r.
            float r = Mathf.Max(0.5f, Mathf.Min(minRadius, maxRadius));
            float R = Mathf.Max(r + 0.1f, Mathf.Max(minRadius, maxRadius));
            float baseR = Random.Range(r, R);

            var rock = new Rock
            {
                Transform = go.transform,
                Spin = Random.onUnitSphere * Random.Range(-maxSpin, maxSpin)
            };

            // 用各轴不同的 stretch 把球体拉成块状大石头
            float span = baseR * 2f;
            // Each axis is stretched by 0.82–1.18 independently; baseR 5 gives a span of 10 and
            // axes between 8.2 and 11.8 metres.
            float sx = Random.Range(0.82f, 1.18f);
            float sy = Random.Range(0.82f, 1.18f);
            float sz = Random.Range(0.82f, 1.18f);
            rock.BaseScale = new Vector3(span * sx, span * sy, span * sz);
            go.transform.localScale = rock.BaseScale;

            // 碰撞体按石头视觉体积取最外面那个轴
            // A sphere collider's radius is already scaled by the largest axis of localScale, so
            // the mesh's own 0.5 reaches the longest visual half-axis.
            sphere.radius = 0.5f;

            // 位置由 PlaceRock 统一写 Transform，这里不要再设一遍
            if (withPhysics) AddPhysicsBody(go, rock);
            AddDamageComponents(go);

            // Runs after the Rigidbody is added, so PlaceRock also writes the body's position,
            // rotation and velocities.
            PlaceRock(rock, initial: true);
            return rock;
        }

        private void AddDamageComponents(GameObject go)
        {
            go.AddComponent<Health>().SetMaxHealth(250f, true);
            go.AddComponent<DamageReceiver>();
            go.AddComponent<CollisionDamage>().SetDamageMultiplier(0.6f);
        }

        /// <summary>给那一小批石头加物理刚体（受场景刚体总数约束）。</summary>
        private void AddPhysicsBody(GameObject go, Rock rock)
        {
            // Mass 300 with no gravity and light drag, so a hit pushes the rock and it loses speed
            // only slowly.
            var body = go.AddComponent<Rigidbody>();
            body.mass = 300f;
            body.useGravity = false;
            body.drag = 0.05f;
            body.angularDrag = 0.05f;
            body.velocity = Vector3.zero;
            body.angularVelocity = rock.Spin * Mathf.Deg2Rad;

            SpacePhysics.ApplyLowFriction(go);

            rock.Body = body;
        }

        /// <summary>
        /// 把一颗小行星放到玩家周围。两个用途完全不同，不要混淆：
        ///
        /// 【开场铺满 initial=true】把全部小行星撒满玩家周围的球形空间（且不在正前方）。
        /// 【回收重生 initial=false】换一个新位置继续飞，出生长度从 0 渐显。
        /// </summary>
        private void PlaceRock(Rock rock, bool initial)
        {
            if (followTarget == null) return;

            Vector3 center = followTarget.position;
            Vector3 front = followTarget.forward;
            // A zero forward vector would give no direction to sample around, so world forward is
            // used instead.
            if (front.sqrMagnitude < 0.0001f) front = Vector3.forward;

            Vector3 spawnPos = initial
                ? SampleInitialPosition(center, front)
                : SampleRespawnPosition(center, front);

            rock.Transform.position = spawnPos;
            rock.Transform.rotation = Random.rotation;

            // 开场全部 100% 出现；重生从 0 起渐显。
            // ★ 开场不渐显：否则最初 0.5s 内全场小行星都只有原始大小的一部分 —— 用户看到的就像「只有几颗很小的初始化石头，飞一会儿才长出来」
            if (initial)
            {
                rock.Fade = 1f;
                rock.Transform.localScale = rock.BaseScale;
            }
            else
            {
                rock.Fade = 0f;
                rock.Transform.localScale = Vector3.zero;
                _fadingCount++;
            }

            // 位置 / 朝向 / 速度一次写齐
            if (rock.Body != null)
            {
                // Clearing velocity drops any momentum from earlier collisions; writing
                // Body.position and rotation as well keeps the physics body in line with the moved
                // Transform.
                rock.Body.velocity = Vector3.zero;
                rock.Body.angularVelocity = rock.Spin * Mathf.Deg2Rad;
                rock.Body.position = spawnPos;
                rock.Body.rotation = rock.Transform.rotation;
            }
        }

        /// <summary>
        /// 【开场铺满】在玩家周围球形空间随机铺开，尽量不落在正前方锥内。
        /// 运行中的重生用的是下面的 SampleRespawnPosition。
        /// </summary>
        private Vector3 SampleInitialPosition(Vector3 center, Vector3 front)
        {
            // near and far order the two settings: 50 and 420 give distances of 50–420 metres.
            float near = Mathf.Max(1f, Mathf.Min(minDistance, maxDistance));
            float far = Mathf.Max(near + 1f, Mathf.Max(minDistance, maxDistance));

            Vector3 fallback = center + front * far;

            for (int attempt = 0; attempt < 24; attempt++)
            {
                Vector3 dir = Random.onUnitSphere;
                // Rejection sampling: a 22 degree cone covers about 3.6 percent of the sphere, so
                // all 24 draws landing inside it, which puts the rock straight ahead at the far
                // distance, is very unlikely.
                if (Vector3.Angle(front, dir) < avoidFrontAngle) continue;

                Vector3 pos = center + dir * Random.Range(near, far);
                // The vertical jitter is scaled to 35 percent, so verticalSpread 150 moves the
                // point up or down by at most 52.5 metres after the distance is chosen.
                pos.y += Random.Range(-verticalSpread, verticalSpread) * 0.35f;
                return pos;
            }

            return fallback;
        }

        /// <summary>
        /// 【回收重生】★ 新位置必须采样在「不会立刻被再次回收」的范围内：
        /// 方向在玩家前方锥内，距离下限高于 recycleDistance。
        /// </summary>
        private Vector3 SampleRespawnPosition(Vector3 center, Vector3 front)
        {
            // 重生下限必须**大于**回收阈值
            float floor = Mathf.Max(recycleDistance * 1.05f, Mathf.Min(respawnMinDistance, respawnMaxDistance));
            // With the defaults, floor is max(651, 720) = 720 and far is 980; the 1.05 factor
            // keeps the floor 5 percent above recycleDistance even when respawnMinDistance is set
            // lower.
            float far = Mathf.Max(floor + 1f, Mathf.Max(respawnMinDistance, respawnMaxDistance));
            float clearCone = Mathf.Clamp(avoidFrontAngle, 0f, 89f);
            // halfCone is kept at least one degree wider than clearCone so the yaw range is never
            // empty; the defaults give a yaw of 22–62 degrees to either side.
            float halfCone = Mathf.Clamp(respawnConeAngle, clearCone + 1f, 89f);
            float pitchLimit = Mathf.Clamp(respawnPitchLimit, 0f, 45f);

            // 在前方坐标系里生成局部方向。限制 pitch 保证石头在镜头纵向的合理范围内
            Vector3 up = Mathf.Abs(Vector3.Dot(front, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
            Quaternion aimRot = Quaternion.LookRotation(front, up);

            float yaw = Random.Range(clearCone, halfCone) * (Random.value < 0.5f ? -1f : 1f);
            float pitch = Random.Range(-pitchLimit, pitchLimit);
            // With yaw under 90 and pitch at most 45 degrees, the forward component of this
            // direction is cos(yaw)·cos(pitch) > 0, so the point lies ahead of the target at a
            // distance above recycleDistance, and RecycleFarRocks will not pick it again straight
            // away.
            Vector3 localDir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;

            // 投影回世界
            Vector3 worldDir = aimRot * localDir;

            float dist = Random.Range(floor, far);
            return center + worldDir * dist;
        }

        /// <summary>
        /// 回收「身后很远」的小行星。
        ///
        /// ★ 判据必须同时满足两条，缺一不可：
        ///   1. 在玩家**后方**（分量 <= 0）
        ///   2. 距离超过 recycleDistance
        /// 只看距离的话，前方远处正在飞近的石头也会被回收，表现为「石头从无到有」。
        /// </summary>
        private void RecycleFarRocks()
        {
            if (_rocks.Count == 0) return;

            Vector3 center = followTarget.position;
            Vector3 front = followTarget.forward;
            if (front.sqrMagnitude < 0.0001f) front = Vector3.forward;

            float recycleDistanceSqr = recycleDistance * recycleDistance;
            int budget = Mathf.Clamp(recycleBudgetPerFrame, 1, _rocks.Count);

            for (int i = 0; i < budget; i++)
            {
                // Wrapped before use, so the scan continues where the previous frame stopped and
                // restarts at index 0 after the last rock.
                if (_recycleCursor >= _rocks.Count) _recycleCursor = 0;
                var rock = _rocks[_recycleCursor];
                _recycleCursor++;

                if (rock.Transform == null) continue;

                Vector3 offset = rock.Transform.position - center;
                if (offset.sqrMagnitude <= recycleDistanceSqr) continue;
                // A dot of exactly 0, directly to the side, counts as behind and is recycled.
                if (Vector3.Dot(offset, front) > 0f) continue; // 正前方的远处石头不回收

                PlaceRock(rock, initial: false);

                if (logSpawn) Debug.Log($"[AsteroidField] 回收 {rock.Transform.name}", this);
            }
        }

        /// <summary>渐显动画 —— 只动缩放那一个向量，不新建对象。</summary>
        private void UpdateFades()
        {
            if (_fadingCount <= 0) return;

            // At 60 fps with 0.5 s, step is about 0.033, so a rock reaches full size in about 30
            // frames.
            float step = spawnFadeDuration > 0.01f ? Time.deltaTime / spawnFadeDuration : 1f;
            // Reset and recounted in the loop, so the count drops to 0 once every rock has reached
            // Fade 1, and later frames skip the loop.
            _fadingCount = 0;

            for (int i = 0; i < _rocks.Count; i++)
            {
                var rock = _rocks[i];
                if (rock.Fade >= 1f) continue;

                rock.Fade = Mathf.Min(1f, rock.Fade + step);
                if (rock.Transform != null) rock.Transform.localScale = rock.BaseScale * rock.Fade;
                if (rock.Fade < 1f) _fadingCount++;
            }
        }

        private void BuildSharedAssets()
        {
            _mesh = BuildSphereMesh(16, 12);
            _mesh.name = "AsteroidSphere";

            // 优先用 Resources 里的成品材质
            var skin = Resources.Load<Material>(RockSkinPath);
            if (skin != null) { _material = skin; _ownsMaterial = false; return; }

            _material = BuildFallbackRockMaterial();
            _ownsMaterial = true;
        }

        /// <summary>兜底程序化材质 —— Resources 成品缺失时的临时方案</summary>
        private static Material BuildFallbackRockMaterial()
        {
            var shader = Spacefight.Core.RenderShaderUtil.FindLit();
            var mat = new Material(shader != null ? shader : Shader.Find("Unlit/Color"));
            mat.name = "Asteroid_Runtime";
            // HideAndDontSave keeps this runtime material out of the hierarchy and out of saved
            // scenes; OnDestroy destroys it explicitly.
            mat.hideFlags = HideFlags.HideAndDontSave;
            var col = new Color(0.32f, 0.30f, 0.29f); // 比纯深灰略亮一点点，光照下才能看得出轮廓
            // Each colour and surface value is set only if the chosen shader has that property, so
            // the material works whichever of these names the shader uses.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", col);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", col);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.05f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.12f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.12f);
            // 微弱自发光，让暗面保留轮廓
            Spacefight.Core.RenderShaderUtil.ConfigureEmission(mat, new Color(0.045f, 0.042f, 0.04f));
            return mat;
        }

        /// <summary>
        /// 生成标准球体网格（半径 0.5、中心在局部原点）。
        /// </summary>
        private static Mesh BuildSphereMesh(int segments, int rings)
        {
            segments = Mathf.Max(6, segments);
            rings = Mathf.Max(4, rings);

            // One extra column repeats the first so U can run from 0 to 1 across the seam; 16
            // segments and 12 rings give 13 × 17 = 221 vertices.
            int verts = (rings + 1) * (segments + 1);
            var vertices = new Vector3[verts];
            var normals = new Vector3[verts];
            var uvs = new Vector2[verts];

            for (int r = 0; r <= rings; r++)
            {
                float v = (float)r / rings;
                float theta = v * Mathf.PI;
                float st = Mathf.Sin(theta);
                float ct = Mathf.Cos(theta);

                for (int s = 0; s <= segments; s++)
                {
                    float u = (float)s / segments;
                    float phi = u * Mathf.PI * 2f;

                    var n = new Vector3(st * Mathf.Cos(phi), ct, st * Mathf.Sin(phi));
                    int i = r * (segments + 1) + s;
                    vertices[i] = n * 0.5f;  // 半径 0.5
                    normals[i] = n;
                    uvs[i] = new Vector2(u, v);
                }
            }

            // Two triangles per quad: 12 × 16 × 6 = 1152 indices for the default mesh.
            var indices = new int[rings * segments * 6];
            int t = 0;
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < segments; s++)
                {
                    // Each quad joins vertex a with b directly below it in the next ring; at the
                    // poles one triangle of each pair has zero area because that ring collapses to
                    // a point. Both triangles wind clockwise seen from outside, so they face out.
                    int a = r * (segments + 1) + s;
                    int b = a + segments + 1;
                    indices[t++] = a;
                    indices[t++] = a + 1;
                    indices[t++] = b;
                    indices[t++] = a + 1;
                    indices[t++] = b + 1;
                    indices[t++] = b;
                }
            }

            var mesh = new Mesh { vertices = vertices, normals = normals, uv = uvs, triangles = indices };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
