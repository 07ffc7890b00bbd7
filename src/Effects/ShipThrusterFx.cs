/*
 * Draws an engine flame on a ship from its speed. Build, run once from Awake, picks player or
 * enemy colours and exhaust ports and creates child objects for each port: three cones with their
 * own mesh copies, one nozzle glow card, shockDiamonds shock cards and, when allowed, one point
 * light. Each Update divides the controller's forward speed by its max speed, eases _ratio toward
 * that value, and Apply turns it into length, root radius and brightness for vertices, card alpha
 * and light intensity. OnDisable collapses every child at once, and OnDestroy frees the mesh
 * copies.
 */
using Spacefight.Core;
using Spacefight.Ship;
using UnityEngine;
using UnityEngine.Rendering;

namespace Spacefight.Effects
{
    /// <summary>
    /// 飞船推进尾焰。本组件从 <see cref="ShipSilhouette"/> 取喷口，并用共享的火焰网格/材质搭出 3 层
    /// 锥体叠加：焰心、外焰、光晕，另加喷口光晕卡片与激波亮盘。它只做视觉，本身不计算飞船推力。
    /// </summary>
    [DisallowMultipleComponent]
    public class ShipThrusterFx : MonoBehaviour
    {
        /// <summary>
        /// ResolveEnemy treats Auto as enemy only when the host layer equals
        /// GameConstants.LayerEnemy; any other layer gets the player colours and ports.
        /// </summary>
        public enum ThrusterSide
        {
            Auto,
            Player,
            Enemy
        }

        [Header("来源")]
        [Tooltip("Auto = 按宿主 Layer 判断（Ship 层为玩家、其余为敌机）")]
        [SerializeField] private ThrusterSide side = ThrusterSide.Auto;

        [Header("配色 · 玩家")]
        [Tooltip("焰心色。它会被拉向白色，所以给一个偏冷的浅蓝就行")]
        [SerializeField] private Color playerInner = new Color(0.72f, 0.90f, 1f, 1f);
        [Tooltip("外焰色。这是尾焰的主色（工程里玩家引擎皮肤的自发光本来就是蓝色，尾焰跟着走）")]
        [SerializeField] private Color playerOuter = new Color(0.16f, 0.46f, 1f, 1f);

        [Header("配色 · 敌机")]
        [Tooltip("敌机引擎皮肤本来就是橙色，尾焰跟着橙，敌我一眼分得清")]
        [SerializeField] private Color enemyInner = new Color(1f, 0.88f, 0.58f, 1f);
        [SerializeField] private Color enemyOuter = new Color(1f, 0.40f, 0.09f, 1f);

        /// <summary>
        /// Apply interpolates each min/max pair below by the smoothed speed ratio, and OnValidate
        /// raises a max that falls below its min.
        /// </summary>
        [Header("尺寸（随速度变化）")]
        [Tooltip("怠速焰长（米）。飞船永不静止，所以这里不是 0")]
        [Range(0.2f, 2f)]
        [SerializeField] private float minLength = 0.85f;
        [Tooltip("满速焰长（米）。上限的来历见类注释里的几何约束")]
        [Range(0.5f, 6f)]
        [SerializeField] private float maxLength = 3f;
        [Tooltip("怠速时的焰根粗细倍率（相对喷口半径）")]
        [Range(0.3f, 2f)]
        [SerializeField] private float minRadiusScale = 0.85f;
        [Tooltip("满速时的焰根粗细倍率")]
        [Range(0.3f, 3f)]
        [SerializeField] private float maxRadiusScale = 1.3f;

        [Header("亮度（随速度变化）")]
        [Tooltip("怠速时的整体亮度倍率")]
        [Range(0f, 1f)]
        [SerializeField] private float minBrightness = 0.34f;
        [Tooltip("满速时的整体亮度倍率")]
        [Range(0f, 1.5f)]
        [SerializeField] private float maxBrightness = 1f;

        [Header("动态")]
        [Tooltip("长度与亮度的抖动幅度（相对值）。让尾焰看起来在燃烧，完全不抖就像一根塑料锥")]
        [Range(0f, 0.5f)]
        [SerializeField] private float flicker = 0.11f;
        [Tooltip("抖动快慢（次/秒量级）。太慢像呼吸、太快像噪点，20 上下比较像燃烧")]
        [Range(1f, 60f)]
        [SerializeField] private float flickerSpeed = 21f;
        [Tooltip("尾焰朝向的随机摆动角度（度）。很小就够，超过 4 度会读成歪了")]
        [Range(0f, 5f)]
        [SerializeField] private float swayDegrees = 1.4f;
        [Tooltip("速度跟随的平滑时间（秒）。与 EngineAudio 用同一条曲线，声画才同步")]
        [Range(0.02f, 1f)]
        [SerializeField] private float smoothing = 0.12f;
        [Tooltip("逐环湍流幅度（相对焰根半径）。0 = 关掉，尾焰回到一根刚性锥（省一点 CPU）")]
        [Range(0f, 1f)]
        [SerializeField] private float turbulence = 0.24f;

        [Header("喷口光晕")]
        [Tooltip("光晕卡片相对喷口直径的尺寸倍率。两个喷口只隔约 1 米，给太大两团会糊成一片")]
        [Range(0.5f, 6f)]
        [SerializeField] private float nozzleGlowScale = 2f;
        [Tooltip("光晕卡片的不透明度。太大整根火会糊成一团，0.4~0.6 之间比较合适")]
        [Range(0f, 1.5f)]
        [SerializeField] private float nozzleGlowAlpha = 0.5f;

        [Header("激波钻石")]
        [Tooltip("喷口后方的小亮盘数量。0 = 关掉。它是「喷流被激波压出亮节」的读感来源")]
        [Range(0f, 3f)]
        [SerializeField] private int shockDiamonds = 2;
        [Tooltip("激波亮盘的尺寸与不透明度")]
        [Range(0.1f, 1.5f)]
        [SerializeField] private float shockScale = 0.62f;
        [Range(0f, 1.5f)]
        [SerializeField] private float shockAlpha = 0.55f;

        [Header("尾灯")]
        [Tooltip("尾焰处的点光源强度（最大值）。暗背景里船尾被自己的尾焰照亮，是推力最强的视觉证据。设为 0 可完全关掉")]
        [Range(0f, 12f)]
        [SerializeField] private float lightIntensity = 2.6f;
        [Tooltip("点光源范围（米）")]
        [Range(1f, 40f)]
        [SerializeField] private float lightRange = 11f;

        /// <summary>
        /// Multipliers for the core, main plume and halo layers: the length and radius values scale
        /// the speed-driven size, and the alpha values scale brightness after Build multiplies them
        /// by the port's LengthScale.
        /// </summary>
        private const float CoreLengthScale = 0.5f;
        private const float CoreRadiusScale = 0.52f;
        private const float CoreAlpha = 1.5f;
        private const float PlumeLengthScale = 1f;
        private const float PlumeRadiusScale = 1f;
        private const float PlumeAlpha = 1.1f;
        private const float HaloLengthScale = 1.2f;
        private const float HaloRadiusScale = 1.75f;
        private const float HaloAlpha = 0.37f;
        /// <summary>
        /// Multiplied by each cone's or card's array index, so neighbouring pieces sample the noise
        /// at different phases and do not flicker together.
        /// </summary>
        private const float PhaseStep = 3.77f;

        /// <summary>
        /// These match the serialized field initialisers above; ApplyRecommendedFx copies them back
        /// into those fields.
        /// </summary>
        public const float TurbulenceDefault = 0.24f;
        public const float NozzleGlowScaleDefault = 2f;
        public const float NozzleGlowAlphaDefault = 0.5f;
        public const int ShockDiamondsDefault = 2;
        public const float ShockScaleDefault = 0.62f;
        public const float ShockAlphaDefault = 0.55f;

        /// <summary>
        /// Both colour properties are written on every update so the tint reaches the material
        /// whichever name its shader reads.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private ShipController _controller;
        private Health _health;
        private Cone[] _cones;
        private Card[] _cards;
        private Light _light;
        /// <summary>
        /// Captured from lightIntensity when the light is built; later inspector changes to
        /// lightIntensity do not reach it.
        /// </summary>
        private float _lightMax;
        private float _ratio;
        /// <summary>
        /// A noise clock that advances by deltaTime * flickerSpeed, so it is not measured in
        /// seconds.
        /// </summary>
        private float _time;
        private bool _shut;
        /// <summary>
        /// One scratch vertex array shared by every cone, reallocated only when a template's vertex
        /// count differs from its length.
        /// </summary>
        private Vector3[] _vertBuffer;

        public float SpeedRatio { get { return _ratio; } }

        /// <summary>
        /// Resets only the six turbulence, glow and shock fields. Build bakes glow and shock sizes
        /// and alphas into the cards, so after Awake this changes only the turbulence the flame
        /// uses.
        /// </summary>
        public void ApplyRecommendedFx()
        {
            turbulence = TurbulenceDefault;
            nozzleGlowScale = NozzleGlowScaleDefault;
            nozzleGlowAlpha = NozzleGlowAlphaDefault;
            shockDiamonds = ShockDiamondsDefault;
            shockScale = ShockScaleDefault;
            shockAlpha = ShockAlphaDefault;
        }

        private void Awake()
        {
            // Must run before Build because Build bakes the glow and shock scales into the cards
            // it creates.
            RepairLegacyFields();
            // Either component may be missing: with no controller the speed target stays 0, and
            // with no Health the ship is treated as alive.
            _controller = GetComponent<ShipController>();
            _health = GetComponent<Health>();
            Build();
        }

        // Older scenes serialized these as 0; fall back to the recommended values.
        private void RepairLegacyFields()
        {
            // If either scale is zero or below, all six fields are reset. A scene with shockScale
            // 0 and turbulence 0.5 therefore also has its turbulence reset to 0.24.
            if (nozzleGlowScale > 0f && shockScale > 0f) return;
            ApplyRecommendedFx();
        }

        /// <summary>
        /// Clears the flag only. _ratio keeps its old value, and the next Apply resets the
        /// collapsed scales, so the flame picks up where it stopped.
        /// </summary>
        private void OnEnable() { _shut = false; }

        private void OnDisable()
        {
            _shut = true;
            // Update does not run while the component is disabled, so without this step the
            // children would stay frozen at their last frame.
            Shutdown();
        }

        private void OnDestroy()
        {
            // Each cone owns an instantiated copy of the mesh; destroy only those, never the shared template.
            if (_cones == null) return;
            // Cards share the quad mesh directly and own no copy, so only cone meshes are
            // destroyed.
            for (int i = 0; i < _cones.Length; i++)
            {
                Mesh mesh = _cones[i].Mesh;
                if (mesh != null)
                {
                    Destroy(mesh);
                    _cones[i].Mesh = null;
                }
            }
        }

        // Collapse and fade our own child objects; the light goes dark too.
        private void Shutdown()
        {
            if (_cones != null)
            {
                for (int i = 0; i < _cones.Length; i++)
                    FadeOut(_cones[i].Transform, _cones[i].Renderer, _cones[i].Block, _cones[i].Color);
            }
            if (_cards != null)
            {
                for (int i = 0; i < _cards.Length; i++)
                    FadeOut(_cards[i].Transform, _cards[i].Renderer, _cards[i].Block, _cards[i].Color);
            }
            if (_light != null) _light.intensity = 0f;
        }

        private static void FadeOut(Transform target, MeshRenderer renderer, MaterialPropertyBlock block, Color color)
        {
            // Children destroyed elsewhere are skipped. Setting scale to zero and alpha to zero
            // both hides the piece even if a shader ignores one of them.
            if (target == null || renderer == null) return;
            target.localScale = Vector3.zero;
            Color c = color;
            c.a = 0f;
            block.SetColor(ColorId, c);
            block.SetColor(BaseColorId, c);
            renderer.SetPropertyBlock(block);
        }

        private void Update()
        {
            // Both arrays stay null when Build returned early because an asset was missing.
            if (_cones == null && _cards == null) return;

            float target = 0f;
            // When shut down, without a controller, or dead, the target stays 0. The flame eases
            // down to the idle minLength and minBrightness and does not vanish.
            if (!_shut && _controller != null)
            {
                bool dead = _health != null && _health.IsDead;
                if (!dead)
                {
                    // A max speed below 1 is floored at 1, which avoids dividing by zero. Abs
                    // makes reverse thrust light the flame too: ForwardSpeed -30 with MaxSpeed 60
                    // gives 0.5.
                    float max = Mathf.Max(1f, _controller.MaxSpeed);
                    target = Mathf.Clamp01(Mathf.Abs(_controller.ForwardSpeed) / max);
                }
            }

            // Exponential smoothing that does not depend on frame rate: deltaTime 0.016 with
            // smoothing 0.12 gives k = 1 - e^-0.133 ≈ 0.125. Smoothing near zero snaps straight to
            // the target.
            float k = smoothing <= 0.0001f ? 1f : 1f - Mathf.Exp(-Time.deltaTime / smoothing);
            _ratio = Mathf.Lerp(_ratio, target, k);
            _time += Time.deltaTime * flickerSpeed;
            Apply(_ratio);
        }

        private void Apply(float ratio)
        {
            // With the defaults and ratio 0.5: length 1.925 m, radius scale 1.075 and brightness
            // 0.67.
            float length = Mathf.Lerp(minLength, maxLength, ratio);
            float radiusScale = Mathf.Lerp(minRadiusScale, maxRadiusScale, ratio);
            float bright = Mathf.Lerp(minBrightness, maxBrightness, ratio);

            if (_cones != null)
            {
                for (int i = 0; i < _cones.Length; i++)
                {
                    Cone cone = _cones[i];
                    if (cone.Transform == null) continue;

                    float n = FlickerNoise(cone.Phase, _time);
                    float coneLength = length * cone.LengthScale * (1f + flicker * n);
                    float coneRadius = cone.BaseRadius * radiusScale;
                    // Length and radius are written into the vertices, so scale only has to undo
                    // the zero scale that Shutdown applies.
                    cone.Transform.localScale = Vector3.one;
                    // Floored at 1 cm so a strong negative flicker never produces a flat mesh.
                    RebuildCone(cone, Mathf.Max(0.01f, coneLength), coneRadius);

                    // With sway set to 0 the rotation is left as it was last set, which is
                    // identity from Build.
                    if (swayDegrees > 0f)
                    {
                        float pitch = FlickerNoise(cone.Phase + 7.3f, _time * 0.62f);
                        float yaw = FlickerNoise(cone.Phase + 19.1f, _time * 0.47f);
                        cone.Transform.localRotation = Quaternion.Euler(pitch * swayDegrees, yaw * swayDegrees, 0f);
                    }

                    Color c = cone.Color;
                    // Alpha may go above 1 here: the core layer reaches 1.5 * port.LengthScale at
                    // full brightness.
                    c.a = cone.Alpha * bright;
                    cone.Block.SetColor(ColorId, c);
                    cone.Block.SetColor(BaseColorId, c);
                    cone.Renderer.SetPropertyBlock(cone.Block);
                }
            }

            if (_cards != null)
            {
                for (int i = 0; i < _cards.Length; i++)
                {
                    Card card = _cards[i];
                    if (card.Transform == null) continue;

                    // Cards grow from 85% of their base size at idle to 115% at full speed.
                    float size = card.Size * (0.85f + 0.3f * ratio);

                    // AlongK 0 marks the nozzle glow card, which stays on the port. Shock cards
                    // slide back along -Z with flame length: AlongK 0.26 at length 3 sits 0.78 m
                    // behind the port.
                    if (card.AlongK > 0f)
                        card.Transform.localPosition = card.Anchor + Vector3.back * (length * card.AlongK);

                    float n = FlickerNoise(card.Phase, _time);
                    Color color = card.Color;
                    // Pulse sets how much noise changes card alpha: the glow card swings by ±30%
                    // and shock cards by ±55%.
                    color.a = card.Alpha * bright * (1f + card.Pulse * n);
                    card.Block.SetColor(ColorId, color);
                    card.Block.SetColor(BaseColorId, color);
                    card.Renderer.SetPropertyBlock(card.Block);
                    card.Transform.localScale = new Vector3(size, size, 1f);
                }
            }

            // Brightness sets the light too, so at idle it glows at minBrightness of its maximum.
            if (_light != null) _light.intensity = _lightMax * bright;
        }

        // Stretches the template cone to the given length/radius and shakes each ring sideways;
        // the shake grows toward the tail so the root stays pinned to the nozzle.
        private void RebuildCone(Cone cone, float length, float radius)
        {
            // The source is always the vertex copy taken at Build, never the deformed mesh, so the
            // noise offsets do not build up from frame to frame.
            Vector3[] source = cone.Base;
            // Assumes the template stores RingT.Length rings of RadialSegments + 1 vertices each
            // (the seam is duplicated), ring-major, with the tail along -Z.
            const int ringVertices = FlameAssets.RadialSegments + 1;
            int rings = FlameAssets.RingT.Length;
            if (_vertBuffer == null || _vertBuffer.Length != source.Length)
                _vertBuffer = new Vector3[source.Length];

            // Scales with the current radius and the layer's factor: with turbulence 0.24, radius
            // 0.5 and the halo's 1.35 it comes to 0.162 m.
            float amplitude = turbulence * radius * cone.Turbulence;
            for (int ring = 0; ring < rings; ring++)
            {
                float t = FlameAssets.RingT[ring];
                // The offset grows with the square of the ring's t; a ring at t = 0.5 shakes by a
                // quarter of the full amplitude.
                float k = t * t * amplitude;
                // Each ring and each axis samples its own phase and speed, so the rings wobble
                // separately and not as one rigid bend.
                float nx = FlickerNoise(cone.Phase + ring * 1.71f, _time * 0.9f);
                float ny = FlickerNoise(cone.Phase + 41.3f + ring * 1.33f, _time * 0.73f);
                float dx = nx * k;
                float dy = ny * k;
                for (int s = 0; s < ringVertices; s++)
                {
                    int v = ring * ringVertices + s;
                    Vector3 p = source[v];
                    // Template x and y are multiplied by radius and z by length, so the template
                    // acts as a unit cone that is stretched to size.
                    _vertBuffer[v] = new Vector3(p.x * radius + dx, p.y * radius + dy, p.z * length);
                }
            }
            cone.Mesh.vertices = _vertBuffer;

            // Bounds are set by hand because vertices change every frame. The box is widened by
            // the turbulence amplitude and lengthened by 4% so shaken rings are not culled.
            float extent = radius + amplitude + 0.01f;
            cone.Mesh.bounds = new Bounds(new Vector3(0f, 0f, -length * 0.5f),
                new Vector3(extent * 2f, extent * 2f, length * 1.04f));
        }

        private void Build()
        {
            Mesh mesh = FlameAssets.PlumeMesh;
            Mesh quad = FlameAssets.QuadMesh;
            Material plumeMat = FlameAssets.PlumeMaterial;
            Material glowMat = FlameAssets.GlowMaterial;
            // If any shared flame asset is missing, nothing is created and both arrays stay null,
            // which disables Update.
            if (mesh == null || quad == null || plumeMat == null || glowMat == null) return;

            bool enemy = ResolveEnemy();
            Color inner = enemy ? enemyInner : playerInner;
            Color outer = enemy ? enemyOuter : playerOuter;

            ShipSilhouette.ExhaustPort[] ports = enemy
                ? ShipSilhouette.EnemyExhaust()
                : ShipSilhouette.PlayerExhaust();
            // Each port uses three cone slots: i*3 is the core, i*3+1 the plume and i*3+2 the
            // halo.
            _cones = new Cone[ports.Length * 3];
            int cardsPerPort = 1 + shockDiamonds;
            _cards = new Card[ports.Length * cardsPerPort];
            for (int i = 0; i < ports.Length; i++)
            {
                ShipSilhouette.ExhaustPort port = ports[i];
                int cone = i * 3;
                // Every layer's alpha is multiplied by port.LengthScale, which changes only
                // brightness; cone length still comes from the layer's own scale.
                AddCone(cone, cone, port, mesh, plumeMat, Color.Lerp(inner, Color.white, 0.35f),
                    CoreLengthScale, CoreRadiusScale, CoreAlpha * port.LengthScale, 0.55f);
                AddCone(cone + 1, cone + 1, port, mesh, plumeMat, outer,
                    PlumeLengthScale, PlumeRadiusScale, PlumeAlpha * port.LengthScale, 1f);
                // Multiplying a Color scales all four channels, but Apply overwrites alpha, so
                // only the darker RGB remains.
                AddCone(cone + 2, cone + 2, port, mesh, plumeMat, outer * 0.55f,
                    HaloLengthScale, HaloRadiusScale, HaloAlpha * port.LengthScale, 1.35f);

                int card = i * cardsPerPort;
                // The glow card is nozzle diameter * nozzleGlowScale wide; passing AlongK 0 keeps
                // it fixed on the port.
                AddCard(card, card, port, quad, glowMat, Color.Lerp(inner, Color.white, 0.45f),
                    port.Radius * 2f * nozzleGlowScale, nozzleGlowAlpha, 0f, 0.3f);
                for (int s = 0; s < shockDiamonds; s++)
                {
                    // With two diamonds, along is 1/3 and 2/3, which gives AlongK 0.26 and 0.36,
                    // size factors 1 and 0.7, and alpha factors 1 and 0.65.
                    float along = (s + 1f) / (shockDiamonds + 1f);
                    AddCard(card + 1 + s, card + 1 + s, port, quad, glowMat, Color.Lerp(inner, Color.white, 0.55f),
                        port.Radius * 2f * shockScale * (1f - 0.3f * s), shockAlpha * (1f - 0.35f * s),
                        Mathf.Lerp(0.16f, 0.46f, along), 0.55f);
                }
            }
            BuildLight(ports, outer);
        }

        private void BuildLight(ShipSilhouette.ExhaustPort[] ports, Color color)
        {
            // No light is made when intensity is 0 or there are no ports; Apply then skips the
            // null light.
            if (lightIntensity <= 0f || ports.Length == 0) return;
            // 只取主喷口（LengthScale≈1）的平均位置放一盏灯
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < ports.Length; i++)
            {
                if (ports[i].LengthScale >= 0.999f)
                {
                    sum += ports[i].Position;
                    n++;
                }
            }
            // If no port reaches LengthScale 0.999 there is still no light.
            if (n == 0) return;
            Vector3 portCenter = sum / n;

            GameObject go = new GameObject("ThrusterLight");
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = portCenter;
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = color;
            _light.range = Mathf.Max(1f, lightRange);
            _light.shadows = LightShadows.None;
            // The light starts dark because Apply sets its intensity on every frame.
            _light.intensity = 0f;
            _lightMax = lightIntensity;
        }

        private void AddCone(int index, int nameIndex, ShipSilhouette.ExhaustPort port, Mesh template, Material mat,
            Color color, float lengthScale, float radiusScale, float alpha, float turbulenceScale)
        {
            GameObject go = new GameObject("ThrusterCone_" + nameIndex);
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = port.Position;
            go.transform.localRotation = Quaternion.identity;

            // Each cone gets its own mesh copy, so rewriting vertices does not change the shared
            // template or the other cones.
            Mesh mesh = Instantiate(template);
            mesh.name = "Spacefight_FlamePlume_" + nameIndex;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = AddRenderer(go, mat);

            Cone cone = new Cone();
            cone.Transform = go.transform;
            cone.Renderer = renderer;
            cone.Block = new MaterialPropertyBlock();
            cone.Mesh = mesh;
            // RebuildCone treats this as the unit shape every frame.
            cone.Base = template.vertices;
            cone.Color = color;
            // Floored at 1 cm so a zero-radius port still gets a visible cone.
            cone.BaseRadius = Mathf.Max(0.01f, port.Radius * radiusScale);
            cone.LengthScale = lengthScale;
            cone.Alpha = alpha;
            cone.Phase = index * PhaseStep;
            cone.Turbulence = turbulenceScale;
            _cones[index] = cone;
        }

        private void AddCard(int index, int nameIndex, ShipSilhouette.ExhaustPort port, Mesh quad, Material mat,
            Color color, float size, float alpha, float alongK, float pulse)
        {
            // AlongK alone decides both the name prefix and whether Apply moves the card.
            GameObject go = new GameObject(alongK > 0f ? "ThrusterShock_" + nameIndex : "ThrusterGlow_" + nameIndex);
            go.layer = gameObject.layer;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = port.Position;
            go.transform.localRotation = Quaternion.identity;

            go.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer renderer = AddRenderer(go, mat);
            go.AddComponent<FlameBillboard>().Init(Random.Range(0f, 360f), true);

            Card card = new Card();
            card.Transform = go.transform;
            card.Renderer = renderer;
            card.Block = new MaterialPropertyBlock();
            card.Color = color;
            card.Size = Mathf.Max(0.01f, size);
            card.Alpha = alpha;
            // The +2.1 offset keeps a card from sharing a phase with the cone that has the same
            // index.
            card.Phase = index * PhaseStep + 2.1f;
            card.Anchor = port.Position;
            card.AlongK = alongK;
            card.Pulse = pulse;
            _cards[index] = card;
        }

        private static MeshRenderer AddRenderer(GameObject go, Material mat)
        {
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // Flame pieces neither cast nor receive shadows and skip light and reflection probes.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return r;
        }

        private bool ResolveEnemy()
        {
            if (side == ThrusterSide.Player) return false;
            if (side == ThrusterSide.Enemy) return true;
            return gameObject.layer == GameConstants.LayerEnemy;
        }

        // 两个错相正弦叠加：不规则但有界
        private static float FlickerNoise(float phase, float t)
        {
            // The two sines run at rates 1 and 2.37 with weights 0.65 and 0.35, so the result
            // always lies within [-1, 1].
            float a = Mathf.Sin(t + phase);
            float b = Mathf.Sin(t * 2.37f + phase * 1.71f);
            return a * 0.65f + b * 0.35f;
        }

        private void OnValidate()
        {
            // Only the max is raised; the min is never lowered.
            if (maxLength < minLength) maxLength = minLength;
            if (maxRadiusScale < minRadiusScale) maxRadiusScale = minRadiusScale;
            if (maxBrightness < minBrightness) maxBrightness = minBrightness;
        }

        /// <summary>
        /// Cone is a class, so the local variable in Apply refers to the same stored object and not
        /// a copy. Phase, alpha, colour and base radius are fixed in AddCone.
        /// </summary>
        private class Cone
        {
            public Transform Transform;
            public MeshRenderer Renderer;
            public MaterialPropertyBlock Block;
            public Mesh Mesh;
            public Vector3[] Base;
            public Color Color;
            public float BaseRadius;
            public float LengthScale;
            public float Alpha;
            public float Phase;
            public float Turbulence;
        }

        /// <summary>
        /// Anchor is the port position that shock cards slide back from; AlongK 0 marks the nozzle
        /// glow card.
        /// </summary>
        private class Card
        {
            public Transform Transform;
            public MeshRenderer Renderer;
            public MaterialPropertyBlock Block;
            public Color Color;
            public float Size;
            public float Alpha;
            public float Phase;
            public Vector3 Anchor;
            public float AlongK;
            public float Pulse;
        }
    }
}
