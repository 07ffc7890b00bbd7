/*
 * Animates one debris piece. Init stores velocity, per-axis spin, colour, lifetime and drag and
 * applies the first colour. Each Update then moves the object, damps its velocity exponentially,
 * rotates it, fades its alpha and destroys it when the lifetime ends; the scale stays as the
 * creator set it.
 */
using UnityEngine;

namespace Spacefight.Weapons
{
    /// <summary>
    /// 爆炸碎片：一块方形碎屑，带初始速度、持续减速（指数阻尼）、同步翻转旋转，逐渐变淡后消失。
    /// 不复用 ExplosionFader（它专门负责"扩散淡出"，没有速度和减速逻辑）。
    /// </summary>
    public class ExplosionShard : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private MeshRenderer _renderer;
        private MaterialPropertyBlock _block;

        private Color _color;
        private Vector3 _velocity;
        private Vector3 _spin;
        private float _duration;
        private float _drag;
        private float _alphaPow = 1.3f;

        private float _age;

        /// <summary>drag 越大减速越猛；duration 结束后销毁。</summary>
        public void Init(Vector3 velocity, Vector3 spinDegPerSec, Color color, float duration, float drag)
        {
            _velocity = velocity;
            _spin = spinDegPerSec;
            _color = color;
            _duration = Mathf.Max(0.05f, duration);
            // Lifetime is floored at 0.05 s and drag at 0, so a negative drag cannot speed the
            // shard up.
            _drag = Mathf.Max(0f, drag);

            _block = new MaterialPropertyBlock();
            _renderer = GetComponent<MeshRenderer>();
            Apply(0f);
        }

        public void SetAlphaPow(float pow) => _alphaPow = Mathf.Max(0.2f, pow);

        private void Update()
        {
            _age += Time.deltaTime;

            float t = Mathf.Clamp01(_age / _duration);

            // 速度衰减：指数阻尼
            transform.position += _velocity * Time.deltaTime;
            if (_drag > 0f)
            {
                // The move uses this frame's velocity before damping; with drag 2.2, velocity
                // falls to e^(−2.2) ≈ 11% after one second.
                _velocity *= Mathf.Exp(-Time.deltaTime * _drag);
            }

            if (_spin.sqrMagnitude > 1e-6f)
                transform.Rotate(_spin * Time.deltaTime, Space.Self);

            Apply(t);

            if (_age >= _duration)
                Destroy(gameObject);
        }

        private void Apply(float t)
        {
            if (_renderer == null) return;

            Color color = _color;
            // Alpha is scaled by 1 − t^alphaPow; with the default 1.3, about 59% remains at t =
            // 0.5, and it reaches zero at t = 1.
            color.a = _color.a * (1f - Mathf.Pow(t, _alphaPow));

            _block.SetColor(ColorId, color);
            _block.SetColor(BaseColorId, color);
            _renderer.SetPropertyBlock(_block);
        }
    }
}
