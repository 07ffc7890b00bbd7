/*
 * Spawns short-lived weapon effects built entirely in code. Tracers and sparks are two-point
 * LineRenderers, and a muzzle flash combines a tracer, a glow quad, a plume mesh and sparks.
 * Impacts are bursts of sparks, and explosions are passed on to ExplosionFx. Materials and meshes
 * are created lazily on first use and cached in static fields shared by every caller. When no
 * suitable shader exists, the line effects are skipped. Each spawned object gets a LineFader or
 * ExplosionFader with its colors and duration, so its lifetime after spawning rests with those
 * components. Only the muzzle core and plume can be parented to an attach transform so they follow
 * the gun.
 */
using Spacefight.Core;
using Spacefight.Effects;
using UnityEngine;

namespace Spacefight.Weapons
{
    // 程序化武器 / 爆炸特效工具（静态，无需预制体）。
    // 曳光线粗细渐变 + 褪色、爆炸 blob 网格、冲击波圆环、可选 attach 父节点（枪身局部空间）。
    public static class WeaponFx
    {
        /// <summary>
        /// Exposes the same lazily built transparent material, so it may be null when no shader was
        /// found.
        /// </summary>
        public static Material SharedFxMaterial => TransparentMaterial;

        /// <summary>
        /// Draws a two-point world-space line from `from` to `to` that thins toward the far end and
        /// fades to alpha 0 there. It returns silently when no transparent material can be made.
        /// </summary>
        public static void SpawnTracer(Vector3 from, Vector3 to, Color color, float width, float duration)
        {
            var mat = TransparentMaterial;
            if (mat == null)
            {
                return;
            }

            var go = new GameObject("Fx_Tracer") { transform = { position = from } };
            var line = go.AddComponent<LineRenderer>();
            ConfigureLine(line, mat);
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            line.startWidth = Mathf.Max(0.01f, width);
            // The end is 35% of the start width, with floors of 0.01 and 0.005; width 0.2 gives
            // 0.2 to 0.07, and width 0 gives 0.01 to 0.005.
            line.endWidth = Mathf.Max(0.005f, width * 0.35f); // 枪口粗 → 末梢细
            line.numCapVertices = 2;
            line.startColor = color;
            line.endColor = new Color(color.r, color.g, color.b, 0f); // 尾端透明渐变（消失感）
            go.AddComponent<LineFader>().Init(line, color, Mathf.Max(0.01f, duration));
        }

        /// <summary>
        /// A zero-length normal is replaced by up before normalizing, so the spark directions are
        /// always defined.
        /// </summary>
        public static void SpawnImpact(Vector3 point, Vector3 normal, Color color, float size, float duration)
        {
            if (normal.sqrMagnitude < 0.0001f)
            {
                normal = Vector3.up;
            }

            normal.Normalize();
            // 法线 + 随机散射 的火花飞溅（受弹面逸散）。
            const int sparks = 5;
            for (var i = 0; i < sparks; i++)
            {
                var dir = (normal + Random.insideUnitSphere * 0.7f).normalized;
                // A random offset can cancel the normal, and normalizing a zero vector yields
                // zero, so the spark then falls back to the bare normal.
                if (dir.sqrMagnitude < 0.0001f)
                {
                    dir = normal;
                }

                // Each of the five sparks gets 0.6 to 1.6 times size in length, a fixed width of
                // 0.16 times size, and 0.7 to 1.3 times duration.
                SpawnSparkLine(
                    point,
                    dir,
                    color,
                    size * Random.Range(0.6f, 1.6f),
                    size * SparkWidthRatio,
                    duration * Random.Range(0.7f, 1.3f));
            }
        }

        public static void SpawnExplosion(Vector3 point, float radius, Color color, float duration)
        {
            // Pure pass-through; the explosion visuals live entirely in ExplosionFx.
            ExplosionFx.Spawn(point, radius, color, duration);
        }

        // 枪口喷焰：曳光线 + 火焰芯 + 烟团（FlameAssets 的材质/网格），再叠散射火花。
        public static void SpawnMuzzleFlash(Vector3 muzzle, Vector3 forward, Color color, float size, float duration, Transform attach = null)
        {
            // A zero forward vector falls back to world forward so every later direction stays
            // valid.
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.forward;
            }

            forward.Normalize();
            // The sizes derive from clamped inputs; size 0.5 gives len 0.5, a tracer width of
            // 0.175 and flameScale 0.09, and duration below 0.03 becomes 0.03.
            var len = Mathf.Max(0.02f, size);
            var dur = Mathf.Max(0.03f, duration);
            var flameScale = len * MuzzleFlameScale;

            // The tracer is always world-space and ignores attach; only the core and plume follow
            // the gun.
            SpawnTracer(muzzle, muzzle + forward * len, color, len * 0.35f, dur);
            SpawnMuzzleCore(muzzle, forward, color, flameScale, dur, attach);
            SpawnMuzzlePlume(muzzle, forward, color, flameScale, dur, attach);

            // 枪口火花（小散射短线，偏白配色）
            var sparkCol = Color.Lerp(color, Color.white, MuzzleSparkTint);
            // Four sparks share a color moved 40% toward white. They scatter up to 0.45 around
            // forward and take lengths of 0.45 to 1 times flameScale, a width of 0.16 times
            // flameScale, and 0.6 to 1.3 times dur.
            for (var i = 0; i < MuzzleSparkCount; i++)
            {
                var dir = (forward + Random.insideUnitSphere * MuzzleSparkDirJitter).normalized;
                if (dir.sqrMagnitude < 0.0001f)
                {
                    dir = forward;
                }

                SpawnSparkLine(
                    muzzle,
                    dir,
                    sparkCol,
                    flameScale * Random.Range(MuzzleSparkLengthRange.x, MuzzleSparkLengthRange.y),
                    flameScale * SparkWidthRatio,
                    dur * Random.Range(MuzzleSparkDurationRange.x, MuzzleSparkDurationRange.y));
            }
        }

        // 枪口芯（沿枪管轴略前移的高亮辉光面片，可挂在 attach 局部空间）
        private static void SpawnMuzzleCore(Vector3 muzzle, Vector3 forward, Color color, float s, float d, Transform attach)
        {
            // Without the FlameAssets glow material or quad mesh the core is skipped, and the rest
            // of the flash still spawns.
            var mat = FlameAssets.GlowMaterial;
            var mesh = FlameAssets.QuadMesh;
            if (mat == null || mesh == null)
            {
                return;
            }

            // The glow sits 6% of the flame scale in front of the muzzle along the barrel.
            var core = NewFxElement("Fx_MuzzleCore", muzzle + forward * (s * 0.06f), mat, mesh, attach);
            if (core == null)
            {
                return;
            }

            core.AddComponent<FlameBillboard>().Init(Random.Range(0f, 360f), true);
            // The core fades from near-white to the weapon color darkened 35% at zero alpha.
            var hot = new Color(1f, 0.97f, 0.88f, 0.95f);                 // 枪口 = 亮白高温
            var cold = Color.Lerp(color, Color.black, 0.35f);
            cold.a = 0f;
            var fader = core.AddComponent<ExplosionFader>();
            // The fader gets 0.20·s and 0.48·s and a time of 1.8·d with a floor of 0.05; for s
            // 0.09 and d 0.1 that is 0.018, 0.0432 and 0.18.
            fader.Init(hot, cold, s * 0.20f, s * 0.48f, Mathf.Max(0.05f, d * 1.8f));
            fader.SetExpandPow(0.65f);
            fader.SetAlphaPow(2.4f);
        }

        // 枪口烟团（锥形网格，朝枪管后方，可挂在 attach 局部空间）
        private static void SpawnMuzzlePlume(Vector3 muzzle, Vector3 forward, Color color, float s, float d, Transform attach)
        {
            var mat = FlameAssets.PlumeMaterial;
            var mesh = FlameAssets.PlumeMesh;
            if (mat == null || mesh == null)
            {
                return;
            }

            var plume = NewFxElement("Fx_MuzzlePlume", muzzle, mat, mesh, attach);
            if (plume == null)
            {
                return;
            }

            // LookRotation(-forward) turns the plume's forward axis back toward the gun.
            var world = Quaternion.LookRotation(-forward, Vector3.up);
            if (attach != null)
            {
                // When attached, the world rotation is turned into a local one through the inverse
                // parent rotation. The plume starts with the right world orientation and then
                // turns with the gun.
                plume.transform.localRotation = Quaternion.Inverse(attach.rotation) * world;
            }
            else
            {
                plume.transform.rotation = world;
            }

            // The plume starts 45% toward white and ends 55% toward black at zero alpha, over
            // 1.5·d with a floor of 0.05.
            var hot = Color.Lerp(color, Color.white, 0.45f);
            var cold = Color.Lerp(color, Color.black, 0.55f);
            cold.a = 0f;
            var fader = plume.AddComponent<ExplosionFader>();
            fader.Init(hot, cold, s * 0.14f, s * 0.45f, Mathf.Max(0.05f, d * 1.5f));
            fader.SetExpandPow(0.55f);
            fader.SetAlphaPow(2f);
        }

        // 在局部空间创建一个挂载到 attach（枪身/形态根）下的特效 GameObject。
        private static GameObject NewFxElement(string name, Vector3 position, Material mat, Mesh mesh, Transform attach = null)
        {
            // Returns null without creating anything when the material or mesh is missing, and
            // callers check for that.
            if (mat == null || mesh == null)
            {
                return null;
            }

            var go = new GameObject(name);
            if (attach != null)
            {
                // Parenting with worldPositionStays false, then converting the world point through
                // InverseTransformPoint, places the element at the requested world position in the
                // parent's space, including its scale.
                go.transform.SetParent(attach, false);
                go.transform.localPosition = attach.InverseTransformPoint(position);
            }
            else
            {
                go.transform.position = position;
            }

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Shadows and probes are turned off, matching the settings ConfigureLine applies to
            // lines.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go;
        }

        // ----------------------------------------------------------------
        // 内部工具
        // ----------------------------------------------------------------

        private static Material _transparent;
        /// <summary>
        /// Lazily built, shared assets; they are created on first access and reused by all effects
        /// afterward.
        /// </summary>
        private static Material _additive;
        private static Mesh _sphereMesh;
        private static Mesh _cubeMesh;
        private static Mesh _ringMesh;
        private static Mesh[] _blobMeshes;

        /// <summary>
        /// Turns the muzzle flash length into the size passed to the core, the plume and the muzzle
        /// sparks.
        /// </summary>
        private const float MuzzleFlameScale = 0.18f;
        /// <summary>
        /// Spark width as a fraction of the base size, shared by impact and muzzle sparks.
        /// </summary>
        private const float SparkWidthRatio = 0.16f;

        // 枪口火花：数量、方向散射、配色偏白程度、长度与时长范围。
        private const int MuzzleSparkCount = 4;
        private const float MuzzleSparkDirJitter = 0.45f;
        private const float MuzzleSparkTint = 0.4f;
        private static readonly Vector2 MuzzleSparkLengthRange = new Vector2(0.45f, 1f);
        private static readonly Vector2 MuzzleSparkDurationRange = new Vector2(0.6f, 1.3f);

        // 爆炸 blob 网格变体数。
        private const int BlobVariants = 3;

        internal static Material TransparentMaterial
        {
            get
            {
                // After a failed shader lookup _transparent stays null, so every later access
                // searches again and logs the warning again.
                if (_transparent != null)
                {
                    return _transparent;
                }

                var shader = RenderShaderUtil.FindUnlitTransparent();
                if (shader == null)
                {
                    Debug.LogWarning("[Spacefight] 找不到可用于武器的透明 shader，武器特效将被跳过。");
                    return null;
                }

                _transparent = new Material(shader) { name = "Spacefight_Fx (runtime)" };
                RenderShaderUtil.ConfigureTransparentBlend(_transparent);
                return _transparent;
            }
        }

        // 加色（Blend One One）FX 材质：重叠的高亮层相加而非互相遮挡叠黑，火花线优先使用它。
        internal static Material AdditiveMaterial
        {
            get
            {
                if (_additive != null)
                {
                    return _additive;
                }

                // Unlike the transparent material, this returns null without a warning, and
                // SpawnSparkLine then falls back to the transparent material.
                var shader = RenderShaderUtil.FindAdditiveTransparent();
                if (shader == null)
                {
                    return null;
                }

                _additive = new Material(shader) { name = "Spacefight_FxAdditive (runtime)" };
                RenderShaderUtil.ConfigureAdditiveBlend(_additive);
                return _additive;
            }
        }

        internal static Mesh SphereMesh
        {
            get
            {
                if (_sphereMesh == null)
                {
                    // Taken from a temporary Unity primitive, and built again if the cached mesh
                    // is ever gone.
                    _sphereMesh = TakePrimitiveMesh(PrimitiveType.Sphere, "Spacefight_Sphere");
                }

                return _sphereMesh;
            }
        }

        internal static Mesh CubeMesh
        {
            get
            {
                if (_cubeMesh == null)
                {
                    _cubeMesh = TakePrimitiveMesh(PrimitiveType.Cube, "Spacefight_Cube");
                }

                return _cubeMesh;
            }
        }

        // blob 变体 0/1/2：球面按噪声径向缩放的不规则团块（共享缓存，失败时退回球体）。
        internal static Mesh BlobMesh(int variant)
        {
            // Any integer maps to one of three slots through Abs mod 3, so -4 uses slot 1 and 5
            // uses slot 2.
            _blobMeshes ??= new Mesh[BlobVariants];
            var idx = Mathf.Abs(variant) % BlobVariants;
            if (_blobMeshes[idx] == null)
            {
                _blobMeshes[idx] = BuildBlobMesh(idx);
            }

            // A failed build leaves the slot null, so it is retried on the next call while the
            // sphere stands in.
            return _blobMeshes[idx] != null ? _blobMeshes[idx] : SphereMesh;
        }

        // 冲击波环：扁平圆环（共享缓存）
        internal static Mesh RingMesh
        {
            get
            {
                if (_ringMesh == null)
                {
                    // 48 segments with an inner radius of 0.62 and an outer radius of 1.
                    _ringMesh = BuildRingMesh(48, 0.62f, 1f);
                }

                return _ringMesh;
            }
        }

        private static Mesh TakePrimitiveMesh(PrimitiveType type, string name)
        {
            // The primitive is only a holder for its built-in mesh; its collider is disabled at
            // once because Object.Destroy takes effect later in the frame.
            var holder = GameObject.CreatePrimitive(type);
            var mf = holder.GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;

            var col = holder.GetComponent<Collider>();
            if (col != null)
            {
                col.enabled = false;
            }

            Object.Destroy(holder);
            return mesh;
        }

        // 球体顶点按噪声沿径向缩放，制造不规则团块。
        private static Mesh BuildBlobMesh(int variant)
        {
            var src = SphereMesh;
            if (src == null)
            {
                return null;
            }

            // The sphere is copied so the shared SphereMesh keeps its shape while the copy is
            // deformed.
            var m = Object.Instantiate(src);
            m.name = "Spacefight_Blob" + variant;
            var vertices = m.vertices;
            for (var i = 0; i < vertices.Length; i++)
            {
                var v = vertices[i];
                var n = BlobNoise(v, variant);
                // Noise in -1..1 scales each vertex radius between 0.5 and 1.5 times.
                vertices[i] = v * (1f + n * 0.5f);
            }

            m.vertices = vertices;
            m.RecalculateBounds();
            return m;
        }

        // 简单可复现 3D 噪声（sin 三轴叠加取平均）
        private static float BlobNoise(Vector3 p, int seed)
        {
            // Deterministic: the same point and seed always give the same value, so each variant
            // keeps one fixed shape. The average of three sines stays within -1..1.
            var s = seed * 37.13f;
            var n = Mathf.Sin(p.x * 3.1f + p.y * 2.3f + s)
                    + Mathf.Sin(p.y * 4.7f - p.z * 3.9f + s * 1.7f)
                    + Mathf.Sin(p.z * 2.9f + p.x * 5.3f + s * 2.3f);
            return n / 3f;
        }

        // 扁平圆环（XY 平面），用于冲击波
        private static Mesh BuildRingMesh(int segments, float inner, float outer)
        {
            // At least 6 segments. Vertex pairs are stored as inner at even indices and outer at
            // odd indices, with seg + 1 pairs so the last pair repeats the first at 2π and closes
            // the seam. At 48 segments that is 98 vertices and 288 indices.
            var seg = Mathf.Max(6, segments);
            var m = new Mesh { name = "Spacefight_Ring" };
            var vertices = new Vector3[(seg + 1) * 2];
            var triangles = new int[seg * 6];
            for (var i = 0; i <= seg; i++)
            {
                var angle = (i / (float)seg) * Mathf.PI * 2f;
                var c = Mathf.Cos(angle);
                var s = Mathf.Sin(angle);
                vertices[i * 2] = new Vector3(c * inner, s * inner, 0f);
                vertices[i * 2 + 1] = new Vector3(c * outer, s * outer, 0f);
            }

            for (var i = 0; i < seg; i++)
            {
                var di = i * 2;
                // Each segment is two triangles, (inner i, outer i, inner i+1) and (inner i+1,
                // outer i, outer i+1), which together cover the quad between neighboring spokes.
                triangles[i * 6 + 0] = di;
                triangles[i * 6 + 1] = di + 1;
                triangles[i * 6 + 2] = di + 2;
                triangles[i * 6 + 3] = di + 2;
                triangles[i * 6 + 4] = di + 1;
                triangles[i * 6 + 5] = di + 3;
            }

            m.vertices = vertices;
            m.triangles = triangles;
            m.RecalculateBounds();
            return m;
        }
        /// <summary>
        /// Draws one spark from point along dir for the given length. It narrows to a point and
        /// fades to alpha 0, and it spawns nothing when neither material exists.
        /// </summary>
        internal static void SpawnSparkLine(Vector3 point, Vector3 dir, Color color, float length, float width, float duration)
        {
            var mat = AdditiveMaterial; // 加色：重叠处只相加、不叠黑
            if (mat == null)
            {
                mat = TransparentMaterial;
            }

            if (mat == null)
            {
                return;
            }

            var go = new GameObject("Fx_Spark") { transform = { position = point } };
            var line = go.AddComponent<LineRenderer>();
            ConfigureLine(line, mat);
            line.positionCount = 2;
            line.SetPosition(0, point);
            line.SetPosition(1, point + dir * length);
            line.startWidth = Mathf.Max(0.01f, width);
            line.endWidth = 0f; // 末端收成尖
            line.numCapVertices = 1;
            line.startColor = color;
            line.endColor = new Color(color.r, color.g, color.b, 0f);
            go.AddComponent<LineFader>().Init(line, color, Mathf.Max(0.01f, duration));
        }

        private static void ConfigureLine(LineRenderer line, Material mat)
        {
            // World space means the SetPosition coordinates are used as given, regardless of where
            // the line's GameObject sits.
            line.useWorldSpace = true;
            line.sharedMaterial = mat;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }
    }
}
