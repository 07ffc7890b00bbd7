/*
 * Animates one explosion element over its lifetime. Init stores start and end colour and scale and
 * renders frame zero, and the optional setters add spin, drift, curve shapes and a point light.
 * Each Update then advances the age, calls Apply with the normalised time t, moves and rotates the
 * object, dims the light and destroys the object once the lifetime is used up.
 */
using UnityEngine;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 爆炸元素：从起始尺寸胀大到结束尺寸，颜色从起始色渐变到结束色并淡出，到时销毁。
    /// 颜色走 MaterialPropertyBlock（_Color + _BaseColor 双写），内置管线与 URP 着色器的
    /// 基础色属性名不同，两个都写。
    /// 扩张走"先快后慢"曲线，alpha 走幂次曲线；可选自旋、漂移和一盏短暂的点光。
    /// </summary>
    public class ExplosionFader : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private MeshRenderer _renderer;
        private MaterialPropertyBlock _block;
        private Light _light;
        private float _lightIntensity;
        private Color _lightColor = Color.white;

        private Color _startColor;
        private Color _endColor;
        private float _startScale;
        private float _endScale;
        private float _duration;
        /// <summary>
        /// These defaults apply unless SetExpandPow or SetAlphaPow is called.
        /// </summary>
        private float _expandPow = 2f;
        private float _alphaPow = 1.6f;

        private float _age;

        // 可选：自旋与逐渐减速的漂移
        private float _spinDegPerSec;
        private Vector3 _drift;

        /// <summary>设置起止颜色、起止尺寸和寿命（秒），并立即应用第 0 帧。</summary>
        public void Init(Color startColor, Color endColor, float startScale, float endScale,
            float duration)
        {
            _startColor = startColor;
            _endColor = endColor;
            // Scales are floored at 0.001 and the end scale at the start scale, so the element
            // only grows; lifetime is floored at 0.02 s so the age ratio never divides by zero.
            _startScale = Mathf.Max(0.001f, startScale);
            _endScale = Mathf.Max(_startScale, endScale);
            _duration = Mathf.Max(0.02f, duration);

            // Init must run before the first Update because it creates the property block and
            // caches the renderer that Apply needs; without a MeshRenderer, only the scale
            // animates.
            _block = new MaterialPropertyBlock();
            _renderer = GetComponent<MeshRenderer>();
            Apply(0f);
        }

        public void SetSpin(float degreesPerSecond) => _spinDegPerSec = degreesPerSecond;
        public void SetDrift(Vector3 velocity) => _drift = velocity;

        /// <summary>扩张曲线指数：越大扩张越"先快后慢、最后停住"。</summary>
        public void SetExpandPow(float pow)
        {
            _expandPow = Mathf.Max(0.2f, pow);
        }

        /// <summary>淡出曲线指数：越大末尾停留越久、消失越干净。</summary>
        public void SetAlphaPow(float pow)
        {
            _alphaPow = Mathf.Max(0.2f, pow);
        }

        /// <summary>挂一盏不投影的点光做局部照明，亮度随寿命很快衰减。intensity &lt;= 0 则不挂。</summary>
        public void SetLight(float intensity, float range, Color color)
        {
            if (intensity <= 0f) return;
            var go = new GameObject("Fx_ExplosionLight");
            // Parented at zero local position, the light follows the element's drift.
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.zero;
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = color;
            _light.range = Mathf.Max(1f, range);
            _light.intensity = intensity;
            _light.shadows = LightShadows.None;
            _lightIntensity = intensity;
            _lightColor = color;
        }

        public Color LightColor => _lightColor;

        private void Update()
        {
            _age += Time.deltaTime;

            float t = Mathf.Clamp01(_age / _duration);

            // Apply runs before this frame's drift and spin, so scale and colour use the new age
            // while the position changes afterwards.
            Apply(t);

            // 漂移
            if (_drift.sqrMagnitude > 1e-6f)
            {
                transform.position += _drift * Time.deltaTime;
                // Drift shrinks by a factor of e^(−1.6) per second, so after 1 s about 20% of the
                // starting velocity remains.
                _drift *= Mathf.Exp(-Time.deltaTime * 1.6f); // 指数减速
            }
            if (_spinDegPerSec != 0f)
            {
                transform.Rotate(Vector3.up, _spinDegPerSec * Time.deltaTime, Space.Self);
            }

            // 光源在前 35% 的寿命内线性衰减到零
            if (_light != null)
                _light.intensity = _lightIntensity * Mathf.Clamp01(1f - t / 0.35f);

            // The light reaches half strength at t = 0.175 and goes dark from t = 0.35, well
            // before the object is destroyed here.
            if (_age >= _duration)
                Destroy(gameObject);
        }

        private void Apply(float t)
        {
            // 扩张曲线：非线性"先快后慢"
            float eased = 1f - Mathf.Pow(1f - t, _expandPow);

            // Example with expandPow 2: at t = 0.5, eased = 1 − 0.5² = 0.75, so three quarters of
            // the growth is done by half-life.
            transform.localScale = Vector3.one * Mathf.Lerp(_startScale, _endScale, eased);

            if (_renderer == null) return;

            // RGB moves linearly with t while alpha follows t^alphaPow; with the default 1.6,
            // alpha has covered only about 33% of its change at t = 0.5.
            Color color = Color.Lerp(_startColor, _endColor, t);
            // alpha 衰减走幂次：初期几乎不动、后期快速归零
            color.a = Mathf.Lerp(_startColor.a, _endColor.a, Mathf.Pow(t, _alphaPow));

            // Colour goes through a per-renderer property block, so this class does not modify the
            // shared material.
            _block.SetColor(ColorId, color);
            _block.SetColor(BaseColorId, color);
            _renderer.SetPropertyBlock(_block);
        }
    }
}
