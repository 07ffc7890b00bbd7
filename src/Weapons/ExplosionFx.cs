/*
 * Builds a ship-destruction explosion out of short-lived objects. Spawn clamps the radius and
 * duration, then six builders create the flash, fireball blobs, camera-facing glow quads,
 * shockwave rings, debris shards and spark lines around the same point. Each builder derives
 * sizes, counts and speeds from the radius r and lifetimes from the duration d, then hands each
 * object to an ExplosionFader or ExplosionShard, which animates and destroys it. A missing mesh or
 * material makes only that builder skip its part; the cached view camera is the only shared state.
 */
using UnityEngine;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 飞船毁灭时的爆炸特效：闪光 + 火球团块 + 外侧光晕 + 冲击波环，外加 8～14 颗碎片和一圈火星。
    /// 各元素都自带生命周期组件（ExplosionFader / ExplosionShard），到时自行销毁。
    ///
    /// 随机性只用在"形"上（方向/大小/时长），颜色是固定数值，保证每次看起来一致。
    /// </summary>
    internal static class ExplosionFx
    {
        // 相机缓存：冲击波用它把圆环对准视线
        private static Camera _camera;

        /// <summary>
        /// 半径、颜色、总时长决定气势。
        /// </summary>
        public static void Spawn(Vector3 point, float radius, Color color, float duration)
        {
            // The floors keep tiny inputs visible: a radius of 0 becomes 0.5 m and a duration of 0
            // becomes 0.15 s.
            float r = Mathf.Max(0.5f, radius);
            float d = Mathf.Max(0.15f, duration);

            SpawnFlash(point, r, color, d);
            SpawnFireball(point, r, color, d);
            SpawnFireballGlow(point, r, color, d);
            SpawnShockwave(point, r, color, d);
            SpawnDebris(point, r, d);
            SpawnSparks(point, r, color, d);
        }

        // ── 闪光：一个很快胀大淡出的亮球 + 一盏点光 ──────

        private static void SpawnFlash(Vector3 point, float r, Color color, float d)
        {
            Material mat = PickMaterial(additive: true);
            if (mat == null) return;

            // The flash centre is nudged up to 6% of r off the point, so repeated explosions
            // differ slightly.
            GameObject go = NewElement("Fx_ExplosionFlash", point + RandomDirection() * (r * 0.06f),
                mat, WeaponFx.SphereMesh);
            if (go == null) return;

            ExplosionFader fader = go.AddComponent<ExplosionFader>();
            fader.Init(
                new Color(1f, 0.98f, 0.9f, 1f),        // 刚炸出来：接近白黄色
                new Color(1f, 0.62f, 0.2f, 0f),        // 收尾：橙色、完全透明
                r * 0.16f,                              // 开场 16% 半径
                r * 0.5f,                               // 闪光本身很小
                d * 0.3f);                              // 只烧一点点
            fader.SetExpandPow(1.4f);
            // The flash lives 0.3 d, and its light (range 5 r) fades during the first 35% of that
            // time, about 0.05 s for d = 0.45.
            fader.SetLight(9f, r * 5f, color);          // 一盏明亮的点光照亮附近飞船
        }

        // ── 火球：若干个相互交叠的团块，各自胀大、漂移、自旋并淡出 ────────
        private static void SpawnFireball(Vector3 point, float r, Color color, float d)
        {
            Material mat = PickMaterial(additive: true);
            if (mat == null) return;

            // Example: r = 4 gives round(4 + 2.8) = 7 blobs; the clamp keeps the count between 5
            // and 11 for any radius.
            int count = Mathf.Clamp(Mathf.RoundToInt(4 + r * 0.7f), 5, 11);

            Color hot = Color.Lerp(
                new Color(1f, 0.95f, 0.82f, 0.4f),
                color, 0.35f);
            // Alpha is overwritten after the lerp so the incoming colour's own alpha does not
            // change blob opacity.
            hot.a = 0.4f;

            // 收尾更暗、完全透明
            Color cool = Color.Lerp(color, Color.black, 0.65f);
            cool.a = 0f;

            for (int i = 0; i < count; i++)
            {
                Vector3 dir = RandomDirection();
                // 团块彼此相交、散在中心附近
                Vector3 offset = dir * r * Random.Range(0.05f, 0.32f);

                GameObject go = NewElement("Fx_ExplosionFire", point + offset, mat,
                    WeaponFx.BlobMesh(i));
                if (go == null) continue;

                go.transform.rotation = Random.rotation;

                // Each blob starts at 12–26% of r, grows 2 to 3.2 times, lives 0.8–1.25 d and
                // drifts outward along its offset direction, so the cluster swells and spreads.
                float start = r * Random.Range(0.12f, 0.26f);
                float end = start * Random.Range(2f, 3.2f);

                ExplosionFader fader = go.AddComponent<ExplosionFader>();
                fader.Init(hot, cool, start, end,
                    d * Random.Range(0.8f, 1.25f));
                fader.SetDrift(dir * r * Random.Range(0.12f, 0.4f));
                fader.SetSpin(Random.Range(-120f, 120f));
            }
        }

        // ── 火球外侧光晕：3～6 张朝向镜头的光晕贴片 ──
        private static void SpawnFireballGlow(Vector3 point, float r, Color color, float d)
        {
            Material mat = Spacefight.Effects.FlameAssets.GlowMaterial;
            Mesh mesh = Spacefight.Effects.FlameAssets.QuadMesh;
            // Glow quads use the flame glow material and quad mesh instead of PickMaterial, and
            // the whole layer is skipped if either is missing.
            if (mat == null || mesh == null) return;

            // Example: r = 4 gives round(3.4) = 3 quads, and r = 12 gives round(6.2) = 6, the
            // upper clamp.
            int count = Mathf.Clamp(Mathf.RoundToInt(2f + r * 0.35f), 3, 6);

            Color hot = Color.Lerp(
                new Color(1f, 0.94f, 0.8f, 0.55f),
                color, 0.45f);
            hot.a = 0.55f;

            Color cool = Color.Lerp(color, Color.black, 0.75f);
            cool.a = 0f;

            for (int i = 0; i < count; i++)
            {
                Vector3 dir = RandomDirection();
                Vector3 offset = dir * r * Random.Range(0.02f, 0.22f);

                GameObject go = NewElement("Fx_ExplosionGlow", point + offset, mat, mesh);
                if (go == null) continue;

                Spacefight.Effects.FlameBillboard billboard = go.AddComponent<Spacefight.Effects.FlameBillboard>();
                billboard.Init(Random.Range(0f, 360f), true);

                float start = r * Random.Range(0.3f, 0.52f);
                float end = start * Random.Range(1.9f, 2.9f);

                ExplosionFader fader = go.AddComponent<ExplosionFader>();
                fader.Init(hot, cool, start, end,
                    d * Random.Range(0.85f, 1.2f));
                fader.SetDrift(dir * r * Random.Range(0.1f, 0.35f));
            }
        }

        // ── 冲击波：一到两个朝向镜头的圆环，迅速扩散并淡出 ──
        private static void SpawnShockwave(Vector3 point, float r, Color color, float d)
        {
            Material mat = PickMaterial(additive: true);
            if (mat == null || WeaponFx.RingMesh == null) return;

            // 大爆炸才叠第二条环
            int rings = r > 6f ? 2 : 1;

            // The ring colour sits 60% of the way to white, and both rings fade to that same RGB
            // at zero alpha.
            Color ringColor = Color.Lerp(color, Color.white, 0.6f);

            for (int i = 0; i < rings; i++)
            {
                GameObject go = NewElement("Fx_ExplosionWave", point, mat, WeaponFx.RingMesh);
                if (go == null) continue;

                // 把圆环平面对准镜头；没有相机时随机朝向
                Camera cam = ViewCamera;
                if (cam != null)
                {
                    // LookRotation aims the ring's local forward axis at the camera, using the
                    // camera's up for roll; when the camera is within 1 cm of the point, the
                    // rotation stays at identity.
                    Vector3 toCam = cam.transform.position - point;
                    if (toCam.sqrMagnitude > 1e-4f)
                        go.transform.rotation = Quaternion.LookRotation(toCam.normalized, cam.transform.up);
                }
                else
                {
                    go.transform.rotation = Random.rotation;
                }

                // 第二条环绕视线随机转一个角度
                if (i > 0) go.transform.Rotate(Vector3.forward, Random.Range(-40f, 40f), Space.Self);

                // The second ring is 35% larger at both ends and fainter, with alpha 0.5 instead
                // of 0.75.
                float sizeScale = i == 0 ? 1f : 1.35f;

                Color c = ringColor;
                c.a = (i == 0) ? 0.75f : 0.5f;
                Color cEnd = new Color(ringColor.r, ringColor.g, ringColor.b, 0f);

                ExplosionFader fader = go.AddComponent<ExplosionFader>();
                // Rings start at 0.22 r and reach 2.3–2.9 r within 0.5–0.62 d; expandPow 1.5 and
                // alphaPow 2.2 keep a ring visible until late and then drop it fast.
                fader.Init(c, cEnd,
                    r * 0.22f * sizeScale,
                    r * Random.Range(2.3f, 2.9f) * sizeScale,
                    d * Random.Range(0.5f, 0.62f));
                fader.SetExpandPow(1.5f);
                fader.SetAlphaPow(2.2f);                // 扩散到末段迅速消失
            }
        }

        // ── 碎片：8～14 个细长方块，飞出、减速、翻滚、逐渐变淡 ──
        private static void SpawnDebris(Vector3 point, float r, float d)
        {
            // Debris requests the non-additive material, so it always uses TransparentMaterial,
            // and it is skipped entirely if that material or the cube mesh is missing.
            Material mat = PickMaterial(additive: false);
            if (mat == null || WeaponFx.CubeMesh == null) return;

            // Example: r = 4 gives round(9.2) = 9 shards, clamped to 8–14.
            int count = Mathf.Clamp(Mathf.RoundToInt(6 + r * 0.8f), 8, 14);

            Color debrisColor = new Color(0.52f, 0.3f, 0.17f, 1f);

            for (int i = 0; i < count; i++)
            {
                Vector3 dir = RandomDirection();

                GameObject go = NewElement("Fx_ExplosionShard", point + dir * r * 0.12f,
                    mat, WeaponFx.CubeMesh);
                if (go == null) continue;

                go.transform.rotation = Random.rotation;
                // 细长而不规则，否则就只是"一堆小立方体"
                go.transform.localScale = new Vector3(
                    r * Random.Range(0.03f, 0.06f),
                    r * Random.Range(0.03f, 0.06f),
                    r * Random.Range(0.12f, 0.22f));

                // Scale is set here and ExplosionShard never changes it, so shards stay about
                // 0.03–0.06 r thick and 0.12–0.22 r long. They fly at 1.2–3.2 r per second, tumble
                // up to 300°/s per axis, slow with drag 2.2 and live 1.1–1.7 d.
                ExplosionShard shard = go.AddComponent<ExplosionShard>();
                shard.Init(
                    dir * r * Random.Range(1.2f, 3.2f),
                    Random.insideUnitSphere * 300f,
                    debrisColor,
                    d * Random.Range(1.1f, 1.7f),
                    2.2f);
            }
        }

        // ── 火星：复用 WeaponFx 的火星线 ──
        private static void SpawnSparks(Vector3 point, float r, Color color, float d)
        {
            // Example: r = 4 gives round(9.6) = 10 sparks, clamped to 8–16; both radius-scaled
            // arguments grow with the blast, and each spark lives 0.5–1.1 d.
            int count = Mathf.Clamp(Mathf.RoundToInt(6 + r * 0.9f), 8, 16);

            Color sparkColor = Color.Lerp(color, Color.white, 0.3f);

            for (int i = 0; i < count; i++)
            {
                Vector3 dir = RandomDirection();
                WeaponFx.SpawnSparkLine(point, dir,
                    sparkColor,
                    r * Random.Range(0.45f, 1.4f),
                    r * 0.035f,
                    d * Random.Range(0.5f, 1.1f));
            }
        }

        // ── 通用拼装：Mesh + 材质 → 一个渲染物体 ────

        /// <summary>
        /// 生成一个只带 MeshFilter/MeshRenderer 的物体，关掉投影、收影和光照/反射探头。
        /// 材质或网格缺失时返回 null。
        /// </summary>
        private static GameObject NewElement(string name, Vector3 position,
            Material mat, Mesh mesh)
        {
            if (mat == null || mesh == null) return null;

            // The object initializer sets the world position on the new transform before any
            // component is added.
            var go = new GameObject(name) { transform = { position = position } };

            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = mat;
            // Shadows and probe lighting are off for every element, so its look depends only on
            // the material and the colour written by the fader or shard.
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            rend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            return go;
        }

        /// <summary>
        /// 需要 Additive 时优先取 Additive 材质，找不到再回退到 Transparent。
        /// </summary>
        private static Material PickMaterial(bool additive)
        {
            if (additive)
            {
                Material add = WeaponFx.AdditiveMaterial;
                if (add != null) return add;
            }
            // This can still return null, and every caller checks for that and skips its element.
            return WeaponFx.TransparentMaterial;
        }

        private static Vector3 RandomDirection()
        {
            Vector3 dir = Random.onUnitSphere;
            // Guards against a near-zero vector before normalising, falling back to straight up.
            if (dir.sqrMagnitude < 1e-4f) dir = Vector3.up;
            return dir.normalized;
        }

        private static Camera ViewCamera
        {
            get
            {
                // Unity's null check also treats a destroyed camera as null, so the cache is
                // re-resolved after a scene change, first from Camera.main and then from the first
                // entry in allCameras.
                if (_camera == null)
                {
                    _camera = Camera.main;
                    if (_camera == null && Camera.allCamerasCount > 0)
                    {
                        Camera[] all = Camera.allCameras;
                        if (all.Length > 0) _camera = all[0];
                    }
                }
                return _camera;
            }
        }
    }
}
