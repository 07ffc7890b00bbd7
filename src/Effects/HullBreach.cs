/*
 * Spawns and animates a temporary damage decal on a ship. Spawn creates a child object at the
 * contact point, turned so its local +Z faces out of the surface. Build then creates crack lines,
 * armor shards, flame meshes and at most one point light. Each Update grows these pieces with an
 * ease-out factor over the first 0.22s and fades them over the end of the duration. It also ticks
 * fire damage into the host's DamageReceiver once per second. The breach closes when its time runs
 * out or the host's Health reports death, and Close or OnDestroy keep the two static counters,
 * live breaches and live lights, balanced.
 */
using Spacefight.Core;
using Spacefight.Weapons;
using UnityEngine;

namespace Spacefight.Effects
{
    /// <summary>
    /// 船体上被撞出的"破口"：裂口纹 + 迸出的装甲碎片 + 缝里烧红的光 + 持续小火苗。
    ///
    /// 它挂在船的子物体上、挂在撞击点、跟着船走：
    /// 船死了子物体一起没，所以不会有口子浮在虚空里。
    ///
    /// 裂口用 LineRenderer、碎片用方块网格、火苗用 Quad 与团状网格，
    /// 材质取自 <see cref="WeaponFx"/> 与 <see cref="FlameAssets"/>。
    /// </summary>
    [DisallowMultipleComponent]
    public class HullBreach : MonoBehaviour
    {
        /// <summary>一个碎片裂缝/装甲片完全弹开要花多久。剩下的都是原地烧。</summary>
        const float OpenTime = 0.22f;

        /// <summary>同时最多几个破口真的在放点光源。点光源开销很大，宁可亮度小一点。</summary>
        const int MaxFireLights = 4;

        /// <summary>
        /// Number of breaches across all ships that currently hold a point light. BuildLight checks
        /// it against MaxFireLights, and Close or OnDestroy give the slot back.
        /// </summary>
        static int _activeLights;

        /// <summary>
        /// Live breaches on all ships. Build raises it, and Close or OnDestroy lowers it exactly
        /// once per breach.
        /// </summary>
        public static int ActiveCount { get; private set; }

        /// <summary>
        /// Colors are always written under both IDs, so they take effect whether the shader reads
        /// _Color or _BaseColor.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Build overwrites _duration, but _fadeTail and _damageInterval keep these values (0.7s
        /// and 1s).
        /// </summary>
        float _duration = 4f;
        float _fadeTail = 0.7f;
        float _damagePerSecond;
        float _damageInterval = 1f;

        /// <summary>
        /// _age drives all animation and advances by scaled delta time, while _nextDamageTime runs
        /// on the Time.time clock.
        /// </summary>
        float _age;
        float _nextDamageTime;
        float _severity;

        /// <summary>
        /// Found by searching upward from this object. Either may stay null, and then fire damage
        /// or the death check is skipped.
        /// </summary>
        Spacefight.Core.DamageReceiver _receiver;
        /// <summary>
        /// Unscaled-time gate, so missing components are searched for at most twice per second.
        /// </summary>
        float _nextLookup;

        // 裂口：几条分叉的暗纹，弹开方式是沿各自方向把"尖头"推出去
        LineRenderer[] _cracks;
        LineRenderer[] _embers;
        /// <summary>
        /// Crack end points in local space at full opening. Index i of _tipA, _tipB, _cracks and
        /// _embers all describe one crack, and the drawn points are these scaled by the ease factor
        /// k.
        /// </summary>
        Vector3[] _tipA;
        Vector3[] _tipB;
        Color _crackColor;
        Color _emberColor;
        Health _health;

        // 装甲碎片：压扁的方块，从裂口中心弹出来
        Transform[] _shards;
        /// <summary>
        /// Fully opened local position of each shard. Shards start at the center and move out along
        /// this vector by k.
        /// </summary>
        Vector3[] _shardTarget;

        // 火苗：中心团状网格 + 借用 FlameAssets 的火舌 Quad
        Transform[] _flames;
        /// <summary>
        /// Parallel arrays indexed by flame. The tongue arrays share the same index and hold nulls
        /// when the glow material or quad mesh is missing.
        /// </summary>
        MeshRenderer[] _flameRenderers;
        /// <summary>
        /// One block is shared by all flame and tongue renderers, and its colors are set right
        /// before each SetPropertyBlock call.
        /// </summary>
        MaterialPropertyBlock _block;
        float[] _flameBase;
        float[] _flameSeed;
        Vector3[] _flameStart;
        Vector3[] _flameDrift;
        Color _flameCore;
        Color _flameTip;
        Transform[] _tongues;
        MeshRenderer[] _tongueRenderers;
        float[] _tongueBase;
        float[] _tongueSeed;

        Light _fireLight;
        /// <summary>
        /// Intensity before flicker and fade: 1.1 at severity 0, up to 2.4 at severity 1.
        /// </summary>
        float _lightBase;

        /// <summary>
        /// Set by Close or OnDestroy, so the static counters are lowered only once and Update stops
        /// working.
        /// </summary>
        bool _closed;

        // ------------------------------------------------------------------ 生成

        /// <summary>
        /// 在 <paramref name="host"/> 的子坐标系里造一个破口。返回 null 表示没造成（没有透明材质时会这样，必须处理）。
        /// </summary>
        /// <param name="worldNormal">
        /// 表面**外法线**（世界坐标）。破口是一张贴面的"贴纸"，得伏在表面上，
        /// 用冲量方向当法线会把贴纸戳进船壳里。
        /// </param>
        public static HullBreach Spawn(Transform host, Vector3 worldPoint, Vector3 worldNormal,
                                       float severity01, float duration, float damagePerSecond)
        {
            // Returns before creating any object, so no counter changes when there is no host or
            // no transparent material.
            if (host == null) return null;
            if (WeaponFx.TransparentMaterial == null) return null;

            var go = new GameObject("Fx_HullBreach");
            var t = go.transform;
            t.SetParent(host, false);
            // Position and normal are converted into host space, so the breach keeps its spot on
            // the hull as the ship moves and turns.
            t.localPosition = host.InverseTransformPoint(worldPoint);

            Vector3 localN = host.InverseTransformDirection(worldNormal);
            // A near-zero normal would make LookRotation degenerate, so forward is used instead.
            if (localN.sqrMagnitude < 1e-4f) localN = Vector3.forward;
            localN.Normalize();
            // Local +Z becomes the outward normal. Every piece below is placed at positive z so it
            // sits outside the hull.
            t.localRotation = Quaternion.LookRotation(localN, PickTangentUp(localN));

            var breach = go.AddComponent<HullBreach>();
            breach.Build(severity01, duration, damagePerSecond);
            return breach;
        }

        static Vector3 PickTangentUp(Vector3 normal)
        {
            // 局部 up 在贴平面上的投影；法线太接近竖直时用另一个轴避免退化
            if (Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.95f) return Vector3.right;
            return Vector3.up;
        }

        /// <summary>
        /// Severity and size are set before the Build* calls that read them. ActiveCount is raised
        /// only after everything is created.
        /// </summary>
        void Build(float severity01, float duration, float damagePerSecond)
        {
            _severity = Mathf.Clamp01(severity01);
            // Duration has a floor of 0.62s. A negative damagePerSecond becomes zero, which turns
            // ApplyFireDamage off.
            _duration = Mathf.Max(0.62f, duration);
            _damagePerSecond = Mathf.Max(0f, damagePerSecond);
            // The first fire tick comes one interval after creation, not at once.
            _nextDamageTime = Time.time + _damageInterval;
            _age = 0f;

            // 撞得越狠破口越大——这里定的是上限，实际从 0 一路张开
            float size = Mathf.Lerp(0.55f, 2.0f, _severity);

            _crackColor = new Color(0.045f, 0.040f, 0.038f, 0.92f);
            _emberColor = Color.Lerp(new Color(1.00f, 0.62f, 0.18f, 0.85f), new Color(1.00f, 0.88f, 0.55f, 0.95f), _severity);

            // 彩色火苗配色：核心偏黄白，根部才是橙红。alpha 是上限，真正的淡入淡出靠 UpdateFlames 里的 fade 乘子
            _flameCore = new Color(1.00f, 0.83f, 0.42f, 0.85f);
            _flameTip = new Color(0.95f, 0.26f, 0.06f, 0f);

            // A forced lookup bypasses the half-second throttle, so receiver and health are known
            // before the first Update.
            ResolveHost(true);

            // Example: severity 0.5 gives size 1.275. All counts, widths and extents below scale
            // from this size or from severity.
            BuildCracks(size);
            BuildShards(size);
            BuildFlames(size);
            BuildLight(size);

            ActiveCount++;
        }

        void ResolveHost(bool force = false)
        {
            // 两个组件都已找到就直接返回；否则节流到最多每 0.5s 查一次父物体（force 时立即查）
            if (_receiver != null && _health != null) return;
            if (!force && Time.unscaledTime < _nextLookup) return;
            // The next allowed time moves forward before the search, so a failed search waits
            // 0.5s.
            _nextLookup = Time.unscaledTime + 0.5f;
            if (_receiver == null) _receiver = GetComponentInParent<DamageReceiver>();
            if (_health == null) _health = GetComponentInParent<Health>();
        }

        void BuildCracks(float s)
        {
            // Severity 0 gives 4 cracks and severity 1 gives 7. RoundToInt decides the cases in
            // between.
            int count = 4 + Mathf.RoundToInt(_severity * 3f);
            _cracks = new LineRenderer[count];
            _embers = new LineRenderer[count];
            _tipA = new Vector3[count];
            _tipB = new Vector3[count];

            // 暗纹用透明材质，余烬优先用叠加材质
            Material crackMat = WeaponFx.TransparentMaterial;
            Material emberMat = WeaponFx.AdditiveMaterial != null ? WeaponFx.AdditiveMaterial : crackMat;

            for (int i = 0; i < count; i++)
            {
                // 环上大致均匀 + 各自错一点抖动，避免每次撞击都长得一样
                float baseAngle = (Mathf.PI * 2f / count) * i + Random.Range(-0.28f, 0.28f);
                float far = s * Random.Range(0.22f, 0.50f);          // 第一个尖头相对破口中心的目标距离
                float far2 = far + s * Random.Range(0.22f, 0.55f);   // 后面那根再伸远一点，裂口就不是规则的菊花

                Vector2 dir = new Vector2(Mathf.Cos(baseAngle), Mathf.Sin(baseAngle));
                // 第二根不是平行线，绕 Z 轴错开一个角度，裂口才会"分叉"而不是两条长条纹
                float fork = Random.Range(-0.50f, 0.50f);
                // Rotates dir by fork radians about Z, so the second segment bends by up to about
                // 29 degrees either way.
                Vector2 dir2 = new Vector2(
                    dir.x * Mathf.Cos(fork) - dir.y * Mathf.Sin(fork),
                    dir.x * Mathf.Sin(fork) + dir.y * Mathf.Cos(fork));

                // z of 0.06 lifts both tips just off the surface. The line's first point stays at
                // the center.
                _tipA[i] = new Vector3(dir.x * far, dir.y * far, 0.06f);
                _tipB[i] = new Vector3(dir2.x * far2, dir2.y * far2, 0.06f);

                // Width scales with size: at size 2, cracks are 0.15 wide and embers 0.056.
                _cracks[i] = MakeLine("Crack", crackMat, _crackColor, s * 0.075f, false);
                _embers[i] = MakeLine("Ember", emberMat, _emberColor, s * 0.028f, true);
            }
        }

        LineRenderer MakeLine(string name, Material mat, Color color, float width, bool additive)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // Local space lets the points set in UpdateCracks follow the breach and its host.
            lr.useWorldSpace = false;
            lr.sharedMaterial = mat;                 // 色彩由顶点色决定，所以暗纹/余烬不必各建一份材质
            // Three points: center, first tip, second tip.
            lr.positionCount = 3;
            lr.numCapVertices = 1;                   // 尖端收个小圆头，别成直角切断
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            lr.startWidth = width;
            lr.endWidth = additive ? 0f : width * 0.55f;   // 余烬收到近乎一点，像缝里的火星；暗纹收窄一些当"刻痕"
            lr.startColor = color;
            lr.endColor = color;
            return lr;
        }

        void BuildShards(float s)
        {
            // 3 shards at severity 0, up to 6 at severity 1.
            int count = 3 + Mathf.RoundToInt(_severity * 3f);
            _shards = new Transform[count];
            _shardTarget = new Vector3[count];

            // 碎片用深色方块——金属被撕开应该是深色的，不是发光的
            Material mat = WeaponFx.TransparentMaterial;
            var paintColor = new Color(0.30f, 0.26f, 0.235f, 1f);
            // One block holds the same dark color for every shard, under both property names.
            var block = new MaterialPropertyBlock();
            block.SetColor(ColorId, paintColor);
            block.SetColor(BaseColorId, paintColor);
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("Shard");
                go.transform.SetParent(transform, false);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = WeaponFx.CubeMesh;
                var mr = go.AddComponent<MeshRenderer>();
                if (mr != null && mat != null)
                {
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    mr.SetPropertyBlock(block);
                }

                float ang = Random.Range(0f, Mathf.PI * 2f);
                float d = s * Random.Range(0.30f, 0.85f);
                // 都顶着表面往外翘，不会塞进船里（全部在 z>0 一侧）
                _shardTarget[i] = new Vector3(Mathf.Cos(ang) * d, Mathf.Sin(ang) * d, 0.05f + s * Random.Range(0.06f, 0.22f));

                // Shards start at the center. UpdateShards moves them out by k, so they pop out
                // during the first 0.22s and then stay in place.
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Random.rotation;
                // 装甲片：压成薄板，长宽不等，像碎片
                go.transform.localScale = new Vector3(s * Random.Range(0.10f, 0.20f),
                                                      s * Random.Range(0.05f, 0.11f),
                                                      s * Random.Range(0.14f, 0.28f));
                _shards[i] = go.transform;
            }
        }

        /// <summary>
        /// 中心火团用 <see cref="WeaponFx.BlobMesh"/> 加叠加材质（没有时退回透明材质），
        /// 每团再配一条用 <see cref="FlameAssets.GlowMaterial"/> 的火舌 Quad。
        /// </summary>
        void BuildFlames(float s)
        {
            // 4 flames at severity 0, up to 8 at severity 1. Each may also get one tongue.
            int count = 4 + Mathf.RoundToInt(_severity * 4f);
            _flames = new Transform[count];
            _flameRenderers = new MeshRenderer[count];
            _flameBase = new float[count];
            _flameSeed = new float[count];
            _flameStart = new Vector3[count];
            _flameDrift = new Vector3[count];
            _tongues = new Transform[count];
            _tongueRenderers = new MeshRenderer[count];
            _tongueBase = new float[count];
            _tongueSeed = new float[count];

            Material coreMat = WeaponFx.AdditiveMaterial != null ? WeaponFx.AdditiveMaterial : WeaponFx.TransparentMaterial;
            Material tongueMat = FlameAssets.GlowMaterial;
            Mesh tongueMesh = FlameAssets.QuadMesh;
            _block = new MaterialPropertyBlock();

            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("Flame");
                go.transform.SetParent(transform, false);
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = WeaponFx.BlobMesh(i);
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = coreMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                // 燃点在裂口中心附近、稍稍落在表面外侧——看上去是从裂口"长"出来的，不是贴在船壳上
                float ang = Random.Range(0f, Mathf.PI * 2f);
                float rr = s * Random.Range(0f, 0.45f);
                _flameStart[i] = new Vector3(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr, 0.06f + s * Random.Range(0f, 0.18f));

                // 末态往外、往上散开
                _flameDrift[i] = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 1f).normalized * (s * Random.Range(0.12f, 0.40f));

                go.transform.localPosition = _flameStart[i];
                go.transform.localRotation = Random.rotation;

                // Base size is 0.16 to 0.34 of size. Separate noise seeds keep flames from
                // flickering in step.
                _flameBase[i] = s * Random.Range(0.16f, 0.34f);
                _flameSeed[i] = Random.Range(0f, 90f);
                _flames[i] = go.transform;
                _flameRenderers[i] = mr;
                // AddTongue reads _flameBase[i], so it must run after that slot is filled.
                AddTongue(i, tongueMat: tongueMat, tongueMesh: tongueMesh);
            }
        }

        /// <summary>
        /// 外侧火舌：比中心火团更瘦更尖，由 <see cref="FlameBillboard"/> 朝向镜头。
        /// </summary>
        void AddTongue(int i, Material tongueMat, Mesh tongueMesh)
        {
            // Without the glow material or quad mesh, the tongue slot stays null and UpdateFlames
            // skips it.
            if (tongueMat == null || tongueMesh == null) return;

            var go = new GameObject("FlameTongue");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = tongueMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = tongueMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            var face = go.AddComponent<FlameBillboard>();
            face.Init(Random.Range(0f, 360f), true);

            _tongues[i] = go.transform;
            _tongueRenderers[i] = mr;
            // Tongue base size is 0.95 to 1.35 times its flame's base size.
            _tongueBase[i] = _flameBase[i] * Random.Range(0.95f, 1.35f);
            _tongueSeed[i] = Random.Range(0f, 90f);
        }

        void BuildLight(float s)
        {
            // Once MaxFireLights breaches hold lights, new breaches get none. _fireLight then
            // stays null and UpdateLight does nothing.
            if (_activeLights >= MaxFireLights) return;

            var go = new GameObject("FireLight");
            go.transform.SetParent(transform, false);
            // 光稍稍往表面外侧抬，照亮裂口周围
            go.transform.localPosition = new Vector3(0, 0, s * 0.35f);
            _fireLight = go.AddComponent<Light>();
            _fireLight.type = LightType.Point;
            _fireLight.color = new Color(1f, 0.58f, 0.22f);
            _fireLight.shadows = LightShadows.None;
            // Range is at least 3: size 0.55 gives 3, and size 2 gives 9.
            _fireLight.range = Mathf.Max(3f, s * 4.5f);
            _lightBase = 1.1f + _severity * 1.3f;
            _fireLight.intensity = _lightBase;
            // Counted here, and given back in Close or OnDestroy only while _fireLight is set.
            _activeLights++;
        }

        // ------------------------------------------------------------------ 动画

        void Update()
        {
            if (_closed) return;
            // Throttled retry in case the host components were not found during Build.
            ResolveHost();

            // 宿主死了就立刻收掉，破口不该拖着死船一直烧
            if (_health != null && _health.IsDead)
            {
                Close();
                return;
            }

            _age += Time.deltaTime;
            // 开口阶段用二阶 ease-out（1-(1-t)^2）：起手快、连续减速到停
            float ta = Mathf.Clamp01(_age / OpenTime);
            // Example: at age 0.11s, ta is 0.5 and k is 0.75. From 0.22s on, k stays at 1.
            float k = 1f - (1f - ta) * (1f - ta);
            float tail = Mathf.Max(0.05f, _fadeTail);
            // With duration 4 and tail 0.7, fade is 1 until age 3.3, 0.5 at 3.65 and 0 at 4.
            float fade = Mathf.Clamp01((_duration - _age) / tail);

            UpdateCracks(k, fade);
            UpdateShards(k);
            UpdateFlames(k, fade);
            UpdateLight(fade);
            // Damage runs before the end check, so a tick due on the last frame still lands.
            ApplyFireDamage();

            // Destroy takes effect at the end of the frame, and _closed keeps later calls from
            // doing anything.
            if (_age >= _duration) Close();
        }

        void UpdateCracks(float k, float fade)
        {
            if (_cracks == null) return;
            var c = _crackColor;
            c.a *= fade;
            var e = _emberColor;
            e.a *= fade;
            for (int i = 0; i < _cracks.Length; i++)
            {
                // k scales both tips from the center, so cracks grow outward and keep their shape.
                Vector3 p1 = _tipA[i] * k;
                Vector3 p2 = _tipB[i] * k;

                var lr = _cracks[i];
                lr.SetPosition(0, Vector3.zero);
                lr.SetPosition(1, p1);
                lr.SetPosition(2, p2);
                lr.startColor = c;
                lr.endColor = c;

                // 余烬纹比暗纹短一截——远处看起来像"缝里红光"
                var lrE = _embers[i];
                lrE.SetPosition(0, Vector3.zero);
                lrE.SetPosition(1, p1 * 0.85f);
                lrE.SetPosition(2, p2 * 0.72f);
                lrE.startColor = e;
                lrE.endColor = e;
            }
        }

        void UpdateShards(float k)
        {
            if (_shards == null) return;
            for (int i = 0; i < _shards.Length; i++)
            {
                // Null checks skip any child that has already been destroyed.
                if (_shards[i] == null) continue;
                _shards[i].localPosition = _shardTarget[i] * k;
            }
        }

        void UpdateFlames(float k, float fade)
        {
            if (_flames == null) return;
            float now = Time.time;

            // 0.8s 内把火从裂口推到末态位置
            float growK = Mathf.Clamp01(_age / 0.8f);

            for (int i = 0; i < _flames.Length; i++)
            {
                if (_flames[i] == null) continue;

                // 两层噪声：一层管大小，一层管颜色与透明度
                float sizeNoise = Mathf.PerlinNoise(_flameSeed[i], now * 1.7f);
                float colorNoise = Mathf.PerlinNoise(_flameSeed[i] + 31.7f, now * 2.9f);
                // Size is base × (0.7 to 1.32 noise) × k × (0.55 to 1 fade term). At fade 0 a
                // flame keeps 55% of its size and vanishes through alpha instead.
                float size = _flameBase[i] * (0.7f + sizeNoise * 0.62f) * k * (0.55f + fade * 0.45f);

                _flames[i].localScale = Vector3.one * size;
                // Moves linearly from start to start plus drift over 0.8s, then stays.
                _flames[i].localPosition = _flameStart[i] + _flameDrift[i] * growK;
                // 自转：中心火团轻转，火舌的朝向由 FlameBillboard 负责
                _flames[i].Rotate(Vector3.up, 34f * Time.deltaTime, Space.Self);

                if (_flameRenderers[i] == null) continue;
                // 核心→尖端：噪声驱动颜色明暗，低温时主体不要只剩亮红边
                Color col = Color.Lerp(_flameTip, _flameCore, 0.35f + colorNoise * 0.65f);
                // Alpha is multiplied by k and fade, so it is 0 at creation and at the end.
                col.a = (0.35f + colorNoise * 0.45f) * fade * k;
                _block.SetColor(ColorId, col);
                _block.SetColor(BaseColorId, col);
                _flameRenderers[i].SetPropertyBlock(_block);

                if (_tongues != null && _tongues[i] != null)
                {
                    float flick = Mathf.PerlinNoise(_tongueSeed[i], now * 1.25f);
                    float tongueSize = _tongueBase[i] * (0.85f + flick * 1.05f) * k * (0.55f + fade * 0.45f);
                    _tongues[i].localScale = new Vector3(tongueSize * 0.62f, tongueSize, 1f);
                    // Tongues drift 1.2 times as far as their flame, so they sit a little ahead of
                    // the core.
                    _tongues[i].localPosition = _flameStart[i] + _flameDrift[i] * growK * 1.2f;
                    if (_tongueRenderers[i] != null)
                    {
                        Color tc = Color.Lerp(_flameCore, Color.white, 0.30f * Mathf.Max(0f, colorNoise));
                        tc.a = (0.26f + colorNoise * 0.30f) * fade * k;
                        _block.SetColor(ColorId, tc);
                        _block.SetColor(BaseColorId, tc);
                        _tongueRenderers[i].SetPropertyBlock(_block);
                    }
                }
            }
        }

        void UpdateLight(float fade)
        {
            if (_fireLight == null) return;
            // 单层噪声，幅度适中，避免闪成频闪
            float flicker = Mathf.PerlinNoise(7.31f, Time.time * 4.1f);
            // The flicker factor ranges from 0.55 to 1.4 around the base, and fade dims the light
            // to 0 along with the rest.
            _fireLight.intensity = _lightBase * (0.55f + flicker * 0.85f) * fade;
        }

        void ApplyFireDamage()
        {
            // Returns when damage is off or no receiver was found.
            if (_damagePerSecond <= 0f || _receiver == null) return;
            if (Time.time < _nextDamageTime) return;
            // The next tick is set from the current time, so a late frame pushes later ticks back
            // instead of adding extra ones.
            _nextDamageTime = Time.time + _damageInterval;

            // 走正常伤害入口：点在破口上，冲击方向朝船体内侧
            _receiver.TakeDamage(_damagePerSecond * _damageInterval, transform.position, -transform.forward);
        }

        // ------------------------------------------------------------------ 收尾

        void Close()
        {
            // A second call does nothing.
            if (_closed) return;
            _closed = true;
            if (_fireLight != null)
            {
                _activeLights = Mathf.Max(0, _activeLights - 1);
                // Together with _closed, this keeps OnDestroy from giving the light slot back
                // twice.
                _fireLight = null;
            }
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            // Destroying the breach also removes its cracks, shards, flames and light, which are
            // all its children.
            Object.Destroy(gameObject);
        }

        void OnDestroy()
        {
            // 父物体直接 Destroy 时本对象会被一起销毁，补一次账
            if (!_closed)
            {
                _closed = true;
                // Same bookkeeping as Close, without a Destroy call, since the object is already
                // being destroyed.
                if (_fireLight != null) _activeLights = Mathf.Max(0, _activeLights - 1);
                ActiveCount = Mathf.Max(0, ActiveCount - 1);
            }
        }
    }
}
